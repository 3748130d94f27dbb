/*
 * Finds where a prop's walkable top sits relative to an origin o and records it as a
 * RestLinkAnchor. It also plans and places scaled step props beside an island and clones vines
 * between points. RestLinkShape first tries exact vertices (RestLinkReadable, then RestLinkWorld,
 * then RestLinkCap) and falls back to mesh bounds. RestStepFind sorts each family's templates by
 * footprint and tries every heading and template through RestStepPlace. It skips crowded
 * candidates and keeps the first one that RestLinkPick actually links. The shared cache dictionary
 * means each mesh's vertex array is fetched from the mesh only once.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Uses vertex data when a readable mesh exists and RestLinkCap accepts it. Otherwise it
    /// derives the anchor from the transformed bounding boxes of every child mesh.
    /// </summary>
    private static bool RestLinkShape(Transform prop, Vector3 o, RestIsland island,
        Dictionary<Mesh, Vector3[]> cache, out RestLinkAnchor a)
    {
        MeshFilter read = RestLinkReadable(prop);
        if (read != null && RestLinkCap(RestLinkWorld(read, o, cache), island.X, island.Z, out a)) return true;
        // Required because the short-circuit skips RestLinkCap when read is null, and the false
        // return below still needs a assigned.
        a = default;
        Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 hi = new(float.MinValue, float.MinValue, float.MinValue);
        MeshFilter top = null;
        float vol = -1f;
        foreach (MeshFilter mf in prop.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = mf.sharedMesh;
            if (mesh == null) continue;
            Matrix4x4 m = mf.transform.localToWorldMatrix;
            Bounds bd = mesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                // The low three bits of c choose the sign of each extent, so c = 0..7 visits all
                // eight corners; c = 5 (binary 101) gives +x, -y, +z.
                Vector3 corner = bd.center + new Vector3(
                    (c & 1) != 0 ? bd.extents.x : -bd.extents.x,
                    (c & 2) != 0 ? bd.extents.y : -bd.extents.y,
                    (c & 4) != 0 ? bd.extents.z : -bd.extents.z);
                Vector3 w = m.MultiplyPoint3x4(corner) - o;
                lo = Vector3.Min(lo, w);
                hi = Vector3.Max(hi, w);
            }
            // The child with the largest transformed box volume is the one whose face becomes the
            // top. Every child still contributes to lo and hi.
            float volume = RestLinkVolume(m, bd);
            if (volume > vol)
            {
                vol = volume;
                top = mf;
            }
        }
        if (top == null) return false;
        Matrix4x4 tm = top.transform.localToWorldMatrix;
        Bounds box = top.sharedMesh.bounds;
        Vector3 topPt = Vector3.zero;
        Vector3 topUp = Vector3.up;
        int topAxis = -1;
        // Checks the six face centres of the chosen box. The one with the highest world y fixes
        // which local axis and sign count as up.
        for (int axis = 0; axis < 3; axis++)
            for (int face = -1; face <= 1; face += 2)
            {
                Vector3 corner = box.center;
                corner[axis] += face * box.extents[axis];
                Vector3 w = tm.MultiplyPoint3x4(corner) - o;
                // topAxis < 0 makes the first face seed the search, whatever its height.
                if (topAxis < 0 || w.y > topPt.y)
                {
                    topPt = w;
                    topAxis = axis;
                    topUp = Vector3.zero;
                    topUp[axis] = face;
                }
            }
        // Normals are mapped with the inverse transpose so they stay perpendicular to the face
        // under non-uniform scale.
        Vector3 normal = tm.inverse.transpose.MultiplyVector(topUp);
        Vector3 across1 = Vector3.zero, across2 = Vector3.zero;
        // The two local axes lying across the top face. kRadius is half the shorter transformed
        // side, so sides of 4 and 2 give 1.
        across1[(topAxis + 1) % 3] = box.size[(topAxis + 1) % 3];
        across2[(topAxis + 2) % 3] = box.size[(topAxis + 2) % 3];
        float kRadius = 0.5f * Mathf.Min(tm.MultiplyVector(across1).magnitude,
            tm.MultiplyVector(across2).magnitude);
        a = new RestLinkAnchor
        {
            X = Round16(topPt.x), Z = Round16(topPt.z), Top = Round16(topPt.y), Half = Round16(kRadius),
            Pull = Round16(Mathf.Min(0.5f * kRadius, 1.5f)),
            Cx = Round16(0.5f * (lo.x + hi.x)), Cz = Round16(0.5f * (lo.z + hi.z)),
            R = Round16(0.5f * Mathf.Max(hi.x - lo.x, hi.z - lo.z)),
            Low = Round16(lo.y), Up = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up,
        };
        return true;
    }

    /// <summary>
    /// Multiplies the lengths of the three transformed box edges. With size (1,2,3) under uniform
    /// scale 2, the result is 2·4·6 = 48.
    /// </summary>
    private static float RestLinkVolume(Matrix4x4 m, Bounds b)
    {
        Vector3 ex = m.MultiplyVector(new Vector3(b.size.x, 0, 0));
        Vector3 ey = m.MultiplyVector(new Vector3(0, b.size.y, 0));
        Vector3 ez = m.MultiplyVector(new Vector3(0, 0, b.size.z));
        return ex.magnitude * ey.magnitude * ez.magnitude;
    }

    /// <summary>
    /// Returns null when no child mesh is readable with vertices. Volumes within 1% count as a tie,
    /// and the tie goes to the mesh with more vertices.
    /// </summary>
    private static MeshFilter RestLinkReadable(Transform prop)
    {
        MeshFilter best = null;
        float bestVol = -1f;
        int bestVerts = -1;
        foreach (MeshFilter mf in prop.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = mf.sharedMesh;
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0) continue;
            float volume = RestLinkVolume(mf.transform.localToWorldMatrix, mesh.bounds);
            if (volume > bestVol * 1.01f
                || (volume >= bestVol * 0.99f && mesh.vertexCount > bestVerts))
            {
                best = mf;
                // Max keeps bestVol at the largest volume seen when a slightly smaller mesh wins
                // on vertex count. Later comparisons measure against that peak.
                bestVol = Mathf.Max(bestVol, volume);
                bestVerts = mesh.vertexCount;
            }
        }
        return best;
    }

    private static List<Vector3> RestLinkWorld(MeshFilter mf, Vector3 o, Dictionary<Mesh, Vector3[]> cache)
    {
        Mesh mesh = mf.sharedMesh;
        // Mesh.vertices returns a fresh array on each access, so the cache keyed by shared mesh
        // avoids repeated copies. Results are relative to o.
        if (!cache.TryGetValue(mesh, out Vector3[] verts))
        {
            verts = mesh.vertices;
            cache[mesh] = verts;
        }
        Matrix4x4 m = mf.transform.localToWorldMatrix;
        var result = new List<Vector3>(verts.Length);
        foreach (Vector3 v in verts) result.Add(m.MultiplyPoint3x4(v) - o);
        return result;
    }

    /// <summary>
    /// Returns false only on a null or empty list. Otherwise it picks a landing point near the top
    /// that faces the island at (ix, iz).
    /// </summary>
    internal static bool RestLinkCap(List<Vector3> v, float ix, float iz, out RestLinkAnchor a)
    {
        a = default;
        if (v == null || v.Count == 0) return false;
        float hiY = float.MinValue, loY = float.MaxValue;
        float loX = float.MaxValue, hiX = float.MinValue;
        float loZ = float.MaxValue, hiZ = float.MinValue;
        foreach (Vector3 p in v)
        {
            hiY = Mathf.Max(hiY, p.y);
            loY = Mathf.Min(loY, p.y);
            loX = Mathf.Min(loX, p.x);
            hiX = Mathf.Max(hiX, p.x);
            loZ = Mathf.Min(loZ, p.z);
            hiZ = Mathf.Max(hiZ, p.z);
        }
        // The band keeps vertices within 2 units of the highest one. That highest vertex always
        // qualifies, so count below is at least one.
        float band = hiY - 2f;
        float sx = 0f, sz = 0f;
        int count = 0;
        Vector3 nearest = Vector3.zero;
        float nd = float.MaxValue;
        foreach (Vector3 p in v)
        {
            if (p.y < band) continue;
            sx += p.x;
            sz += p.z;
            count++;
            float d = (p.x - ix) * (p.x - ix) + (p.z - iz) * (p.z - iz);
            if (d < nd) { nd = d; nearest = p; }
        }
        float cx = sx / count, cz = sz / count;
        float during = 0f;
        foreach (Vector3 p in v)
        {
            if (p.y < band) continue;
            // Half becomes the farthest horizontal distance of any band vertex from the band
            // centroid.
            during = Mathf.Max(during, Mathf.Sqrt((p.x - cx) * (p.x - cx) + (p.z - cz) * (p.z - cz)));
        }
        float dx = cx - nearest.x, dz = cz - nearest.z;
        float len = Mathf.Sqrt(dx * dx + dz * dz);
        // The point steps from the band vertex nearest the island toward the centroid by at most 1
        // unit. Nearest (0,0) with centroid (3,4) gives (0.6,0.8). A centroid 0.5 away is reached
        // exactly.
        float reach = Mathf.Min(1f, len);
        float px = len > 1e-4f ? nearest.x + (dx / len) * reach : nearest.x;
        float pz = len > 1e-4f ? nearest.z + (dz / len) * reach : nearest.z;
        float top = nearest.y;
        foreach (Vector3 p in v)
            if (p.y >= band && p.y > top
                && (p.x - px) * (p.x - px) + (p.z - pz) * (p.z - pz) <= 2.25f) top = p.y;
        a = new RestLinkAnchor
        {
            X = Round16(px), Z = Round16(pz), Top = Round16(top), Half = Round16(during),
            Pull = 0f, Cx = Round16(0.5f * (loX + hiX)), Cz = Round16(0.5f * (loZ + hiZ)),
            R = Round16(0.5f * Mathf.Max(hiX - loX, hiZ - loZ)),
            Low = Round16(loY), Up = Vector3.up,
        };
        return true;
    }

    /// <summary>
    /// Returns null and an empty links list when no template at any heading yields an anchor that
    /// RestLinkPick links.
    /// </summary>
    private static RestStepPlan RestStepFind(Transform root, Vector3 o, RestIsland island,
        RestLinkRule rule, List<RestLinkAnchor> anchors, string[] groups, string[] families,
        float target, float ground, Dictionary<Mesh, Vector3[]> cache, out List<RestLink> links)
    {
        links = new List<RestLink>();
        var pool = new List<Transform>();
        var poolVerts = new List<List<Vector3>>();
        foreach (string family in families)
        {
            var keyed = new List<KeyValuePair<float, int>>();
            int start = pool.Count;
            foreach (Transform t in RestLinkProps(root, groups, new[] { family }))
            {
                // Keeps at most RestStepTemplates readable props per family. Unreadable props are
                // skipped without counting.
                if (pool.Count - start >= RestStepTemplates) break;
                MeshFilter read = RestLinkReadable(t);
                if (read == null) continue;
                List<Vector3> verts = RestLinkWorld(read, t.position, cache);
                float lx = float.MaxValue, hx = float.MinValue, lz = float.MaxValue, hz = float.MinValue;
                foreach (Vector3 v in verts)
                {
                    lx = Mathf.Min(lx, v.x);
                    hx = Mathf.Max(hx, v.x);
                    lz = Mathf.Min(lz, v.z);
                    hz = Mathf.Max(hz, v.z);
                }
                // The key is the wider horizontal extent. Sorting smallest first, with ties in
                // insertion order, makes the try order deterministic.
                keyed.Add(new KeyValuePair<float, int>(Round16(Mathf.Max(hx - lx, hz - lz)), pool.Count));
                pool.Add(t);
                poolVerts.Add(verts);
            }
            keyed.Sort((p, q) => p.Key == q.Key ? p.Value.CompareTo(q.Value) : p.Key.CompareTo(q.Key));
            var sortedTpl = new List<Transform>();
            var sortedV = new List<List<Vector3>>();
            foreach (var kv in keyed)
            {
                sortedTpl.Add(pool[kv.Value]);
                sortedV.Add(poolVerts[kv.Value]);
            }
            // Only this family's slice is replaced by its sorted order, so pool stays grouped by
            // family in the order of families.
            pool.RemoveRange(start, pool.Count - start);
            poolVerts.RemoveRange(start, poolVerts.Count - start);
            pool.AddRange(sortedTpl);
            poolVerts.AddRange(sortedV);
        }
        // Headings form the outer loop, so every template is tried at one heading before the next
        // heading.
        foreach (float heading in RestStepHeadings)
            for (int t = 0; t < pool.Count; t++)
                if (RestStepPlace(island, rule, poolVerts[t], target, ground, heading,
                    out Vector3 pivot, out float scale, out RestLinkAnchor found)
                    && !RestStepCrowds(found, anchors))
                {
                    // The Id is set to anchors.Count so the candidate can be recognised in the
                    // ring RestLinkPick returns.
                    found.Id = anchors.Count;
                    var proposed = new List<RestLinkAnchor>(anchors) { found };
                    // Links are picked against a fresh tally over the existing anchors plus the
                    // candidate. The candidate is kept only if a link to it is chosen.
                    List<RestLink> ring = RestLinkPick(island, proposed, rule, new RestLinkTally());
                    RestLink mine = ring.Find(l => l.Anchor == found.Id);
                    if (mine != null)
                    {
                        links.Add(mine);
                        return new RestStepPlan
                        {
                            Template = pool[t], Pivot = pivot, Scale = scale,
                            Heading = heading, Anchor = found,
                        };
                    }
                }
        return null;
    }

    /// <summary>
    /// Scales the template so its height spans target minus ground. A height of 4 with a gap of 6
    /// gives raw 1.5, which becomes Round16(1.53125). A raw value of 1 or less keeps scale 1.
    /// </summary>
    internal static bool RestStepPlace(RestIsland island, RestLinkRule rule, List<Vector3> rel,
        float target, float ground, float heading, out Vector3 pivot, out float scale,
        out RestLinkAnchor anchor)
    {
        pivot = Vector3.zero;
        scale = 1f;
        anchor = default;
        if (rel == null || rel.Count == 0) return false;
        float hiY = float.MinValue, loY = float.MaxValue;
        float loX = float.MaxValue, hiX = float.MinValue, loZ = float.MaxValue, hiZ = float.MinValue;
        foreach (Vector3 p in rel)
        {
            hiY = Mathf.Max(hiY, p.y);
            loY = Mathf.Min(loY, p.y);
            loX = Mathf.Min(loX, p.x);
            hiX = Mathf.Max(hiX, p.x);
            loZ = Mathf.Min(loZ, p.z);
            hiZ = Mathf.Max(hiZ, p.z);
        }
        // Templates flatter than 0.5 units, or needing more than 2.5× scale, are rejected.
        if (hiY - loY < 0.5f) return false;
        float raw = (target - ground) / (hiY - loY);
        scale = raw > 1f ? Round16(raw + 0.03125f) : 1f;
        if (scale > 2.5f) return false;
        float span = 0.5f * Mathf.Max(hiX - loX, hiZ - loZ) * scale;
        // The distance from the island centre is its clearance plus a 1.5 margin plus half the
        // scaled footprint. Heading 0 points along +z and heading 90 along +x.
        float dist = rule.Clear + 1.5f + span;
        float phi = heading * Mathf.Deg2Rad;
        float pxAt = island.X + Mathf.Sin(phi) * dist;
        float pzAt = island.Z + Mathf.Cos(phi) * dist;
        // The pivot puts the scaled footprint centre at (pxAt, pzAt) and the scaled top exactly at
        // target.
        pivot = new Vector3(
            Round16(pxAt - 0.5f * (loX + hiX) * scale),
            Round16(target - hiY * scale),
            Round16(pzAt - 0.5f * (loZ + hiZ) * scale));
        var world = new List<Vector3>(rel.Count);
        foreach (Vector3 p in rel) world.Add(pivot + p * scale);
        return RestLinkCap(world, island.X, island.Z, out anchor);
    }

    /// <summary>
    /// A stone crowds an anchor when their centres are closer than its own R plus half the other's
    /// R. R 2 against R 4 needs at least 4 units.
    /// </summary>
    private static bool RestStepCrowds(RestLinkAnchor stone, List<RestLinkAnchor> anchors)
    {
        foreach (RestLinkAnchor other in anchors)
        {
            float dx = stone.Cx - other.Cx, dz = stone.Cz - other.Cz;
            float sum = stone.R + 0.5f * other.R;
            if (dx * dx + dz * dz < sum * sum) return true;
        }
        return false;
    }

    private static GameObject RestStepLay(RestStepPlan step, Transform group, Vector3 o)
    {
        Transform p = step.Template;
        // The clone gets fresh view IDs and loses every MonoBehaviour before it is parented into
        // the group.
        GameObject go = UnityEngine.Object.Instantiate(p.gameObject, Cradle(), worldPositionStays: false);
        go.name = "TFA_RestStep";
        FinalAscentSegments.FreshViewIDs(go);
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
        go.transform.SetParent(group, worldPositionStays: false);
        go.transform.SetPositionAndRotation(o + step.Pivot, p.rotation);
        go.transform.localScale = p.localScale;
        // Parenting folds the group's scale into lossyScale. The ratio restores template world
        // scale times step.Scale: template lossy 2, Scale 1.5 and carried 4 give local × 0.75,
        // which is lossy 3.
        float carried = go.transform.lossyScale.x;
        // Skips rescaling when the carried scale is near zero, which would otherwise divide by
        // almost nothing.
        if (Mathf.Abs(carried) > 1e-6f)
            go.transform.localScale = p.localScale * ((p.lossyScale.x * step.Scale) / carried);
        return go;
    }

    /// <summary>
    /// made is assigned through ref before the component lookup, so the caller receives the clone
    /// even when it has no JungleVine.
    /// </summary>
    private static JungleVine RestLinkMake(GameObject prefab, Transform group, string name,
        Vector3 at, Vector3 to, Vector3 fromUp, Vector3 toUp, ref GameObject made)
    {
        made = UnityEngine.Object.Instantiate(prefab, Cradle(), worldPositionStays: false);
        made.name = name;
        FinalAscentSegments.FreshViewIDs(made);
        foreach (BerryVine harvest in made.GetComponentsInChildren<BerryVine>(true))
            UnityEngine.Object.DestroyImmediate(harvest);
        // Removes colliders on children by destroying their whole objects. Colliders on the root
        // object itself are left in place.
        foreach (Collider col in made.GetComponentsInChildren<Collider>(true))
            if (col != null && col.gameObject != made)
                UnityEngine.Object.DestroyImmediate(col.gameObject);
        made.transform.SetParent(group, worldPositionStays: false);
        made.transform.SetPositionAndRotation(at, Quaternion.identity);
        JungleVine vine = made.GetComponent<JungleVine>();
        if (vine != null && vine.startPoint != null) vine.startPoint.transform.forward = fromUp;
        if (vine != null && vine.endcap != null)
        {
            vine.endcap.transform.position = to;
            vine.endcap.transform.forward = toUp;
        }
        return vine;
    }

    private static bool RestLinkString(JungleVine vine, Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        // An inactive vine can't be built yet. The points are stored in the vine's local space on
        // a FinalAscentRestLinkLate component, and false reports the deferral.
        if (!vine.gameObject.activeInHierarchy)
        {
            var late = vine.gameObject.AddComponent<FinalAscentRestLinkLate>();
            Transform tx = vine.transform;
            late.From = tx.InverseTransformPoint(from);
            late.To = tx.InverseTransformPoint(to);
            late.Mid = tx.InverseTransformPoint(mid);
            late.Hang = hang;
            return false;
        }
        // Replaying is set only around this call, and finally clears it even if the build throws.
        FinalAscentVineLog.Replaying = true;
        try { vine.ForceBuildVine(from, to, hang, mid); }
        finally { FinalAscentVineLog.Replaying = false; }
        return true;
    }
}
