/*
 * Stretches the game's side boundary colliders so they cover the whole grown map. It gathers every
 * collider named EdgeWall under a parent named EdgeWalls and takes the span of all placement
 * offsets from FinalAscentBuilder. In a chain build with scale, that span also covers the grown
 * chain instances. Each flank wall is then rescaled and moved in y and z and pushed outward in x
 * by that span, while walls near x = 0 are left alone. Physics.SyncTransforms runs once after all
 * walls are changed, and a summary is logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Vanilla "EdgeWall" colliders only cover the vanilla map. Once it grows up and towards z, those walls end too early; stretch the flanks to the actual extents.
    internal static class FinalAscentEdgeWalls
    {
        private const string Tag = "[FinalAscent]";

        // Extra height above the highest offset.
        private const float Headroom = 400f;

        internal static void Stretch()
        {
            // Inactive objects are included, so walls in disabled hierarchies are stretched too.
            List<Collider> edges = new();
            foreach (Collider candidate in Object.FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (candidate != null && candidate.name == "EdgeWall" && candidate.transform.parent != null && candidate.transform.parent.name == "EdgeWalls") edges.Add(candidate);
            if (edges.Count == 0)
            {
                Plugin.Log.LogWarning($"{Tag} World edges: no 'Misc/EdgeWalls/EdgeWall' found - falling out of the world sideways remains possible.");
                return;
            }

            // Span of all placement offsets, including grown chain instances.
            Vector3 lowest = Vector3.zero, highest = Vector3.zero;
            // Both extremes start at zero, so lowest never rises above zero and highest never
            // drops below it; with only zero offsets a flank only gains the headroom on top.
            foreach (Vector3 offset in FinalAscentBuilder.AllOffsets())
            {
                lowest = Vector3.Min(lowest, offset);
                highest = Vector3.Max(highest, offset);
            }
            // Chain instances can only raise highest; a negative Grow component is clamped to zero
            // first.
            if (FinalAscentBuilder.ChainBuild && FinalAscentChain.HasScale(FinalAscentChain.Run))
                foreach (ChainInstance instance in FinalAscentChain.Instances)
                    highest = Vector3.Max(highest, instance.Offset + Vector3.Max(instance.Grow, Vector3.zero));

            int carried = 0, kept = 0;
            foreach (Collider edge in edges)
            {
                Bounds now = edge.bounds;
                // Cross walls sit near x = 0; only the flanks further out are stretched.
                if (!(Mathf.Abs(edge.transform.position.x) > 50f))
                {
                    kept++;
                    continue;
                }

                // Example: a wall spanning y 0 to 100 with lowest.y = -20 and highest.y = 500 gets
                // floor -20 and ceiling 100 + 500 + 400 = 1000.
                float floor = now.min.y + lowest.y, ceiling = now.max.y + highest.y + Headroom;
                float nearZ = now.min.z + lowest.z, farZ = now.max.z + highest.z;
                // Flanks on the positive x side move by highest.x, those on the negative side by
                // lowest.x.
                float outward = edge.transform.position.x > 0f ? highest.x : lowest.x;

                Vector3 scale = edge.transform.localScale;
                // Continuing the example, scale.y is multiplied by 1020 / 100 = 10.2; the 0.001
                // floor keeps a zero-height bound from causing a division by zero.
                scale.y *= (ceiling - floor) / Mathf.Max(now.size.y, 0.001f);
                scale.z *= (farZ - nearZ) / Mathf.Max(now.size.z, 0.001f);
                edge.transform.localScale = scale;
                Vector3 center = new(now.center.x + outward, (floor + ceiling) * 0.5f, (nearZ + farZ) * 0.5f);
                // Scaling happens about the pivot, so the wall is then shifted by whatever
                // separates its bounds centre from the wanted centre.
                edge.transform.position += center - edge.bounds.center;
                carried++;
                Plugin.Detail($"{Tag}   Weltkante {FinalAscentBuilder.Fmt(now.center)} -> {FinalAscentBuilder.Fmt(edge.bounds.center)}, height " +
                              $"{now.size.y:0} -> {edge.bounds.size.y:0}, Tiefe " +
                              $"{now.size.z:0} -> {edge.bounds.size.z:0}.");
            }
            // Pushes the new transforms to the physics scene so later queries see the moved walls.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"{Tag} World edges stretched: {carried} flank(s) now cover " +
                               $"y +{highest.y + Headroom:0} and z +{highest.z:0} beyond the " +
                               $"vanilla coverage; {kept} cross wall(s) left untouched. " +
                               $"Without this you fall out of the world sideways from the Mesa on.");
        }
    }
}
