using System.Collections.Generic;
using System;
using PEAKLib.Items;
using UnityEngine;

namespace TrueFinalAscent;

static partial class FinalAscentGrow
{
    /// <summary>
    /// Whether <paramref name="p"/> lies inside the area's bounds inflated by <paramref name="margin"/>.
    /// </summary>
    internal static bool RestAreaRefuses(Bounds area, float margin, Vector3 p)
    {
        var min = area.min; var max = area.max;
        // All bounds are inclusive. A negative margin shrinks the box.
        return p.x >= min.x - margin && p.x <= max.x + margin && p.y >= min.y - margin && p.y <= max.y + margin && p.z >= min.z - margin && p.z <= max.z + margin;
    }

    /// <summary>
    /// The largest clearance around the prop's origin over all of its meshes' bounding boxes,
    /// measured in the prop's scaled local space. Meshes that are missing yield nothing.
    /// </summary>
    internal static float RestPropCore(Transform prop)
    {
        // This removes the prop's own position and rotation but keeps its scale, so clearance is
        // reported at the prop's size.
        var anchored = Matrix4x4.Scale(prop.localScale) * prop.worldToLocalMatrix;
        // With no usable mesh, the result stays 0.
        float core = 0f;
        foreach (var filter in prop.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            core = Mathf.Max(core, RestBoxCore(anchored * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds));
        }
        return core;
    }

    /// <summary>
    /// The distance from the origin to the nearest side of a closed rectangular box, scaled by the shortest axis of the transform; zero when the origin lies outside the box or the transform is degenerate.
    /// </summary>
    internal static float RestBoxCore(Matrix4x4 m, Bounds local)
    {
        Vector3 c0 = m.GetColumn(0);
        Vector3 c1 = m.GetColumn(1);
        Vector3 c2 = m.GetColumn(2);
        // Negated translation, so the solve below finds the local point that the matrix sends to
        // the origin.
        Vector3 c3 = -(Vector3)m.GetColumn(3);
        float det = Vector3.Dot(c0, Vector3.Cross(c1, c2));
        if (Mathf.Abs(det) < 1e-9f)
            return 0f; // zero scale on some axis: no finite air around the origin
        // Cramer's rule on the 3x3 part gives the prop origin's position in the mesh's own space.
        var scaled = new Vector3(
            Vector3.Dot(c3, Vector3.Cross(c1, c2)),
            Vector3.Dot(c0, Vector3.Cross(c3, c2)),
            Vector3.Dot(c0, Vector3.Cross(c1, c3))) / det;
        // The shortest axis length turns local distance into a lower bound on world clearance
        // under non-uniform scale.
        float minLen = Mathf.Min(((Vector3)m.GetColumn(0)).magnitude, Mathf.Min(((Vector3)m.GetColumn(1)).magnitude, ((Vector3)m.GetColumn(2)).magnitude));
        float best = float.MaxValue;
        // Each of the six face distances is tested. The smallest one wins, and it is negative when
        // the origin is outside.
        for (int i = 0; i < 3; i++)
            best = Mathf.Min(best, Mathf.Min(scaled[i] - local.min[i], local.max[i] - scaled[i]));
        // Example: identity matrix, bounds -1..1, origin at 0 gives best 1 and minLen 1, so the
        // clearance is 1.
        return best > 0f ? best * minLen : 0f;
    }

