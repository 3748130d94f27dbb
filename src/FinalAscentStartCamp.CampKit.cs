/*
 * Builds the start camp's kit on the plateau: copies of luggage posed on the ground, a practice
 * stack of two rocks with the big bag laid on its top, an optional bounce mushroom beside it, and
 * supply bushes and item spawners. Placement runs through a PlateauPlot that samples ground,
 * reserves discs, enforces the budget and, when it has a Print, fingerprints what was placed under
 * the 'k' channel. The shared `placed` list of spots and the Camp0Tally collect the spots taken
 * and the counts and notes for logging. Every posed bag is recorded in Camp0Bags by Camp0Note, and
 * VerifyKit later reads those records, logs one summary line and clears the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        // One bag copy made on an inactive stage and moved under the holder
        // in one shot: its behaviours see no active parent in their Awake,
        // and everything keeps its world pose the whole time.
        private static GameObject Camp0Clone(GameObject source, Transform kit)
        {
            // The stage exists only while the holder is active; under an inactive holder the copy
            // can be made directly beneath it, since its Awake then sees no active parent anyway.
            GameObject stage = null;
            if (kit.gameObject.activeInHierarchy)
            {
                stage = new GameObject("FA_StartCopyStage");
                stage.SetActive(false);
            }

            // The final true keeps the copy's world position and rotation equal to the source's,
            // whichever parent it lands under.
            GameObject made = UnityEngine.Object.Instantiate(source,
                stage != null ? stage.transform : kit, true);
            // View IDs and names are reset while the copy still sits under the inactive stage,
            // when there is one.
            FinalAscentSegments.FreshViewIDs(made);
            FinalAscentNames.Unbrand(made);
            made.name = "FA_StartKitBag";
            if (stage != null)
            {
                // Reparenting has to come before destroying the stage: destroying a parent
                // destroys its children, so the order matters or the copy would go with it.
                made.transform.SetParent(kit, true);
                UnityEngine.Object.Destroy(stage);
            }

            return made;
        }

        // A copy placed by a script must not be cast to the ground on its
        // first frame. Keep the scripted pose.
        private static void Camp0Quiet(GameObject bag)
        {
            foreach (CastToGround cast in bag.GetComponentsInChildren<CastToGround>(true))
            {
                cast.castOnStart = false;
            }
        }

        // One bag's whole pose: put its body box center over the spot, turn
        // it by the yaw and then by the lean, and lift it so the four lowest
        // box corners clear the ground under them, clamped to maxLift and
        // less the sink. Without any ground under them the fallback height
        // (or no lift) is used.
        private static bool Camp0Pose(GameObject bag, float x, float z, float yaw,
            Vector3 lean, Func<float, float, float> ground, float sink, float maxLift,
            out Vector3 at, out float lifted, out float bottom, float fallback = float.NaN)
        {
            // The outs start as the bag's current pose with no lift, so a false return still hands
            // the caller usable values.
            at = bag.transform.position;
            lifted = 0.0f;
            bottom = at.y;
            Luggage luggage = bag.GetComponentInChildren<Luggage>(true);
            // A bag without a Luggage part, or whose body has no mesh, is left exactly where it
            // was.
            if (luggage == null || !FinalAscentStartCamp.Camp0BagBox(luggage.transform, out Bounds box))
            {
                return false;
            }

            Transform body = luggage.transform;
            // Only x and z are shifted, so the body box center lands over the spot while the
            // height is kept for the lift step below.
            Vector3 center = body.TransformPoint(box.center);
            bag.transform.position += new Vector3(x - center.x, 0.0f, z - center.z);
            // The center is taken again after the shift and used as the pivot of both turns, so
            // the box center stays over the spot while the bag rotates.
            center = body.TransformPoint(box.center);
            FinalAscentStartCamp.Camp0Turn(bag.transform, center,
                Quaternion.AngleAxis(yaw, Vector3.up));
            // The lean is applied after the yaw, so it acts on the already turned bag in world
            // axes.
            FinalAscentStartCamp.Camp0Turn(bag.transform, center,
                FinalAscentSegments.CrateTurn(bag, lean));

            var world = new List<Vector3>(8);
            // Each bit chooses a sign per axis: bit 0 for x, bit 1 for y, bit 2 for z; bits = 5
            // (binary 101) gives the corner (+x, -y, +z).
            for (int bits = 0; bits < 8; bits++)
            {
                world.Add(body.TransformPoint(box.center + Vector3.Scale(box.extents,
                    new Vector3((bits & 1) == 0 ? -1.0f : 1.0f,
                        (bits & 2) == 0 ? -1.0f : 1.0f,
                        (bits & 4) == 0 ? -1.0f : 1.0f))));
            }
            // Sorting by world height after the turns leaves the four lowest corners first; which
            // corners those are depends on the yaw and lean.
            world.Sort((Vector3 a, Vector3 b) => { return a.y.CompareTo(b.y); });
            // The lift is the largest rise any of the four low corners needs to reach the ground
            // below it. Corners at 10.0, 10.1, 10.2, 10.3 over ground 10.4, 10.2, 10.0 and NaN
            // give rises 0.4, 0.1 and -0.2, so delta is 0.4.
            float delta = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                float under = ground(world[i].x, world[i].z);
                if (!float.IsNaN(under))
                {
                    delta = Mathf.Max(delta, under - world[i].y);
                }
            }
            // When no low corner found ground, the lowest corner is set to the fallback height, or
            // the bag is not moved when the fallback is NaN.
            if (float.IsNegativeInfinity(delta))
            {
                delta = float.IsNaN(fallback) ? 0.0f : fallback - world[0].y;
            }
            // The clamp is symmetric, so a negative delta lowers the bag. With delta 0.4, maxLift
            // infinite and sink 0.1, lifted is 0.3 and the corner over the highest ground ends 0.1
            // m below it.
            lifted = Mathf.Clamp(delta, -maxLift, maxLift) - sink;
            bag.transform.position += Vector3.up * lifted;
            at = bag.transform.position;
            // The corner list was built before the lift, so the lift is added to report where the
            // lowest corner now is.
            bottom = world[0].y + lifted;
            return true;
        }

        // The luggage body box in the body's own space: its mesh corners
        // through the world matrix of every mesh filter under it.
        private static bool Camp0BagBox(Transform body, out Bounds local)
        {
            // Without any readable mesh the box stays default and the false return tells the
            // caller to skip posing.
            local = default;
            bool any = false;
            // The true argument includes meshes on inactive children as well.
            foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds m = filter.sharedMesh.bounds;
                for (int bits = 0; bits < 8; bits++)
                {
                    Vector3 corner = m.center + Vector3.Scale(m.extents, new Vector3(
                        (bits & 1) == 0 ? -1.0f : 1.0f,
                        (bits & 2) == 0 ? -1.0f : 1.0f,
                        (bits & 4) == 0 ? -1.0f : 1.0f));
                    // Each mesh corner goes mesh space to world and then into the body's space, so
                    // the box is axis aligned in body space and encloses rotated child meshes too.
                    Vector3 here = body.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!any)
                    {
                        // The first corner seeds a zero-size box; growing from a default box would
                        // wrongly pull in the body origin.
                        local = new Bounds(here, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        local.Encapsulate(here);
                    }
                }
            }
            return any;
        }

        // Both corrections are rotations about a pivot: the pivot point
        // stays where it is.
        private static void Camp0Turn(Transform what, Vector3 pivot, Quaternion turn)
        {
            // The offset from the pivot is rotated and added back. With the pivot at the origin,
            // position (1, 0, 0) and a 90 degree turn about up, the new position is (0, 0, -1).
            what.position = pivot + turn * (what.position - pivot);
            // The turn multiplies on the left, so it is applied in world axes on top of the
            // current rotation.
            what.rotation = turn * what.rotation;
        }

        /// <summary>
        /// Records one posed bag for VerifyKit and, when the plot has a Print, adds the label hash,
        /// the pool, the fold point and the yaw rounded to quarter degrees: a yaw of 37.3 becomes
        /// 149.
        /// </summary>
        private static void Camp0Note(PlateauPlot plot, GameObject bag, string label,
            bool sleeper, bool climb, SpawnPool pool, Vector3 at, Vector3 fold,
            float stack, float yaw)
        {
            // The record is kept even when there is no Print, so VerifyKit sees every noted bag.
            Camp0Bags.Add(new Camp0Record
            {
                Bag = bag,
                Label = label,
                Sleeper = sleeper,
                Climb = climb,
                Pool = pool,
                At = at,
                Stack = stack,
            });
            StartPrint print = plot.Print;
            if (print == null)
            {
                return;
            }
            print.Add('k', FinalAscentGeneration.StableHash(label));
            print.Add('k', (int)pool);
            print.At('k', fold.x);
            print.At('k', fold.y);
            print.At('k', fold.z);
            print.Add('k', Mathf.RoundToInt(yaw * 4.0f));
            print.Add('k', StartPrint.Flags(bag));
        }

        // The practice stack: a foot rock of 4-5 m radius and a flat cap
        // rock on it, together reaching a height in [TopMin,TopMax], with
        // the style's big luggage laid on the cap's apex and, where the
        // style asks for it, a bounce mushroom beside the stack.
        private static void Camp0Climb(PlateauPlot plot, Camp0Plan plan,
            List<Spot> placed, Camp0Tally tally)
        {
            StartClimb climb = plot.Style.Climb;
            Field f = plot.F;
            // A style with no climb settings or no rock names leaves the tally saying so and
            // places nothing.
            if (climb == null || climb.Rocks == null || climb.Rocks.Length == 0)
            {
                tally.Practice = "no practice in this style";
                return;
            }

            // The shifted scan starts at the planned stack; the first
            // tile with seven flat meters under its center wins.
            if (plan.StackT < 0)
            {
                tally.Practice = "no room for the practice stack";
                return;
            }
            // The climb's named rocks are tried first; the style's general rocks are the fallback.
            List<FinalAscentSummitScree.Look> looks = FinalAscentStartPool.Named(
                plot.Place, climb.Rocks);
            if (looks.Count == 0)
            {
                looks = FinalAscentStartPool.Rocks(plot.Place, plot.Style);
            }
            if (looks.Count == 0)
            {
                tally.Practice = "no rock template for the practice stack";
                return;
            }
            // The climb's own material wins; the style's rock material is used otherwise.
            string material = climb.Material ?? plot.Style.RockMaterial;
            Vector2 baseXz = default;
            int placedAt = -1;
            // At most ten candidate sites, StackT to StackT + 9. The planned site (shift 0) skips
            // Camp0StackOk, but every candidate must pass Camp0StackStands.
            for (int shift = 0; shift < 10; shift++)
            {
                int t = plan.StackT + shift;
                Vector2 at = shift == 0 ? plan.Stack : FinalAscentStartCamp.Camp0StackAt(f, plot.Seed, t);
                if (shift > 0 && !FinalAscentStartCamp.Camp0StackOk(f, plan, placed, false, at))
                {
                    continue;
                }
                if (!FinalAscentStartCamp.Camp0StackStands(plot, at))
                {
                    continue;
                }
                baseXz = at;
                placedAt = t;
                break;
            }
            if (placedAt < 0)
            {
                tally.Practice = "no flat ground for the practice stack";
                Plugin.Log.LogWarning(Tag + " Start practice: no flat ground near the planned site - no stack.");
                return;
            }
            // Foot and cap are picked with different salts (MaxHits + placedAt and 512 +
            // placedAt), so they may come out as the same or as different looks.
            FinalAscentSummitScree.Look footLook = FinalAscentSummitScree.Pick(looks,
                FinalAscentSummitScree.Mix(plot.Seed, FinalAscentStartCamp.Camp0SaltStack,
                    (uint)(FinalAscentStartCamp.MaxHits + placedAt)), true, true);
            FinalAscentSummitScree.Look capLook = FinalAscentSummitScree.Pick(looks,
                FinalAscentSummitScree.Mix(plot.Seed, FinalAscentStartCamp.Camp0SaltStack,
                    (uint)(512 + placedAt)), true, true);
            if (footLook == null || capLook == null)
            {
                tally.Practice = "no rock template for the practice stack";
                return;
            }
            FinalAscentStartPool.Face foot = FinalAscentStartPool.Tumbled(footLook,
                plot.Roll(FinalAscentStartCamp.Camp0SaltStack, 768 + placedAt, 5));
            FinalAscentStartPool.Face cap = FinalAscentStartPool.Flattest(capLook);
            // The target height is spread over [TopMin, TopMax]: with 6 and 10 and a roll of 0.25
            // it is 7 m.
            float top = climb.TopMin + (climb.TopMax - climb.TopMin) * plot.Roll(
                FinalAscentStartCamp.Camp0SaltStack, 768 + placedAt, 0);
            float footR = 4.0f + 1.0f * plot.Roll(FinalAscentStartCamp.Camp0SaltStack, 768 + placedAt, 1);
            float s1 = 0.0f;
            float s2 = 0.0f;
            float height = 0.0f;
            // Up to three sizings, each widening the foot by 1 m; the loop stops at the first that
            // reaches TopMin, otherwise the last sizing is kept even when short.
            for (int step = 0; step < 3; step++)
            {
                FinalAscentStartCamp.Camp0StackSizes(foot, cap, top, footR + step * 1.0f,
                    out s1, out s2, out height);
                if (height >= climb.TopMin)
                {
                    break;
                }
            }
            // The scaled world radii of the foot and the cap, used for the apex search discs and
            // the summary.
            float fr = foot.Radius * s1;
            float cr = cap.Radius * s2;

            // The foot rests on the lowest ground inside 0.6 fr, sunk by
            // 0.35 of its own height.
            float under = plot.Lowest(baseXz.x, baseXz.y, 0.6f * fr);
            // The foot is sunk so 0.35 of its scaled height sits below ground. With under 100,
            // Tall 4, Low -1 and s1 1.5, footY is 99.4 and the mesh bottom 97.9, which is 2.1 m
            // (0.35 × 6) down.
            float footY = under - 0.35f * foot.Tall * s1 - foot.Low * s1;
            float footYaw = plot.Roll(FinalAscentStartCamp.Camp0SaltStack, 768 + placedAt, 2) * 360.0f;
            GameObject footObj = plot.Put(footLook.Source, "FA_StartPracticeFoot",
                new Vector3(baseXz.x, footY, baseXz.y), footYaw, 0.0f, Vector3.zero,
                foot.Turn, s1, StartKeep.Plain, true, true, material, "rock", 'k');
            // Put returns null when the budget refuses the rock, and then nothing of the stack is
            // placed.
            if (footObj == null)
            {
                tally.Practice = "practice stack refused by the budget";
                return;
            }
            // The 7 m disc matches the spot added to `placed` at the end.
            plot.Reserve(baseXz.x, baseXz.y, 7.0f, true, "practice stack");

            // The cap sits on the foot's mesh apex where there is one, on
            // the bounds top otherwise.
            Vector3 baseTop = FinalAscentStartCamp.Camp0Apex(FinalAscentStartCamp.Camp0Cloud(footObj),
                baseXz.x, baseXz.y, 0.5f * fr,
                new Vector3(baseXz.x, footY + (foot.Low + foot.Tall) * s1, baseXz.y),
                out bool footMesh);
            // The cap is sunk the same 0.35 of its own height into the found top of the foot.
            float capY = baseTop.y - 0.35f * cap.Tall * s2 - cap.Low * s2;
            float capYaw = plot.Roll(FinalAscentStartCamp.Camp0SaltStack, 768 + placedAt, 3) * 360.0f;
            GameObject capObj = plot.Put(capLook.Source, "FA_StartPracticeCap",
                new Vector3(baseTop.x, capY, baseTop.z), capYaw, 0.0f, Vector3.zero,
                cap.Turn, s2, StartKeep.Plain, true, true, material, "rock", 'k');
            // The foot stays standing and reserved when the cap is refused.
            if (capObj == null)
            {
                tally.Practice = "practice stack: the cap rock was refused by the budget";
                return;
            }
            // The cap's cloud is kept because it also serves as the ground the bag is laid onto.
            List<Vector3> capCloud = FinalAscentStartCamp.Camp0Cloud(capObj);
            Vector3 apex = FinalAscentStartCamp.Camp0Apex(capCloud, baseTop.x, baseTop.z, 0.5f * cr,
                new Vector3(baseTop.x, capY + (cap.Low + cap.Tall) * s2, baseTop.z),
                out bool capMesh);
            // The stack height runs from the lowest ground under the foot to the cap's apex.
            float stackHeight = apex.y - under;

            string bagNote = "no bag";
            // A null bag means there is none to take; the stack then stays empty and is counted as
            // missing.
            GameObject bag = FinalAscentStartCamp.Camp0TakeBag(plot.Group, FinalAscentStartCamp.Camp0ClimbBag,
                "LuggageBig", out bool sleeper);
            if (bag != null)
            {
                float bagYaw = plot.Roll(FinalAscentStartCamp.Camp0SaltStack, 768 + placedAt, 4) * 360.0f;
                // The bag's ground is the cap mesh itself: the highest cap vertex within 0.75 m of
                // each low corner, sunk 0.1 m. The lift has no limit, and corners that see no
                // vertex fall back to the apex height.
                if (!FinalAscentStartCamp.Camp0Pose(bag, apex.x, apex.z, bagYaw, Vector3.up,
                    (float wx, float wz) => Camp0Perched(capCloud, wx, wz), 0.1f,
                        float.PositiveInfinity, out Vector3 foldAt, out float bagLifted, out float bagBottom, apex.y))
                {
                    // A failed pose only logs; the bag is still noted at its unchanged position
                    // with no lift.
                    Plugin.Log.LogWarning(Tag + " Start practice: the big bag has no mesh to lay down.");
                }
                FinalAscentSegments.FromPool(bag, SpawnPool.WreckI);
                FinalAscentStartCamp.Camp0Note(plot, bag, FinalAscentStartCamp.Camp0ClimbBag, sleeper, true, SpawnPool.WreckI,
                    foldAt, apex, stackHeight, bagYaw);
                // Sleepers and clones are counted apart; VerifyKit checks view IDs only on
                // sleepers.
                tally.Sleepers += sleeper ? 1 : 0;
                tally.Clones += sleeper ? 0 : 1;
                // The {0:+0.0;-0.0} format always shows a sign, so a bag bottom 0.1 m under the
                // apex reads "-0.1".
                bagNote = string.Format(CultureInfo.InvariantCulture,
                    FinalAscentStartCamp.Camp0ClimbBag + (capMesh ? " on the mesh apex" : " on the bounds top")
                    + " (bag bottom {0:+0.0;-0.0} m to the apex, lifted {1:F1} m)",
                    bagBottom - apex.y, bagLifted);
            }
            else
            {
                tally.Missing++;
                Plugin.Log.LogWarning(Tag + " Start practice: no big bag in the wreck - the stack stays empty.");
            }

            string mushNote = "";
            // The mushroom is placed before the stack's own spot enters `placed`.
            if (climb.Bounce)
            {
                mushNote = ", " + FinalAscentStartCamp.Camp0Mushroom(plot, plan, placed, baseXz, stackHeight);
            }
            placed.Add(new Spot { X = baseXz.x, Z = baseXz.y, R = 7.0f, Rock = true, Hard = true });
            tally.Practice = string.Format(CultureInfo.InvariantCulture,
                "practice stack {0:F1} m (wanted {1:F0}-{2:F0}) of {3} r {4:F1} / {5} r {6:F1}{7}, {8}{9}",
                stackHeight, climb.TopMin, climb.TopMax,
                footLook.Name, fr, capLook.Name, cr, footMesh && capMesh ? "" : " (bounds top)",
                bagNote, mushNote);
        }

        // The scales of foot and cap: the foot's covered height is held to
        // three quarters of the top, the cap fills the rest, and the cap's
        // radius stays inside three quarters of the foot's.
        private static void Camp0StackSizes(FinalAscentStartPool.Face foot,
            FinalAscentStartPool.Face cap, float top, float footR,
            out float s1, out float s2, out float height)
        {
            // The cover of 0.65 is the part of a rock's height left above its 0.35 sink.
            float cover = 0.65f;
            // Example: footR 4 and foot radius 2 give s1 = 2; with Tall 3 the foot covers 3.9 m.
            // For top 7, a cap of Tall 2 and radius 1.5 gets min(2.38, 2) = 2, so height = 3.9 +
            // 2.6 = 6.5.
            s1 = footR / foot.Radius;
            float footTall = cover * foot.Tall * s1;
            // When the foot alone would cover more than three quarters of the top, it is shrunk to
            // exactly that, leaving a quarter for the cap.
            if (footTall > 0.75f * top)
            {
                s1 *= 0.75f * top / footTall;
                footTall = 0.75f * top;
            }
            s2 = Mathf.Min((top - footTall) / (cover * cap.Tall),
                0.75f * foot.Radius * s1 / cap.Radius);
            height = footTall + cover * cap.Tall * s2;
        }

        // The center and four points 3.5 m out must be laid ground, and
        // the ground at the center must be near level.
        private static bool Camp0StackStands(PlateauPlot plot, Vector2 at)
        {
            // 3.5 m is half of the 7 m disc the stack reserves.
            float reach = 3.5f;
            if (!plot.Laid(at.x, at.y) || !plot.Laid(at.x - reach, at.y)
                || !plot.Laid(at.x + reach, at.y) || !plot.Laid(at.x, at.y - reach)
                || !plot.Laid(at.x, at.y + reach))
            {
                return false;
            }
            plot.MeshHeight(at.x, at.y, out Vector3 normal);
            // A normal with y of at least 0.8 limits the slope at the center to about 37 degrees.
            return normal.y >= 0.8f;
        }

        // The rock's live mesh as one world-space point cloud: enabled
        // mesh colliders first, renderer meshes as the fallback for the
        // copies that carry no collider of their own.
        private static List<Vector3> Camp0Cloud(GameObject made)
        {
            var cloud = new List<Vector3>();
            // Inactive children are searched too, but only enabled colliders that pass the Active
            // check against the copy's root are used.
            foreach (MeshCollider col in made.GetComponentsInChildren<MeshCollider>(true))
            {
                if (col.enabled && FinalAscentStartPool.Active(col.transform, made.transform))
                {
                    Camp0Add(cloud, col.sharedMesh, col.transform.localToWorldMatrix);
                }
            }
            // The renderer fallback runs only when the colliders yielded no points at all,
            // unreadable collider meshes included.
            if (cloud.Count == 0)
            {
                foreach (MeshFilter filter in made.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    // Filters without a MeshRenderer still count; only a renderer that is present
                    // and disabled excludes its filter.
                    if (renderer != null && !renderer.enabled)
                    {
                        continue;
                    }
                    if (FinalAscentStartPool.Active(filter.transform, made.transform))
                    {
                        Camp0Add(cloud, filter.sharedMesh, filter.transform.localToWorldMatrix);
                    }
                }
            }
            return cloud;
        }

        /// <summary>
        /// The highest cloud point within 0.75 m horizontally of (x, z), or NaN when none is that
        /// close; Camp0Pose skips NaN samples.
        /// </summary>
        private static float Camp0Perched(List<Vector3> cloud, float x, float z)
        {
            float best = float.NaN;
            foreach (Vector3 point in cloud)
            {
                float dx = point.x - x;
                float dz = point.z - z;
                if (dx * dx + dz * dz <= 0.75f * 0.75f && (float.IsNaN(best) || point.y > best))
                {
                    best = point.y;
                }
            }
            return best;
        }

        private static void Camp0Add(List<Vector3> cloud, Mesh mesh, Matrix4x4 toWorld)
        {
            // Null meshes and meshes whose data cannot be read from script add no points.
            if (mesh == null || !mesh.isReadable)
            {
                return;
            }
            foreach (Vector3 vertex in mesh.vertices)
            {
                // MultiplyPoint3x4 fits because transform matrices are affine.
                cloud.Add(toWorld.MultiplyPoint3x4(vertex));
            }
        }

        // The highest point of a cloud within `within` of a spot
        // horizontally: where the next thing belongs. With no point there
        // it reports the fallback and says so.
        private static Vector3 Camp0Apex(List<Vector3> cloud, float x, float z,
            float within, Vector3 fallback, out bool mesh)
        {
            // The first point inside the disc replaces the fallback even when it is lower; after
            // that only higher points replace it.
            Vector3 best = fallback;
            mesh = false;
            foreach (Vector3 point in cloud)
            {
                float dx = point.x - x;
                float dz = point.z - z;
                // The distance is compared squared, so `within` is a horizontal radius in meters.
                if (dx * dx + dz * dz <= within * within && (!mesh || point.y > best.y))
                {
                    best = point;
                    mesh = true;
                }
            }
            return best;
        }

        // A bounce mushroom beside the stack: on level ground clear of the
        // rest, its hat top lifted to 1.2 m above the ground under it, and
        // the hat made to bounce.
        private static string Camp0Mushroom(PlateauPlot plot, Camp0Plan plan,
            List<Spot> placed, Vector2 stack, float stackHeight)
        {
            Field g = plot.F;
            FinalAscentSummitScree.Look mush = FinalAscentStartPool.Find(plot.Place, Camp0MushName);
            if (mush == null)
            {
                return "no bounce mushroom template";
            }
            // Up to ten attempts, each with its own site from Camp0MushAt and its own scale in
            // [0.30, 0.35].
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Vector2 at = FinalAscentStartCamp.Camp0MushAt(g, plot.Seed, stack, attempt);
                float r = 0.30f + (0.35f - 0.30f) * plot.Roll(FinalAscentStartCamp.Camp0SaltCap, FinalAscentStartCamp.MaxHits + attempt, 0);
                // The flat radius is the template's radius at this scale and sets how wide
                // Camp0MushStands checks.
                float flat = mush.Radius * r;
                if (!FinalAscentStartCamp.Camp0Clear(g, plan, placed, false, plan.StackKeep,
                        at.x, at.y, FinalAscentStartCamp.Camp0MushDisc, 14.0f)
                    || !FinalAscentStartCamp.Camp0MushStands(plot, at, flat, out float base_))
                {
                    continue;
                }
                float yaw = plot.Roll(FinalAscentStartCamp.Camp0SaltCap, FinalAscentStartCamp.MaxHits + attempt, 1) * 360.0f;
                GameObject made = plot.Put(mush.Source, "FA_StartBounceMushroom",
                    new Vector3(at.x, base_ - mush.Low * r, at.y), yaw, 0.0f, Vector3.zero,
                    r, StartKeep.Plain, true, true, null, "tall", 'k');
                if (made == null)
                {
                    return "bounce mushroom refused by the budget";
                }
                if (!FinalAscentStartCamp.Camp0Hat(made, out Transform hat, out float hatTop))
                {
                    return "bounce mushroom without a hat part";
                }
                // The whole mushroom is moved so the hat top is 1.2 m above the ground: with
                // ground 50 and the hat top at 50.9 it moves up 0.3 m.
                made.transform.position += Vector3.up * (base_ + 1.2f - hatTop);
                FinalAscentShroomTrees.Bounce(hat.gameObject, FinalAscentStartCamp.Camp0MushName);
                StartPrint print = plot.Print;
                if (print != null)
                {
                    // Only the final height is fingerprinted, after the hat lift.
                    print.At('k', made.transform.position.y);
                }
                plot.Reserve(at.x, at.y, FinalAscentStartCamp.Camp0MushDisc, false, "bounce mushroom");
                placed.Add(new Spot { X = at.x, Z = at.y, R = FinalAscentStartCamp.Camp0MushDisc, Rock = false, Hard = true });
                // The front room is clamped at zero and used only in the log line.
                float frontRoom = Mathf.Max(0.0f, plot.FrontAt(at.x) - at.y);
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "{0} Start bounce: {1} cap at +{2:F1} m, {3:F0} m from the nearest open front (to the plateau front), {4:F1} m from the stack (top {5:F1} m).",
                    FinalAscentStartCamp.Tag, FinalAscentStartCamp.Camp0MushName, 1.2f, frontRoom,
                    Mathf.Sqrt((at.x - stack.x) * (at.x - stack.x) + (at.y - stack.y) * (at.y - stack.y)), stackHeight));
                return string.Format(CultureInfo.InvariantCulture,
                    "bounce mushroom scale {0:F2} cap +{1:F1} m", r, 1.2f);
            }
            return "no level ground for the bounce mushroom";
        }

        // Laid, level ground under a whole tree: the center and four
        // points at 0.7 r must be laid and within 0.6 m of each other.
        private static bool Camp0MushStands(PlateauPlot plot, Vector2 at, float r,
            out float ground)
        {
            ground = 0.0f;
            // The side points sit at 0.7 of the given radius, so wider mushrooms need wider level
            // ground.
            float reach = 0.7f * r;
            float low = float.PositiveInfinity;
            float high = float.NegativeInfinity;
            Vector2[] offsets = { Vector2.zero, new Vector2(reach, 0.0f), new Vector2(-reach, 0.0f),
                                  new Vector2(0.0f, reach), new Vector2(0.0f, -reach) };
            foreach (Vector2 o in offsets)
            {
                if (!plot.Laid(at.x + o.x, at.y + o.y))
                {
                    return false;
                }
                // Heights spread between 10.0 and 10.5 pass; 10.0 to 10.7 fails the 0.6 m limit.
                float h = plot.MeshHeight(at.x + o.x, at.y + o.y, out Vector3 normal);
                low = Mathf.Min(low, h);
                high = Mathf.Max(high, h);
            }
            // The reported ground is the center height, used as the base of the mushroom.
            ground = plot.MeshHeight(at.x, at.y, out Vector3 n);
            return high - low <= 0.6f;
        }

        // The hat part of a mushroom clone by its plain name, else its
        // first convex mesh collider; its top is the highest corner of its
        // mesh bounds in world space.
        private static bool Camp0Hat(GameObject made, out Transform hat, out float top)
        {
            hat = null;
            top = 0.0f;
            foreach (Transform part in made.GetComponentsInChildren<Transform>(true))
            {
                // Names are compared after Plain; the first matching part wins, and convex
                // colliders are tried only when no name matches.
                if (FinalAscentStartPool.Plain(part.name) == FinalAscentStartCamp.Camp0MushHat)
                {
                    hat = part;
                    break;
                }
            }
            if (hat == null)
            {
                foreach (MeshCollider col in made.GetComponentsInChildren<MeshCollider>(true))
                {
                    if (col.convex)
                    {
                        hat = col.transform;
                        break;
                    }
                }
            }
            if (hat == null)
            {
                return false;
            }
            MeshCollider cap = hat.GetComponent<MeshCollider>();
            // The collider's mesh is preferred; the part's MeshFilter mesh is used when there is
            // no collider mesh.
            Mesh mesh = cap != null ? cap.sharedMesh : null;
            if (mesh == null)
            {
                MeshFilter filter = hat.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            if (mesh == null)
            {
                return false;
            }
            Bounds box = mesh.bounds;
            // All eight box corners go through the hat's transform, so a rotated or scaled hat
            // still gets its true world top.
            top = float.NegativeInfinity;
            for (int bits = 0; bits < 8; bits++)
            {
                Vector3 corner = box.center + Vector3.Scale(box.extents, new Vector3(
                    (bits & 1) == 0 ? -1.0f : 1.0f,
                    (bits & 2) == 0 ? -1.0f : 1.0f,
                    (bits & 4) == 0 ? -1.0f : 1.0f));
                Vector3 p = hat.TransformPoint(corner);
                top = Mathf.Max(top, p.y);
            }
            return true;
        }

        // The opener's supplies: each planned berry bush or item spawner,
        // shifted to another site up to eleven times until it finds laid,
        // near-level ground.
        private static void Camp0Supplies(PlateauPlot plot, Camp0Plan plan,
            List<Spot> placed, Camp0Tally tally)
        {
            StartSupply[] stock = plot.Style.Supplies;
            // With no stock or no planned sites, the tally's supply summary is left unset.
            if (stock == null || plan.Supplies.Count == 0)
            {
                return;
            }
            var notes = new List<string>();
            foreach (Camp0Supply site in plan.Supplies)
            {
                // site.Def is an index into the style's supply list.
                StartSupply def = stock[site.Def];
                float x = site.X;
                float z = site.Z;
                bool laid = false;
                // Shift 0 keeps the planned site without a clearance check; shifts 1 to 11 take a
                // new site whose index wraps in sixteen, so T = 14 with shift 3 uses 17 & 15 = 1.
                for (int shift = 0; shift < 12 && !laid; shift++)
                {
                    if (shift > 0)
                    {
                        Vector2 at = FinalAscentStartCamp.Camp0SupplyAt(plot.F, plot.Seed, plan.Side, def, site.Def,
                            site.Index, (site.T + shift) & 15);
                        x = at.x;
                        z = at.y;
                        if (!FinalAscentStartCamp.Camp0Clear(plot.F, plan, placed, false, -1, x, z, site.R, 14.0f))
                        {
                            continue;
                        }
                    }
                    // A site counts as laid only when it is on laid ground whose normal has y of
                    // at least 0.85, about 32 degrees of slope at most.
                    laid = plot.Laid(x, z);
                    if (laid)
                    {
                        plot.MeshHeight(x, z, out Vector3 normal);
                        laid = normal.y >= 0.85f;
                    }
                }
                if (!laid)
                {
                    tally.Dropped++;
                    continue;
                }
                // A def with an Item becomes an item spawner; any other becomes a berry bush.
                bool made = def.Item != null
                    ? FinalAscentStartCamp.Camp0ItemSpawner(plot, def, site, x, z, notes, tally)
                    : FinalAscentStartCamp.Camp0Bush(plot, def, site, x, z, notes, tally);
                // A bush whose copy lost its BerryBush still returns true, so its disc is reserved
                // even though it is counted as dropped.
                if (made)
                {
                    plot.Reserve(x, z, site.R, false, "supply");
                    placed.Add(new Spot { X = x, Z = z, R = site.R, Rock = false, Hard = true });
                }
            }
            // Dropped counts both sites with no ground and failures inside the bush and spawner
            // builders.
            tally.Supplies = string.Format(CultureInfo.InvariantCulture,
                "{0} berry bush(es) + {1} item spawner(s) planned{2}{3}", tally.Bushes, tally.Items,
                tally.Dropped > 0 ? ", " + tally.Dropped + " dropped" : "",
                notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "");
        }

        // A berry bush clone set into the ground, its spawner opened to
        // every run and given the supply's spawn chance.
        private static bool Camp0Bush(PlateauPlot plot, StartSupply def, Camp0Supply site,
            float x, float z, List<string> notes, Camp0Tally tally)
        {
            FinalAscentSummitScree.Look look = FinalAscentStartPool.Find(plot.Place, def.Template);
            if (look == null)
            {
                notes.Add("'" + def.Template + "' not in the pool");
                tally.Dropped++;
                return false;
            }
            // The roll cell is unique per def and index: Def 2 with Index 3 gives 1024 + 32 + 3 =
            // 1059.
            int cell = 1024 + site.Def * 16 + site.Index;
            float r = 0.7f + (0.85f - 0.7f) * plot.Roll(FinalAscentStartCamp.Camp0SaltSupply, cell, 2);
            float yaw = plot.Roll(FinalAscentStartCamp.Camp0SaltSupply, cell, 3) * 360.0f;
            // The lower of the center height and the lowest ground within half the scaled radius
            // keeps the bush from floating on a slope.
            float under = Mathf.Min(plot.MeshHeight(x, z, out Vector3 normal),
                plot.Lowest(x, z, 0.5f * look.Radius * r));
            // The tilt and axis lean the bush toward the ground normal.
            float tilt = plot.NormalTilt(look, normal, out Vector3 axis);
            GameObject made = plot.Put(look.Source, "FA_StartBush", new Vector3(x, under - 0.05f, z),
                yaw, tilt, axis, r, StartKeep.NoEnemyTint, true, true, null, "plant", 'k');
            if (made == null)
            {
                tally.Dropped++;
                return false;
            }
            BerryBush berry = made.GetComponentInChildren<BerryBush>(true);
            if (berry == null)
            {
                tally.Dropped++;
                notes.Add("a bush lost its spawner (cap or template)");
                return true;
            }
            FinalAscentStartCamp.Camp0Gate(berry);
            berry.baseSpawnChance = def.Chance;
            tally.Bushes++;
            return true;
        }

        // An item spawner on a new object just above the ground at the
        // spot, its prefab loaded from the items folder.
        private static bool Camp0ItemSpawner(PlateauPlot plot, StartSupply def,
            Camp0Supply site, float x, float z, List<string> notes,
            Camp0Tally tally)
        {
            // Resources.Load returns null when nothing with that path exists, and the supply is
            // then noted and dropped.
            GameObject prefab = Resources.Load<GameObject>(FinalAscentStartCamp.Camp0ItemFolder + def.Item);
            if (prefab == null)
            {
                notes.Add("item '" + def.Item + "' not found");
                tally.Dropped++;
                return false;
            }
            // The spawner budget is taken only after the prefab is found, so a missing item does
            // not use it up.
            if (!FinalAscentStartBudget.TakeSpawner())
            {
                tally.Dropped++;
                return false;
            }
            GameObject obj = new GameObject("FA_StartItem_" + def.Item);
            // Parenting with false first and then setting the world position places it at the spot
            // whatever the group's pose.
            obj.transform.SetParent(plot.Group, false);
            float under = plot.MeshHeight(x, z, out Vector3 normal);
            // The item starts 0.05 m above the ground under the spot.
            obj.transform.position = new Vector3(x, under + 0.05f, z);
            SingleItemSpawner spawner = obj.AddComponent<SingleItemSpawner>();
            spawner.prefab = prefab;
            spawner.isKinematic = true;
            FinalAscentStartCamp.Camp0Gate(spawner);
            StartPrint print = plot.Print;
            if (print != null)
            {
                print.Add('k', FinalAscentGeneration.StableHash(def.Item));
                print.At('k', x);
                print.At('k', obj.transform.position.y);
                print.At('k', z);
            }
            tally.Items++;
            return true;
        }

        // Opens a spawner to every run, ascent and room size.
        internal static void Camp0Gate(global::Spawner spawner)
        {
            spawner.spawnOnStart = true;
            spawner.normalRunsOnly = false;
            spawner.belowAscentRequirement = -1;
            spawner.playersInRoomRequirement = 0;
        }

        /// <summary>
        /// This overload sets only the two requirements; spawnOnStart and normalRunsOnly are not
        /// touched for single item spawners.
        /// </summary>
        internal static void Camp0Gate(SingleItemSpawner spawner)
        {
            spawner.belowAscentRequirement = -1;
            spawner.playersInRoomRequirement = 0;
        }

        // True when the part sits under the camp-zero holder inside one of
        // its groups (kit or wreck).
        internal static bool Camp0Owns(Transform part)
        {
            Transform holder = Holder;
            if (holder == null || part == null || !part.IsChildOf(holder))
            {
                return false;
            }
            Transform root = part;
            // The walk stops at the ancestor directly under the holder, and that ancestor's name
            // decides which group the part is in.
            while (root.parent != null && root.parent != holder)
            {
                root = root.parent;
            }
            return Array.IndexOf(Camp0Groups, root.name) >= 0;
        }

        // Checks every noted bag: a sleeper's view ID must be nonzero and
        // equal to its sceneViewId. Logs one line, a warning on any
        // problem, and clears the notes.
        internal static void VerifyKit()
        {
            // With no records nothing is logged and nothing is cleared.
            if (FinalAscentStartCamp.Camp0Bags.Count == 0)
            {
                return;
            }
            var invariant = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            // Only the last climb record sets the mark; this text remains when none is a climb
            // bag.
            string mark = "no climb bag";
            bool problems = false;
            foreach (Camp0Record record in FinalAscentStartCamp.Camp0Bags)
            {
                PhotonView view = record.Bag != null
                    ? record.Bag.GetComponent<PhotonView>() : null;
                string one;
                if (view == null)
                {
                    one = record.Label + " has no PhotonView";
                    problems = true;
                }
                else if (!record.Sleeper)
                {
                    // Non-sleepers are reported with their view ID but not checked against
                    // sceneViewId.
                    one = record.Label + " fallback clone, path view " + view.ViewID;
                }
                else if (view.ViewID != 0 && view.ViewID == view.sceneViewId)
                {
                    one = record.Label + " view " + view.ViewID + " = sceneViewId";
                }
                else
                {
                    one = record.Label + " view " + view.ViewID + " differs from sceneViewId "
                        + view.sceneViewId;
                    problems = true;
                }
                if (record.Climb)
                {
                    mark = "climb bag " + one + " on a "
                        + record.Stack.ToString("F1", invariant) + " m stack";
                }
                else
                {
                    parts.Add(one + ", pool " + record.Pool + " at " + FinalAscentBuilder.Fmt(record.At));
                }
            }
            // The list is emptied after the report, so the next round of Camp0Note calls starts
            // fresh.
            FinalAscentStartCamp.Camp0Bags.Clear();
            string result = Tag + " Start kit: " + string.Join(", ", parts)
                + ", wreck luggage as vanilla, " + mark + ".";
            if (problems)
            {
                Plugin.Log.LogWarning(result);
            }
            else
            {
                Plugin.Log.LogInfo(result);
            }
        }

        internal static bool LandmarkFallback => _markTwin;

    }
}
