/*
 * Grows giant trees into a chain's places and logs what came of it. Roots places get Big Redwood
 * copies on seeded lattice cells, Tropics places get one spawned tree scaled into a free height
 * slot, and Gloom places get spawned trees scaled into z slots that GloomPlan lays out the first
 * time one is needed. Every candidate is checked against the place's GiantTally: crown spacing
 * against the Marks of earlier giants, a trunk free of terrain, and a footprint that finds ground.
 * An accepted giant is scaled, lowered by its sink and synced to physics, then added to Marks so
 * that later candidates keep clear of it. GiantReport reads the same tally to write one summary
 * line, and the Gloom floor helpers size and shift floor rows for growth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // The silhouettes: Big Redwood copies placed on seeded lattice cells above the floor, each refused
        // when too small, crowded, blocked or not grounded.
        private static void RootsSilhouettes(GiantJob job, PropSpawner spawner, Transform climb,
            Vector3 vanillaScale, float height, float reach, float radius, List<Vector3> ring,
            Vector3 vanillaFoot, bool hasCamp, Vector3 camp, GiantTally tally)
        {
            ChainInstance place = job.Place;
            // The number wanted is stored on the tally before any early return, so the summary
            // line still shows the target when nothing can be placed.
            int wanted = SilhouetteCount(place.Percent);
            tally.SilhouettesWanted = wanted;
            GameObject prefab = PrefabOf(spawner, climb.name);
            if (wanted <= 0 || prefab == null)
            {
                // The message is only logged when copies were wanted but the climbable tree's
                // prefab could not be found.
                if (wanted > 0) GiantLog(place, "giant silhouettes: no Big Redwood prefab on the spawner - none.");
                return;
            }

            Transform root = place.Root.transform;
            Quaternion climbRotation = climb.rotation;
            uint salt = GiantSalt(place, "silhouettes");
            int done = 0, noFloor = 0, crowded = 0, stuck = 0, tooSmall = 0, notGrounded = 0;
            int cell = 0;
            // The cells come in a fixed order from the salt, and the loop stops once enough copies
            // are placed, so later cells are never examined.
            foreach (Vector2 local in SilhouetteLattice(salt))
            {
                if (done >= wanted) break;
                cell++;
                // The ray runs from FloorHigh + 60 down to 110 above the root, but a hit only
                // counts when it lies between 170 and FloorHigh above the root and is flat enough.
                // For example, a hit 150 m above the root is refused as no floor.
                if (!TerrainBelow(root.position + new Vector3(local.x, 0f, local.y),
                        root.position.y + FloorHigh + 60f, root.position.y + 170f - 60f, null, out RaycastHit below)
                    || below.normal.y < RestOasisCapyLeast || below.point.y - root.position.y < 170f
                    || below.point.y - root.position.y > FloorHigh)
                { noFloor++; continue; }

                float score = GiantHash01(salt, cell, 11);
                float factor = SilhouetteFactor(place.Percent, score);
                // With a camp, ClimbFit may change the seeded factor using the tree's height and
                // reach, the floor and camp heights, and the flat distance to the camp.
                if (hasCamp) factor = ClimbFit(factor, height, reach, below.point.y, camp.y, GiantFlat(camp - below.point));
                if (factor < SilhouetteLeast) { tooSmall++; continue; }
                // Crowding is checked against every earlier giant's mark, scaled copies included,
                // with share 0.75 and no extra gap.
                if (Crowded(tally, below.point, reach * factor, 0.75f, 0f)) { crowded++; continue; }
                if (!TrunkClear(below.point, height * factor, radius * factor * 1.1f, null)) { stuck++; continue; }

                // The random yaw is combined with the inverse of the climb tree's own yaw. Applied
                // to climbRotation below, this keeps the climb tree's pitch and roll but puts the
                // heading at the seeded angle.
                Quaternion rotation = Quaternion.AngleAxis(360f * GiantHash01(salt, cell, 23), Vector3.up)
                                      * Quaternion.Inverse(Yaw(climbRotation));
                List<Vector3> footprint = new List<Vector3>(ring.Count);
                // Each point of the climb tree's ground ring is taken relative to its foot, turned
                // and scaled the same way, then moved to the hit point. The result is the copy's
                // footprint before it exists.
                foreach (Vector3 v in ring) footprint.Add(below.point + rotation * (v - vanillaFoot) * factor);
                if (!Grounded(footprint, height * factor, null, out float sink)) { notGrounded++; continue; }

                // The copy is lowered by the sink so that its deepest ground point reaches
                // terrain, and it is parented under the spawner.
                GameObject made = UnityEngine.Object.Instantiate(prefab, below.point - new Vector3(0f, sink, 0f),
                    rotation * climbRotation, spawner.transform);
                made.transform.localScale = vanillaScale * factor;
                // Syncing right away lets the raycasts and overlaps for later cells see the new
                // copy's transform.
                Physics.SyncTransforms();
                done++;
                tally.Silhouettes++;
                tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = made.transform.position, Reach = reach * factor });
                GiantLog(place, $"giant silhouette {done}/{wanted} x{factor.ToString("F2", CultureInfo.InvariantCulture)} at "
                    + $"({G(made.transform.position.x)}, {G(made.transform.position.y)}, {G(made.transform.position.z)}) "
                    + $"height {G(height * factor)} sink {G(sink)}");
            }

            // Every refused cell counts once in the tally's refusals, so a refused total can be
            // far larger than the number wanted.
            tally.Refused += noFloor + crowded + stuck + tooSmall + notGrounded;
            if (done < wanted)
                GiantLog(place, $"giant silhouettes {done}/{wanted}: refused no floor {noFloor}, too small {tooSmall}, "
                    + $"crowded {crowded}, trunk blocked {stuck}, not grounded {notGrounded}.");
        }


        // ---------- the stand ----------

        // The heading about the vertical, pitch and roll flattened out.
        private static Quaternion Yaw(Quaternion q)
        {
            // The forward axis is projected onto the ground plane, which drops pitch and roll.
            Vector3 f = q * Vector3.forward;
            f.y = 0f;
            // A forward axis that is almost vertical leaves no usable heading, so identity is
            // returned instead of a LookRotation on a zero vector.
            return f.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(f.normalized, Vector3.up) : Quaternion.identity;
        }

        // The prefab behind a placed instance, matched by its "(Clone)" name.
        private static GameObject PrefabOf(PropSpawner spawner, string cloneName)
        {
            // The override list is used only when overrides are on and the list exists; otherwise
            // the spawner's own props are searched.
            GameObject[] list = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects : spawner.props;
            if (list != null) foreach (GameObject p in list)
                if (p != null && (p.name + "(Clone)") == cloneName) return p;
            return null;
        }

        // A tree standing against terrain: rays along the stem find the nearest wall ahead, and the tree is
        // moved back along z, at most 40 m. No firm terrain under the shifted foot refuses the move.
        private static float Unwall(Transform tree, float height, float radius)
        {
            float nearest = float.PositiveInfinity;
            // Rays are cast along +z from 15%, 30% and 45% of the tree's height, and hits on the
            // tree's own parts are skipped.
            foreach (float fraction in new[] { 0.15f, 0.3f, 0.45f })
                foreach (RaycastHit h in Physics.RaycastAll(tree.position + Vector3.up * (fraction * height),
                             Vector3.forward, radius * 3f + NudgeRise, HelperFunctions.terrainMask, QueryTriggerInteraction.Ignore))
                    if (!h.transform.IsChildOf(tree)) nearest = Mathf.Min(nearest, h.distance);
            // The wanted clearance is 1.15 × radius + 2. For example, with radius 4 and a wall 2.6
            // m ahead, the shift is 6.6 − 2.6 = 4 m. When nothing is hit, nearest stays infinite,
            // the shift is negative and the tree stays where it is.
            float shift = radius * 1.15f + 2f - nearest;
            if (shift <= 0f) return 0f;
            shift = Mathf.Min(shift, 40f);
            Vector3 target = tree.position - new Vector3(0f, 0f, shift);
            // Ground is searched from NudgeRise above down to 60 m below the target. Ground
            // steeper than a normal y of 0.6 refuses the move and 0 is returned.
            if (!TerrainBelow(target, target.y + NudgeRise, target.y - 60f, tree, out RaycastHit ground)
                || ground.normal.y < 0.6f) return 0f;
            // The tree takes the ground height at its new spot, so the return value is only the z
            // distance moved.
            tree.position = new Vector3(target.x, ground.point.y, target.z);
            Physics.SyncTransforms();
            return shift;
        }

        // The shelves on a grown trunk: seeded picks cast onto the trunk's surface, kept apart and parented
        // under the tree's shelf spawner node, which is then emptied so it spawns nothing itself.
        private static int ShelvesOn(ChainInstance place, Transform tree, float from, float to, float reach,
            float radius, out int big)
        {
            big = 0;
            Transform decorNode = tree.Find(ShelfNode);
            DecorSpawner roster = decorNode != null ? decorNode.GetComponent<DecorSpawner>() : null;
            if (roster == null || roster.props == null || roster.props.Length == 0 || to <= from)
            { GiantLog(place, "giant shelves: no shelf decor spawner or no trunk - none."); return 0; }
            // More picks are scattered than wanted, a quarter extra rounded up and capped at
            // ShelfMost, so that misses and crowding can be made up. For example, 8 wanted gives
            // 10 picks.
            int wanted = ShelfCount(from, to);
            uint salt = GiantSalt(place, "shelves");
            List<ShelfPick> scatter = ShelfScatter(from, to, radius, Mathf.Min(ShelfMost,
                wanted + Mathf.CeilToInt(wanted * 0.25f)), salt);
            // Only the trunk's colliders, foliage left out.
            List<Collider> trunks = TrunkColliders(tree);
            List<KeyValuePair<Vector3, int>> planted = new List<KeyValuePair<Vector3, int>>();
            // Each ray starts this far outside the trunk's axis, beyond the crown's reach or at
            // least 20 m out, and casts inward so that the first surface hit is the trunk's
            // outside.
            float span = Mathf.Max(reach, 10f) + 10f;
            int missed = 0, crowded = 0;
            for (int i = 0; i < scatter.Count && planted.Count < wanted; i++)
            {
                ShelfPick pick = scatter[i];
                Vector2 dir = DirOf(pick.Angle);
                Vector3 side = new Vector3(dir.x, 0f, dir.y);
                Vector3 start = new Vector3(tree.position.x, pick.Height, tree.position.z);
                if (!SurfaceHit(trunks, start + side * span, -side, span, out RaycastHit surface)) { missed++; continue; }
                // Each shelf sits 0.25 m out from the surface, on the same side the ray came from.
                Vector3 at = surface.point + side * 0.25f;
                bool clear = true;
                foreach (KeyValuePair<Vector3, int> placed in planted)
                    if ((placed.Key - at).magnitude < ShelfNeed(placed.Value, pick.Scale)) { clear = false; break; }
                if (!clear) { crowded++; continue; }
                // The index is capped at Length − 1 so that a hash value of exactly 1 still picks
                // the last prop.
                GameObject prefab = roster.props[Mathf.Min(roster.props.Length - 1,
                    (int)(GiantHash01(salt, i, 43) * roster.props.Length))];
                // A null prop skips the pick without counting it as missed or crowded.
                if (prefab == null) continue;
                GameObject shelf = UnityEngine.Object.Instantiate(prefab, at, Quaternion.AngleAxis(360f * GiantHash01(salt, i, 47), Vector3.up));
                shelf.transform.SetParent(decorNode, true);
                float grow = Mathf.Lerp(roster.scaleMinMax.x, roster.scaleMinMax.y, GiantHash01(salt, i, 59));
                // The decor spawner's scale range is multiplied by the pick's integer scale, and
                // picks with a scale above 1 are counted as big.
                shelf.transform.localScale *= grow * pick.Scale;
                planted.Add(new KeyValuePair<Vector3, int>(at, pick.Scale));
                big += pick.Scale > 1 ? 1 : 0;
            }
            // The node's own spawner must not add shelves on top of these.
            roster.spawnPoints = new Transform[0];
            roster.minMaxSpawn = Vector2Int.zero;
            roster.overallSpawnChance = 1f;
            Physics.SyncTransforms();
            if (planted.Count < wanted)
                GiantLog(place, $"giant shelves {planted.Count}/{wanted}: planned {scatter.Count}, "
                    + $"missed the trunk {missed}, too close {crowded}.");
            // The count returned can fall short of wanted when picks miss the trunk or crowd each
            // other.
            return planted.Count;
        }

        // ---------- the Tropics emergent tree ----------
        private static void TropicsGiant(GiantJob job, PropSpawner spawner, Transform tree)
        {
            ChainInstance place = job.Place;
            GiantTally tally = TallyOf(place);
            float prior = place.Grow.y;
            // The number of slots comes from the place's y growth, and SlotOwners is recreated
            // whenever its length does not match, which also clears the owners.
            int count = TropicsGiantCount(prior);
            if (count <= 0) return;
            if (tally.SlotOwners == null || tally.SlotOwners.Length != count)
                tally.SlotOwners = new int[count];

            Vector3 at = tree.position;
            float gap = TopOf(tree) - at.y;
            // Written as a negation so that a NaN height, as well as one of 1 m or less, leaves
            // the tree alone.
            if (!(gap > 1f)) return;
            float cut = place.Root.transform.position.y + Tropics.Cut;
            bool hasCamp = CampOf(place, Tropics.Camp, out Vector3 camp);

            // The first free slot whose top needs a scale between 2 and 4 takes the tree.
            int slot = -1;
            float factor = 0f;
            for (int i = 0; i < count; i++)
            {
                if (tally.SlotOwners[i] != 0) continue;
                float top = TropicsTop(i, count, cut, prior);
                if (hasCamp) top = Mathf.Min(top, camp.y - 40f);  // every crown 40 m below the camp
                // The scale needed is the slot's top minus the foot, divided by the tree's current
                // height. For example, foot 100, height 20 and top 160 give 3, which is taken. A
                // top of 200 gives 5 and moves on to the next slot.
                float need = (top - at.y) / gap;
                if (need >= 2f && need <= 4f) { slot = i; factor = need; break; }
            }
            if (slot < 0) return;

            float reach = ReachOf(tree);
            // The trunk radius is sampled at 30% of the unscaled height, and the height, reach,
            // radius and ring are all scaled by the chosen factor before the checks.
            float radius = TrunkRadius(tree, at.y + 0.3f * gap, reach);
            // Spacing for this tree uses share 0.75 and no extra gap, as the silhouettes do.
            string refused = Refusal(tally, tree, at, gap * factor, reach * factor, radius * factor, 0.75f, 0f,
                ScaledRing(RingOf(tree, gap), at, at, factor), out float sink);
            if (refused != null)
            {
                tally.Refused++;
                GiantLog(place, $"giant emergent tree slot {slot + 1}/{count} on '{spawner.name}' refused: {refused}.");
                return;
            }
            // The tree is changed only after every check passes. A refusal leaves it at its
            // spawned size and position and frees the slot for later trees.
            tree.localScale *= factor;
            tree.position = at - new Vector3(0f, sink, 0f);
            Physics.SyncTransforms();
            // A slot is owned by the spawner's instance ID, and a nonzero owner makes the loop
            // above skip the slot for later trees.
            tally.SlotOwners[slot] = spawner.GetInstanceID();
            tally.Tropics++;
            job.Made++;
            tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = tree.position, Reach = reach * factor });
            GiantLog(place, $"giant emergent tree slot {slot + 1}/{count} on '{spawner.name}' "
                + $"x{factor.ToString("F2", CultureInfo.InvariantCulture)} at ({G(at.x)}, {G(at.y)}, {G(at.z)}) top {G(at.y + gap * factor)} sink {G(sink)}");
        }

        // ---------- the Gloom mangrove belt ----------
        private static void GloomGiant(GiantJob job, PropSpawner spawner, Transform tree, int before)
        {
            ChainInstance place = job.Place;
            // A spawner with a fixed count continues here only when before is at least nrOfSpawns
            // − 5.
            if (!spawner.randomSpawns && before < spawner.nrOfSpawns - 5) return;
            GiantTally tally = TallyOf(place);
            // The slot plan is built once per tally, the first time any mangrove reaches this
            // point.
            if (tally.GloomTargets == null) GloomPlan(place, tally);

            Vector3 at = tree.position;
            int slot = GloomSlotOf(at.z, tally.GloomTargets, tally.GloomWindow);
            // A tree whose z lies outside every target window, or whose slot is already owned, is
            // left as it is.
            if (slot < 0 || tally.SlotOwners[slot] != 0) return;
            float gap = TopOf(tree) - at.y;
            if (!(gap > 1f)) return;
            // A small deterministic spread keeps adjacent folds from reading identical.
            float factor = GloomFactor(GiantHash01(GiantSalt(place, "gloom"),
                Mathf.RoundToInt(at.x * 16f), Mathf.RoundToInt(at.z * 16f)));

            // Only the largest mesh sets the reach here.
            float reach = ReachOf(tree, mainOnly: true);
            float radius = TrunkRadius(tree, at.y + 0.3f * gap, reach);
            string refused = null;
            // Mangroves need 300 m of flat distance from the base of every earlier giant, whatever
            // its kind, before any other check runs.
            foreach (GiantMark prior in tally.Marks)
                if (GiantFlat(prior.Base - at) < 300f) { refused = "base too close to another giant"; break; }
            float sink = 0f;
            if (refused == null)
                refused = Refusal(tally, tree, at, gap * factor, reach * factor, radius * factor, 1f, 40f,
                    ScaledRing(RingOf(tree, gap), at, at, factor), out sink);
            // The crown must stay 40 m clear of the camp.
            if (refused is null && CampOf(place, null, out Vector3 camp) && GiantFlat(camp - at) < reach * factor + 40f)
                refused = "crown over the camp";
            if (refused != null)
            {
                tally.Refused++;
                GiantLog(place, $"giant mangrove slot {slot + 1}/{tally.GloomTargets.Length} on '{spawner.name}' refused: {refused}.");
                return;
            }
            tree.localScale *= factor;
            tree.position = at - new Vector3(0f, sink, 0f);
            Physics.SyncTransforms();

            job.Made++;
            tally.Gloom++;
            tally.SlotOwners[slot] = spawner.GetInstanceID();
            tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(), Base = tree.position, Reach = reach * factor });
            string ghost = "";
            Peak.GhostBallSpawner ghostSpawner = place.Root.GetComponentInChildren<Peak.GhostBallSpawner>(true);
            // The ghost ceiling height is only added to the log line, when the place has such a
            // spawner with a height transform.
            if (ghostSpawner != null && ghostSpawner.maxHeightTransform != null)
                ghost = $" ghost ceiling {G(ghostSpawner.maxHeightTransform.position.y)}";
            GiantLog(place, $"giant mangrove slot {slot + 1}/{tally.GloomTargets.Length} on '{spawner.name}' "
                + $"x{factor.ToString("F2", CultureInfo.InvariantCulture)} at ({G(at.x)}, {G(at.y)}, {G(at.z)}) target {G(tally.GloomTargets[slot])} "
                + $"top {G(at.y + gap * factor)} reach {G(reach * factor)} sink {G(sink)}{ghost}");
        }

        // The mangrove slots: the z span of the place's mangrove spawners, the planned target z positions
        // inside it and the window a tree must fall within to take a slot.
        private static void GloomPlan(ChainInstance place, GiantTally tally)
        {
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            foreach (PropSpawner s in place.Root.GetComponentsInChildren<PropSpawner>(true))
            {
                GiantJob job = JobOf(s);
                if (job == null || job.Role != GiantRole.Gloom || job.Place != place) continue;
                Transform t = s.transform;
                // The half-length along z is the spawner's area projected onto world z through its
                // up and right axes, so a rotated spawner still reports its z span.
                float half = 0.5f * (s.area.y * Mathf.Abs(t.up.z) + s.area.x * Mathf.Abs(t.right.z));
                min = Mathf.Min(min, t.position.z - half);
                max = Mathf.Max(max, t.position.z + half);
            }
            // When no matching spawner was found, min stays infinite, max stays negative infinite,
            // and the plan is empty with a window of 0.
            int count = max > min ? GloomGiantCount(place.Grow.z, GloomStep()) : 0;
            tally.GloomTargets = count > 0 ? GloomTargets(min, max, count, GiantSalt(place, "gloom slots"))
                : new float[0];
            tally.GloomWindow = count > 0 ? GloomWindowOf(max - min, count) : 0f;
            // Recreating SlotOwners here, sized to the targets, clears any owners already recorded
            // on this tally.
            tally.SlotOwners = new int[tally.GloomTargets.Length];
            string schema = "";
            foreach (float target in tally.GloomTargets) schema += (schema.Length > 0 ? ", " : "") + G(target);
            GiantLog(place, $"giant mangroves planned {count} over z {G(min)}-{G(max)} (dz {G(place.Grow.z)}): "
                + $"targets [{schema}] window {G(tally.GloomWindow)}");
        }

        // The planned z growth of the Gloom chain at the giants' first percent, 0 when there is none.
        private static float GloomStep()
        {
            PlanRow plan = PlanOf(ChainKind.Gloom);
            // Returns 0 when the Gloom plan has no growth table or no row at GiantFrom.
            return plan.Growth != null && plan.Growth.TryGetValue(GiantFrom, out Vector3 vanilla)
                ? vanilla.z : 0f;
        }


        // ---------- shared geometry ----------

        // The horizontal length of a vector.
        private static float GiantFlat(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }

        // The crown's flat radius: the farthest mesh bounds corner from the tree's foot, taken over the
        // largest mesh only when asked.
        private static float ReachOf(Transform tree, bool mainOnly = false)
        {
            float reach = 0f;
            Vector3 foot = tree.position;
            MeshFilter main = null;
            float best = -1f;
            // The largest mesh is the one whose bounds, scaled by its lossy scale, have the
            // longest diagonal.
            if (mainOnly)
                foreach (MeshFilter filter in tree.GetComponentsInChildren<MeshFilter>(true))
                {
                    float size = filter.sharedMesh != null
                        ? Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale).sqrMagnitude : -1f;
                    if (size > best) { main = filter; best = size; }
                }
            foreach (MeshFilter filter in tree.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                if (mainOnly && filter != main) continue;
                Bounds b = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                // The three low bits of k choose the sign of each extent, x then y then z, which
                // gives all 8 corners of the local bounds before they are moved into world space.
                for (int k = 0; k < 8; k++)
                    reach = Mathf.Max(reach, GiantFlat(toWorld.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1))) - foot));
            }
            return reach;
        }

        // Leaves by name, anywhere between the part and the tree's root.
        private static bool Leafy(Transform part, Transform tree)
        {
            // The walk stops at the tree's root, so the root's own name is never tested.
            for (Transform t = part; t != null && t != tree; t = t.parent)
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("foliage") || n.Contains("leaf") || n.Contains("leaves") || n.Contains("crown") || n.Contains("canopy")) return true;
            }
            return false;
        }

        // The collidable trunk parts, foliage-named ones left out.
        private static List<Collider> TrunkColliders(Transform tree)
        {
            List<Collider> trunks = new List<Collider>();
            foreach (Collider c in tree.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger && c.enabled && !Leafy(c.transform, tree)) trunks.Add(c);
            return trunks;
        }

        // The nearest hit off any of the colliders, within the ray's own reach.
        private static bool SurfaceHit(List<Collider> colliders, Vector3 from, Vector3 dir, float length, out RaycastHit best)
        {
            best = default;
            bool found = false;
            Ray ray = new Ray(from, dir);
            foreach (Collider c in colliders)
                if (c.Raycast(ray, out RaycastHit hit, length) && (!found || hit.distance < best.distance))
                { best = hit; found = true; }
            return found;
        }

        // The mean distance from the trunk's axis to its surface over eight rays at a height, 4% of the
        // reach when none hits.
        private static float TrunkRadius(Transform tree, float y, float reach)
        {
            List<Collider> trunks = TrunkColliders(tree);
            Vector3 center = new Vector3(tree.position.x, y, tree.position.z);
            float span = Mathf.Max(reach, 10f) + 10f;
            float sum = 0f; int hits = 0;
            Vector2 fan = new Vector2(1f, 0f);
            // The rays are 45° apart and cast inward from span out, and the result is the mean
            // flat distance from the axis to each hit.
            for (int k = 0; k < 8; k++)
            {
                Vector3 side = new Vector3(fan.x, 0f, fan.y);
                if (SurfaceHit(trunks, center + side * span, -side, span, out RaycastHit h)) { sum += GiantFlat(h.point - center); hits++; }
                fan = Turn(fan, 45f * Mathf.Deg2Rad);
            }
            // For example, with a reach of 5 and no hits, the radius is 0.04 × 10 = 0.4.
            return hits > 0 ? sum / hits : 0.04f * Mathf.Max(reach, 10f);
        }

        // The lowest bound of the foliage renderers, or the fallback when there are none.
        private static float CrownBottom(Transform tree, float fallback)
        {
            float bottom = float.PositiveInfinity;
            foreach (Renderer r in tree.GetComponentsInChildren<Renderer>(true))
                if (Leafy(r.transform, tree)) bottom = Mathf.Min(bottom, r.bounds.min.y);
            return float.IsInfinity(bottom) ? fallback : bottom;
        }

        // The campfire position: the named path's fire if present, else the chain's own.
        private static bool CampOf(ChainInstance place, string campPath, out Vector3 camp)
        {
            camp = Vector3.zero;
            // A null path skips the named lookup and goes straight to the chain's own campfire.
            Transform anchor = campPath != null ? place.Root.transform.Find(campPath) : null;
            Campfire fire = anchor != null ? anchor.GetComponentInChildren<Campfire>(true) : null;
            if (fire != null) { camp = fire.transform.position; return true; }
            if (place.Campfire != null) { camp = place.Campfire.transform.position; return true; }
            return false;
        }

        // The tree's ground points, or, with fewer than three of them, a ring of points around its foot.
        private static List<Vector3> RingOf(Transform tree, float height)
        {
            List<Vector3> ring = new List<Vector3>();
            Transform points = tree.Find("GroundPoints");
            // Ground points are used only when there are at least three. Otherwise a ring is built
            // 5% of the height out from the foot and 2% of the height below it.
            if (points != null && points.childCount >= 3)
            {
                foreach (Transform p in points) ring.Add(p.position);
                return ring;
            }
            Vector2 fan = new Vector2(1f, 0f);
            float r = 0.05f * height;
            for (int k = 0; k < AlpineFlankColumns; k++)
            {
                ring.Add(tree.position + new Vector3(fan.x * r, -0.02f * height, fan.y * r));
                // Each point turns a further 30° from the last, for AlpineFlankColumns points in
                // all.
                fan = Turn(fan, 30f * Mathf.Deg2Rad);
            }
            return ring;
        }

        /// <summary>
        /// Each point keeps its offset from foot, multiplied by f, around the new foot to. For
        /// example, with foot equal to to and f = 3, a point 2 m out ends 6 m out.
        /// </summary>
        private static List<Vector3> ScaledRing(List<Vector3> ring, Vector3 foot, Vector3 to, float f)
        {
            List<Vector3> scaled = new List<Vector3>(ring.Count);
            foreach (Vector3 v in ring) scaled.Add(to + (v - foot) * f);
            return scaled;
        }

        // The nearest terrain hit straight down between two heights, hits on the own transform's children
        // left out.
        private static bool TerrainBelow(Vector3 at, float top, float bottom, Transform own, out RaycastHit best)
        {
            best = default;
            bool found = false;
            Vector3 from = new Vector3(at.x, top, at.z);
            float length = top - bottom;
            // Written as a negation so that a NaN length, as well as zero or a negative one,
            // returns false before any cast.
            if (!(length > 0f)) return false;
            // RaycastAll returns hits in no set order, so the shortest distance is chosen
            // explicitly.
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, length, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                if ((own == null || !h.transform.IsChildOf(own)) && (!found || h.distance < best.distance))
                { best = h; found = true; }
            return found;
        }

        // Every ground point must find terrain below it; the deepest drop is the sink, allowed up to 4% of
        // the tree's height.
        private static bool Grounded(List<Vector3> ring, float height, Transform own, out float sink)
        {
            sink = 0f;
            // Each point searches up and down by the ring's radius plus NudgeRise, so a wider
            // footprint tolerates more uneven ground.
            float half = RingRadius(ring) + NudgeRise;
            foreach (Vector3 point in ring)
            {
                // One point with no terrain in its window refuses the whole footprint, and the
                // sink stays at the deepest value found so far.
                if (!TerrainBelow(point, point.y + half, point.y - half, own, out RaycastHit hit)) return false;
                // Terrain above a point gives a negative drop, which never lowers the sink below
                // 0.
                sink = Mathf.Max(sink, point.y - hit.point.y);
            }
            sink = Round16(sink);
            // For example, a tree 100 m tall may sink up to 4 m.
            return sink <= 0.04f * height;
        }

        // The ring's flat extremity from its own centroid.
        private static float RingRadius(List<Vector3> ring)
        {
            if (ring.Count == 0) return 0f;
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 v in ring) centroid += v;
            centroid /= ring.Count;
            float radius = 0f;
            foreach (Vector3 v in ring) radius = Mathf.Max(radius, GiantFlat(v - centroid));
            return radius;
        }

        // Lowers the tree by its sink; a tree that must stand is lowered by at most 4% of its height even
        // when not grounded. Returns the sink applied.
        private static float Settle(Transform tree, List<Vector3> ring, float height, bool mustStand)
        {
            float sink = 0f;
            bool grounded = Grounded(ring, height, tree, out sink);
            // When the footprint is not grounded, the sink holds only the drops found before the
            // failing point, and a tree that must stand is still lowered by them up to the 4% cap.
            if (!grounded && mustStand) sink = Mathf.Min(sink, 0.04f * height);
            // A tree that is not grounded and need not stand is not moved, and 0 is returned.
            if (sink > 0f && (grounded || mustStand))
            {
                tree.position -= new Vector3(0f, sink, 0f);
                Physics.SyncTransforms();
                return sink;
            }
            return 0f;
        }

        // A capsule over the lower half of the trunk, radius the caller's, must hold no terrain but the
        // own tree's children.
        private static bool TrunkClear(Vector3 foot, float height, float radius, Transform own)
        {
            float r = Mathf.Max(radius, 1f);
            // The radius is at least 1 m. For example, height 100 and radius 5 give a capsule from
            // 20 m to 45 m above the foot. For short trees, the top end is never allowed below the
            // bottom end.
            Vector3 a = foot + Vector3.up * (0.15f * height + r);
            Vector3 b = foot + Vector3.up * Mathf.Max(0.5f * height - r, 0.15f * height + r);
            foreach (Collider c in Physics.OverlapCapsule(a, b, r, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                if (own == null || !c.transform.IsChildOf(own)) return false;
            return true;
        }

        // The checks a placed giant answers to: crown spacing against earlier giants, a clear trunk and a
        // grounded footprint. Returns the refusal, or null.
        private static string Refusal(GiantTally tally, Transform tree, Vector3 foot, float height,
            float reach, float radius, float share, float gap, List<Vector3> ring, out float sink)
        {
            sink = 0f;
            // The checks run in this order, and the first failure is returned. The sink is only
            // filled once the footprint test runs.
            if (Crowded(tally, foot, reach, share, gap)) return "crown too close to another giant";
            if (!TrunkClear(foot, height, radius, tree)) return "trunk blocked";
            if (!Grounded(ring, height, tree, out sink)) return $"not grounded (sink {G(sink)})";
            return null;
        }

        private static bool Crowded(GiantTally tally, Vector3 foot, float reach, float share, float gap)
        {
            foreach (GiantMark prior in tally.Marks)
                if (GiantFlat(prior.Base - foot) < share * (reach + prior.Reach) + gap) return true;
            return false;
        }

        // One summary line per finished place. Giants not planned in this process came from the package.
        internal static void GiantReport(ChainInstance place)
        {
            if (!GiantPlace(place)) return;
            ChainInstance first = FinalAscentChain.Instances.Count > 0 ? FinalAscentChain.Instances[0] : null;
            // The tally counts are only reported when _giantPlan is the same object as the first
            // chain instance; otherwise a single package line is logged.
            if (first == null || !ReferenceEquals(_giantPlan, first))
            {
                GiantLog(place, "giants from the package (built by the generating machine).");
                return;
            }
            GiantTally t = TallyOf(place);
            switch (place.Kind)
            {
                case ChainKind.Roots:
                    GiantLog(place, $"giants: climbable {t.Climb} x{t.ClimbFactor.ToString("F2", CultureInfo.InvariantCulture)} "
                        + $"shelves {t.Shelves}, silhouettes {t.Silhouettes}/{t.SilhouettesWanted}, refused {t.Refused}");
                    break;
                case ChainKind.Tropics:
                    // The emergent target is worked out again from the y growth, the same way
                    // TropicsGiant sized its slots.
                    GiantLog(place, $"giants: emergent {t.Tropics}/{TropicsGiantCount(place.Grow.y)}, refused {t.Refused}");
                    break;
                case ChainKind.Gloom:
                    GiantLog(place, $"giants: mangroves {t.Gloom}, refused {t.Refused}");
                    break;
            }
        }

        // ---------- the Gloom floor: rows widened by the growth ----------
        internal static int GloomFloorRows(int resolution, float cell, float growth)
        { return cell > 0f ? Math.Max(2, resolution + Mathf.RoundToInt(growth / cell)) : resolution; }
        internal static float GloomFloorShift(int resolution, int rows, float cell)
        { return (rows - resolution) * cell * 0.5f; }

        // The height a shrink takes out between a and b, the plateau cut lowered by the growth.
        internal static float GloomShrinkLoss(float a, float b, float cut, float growth)
        {
            // Only a negative growth takes height away; zero, positive or NaN growth returns 0.
            if (!(growth < 0f)) return 0f;
            // For example, with a = 10, b = 50, cut 40 and growth −5, the plateau is 45 and the
            // loss is 5. With b = 38, the plateau is min(38, 35) = 35 and the loss is 3.
            float plateau = b > cut ? b + growth : Mathf.Min(b, cut + growth);
            return Mathf.Max(0f, b - Mathf.Max(a, plateau));
        }
    }
}
