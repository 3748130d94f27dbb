using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Hands the question "what lighting takes a character at this point" over to an assigned
    /// region when there is one. Prefixed, so when nothing is assigned PEAK's method runs exactly
    /// as before.
    /// </summary>
    [HarmonyPatch(typeof(LightVolume), "SamplePosition")]
    internal static class FinalAscentLightSamplePatch
    {
        private static bool Prefix(LightVolume __instance, Vector3 worldPos, ref Color __result)
        {
            // Harmony skips the original when a prefix returns false. A true from TrySample leaves
            // the region's colour in __result in place of PEAK's.
            return !FinalAscentLightRegions.TrySample(__instance, worldPos, out __result);
        }
    }
}
