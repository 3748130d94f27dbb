/*
 * Grows the citadel in height: the temple hull meshes are stretched through the height bands, the
 * tower stackers get extra floors, and the other parts are lifted. CitadelStretchHull gathers the
 * model's plates into one shared soup and sends plates with their own transforms, and details that
 * reach into the bands, through StretchSoup one at a time. StretchSoup reads each readable mesh
 * into a KilnPart and runs CitadelHullCore on all of them in one frame. It then swaps in the
 * rebuilt meshes and collider meshes, cooks the colliders through CitadelBake and adds its counts
 * to the shared CitadelReport. CitadelLiftParts uses the same SpansBands test as the hull pass, so
 * a detail is either stretched there or lifted here, never both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // The temple model's plates are stretched through the hull bands; plates with their
        // own local transform are stretched one by one.
        private static void CitadelStretchHull(Transform root, float[] bands, float dH, float rootY, CitadelReport report)
        {
            // A missing model means the hull is not stretched at all and the report gets no skin,
            // mesh or collider counts.
            Transform model = root.Find(CitadelModelPath);
            if (model == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: 'Gloom Temple/Temple_Model' missing - hull not stretched (PEAK update?).");
                return;
            }

            var filters = new List<MeshFilter>();
            // Only the model's direct children are looked at; deeper plates are not stretched
            // here.
            for (int i = 0; i < model.childCount; i++)
            {
                MeshFilter filter = model.GetChild(i).GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;

                // A plate is shared only if its local transform is the identity: squared offset
                // under 1e-6, so under 0.001 units, and Unity's approximate ==/!= for the rotation
                // and scale. Otherwise its vertices are not in the same frame as its siblings.
                if (filter.transform.localPosition.sqrMagnitude > 1e-6f
                    || filter.transform.localRotation != Quaternion.identity
                    || filter.transform.localScale != Vector3.one)
                {
                    // As a soup of one, the plate's own matrix becomes the frame in StretchSoup.
                    StretchSoup(new List<MeshFilter> { filter }, bands, dH, rootY, report);
                    continue;
                }
                filters.Add(filter);
            }

            // The skin is taken before StretchSoup replaces the meshes, so it is measured on the
            // unstretched hull.
            report.Skin = CitadelSkinOf(filters, model, bands, rootY);
            StretchSoup(filters, bands, dH, rootY, report);

            // Details spanning the hull bands grow with the walls.
            Transform details = root.Find(CitadelDetailsPath);
            // The null check sits in the loop condition, so a missing details holder just skips
            // this pass.
            for (int i = 0; details != null && i < details.childCount; i++)
            {
                MeshFilter filter = details.GetChild(i).GetComponent<MeshFilter>();
                // Details outside the bands are left alone here; CitadelLiftParts moves them
                // whole.
                if (filter != null && SpansBands(filter, bands, rootY))
                {
                    StretchSoup(new List<MeshFilter> { filter }, bands, dH, rootY, report);
                }
            }
        }

        /// <summary>
        /// Transforms the eight corners of the mesh's local bounds into world space and measures
        /// their heights from rootY. True when that range overlaps the open range from bands[0] to
        /// the last band. For example, with bands 10 and 30, corners from 25 to 40 give true, and
        /// corners from 30 to 50 give false because the test is strict.
        /// </summary>
        private static bool SpansBands(MeshFilter filter, float[] bands, float rootY)
        {
            if (filter.sharedMesh == null) return false;
            Bounds bd = filter.sharedMesh.bounds;
            Matrix4x4 m = filter.transform.localToWorldMatrix;
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            // Bits 0, 1 and 2 of k pick the sign of the x, y and z extent: k = 0 is (-,-,-) and k
            // = 7 is (+,+,+).
            for (int k = 0; k < 8; k++)
            {
                Vector3 c = m.MultiplyPoint3x4(bd.center + Vector3.Scale(bd.extents,
                    new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f)));
                float y = c.y - rootY;
                lo = Mathf.Min(lo, y);
                hi = Mathf.Max(hi, y);
            }
            return lo < bands[bands.Length - 1] && hi > bands[0];
        }

        // All meshes share the first mesh's frame. Each mesh and its collider meshes are
        // replaced; the colliders cook in parallel once all are built, then are re-assigned.
        private static void StretchSoup(List<MeshFilter> filters, float[] bands, float dH, float rootY, CitadelReport report)
        {
            // floats and parts stay index-aligned: parts[i] is the mesh of floats[i], and
            // core.Prints[i] is read with the same index below.
            var floats = new List<MeshFilter>();
            var parts = new List<KilnPart>();
            for (int i = 0; i < filters.Count; i++)
            {
                Mesh orig = filters[i].sharedMesh;
                // A mesh that is not CPU-readable cannot be read, so it keeps its shape and
                // collider.
                if (orig == null || !orig.isReadable)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: mesh of '" + filters[i].name + "' unreadable - left as is.");
                    continue;
                }
                floats.Add(filters[i]);
                parts.Add(KilnPart.Read(orig));
            }
            // If nothing was readable, nothing is reported for this soup.
            if (floats.Count == 0) return;

            // The frame comes from the first mesh. Row 1 of its matrix gives a local point p the
            // height dot(Up, p) + Y0 above rootY. Lift is world up expressed in local axes, so
            // vertices can be raised in mesh space.
            Matrix4x4 m = floats[0].transform.localToWorldMatrix;
            HullFrame frame = new HullFrame
            {
                Up = new Vector3(m.m10, m.m11, m.m12),
                Y0 = m.m13 - rootY,
                Lift = floats[0].transform.worldToLocalMatrix.MultiplyVector(global::UnityEngine.Vector3.up),
            };

            // The parts are read back after this call, so the core's changes land in the KilnParts
            // themselves. Its counts are added to the report, except Rows, which keeps the largest
            // value.
            KilnHull core = CitadelHullCore(parts, frame, bands, dH, false);
            report.Tees += core.Tees;
            report.Hosts += core.Hosts;
            report.TrianglesBefore += core.TrianglesBefore;
            report.TrianglesAfter += core.TrianglesAfter;
            report.Rows = Math.Max(report.Rows, core.Rows);

            var colliders = new List<KeyValuePair<MeshCollider, Mesh>>();
            for (int i = 0; i < floats.Count; i++)
            {
                MeshFilter filter = floats[i];
                Mesh orig = filter.sharedMesh;
                // orig is captured before the filter's mesh is replaced, because the collider
                // comparison below needs the old mesh.
                Mesh build = parts[i].ToMesh(orig.name);
                filter.sharedMesh = build;
                foreach (MeshCollider collider in filter.GetComponents<MeshCollider>())
                {
                    // A collider that used the visual mesh gets the same rebuilt mesh.
                    if (collider.sharedMesh == orig)
                    {
                        colliders.Add(new KeyValuePair<MeshCollider, Mesh>(collider, build));
                    }
                    else if (collider.sharedMesh != null && collider.sharedMesh.isReadable)
                    {
                        // A collider on its own mesh is stretched in the same frame.
                        KilnPart other = KilnPart.Read(collider.sharedMesh);
                        // The return value is not used; the rebuilt mesh is taken from the
                        // KilnPart itself.
                        CitadelHullCore(new List<KilnPart> { other }, frame, bands, dH, false);
                        colliders.Add(new KeyValuePair<MeshCollider, Mesh>(collider, other.ToMesh(collider.sharedMesh.name)));
                    }
                }
            }
            if (colliders.Count > 0)
            {
                // Once any call records "on assignment" it stays; otherwise the latest bake note
                // replaces the earlier one.
                string note = CitadelBake(colliders);
                report.Cook = report.Cook == "on assignment" ? report.Cook : note;
            }
            foreach (KeyValuePair<MeshCollider, Mesh> built in colliders)
            {
                // The colliders are assigned only after the bake, using the cooking options and
                // convex flags read from these same colliders.
                built.Key.sharedMesh = null;
                built.Key.sharedMesh = built.Value;
                report.Colliders++;
            }

            // The report gets a pair for each mesh: the vertex count after stretching, then the
            // core's print taken before it.
            for (int i = 0; i < floats.Count; i++)
            {
                report.Meshes++;
                report.Vertices += parts[i].P.Count;
                report.Print.Add(parts[i].P.Count);       // after
                report.Print.Add(core.Prints[i]);         // before
            }
        }

        // Collider meshes are baked in parallel by instance id; on failure they cook on
        // assignment.
        private static string CitadelBake(List<KeyValuePair<MeshCollider, Mesh>> walls)
        {
            // Instance ids, cooking options and convex flags are read on the main thread.
            // Physics.BakeMesh works only from those values, so it can run on worker threads.
            var ids = new int[walls.Count];
            var cooking = new MeshColliderCookingOptions[walls.Count];
            var convex = new bool[walls.Count];
            for (int i = 0; i < walls.Count; i++)
            {
                ids[i] = walls[i].Value.GetInstanceID();
                cooking[i] = walls[i].Key.cookingOptions;
                convex[i] = walls[i].Key.convex;
            }
            try
            {
                // Parallel.For wraps worker exceptions in an AggregateException; GetBaseException
                // reaches the inner message for the log.
                System.Threading.Tasks.Parallel.For(0, ids.Length, i => Physics.BakeMesh(ids[i], convex[i], cooking[i]));
                return "parallel";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: parallel collider cooking failed ("
                    + ex.GetBaseException().Message + ") - cooked on assignment.");
                return "on assignment";
            }
        }

        // Writes a UV channel with as many components as it holds.
        private static void SetUvs(Mesh mesh, int channel, List<Vector4> uv, int size)
        {
            // A size of 2 or less keeps x and y, a size of 3 keeps x, y and z, and anything larger
            // writes the full Vector4. For example, with size 3, (u, v, w, 0) becomes (u, v, w).
            if (size <= 2)
            {
                var v2 = new List<Vector2>(uv.Count);
                foreach (Vector4 t in uv) v2.Add(new Vector2(t.x, t.y));
                mesh.SetUVs(channel, v2);
            }
            else if (size == 3)
            {
                var v3 = new List<Vector3>(uv.Count);
                foreach (Vector4 t in uv) v3.Add(new Vector3(t.x, t.y, t.z));
                mesh.SetUVs(channel, v3);
            }
            else mesh.SetUVs(channel, uv);
        }

        // Each upright stacker gets as many extra floors as its floor height fits into the growth.
        private static void CitadelStackFloors(Transform root, float dH, CitadelReport report)
        {
            Transform segment = root.Find(CitadelSegmentPath);
            var grown = new List<string>();
            foreach (string name in CitadelStackers)
            {
                Transform part = segment != null ? segment.Find(name) : null;
                Peak.TowerStacker stacker = part != null ? part.GetComponent<Peak.TowerStacker>() : null;
                // !(offset > 0) also rejects NaN. The stacker must point almost straight up, with
                // direction.y of at least 0.999.
                if (stacker == null || !(stacker.offset > 0f) || stacker.direction.y < 0.999f)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Grow Citadel: stacker '" + name + "' missing or not upright - no floors added (PEAK update?).");
                    continue;
                }
                // Rounds to the nearest whole floor. For example, dH 12 and offset 5 give 2.4, so
                // 2 floors; 2 × 5 = 10 misses by 2, and a warning follows if that miss is greater
                // than HullTeeReach.
                int added = Mathf.RoundToInt(dH / stacker.offset);
                if (Mathf.Abs(added * stacker.offset - dH) > HullTeeReach)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Citadel: '" + name + "' floor height " + stacker.offset + " does not divide the growth " + dH
                        + " - the tower top misses the roof.");
                }
                // Taken before Grow, so the summary reads as before + added, for example "'name'
                // 3+2".
                int before = stacker.stackHeight;
                FinalAscentTowerStackerPatch.Grow(stacker, added);
                grown.Add("'" + name + "' " + before + "+" + added);
                report.Print.Add(name);
                report.Print.Add(stacker.stackHeight);    // after
            }
            // If no stacker grew, the text is "floors -".
            report.Floors = "floors " + (grown.Count > 0 ? string.Join(", ", grown.ToArray()) : "-");
        }

        private static void CitadelLiftParts(ChainInstance place, Transform root, float[] bands, float dH, float rootY, CitadelReport report)
        {
            Transform segment = root.Find(CitadelSegmentPath);
            for (int i = 0; segment != null && i < segment.childCount; i++)
            {
                Transform child = segment.GetChild(i);
                string key = FinalAscentNames.Plain(child.name);
                // The spawner group, the gloom part and the stackers are not lifted; the stackers
                // grow through added floors instead.
                if (key == CitadelSpawnerGroup || key == CitadelGloomPart || Array.IndexOf(CitadelStackers, key) >= 0) continue;

                // The summit lifts by the full growth; everything else by its pivot.
                LiftPart(place, child, key == CitadelSummitPart ? dH : PivotLift(child, bands, dH, rootY), report);
            }

            Transform temple = root.Find(CitadelTemplePath);
            for (int i = 0; temple != null && i < temple.childCount; i++)
            {
                Transform child = temple.GetChild(i);
                string key = FinalAscentNames.Plain(child.name);
                // The model and the day zone are left out here.
                if (key == CitadelModelPart || key == CitadelDayZonePart) continue;

                // The details holder is found again on each pass and matched by reference.
                if (child == root.Find(CitadelDetailsPath))
                {
                    // Details: the spanning ones grew with the walls.
                    for (int j = 0; j < child.childCount; j++)
                    {
                        Transform deco = child.GetChild(j);
                        MeshFilter filter = deco.GetComponent<MeshFilter>();
                        // Spanning details were stretched in CitadelStretchHull with the same
                        // test, so lifting them as well would move them twice.
                        if (filter != null && SpansBands(filter, bands, rootY)) continue;
                        LiftPart(place, deco, PivotLift(deco, bands, dH, rootY), report);
                    }
                    continue;
                }
                LiftPart(place, child, PivotLift(child, bands, dH, rootY), report);
            }
        }
    }
}
