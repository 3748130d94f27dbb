using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Climbing is slower in a sandstorm: while the storm is rolling, the local
// character's climb speed modifier is scaled by the storm's climb factor for
// the duration of the call and restored afterwards.
[HarmonyPatch(typeof(CharacterClimbing), "GetRequestedPostition")]
internal static class FinalAscentHaboobClimb
{
    // __state: the climb stat this prefix slowed, or negative when it did
    // not touch one.
    private static void Prefix(CharacterClimbing __instance, Character ___character, Photon.Pun.PhotonView ___view, out float __state)
    {
        __state = -1f;
        // Only the local player's own character is slowed.
        if (!FinalAscentHaboob.Rolling || ___view == null || !___view.IsMine ||
            ___character == null || !___character.IsLocal)
        {
            return;
        }

        var slow = FinalAscentHaboob.ClimbFactor(___character);
        // With a factor near 1 nothing is changed, and __state stays negative.
        if (slow >= 0.999f)
        {
            return;
        }

        // Saved before scaling so the finalizer can restore it and the slowdown never compounds
        // across calls.
        __state = __instance.climbSpeedMod;
        __instance.climbSpeedMod *= slow;
    }

    // Restores the climb speed, also when the original method threw.
    private static void Finalizer(CharacterClimbing __instance, float __state)
    {
        if (__state >= 0f)
        {
            __instance.climbSpeedMod = __state;
        }
    }
}
