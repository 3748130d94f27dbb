/*
 * Probes each pause area with a grid of small overlap spheres, counts the colliders found there
 * that do not belong to the pause setup, and logs one summary line per area. A tongue recorded for
 * the place narrows the probed cells to its walkable stretch. The remaining helpers pick a wall
 * material from the first wall that has one, and find the vertex colour and material nearest a
 * point among readable meshes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Run-time checks on the grown Caldera's pause areas, and the lookups that dress
    /// their walls from the ground they stand on.
    /// </summary>
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Spacing between probe cells, horizontally and vertically.
        /// </summary>
        private const float RestCell = 3f;

        /// <summary>
        /// Logs, for each pause area under the place's root, whether foreign colliders sit
        /// inside it. A failing check is logged as a warning and does not stop the others.
        /// </summary>
        internal static void RestAreaAudit(ChainInstance place)
        {
            if (place == null || place.Root == null) return;
            FinalAscentRestArea[] areas = place.Root.GetComponentsInChildren<FinalAscentRestArea>(true);
            if (areas.Length == 0) return;
            // Flushes pending transform changes so the overlap queries see objects moved this
            // frame.
            Physics.SyncTransforms();
            foreach (FinalAscentRestArea area in areas)
            {
                // Each area's check is isolated, so one exception only turns that area's line into
                // a warning.
                try
                {
                    Plugin.Log.LogInfo("[FinalAscent] Rest " + area.Label + ": " +
                                       RestAreaCheck(place, area) + ".");
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Rest " + area.Label +
                                          ": area check failed - " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Builds the summary text: a free message with the probe count, or the foreign names with
        /// how many probes hit each.
        /// </summary>
        private static string RestAreaCheck(ChainInstance place, FinalAscentRestArea area)
        {
            Transform t = area.transform;
            bool tongue = TongueBuilt.TryGetValue(place.Index, out RestTongue tb);
            float tongueS = tongue ? TongueSiteS(tb) : 0f;
            float tongueWalk = tongue ? TongueWalk(tb) : 0f;
            // Shared hit buffer; a probe touching more than 32 colliders reports only the first
            // 32.
            Collider[] raw = new Collider[32];
            Dictionary<string, int> seen = new Dictionary<string, int>();
            List<string> order = new List<string>();
            int probes = 0;
            // Example: Radius 7 gives reach 2, so offsets -6 to 6; with Above 10 the layers sit at
            // y 2, 5 and 8.
            int reach = Mathf.FloorToInt(area.Radius / RestCell);
            for (float y = 2f; y < area.Above; y += RestCell)
            for (int x = -reach; x <= reach; x++)
            for (int z = -reach; z <= reach; z++)
            {
                float fx = x * RestCell, fz = z * RestCell;
                // Keeps cells inside the circle: (6,3) gives 45 ≤ 49 and stays, while (6,6) gives
                // 72 and is skipped.
                if (fx * fx + fz * fz > area.Radius * area.Radius) continue;
                if (tongue)
                {
                    // Only cells on the tongue's walkable stretch, one unit inside its half width.
                    float reachS = tongueS + fz;
                    // The z offset is measured along the tongue from its site; cells short of the
                    // walk start or within 2 of its reach are dropped.
                    if (reachS < tongueWalk || reachS > tb.Reach - 2f) continue;
                    // Compares the x offset with the tongue's half width on that side, less 1.
                    if (Mathf.Abs(fx) > TongueHalfAt(tb, reachS, fx < 0f ? -1 : 1) - 1f) continue;
                }
                probes++;
                Vector3 p = t.position + t.rotation * new Vector3(fx, y, fz);
                // Uses all layers and ignores triggers; a radius of 1.5 is half the cell spacing.
                int hits = Physics.OverlapSphereNonAlloc(p, 1.5f, raw, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                {
                    if (raw[i] == null || RestOwn(raw[i].transform)) continue;
                    Transform root = raw[i].transform;
                    // Names include the parent, so equal child names under different parents count
                    // separately.
                    string entry = FinalAscentNames.Plain(root.name) +
                                   (root.parent != null ? " in " + FinalAscentNames.Plain(root.parent.name) : "");
                    seen.TryGetValue(entry, out int count);
                    // A missing key leaves count at 0, so the first hit on each name appends it,
                    // keeping first-seen order.
                    if (count == 0) order.Add(entry);
                    seen[entry] = count + 1;
                }
            }
            if (order.Count == 0) return "pause area free (" + probes + " probes)";
            List<string> parts = new List<string>();
            // Lists at most 8 names, then adds an ellipsis when more were found.
            for (int i = 0; i < order.Count && i < 8; i++) parts.Add("'" + order[i] + "' x" + seen[order[i]]);
            return "pause area NOT free, " + order.Count + " foreign collider(s) in " + probes +
                   " probes: " + string.Join(", ", parts) + (order.Count > 8 ? ", ..." : "");
        }

        /// <summary>Our own: a pause piece, a character, an item, or anything under a
        /// rest holder or the Caldera's rest root.</summary>
        private static bool RestOwn(Transform t)
        {
            if (IsRestPart(t) || t.GetComponentInParent<Character>() != null ||
                t.GetComponentInParent<Item>() != null) return true;
            // The walk starts at t itself, so a holder or rest root counts as its own.
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p.name.StartsWith(RestHolderName, System.StringComparison.Ordinal) ||
                    p.name == CalderaRestName) return true;
            }
            return false;
        }

        /// <summary>The largest material of the first wall that has one.</summary>
        private static Material RestWallMaterial(List<Transform> walls)
        {
            foreach (Transform w in walls)
            {
                Material m = w != null ? FinalAscentExitLip.Largest(w.gameObject) : null;
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>The vertex colour and material of the nearest live, readable mesh
        /// vertex within `within` of `at`; null colour when none is found or the mesh has
        /// no vertex colours.</summary>
        private static Color? RestTintNear(IEnumerable<Transform> under, Vector3 at, float within,
            HashSet<Transform> spawned, out Material material)
        {
            material = null;
            Color? tint = null;
            // The squared limit is shared across every mesh, so a later vertex replaces the pick
            // only when strictly closer.
            float best = within * within;
            foreach (Transform root in under)
            {
                if (root == null) continue;
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null || !mesh.isReadable || !RestLive(mf.transform, root) ||
                        FinalAscentSolo.UnderHidden(mf.transform)) continue;
                    Matrix4x4 l2w = mf.transform.localToWorldMatrix;
                    // Skips meshes whose bounds are not near the point, and those under the
                    // spawned set, before reading vertices.
                    if (!RestNear(l2w, mesh.bounds, at, within) || RestSpawned(mf.transform, root, spawned)) continue;
                    Vector3[] verts = mesh.vertices;
                    Color[] cols = mesh.colors;
                    int pick = -1;
                    for (int i = 0; i < verts.Length; i++)
                    {
                        float d = (l2w.MultiplyPoint3x4(verts[i]) - at).sqrMagnitude;
                        if (d < best) { best = d; pick = i; }
                    }
                    if (pick >= 0)
                    {
                        MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                        // Without a renderer, the material from an earlier pick is kept.
                        material = mr != null ? mr.sharedMaterial : material;
                        // Colours are used only when there is one per vertex; otherwise the tint
                        // resets to null even after an earlier match.
                        tint = (cols != null && cols.Length == verts.Length) ? (Color?)cols[pick] : null;
                    }
                }
            }
            return tint;
        }
    }
}
