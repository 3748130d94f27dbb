using HarmonyLib;

namespace TrueFinalAscent
{
    // "Boarding Pass Starts On Final Ascent": the pass opens with FINAL ASCENT selected. The arrows still reach
    // every other ascent, and a pass already on a Final Ascent entry keeps it.
    [HarmonyPatch(typeof(MenuWindow), nameof(MenuWindow.Open))]
    internal static class FinalAscentPassStart
    {
        private static void Postfix(MenuWindow __instance)
        {
            if (!(__instance is BoardingPass pass) || Plugin.StartOnFinalAscent == null || !Plugin.StartOnFinalAscent.Value
                || RunSettings.IsCustomRun || FinalAscentMode.IsEntry(pass.ascentIndex))
            {
                return;
            }
            pass.ascentIndex = FinalAscent.AscentMarker;
            FinalAscentMode.Refresh(pass);
        }
    }
}
