/*
 * Grows the volcano of a chain instance: it stretches the hull meshes, lifts or tiles the spawners
 * on the shaft and the falls, raises the smoke and the summit, heightens the special-day zones and
 * passes the rise to a sound follower. Every height is measured above a base (the root's Y, or the
 * peak offset for a detached cap) and remapped through DomeRaise with the instance's bands and
 * grow height dH. Each step adds counts and values to a shared KilnReport, mostly through its
 * Print list. The hull step reads mesh data on the main thread, runs the numeric core on a pool
 * thread while beating the keep-alive, then rebuilds meshes and bakes colliders before assigning
 * them. A static flag moves that core onto the main thread for every later call once it has failed
 * off it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Profiling;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // ---------- Kiln ----------

        // Stretch the volcano hull meshes in place and rebuild their colliders.
        private static void KilnStretchHull(ChainInstance place, Transform root, float[] bands,
            float dH, float rootY, KilnRelief relief, KilnReport report)
        {
            // The cone gives the pivot and the vertical axis, and the model holds the hull tiles;
            // without either one, nothing is changed.
            Transform cone = root.Find(KilnConePath);
            Transform model = root.Find(KilnModelPath);
            if (cone == null || model == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: '{KilnModelPath}' missing - hull not stretched (PEAK update?).");
                return;
            }

            // This check only warns when the cone's pivot sits more than 0.5 above or below its
            // expected height over the root; the stretch still goes ahead.
            if (Mathf.Abs(cone.position.y - rootY - KilnConePivot.y) > 0.5f)
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: cone pivot at root y {cone.position.y - rootY:F2}, " +
                    $"expected {KilnConePivot.y:F2} - the bands may miss the mantle.");

            // World point of the vertical axis at the root's height.
            Vector3 coneV = new Vector3(cone.position.x + KilnAxis.x - KilnConePivot.x, rootY,
                                        cone.position.z + KilnAxis.y - KilnConePivot.z);

            // Only tiles with a readable mesh and an identity local pose are stretched. They then
            // share the model's space, which is the one space the frame built below describes.
            var parts = new List<MeshFilter>();
            var dodged = new List<string>();
            for (int i = 0; i < model.childCount; i++)
            {
                MeshFilter f = model.GetChild(i).GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                report.Tiles++;
                if (!f.sharedMesh.isReadable) { dodged.Add(f.name); continue; }
                Vector3 p = f.transform.localPosition;
                // Vector3 and Quaternion comparisons in Unity are approximate, so a tiny float
                // drift still counts as identity; the position test allows an offset of about
                // 0.001.
                if (p.sqrMagnitude > 1e-6f || f.transform.localRotation != Quaternion.identity
                    || f.transform.localScale != Vector3.one)
                {
                    dodged.Add(f.name + " (own pose)");
                    continue;
                }
                parts.Add(f);
            }
            // This count covers both unreadable tiles and tiles with their own pose, because both
            // go into the same list.
            report.Unreadable = dodged.Count;
            if (dodged.Count > 0)
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: tiles left as they are: {string.Join(", ", dodged)}.");
            // With no tile to stretch, the method returns before the model's collider is dropped,
            // so the hull keeps its colliders.
            if (parts.Count == 0) return;

            // The model's local-to-world matrix is applied first, then the shift by -coneV, so
            // tile vertices land in a space whose origin is the axis point at root height; the
            // inverse is kept to map results back.
            Matrix4x4 axisLocal = Matrix4x4.Translate(-coneV) * model.localToWorldMatrix;
            var frame = new KilnFrame(axisLocal, axisLocal.inverse);

            // The allocation count and the stopwatch taken here feed the phase times and the
            // memory growth written to report.Cook at the end.
            long heap = Profiler.GetTotalAllocatedMemoryLong();
            var stride = Stopwatch.StartNew();

            // Read the parts on the main thread first: the worker only ever sees the arrays.
            var readParts = new List<KilnPart>();
            foreach (MeshFilter f in parts) readParts.Add(KilnPart.Read(f.sharedMesh));

            // The numeric core off the main thread, beating the keep-alive while it works. A core
            // that fails there is computed on the main thread from then on.
            KilnHull hull = null;
            // The flag is static, so after one failure every later kiln skips the worker and goes
            // straight to the main-thread core.
            if (!_kilnCoreOnMain)
            {
                try
                {
                    hull = KilnHullOffMain(readParts, frame, bands, dH, relief, FinalAscentKeepAlive.Tick);
                }
                catch (Exception e)
                {
                    _kilnCoreOnMain = true;
                    Plugin.Log.LogWarning($"{Tag} Grow Kiln: hull core off the main thread failed " +
                        $"({e.GetBaseException().Message}) - computed on the main thread from now on.");
                    // readParts is filled again from the meshes so the main-thread core starts
                    // from newly read arrays, not from the ones handed to the failed worker.
                    readParts.Clear();
                    foreach (MeshFilter f in parts) readParts.Add(KilnPart.Read(f.sharedMesh));
                }
            }
            // The main-thread core runs when the flag was already set, when the worker failed, or
            // when it returned null.
            if (hull == null)
                hull = KilnHullCore(readParts, frame, bands, dH, relief, false, true);
            long afterCore = stride.ElapsedMilliseconds;

            report.Tees = hull.Tees;
            report.Hosts = hull.Hosts;
            report.TrianglesBefore = hull.TrianglesBefore;
            report.TrianglesAfter = hull.TrianglesAfter;
            report.Rows = hull.Rows;

            var meshes = new List<Mesh>();
            // hull.Parts is indexed like parts, because readParts was filled in the same order.
            // Unchanged parts keep their shared mesh, yet they are still listed for cooking and
            // counted.
            for (int i = 0; i < parts.Count; i++)
            {
                KilnPart piece = hull.Parts[i];
                report.VerticesAfter += piece.P.Count;
                Mesh m = parts[i].sharedMesh;
                if (piece.Changed)
                {
                    // The new mesh keeps the old name and is assigned to this filter only; the old
                    // mesh object is left as it was.
                    m = piece.ToMesh(parts[i].sharedMesh.name);
                    parts[i].sharedMesh = m;
                    report.Changed++;
                }
                meshes.Add(m);
                report.Print.Add(piece.P.Count);
                report.Print.Add(hull.Prints[i]);
            }
            long cut = stride.ElapsedMilliseconds;

            // The model's own collider is dropped; each part gets its own, with the hull's
            // material and cooking options.
            MeshCollider hullCollider = model.GetComponent<MeshCollider>();
            PhysicsMaterial material = hullCollider != null ? hullCollider.sharedMaterial : null;
            var cooking = (MeshColliderCookingOptions)(hullCollider != null
                ? (int)hullCollider.cookingOptions : MoleDolo);
            int held = DropCollider(model.gameObject);

            // Physics.BakeMesh pre-cooks collider data. It only pays off when the later
            // MeshCollider has the same convex flag (false) and the same cooking options, which
            // the loop below sets.
            string mode = KilnBake(meshes, cooking);
            long baked = stride.ElapsedMilliseconds;

            for (int i = 0; i < parts.Count; i++)
            {
                MeshCollider own = parts[i].GetComponent<MeshCollider>();
                if (own == null) own = parts[i].gameObject.AddComponent<MeshCollider>();
                own.convex = false;
                own.cookingOptions = cooking;
                own.sharedMaterial = material;
                // Clearing the mesh first makes the collider take it again even when it is the
                // same instance it already had, as with unchanged parts.
                own.sharedMesh = null;
                own.sharedMesh = meshes[i];
                report.Colliders++;
            }

            KilnSurfaceBuild(root, cone, model, coneV, frame, hull, relief, report);
            long rewired = stride.ElapsedMilliseconds;

            // The byte difference divided by 1048576 gives megabytes, which is the unit printed in
            // the report.
            float grownKb = (Profiler.GetTotalAllocatedMemoryLong() - heap) / 1048576f;
            // Each phase time is the gap between stopwatch reads. For example, reads of 120, 150,
            // 190 and 230 ms give core 120, meshes 30, cook 40, and colliders and surface 40.
            report.Cook = string.Format(CultureInfo.InvariantCulture,
                "Pipe off {0}, core {1} ms ({7}), meshes {2} ms, cook {3} ms {4}, " +
                "colliders and surface {5} ms, +{6:0.0} MB",
                held, afterCore, cut - afterCore, baked - cut, mode, rewired - baked,
                grownKb, hull.Timing);
        }

        // The numeric core on a pool thread. The caller waits, invoking the beat every 100 ms
        // while the core runs; a fault inside the core is rethrown as the original exception.
        internal static KilnHull KilnHullOffMain(List<KilnPart> parts, KilnFrame frame, float[] bands,
            float dH, KilnRelief relief, Action beat, bool keep = false)
        {
            // The calling thread blocks here. Wait(100) returns false on each timeout, so the beat
            // runs on the caller about every 100 ms until the core ends. A throwing beat is
            // ignored so it cannot stop the wait.
            Task<KilnHull> job = Task.Run(() => KilnHullCore(parts, frame, bands, dH, relief, keep, false));
            try
            {
                while (!job.Wait(100))
                {
                    try { if (beat != null) beat(); } catch (Exception) { }
                }
            }
            catch (AggregateException)
            {
                // Rethrown just below, unwrapped.
            }
            // For a faulted task, GetResult throws the task's own exception rather than the
            // AggregateException that Wait throws, so the caller's catch sees the real cause.
            return job.GetAwaiter().GetResult();
        }

        // Cook the collider meshes in parallel on the thread pool; if that fails, cook them one
        // by one.
        private static string KilnBake(List<Mesh> meshes, MeshColliderCookingOptions cooking)
        {
            // Instance IDs are taken on the main thread so the parallel bakes only get integers
            // and never touch a Mesh object.
            var ids = new int[meshes.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = meshes[i].GetInstanceID();

            try
            {
                // Parallel.For returns only when every index has run, and a failure surfaces as an
                // exception caught below. The sequential fallback then bakes every mesh again,
                // including any that had already been baked.
                Parallel.For(0, ids.Length, i =>
                {
                    Physics.BakeMesh(ids[i], false, cooking);
                });
                return "parallel";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: parallel collider cooking failed " +
                    $"({e.GetBaseException().Message}) - cooked one by one.");
                foreach (int id in ids) Physics.BakeMesh(id, false, cooking);
                return "sequential";
            }
        }

        // Lift the spawners standing on the shaft segment with the surface under their pivot.
        private static void KilnLiftParts(ChainInstance place, Transform root, float[] bands,
            float dH, float rootY, KilnReport report)
        {
            // A missing segment is logged and skipped; the other kiln steps do not depend on it.
            Transform segment = root.Find(KilnSegmentPath);
            if (segment == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: '{KilnSegmentPath}' missing - shaft parts not lifted (PEAK update?).");
                return;
            }

            // Summit parts are left to KilnSummit, line spawners to KilnTileLines, and spawners
            // nested under another spawner move with that spawner. Names containing '~' are passed
            // over here as in the other tiling steps.
            Transform cap = segment.Find(KilnSummitName);
            foreach (PropSpawner spawner in segment.GetComponentsInChildren<PropSpawner>(true))
            {
                if (spawner is PropSpawner_Line) continue;
                if (cap != null && spawner.transform.IsChildOf(cap)) continue;
                if (spawner.name.IndexOf('~') >= 0) continue;
                if (UnderSpawner(spawner.transform, segment)) continue;
                LiftKilnPart(place, spawner.transform,
                    PivotLift(spawner.transform, bands, dH, rootY), report);
            }
        }

        /// <summary>
        /// Walks the parents up to the stop, not including it, and reports whether any of them
        /// carries a PropSpawner. If stop is not an ancestor, the walk goes on up to the scene
        /// root.
        /// </summary>
        private static bool UnderSpawner(Transform part, Transform stop)
        {
            for (Transform up = part.parent; up != null && up != stop; up = up.parent)
                if (up.GetComponent<PropSpawner>() != null) return true;
            return false;
        }

        private static void LiftKilnPart(ChainInstance place, Transform part, float lift, KilnReport report)
        {
            // A zero lift neither moves the part nor counts or prints it; otherwise the same
            // value, rounded by Round16, is used for the move and the print.
            if (lift == 0f) return;
            Move(place, part, new Vector3(0f, Round16(lift), 0f), true);
            report.Lifted++;
            report.Print.Add(part.name);
            report.Print.Add(Round16(lift));
        }

        // Remap every active upright line spawner on the shaft whose ends the stretch moves, and
        // tile the gained length with stacked copies.
        private static void KilnTileLines(ChainInstance place, Transform root, float[] bands,
            float dH, float rootY, KilnReport report)
        {
            Transform segment = root.Find(KilnSegmentPath);
            // Unlike KilnLiftParts, a missing segment is skipped without a warning here.
            if (segment == null) return;
            Transform cap = segment.Find(KilnSummitName);

            var lines = new List<PropSpawner_Line>();
            foreach (PropSpawner_Line line in segment.GetComponentsInChildren<PropSpawner_Line>(true))
            {
                if (line.name.IndexOf('~') >= 0) continue;
                if (cap != null && line.transform.IsChildOf(cap)) continue;
                if (!ActiveUnder(line.transform, segment)) continue;
                lines.Add(line);
            }

            foreach (PropSpawner_Line line in lines)
            {
                // The line's centre height above the root, in the same measure the bands use.
                float over = line.transform.position.y - rootY;
                // A line counts as upright only when its up axis is within about 2.6 degrees of
                // vertical. A height of zero, a negative height or NaN also fails, and a warning
                // is logged only when the line sits at or above the lowest band.
                if (Mathf.Abs(line.transform.up.y) < 0.999f || !(line.height > 0f))
                {
                    if (over >= bands[0])
                        Plugin.Log.LogWarning($"{Tag} Grow Kiln: line '{line.name}' is not upright - not tiled.");
                    continue;
                }

                float bottom = over - line.height * 0.5f;
                float top = over + line.height * 0.5f;
                float fromTube = DomeRaise(bands, dH, bottom);
                float toTube = DomeRaise(bands, dH, top);
                // When DomeRaise leaves both ends where they were, the stretch does not reach the
                // line, so it is neither changed nor counted.
                if (fromTube == bottom && toTube == top) continue;

                report.Lines++;
                Remap(line.transform, v => DomeRaise(bands, dH, v));
                // Only a raised bottom end moves the original line; its own length stays, and the
                // gained length is covered by the tiles below.
                if (fromTube != bottom)
                    Move(place, line.transform, new Vector3(0f, Round16(fromTube - bottom), 0f), false);

                // Worked case: height 4 centred at 10 gives ends 8 and 12. If they remap to 8 and
                // 20, the line stays put and StackPlan gets 8 more units to fill with the line's
                // spawn count.
                foreach (LineTile q in StackPlan(line.height, (toTube - fromTube) - line.height,
                    line.nrOfSpawns))
                {
                    // Tiles planned with no spawns are skipped, so no empty copies are made.
                    if (q.Count <= 0) continue;
                    var tile = MakeTile(place, line, null).GetComponent<PropSpawner>();
                    Move(place, tile.transform, new Vector3(0f, q.Shift, 0f), false);
                    Extend(tile, StackExtent.LineHeight, q.Share);
                    SetCount(tile, q.Count);
                    Noise(tile, q.Index, 0f, 0f);
                    report.LineTiles++;
                    report.Print.Add(tile.name);
                    report.Print.Add(tile.nrOfSpawns);
                    report.Print.Add(tile.transform.position);
                }
            }
        }

        // Tile the lava river spawners upward by the height their area covers.
        private static void KilnTileFalls(ChainInstance place, Transform root, float dH,
            KilnReport report)
        {
            Transform falls = root.Find(KilnFallsPath);
            if (falls == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: '{KilnFallsPath}' missing - no fall tiles (PEAK update?).");
                return;
            }

            // Only the direct children of the falls are read, and only active, non-line spawners
            // without '~' in their names are tiled.
            var spawners = new List<PropSpawner>();
            for (int i = 0; i < falls.childCount; i++)
            {
                PropSpawner s = falls.GetChild(i).GetComponent<PropSpawner>();
                if (s == null || s is PropSpawner_Line) continue;
                if (s.name.IndexOf('~') >= 0) continue;
                if (!s.gameObject.activeSelf) continue;
                spawners.Add(s);
            }

            foreach (PropSpawner s in spawners)
            {
                float cardH = KilnRectHeight(s.transform.right, s.transform.up, s.area);
                // A card height of 1 or less is not tiled, and neither is NaN, since the negated
                // comparison also rejects it.
                if (!(cardH > 1f)) continue;

                // Each tile is stepped up by the rounded card height; TileStack gets dH as the
                // height to cover.
                foreach (PropSpawner clone in TileStack(place, s, Vector3.up, Round16(cardH),
                    dH, StackExtent.None, 0f, 0f))
                {
                    report.FallTiles++;
                    report.Print.Add(clone.name);
                    report.Print.Add(clone.nrOfSpawns);
                }
            }
        }

        // The vertical extent of a spawner's area rectangle.
        internal static float KilnRectHeight(Vector3 right, Vector3 up, Vector2 area)
        {
            // Adds the vertical parts of the rectangle's two axes. For example, area (6, 3) with
            // right flat and up vertical gives 3, and the same card turned so right points up
            // gives 6.
            return Mathf.Abs(right.y) * area.x + Mathf.Abs(up.y) * area.y;
        }

        // The crater smoke rises the whole grow height.
        private static void KilnLiftSmoke(ChainInstance place, Transform root, float dH, KilnReport report)
        {
            Transform smoke = root.Find(KilnSmokePath);
            if (smoke == null)
            {
                // A missing smoke object is only noted in the report, without a warning.
                report.Smoke = "smoke missing";
                return;
            }
            Move(place, smoke, new Vector3(0f, dH, 0f), true);
            report.Smoke = string.Format(CultureInfo.InvariantCulture, "smoke +{0:0}", dH);
            // Records the smoke's new height above the root.
            report.Print.Add(smoke.position.y - root.position.y);
        }

        // The kiln's summit: under the root on the last kiln instance, or the detached peak cap
        // (FinalAscentBuilder.PeakCap), which was already lifted by the instance's grow.
        private static Transform KilnCap(ChainInstance place, Transform root, out float already)
        {
            already = 0f;
            // Only the last chain instance, and only when it is a kiln, has a summit; every other
            // case returns null with already at zero.
            if (place.Index != FinalAscentChain.Instances.Count - 1 || place.Kind != ChainKind.Kiln)
                return null;

            // A summit still under the segment is preferred over the detached cap.
            Transform trunk = root.Find(KilnSegmentPath + "/" + KilnSummitName);
            if (trunk != null) return trunk;

            GameObject cap = FinalAscentBuilder.PeakCap;
            var trolley = cap != null ? cap.GetComponentInChildren<PeakHandler>(true) : null;
            // The detached cap counts only when its PeakHandler's plain name matches the summit
            // name.
            if (trolley == null || FinalAscentNames.Plain(trolley.name) != KilnSummitName) return null;

            // already holds the rise the cap got with the instance, so later lifts subtract it to
            // avoid raising the cap twice.
            already = place.Grow.y;
            return trolley.transform;
        }

        // Walk the cap's children, moving or stretching each with the surface.
        private static void KilnSummit(ChainInstance place, Transform cap, float[] bands, float dH,
            float rootY, float already, KilnReport report)
        {
            int moved = 0, stretched = 0;
            var kept = new List<string>();
            // A detached cap measures its heights from the peak offset; a summit under the root
            // measures them from the root's Y.
            float baseY = already != 0f ? FinalAscentChain.PeakOffset.y : rootY;

            var blocks = new List<Transform>();
            // The children are copied into a list first, so the walk does not depend on the child
            // list while blocks are moved.
            for (int i = 0; i < cap.childCount; i++) blocks.Add(cap.GetChild(i));

            foreach (Transform block in blocks)
            {
                if (!block.gameObject.activeSelf)
                {
                    // An inactive block is moved whole.
                    if (dH - already != 0f)
                    {
                        // For example, with dH 40 and already 40 an inactive block on a detached
                        // cap stays where it is; under the root (already 0) it rises by 40.
                        KilnShiftSummit(place, block, dH - already, already != 0f);
                        moved++;
                    }
                    continue;
                }
                KilnSummitPart(place, block, bands, dH, baseY, already, ref moved, ref stretched, kept);
            }

            report.Summit = $"summit {(already != 0f ? "cap on the rim" : "under the root")}: " +
                $"{moved} moved, {stretched} meshes stretched"
                + (kept.Count > 0 ? ", unreadable kept: " + string.Join(", ", kept) : "");
            report.Print.Add(moved);
            report.Print.Add(stretched);
        }

        private static void KilnSummitPart(ChainInstance place, Transform part, float[] bands, float dH,
            float baseY, float already, ref int moved, ref int stretched, List<string> kept)
        {
            // The span starts at +infinity and -infinity, so the first box corner or pivot sets
            // both ends.
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            KilnSpan(part, baseY, ref low, ref high);

            float bandLow = bands[0];
            float bandHigh = bands[bands.Length - 1];
            // Example with bands 10 to 50, dH 30 and already 30: a part wholly above 50 gets 30 -
            // 30 = 0 and stays, while a part wholly below 10 gets -30, which takes it back down to
            // its height before the stretch.
            if (high <= bandLow || low >= bandHigh)
            {
                // Wholly outside the bands: shifted as one piece.
                float lift = (low >= bandHigh ? dH : 0f) - already;
                if (lift != 0f)
                {
                    KilnShiftSummit(place, part, lift, already != 0f);
                    moved++;
                }
                return;
            }

            // Readability is checked across the whole subtree before anything is stretched, so a
            // crossing part is either handled in full or left entirely at its height before the
            // stretch.
            if (!KilnReadable(part))
            {
                Plugin.Log.LogWarning($"{Tag} Grow Kiln: summit part '{part.name}' crosses the " +
                    "band but has meshes neither readable nor on disk - kept at vanilla height, " +
                    "the summit shows a gap there.");
                kept.Add(part.name);
                return;
            }

            bool remapped = false;
            // remapped marks that the part had its own mesh components, even when stretching them
            // failed, so it is not also moved at its pivot below.
            foreach (MeshFilter filter in part.GetComponents<MeshFilter>())
            {
                remapped = true;
                if (!KilnStretchMesh(filter.transform, filter.sharedMesh, m => filter.sharedMesh = m,
                        bands, dH, baseY, already))
                    kept.Add(part.name);
                else
                    stretched++;
            }
            foreach (MeshCollider wall in part.GetComponents<MeshCollider>())
            {
                remapped = true;
                Mesh shared = wall.sharedMesh;
                var render = part.GetComponent<MeshFilter>();
                // The filter's stretched copy keeps the original name and vertex count, so a
                // collider still on the unstretched mesh of that name takes the copy instead of
                // being stretched a second time.
                if (render != null && shared != null && render.sharedMesh != null
                    && render.sharedMesh.name == shared.name && render.sharedMesh != shared
                    && render.sharedMesh.vertexCount == shared.vertexCount)
                {
                    // Same mesh stretched once above: share it again.
                    wall.sharedMesh = null;
                    wall.sharedMesh = render.sharedMesh;
                    continue;
                }
                // Clearing the collider's mesh first makes it take the new mesh even when the
                // reference would look the same.
                if (!KilnStretchMesh(wall.transform, shared, m => { wall.sharedMesh = null; wall.sharedMesh = m; },
                        bands, dH, baseY, already))
                    kept.Add(part.name + " collider");
            }

            if (part.childCount == 0 && !remapped)
            {
                // No mesh of its own: moved with the surface at its pivot.
                float py = part.position.y - baseY;
                // The pivot moves as the surface at its height would, less what the detached cap
                // already rose.
                float about = DomeRaise(bands, dH, py) - py - already;
                if (about != 0f)
                {
                    KilnShiftSummit(place, part, about, already != 0f);
                    moved++;
                }
                return;
            }

            // A part with children also has every child walked, after its own meshes have been
            // stretched.
            for (int i = 0; i < part.childCount; i++)
                KilnSummitPart(place, part.GetChild(i), bands, dH, baseY, already, ref moved, ref stretched, kept);
        }

        /// <summary>
        /// A detached cap is moved directly in world space; a summit under the root goes through
        /// Move with the chain instance.
        /// </summary>
        private static void KilnShiftSummit(ChainInstance place, Transform part, float lift, bool detached)
        {
            if (detached)
            {
                part.position += new Vector3(0f, lift, 0f);
                return;
            }
            Move(place, part, new Vector3(0f, lift, 0f), true);
        }

        // The vertical span - root Y above baseY - of every mesh under a part, wherever it sits in
        // the tree.
        private static void KilnSpan(Transform part, float baseY, ref float low, ref float high)
        {
            // The span uses the bounds corners of each mesh on the part; a part without meshes
            // adds its pivot height. Children are walked whether or not they are active.
            bool found = false;
            foreach (MeshFilter f in part.GetComponents<MeshFilter>())
            {
                if (f.sharedMesh == null) continue;
                found = true;
                KilnBox(f.transform.localToWorldMatrix, f.sharedMesh.bounds, baseY, ref low, ref high);
            }
            if (!found)
            {
                float py = part.position.y - baseY;
                low = Mathf.Min(low, py);
                high = Mathf.Max(high, py);
            }

            for (int i = 0; i < part.childCount; i++) KilnSpan(part.GetChild(i), baseY, ref low, ref high);
        }

        // Every mesh under the part is readable, or can be opened from disk.
        private static bool KilnReadable(Transform part)
        {
            // Inactive children are checked too. Components with no mesh do not block the stretch.
            foreach (MeshFilter f in part.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null && KilnVertices(f.sharedMesh) == null) return false;
            foreach (MeshCollider c in part.GetComponentsInChildren<MeshCollider>(true))
                if (c.sharedMesh != null && KilnVertices(c.sharedMesh) == null) return false;
            return true;
        }

        // The vertices of a mesh: the live buffer (marked by KilnReadableMark), or the disk tree
        // whose vertex count and bounds match the mesh.
        private static TreeMesh KilnVertices(Mesh mesh)
        {
            // KilnReadableMark is a marker compared by reference; a readable mesh needs no disk
            // copy.
            if (mesh.isReadable) return KilnReadableMark;
            TreeMesh tree = DiskTree(mesh.name, mesh.name == KilnPillarMesh ? KilnPillarId : 0);
            // A disk tree counts only when its vertex count matches and it has at least one
            // submesh.
            if (tree?.V == null || tree.V.Length != mesh.vertexCount || tree.Sub.Count == 0) return null;
            Vector3 mn = tree.V[0], mx = tree.V[0];
            foreach (Vector3 v in tree.V) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            Bounds bounds = mesh.bounds;
            // The disk tree's corners must each lie close to the mesh's bounds, tested with
            // squared distance against HullTeeReach, before it is used as this mesh.
            return (mn - bounds.min).sqrMagnitude < HullTeeReach
                && (mx - bounds.max).sqrMagnitude < HullTeeReach ? tree : null;
        }

        private static void KilnBox(Matrix4x4 world, Bounds box, float baseY, ref float low, ref float high)
        {
            // The three low bits of c choose the sign on x, y and z, so c = 5 gives the corner
            // (+x, -y, +z). Each corner is taken to world space, so the span follows rotation and
            // scale.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = box.center + Vector3.Scale(box.extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                float py = world.MultiplyPoint3x4(corner).y - baseY;
                low = Mathf.Min(low, py);
                high = Mathf.Max(high, py);
            }
        }

        // Stretch one mesh into a private copy handed to assign. Returns false when the mesh can
        // be neither read nor opened from disk, so the caller names it.
        private static bool KilnStretchMesh(Transform at, Mesh mesh, Action<Mesh> assign,
            float[] bands, float dH, float baseY, float already)
        {
            TreeMesh tree = mesh != null ? KilnVertices(mesh) : null;
            if (tree == null) return false;
            Matrix4x4 world = at.localToWorldMatrix, back = at.worldToLocalMatrix;
            Vector3[] vertices;
            Mesh native = null;
            if (ReferenceEquals(tree, KilnReadableMark))
            {
                // Instantiate gives the copy a changed name, so the original name is set back; the
                // collider-sharing check in KilnSummitPart compares these names.
                native = UnityEngine.Object.Instantiate(mesh);
                native.name = mesh.name;
                vertices = native.vertices;
            }
            else
            {
                // The disk vertex array is cloned so the tree's own data is left unchanged.
                vertices = (Vector3[])tree.V.Clone();
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                // The lift is worked out in world height, and MultiplyVector carries it back to
                // local space without the translation, so rotated or scaled parts still rise
                // straight up.
                float py = world.MultiplyPoint3x4(vertices[i]).y - baseY;
                float lift = DomeRaise(bands, dH, py) - py - already;
                if (lift != 0f) vertices[i] += back.MultiplyVector(new Vector3(0f, lift, 0f));
            }

            if (native == null)
            {
                // A copy of the disk mesh: same topology, every submesh.
                var tm = new TreeMesh { Name = tree.Name, V = vertices, N = tree.N,
                    T = tree.T, C = tree.C };
                // Normals, tangents, colours and the four UV channels are shared with the disk
                // tree, not copied; only the vertex array is new.
                for (int u = 0; u < 4; u++) tm.Uv[u] = tree.Uv[u];
                tm.Sub.AddRange(tree.Sub);
                native = ToTreeMesh(tm, mesh.name);
                // A failed rebuild returns false, so the caller lists the part as kept.
                if (native == null) return false;
                assign(native);
                return true;
            }

            native.vertices = vertices;
            // Bounds are recalculated because the vertices moved; normals are left as they were.
            native.RecalculateBounds();
            assign(native);
            return true;
        }

        // The volcano's special-day zones, each moved and heightened with the stretch over its span.
        private static void KilnStretchZones(Transform root, float[] bands, float dH, float rootY,
            KilnReport report)
        {
            Transform modifiers = root.Find(KilnDayZonePath);
            var moved = new List<string>();
            if (modifiers != null)
                foreach (SpecialDayZone zone in modifiers.GetComponentsInChildren<SpecialDayZone>(true))
                {
                    // Only zones with the prefix are moved, and the shaft and dome zones are left
                    // out.
                    if (!zone.name.StartsWith(KilnDayZonePrefix, StringComparison.Ordinal)
                        || zone.name == "SpecialDay Volcano Shaft" || zone.name == "SpecialDay Volcano Dome")
                        continue;
                    Transform t = zone.transform;
                    float level4 = t.position.y - rootY, above, below;
                    ZoneSpan(bands, dH, level4, zone.bounds.size.y, out above, out below);
                    // When ZoneSpan gives neither a shift nor a growth, the zone is left as it is
                    // and not listed.
                    if (above == 0f && below == 0f) continue;
                    MoveKeepChildren(t, above);
                    // The bounds are centred on the moved transform and made taller by below; the
                    // outer bounds are rebuilt from them, larger by blendSize on every axis.
                    zone.bounds = new Bounds(t.position,
                        zone.bounds.size + new Vector3(0f, below, 0f));
                    zone.outerBounds = new Bounds(t.position,
                        zone.bounds.size + Vector3.one * zone.blendSize);
                    // The logged span is relative to the root and uses the new size. For example,
                    // level 20, shift 5 and a new height of 10 give '15.0-35.0'... that is, 25 ±
                    // 5, so '20.0-30.0'.
                    moved.Add(string.Format(CultureInfo.InvariantCulture, "'{0}' {1:0.0}-{2:0.0}",
                        zone.name, level4 + above - zone.bounds.size.y * 0.5f,
                        level4 + above + zone.bounds.size.y * 0.5f));
                    report.Print.Add(zone.bounds.size);
                }
            report.Zones = moved.Count > 0 ? "zones " + string.Join(", ", moved) : "zones none";
        }

        // The grown world height of a vanilla level under a kiln instance; NaN when no grown kiln
        // holds the transform.
        internal static float KilnZoneY(Transform under, float level4Y)
        {
            // NaN is returned when no chain is built, when the transform is under no kiln root, or
            // when the first kiln root that holds it has not grown.
            if (!FinalAscentBuilder.ChainBuild) return float.NaN;
            foreach (ChainInstance c in FinalAscentChain.Instances)
                if (c.Kind == ChainKind.Kiln && c.Root != null && under != null && under.IsChildOf(c.Root.transform))
                    return IsGrownDome(c) ? c.Root.transform.position.y + DomeRaise(c, level4Y) : float.NaN;
            return float.NaN;
        }

        // Hand the grow height to the volcano's sound follower.
        private static void KilnFollowSound(Transform root, float dH, KilnReport report)
        {
            Transform cone = root.Find(KilnConePath);
            if (cone == null) { report.Sound = "sound none"; return; }
            // The follower child and its component are created only when missing, so repeated
            // calls reuse them and only overwrite Rise.
            Transform reach = cone.Find(KilnReachName);
            if (reach == null)
            {
                reach = new GameObject(KilnReachName).transform;
                reach.SetParent(cone, false);
            }
            var mover = reach.GetComponent<FinalAscentKilnReach>();
            if (mover == null) mover = reach.gameObject.AddComponent<FinalAscentKilnReach>();
            mover.Rise = dH;
            report.Sound = string.Format(CultureInfo.InvariantCulture, "sound climbs {0:0.0}", dH);
        }
    }
}
