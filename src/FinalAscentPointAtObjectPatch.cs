using System;
using HarmonyLib;

namespace TrueFinalAscent;

/// <summary>
/// Tolerance patch for the level construction: while the mod is active, an object that fails to align
/// is skipped and generation continues.
/// </summary>
[HarmonyPatch(typeof(Peak.LevelGeneration.PointAtObject), "OnLevelGenFinished")]
internal static class FinalAscentPointAtObjectPatch
{
    static Exception Finalizer(Exception __exception, Peak.LevelGeneration.PointAtObject __instance)
    {
        // With no error, or with the mod off, the exception passes through unchanged.
        if (__exception == null || !FinalAscent.Active) return __exception;
        Plugin.Log.LogWarning($"[FinalAscent] '{(__instance ? __instance.name : "?")}' could not align (" +
            __exception.GetType().Name + ") - skipped, generation continues.");
        // Returning null swallows the exception, so the level generation carries on past this
        // object.
        return null;
    }
}
