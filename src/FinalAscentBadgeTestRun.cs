/*
 * Before the end screen's Start runs, a Harmony prefix calls FinalAscentBadges.Flush and then
 * marks each badge in FinalAscentBadges.All whose Test flag is set.
 */
using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>Test-Abzeichen schreiben, am normalen Endbildschirm (EndScreen.Start).</summary>
    [HarmonyPatch(typeof(EndScreen), "Start")]
    internal static class FinalAscentBadgeTestRun
    {
        static void Prefix()
        {
            FinalAscentBadges.Flush();
            foreach (var b in FinalAscentBadges.All)
            {
                if (!b.Test)
                    continue;
                FinalAscentBadges.Mark(b);
            }
        }
    }
}
