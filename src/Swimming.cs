using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// -- Life. --

// A blow that stuns at least two seconds knocks the ball out as well. Less than that - a stumble, a
// shove - is ignored.
[HarmonyPatch]
internal static class FinalAscentBallKnock
{
    // The RPC methods are looked up by name; whatever is missing is simply not patched.
    private static readonly List<MethodBase> Found = FinalAscentBallRules.Rpcs("RPCA_Fall", true);
    /// <summary>
    /// Prepare returns false when no RPC was found, and Harmony then skips this class instead of
    /// failing on an empty target list.
    /// </summary>
    private static bool Prepare() { return Found.Count > 0; }
    private static IEnumerable<MethodBase> TargetMethods() { return Found; }
    private static void Postfix(Character __instance, float seconds)
    {
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        // Stuns shorter than two seconds do not knock the ball out. During an avalanche freeze the
        // knockout is skipped altogether.
        if (ball != null && ball.Who == __instance && seconds >= 2f
            && !FinalAscentAvalanche.Frozen)   // nothing feels the slam; the freeze time stays intact
            ball.Knock(seconds);
    }
}

// Getting back up is the game's own timer ending.
[HarmonyPatch]
internal static class FinalAscentBallUnKnock
{
    private static readonly List<MethodBase> Found = FinalAscentBallRules.Rpcs("RPCA_UnFall", false);
    private static bool Prepare() { return Found.Count > 0; }
    private static IEnumerable<MethodBase> TargetMethods() { return Found; }
    private static void Postfix(Character __instance)
    {
        FinalAscentBallBody ball = FinalAscentBallBody.Local;
        // Zero seconds clears any knockout still in progress, even if the ball's own timer has not
        // run out.
        if (ball != null && ball.Who == __instance) ball.Knock(0f);   // whatever is still left of a knockout is lifted
    }
}

// The water movement modifier is handed to the ball, together with the water zone currently
// updating its characters.
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.SetWaterMovementModifier))]
internal static class FinalAscentBallWade
{
    private static void Prefix(CharacterMovement __instance, float movement)
    {
        // Water is null outside a zone's UpdateCharacters call, so a modifier set from anywhere
        // else comes with no zone.
        FinalAscentBallBody.Wade(__instance, movement, FinalAscentBallRules.Water);
    }
}

// Remembers which water zone is updating its characters, for the duration of that call.
[HarmonyPatch]
internal static class FinalAscentBallWaterZone
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(WaterZone), "UpdateCharacters");
    }
    /// <summary>
    /// Returns false on a game build without UpdateCharacters, so the patch is skipped rather than
    /// aimed at a null method.
    /// </summary>
    private static bool Prepare() { return TargetMethod() != null; }
    private static void Prefix(WaterZone __instance) { FinalAscentBallRules.Water = __instance; }
    private static Exception Finalizer(Exception __exception)
    {
        // Clearing in the finalizer means Water never points at a zone after its update, even one
        // that threw.
        FinalAscentBallRules.Water = null;
        return __exception;
    }
}
