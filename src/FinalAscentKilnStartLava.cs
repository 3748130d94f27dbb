using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// On the master during a chain build, the solo start may keep the kiln's rising lava from reporting ready.
[HarmonyPatch(typeof(LavaRising), nameof(LavaRising.ReadyToStart))]
internal static class FinalAscentKilnStartLava
{
    private static bool _warned;

    private static void Postfix(LavaRising __instance, ref bool __result)
    {
        // Only a ready answer is ever turned to not ready; the hold never makes the lava start
        // early.
        if (!__result || !PhotonNetwork.IsMasterClient || !FinalAscentBuilder.ChainBuild) return;
        try
        {
            if (FinalAscentSolo.KilnStartHolds(__instance)) __result = false;
        }
        catch (Exception e)
        {
            // The warning is logged once per session; afterwards failures leave the vanilla answer
            // silently.
            if (!_warned) { _warned = true; Plugin.Log.LogWarning($"[FinalAscent] Kiln start lava hold: {e.Message} - vanilla decides."); }
        }
    }
}

// After the view IDs are assigned, the start kit's views are checked.
[HarmonyPatch(typeof(FinalAscentViewIDs), nameof(FinalAscentViewIDs.Assign))]
internal static class FinalAscentStartKitViews
{
    private static void Postfix()
    {
        try { FinalAscentStartCamp.VerifyKit(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Start kit: view check failed ({e.Message})."); }
    }
}