    /// <summary>
    /// Separating-axis test between an axis-aligned box and the transformed mesh bounds; touching faces count as a hit.
    /// </summary>
    internal static bool RestBoxHits(Matrix4x4 m, Bounds local, Bounds box)
    {
        Vector3 d = m.MultiplyPoint3x4(local.center) - box.center;
        Vector3 r = box.extents;
        var u = new[]
        {
            m.MultiplyVector(new Vector3(local.extents.x, 0f, 0f)),
            m.MultiplyVector(new Vector3(0f, local.extents.y, 0f)),
            m.MultiplyVector(new Vector3(0f, 0f, local.extents.z)),
        };
        bool Apart(Vector3 axis)
        {
            // A near-zero axis comes from parallel edges in a cross product. It proves nothing, so
            // it never separates.
            if (axis.sqrMagnitude < 1e-10f) return false;
            float reach = Mathf.Abs(Vector3.Dot(u[0], axis)) + Mathf.Abs(Vector3.Dot(u[1], axis)) + Mathf.Abs(Vector3.Dot(u[2], axis));
            float half = r.x * Mathf.Abs(axis.x) + r.y * Mathf.Abs(axis.y) + r.z * Mathf.Abs(axis.z);
            // The comparison is strict, so boxes that exactly touch are not apart and count as a
            // hit.
            return Mathf.Abs(Vector3.Dot(d, axis)) > reach + half;
        }
        var e = new[] { Vector3.right, Vector3.up, Vector3.forward };
        // Fifteen axes in all: the 3 world axes, the 3 mesh axes, and their 9 cross products.
        for (int i = 0; i < 3; i++)
        {
            if (Apart(e[i]) || Apart(u[i]))
                return false;
            for (int j = 0; j < 3; j++)
                if (Apart(Vector3.Cross(u[i], e[j])))
                    return false;
        }
        return true;
    }

