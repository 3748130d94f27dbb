/*
 * Carries body visuals over to the ball through Harmony patches. A status pulse is passed to
 * FinalAscentBallBody.Pulse, and shield-affliction updates raise FinalAscentBallRules.Shielding
 * while they run. For a ball, the chicken change is skipped and every pack visual is hidden.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// A status pulse on the body also shows on its ball.
[HarmonyPatch(typeof(CharacterCustomization), "PulseStatus")]
internal static class FinalAscentBallGlow
{
    private static void Postfix(CharacterCustomization __instance, Color c, float intensity)
    {
        if (FinalAscentBallBody.AnyRolling) FinalAscentBallBody.Pulse(__instance, c, intensity);
    }
}

// The shield afflictions are counted while they update their networked effect.
[HarmonyPatch]
internal static class FinalAscentBallShieldGlow
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase[] all =
        {
            AccessTools.Method(typeof(Peak.Afflictions.Affliction_Sunscreen), "UpdateEffectNetworked"),
            AccessTools.Method(typeof(Peak.Afflictions.Affliction_Invincibility), "UpdateEffectNetworked"),
            AccessTools.Method(typeof(Peak.Afflictions.Affliction_BingBongShield), "UpdateEffectNetworked"),
        };
        // AccessTools.Method gives null for a method this build lacks; skipping it still lets the
        // other shields be patched.
        foreach (MethodBase one in all)
            if (one != null) yield return one;
    }
    /// <summary>
    /// __state marks that this prefix really raised the counter.
    /// </summary>
    private static void Prefix(out bool __state)
    {
        __state = true;
        FinalAscentBallRules.Shielding++;
    }
    /// <summary>
    /// The finalizer runs even when the method throws, so each raise is matched by one lowering and
    /// Shielding returns to its earlier value. If the prefix never ran, __state stays false and
    /// nothing is taken off.
    /// </summary>
    private static Exception Finalizer(bool __state, Exception __exception)
    {
        if (__state) FinalAscentBallRules.Shielding--;
        return __exception;
    }
}

// A ball does not turn into a chicken.
[HarmonyPatch(typeof(CharacterCustomization), "BecomeChicken")]
internal static class FinalAscentBallNoChicken
{
    private static bool Prefix(CharacterCustomization __instance)
    {
        return !FinalAscentBallRules.Ball(__instance);
    }
}

// Every pack on a ball's back is hidden.
[HarmonyPatch(typeof(CharacterBackpackHandler), "LateUpdate")]
internal static class FinalAscentBallNoBackpack
{
    private static bool Prefix(CharacterBackpackHandler __instance)
    {
        // Skipping the game's LateUpdate for a ball stops it from showing the packs again on every
        // frame.
        if (!FinalAscentBallBody.AnyRolling || !FinalAscentBallRules.Ball(__instance)) return true;
        Hide(__instance.backpackVisuals);
        Hide(__instance.fannypackVisuals);
        Hide(__instance.jetpackVisuals);
        Hide(__instance.rocketpackVisuals);
        if (__instance.rocketPackFuse != null && __instance.rocketPackFuse.activeSelf)
            __instance.rocketPackFuse.SetActive(false);
        return false;
    }
    private static void Hide(BackpackOnBackVisuals one)
    {
        if (one != null) one.SetViewActive(false);
    }
}
