using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // A Cure-All that explodes from cooking splashes the local player when they are within 8 m
    // of it. A curse of 1 is applied at once. After five seconds, any petrification is cleared,
    // and the curse is then reduced by 0.05 per second for up to forty seconds.
    //
    // The hook is ItemCooking's explosion method, found by its current name and then by its
    // older one. If neither exists, the patch is skipped with a warning.
    //
    // The splash is off when its setting is off and during ranked daily runs.
    [HarmonyPatch]
    internal static class HolyWaterCureAllPatch
    {
        private const string DonorItemNameFragment = "Cure-All";
        private const float SplashRadius = 8f;
        private const float CurseInstant = 1f;
        private const float CurseDecayPerTick = 0.05f;
        private const float RecoveryDelay = 5f;

        /// <summary>
        /// The current name is tried first, and the older one is the fallback.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ItemCooking), "CookingExplodeImpl")
                ?? AccessTools.Method(typeof(ItemCooking), "RPC_CookingExplode");
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch class, so the game's explosion is left as
        /// it is.
        /// </summary>
        private static bool Prepare()
        {
            if (TargetMethod() != null)
            {
                return true;
            }

            Plugin.Log.LogWarning(
                "[FinalAscent] Cure-All splash: neither CookingExplodeImpl nor RPC_CookingExplode found - the game reworked the cooking logic again. Only vanilla's plain explosion remains.");
            return false;
        }

        /// <summary>
        /// A void prefix never skips the original, so the explosion always runs as well.
        /// </summary>
        private static void Prefix(ItemCooking __instance)
        {
            if (!(Plugin.CureAllBurstOn?.Value ?? true) || FinalAscentDailyRun.Ranked)
            {
                return;
            }

            if (__instance == null || __instance.item == null)
            {
                return;
            }

            // The name is matched by fragment with case ignored, so any item whose name contains
            // "Cure-All" counts.
            if (__instance.item.name.IndexOf(DonorItemNameFragment, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Each client handles only its own character.
            Character local = Character.localCharacter;
            // A player who is not fully conscious gets no splash.
            if (local == null || !local.data.fullyConscious)
            {
                return;
            }

            Vector3 center = __instance.transform.position;
            if (Vector3.Distance(local.Center, center) > SplashRadius)
            {
                return;
            }

            FinalAscentBadges.Earn("underworldmedicine");

            // The routine runs on the local character, so it stops if that character is destroyed.
            local.StartCoroutine(SplashRoutine(local));
        }

        private static IEnumerator SplashRoutine(Character local)
        {
            CharacterAfflictions afflictions = local.refs.afflictions;
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, CurseInstant, false, true, true, false, false);

            yield return new WaitForSeconds(RecoveryDelay);

            if (local.data.petrifyAmount > 0)
            {
                local.data.SetPetrify(0);
            }

            // The curse then wears off by CurseDecayPerTick each second.
            for (int i = 0; i < 40 && afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse) > 0f; i++)
            {
                afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Curse, CurseDecayPerTick, false, false);
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
