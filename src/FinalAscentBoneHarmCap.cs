using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // While the Final Ascent bone-harm window is open, injury added to the local player
    // as a skeleton is scaled by the window's current share. Calls that ignore the
    // skeleton state are left alone.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    internal static class FinalAscentBoneHarmCap
    {
        private static void Prefix(
            CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType,
            ref float amount,
            bool ignoreSkeleton)
        {
            // Only injury that respects the skeleton state is scaled; other statuses and calls
            // passing ignoreSkeleton keep their full amount.
            if (statusType != CharacterAfflictions.STATUSTYPE.Injury || ignoreSkeleton)
            {
                return;
            }
            if (!FinalAscentBoneHarm.Open)
            {
                return;
            }
            Character local = __instance != null ? __instance.character : null;
            // Only the local skeleton is scaled, so each client caps the injury of its own player
            // and no one else's.
            if (local == null || !local.IsLocal || local.data == null
                || !local.data.isSkeleton)
            {
                return;
            }
            // Share scales the amount in place, so a Share of 0.25 turns 0.4 injury into 0.1
            // before the original method adds it.
            amount *= FinalAscentBoneHarm.Share;
        }
    }
}