    // logs, for every rest area under the place, whether its pause area is free of foreign colliders
    internal static void RestAreaAudit(ChainInstance place)
    {
        if (place == null || place.Root == null) return;
        var areas = place.Root.GetComponentsInChildren<FinalAscentRestArea>(true);
        if (areas.Length == 0) return;
        // This pushes pending transform changes into physics so the overlap probes see current
        // positions.
        Physics.SyncTransforms();
        foreach (var area in areas)
        {
            // A failure in one area is logged and the audit moves on to the next area.
            try
            {
                Plugin.Log.LogInfo($"[FinalAscent] Rest {area.Label}: {RestAreaCheck(place, area)}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Rest {area.Label}: area check failed - {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Probes the rest area's pause space with a grid of spheres and reports every collider that does not belong to the rest area, a character or an item.
    /// </summary>
    static string RestAreaCheck(ChainInstance place, FinalAscentRestArea area)
    {
        var t = area.transform;
        // with a tongue built for this place, only probes on the tongue's own corridor count
        bool lithic = TongueBuilt.TryGetValue(place.Index, out var tongue);
        float tongueMax = lithic ? TongueSiteS(tongue) : 0f;
        float tongueMin = lithic ? TongueWalk(tongue) : 0f;
        var hits = new Collider[32];
        var names = new Dictionary<string, int>();
        var order = new List<string>();
        int probes = 0;
        // Probes sit 3 apart with radius 1.5, so neighbouring spheres touch. For example, Radius
        // 10 gives steps 3 and offsets up to ±9.
        float center = area.Radius / 3f;
        int steps = Mathf.FloorToInt(center);
        // Layers start 2 above the area and climb by 3 while they stay below Above.
        for (float y = 2f; y < area.Above; y += 3f)
            for (int i = -steps; i <= steps; i++)
                for (int j = -steps; j <= steps; j++)
                {
                    float dx = i * 3f, dz = j * 3f;
                    // Grid points outside the circle of Radius are dropped.
                    if (dx * dx + dz * dz > area.Radius * area.Radius) continue;
                    if (lithic && (tongueMax + dz < tongueMin || tongueMax + dz > tongue.Reach - 2f || Mathf.Abs(dx) > TongueHalfAt(tongue, tongueMax + dz, dx < 0f ? -1 : 1) - 1f)) continue;
                    probes++;
                    var centre = t.position + t.rotation * new Vector3(dx, y, dz);
                    // Only the first 32 colliders per probe are returned, and any beyond that are
                    // not seen.
                    int count = Physics.OverlapSphereNonAlloc(centre, 1.5f, hits, ~0, QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < count; h++)
                    {
                        if (hits[h] == null || RestOwn(hits[h].transform)) continue;
                        var root = hits[h].transform;
                        string name = FinalAscentNames.Plain(root.name) + (root.parent != null ? " in " + FinalAscentNames.Plain(root.parent.name) : "");
                        // The counts tally probe hits, not distinct colliders. A collider reached
                        // by several probes is counted once per probe.
                        names.TryGetValue(name, out var n);
                        // The order list keeps first-seen order, so the report lists names in the
                        // order they were found.
                        if (n == 0) order.Add(name);
                        names[name] = n + 1;
                    }
                }
        if (order.Count == 0)
            return $"pause area free ({probes} probes)";
        var sample = new List<string>();
        // At most 8 names are listed, and ", ..." marks the rest.
        for (int i = 0; i < order.Count && i < 8; i++) sample.Add($"'{order[i]}' x{names[order[i]]}");
        return $"pause area NOT free, {order.Count} foreign collider(s) in {probes} probes: {string.Join(", ", sample)}{(order.Count > 8 ? ", ..." : "")}";
    }

    // whether the transform belongs to the rest area itself, a character or an item
    static bool RestOwn(Transform t)
    {
        if (IsRestPart(t) || t.GetComponentInParent<Character>() != null || t.GetComponentInParent<Item>() != null) return true;
        // The walk goes up the whole parent chain, so a match on any ancestor name marks the
        // transform as the rest area's own.
        for (var p = t; p != null; p = p.parent)
            if (p.name.StartsWith(RestHolderName, StringComparison.Ordinal) || p.name == CalderaRestName) return true;
        return false;
    }

    /// <summary>
    /// The first material found among the given wall groups.
    /// </summary>
    static Material RestWallMaterial(List<Transform> walls)
    {
        foreach (var w in walls)
        {
            var m = w != null ? FinalAscentExitLip.Largest(w.gameObject) : null;
            if (m != null) return m;
        }
        return null;
    }

    /// <summary>
    /// Vertex color of the nearest mesh vertex within <paramref name="within"/> of <paramref name="at"/> under the given containers,
    /// skipping hidden and spawned geometry. The renderer material of that mesh is reported through <paramref name="material"/>.
    /// </summary>
    static Color? RestTintNear(IEnumerable<Transform> under, Vector3 at, float within, HashSet<Transform> spawned, out Material material)
    {
        material = null;
        Color? answer = null;
        // The best distance is shared across all containers, so the overall nearest vertex wins,
        // not the last container.
        float best = within * within;
        foreach (var container in under)
        {
            if (container == null) continue;
            foreach (var filter in container.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                // Reading vertices needs a readable mesh. Unreadable meshes are skipped.
                if (mesh == null || !mesh.isReadable || !RestLive(filter.transform, container)) continue;
                if (FinalAscentSolo.UnderHidden(filter.transform)) continue;
                var world = filter.transform.localToWorldMatrix;
                // A cheap bounds test comes before the per-vertex loop.
                if (!RestNear(world, mesh.bounds, at, within)) continue;
                if (RestSpawned(filter.transform, container, spawned)) continue;
                var v = mesh.vertices;
                var colors = mesh.colors;
                int index = -1;
                for (int i = 0; i < v.Length; i++)
                {
                    float d = (world.MultiplyPoint3x4(v[i]) - at).sqrMagnitude;
                    // Only a strictly closer vertex replaces the current answer.
                    if (d < best) { best = d; index = i; }
                }
                if (index < 0) continue;
                var mr = filter.GetComponent<MeshRenderer>();
                // If there is no renderer, the material found earlier is kept.
                material = mr != null ? mr.sharedMaterial : material;
                // When the colour count does not match the vertex count, the answer becomes null
                // while the material is still updated.
                answer = colors != null && colors.Length == v.Length ? colors[index] : (Color?)null;
            }
        }
        return answer;
    }
}
