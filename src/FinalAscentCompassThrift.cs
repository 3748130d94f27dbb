using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // While the chain build is active, this replaces CompassPointer.UpdateHeadingPirate. The
    // pointer aims at the nearest active luggage above y = 0. The luggage's centre comes from
    // its cached renderers instead of renderers collected anew every frame.
    //
    // A prefix that returns false skips the original method, so none of the original runs
    // after this point.
    [HarmonyPatch(typeof(CompassPointer), "UpdateHeadingPirate")]
    internal static class FinalAscentCompassThrift
    {
        // Field access through cached FieldRefs, so the per-frame path uses no reflection.
        private static readonly AccessTools.FieldRef<CompassPointer, Item> ItemRef =
            AccessTools.FieldRefAccess<CompassPointer, Item>("item");
        private static readonly AccessTools.FieldRef<CompassPointer, Vector3> HeadingRef =
            AccessTools.FieldRefAccess<CompassPointer, Vector3>("heading");
        private static readonly AccessTools.FieldRef<CompassPointer, Vector3> VectorRef =
            AccessTools.FieldRefAccess<CompassPointer, Vector3>("currentLuggageVector");
        private static readonly AccessTools.FieldRef<Luggage, Renderer[]> RenderersRef =
            AccessTools.FieldRefAccess<Luggage, Renderer[]>("_mr");

        private static bool Prefix(CompassPointer __instance)
        {
            // Returning true runs the original method unchanged.
            if (!FinalAscentBuilder.ChainBuild) return true;

            // With no luggage at all, the head spins at warpSpeed.
            List<Luggage> luggage = Luggage.ALL_LUGGAGE;
            if (luggage.Count == 0)
            {
                HeadingRef(__instance) = Quaternion.Euler(0f, Time.time * __instance.warpSpeed, 0f) * Vector3.forward;
                return false;
            }
            // Returning false here still skips the original.
            if (!ItemRef(__instance).inActiveList) return false;

            Vector3 position = __instance.transform.position;
            // Starting at float.MaxValue means the first candidate always wins.
            float best = float.MaxValue;
            // Start from last frame's vector, so a frame without any candidate keeps the
            // previous heading.
            Vector3 vector = VectorRef(__instance);
            for (int i = 0; i < luggage.Count; i++)
            {
                Luggage one = luggage[i];
                // Null entries, inactive luggage and anything at or below y = 0 are never
                // candidates.
                if (one == null || !one.gameObject.activeInHierarchy || one.transform.position.y <= 0f) continue;

                Vector3 center = Centre(one);
                // Distance is compared in 3D, but the vector that is kept is flattened to the
                // horizontal plane.
                float distance = Vector3.Distance(center, position);
                if (distance < best)
                {
                    best = distance;
                    vector = center - position;
                    vector.y = 0f;
                }
            }
            VectorRef(__instance) = vector;
            // Unity normalizes a zero vector to zero.
            HeadingRef(__instance) = vector.normalized;
            return false;
        }

        private static Vector3 Centre(Luggage one)
        {
            Renderer[] renderers = RenderersRef(one);
            if (renderers == null) return one.Center();   // renderers not cached yet

            // The first renderer's bounds seed the box. Encapsulating into default bounds would
            // pull the centre toward the origin.
            Bounds bounds = default;
            bool any = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return bounds.center;
        }
    }
}
