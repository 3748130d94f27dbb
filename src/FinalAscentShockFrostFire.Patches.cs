/*
 * Flags AddStatus calls made while a registered cold source is running its emitter, field,
 * collision or climb hook, and hands those calls to FinalAscentShockFrostFire. Four prefix and
 * finalizer pairs raise the shared Inside counter on entry and lower it on exit. While Inside is
 * positive, the AddStatus prefix asks Book whether to claim the call. If it does, the prefix opens
 * three scopes, which the finalizer closes before reporting the amount. A runner component calls
 * Frame each Update and times it.
 */
using System;
using Peak;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentShockFrostFireRunner : MonoBehaviour
    {
        private void Update()
        {
            // The start time is taken before the try, so the probe timing covers frames that throw
            // as well as frames that finish.
            long t = FinalAscentShockFrostProbe.Now;
            try
            {
                FinalAscentShockFrostFire.Frame();
            }
            catch (Exception e)
            {
                TrueFinalAscent.Plugin.Log.LogWarning("[FinalAscent] Flash Freeze: fire frame threw: " + e.Message);
                // Disabling the component stops further Update calls, so a failing frame is logged
                // once rather than every frame.
                enabled = false;
            }
            FinalAscentShockFrostProbe.Add(3, t);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    internal static class FinalAscentShockFrostFireBook
    {
        /// <summary>
        /// Carries state from Prefix to Finalizer; the default Open of false makes the finalizer do
        /// nothing.
        /// </summary>
        internal struct Scopes { internal bool Open; internal FinalAscentWeatherApi.SourceScope Source; internal FinalAscentWeatherHarm.OwnScope Own; internal FinalAscentShockFrost.BankScope Bank; }
        private static bool Prepare()
        {
            // Prepare runs when Harmony applies this patch, so Wire is called first; returning
            // true always applies the patch.
            FinalAscentShockFrost.Wire();
            return true;
        }
        /// <summary>
        /// Priority First + 1 runs this prefix ahead of even First-priority prefixes.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First + 1)]
        private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount, out Scopes __state)
        {
            __state = default;
            if (FinalAscentShockFrostFire.Inside <= 0) { return; }
            // Book may rewrite amount through the ref; if it returns false the call passes through
            // unclaimed.
            if (!FinalAscentShockFrostFire.Book(__instance, statusType, ref amount)) { return; }
            __state.Open = true;
            __state.Source = FinalAscentWeatherApi.From("shockfrost");
            __state.Own = FinalAscentWeatherHarm.Own();
            // Scopes open as source, own, bank; the finalizer disposes them bank, own, source, the
            // reverse of that order.
            __state.Bank = FinalAscentShockFrost.Banked();
        }
        /// <summary>
        /// A finalizer rather than a postfix, so the scopes are closed even when AddStatus throws.
        /// </summary>
        private static void Finalizer(Scopes __state, float amount, bool __result)
        {
            if (!__state.Open) { return; }
            __state.Bank.Dispose();
            __state.Own.Dispose();
            __state.Source.Dispose();
            if (__result) { FinalAscentShockFrostFire.Booked(amount); }
        }
    }

    internal static class FinalAscentShockFrostFireScope
    {
        /// <summary>
        /// Shelf values tell Spot which of the four hooks saw the component.
        /// </summary>
        internal const int EmitterShelf = 0;
        internal const int FieldShelf = 1;
        internal const int CollisionShelf = 2;
        internal const int ClimbShelf = 3;

        internal static void Enter(Component who, bool runOriginal, int shelf, out bool state)
        {
            // Spotting covers every instance passing through a hook, whether or not it is a cold
            // source.
            if (FinalAscentShockFrostFire.Spotting) { FinalAscentShockFrostFire.Spot(who, shelf); }
            // When __runOriginal is false, an earlier prefix skipped the original, so the counter
            // is left alone.
            state = runOriginal && FinalAscentShockFrost.ColdSources.Count > 0 && FinalAscentShockFrost.ColdSources.Contains(who);
            // A counter rather than a flag, so nested hooks each undo only their own step.
            if (state) { FinalAscentShockFrostFire.Inside++; }
        }

        internal static void Leave(bool state)
        {
            // The zero floor keeps Inside from going negative.
            if (state && FinalAscentShockFrostFire.Inside > 0) { FinalAscentShockFrostFire.Inside--; }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(StatusEmitter), nameof(StatusEmitter.Update))]
    internal static class FinalAscentShockFrostFireEmitter
    {
        /// <summary>
        /// Last priority lets __runOriginal reflect every other prefix's decision.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix(StatusEmitter __instance, bool __runOriginal, out bool __state)
        {
            FinalAscentShockFrostFireScope.Enter(__instance, __runOriginal, FinalAscentShockFrostFireScope.EmitterShelf, out __state);
        }

        /// <summary>
        /// Lowers Inside even when Update throws.
        /// </summary>
        private static void Finalizer(bool __state) { FinalAscentShockFrostFireScope.Leave(__state); }
    }

    [HarmonyLib.HarmonyPatch(typeof(StatusFieldBase), "Update")]
    internal static class FinalAscentShockFrostFireField
    {
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix(StatusFieldBase __instance, bool __runOriginal, out bool __state)
        {
            FinalAscentShockFrostFireScope.Enter(__instance, __runOriginal, FinalAscentShockFrostFireScope.FieldShelf, out __state);
        }

        /// <summary>
        /// Same pairing as the emitter patch, for status fields.
        /// </summary>
        private static void Finalizer(bool __state) { FinalAscentShockFrostFireScope.Leave(__state); }
    }

    [HarmonyLib.HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.Collide))]
    internal static class FinalAscentShockFrostFireCollide
    {
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix(CollisionModifier __instance, bool __runOriginal, out bool __state)
        {
            FinalAscentShockFrostFireScope.Enter(__instance, __runOriginal, FinalAscentShockFrostFireScope.CollisionShelf, out __state);
        }

        private static void Finalizer(bool __state) { FinalAscentShockFrostFireScope.Leave(__state); }
    }

    [HarmonyLib.HarmonyPatch(typeof(ClimbModifierSurface), "OnClimb")]
    internal static class FinalAscentShockFrostFireClimb
    {
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix(ClimbModifierSurface __instance, bool __runOriginal, out bool __state)
        {
            FinalAscentShockFrostFireScope.Enter(__instance, __runOriginal, FinalAscentShockFrostFireScope.ClimbShelf, out __state);
        }

        /// <summary>
        /// Same pairing, for climbable surfaces.
        /// </summary>
        private static void Finalizer(bool __state) { FinalAscentShockFrostFireScope.Leave(__state); }
    }
}
