/*
 * Harmony hooks around CharacterData.SetPetrify capture the local character's petrify amount
 * before the call and report the difference afterwards as a Curse change.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Peak.Afflictions;
using System;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(CharacterData), "SetPetrify")]
internal static class FinalAscentModLogPetrify
{
    static void Prefix(CharacterData __instance, out int __state)
    {
        // A value of -1 marks "skip" whenever tracing is off or another character is affected.
        __state = FinalAscentTrace.Noting && Character.localCharacter != null
               && Character.localCharacter.data == __instance
                ? __instance.petrifyAmount : -1;
    }

    static void Postfix(CharacterData __instance, int __state)
    {
        if (__state < 0) { return; }
        try {
            string detail = FinalAscentTrace.Cause == "checkpoint"
                ? "checkpoint" : null;
            // Dividing by 100 scales the change: a rise from 250 to 300 reports 0.5.
            FinalAscentModLog.Changed(CharacterAfflictions.STATUSTYPE.Curse,
                (__instance.petrifyAmount - __state) / 100f, detail);
        }
        catch (Exception) { /* diagnostics only */ }
    }
}
