using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// When the local climber finishes using an Early Worm while the Sleeping Fog runs, the bite is
/// counted as a deed of that weather.
/// </summary>
[HarmonyPatch(typeof(Item), "FinishCastPrimary")]
internal static class FinalAscentWormBite
{
    static void Postfix(Item __instance)
    {
        // `Postfix` runs after the game's `FinishCastPrimary`, only while the fog runs and only
        // for Early Worms.
        if (__instance == null || !FinalAscentWeatherApi.Runs("sleepfog")) return;
        if (__instance.GetComponentInChildren<Peak.EarlyWorm>(true) == null) return;
        Character holder = __instance.holderCharacter;
        // Only the client whose own climber used the worm counts the deed, so one bite counts
        // once.
        if (holder != null && holder.IsLocal)
            FinalAscentWeatherApi.Deed("sleepfog", 212, 1f);
    }
}
