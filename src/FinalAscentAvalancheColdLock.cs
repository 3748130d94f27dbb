/*
 * Harmony patches tie the game's affliction and grabbing calls to the avalanche state. While
 * ColdLocked holds for a character, its cold cannot be subtracted or set lower, and a Buried
 * target counts as helpable.
 */
using HarmonyLib;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
    internal static class FinalAscentAvalancheColdLock
    {
        private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType)
        {
            // Returning false skips the original, so only cold subtraction is dropped while
            // locked; other statuses pass through.
            return statusType != CharacterAfflictions.STATUSTYPE.Cold || !FinalAscentAvalanche.ColdLocked(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SetStatus))]
    internal static class FinalAscentAvalancheColdSet
    {
        private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
            float amount)
        {
            // Setting cold to the same or a higher value still runs; e.g. with current 0.4, an
            // amount of 0.2 is skipped and 0.6 runs.
            return statusType != CharacterAfflictions.STATUSTYPE.Cold || !FinalAscentAvalanche.ColdLocked(__instance) ||
                   amount >= __instance.GetCurrentStatus(statusType);
        }
    }

    // A buried survivor can always be helped by another character.
    [HarmonyPatch(typeof(CharacterGrabbing), "TargetCanBeHelped", typeof(Character),
        typeof(Character))]
    internal static class FinalAscentAvalancheRescue
    {
        private static void Postfix(Character target, Character helper, ref bool __result)
        {
            // An original true result is kept as is; null characters and self-help are never
            // forced through.
            if (__result || target == null || helper == null || target == helper) return;
            if (!FinalAscentAvalanche.Buried(target)) return;

            __result = true;
            // Only the client on which the buried target is local reports who helped it.
            if (target.IsLocal) FinalAscentAvalanche.Rescued(helper);
        }
    }
}
