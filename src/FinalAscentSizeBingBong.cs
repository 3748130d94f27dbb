using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Pitches the Bing Bong's answer to the size of whoever holds it.
/// </summary>
[HarmonyPatch(typeof(Action_AskBingBong), "Ask")]
internal static class FinalAscentSizeBingBong
{
    static void Postfix(Action_AskBingBong __instance)
    {
        // Without an audio source there is nothing to pitch; an item that nobody holds gets a null
        // holder, which Like maps to pitch 1.
        if (__instance.source == null) return;
        var item = __instance.GetComponent<Item>();
        var holder = item != null ? item.holderCharacter : null;
        __instance.source.pitch = FinalAscentVoicePitch.Like(holder);
    }
}
