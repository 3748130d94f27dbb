/*
 * Widens the game's zone-protection check during darkness: when the original answer is false and
 * no ghost ball movement update is running, a character inside any torch cone counts as protected.
 */
using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    // Counts a character as protected when a lit beam reaches her.
    [HarmonyPatch(typeof(GloomSafeZone), nameof(GloomSafeZone.CharacterProtectedFromStatus),
        new[] { typeof(Character), typeof(GloomSafeZone), typeof(float) },
        new[] { ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class FinalAscentLitByOthersPatch
    {
        private static void Postfix(Character character, ref bool __result, ref float distanceFromZone)
        {
            if (__result || character == null || FinalAscentGhostBallScope.Inside || FinalAscentDarkSky.Lift <= 0f)
            {
                return;
            }
            float away;
            if (!FinalAscentTorches.LitBy(character.Center, out away)) { return; }
            __result = true;
            // The reported distance becomes the distance from that beam's origin, not from a safe
            // zone.
            distanceFromZone = away;
        }
    }
}
