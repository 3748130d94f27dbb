/*
 * After MapHandler.GetCurrentBiome runs, replaces its result with the type of
 * FinalAscentSegments.CurrentStage while FinalAscent is active, leaving a result equal to Kept, or
 * one with no current stage, untouched.
 */
using HarmonyLib;

namespace TrueFinalAscent
{
    // Reports the biome of the current stage as the current biome.
    [HarmonyPatch(typeof(MapHandler), "GetCurrentBiome")]
    internal static class FinalAscentCurrentBiomePatch
    {
        private const Biome.BiomeType Kept = (Biome.BiomeType)17;

        private static void Postfix(ref Biome.BiomeType __result)
        {
            if (!FinalAscent.Active || __result == Kept)
                return;

            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage != null)
                __result = stage.Type;
        }
    }
}
