/*
 * Limits the light volume in chain builds: one Harmony postfix narrows the volume's total bounds
 * along x to a strip around all chain offsets, and another, after SetSize, coarsens ray spacing
 * with FitSpacing and sizes again, up to FitRounds times. Clip is also used by the budget's Plot
 * to estimate the map size without logging.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Clips the light volume's total bounds to the strip around the chain.
[HarmonyPatch(typeof(LightVolume), nameof(LightVolume.GetTotalBounds))]
internal static class FinalAscentLightStrip
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Margin in world units added on each side of the outermost chain offsets.
    /// </summary>
    private const float HalfWidth = 300f;

    private static void Postfix(ref Bounds __result)
    {
        if (FinalAscentBuilder.ChainBuild)
        {
            __result = Clip(__result, tell: true);
        }
    }

    internal static void Range(out float from, out float to)
    {
        // Starting at 0 keeps x = 0 inside the strip; offsets at -100 and 400 give a strip from
        // -400 to 700.
        float min = 0f;
        float max = 0f;
        foreach (var set in FinalAscentBuilder.AllOffsets())
        {
            min = Mathf.Min(min, set.x);
            max = Mathf.Max(max, set.x);
        }

        from = min - HalfWidth;
        to   = max + HalfWidth;
    }

    internal static Bounds Clip(Bounds all, bool tell)
    {
        Range(out float from, out float to);
        var low  = all.min;
        var high = all.max;
        if (low.x >= from && high.x <= to)
        {
            return all;
        }

        var notFrom = low.x;
        var notTo   = high.x;

        low.x  = Mathf.Max(low.x, from);
        high.x = Mathf.Min(high.x, to);
        // Bounds that do not overlap the strip come back unchanged instead of collapsing.
        if (!(high.x > low.x))
        {
            return all;
        }

        all.SetMinMax(low, high);
        if (tell)
        {
            Plugin.Log.LogInfo($"{Tag} Light grid cut to the chain strip x {low.x:0} to {high.x:0} (renderers reach {notFrom:0} to " +
                               $"{notTo:0}).");
        }

        return all;
    }
}

// After the volume sizes itself, coarsen the spacing while the light map is too large.
[HarmonyPatch(typeof(LightVolume), nameof(LightVolume.SetSize))]
internal static class FinalAscentLightFitPatch
{
    /// <summary>
    /// Guards against re-entry, because the SetSize call below runs this postfix again.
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
            for (var lap = 0; lap < FinalAscentLightBudget.FitRounds; ++lap)
            {
                var grouse = FinalAscentLightBudget.FitSpacing(__instance.gridRes, __instance.raySpacing, tell: true);
                if (grouse <= __instance.raySpacing)
                {
                    return;
                }

                __instance.raySpacing = grouse;
                __instance.SetSize();
            }
        }
        finally
        {
            _inside = false;
        }
    }
}
