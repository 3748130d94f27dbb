/*
 * Scales chosen trees into oversized "giants" for a chain place, and adjusts a tree's position or
 * trunk decor around them. For the Tropics kind, a tree takes the first free height slot whose
 * target top is two to four times its own height. For the Gloom kind, a lazily built plan spreads
 * z targets across the spawners' combined extent, and a tree whose foot lands in a target's window
 * is scaled by a factor hashed from its position. Each candidate must pass Refusal, which checks
 * crowding against earlier marks, trunk overlap and ground contact of its scaled footprint ring,
 * before it is scaled and sunk. Accepted giants fill a slot owner entry and add a mark to the
 * place's tally, so later candidates are checked against them. Physics.SyncTransforms follows
 * every move so the next raycasts see the new pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Casts +z rays at 15%, 30% and 45% of the tree's height to find the nearest terrain face
        /// in front of it. The push back along -z is radius * CoralGainStone + 2 minus that
        /// distance, capped at 40, and only happens where ground below the new spot is gentle
        /// enough. Returns the distance moved, or 0.
        /// </summary>
        private static float Unwall(Transform tree, float height, float radius)
        {
            float stone = Mathf.Infinity;
            foreach (float ratio in new float[] {0.15f, 0.30f, 0.45f})
            {
                foreach (RaycastHit h in Physics.RaycastAll(tree.position
                    + Vector3.up * (ratio * height), Vector3.forward,
                    radius * 3f + 20f, HelperFunctions.terrainMask,
                    QueryTriggerInteraction.Ignore))
                {
                    // Hits on the tree's own colliders are ignored.
                    if (h.transform.IsChildOf(tree)) { continue; }
                    float dist = h.distance;
                    if (dist < stone) { stone = dist; }
                }
            }
            float gain = radius * CoralGainStone + 2f - stone;
            // The negated test also rejects NaN gain.
            if (!(gain > 0f)) { return 0f; }
            gain = Mathf.Min(gain, 40f);
            Vector3 at = tree.position - new Vector3(0f, 0f, gain);
            RaycastHit best;
            // Searches from 20 above to 60 below the shifted spot, ignoring the tree itself; a
            // normal with y below 0.6 is a slope steeper than about 53 degrees and cancels the
            // move.
            if (!TerrainBelow(at, at.y + 20f, at.y - 60f, tree, out best)
                || best.normal.y < 0.6f)
            {
                return 0f;
            }
            // Only x and z come from the shifted spot; y snaps to the ground that was hit.
            tree.position = new Vector3(at.x, best.point.y, at.z);
            Physics.SyncTransforms();
            return gain;
        }

        /// <summary>
        /// Places props from the DecorSpawner on the tree's ShelfNode child onto the trunk surface
        /// between heights from and to. Each planned pick casts inward toward the trunk axis
        /// against the non-leafy colliders and is rejected if it sits closer than ShelfNeed to an
        /// earlier shelf. Returns the number placed; big counts placed picks with Scale above 1.
        /// </summary>
        private static int ShelvesOn(ChainInstance place, Transform tree,
            float from, float to, float reach, float radius, out int big)
        {
            big = 0;
            Transform root = tree.Find(ShelfNode);
            DecorSpawner decor = root != null ? root.GetComponent<DecorSpawner>()
                : null;
            // The negated comparison also rejects an empty or NaN height band.
            if (decor == null || decor.props == null || decor.props.Length == 0
                || !(to > from))
            {
                GiantLog(place, "giant shelves: no shelf decor spawner or "
                    + "no trunk - none.");
                return 0;
            }
            int count = ShelfCount(from, to);
            uint salt = GiantSalt(place, "shelves");
            // Plans a quarter more picks than needed to cover misses and crowding: count 20 plans
            // 25, while count 120 would plan 150 and is capped at 140.
            int wanted = Mathf.Min(140, count + Mathf.CeilToInt(count * 0.25f));
            List<ShelfPick> picks = ShelfScatter(from, to, radius, wanted, salt);
            List<Collider> colliders = TrunkColliders(tree);
            List<KeyValuePair<Vector3, int>> placed =
                new List<KeyValuePair<Vector3, int>>();
            // Each ray starts rayLen outside the axis and points inward, so it ends at the axis;
            // the length is never below 20.
            float rayLen = Mathf.Max(reach, 10f) + 10f;
            int skippedMiss = 0, skippedClose = 0;
            // Stops once count shelves are placed or the picks run out.
            for (int i = 0; i < picks.Count && placed.Count < count; i++)
            {
                ShelfPick pick = picks[i];
                Vector2 dir = DirOf(pick.Angle);
                Vector3 dir3 = new Vector3(dir.x, 0f, dir.y);
                Vector3 origin = new Vector3(tree.position.x, pick.Height,
                    tree.position.z);
                RaycastHit hit;
                if (!SurfaceHit(colliders, origin + dir3 * rayLen, -dir3,
                    rayLen, out hit))
                {
                    skippedMiss++;
                    continue;
                }
                // Sets the prop 0.25 out from the trunk surface along the outward direction.
                Vector3 position = hit.point + dir3 * 0.25f;
                bool tooClose = false;
                foreach (KeyValuePair<Vector3, int> kept in placed)
                {
                    if ((kept.Key - position).magnitude
                        < ShelfNeed(kept.Value, pick.Scale))
                    {
                        tooClose = true;
                        break;
                    }
                }
                if (tooClose) { skippedClose++; continue; }
                // The Min keeps the index in range if the hash returns exactly 1.
                GameObject prefab = decor.props[Mathf.Min(
                    decor.props.Length - 1,
                    (int)(GiantHash01(salt, i, 43) * decor.props.Length))];
                // A null prefab still uses up the pick but is counted as neither a miss nor a
                // crowding skip.
                if (prefab == null) { continue; }
                Quaternion local = Quaternion.AngleAxis(360f * GiantHash01(
                    salt, i, 47), Vector3.up);
                GameObject made = UnityEngine.Object.Instantiate(prefab,
                    position, local);
                // Keeps the world pose while parenting under the shelf node.
                made.transform.SetParent(root, true);
                float scale = Mathf.Lerp(decor.scaleMinMax.x,
                    decor.scaleMinMax.y, GiantHash01(salt, i, 59));
                // Multiplies the prefab's own scale by the decor range value and the pick's size
                // class.
                made.transform.localScale *= scale * pick.Scale;
                placed.Add(new KeyValuePair<Vector3, int>(position, pick.Scale));
                if (pick.Scale > 1) { big++; }
            }
            // Once shelves are placed by hand, the decor spawner's spawn points are cleared and
            // its spawn count range is set to zero.
            decor.spawnPoints = new Transform[0];
            decor.minMaxSpawn = Vector2Int.zero;
            decor.overallSpawnChance = 1f;
            Physics.SyncTransforms();
            if (placed.Count < count)
            {
                GiantLog(place, "giant shelves " + placed.Count + "/"
                    + count + ": planned " + picks.Count + ", missed the trunk "
                    + skippedMiss + ", too close " + skippedClose + ".");
            }
            return placed.Count;
        }

        /// <summary>
        /// Gives a tree the first free Tropics slot it can reach by scaling two to four times,
        /// subject to Refusal. On success it scales the tree about its pivot, lowers it by the
        /// reported sink, records the spawner as slot owner and adds a mark.
        /// </summary>
        private static void TropicsGiant(GiantJob job, PropSpawner spawner,
            Transform tree)
        {
            ChainInstance place = job.Place;
            GiantTally tally = TallyOf(place);
            float growth = place.Grow.y;
            int slots = TropicsGiantCount(growth);
            if (slots <= 0) { return; }
            // A length mismatch allocates a fresh array with every slot free, dropping any earlier
            // owners.
            if (tally.SlotOwners == null || tally.SlotOwners.Length != slots)
            {
                tally.SlotOwners = new int[slots];
            }
            Vector3 foot = tree.position;
            float height = TopOf(tree) - foot.y;
            // The negated test also skips trees with NaN height.
            if (!(height > 1f)) { return; }
            // The cut height is measured from the place root's world height.
            float cut = place.Root.transform.position.y + Tropics.Cut;
            Vector3 camp;
            bool hasCamp = CampOf(place, Tropics.Camp, out camp);
            int slot = -1;
            float factor = 0f;
            for (int i = 0; i < slots; i++)
            {
                if (tally.SlotOwners[i] != 0) { continue; }
                float top = TropicsTop(i, slots, cut, growth);
                // A slot's top is kept at least 40 below the camp.
                if (hasCamp) { top = Mathf.Min(top, camp.y - 40f); }
                // Example: foot y 100, height 30, top 190 gives ratio 3 and is accepted; top 250
                // gives 5 and the slot is skipped.
                float ratio = (top - foot.y) / height;
                if (ratio >= 2f && ratio <= 4f)
                {
                    slot = i;
                    factor = ratio;
                    break;
                }
            }
            if (slot < 0) { return; }
            float reach = ReachOf(tree, false);
            float radius = TrunkRadius(tree, foot.y + 0.3f * height, reach);
            float sink;
            // Every size is passed already multiplied by the factor, so the checks describe the
            // tree after scaling; the ring is scaled about the foot. A share of 0.75 with no gap
            // lets crowns overlap somewhat.
            string refused = Refusal(tally, tree, foot, height * factor,
                reach * factor, radius * factor, 0.75f, 0f,
                ScaledRing(RingOf(tree, height), foot, foot, factor), out sink);
            if (refused != null)
            {
                tally.Refused++;
                GiantLog(place, string.Format(
                    "giant emergent tree slot {0}/{1} on '{2}' refused: {3}.",
                    slot + 1, slots, spawner.name, refused));
                return;
            }
            tree.localScale *= factor;
            // Lowers by sink from the original foot, after scaling about the same pivot.
            tree.position = foot - new Vector3(0f, sink, 0f);
            Physics.SyncTransforms();
            tally.SlotOwners[slot] = spawner.GetInstanceID();
            tally.Tropics++;
            job.Made++;
            // The mark stores the sunk position and scaled reach for later Crowded checks.
            tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(),
                Base = tree.position, Reach = reach * factor });
            GiantLog(place, string.Format(
                "giant emergent tree slot {0}/{1} on '{2}' x{3} ", slot + 1, slots,
                spawner.name, factor.ToString("F2", CultureInfo.InvariantCulture))
                + "at (" + G(foot.x) + ", " + G(foot.y) + ", " + G(foot.z)
                + ") top " + G(foot.y + height * factor) + " sink " + G(sink));
        }

        /// <summary>
        /// Scales a Gloom tree whose foot z falls in a planned target window, using a factor hashed
        /// from its position. Refusal is stricter here than for Tropics: any earlier giant base
        /// within 300 flat units refuses the tree, crowns need full separation plus 40, and the
        /// crown must stay clear of the camp.
        /// </summary>
        private static void GloomGiant(GiantJob job, PropSpawner spawner,
            Transform tree, int before)
        {
            ChainInstance place = job.Place;
            // Non-random spawners only offer trees while before is within five of nrOfSpawns: with
            // nrOfSpawns 30, before 24 returns and before 25 continues.
            if (!spawner.randomSpawns && before < spawner.nrOfSpawns - 5) { return; }
            GiantTally tally = TallyOf(place);
            // The plan is built once per place, on the first candidate tree.
            if (tally.GloomTargets == null) { GloomPlan(place, tally); }
            Vector3 foot = tree.position;
            int slot = GloomSlotOf(foot.z, tally.GloomTargets, tally.GloomWindow);
            if (slot < 0 || tally.SlotOwners[slot] != 0) { return; }
            float height = TopOf(tree) - foot.y;
            if (!(height > 1f)) { return; }
            // Foot x and z are quantised to 1/16 unit, so the same spot always gets the same
            // factor for a given place salt.
            float factor = GloomFactor(GiantHash01(GiantSalt(place, "gloom"),
                Mathf.RoundToInt(foot.x * 16f), Mathf.RoundToInt(foot.z * 16f)));
            float reach = ReachOf(tree, true);
            float radius = TrunkRadius(tree, foot.y + 0.3f * height, reach);
            string refused = null;
            // A flat base distance under 300 to any earlier giant refuses the tree before the
            // costlier physics checks run.
            foreach (GiantMark mark in tally.Marks)
            {
                if (GiantFlat(mark.Base - foot) < 300f)
                {
                    refused = "base too close to another giant";
                    break;
                }
            }
            float sink = 0f;
            if (refused == null)
            {
                refused = Refusal(tally, tree, foot, height * factor,
                    reach * factor, radius * factor, 1f, 40f,
                    ScaledRing(RingOf(tree, height), foot, foot, factor),
                    out sink);
            }
            Vector3 camp;
            // A null path makes CampOf use only the place's own campfire.
            if (refused == null && CampOf(place, null, out camp)
                && GiantFlat(camp - foot) < reach * factor + 40f)
            {
                refused = "crown over the camp";
            }
            if (refused != null)
            {
                tally.Refused++;
                GiantLog(place, string.Format(
                    "giant mangrove slot {0}/{1} on '{2}' refused: {3}.",
                    slot + 1, tally.GloomTargets.Length, spawner.name, refused));
                return;
            }
            tree.localScale *= factor;
            tree.position = foot - new Vector3(0f, sink, 0f);
            Physics.SyncTransforms();
            job.Made++;
            tally.Gloom++;
            tally.SlotOwners[slot] = spawner.GetInstanceID();
            tally.Marks.Add(new GiantMark { Spawner = spawner.GetInstanceID(),
                Base = tree.position, Reach = reach * factor });
            string ceiling = "";
            // The ghost ceiling is read only to add to the log line.
            Peak.GhostBallSpawner ghosts =
                place.Root.GetComponentInChildren<Peak.GhostBallSpawner>(true);
            if (ghosts != null && ghosts.maxHeightTransform != null)
            {
                ceiling = " ghost ceiling "
                    + G(ghosts.maxHeightTransform.position.y);
            }
            GiantLog(place, string.Format("giant mangrove slot {0}/{1} on '{2}' ",
                slot + 1, tally.GloomTargets.Length, spawner.name)
                + "x" + factor.ToString("F2", CultureInfo.InvariantCulture)
                + " at (" + G(foot.x) + ", " + G(foot.y) + ", " + G(foot.z)
                + ") target " + G(tally.GloomTargets[slot]) + " top "
                + G(foot.y + height * factor) + " reach " + G(reach * factor)
                + " sink " + G(sink) + ceiling);
        }

        /// <summary>
        /// Takes the world-z extent of every Gloom spawner belonging to this place and spreads the
        /// planned number of target z values over it. Example: a spawner at z 500 with area (40,
        /// 200), |up.z| 1 and |right.z| 0 covers z 400 to 600.
        /// </summary>
        private static void GloomPlan(ChainInstance place, GiantTally tally)
        {
            float low = Mathf.Infinity;
            float high = Mathf.NegativeInfinity;
            foreach (PropSpawner spawner in
                place.Root.GetComponentsInChildren<PropSpawner>(true))
            {
                GiantJob job = JobOf(spawner);
                if (job == null || job.Role != GiantRole.Gloom
                    || !ReferenceEquals(job.Place, place))
                {
                    continue;
                }
                Transform t = spawner.transform;
                // Projects the spawner's rectangular area onto world z through the z components of
                // its rotated axes.
                float half = 0.5f * (spawner.area.y * Mathf.Abs(t.up.z)
                    + spawner.area.x * Mathf.Abs(t.right.z));
                low = Mathf.Min(low, t.position.z - half);
                high = Mathf.Max(high, t.position.z + half);
            }
            // With no matching spawner, low stays infinite and high negative infinite, so the
            // count is 0 and the targets, window and slot owners are all empty.
            int count = high > low
                ? GloomGiantCount(place.Grow.z, GloomStep()) : 0;
            tally.GloomTargets = count > 0
                ? GloomTargets(low, high, count, GiantSalt(place, "gloom slots"))
                : new float[0];
            tally.GloomWindow = count > 0 ? GloomWindowOf(high - low, count) : 0f;
            // One owner entry per target, all free.
            tally.SlotOwners = new int[tally.GloomTargets.Length];
            string targets = "";
            foreach (float target in tally.GloomTargets)
            {
                targets = targets + (targets.Length > 0 ? ", " : "") + G(target);
            }
            GiantLog(place, string.Format(
                "giant mangroves planned {0} over z {1}-{2} (dz {3}): targets [{4}] ",
                count, G(low), G(high), G(place.Grow.z), targets)
                + "window " + G(tally.GloomWindow));
        }

        /// <summary>
        /// Reads the z growth of the Gloom plan row at GiantFrom, or 0 when the row has no growth
        /// table or no such entry.
        /// </summary>
        private static float GloomStep()
        {
            PlanRow row = PlanOf(ChainKind.Gloom);
            Vector3 growth;
            if (row.Growth == null || !row.Growth.TryGetValue(GiantFrom, out growth))
            {
                return 0f;
            }
            return growth.z;
        }

        /// <summary>
        /// Horizontal length, ignoring y.
        /// </summary>
        private static float GiantFlat(Vector3 v)
        {
            return Mathf.Sqrt(v.x * v.x + v.z * v.z);
        }

        /// <summary>
        /// Returns the largest horizontal distance from the tree's foot to a world-space corner of
        /// any mesh's local bounds. Meshes under inactive children are included. With mainOnly,
        /// only the mesh whose world-scaled bounds diagonal is longest counts.
        /// </summary>
        private static float ReachOf(Transform tree, bool mainOnly = false)
        {
            float reach = 0f;
            Vector3 foot = tree.position;
            MeshFilter main = null;
            float mainSize = -1f;
            if (mainOnly)
            {
                foreach (MeshFilter filter in
                    tree.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Uses lossyScale to compare sizes; meshes without a shared mesh rank below
                    // every real one.
                    float size = filter.sharedMesh != null
                        ? Vector3.Scale(filter.sharedMesh.bounds.size,
                            filter.transform.lossyScale).sqrMagnitude
                        : -1f;
                    if (size > mainSize)
                    {
                        main = filter;
                        mainSize = size;
                    }
                }
            }
            foreach (MeshFilter filter in
                tree.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) { continue; }
                if (mainOnly && filter != main) { continue; }
                Bounds bounds = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of corner pick the x, y and z sign: corner 5 (binary 101) is
                // (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = toWorld.MultiplyPoint3x4(bounds.center
                        + Vector3.Scale(bounds.extents, new Vector3(
                            (corner & 1) == 0 ? -1f : 1f,
                            (corner & 2) == 0 ? -1f : 1f,
                            (corner & 4) == 0 ? -1f : 1f)));
                    reach = Mathf.Max(reach, GiantFlat(point - foot));
                }
            }
            return reach;
        }

        /// <summary>
        /// True when part, or any ancestor below the tree, has a name containing a foliage word,
        /// ignoring case; the tree's own name is not checked.
        /// </summary>
        private static bool Leafy(Transform part, Transform tree)
        {
            for (Transform t = part; t != null && t != tree; t = t.parent)
            {
                string name = t.name.ToLowerInvariant();
                if (name.Contains("foliage") || name.Contains("leaf")
                    || name.Contains("leaves") || name.Contains("crown")
                    || name.Contains("canopy"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Enabled, non-trigger colliders not under a leafy node, including those on inactive
        /// children.
        /// </summary>
        private static List<Collider> TrunkColliders(Transform tree)
        {
            List<Collider> colliders = new List<Collider>();
            foreach (Collider c in tree.GetComponentsInChildren<Collider>(true))
            {
                if (!c.isTrigger && c.enabled && !Leafy(c.transform, tree))
                {
                    colliders.Add(c);
                }
            }
            return colliders;
        }

        /// <summary>
        /// Returns the nearest hit on the listed colliders only, using each collider's own Raycast,
        /// so layers and other scene objects play no part.
        /// </summary>
        private static bool SurfaceHit(List<Collider> colliders, Vector3 from,
            Vector3 dir, float length, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool found = false;
            Ray ray = new Ray(from, dir);
            foreach (Collider c in colliders)
            {
                RaycastHit hit;
                if (!c.Raycast(ray, out hit, length)) { continue; }
                if (!found || hit.distance < best.distance)
                {
                    best = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Averages the horizontal distance from the axis to the trunk surface along eight
        /// directions at height y, turning by π/4 (0.785398) each step. With no hits, it falls back
        /// to 4% of max(reach, 10): reach 50 gives 2.
        /// </summary>
        private static float TrunkRadius(Transform tree, float y, float reach)
        {
            List<Collider> colliders = TrunkColliders(tree);
            Vector3 centre = new Vector3(tree.position.x, y, tree.position.z);
            float rayLen = Mathf.Max(reach, 10f) + 10f;
            float sum = 0f;
            int hits = 0;
            Vector2 dir = new Vector2(1f, 0f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir3 = new Vector3(dir.x, 0f, dir.y);
                RaycastHit hit;
                if (SurfaceHit(colliders, centre + dir3 * rayLen, -dir3, rayLen,
                    out hit))
                {
                    sum += GiantFlat(hit.point - centre);
                    hits++;
                }
                dir = Turn(dir, 0.785398f);
            }
            if (hits <= 0) { return 0.04f * Mathf.Max(reach, 10f); }
            return sum / hits;
        }

        /// <summary>
        /// Lowest world bounds y among leafy renderers, or fallback when the tree has none.
        /// </summary>
        private static float CrownBottom(Transform tree, float fallback)
        {
            float bottom = Mathf.Infinity;
            foreach (Renderer r in tree.GetComponentsInChildren<Renderer>(true))
            {
                if (Leafy(r.transform, tree))
                {
                    bottom = Mathf.Min(bottom, r.bounds.min.y);
                }
            }
            if (!float.IsInfinity(bottom)) { return bottom; }
            return fallback;
        }

        /// <summary>
        /// Prefers a campfire found under campPath, then the place's own campfire; camp stays at
        /// zero when it returns false.
        /// </summary>
        private static bool CampOf(ChainInstance place, string campPath,
            out Vector3 camp)
        {
            camp = Vector3.zero;
            Transform node = campPath != null
                ? place.Root.transform.Find(campPath) : null;
            Campfire fire = node != null
                ? node.GetComponentInChildren<Campfire>(true) : null;
            if (fire != null)
            {
                camp = fire.transform.position;
                return true;
            }
            if (place.Campfire != null)
            {
                camp = place.Campfire.transform.position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the world positions of GroundPoints children when there are at least three.
        /// Otherwise it builds 12 points at π/6 (0.523599) steps, 5% of the height out from the
        /// pivot and 2% below it: height 40 gives radius 2 and a drop of 0.8.
        /// </summary>
        private static List<Vector3> RingOf(Transform tree, float height)
        {
            List<Vector3> ring = new List<Vector3>();
            Transform points = tree.Find("GroundPoints");
            if (points != null && points.childCount >= 3)
            {
                foreach (Transform point in points)
                {
                    ring.Add(point.position);
                }
                return ring;
            }
            Vector2 dir = new Vector2(1f, 0f);
            float spread = 0.05f * height;
            for (int i = 0; i < 12; i++)
            {
                ring.Add(tree.position + new Vector3(dir.x * spread,
                    -0.02f * height, dir.y * spread));
                dir = Turn(dir, 0.523599f);
            }
            return ring;
        }

        /// <summary>
        /// Scales each point's offset from foot by f and re-anchors it at to; callers pass foot
        /// twice, so this is a pure scale about the foot.
        /// </summary>
        private static List<Vector3> ScaledRing(List<Vector3> ring, Vector3 foot,
            Vector3 to, float f)
        {
            List<Vector3> scaled = new List<Vector3>(ring.Count);
            foreach (Vector3 point in ring)
            {
                scaled.Add(to + (point - foot) * f);
            }
            return scaled;
        }

        /// <summary>
        /// Nearest downward terrain-map hit between heights top and bottom at at's x and z,
        /// skipping own; an empty or NaN span returns false.
        /// </summary>
        private static bool TerrainBelow(Vector3 at, float top, float bottom,
            Transform own, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool found = false;
            Vector3 origin = new Vector3(at.x, top, at.z);
            float length = top - bottom;
            if (!(length > 0f)) { return false; }
            foreach (RaycastHit h in Physics.RaycastAll(origin, Vector3.down,
                length, HelperFunctions.terrainMapMask,
                QueryTriggerInteraction.Ignore))
            {
                if (own != null && h.transform.IsChildOf(own)) { continue; }
                if (!found || h.distance < best.distance)
                {
                    best = h;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Each ring point needs terrain within span above or below it, or the test fails at once
        /// with sink as measured so far. Sink is the largest height of any point above its ground,
        /// never below 0 since it starts at 0, rounded by Round16. The tree counts as grounded only
        /// if that sink is at most 4% of its height: with height 100, a point hovering 3 passes and
        /// one at 5 fails.
        /// </summary>
        private static bool Grounded(List<Vector3> ring, float height,
            Transform own, out float sink)
        {
            sink = 0f;
            float span = RingRadius(ring) + 20f;
            foreach (Vector3 point in ring)
            {
                RaycastHit hit;
                if (!TerrainBelow(point, point.y + span, point.y - span, own,
                    out hit))
                {
                    return false;
                }
                sink = Mathf.Max(sink, point.y - hit.point.y);
            }
            sink = Round16(sink);
            return sink <= 0.04f * height;
        }

        /// <summary>
        /// Largest flat distance from the centroid; an empty ring has radius 0.
        /// </summary>
        private static float RingRadius(List<Vector3> ring)
        {
            if (ring.Count == 0) { return 0f; }
            Vector3 centre = Vector3.zero;
            foreach (Vector3 point in ring) { centre += point; }
            centre /= ring.Count;
            float radius = 0f;
            foreach (Vector3 point in ring)
            {
                radius = Mathf.Max(radius, GiantFlat(point - centre));
            }
            return radius;
        }

        /// <summary>
        /// Lowers the tree by the sink when it is grounded. When it is not grounded but mustStand
        /// is set, it still lowers by the sink, clamped to 4% of the height. Returns the amount
        /// lowered.
        /// </summary>
        private static float Settle(Transform tree, List<Vector3> ring,
            float height, bool mustStand)
        {
            float sink;
            bool grounded = Grounded(ring, height, tree, out sink);
            if (!grounded && mustStand)
            {
                sink = Mathf.Min(sink, 0.04f * height);
            }
            if (sink > 0f && (grounded || mustStand))
            {
                tree.position -= new Vector3(0f, sink, 0f);
                Physics.SyncTransforms();
                return sink;
            }
            return 0f;
        }

        /// <summary>
        /// Sweeps a capsule of radius max(radius, 1) over the lower trunk, from 15% of the height
        /// plus r up to 50% minus r (never below the start). Any terrain-map collider not under own
        /// blocks it, and with own null any overlap does. Example: height 40 and r 2 gives a span
        /// from 8 to 18.
        /// </summary>
        private static bool TrunkClear(Vector3 foot, float height, float radius,
            Transform own)
        {
            float r = Mathf.Max(radius, 1f);
            Vector3 low = foot + Vector3.up * (0.15f * height + r);
            Vector3 high = foot + Vector3.up
                * Mathf.Max(0.5f * height - r, 0.15f * height + r);
            foreach (Collider c in Physics.OverlapCapsule(low, high, r,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                if (own == null || !c.transform.IsChildOf(own)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Runs the checks in order of cost and returns the first reason, or null when all pass.
        /// Sink is set only by the ground check, so it stays 0 when crowding or a blocked trunk
        /// refuses the tree.
        /// </summary>
        private static string Refusal(GiantTally tally, Transform tree,
            Vector3 foot, float height, float reach, float radius, float share,
            float gap, List<Vector3> ring, out float sink)
        {
            sink = 0f;
            if (Crowded(tally, foot, reach, share, gap))
            {
                return "crown too close to another giant";
            }
            if (!TrunkClear(foot, height, radius, tree)) { return "trunk blocked"; }
            if (!Grounded(ring, height, tree, out sink))
            {
                return "not grounded (sink " + G(sink) + ")";
            }
            return null;
        }

        /// <summary>
        /// Example: reaches 30 and 20 with share 0.75 and gap 0 need a base distance of 37.5;
        /// Gloom's share 1 and gap 40 need 90.
        /// </summary>
        private static bool Crowded(GiantTally tally, Vector3 foot, float reach,
            float share, float gap)
        {
            foreach (GiantMark mark in tally.Marks)
            {
                if (GiantFlat(mark.Base - foot) < share * (reach + mark.Reach) + gap)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs the per-kind tally only when _giantPlan is the first chain instance; otherwise it
        /// logs that the giants came from the package.
        /// </summary>
        internal static void GiantReport(ChainInstance place)
        {
            if (!GiantPlace(place)) { return; }
            ChainInstance first = FinalAscentChain.Instances.Count > 0
                ? FinalAscentChain.Instances[0] : null;
            if (first == null || !ReferenceEquals(_giantPlan, first))
            {
                GiantLog(place,
                    "giants from the package (built by the generating machine).");
                return;
            }
            GiantTally tally = TallyOf(place);
            switch (place.Kind)
            {
                case ChainKind.Roots:
                    GiantLog(place, string.Format("giants: climbable {0} x{1} ",
                        tally.Climb, tally.ClimbFactor.ToString("F2",
                            CultureInfo.InvariantCulture))
                        + string.Format(
                            "shelves {0}, silhouettes {1}/{2}, refused {3}",
                            tally.Shelves, tally.Silhouettes,
                            tally.SilhouettesWanted, tally.Refused));
                    return;
                case ChainKind.Tropics:
                    GiantLog(place, string.Format(
                        "giants: emergent {0}/{1}, refused {2}", tally.Tropics,
                        TropicsGiantCount(place.Grow.y), tally.Refused));
                    return;
                case ChainKind.Gloom:
                    GiantLog(place, string.Format(
                        "giants: mangroves {0}, refused {1}", tally.Gloom,
                        tally.Refused));
                    return;
            }
        }

        /// <summary>
        /// Adds round(growth / cell) rows, with at least 2 rows in total: resolution 10, cell 4 and
        /// growth 20 give 15, while growth -40 gives 0 and so 2. A cell of 0 or less, or NaN,
        /// leaves the resolution unchanged.
        /// </summary>
        internal static int GloomFloorRows(int resolution, float cell, float growth)
        {
            if (!(cell > 0f)) { return resolution; }
            return Math.Max(2, resolution + Mathf.RoundToInt(growth / cell));
        }

        /// <summary>
        /// Half the width of the added rows: 15 rows over resolution 10 with cell 4 shift by 10.
        /// </summary>
        internal static float GloomFloorShift(int resolution, int rows, float cell)
        {
            return (rows - resolution) * cell * 0.5f;
        }

        /// <summary>
        /// Length of [a, b] lost when shrinking, 0 for zero or positive growth. If b lies above
        /// cut, the end moves down by growth; otherwise it stops at cut + growth. Example: a 0, b
        /// 100, cut 50, growth -30 loses 30; with b 40 the end is min(40, 20) and 20 is lost.
        /// </summary>
        internal static float GloomShrinkLoss(float a, float b, float cut,
            float growth)
        {
            if (!(growth < 0f)) { return 0f; }
            float end = b > cut ? b + growth : Mathf.Min(b, cut + growth);
            return Mathf.Max(0f, b - Mathf.Max(a, end));
        }

        /// <summary>
        /// Splits positive growth into equal steps no longer than pitch: growth 25 and pitch 10
        /// give 3 steps of about 8.33 with 1.67 overlap. Otherwise there are no steps, and overlap
        /// is the amount shrunk.
        /// </summary>
        internal static void GloomFencePlan(float growth, float pitch,
            out int count, out float step, out float overlap)
        {
            if (growth > 0f && pitch > 0f)
            {
                count = Mathf.CeilToInt(growth / pitch);
                step = growth / count;
                overlap = pitch - step;
                return;
            }
            count = 0;
            step = 0f;
            overlap = growth < 0f ? -growth : 0f;
        }

        /// <summary>
        /// Equals 0.4 + h, mapping 0 to 0.4 and 1 to 1.4.
        /// </summary>
        internal static void GloomFenceSetOff(float h0, float h1, out float start,
            out float end)
        {
            start = 0.9f + 0.5f * (2f * h0 - 1f);
            end = 0.9f + 0.5f * (2f * h1 - 1f);
        }

        /// <summary>
        /// When growing, the count scales with growth / GloomWalk and is not capped. Otherwise the
        /// count scales by (GloomWalk + growth) / GloomWalk, is at least shrunk (and 5 with fires),
        /// and is capped at count. Zero growth keeps count.
        /// </summary>
        internal static int GloomRunCount(int count, float growth, bool fires,
            int shrunk)
        {
            if (growth > 0f)
            {
                return Mathf.RoundToInt(count * growth / GloomWalk);
            }
            int runs = Mathf.Max(shrunk,
                Mathf.RoundToInt(count * (GloomWalk + growth) / GloomWalk));
            if (fires) { runs = Mathf.Max(runs, 5); }
            return Mathf.Min(count, runs);
        }

        /// <summary>
        /// Length 100 with growth 20 gives 1.2; a length of 0 or less returns 1.
        /// </summary>
        internal static float GloomStretchRatio(float length, float growth)
        {
            if (!(length > 0f)) { return 1f; }
            return (length + growth) / length;
        }

        /// <summary>
        /// Shrinking uses the fixed low rectangle. Otherwise the centre moves by growth and the
        /// length stays b - a, so zero growth gives the plain midpoint.
        /// </summary>
        internal static void GloomStatueRect(float a, float b, float growth,
            out float centre, out float length)
        {
            if (growth < 0f)
            {
                centre = GloomStatueLowCentre;
                length = GloomStatueLowLength;
                return;
            }
            centre = (a + b) * 0.5f + growth;
            length = b - a;
        }

        /// <summary>
        /// Zero growth gives no loss and so an empty plan.
        /// </summary>
        internal static List<LineTile> GloomFieldPlan(float a, float b,
            float growth, int count)
        {
            if (growth > 0f) { return FieldPlan(a, b, growth, count); }
            List<LineTile> plan = new List<LineTile>();
            float loss = GloomShrinkLoss(a, b, GloomCut, growth);
            if (loss > 0f) { plan.Add(FieldShrinkPlan(a, b, loss, count)); }
            return plan;
        }
    }
}
