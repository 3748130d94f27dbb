/*
 * Harmony postfix on CharacterBalloons.FixedUpdate that, while Pull exceeds 0.01, sets the
 * character's balloonFloatMultiplier to zero.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
    internal static class FinalAscentAntigravFall
    {
        private static void Postfix(CharacterBalloons __instance)
        {
            if (FinalAscentAntigrav.Pull() <= 0.01f || __instance == null)
            {
                return;
            }
            var who = __instance.GetComponent<Character>();
            if (who == null || who.refs is null || who.refs.movement == null)
            {
                return;
            }
            // The multiplier is left alone for a submerged character covered by the flood that
            // does not sink.
            if (FinalAscentAntigrav.Submerged(who) && FinalAscentFlood.Covers(who.Center)
                && !FinalAscentSizeWater.Sinks(who))
            {
                return;
            }
            who.refs.movement.balloonFloatMultiplier = 0f;
        }
    }
}
