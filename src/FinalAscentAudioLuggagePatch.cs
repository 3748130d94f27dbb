using HarmonyLib;
using Peak;

namespace TrueFinalAscent
{
    // Each enabled trick luggage marks its loop as script-driven for the audio governor.
    [HarmonyPatch(typeof(TrickLuggage), "OnEnable")]
    internal static class FinalAscentAudioLuggagePatch
    {
        private static void Postfix(TrickLuggage __instance)
        {
            // Outside the run the governor ignores luggage; FullScan marks luggage itself once per
            // scene.
            if (FinalAscent.Active) FinalAscentAudioGovernor.MarkLuggage(__instance);
        }
    }
}
