using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Peak.Afflictions;
using System;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent;

// Marks causes that come from outside this mod (jetpack, lava, warps, ...) so the
// status log can attribute what they change. Short-lived flags last one second.
[HarmonyPatch(typeof(CharacterMovement), "JetpackRPC")]
internal static class FinalAscentTraceJetpack
{
    static readonly AccessTools.FieldRef<CharacterMovement, Character> Owner =
        AccessTools.FieldRefAccess<CharacterMovement, Character>("character");

    static void Postfix(CharacterMovement __instance, float fuel)
    {
        try {
            Character c = __instance != null ? Owner(__instance) : null;
            // Only firing with fuel and only the local player's own jetpack open the one-second
            // window.
            if (fuel > 0f && c != null && c.IsLocal) {
                FinalAscentTrace.JetUntil = Time.time + 1f;
            }
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

[HarmonyPatch(typeof(Lava), "DoEffects")]
internal static class FinalAscentTraceLava
{
    static readonly Func<Lava, Vector3, bool> Outside =
        AccessTools.MethodDelegate<Func<Lava, Vector3, bool>>(
            AccessTools.Method(typeof(Lava), "OutsideBounds"));

    static void Prefix(Lava __instance)
    {
        try {
            Character c = Character.localCharacter;
            Vector3 center = c != null ? FinalAscentBallRules.LavaCenter(c) : Vector3.zero;
            // Contact only counts inside the lava bounds and when the character's lower half
            // reaches the surface. With center.y 10 and size 2, the bottom is at 9, so lava at 9.5
            // counts and lava at 8.5 does not.
            if (__instance != null && c != null && !Outside(__instance, center)
                && center.y - 0.5f * FinalAscentSizeRange.Local() <= __instance.transform.position.y) {
                FinalAscentTrace.LavaUntil = Time.time + 1f;
            }
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

/// <summary>
/// Every affliction added to the local character, entered with its lengths.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction", typeof(Affliction), typeof(bool))]
internal static class FinalAscentTraceBoost
{
    static void Postfix(CharacterAfflictions __instance, Affliction affliction)
    {
        try {
            Character before = __instance != null ? __instance.character : null;
            // Afflictions added while the character is being carried are not recorded.
            if (affliction == null || before == null || !before.IsLocal
                || before.data == null || before.data.isCarried) { return; }
            // Only these two affliction types carry a climb delay; every other type passes 0.
            float climb = affliction is Affliction_InfiniteStamina e ? e.climbDelay
                        : affliction is Affliction_FasterBoi f ? f.climbDelay : 0f;
            FinalAscentTrace.Boosted(affliction.GetAfflictionType(), affliction.totalTime, climb);
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

[HarmonyPatch(typeof(Character), "WarpPlayer")]
internal static class FinalAscentTraceWarp
{
    /// <summary>
    /// Every warp on a character, before the warp itself runs.
    /// </summary>
    static void Prefix(Character __instance, Vector3 position)
    {
        try {
            FinalAscentTrace.Warped(__instance, position);
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

/// <summary>
/// Marks the cause of a warp while the method that causes it runs.
/// </summary>
internal static class FinalAscentTraceCause
{
    /// <summary>
    /// Cause holds a single value and does not nest. Every End sets it back to null, even if an
    /// outer Begin is still active.
    /// </summary>
    internal static void Begin(string cause) { FinalAscentTrace.Cause = cause; }
    internal static void End() { FinalAscentTrace.Cause = null; }
}

[HarmonyPatch(typeof(Item), "RPC_SetThrownData")]
internal static class FinalAscentTraceThrow
{
    static readonly AccessTools.FieldRef<Item, Character> Thrower =
        AccessTools.FieldRefAccess<Item, Character>("lastThrownCharacter");

    /// <summary>
    /// A warp item thrown by the local character.
    /// </summary>
    static void Postfix(Item __instance)
    {
        try {
            Character c = Character.localCharacter;
            if (c != null && Thrower(__instance) == c && __instance.GetComponent<Peak.WarpOnThrow>() != null) {
                FinalAscentTrace.Thrown();
            }
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

[HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
internal static class FinalAscentTraceRevive
{
    static void Prefix(Character __instance)
    {
        try {
            // Begin comes before Revived so the revive, and any warp it triggers, already sees
            // "revive" as the cause.
            FinalAscentTraceCause.Begin("revive");
            FinalAscentTrace.Revived(__instance);
        }
        catch (Exception) { /* diagnostics only */ }
    }

    /// <summary>
    /// A Finalizer runs even when the original method throws, so the cause never stays set after a
    /// failed revive.
    /// </summary>
    static void Finalizer() { FinalAscentTraceCause.End(); }
}

[HarmonyPatch(typeof(Character), "TryCheckpoint")]
internal static class FinalAscentTraceCheckpoint
{
    static void Prefix()
    {
        try {
            FinalAscentTraceCause.Begin("checkpoint");
        }
        catch (Exception) { /* diagnostics only */ }
    }

    static void Finalizer() { FinalAscentTraceCause.End(); }
}

[HarmonyPatch(typeof(Action_WarpToRandomPlayer), "RunAction")]
internal static class FinalAscentTraceCompass
{
    static void Prefix()
    {
        FinalAscentTraceCause.Begin("compass");
    }

    static void Finalizer() { FinalAscentTraceCause.End(); }
}

[HarmonyPatch(typeof(Peak.WarpOnThrow), "OnCollisionEnter")]
internal static class FinalAscentTraceWarpItem
{
    static void Prefix()
    {
        FinalAscentTraceCause.Begin("warpitem");
    }

    static void Finalizer() { FinalAscentTraceCause.End(); }
}

[HarmonyPatch(typeof(MapHandler), "JumpToSegmentLogic")]
internal static class FinalAscentTraceSegment
{
    static void Prefix(Segment newSegment)
    {
        try {
            // Active is only true while Action_WarpToBiome.RunAction runs, so segment jumps made
            // from inside it are logged as "cheatcompass".
            FinalAscentTrace.GroupWarp(FinalAscentTraceCheatCompass.Active ? "cheatcompass" : "segment");
            if (newSegment == Segment.Caldera) {
                FinalAscentDailyRun.NadirReached();
            }
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

/// <summary>
/// Marks a segment jump made through Action_WarpToBiome while it runs.
/// </summary>
[HarmonyPatch(typeof(Action_WarpToBiome), "RunAction")]
internal static class FinalAscentTraceCheatCompass
{
    internal static bool Active;
    static void Prefix() { Active = true; }
    static void Finalizer() { Active = false; }
}

[HarmonyPatch(typeof(RescueHook), "FixedUpdate")]
internal static class FinalAscentTraceHook
{
    static readonly AccessTools.FieldRef<RescueHook, bool> Pulling =
        AccessTools.FieldRefAccess<RescueHook, bool>("isPulling");

    static readonly AccessTools.FieldRef<RescueHook, Character> Target =
        AccessTools.FieldRefAccess<RescueHook, Character>("targetPlayer");

    static void Postfix(RescueHook __instance)
    {
        try {
            Character c = Character.localCharacter;
            if (c != null && Pulling(__instance)
                && (Target(__instance) == c || __instance.playerHoldingItem == c)) {
                FinalAscentTrace.HookedNow();
            }
        }
        catch (Exception) { /* diagnostics only */ }
    }
}

/// <summary>
/// Status losses, recorded before and after SubtractStatus.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
internal static class FinalAscentModLogLoss
{
    /// <summary>
    /// Harmony hands __state from Prefix to Postfix, so After receives the value read before
    /// SubtractStatus ran.
    /// </summary>
    static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, out float __state)
    {
        __state = FinalAscentModLogStatus.Before(__instance, statusType);
    }

    static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float __state)
    {
        FinalAscentModLogStatus.After(__instance, statusType, __state);
    }
}

[HarmonyPatch(typeof(CharacterData), "SetPetrify")]
internal static class FinalAscentModLogPetrify
{
    /// <summary>
    /// Petrification is only tracked for the local character while FinalAscentTrace.Noting is set.
    /// Otherwise -1 is stored, and Postfix treats any negative value as "skip".
    /// </summary>
    static void Prefix(CharacterData __instance, out int __state)
    {
        __state = FinalAscentTrace.Noting && Character.localCharacter != null
               && Character.localCharacter.data == __instance
                ? __instance.petrifyAmount : -1;
    }

    static void Postfix(CharacterData __instance, int __state)
    {
        if (__state < 0) { return; }
        try {
            // The detail is only attached when SetPetrify runs inside TryCheckpoint, whose Prefix
            // and Finalizer set and clear Cause.
            string detail = FinalAscentTrace.Cause == "checkpoint"
                ? "checkpoint" : null;
            FinalAscentModLog.Changed(CharacterAfflictions.STATUSTYPE.Curse,
                (__instance.petrifyAmount - __state) / 100f, detail);
        }
        catch (Exception) { /* diagnostics only */ }
    }
}
