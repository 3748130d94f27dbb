/*
 * Cuts a connected patch of triangles out of a scene's meshes at runtime. Strip gathers every
 * triangle whose three world-space corners lie in Box, indexes them by corner key, floods outward
 * from the triangle whose centroid is nearest Seed, and rebuilds each touched mesh without the
 * flooded set. It uses the class's Box, Seed, Expected, Tag, Pack and Key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    static partial class FinalAscentRoofSlab
    {
        /// <summary>
        /// Takes the roof slab out of a Citadel root: the triangles inside Box that are joined,
        /// through shared corners, to the triangle nearest Seed. Each touched mesh is replaced by
        /// a copy without them (its collider too). Logs the count against Expected.
        /// </summary>
        internal static void Strip(GameObject root)
        {
            if (root == null) return;
            // true includes inactive children, so hidden parts of the root are scanned as well.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            // Every triangle in the box, keyed by Pack(filter, submesh, first index), with its corner keys.
            var tris = new Dictionary<long, Vector3Int[]>();
            // Maps each corner key to every triangle touching it; triangles from different filters
            // that share a key are joined too.
            var byCorner = new Dictionary<Vector3Int, List<long>>();
            long nearest = -1;
            float best = float.MaxValue;
            for (int f = 0; f < filters.Length; f++)
            {
                Mesh mesh = filters[f] != null ? filters[f].sharedMesh : null;
                // Unreadable meshes are skipped because their vertex and index data cannot be read
                // from script.
                if (mesh == null || !mesh.isReadable) continue;
                Transform t = filters[f].transform;
                Vector3[] verts = mesh.vertices;
                // At most 256 submeshes are scanned; the cutting loop uses the same cap, so the
                // ids built here match there.
                for (int sub = 0; sub < mesh.subMeshCount && sub < 256; sub++)
                {
                    int[] index = mesh.GetTriangles(sub);
                    for (int i = 0; i + 2 < index.Length; i += 3)
                    {
                        // Corners go to world space so Box and Seed apply whatever the filter's
                        // transform is.
                        Vector3 a = t.TransformPoint(verts[index[i]]), b = t.TransformPoint(verts[index[i + 1]]), c = t.TransformPoint(verts[index[i + 2]]);
                        // A triangle counts only if all three corners are inside the box.
                        if (!Box.Contains(a) || !Box.Contains(b) || !Box.Contains(c)) continue;
                        long id = Pack(f, sub, i);
                        var corners = new[] { Key(a), Key(b), Key(c) };
                        tris[id] = corners;
                        foreach (Vector3Int k in corners)
                        {
                            if (!byCorner.TryGetValue(k, out List<long> list)) byCorner[k] = list = new List<long>();
                            list.Add(id);
                        }
                        // Squared distance from the centroid to Seed; the strict < keeps the first
                        // triangle found on ties.
                        float d = ((a + b + c) / 3f - Seed).sqrMagnitude;
                        if (d < best) { best = d; nearest = id; }
                    }
                }
            }
            // nearest stays -1 only when no triangle was found; then no mesh is changed.
            if (nearest < 0)
            {
                Plugin.Log.LogWarning($"{Tag} Roof slab: nothing found in its box.");
                return;
            }
            // The slab: everything joined to the seed triangle through shared corners.
            var slab = new HashSet<long> { nearest };
            var open = new Queue<long>();
            open.Enqueue(nearest);
            // Breadth-first flood: every id in tris has its corners in byCorner, so the lookups
            // never miss, and slab.Add returning false keeps each triangle from being queued
            // twice.
            while (open.Count > 0)
            {
                foreach (Vector3Int k in tris[open.Dequeue()])
                    foreach (long next in byCorner[k])
                        if (slab.Add(next)) open.Enqueue(next);
            }
            // Cut the slab's triangles out, one mesh copy per touched filter.
            var perFilter = new Dictionary<int, HashSet<long>>();
            foreach (long id in slab)
            {
                // Reads the filter index back as id >> 40, which holds only while Pack stores it
                // in those bits.
                int f = (int)(id >> 40);
                if (!perFilter.TryGetValue(f, out HashSet<long> set)) perFilter[f] = set = new HashSet<long>();
                set.Add(id);
            }
            foreach (var one in perFilter)
            {
                MeshFilter filter = filters[one.Key];
                // A copy is edited so other objects sharing the original mesh keep their roof.
                Mesh cut = Object.Instantiate(filter.sharedMesh);
                cut.name = filter.sharedMesh.name + "_NoRoof";
                for (int sub = 0; sub < cut.subMeshCount && sub < 256; sub++)
                {
                    int[] index = cut.GetTriangles(sub);
                    var kept = new List<int>(index.Length);
                    for (int i = 0; i + 2 < index.Length; i += 3)
                    {
                        // The copy has the original's triangle order, so Pack with the same
                        // filter, submesh and first index finds exactly the triangles marked in
                        // the scan.
                        if (one.Value.Contains(Pack(one.Key, sub, i))) continue;
                        kept.Add(index[i]); kept.Add(index[i + 1]); kept.Add(index[i + 2]);
                    }
                    // A submesh can end up empty when all its triangles were part of the slab.
                    cut.SetTriangles(kept, sub);
                }
                // Bounds are recomputed because removed triangles can shrink them.
                cut.RecalculateBounds();
                MeshCollider collider = filter.GetComponent<MeshCollider>();
                // Only a collider built on the same mesh is switched; this check must come before
                // the filter's mesh is replaced, since it compares against the old mesh.
                if (collider != null && collider.sharedMesh == filter.sharedMesh) collider.sharedMesh = cut;
                filter.sharedMesh = cut;
            }
            // A count different from Expected only warns; the cut has already been made.
            if (slab.Count != Expected)
                Plugin.Log.LogWarning($"{Tag} Roof slab: {slab.Count} cells taken out, {Expected} expected.");
            else
                Plugin.Detail($"{Tag} Roof slab: {slab.Count} cells taken out.");
        }
    }
}
