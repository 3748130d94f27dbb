/*
 * Fits a solo caldera slot of FinalAscentChain.Instances into its neighbours. It works out the
 * slot's CalderaShape from the block after it, then removes props of other vanilla blocks and of
 * the summit cap that the lip buries, and reports what went as text. Every test frames a position
 * by subtracting FinalAscentGrow.Frame and compares it with the shape's per-column z bounds and
 * surface heights, only for x from CalderaLipX0 to 252. Other helpers seat campfire food, scatter
 * dressing into bands between column bounds, give a solo citadel its join and seam shift, and hide
 * the next block's parts under the ramp.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        // Props of other blocks and the summit cap that lie under a solo caldera's lip are cleared; returns a report line.
        internal static string ClearUnderCalderaLip(ChainInstance place, GameObject cap)
        {
            // Only a vanilla solo caldera with a live root is handled; any other slot gets null
            // rather than a report line, so callers must allow for a null string.
            if (place == null || place.Kind != ChainKind.Caldera || !place.Solo || place.ModId != null || (Object)place.Root == (Object)null)
            {
                return null;
            }

            List<ChainInstance> chain = FinalAscentChain.Instances;
            CalderaShape shape = CalderaShapeOf(place);
            // Subtracting this frame from a world position gives the caldera-local coordinates in
            // which the shape's bounds and heights are expressed.
            Vector3 shift = FinalAscentGrow.Frame(place);
            ChainInstance after = place.Index + 1 < chain.Count ? chain[place.Index + 1] : null;
            // The arrival root is set only when the next slot is vanilla, alive and of a kind that
            // climbs the ramp; otherwise it stays null and no piece is ever kept.
            GameObject arrival = after != null && after.ModId == null && (Object)after.Root != (Object)null && ArrivesOnRamp(after.Kind) ? after.Root : null;

            int kept = 0;
            // The set holds roots that must not become holders, starting with the caldera itself
            // so its own props are never cleared; HashSet.Add returning false later also drops a
            // block or cap listed twice.
            HashSet<GameObject> roots = new HashSet<GameObject> { place.Root };
            // with a ramp, the next block is skipped as a holder
            if (shape.Ramp && (Object)chain[place.Index + 1].Root != (Object)null)
            {
                roots.Add(chain[place.Index + 1].Root);
            }

            List<KeyValuePair<string, GameObject>> holders = new List<KeyValuePair<string, GameObject>>();
            foreach (ChainInstance instance in chain)
            {
                // Each live vanilla block not already in roots becomes a holder, labelled with its
                // one-based slot number and kind, e.g. index 2 of kind Alpine gives "slot 3
                // (Alpine)".
                if ((Object)instance.Root != (Object)null && instance.ModId == null && roots.Add(instance.Root))
                {
                    holders.Add(new KeyValuePair<string, GameObject>("slot " + (instance.Index + 1) + " (" + instance.Kind + ")", instance.Root));
                }
            }
            // The cap is skipped when missing or when it is already one of the roots.
            if ((Object)cap != (Object)null && roots.Add(cap))
            {
                holders.Add(new KeyValuePair<string, GameObject>("summit cap", cap));
            }

            // the lip's range front to back, with a margin
            float lo = float.MaxValue, hi = float.MinValue;
            // lo ends as the smallest first bound and hi as the largest last bound over every
            // column, so the z window covers the whole lip however its columns vary.
            foreach (float x in shape.Columns())
            {
                CalderaColumn column = shape.Column(x);
                lo = Mathf.Min(lo, column.Bound[0]);
                hi = Mathf.Max(hi, column.Bound[column.Bound.Length - 1]);
            }
            // With the 20 margin a lip whose bounds span 1754 to 1900 is searched from 1734 to
            // 1920.
            lo -= 20f;
            hi += 20f;
            // Props further than this from the centre line in x are not considered at all.
            const float Reach = 272f;

            List<KeyValuePair<PropSpawner, GameObject>> doomed = new List<KeyValuePair<PropSpawner, GameObject>>();
            List<string> blended = new List<string>();
            int inRange = 0;
            foreach (KeyValuePair<string, GameObject> holder in holders)
            {
                // Counts per spawner name, ordered ordinally so the report lists spawners in the
                // same order on every run.
                SortedDictionary<string, int> parts = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
                int before = doomed.Count;
                // only the active props directly under each spawner
                foreach (PropSpawner spawner in holder.Value.GetComponentsInChildren<PropSpawner>(false))
                {
                    // Only direct children of each spawner are props; deeper transforms are
                    // treated as parts of them.
                    Transform pool = spawner.transform;
                    for (int i = 0; i < pool.childCount; i++)
                    {
                        GameObject prop = pool.GetChild(i).gameObject;
                        Vector3 at = prop.transform.position - shift;
                        // Inactive props, props outside the x reach or z window, and any prop
                        // holding a LavaRiver, even an inactive one, are neither counted nor
                        // removed.
                        if (!prop.activeInHierarchy || Mathf.Abs(at.x) > Reach || at.z < lo || at.z > hi || prop.GetComponentInChildren<LavaRiver>(true) != null)
                        {
                            continue;
                        }
                        // inRange counts every candidate tested, so the report's total includes
                        // props that turn out not to be buried.
                        inRange++;
                        // The from index 0 lets burial be tested from the lip's very front bound
                        // rather than the default band.
                        if (!CalderaBuried(shape, prop, shift, 0))
                        {
                            continue;
                        }
                        // pieces of the arriving block that reach out from under the back edge stay
                        if ((Object)holder.Value == (Object)arrival && CalderaReachesOut(shape, prop, shift))
                        {
                            kept++;
                            continue;
                        }
                        // Props are only collected here; destroying them now would leave dangling
                        // transforms for the perched pass below.
                        doomed.Add(new KeyValuePair<PropSpawner, GameObject>(spawner, prop));
                        // TryGetValue leaves parted at 0 for a new name, so the first prop of a
                        // spawner stores 1.
                        parts.TryGetValue(spawner.name, out int parted);
                        parts[spawner.name] = parted + 1;
                    }
                }
                if (doomed.Count > before)
                {
                    List<string> each = new List<string>();
                    foreach (KeyValuePair<string, int> entry in parts)
                    {
                        each.Add(entry.Key + " " + entry.Value);
                    }
                    // A holder appears in the report only if it lost something, e.g. "slot 3
                    // (Alpine) 5 (Rocks 2, Trees 3)".
                    blended.Add(holder.Key + " " + (doomed.Count - before) + " (" + string.Join(", ", each) + ")");
                }
            }

            // This must run before the loop below, while the doomed props still exist, because it
            // matches transforms against them.
            string perched = CalderaClearPerched(place, after, holders, doomed);
            // spawner entries forgotten before the instances go, so none is left naming a destroyed instance
            foreach (KeyValuePair<PropSpawner, GameObject> prop in doomed)
            {
                // Each prop is forgotten by its spawner pair first, then destroyed at once with
                // DestroyImmediate rather than at frame end.
                FinalAscentWaterfallStubs.Forget(prop.Key, prop.Value);
                Object.DestroyImmediate(prop.Value);
            }
            // The slot after the caldera is named as index plus two, and the kept clause appears
            // only when an arrival block was found.
            return "Solo Caldera slot " + (place.Index + 1) + ": " + doomed.Count + " of " + inRange + " props of other blocks and the cap in the lip's range "
                + "lay under the lip and went" + (blended.Count > 0 ? ": " + string.Join("; ", blended) : "")
                + (arrival != null ? "; " + kept + " pieces of slot " + (place.Index + 2) + " (" + after.Kind + ") reach out from under the back edge and stay" : "")
                + "; " + perched + ".";
        }

        // Props standing on the ones that went, or the next block's props standing on this caldera, are cleared too.
        private static string CalderaClearPerched(ChainInstance place, ChainInstance after, List<KeyValuePair<string, GameObject>> holders, List<KeyValuePair<PropSpawner, GameObject>> doomed)
        {
            // going holds the transforms about to be destroyed; otherBlocks holds the holders that
            // lost at least one prop.
            HashSet<Transform> going = new HashSet<Transform>();
            HashSet<GameObject> otherBlocks = new HashSet<GameObject>();
            foreach (KeyValuePair<PropSpawner, GameObject> prop in doomed)
            {
                going.Add(prop.Value.transform);
                // A doomed prop's holder is the first holder whose transform contains its spawner;
                // the loop stops there so each prop marks one holder.
                foreach (KeyValuePair<string, GameObject> holder in holders)
                {
                    if (prop.Key.transform.IsChildOf(holder.Value.transform))
                    {
                        otherBlocks.Add(holder.Value);
                        break;
                    }
                }
            }
            Transform own = place.Root.transform;
            // A modded next block gives null, so no holder can match it and its props are never
            // tested against the caldera.
            GameObject next = after != null && after.ModId == null ? after.Root : null;
            List<string> found = new List<string>();
            int went = 0;
            foreach (KeyValuePair<string, GameObject> holder in holders)
            {
                bool isNext = (Object)holder.Value == (Object)next;
                // Holders that lost nothing are skipped, except the next block, whose props may
                // stand on the caldera itself.
                if (!isNext && !otherBlocks.Contains(holder.Value))
                {
                    continue;
                }
                // The predicate accepts a supporting transform inside a doomed prop, or, for the
                // next block only, any transform under the caldera's root; the count, the scanned
                // total and a description come back to build the report.
                int cleared = FinalAscentBuilder.ClearSupported(holder.Value, true, null,
                    under => CalderaAmong(under, going) || (isNext && under.IsChildOf(own)), out int scanned, out string self, false, going);
                if (cleared > 0)
                {
                    went += cleared;
                    found.Add(holder.Key + " " + cleared + " of " + scanned + " (" + self + ")");
                }
            }
            if (went != 0)
            {
                // Each entry reads like "slot 3 (Alpine) 2 of 40 (...)", joined with semicolons.
                return went + " props on them or on Caldera parts that move or hide went too: " + string.Join("; ", found);
            }
            return "nothing stood on them or on Caldera parts that move or hide";
        }

        // true when the part or one of its ancestors is in the set
        private static bool CalderaAmong(Transform part, HashSet<Transform> set)
        {
            // The walk starts at the part itself, so a part that is in the set counts, not only
            // its descendants.
            for (Transform at = part; at != null; at = at.parent)
            {
                if (set.Contains(at))
                {
                    return true;
                }
            }
            return false;
        }

        // the slots whose route climbs a ramp out of a caldera
        private static bool ArrivesOnRamp(ChainKind kind)
        {
            // Only Alpine slots count, so CalderaBeforeRamp and the arrival handling apply to no
            // other kind.
            return kind == ChainKind.Alpine;
        }

        // A solo caldera block of the run followed by a block that arrives on its ramp.
        internal static bool CalderaBeforeRamp(IList<ChainBlock> run, int i)
        {
            // Checks bounds first, so i at the last block or a negative i gives false rather than
            // an index error; both blocks must be vanilla.
            return run != null && i >= 0 && i + 1 < run.Count && run[i].Kind == ChainKind.Caldera && run[i].Mod == null && FinalAscentChain.IsSolo(run, i)
                && ArrivesOnRamp(run[i + 1].Kind) && run[i + 1].Mod == null;
        }

        // a piece whose back end reaches past the lip's wall or stays at or under its edge
        private static bool CalderaReachesOut(CalderaShape shape, GameObject prop, Vector3 shift)
        {
            Vector3 at = prop.transform.position - shift;
            // Pieces outside the lip's x span never count as reaching out, so in
            // ClearUnderCalderaLip they go if buried.
            if (at.x < CalderaLipX0 || at.x > 252f)
            {
                return false;
            }
            Bounds box = CalderaBox(prop);
            // The back end is the top far corner of the rendered box, framed into caldera-local
            // space.
            float backZ = box.max.z - shift.z;
            float backY = box.max.y - shift.y;
            CalderaColumn column = shape.Column(at.x);
            // A back end still inside the front bands and more than half a unit under the surface
            // is buried, so the piece does not reach out.
            if (backZ <= column.Bound[6] && backY < column.At(backZ) - 0.5f)
            {
                return false;
            }
            // Otherwise it reaches out if its pivot is beyond bound 5, or its back end sits at or
            // under the lip edge height.
            return at.z > column.Bound[5] || backY <= CalderaLipEdge;
        }

        // a pivot over the lip's back, above the ground and the water, inside one of the hidden parts' boxes
        private static bool CalderaOnHidden(CalderaShape shape, Vector3 pivot, List<Bounds> hides, float water)
        {
            // Pivots outside the lip's x span are never on a hidden part.
            if (pivot.x < CalderaLipX0 || pivot.x > 252f)
            {
                return false;
            }
            CalderaColumn column = shape.Column(pivot.x);
            // The pivot must be past bound 2, not past the last bound, and more than half a unit
            // above the higher of ground and water.
            if (pivot.z <= column.Bound[2] || pivot.z > column.Bound[column.Bound.Length - 1] || pivot.y - Mathf.Max(column.At(pivot.z), water) <= 0.5f)
            {
                return false;
            }
            foreach (Bounds over in hides)
            {
                // Containment tests x and z against the box but only caps y, one unit above the
                // box top, so pivots below a box still match.
                if (pivot.x >= over.min.x && pivot.x <= over.max.x && pivot.z >= over.min.z && pivot.z <= over.max.z && pivot.y <= over.max.y + 1f)
                {
                    return true;
                }
            }
            return false;
        }

        // the framed bounds of the next block's parts that sit under the ramp
        private static List<Bounds> CalderaRampHideBoxes(GameObject next, Vector3 shift)
        {
            List<Bounds> boxes = new List<Bounds>();
            foreach (string name in CalderaRampHides)
            {
                // Names not found under the next block are skipped, so the returned list can be
                // shorter than CalderaRampHides.
                Transform part = next.transform.Find(name);
                if (part == null)
                {
                    continue;
                }
                // The box starts from the first corner rather than from default, which would
                // otherwise pull the origin into every box.
                bool any = false;
                Bounds box = default;
                foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null)
                    {
                        continue;
                    }
                    Bounds local = filter.sharedMesh.bounds;
                    Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                    // The low three bits of c pick the sign per axis, e.g. c 5 gives (+, -, +), so
                    // all eight corners of each mesh's local bounds are transformed, including for
                    // inactive filters.
                    for (int c = 0; c < 8; c++)
                    {
                        Vector3 corner = toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                            new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f))) - shift;
                        if (!any)
                        {
                            box = new Bounds(corner, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            box.Encapsulate(corner);
                        }
                    }
                }
                // A part with no meshes adds no box.
                if (any)
                {
                    boxes.Add(box);
                }
            }
            return boxes;
        }

        // the swamp hazard's framed height, or 743 when the block has no swamp
        private static float CalderaSwampWater(GameObject next, Vector3 shift)
        {
            // Falls back to the fixed height when there is no next block or the path is absent.
            Transform hazard = next != null ? next.transform.Find("Swamp_Segment/Misc/WaterHazard_Swamp") : null;
            return hazard != null ? hazard.position.y - shift.y : 743f;
        }

        // Hides the next block's parts that sit under the ramp.
        private static string CalderaHideUnderRamp(ChainInstance place)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            GameObject next = place.Index + 1 < chain.Count ? chain[place.Index + 1].Root : null;
            // Unity's null check also treats a destroyed root as missing.
            if (next == null)
            {
                return "next root missing - arrival rock and entry slope stay";
            }
            int hidden = 0;
            for (int i = 0; i < CalderaRampHides.Length; i++)
            {
                // Only parts for which HidePart returns non-null are counted, so the report shows
                // how many of the listed names took effect.
                if (HidePart(next, CalderaRampHides[i]) != null)
                {
                    hidden++;
                }
            }
            return hidden + "/" + CalderaRampHides.Length + " parts of slot " + (place.Index + 2) + " under the ramp hidden";
        }

        /// <summary>
        /// Decides whether the lip's surface covers a prop: with an apron, a pivot past bound 6 is
        /// judged against the whole rendered box; otherwise the pivot and the four box corners are
        /// sampled against the front bands from the from index on.
        /// </summary>
        private static bool CalderaBuried(CalderaShape shape, GameObject prop, Vector3 shift, int from = 2)
        {
            Vector3 at = prop.transform.position - shift;
            Bounds box = CalderaBox(prop);
            // The apron case applies only to pivots inside the lip's x span.
            if (shape.Apron && at.x >= CalderaLipX0 && at.x <= 252f)
            {
                CalderaColumn column = shape.Column(at.x);
                if (at.z > column.Bound[6])
                {
                    // Past bound 6 the prop is buried only if its pivot is not beyond the last
                    // bound and its box top lies under the surface at the pivot's z.
                    return at.z <= column.Bound[column.Bound.Length - 1] && box.max.y - shift.y < column.At(at.z);
                }
            }
            float[] xs = { at.x, box.min.x - shift.x, box.max.x - shift.x };
            float[] zs = { at.z, box.min.z - shift.z, box.max.z - shift.z };
            for (int ix = 0; ix < xs.Length; ix++)
            {
                for (int iz = 0; iz < zs.Length; iz++)
                {
                    // Mixed pairs are skipped, leaving five samples: the pivot itself and the four
                    // box corners.
                    if ((ix == 0) != (iz == 0))
                    {
                        continue;
                    }
                    float x = xs[ix];
                    float z = zs[iz];
                    if (x < CalderaLipX0 || x > 252f)
                    {
                        continue;
                    }
                    CalderaColumn column = shape.Column(x);
                    // A sample counts when its z lies after Bound[from] and at or before Bound[6],
                    // and the surface there is more than half a unit above the pivot's height, not
                    // the corner's.
                    if (z > column.Bound[from] && z <= column.Bound[6] && column.At(z) - at.y > 0.5f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Framed bounds of a prop's active renderers, used by the burial and reach-out tests.
        /// </summary>
        private static Bounds CalderaBox(GameObject prop)
        {
            // Starting with a zero box at the pivot keeps the pivot inside the result; a prop with
            // no active renderers yields just that point.
            Bounds box = new Bounds(prop.transform.position, Vector3.zero);
            foreach (Renderer renderer in prop.GetComponentsInChildren<Renderer>(false))
            {
                box.Encapsulate(renderer.bounds);
            }
            return box;
        }

        /// <summary>
        /// Picks the caldera's tail from the next slot: none for a missing or modded slot, an apron
        /// or nadir tail with the gap to the next block, or flags set by a gloom or solo citadel
        /// neighbour.
        /// </summary>
        private static CalderaShape CalderaShapeOf(ChainInstance place)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            ChainInstance next = place.Index + 1 < chain.Count ? chain[place.Index + 1] : null;
            uint seed = CalderaSeed(place);
            if (next == null || next.ModId != null)
            {
                return new CalderaShape(seed, false, false);
            }
            if (next.Kind == ChainKind.Caldera)
            {
                // The gap is the next block's offset minus this one's offset and this block's back
                // extent; for the nadir tail it is snapped through FinalAscentExitLip.Snap.
                return new CalderaShape(seed, CalderaTail.Apron, next.Offset - place.Offset - FinalAscentGrow.Back(place), false);
            }
            if (next.Kind == ChainKind.Nadir)
            {
                return new CalderaShape(seed, CalderaTail.Nadir, FinalAscentExitLip.Snap(next.Offset - place.Offset - FinalAscentGrow.Back(place)), false);
            }
            // The last flag is set only when the next block is a solo citadel, which CalderaJoinOf
            // relies on through Footing.
            return new CalderaShape(seed, next.Kind == ChainKind.Gloom, next.Kind == ChainKind.Citadel && next.Solo);
        }

        /// <summary>
        /// Hashing the slot index with the run seed gives each caldera slot its own seed, repeated
        /// exactly for the same run seed and index.
        /// </summary>
        private static uint CalderaSeed(ChainInstance place)
        {
            return (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("lip|" + place.Index + "|" + ChainKind.Caldera));
        }

        // the join a solo citadel meets, found from the caldera one slot back
        internal static CalderaJoin CalderaJoinOf(ChainInstance citadel)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            // A citadel that is not vanilla and solo, sits at the first slot or lies past the
            // chain gets no join.
            if (citadel == null || citadel.Kind != ChainKind.Citadel || !citadel.Solo || citadel.ModId != null || citadel.Index <= 0 || citadel.Index >= chain.Count)
            {
                return null;
            }
            ChainInstance caldera = chain[citadel.Index - 1];
            if (caldera.Kind != ChainKind.Caldera || !caldera.Solo || caldera.ModId != null || !CalderaShapeOf(caldera).Footing)
            {
                return null;
            }
            // The join comes from the caldera's own seed, so it matches the lip that caldera
            // builds.
            return CalderaJoinFor(CalderaSeed(caldera));
        }

        // the shift that sets a citadel's footing arrival on the caldera's deck at the seam, given the exit spot
        internal static Vector3 CitadelOnCalderaSeam(Vector3 exit)
        {
            Vector3 arrival = Of(ChainKind.Citadel).Entry;
            Vector3 held = FinalAscentCitadelFooting.Arrival;
            // x stays 0; y and z move the held arrival onto the deck height and citadel z,
            // corrected by how far the exit sits from the citadel's entry, e.g. an exit 3 above
            // the entry and held.y 2 gives y of deck minus 5.
            return new Vector3(0f, CalderaLipDeck - held.y - (exit.y - arrival.y),
                CalderaCitadelZ - held.z - (exit.z - arrival.z));
        }

        /// <summary>
        /// True for a material whose name contains "lava" in any letter case.
        /// </summary>
        private static bool CalderaLavaish(Material material)
        {
            return material.name.IndexOf("lava", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The campfire pool's food spots are dropped onto the deck's shell, or onto camp parts standing over it.
        private static string CalderaSeatFood(ChainInstance place, CalderaShape shape, Vector3 shift)
        {
            GameObject camp = place.Campfire;
            if (camp == null)
            {
                return "No food spots.";
            }
            // Spots are gathered without duplicates across all campfire-pool bushes, inactive ones
            // included.
            List<Transform> spots = new List<Transform>();
            foreach (BerryBush bush in camp.GetComponentsInChildren<BerryBush>(true))
            {
                if (bush.spawnPool != SpawnPool.Category_Campfire)
                {
                    continue;
                }
                int before = spots.Count;
                if (bush.spawnSpots != null)
                {
                    foreach (Transform spot in bush.spawnSpots)
                    {
                        if (spot != null && !spots.Contains(spot))
                        {
                            spots.Add(spot);
                        }
                    }
                }
                // A bush that added no new spot, because its list is null or only repeats others,
                // is seated by its own transform.
                if (spots.Count == before)
                {
                    spots.Add(bush.transform);
                }
            }
            // the shallowest spots first
            spots.Sort((a, b) => CalderaDepthOf(a).CompareTo(CalderaDepthOf(b)));

            // Transforms must be synced so the collider raycasts below see camp parts where they
            // stand now.
            Physics.SyncTransforms();
            List<Collider> walk = new List<Collider>();
            // Only enabled, solid colliders of active camp parts can hold food.
            foreach (Collider collider in camp.GetComponentsInChildren<Collider>(false))
            {
                if (collider.enabled && !collider.isTrigger)
                {
                    walk.Add(collider);
                }
            }

            float were0 = float.MaxValue, were1 = float.MinValue;
            int atFeet = 0, placed = 0;
            foreach (Transform spot in spots)
            {
                // Spots outside the lip's x span are left where they are and not counted.
                Vector3 local = spot.position - shift;
                if (local.x < CalderaLipX0 || local.x > 252f)
                {
                    continue;
                }
                // The shell sits 0.02 above the shape's surface at the spot.
                float shell = shape.Height(local.x, local.z) + 0.02f;
                // The world floor is passed in and the frame removed again, so feet is in
                // caldera-local height like shell.
                float feet = CalderaShellRest(walk, spot, shift.y + shell) - shift.y;
                atFeet += feet > shell ? 1 : 0;
                were0 = Mathf.Min(were0, local.y - shell);
                were1 = Mathf.Max(were1, local.y - shell);
                // Only height changes; x and z keep their values.
                spot.position = new Vector3(spot.position.x, shift.y + feet, spot.position.z);
                placed++;
            }
            // The range shows how far above or below the shell the spots were before moving, as
            // negative or positive offsets.
            return placed == 0
                ? "No food spots."
                : placed + " food spots seated on the deck (were " + were0.ToString("F2") + " to " + were1.ToString("F2") + " over it), "
                    + atFeet + " of them on parts of the camp.";
        }

        // the highest camp collider under the spot, no lower than the floor and no higher than the spot
        private static float CalderaShellRest(List<Collider> walk, Transform spot, float floor)
        {
            // Capping at the spot's height means a spot is never raised above where it was, unless
            // the floor itself is higher.
            float top = Mathf.Max(spot.position.y, floor);
            // The ray starts CalderaLedgeFall above the top and reaches 0.02 under the floor, so
            // hits anywhere between the two count.
            Ray down = new Ray(new Vector3(spot.position.x, top + CalderaLedgeFall, spot.position.z), Vector3.down);
            float reach = top + CalderaLedgeFall - floor + 0.02f;
            float rest = floor;
            foreach (Collider part in walk)
            {
                // Colliders on the spot itself or its children are ignored so a spot cannot stand
                // on itself.
                if (part == null || part.transform.IsChildOf(spot))
                {
                    continue;
                }
                if (part.Raycast(down, out RaycastHit hit, reach))
                {
                    // Each hit lifts the rest to 0.02 above it but not past top, e.g. floor 10,
                    // top 12: a hit at 11 gives 11.02, a hit at 15 gives 12.
                    rest = Mathf.Max(rest, Mathf.Min(hit.point.y + 0.02f, top));
                }
            }
            return rest;
        }

        // the number of ancestors
        private static int CalderaDepthOf(Transform t)
        {
            int d = 0;
            for (Transform at = t.parent; at != null; at = at.parent)
            {
                d++;
            }
            return d;
        }

        /// <summary>
        /// The fire's caldera-local spot, used to keep dressing clear of it.
        /// </summary>
        private static Vector3 CalderaFire()
        {
            return CalderaTunnelFire + CalderaExitShift;
        }

        private static string CalderaDress(ChainInstance place, CalderaShape shape, System.Func<float, float, float> height, Transform rim, Transform deck, Vector3 shift, List<FinalAscentExitLip.Spot> taken, ref uint print)
        {
            List<FinalAscentSummitScree.Look> rocks = FinalAscentSummitScree.Rocks(place);
            List<FinalAscentSummitScree.Look> pillars = FinalAscentSummitScree.Decor(place, new[] { "LavaPillar", "LavaPillar2" }, false);
            List<FinalAscentSummitScree.Look> tall = FinalAscentSummitScree.Decor(place, new[] { "LavaPillar_Tall" }, false);

            // Every pass takes the shape's seed, so dressing repeats for the same slot and run
            // seed, and differs per pass only by each Scatter's Salt.
            uint scatter = shape.Seed;
            // Dressing is filed under a holder made on the rim and on the deck; both are switched
            // on at the end.
            Transform rimHold = FinalAscentExitLip.Asleep(rim, "Dressing");
            Transform deckHold = FinalAscentExitLip.Asleep(deck, "Dressing");
            // each piece is filed under the deck's or the rim's holder by where it lands
            System.Func<float, float, Transform> home = (x, z) => shape.OnDeck(x, z) ? deckHold : rimHold;
            System.Func<float, float, float, bool> free = CalderaFree(shape);
            Vector3 fire = CalderaFire();

            // The gate pillars stand at x -16 and 16 on CalderaGateZ; Allow accepts any spot, so
            // only Place decides whether each lands.
            int gate = 0;
            // one tall pillar either side of the gate
            foreach (int side in new[] { -1, 1 })
            {
                float gateX = side * 16f;
                gate += FinalAscentExitLip.Place(height, home, shift, tall, new FinalAscentExitLip.Scatter
                {
                    Name = "FA_LipGate", Salt = side < 0 ? 436192u : 436193u, Want = 1,
                    XMin = gateX, XMax = gateX, ZMin = CalderaGateZ, ZMax = CalderaGateZ,
                    Allow = (x, z, r) => true, Rock = false, RMin = 1f, RMax = 1f, SinkMin = 1f, SinkMax = 1f,
                }, scatter, taken, ref print);
            }

            // Crest rocks fall between a fraction CalderaKnollHigh into band 0 and 0.4 into band
            // 2, at least 18 beyond their radius from the centre line.
            var crest = new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipRock", Salt = 790103u, Want = 20,
                XMin = -250f, XMax = 250f,
                ZMin = 1754f,
                ZMax = CalderaLipBack,
                Allow = (x, z, r) => CalderaIn(shape, x, z, 0, CalderaKnollHigh, 2, 0.4f)
                    && Mathf.Abs(x) - r >= 18f && free(x, z, r),
                Rock = true, RMin = 6f, RMax = 14f, SinkMin = 0.35f, SinkMax = 0.55f,
            };
            int crested = FinalAscentExitLip.Place(height, home, shift, rocks, crest, scatter, taken, ref print);

            // Face rocks fill band 0 from 0.2 of its depth up to CalderaKnollHigh of it.
            var face = new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipRock", Salt = 64206u, Want = 26,
                XMin = -250f, XMax = 250f,
                ZMin = 1754f,
                ZMax = CalderaLipBack,
                Allow = (x, z, r) => CalderaIn(shape, x, z, 0, 0.2f, 0, CalderaKnollHigh) && free(x, z, r),
                Rock = true, RMin = GloomRelief, RMax = 7f, SinkMin = 0.45f, SinkMax = 0.6f,
            };
            int faced = FinalAscentExitLip.Place(height, home, shift, rocks, face, scatter, taken, ref print);

            // Talus lies in the first 0.18 of band 0, at the lip's front.
            var ledge = new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipTalus", Salt = 500213u, Want = GloomTalusTailRocks,
                XMin = -250f, XMax = 250f,
                ZMin = 1754f, ZMax = CalderaLipBack,
                Allow = (x, z, r) => CalderaIn(shape, x, z, 0, 0f, 0, 0.18f) && free(x, z, r),
                Rock = true, RMin = 3f, RMax = 9f, SinkMin = 0.4f, SinkMax = 0.6f,
            };
            int tail = FinalAscentExitLip.Place(height, home, shift, rocks, ledge, scatter, taken, ref print);

            // Pillars take band 2 from its middle through all of band 3, at least 40 from the
            // centre, 44 beyond their radius from the fire's x, on ground no steeper than
            // GloomGrain.
            var spire = new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipPillar", Salt = 989774u, Want = 5,
                XMin = GloomFreeLeft, XMax = GloomFreeRight,
                ZMin = 1800f, ZMax = 1868f,
                Allow = (x, z, r) => Mathf.Abs(x) >= 40f && Mathf.Abs(x - fire.x) - r > 44f
                    && CalderaIn(shape, x, z, 2, 0.5f, 3, 1f) && free(x, z, r) && FinalAscentExitLip.Steepness(height, x, z) <= GloomGrain,
                Rock = false, RMin = 0.85f, RMax = 1.15f, SinkMin = 0.5f, SinkMax = 1.5f,
            };
            int spires = FinalAscentExitLip.Place(height, home, shift, pillars, spire, scatter, taken, ref print);

            // rocks up the ramp behind the lip, only where it has one
            int climbs = !shape.Ramp ? 0 : FinalAscentExitLip.Place(height, home, shift, rocks, new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipRock", Salt = 10811u, Want = 18,
                XMin = -150f, XMax = 150f,
                ZMin = 1862f, ZMax = 2026f,
                Allow = (x, z, r) => Mathf.Abs(x - fire.x) - r >= 10f && CalderaIn(shape, x, z, 4, 0.1f, 4, CalderaKnollHigh) && free(x, z, r),
                Rock = true, RMin = 2f, RMax = 5.5f, SinkMin = 0.35f, SinkMax = 0.55f,
            }, scatter, taken, ref print);
            // ledge, scree and apron rocks only where the lip ends in an apron
            int ledges = !shape.Apron ? 0 : FinalAscentExitLip.Place(height, home, shift, rocks, new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipTalus", Salt = 43491u, Want = KilnViewIds,
                XMin = -250f, XMax = 250f,
                ZMin = 1887f,
                ZMax = shape.LakeFront,
                Allow = (x, z, r) => CalderaIn(shape, x, z, 5, CalderaBluffAt, 5, 0.6f) && free(x, z, r)
                    && FinalAscentExitLip.Steepness(height, x, z) <= GloomReliefFine,
                Rock = true, RMin = 1f, RMax = 2.6f, SinkMin = 0.3f, SinkMax = CalderaLedgeShow,
            }, scatter, taken, ref print);
            // Scree runs from 0.6 of band 5 to 0.3 of band 6.
            int scree = !shape.Apron ? 0 : FinalAscentExitLip.Place(height, home, shift, rocks, new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipTalus", Salt = 43489u, Want = 34,
                XMin = -250f, XMax = 250f,
                ZMin = 1887f,
                ZMax = shape.LakeFront + 40f,
                Allow = (x, z, r) => CalderaIn(shape, x, z, 5, 0.6f, 6, 0.3f) && free(x, z, r),
                Rock = true, RMin = 1.5f, RMax = 6.5f, SinkMin = 0.35f, SinkMax = 0.55f,
            }, scatter, taken, ref print);
            // Apron rocks fill band 6 from 0.3 to 0.95 of its depth.
            int skirt = !shape.Apron ? 0 : FinalAscentExitLip.Place(height, home, shift, rocks, new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipRock", Salt = 43490u, Want = 12,
                XMin = -250f, XMax = 250f,
                ZMin = CalderaLipBack,
                ZMax = shape.LakeFront + 40f + 12f,
                Allow = (x, z, r) => CalderaIn(shape, x, z, 6, 0.3f, 6, 0.95f) && free(x, z, r),
                Rock = true, RMin = 1.5f, RMax = 4f, SinkMin = 0.35f, SinkMax = 0.55f,
            }, scatter, taken, ref print);

            // Both holders are switched on only after every pass has placed its pieces.
            rimHold.gameObject.SetActive(true);
            deckHold.gameObject.SetActive(true);

            // Ramp and apron counts are reported only when the shape has that tail.
            return crested + " crest, " + faced + " face, " + tail + " talus" + (shape.Ramp ? " and " + climbs + " ramp" : "")
                + (shape.Apron ? ", " + ledges + " ledge, " + scree + " scree and " + skirt + " apron" : "") + " rocks from "
                + FinalAscentExitLip.Names(rocks) + ", " + spires + " pillars, " + gate + " gate pillars";
        }

        // clear of the middle path and the fire, inside the lip's sides, and from the lip's front to its back
        private static System.Func<float, float, float, bool> CalderaFree(CalderaShape shape)
        {
            Vector3 fire = CalderaFire();
            return (x, z, r) =>
            {
                // A spot fails if its circle comes within 14 of the centre line, within 10 of the
                // fire in the xz plane, or pokes past the lip's x span.
                if (Mathf.Abs(x) - r < 14f || new Vector2(x - fire.x, z - fire.z).magnitude - r < 10f || x - r < CalderaLipX0 || x + r > 252f)
                {
                    return false;
                }
                CalderaColumn column = shape.Column(x);
                // The front limit is 6 before bound 0; the back limit is bound 5 with a ramp, else
                // bound 7 with an apron, else the join front for a footing, else CalderaLipBack.
                return z - r >= column.Bound[0] - 6f
                    && z + r <= (shape.Ramp ? column.Bound[5] : shape.Apron ? column.Bound[7] : shape.Footing ? shape.JoinFront(x) : CalderaLipBack);
            };
        }

        /// <summary>
        /// Tests whether z lies between two points each given as a band index and a fraction of
        /// that band; fromK and toK plus one must be valid bound indices.
        /// </summary>
        private static bool CalderaIn(CalderaShape shape, float x, float z, int fromK, float fromT, int toK, float toT)
        {
            CalderaColumn column = shape.Column(x);
            // E.g. bounds 1754 and 1764 with fromK 0 and fromT 0.2 give a start of 1756.
            float from = column.Bound[fromK] + (column.Bound[fromK + 1] - column.Bound[fromK]) * fromT;
            float to = column.Bound[toK] + (column.Bound[toK + 1] - column.Bound[toK]) * toT;
            // A reversed or empty range accepts nothing.
            return z >= from && z <= to && to > from;
        }
    }
}
