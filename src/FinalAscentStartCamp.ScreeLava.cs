/*
 * Collects lava heights along the edge of a field for an EdgePlan. For each lava under the plot's
 * ground, it takes the mesh bounds, lowers tidal lava to its low-tide height, and records a
 * per-corner top and surface in the plan.
 */
namespace TrueFinalAscent {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using Object = UnityEngine.Object;

    internal static partial class FinalAscentStartCamp {
        /// <summary>
        /// Returns false only when the plot has no ground; otherwise it fills plan.LavaTop and
        /// plan.LavaFace and returns true.
        /// </summary>
        private static bool ScreeLavaTops(Field f, EdgePlan plan) {
            ChainInstance place = f.Plot != null ? f.Plot.Place : null;
            GameObject ground = place != null ? GroundOf(place) : null;
            if (ground == null) {
                return false;
            }
            bool firstDome = FinalAscentSolo.FirstDome(place);
            foreach (Lava lava in ground.GetComponentsInChildren<Lava>(true)) {
                if (firstDome && FinalAscentSolo.UnderHidden(lava.transform)) {
                    continue;
                }
                // Kiln lava gets a null mesh, so it is skipped like lava without a renderer.
                MeshRenderer mesh = lava.isKiln ? null : lava.GetComponentInChildren<MeshRenderer>(true);
                if (mesh == null) {
                    continue;
                }
                Bounds bounds = mesh.bounds;
                if (bounds.size.x <= 0f) {
                    continue;
                }
                float face = bounds.max.y;
                float topY = Mathf.Max(bounds.max.y, lava.transform.position.y + lava.height);
                if (lava.GetComponent<LavaTides>() != null) {
                    // Subtracting the lift measures heights at low tide. For example, a lake at y
                    // 12 whose low-tide point is at y 10 drops by 2.
                    float lift = TideLift(lava.transform);
                    face = FinalAscentExitLip.Snap(face - lift);
                    topY = FinalAscentExitLip.Snap(topY - lift);
                }
                for (int x = 0; x <= f.Nx; x++) {
                    float px = f.CornerX(x);
                    // A corner counts when its row is set and the lava overlaps a window 4 units
                    // either side of the corner in x, and in z from 4 before End to BelowReach
                    // past it.
                    if (plan.Row[x] < 0 || !Overlaps(bounds.min.x, bounds.max.x, bounds.min.z, bounds.max.z, px - 4f, px + 4f, plan.End[x] - 4f, plan.End[x] + BelowReach)) {
                        continue;
                    }
                    // NaN marks an unset corner, and overlapping lavas keep the highest top.
                    plan.LavaTop[x] = float.IsNaN(plan.LavaTop[x]) ? topY : Mathf.Max(plan.LavaTop[x], topY);
                    // Only meshes at most 1 unit tall give a surface, and the lowest one wins.
                    if (bounds.size.y <= 1f) {
                        plan.LavaFace[x] = float.IsNaN(plan.LavaFace[x]) ? face : Mathf.Min(plan.LavaFace[x], face);
                    }
                }
            }
            return true;
        }

        internal static float TideLift(Transform lake) {
            if (lake.parent == null) {
                return 0f;
            }
            Vector3 local = lake.localPosition;
            return lake.position.y - lake.parent.TransformPoint(new Vector3(local.x, RiverLowTide, local.z)).y;
        }
    }
}
