using HarmonyLib;
using UnityEngine;
using System;

namespace TrueFinalAscent;

/// <summary>
/// Runs the light-region swap check every frame and keeps one failing frame from stopping the next.
/// </summary>
internal sealed class FinalAscentLightRegionDriver : MonoBehaviour {
    private bool _told;

    private void Update() {
        try {
            FinalAscentLightRegions.Tick();
        } catch (Exception e) {
            // Only the first failure is logged, so an error that repeats every frame cannot flood
            // the log. Later failures are swallowed without a trace.
            if (!_told) {
                _told = true;
                Plugin.Log.LogError($"[FinalAscent] Light regions: swap check failed - {e}");
            }
        }
    }
}

/// <summary>Answers a volume's SamplePosition from the light regions when they cover it; otherwise
/// PEAK's own sampling runs.</summary>
[HarmonyPatch(typeof(LightVolume), nameof(LightVolume.SamplePosition))]
internal static class FinalAscentLightSamplePatch {
    /// <summary>
    /// Returning false skips PEAK's sampling and keeps the region's colour in __result. Returning
    /// true lets the original run and overwrite it.
    /// </summary>
    private static bool Prefix(LightVolume __instance, Vector3 worldPos, ref Color __result)
        => !FinalAscentLightRegions.TrySample(__instance, worldPos, out __result);
}
