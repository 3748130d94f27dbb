/*
 * Harmony patches that report gameplay events concerning the local character to FinalAscentTrace:
 * lava contact, stamina or speed boosts, warps, warp-item throws, revives, rescue-hook pulls and
 * segment jumps. Several patches label the work of a game method by calling
 * FinalAscentTraceCause.Begin in a prefix and End in a finalizer, so the shared Cause slot holds a
 * label only while that method runs. Most patch bodies swallow exceptions so that tracing cannot
 * interrupt the patched game method. The final patch brackets SubtractStatus to hand status values
 * from before and after the call to FinalAscentModLogStatus.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(Lava), "DoEffects")]
    internal static class FinalAscentTraceLava
    {
        /// <summary>
        /// Delegate bound once to Lava's non-public OutsideBounds method so it can be called on
        /// each DoEffects call.
        /// </summary>
        private static readonly System.Func<Lava, Vector3, bool> Outside = HarmonyLib.AccessTools.MethodDelegate<System.Func<Lava, Vector3, bool>>(HarmonyLib.AccessTools.Method(typeof(Lava), "OutsideBounds"));

        private static void Prefix(Lava __instance)
        {
            // Exceptions are swallowed so tracing never breaks Lava.DoEffects.
            try
            {
                Character local = Character.localCharacter;
                Vector3 at = local != null ? FinalAscentBallRules.LavaCenter(local) : Vector3.zero;
                // The point must be inside the lava bounds and, lowered by half of
                // FinalAscentSizeRange.Local(), at or under the lava height; for example at.y 10
                // and size 2 give 9, which passes when the lava sits at 9 or above.
                if (__instance != null && local != null && !Outside(__instance, at) && at.y - 0.5f * FinalAscentSizeRange.Local() <= __instance.transform.position.y)
                {
                    // Marks lava contact as lasting one second past the latest qualifying
                    // DoEffects call.
                    FinalAscentTrace.LavaUntil = Time.time + 1f;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction", new Type[] { typeof(Peak.Afflictions.Affliction), typeof(bool) })]
    internal static class FinalAscentTraceBoost
    {
        private static void Postfix(CharacterAfflictions __instance, Peak.Afflictions.Affliction affliction)
        {
            try
            {
                Character who = __instance != null ? __instance.character : null;
                // Only afflictions landing on the local character count, and not while that
                // character is being carried.
                if (affliction == null || who == null || !who.IsLocal || who.data == null || who.data.isCarried)
                {
                    return;
                }
                // The climb delay comes from the InfiniteStamina or FasterBoi affliction; any
                // other type reports 0.
                float rate = affliction is Peak.Afflictions.Affliction_InfiniteStamina stamina ? stamina.climbDelay : (affliction is Peak.Afflictions.Affliction_FasterBoi faster ? faster.climbDelay : 0f);
                FinalAscentTrace.Boosted(affliction.GetAfflictionType(), affliction.totalTime, rate);
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(Character), "WarpPlayer")]
    internal static class FinalAscentTraceWarp
    {
        private static void Prefix(Character __instance, Vector3 position)
        {
            try
            {
                // As a prefix, this sees the destination while the character is still at its old
                // position.
                FinalAscentTrace.Warped(__instance, position);
            }
            catch (Exception)
            {
            }
        }
    }

    internal static class FinalAscentTraceCause
    {
        /// <summary>
        /// Cause is a single static slot: a nested Begin overwrites the outer label, and End clears
        /// it to null regardless.
        /// </summary>
        internal static void Begin(string cause)
        {
            FinalAscentTrace.Cause = cause;
        }

        internal static void End()
        {
            FinalAscentTrace.Cause = null;
        }
    }

    [HarmonyPatch(typeof(Item), "RPC_SetThrownData")]
    internal static class FinalAscentTraceThrow
    {
        /// <summary>
        /// Reads Item's lastThrownCharacter field through a cached field reference.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Item, Character> Thrower = HarmonyLib.AccessTools.FieldRefAccess<Item, Character>("lastThrownCharacter");

        private static void Postfix(Item __instance)
        {
            try
            {
                Character local = Character.localCharacter;
                // Counts only throws by the local character of items that carry WarpOnThrow.
                if (local != null && Thrower(__instance) == local && __instance.GetComponent<Peak.WarpOnThrow>() != null)
                {
                    FinalAscentTrace.Thrown();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
    internal static class FinalAscentTraceRevive
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                FinalAscentTraceCause.Begin("revive");
                FinalAscentTrace.Revived(__instance);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finalizers run even if the original method throws, so the label is cleared in every
        /// case.
        /// </summary>
        private static void Finalizer()
        {
            FinalAscentTraceCause.End();
        }
    }

    [HarmonyPatch(typeof(Character), "TryCheckpoint")]
    internal static class FinalAscentTraceCheckpoint
    {
        private static void Prefix()
        {
            try
            {
                FinalAscentTraceCause.Begin("checkpoint");
            }
            catch (Exception)
            {
            }
        }

        private static void Finalizer()
        {
            FinalAscentTraceCause.End();
        }
    }

    [HarmonyPatch(typeof(Action_WarpToRandomPlayer), "RunAction")]
    internal static class FinalAscentTraceCompass
    {
        private static void Prefix()
        {
            FinalAscentTraceCause.Begin("compass");
        }

        private static void Finalizer()
        {
            FinalAscentTraceCause.End();
        }
    }

    [HarmonyPatch(typeof(Peak.WarpOnThrow), "OnCollisionEnter")]
    internal static class FinalAscentTraceWarpItem
    {
        private static void Prefix()
        {
            FinalAscentTraceCause.Begin("warpitem");
        }

        private static void Finalizer()
        {
            FinalAscentTraceCause.End();
        }
    }

    [HarmonyPatch(typeof(MapHandler), "JumpToSegmentLogic")]
    internal static class FinalAscentTraceSegment
    {
        private const Segment Nadir = (Segment)6;

        private static void Prefix(Segment newSegment)
        {
            try
            {
                // The label is "cheatcompass" when the jump happens during
                // Action_WarpToBiome.RunAction, whose patch raises Active for that span.
                FinalAscentTrace.GroupWarp(FinalAscentTraceCheatCompass.Active ? "cheatcompass" : "segment");
                if (newSegment == Nadir)
                {
                    FinalAscentDailyRun.NadirReached();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(Action_WarpToBiome), "RunAction")]
    internal static class FinalAscentTraceCheatCompass
    {
        /// <summary>
        /// Set only while Action_WarpToBiome.RunAction runs and cleared by its finalizer.
        /// </summary>
        internal static bool Active;

        private static void Prefix()
        {
            Active = true;
        }

        private static void Finalizer()
        {
            Active = false;
        }
    }

    [HarmonyPatch(typeof(RescueHook), "FixedUpdate")]
    internal static class FinalAscentTraceHook
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<RescueHook, bool> Pulling = HarmonyLib.AccessTools.FieldRefAccess<RescueHook, bool>("isPulling");
        private static readonly HarmonyLib.AccessTools.FieldRef<RescueHook, Character> Target = HarmonyLib.AccessTools.FieldRefAccess<RescueHook, Character>("targetPlayer");

        private static void Postfix(RescueHook __instance)
        {
            try
            {
                Character local = Character.localCharacter;
                if (local != null && Pulling(__instance))
                {
                    // The pull counts whether the local character is being pulled or is holding
                    // the hook.
                    if (Target(__instance) == local || __instance.playerHoldingItem == local)
                    {
                        FinalAscentTrace.HookedNow();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
    internal static class FinalAscentModLogLoss
    {
        private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, out float __state)
        {
            // Harmony carries __state from this prefix to the postfix, so After receives the value
            // captured before the subtraction.
            __state = FinalAscentModLogStatus.Before(__instance, statusType);
        }

        private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float __state)
        {
            FinalAscentModLogStatus.After(__instance, statusType, __state);
        }
    }

}
