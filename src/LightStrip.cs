using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace TrueFinalAscent
{
    // LightVolume bakes the light of every renderer in the world into a single grid.
    // The world is a corridor along x. This clips that axis to the chain's own strip,
    // with a margin on either side for the blocks that reach past the outermost offset.
    [HarmonyPatch(typeof(LightVolume), "GetTotalBounds")]
    internal static class FinalAscentLightStrip
    {
        /// <summary>
        /// The strip reaches this far on either side of the outermost chain offset, for blocks that
        /// extend past it.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        private const float HalfWidth = 300f;

        private static void Postfix(ref Bounds __result)
        {
            if (FinalAscentBuilder.ChainBuild)
            {
                __result = Clip(__result, tell: true);
            }
        }

        // The range every chain's strip reaches across.
        internal static void Range(out float from, out float to)
        {
            // Both ends start at 0, so x = 0 is always inside the strip. With no offsets the range
            // is -300 to 300; offsets at x 0, 500 and 1000 give -300 to 1300.
            float first = 0f;
            float last = 0f;
            foreach (Vector3 offset in FinalAscentBuilder.AllOffsets())
            {
                first = Mathf.Min(first, offset.x);
                last = Mathf.Max(last, offset.x);
            }

            from = first - HalfWidth;
            to = last + HalfWidth;
        }

        internal static Bounds Clip(Bounds all, bool tell)
        {
            Range(out float from, out float to);

            Vector3 low = all.min;
            Vector3 high = all.max;
            // A box already inside the strip is returned unchanged and nothing is logged.
            if (low.x >= from && high.x <= to)
            {
                return all;
            }

            float wasLow = low.x;
            float wasHigh = high.x;
            low.x = Mathf.Max(low.x, from);
            high.x = Mathf.Min(high.x, to);
            if (high.x <= low.x)
            {
                // No overlap at all: keep the original box rather than a degenerate one.
                return all;
            }

            all.SetMinMax(low, high);

            if (tell)
            {
                Plugin.Log.LogInfo($"{Tag} Light grid cut to the chain strip " +
                    $"x {low.x:0} to {high.x:0} (renderers reach {wasLow:0} to {wasHigh:0}).");
            }

            return all;
        }
    }

    // SetSize may produce a grid over the light map budget on a chain build: coarsen the
    // spacing and size the grid again until it fits.
    [HarmonyPatch(typeof(LightVolume), nameof(LightVolume.SetSize))]
    internal static class FinalAscentLightFitPatch
    {
        /// <summary>
        /// SetSize is called again inside this postfix and would re-enter it. The flag stops that
        /// nested call from starting another fit.
        /// </summary>
        private static bool _inside;

        private static void Postfix(LightVolume __instance)
        {
            if (_inside || !FinalAscentBuilder.ChainBuild)
            {
                return;
            }

            _inside = true;
            try
            {
                // Enough rounds to settle: a coarser spacing changes the grid, which has to
                // be checked against the limit again.
                for (int round = 0; round < FinalAscentLightBudget.FitRounds; round++)
                {
                    float fitted = FinalAscentLightBudget.FitSpacing(__instance.gridRes, __instance.raySpacing, tell: true);
                    // FitSpacing returns the same spacing when the grid fits or is already at the
                    // coarsest. Either way the fit is finished.
                    if (fitted <= __instance.raySpacing)
                    {
                        return;
                    }

                    __instance.raySpacing = fitted;
                    __instance.SetSize();
                }
            }
            finally
            {
                _inside = false;
            }
        }
    }
}
