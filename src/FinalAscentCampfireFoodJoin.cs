using HarmonyLib;

namespace TrueFinalAscent
{
    // Re-checks the campfire food a few seconds after a player joins.
    [HarmonyPatch(typeof(PlayerConnectionLog), "OnPlayerEnteredRoom")]
    internal static class FinalAscentCampfireFoodJoin
    {
        /// <summary>
        /// Runs after the game's own join handling and only schedules a check; the host check
        /// happens inside.
        /// </summary>
        private static void Postfix() { FinalAscentCampfireFood.AfterJoin(); }
    }
}
