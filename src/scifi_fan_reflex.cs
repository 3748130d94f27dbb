using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// Stamina in both sizes: a grown body spends more and recovers slower, a
// shrunk one spends less and recovers faster. Recovery is only scaled while
// `UpdateVariablesFixed` is running (`Resting`).
internal static class FinalAscentSizeStamina
{
    // Cost factor at full mini size.
    internal const float MiniCosts = 0.8f;

    // Recovery factor at full mini size.
    internal const float MiniRegen = 1.75f;

    // How many `UpdateVariablesFixed` calls are running right now.
    internal static int Resting;

    // The drain half: unchanged at normal size.
    internal static float Costs(Character who)
    {
        if (!FinalAscentSizeBody.Any || who == null) return 1f;
        float grown = FinalAscentSizeBody.Grown(who);
        // Grown is checked first, so a body reporting both grown and shrunk counts as grown.
        if (grown > 0f) return Mathf.Lerp(1f, 1.15f, grown);
        return Mathf.Lerp(1f, MiniCosts, FinalAscentSizeBody.Shrunk(who));
    }

    // The regeneration half over all three sizes.
    internal static float Regen(Character who)
    {
        if (!FinalAscentSizeBody.Any || who == null) return 1f;
        float grown = FinalAscentSizeBody.Grown(who);
        // At full mega recovery is halved, and at full mini it is 1.75 times faster.
        if (grown > 0f) return Mathf.Lerp(1f, 0.5f, grown);
        return Mathf.Lerp(1f, MiniRegen, FinalAscentSizeBody.Shrunk(who));
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
internal static class FinalAscentSizeEffort
{
    static void Prefix(Character __instance, ref float usage)
    {
        usage *= FinalAscentSizeStamina.Costs(__instance);
    }
}

// Marks the time spent inside `UpdateVariablesFixed`, also when it throws.
[HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
internal static class FinalAscentSizeRestMark
{
    /// <summary>
    /// A counter instead of a flag, so nested or re-entered calls still balance.
    /// </summary>
    static void Prefix() { FinalAscentSizeStamina.Resting++; }

    static System.Exception Finalizer(System.Exception __exception)
    {
        // The finalizer always runs, so the count drops even when the method throws; the exception
        // is passed on.
        FinalAscentSizeStamina.Resting--;
        return __exception;
    }
}

[HarmonyPatch(typeof(Character), "AddStamina")]
internal static class FinalAscentSizeRest
{
    static void Prefix(Character __instance, ref float add)
    {
        // Stamina added outside the regular update, for example by items, is not scaled.
        if (FinalAscentSizeStamina.Resting > 0)
            add *= FinalAscentSizeStamina.Regen(__instance);
    }
}
