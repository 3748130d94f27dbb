/*
 * Swaps footstep sounds for water steps while a character's feet are in the flood, and for up to
 * 15 seconds after they leave it. Each character's last wet time is kept in WetFeet and pruned
 * every 15 seconds. FinalAscentFlood.MiniStep gets the first chance to handle a step; a head under
 * water, or the game's own isInWater, keeps the original step.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
    internal static class FinalAscentFloodSteps
    {
        private static readonly AccessTools.FieldRef<FootStepPlayer, Character> Who =
            AccessTools.FieldRefAccess<FootStepPlayer, Character>("character");
        private static readonly AccessTools.FieldRef<FootStepPlayer, bool> Stepped =
            AccessTools.FieldRefAccess<FootStepPlayer, bool>("t");

        internal const int WaterStep = 10;
        private const float Squelch = 15f;
        private const float Ankle = 0.2f;
        private static readonly Dictionary<int, float> WetFeet = new Dictionary<int, float>();
        private static float _pruneAt;

        /// <summary>
        /// The patch is applied only when both private fields exist.
        /// </summary>
        private static bool Prepare() =>
            AccessTools.Field(typeof(FootStepPlayer), "character") != null &&
            AccessTools.Field(typeof(FootStepPlayer), "t") != null;

        private static bool Prefix(FootStepPlayer __instance)
        {
            // With the flood off and no wet feet left, steps cost nothing extra.
            if (!FinalAscentFlood.Active && WetFeet.Count == 0) { return true; }

            if (Time.time >= _pruneAt)
            {
                _pruneAt = Time.time + Squelch;
                List<int> dry = null;
                foreach (var pair in WetFeet)
                {
                    if (Time.time - pair.Value <= Squelch) { continue; }
                    (dry ??= new List<int>()).Add(pair.Key);
                }
                if (dry != null)
                {
                    for (var i = 0; i < dry.Count; i++) { WetFeet.Remove(dry[i]); }
                }
            }

            var who = Who(__instance);
            if (who == null || who.data == null || who.data.isInWater || __instance.surfaceLookup == null) { return true; }

            // When MiniStep handles the step, the feet count as wet and the original is skipped.
            if (FinalAscentFlood.MiniStep(who, __instance))
            {
                WetFeet[who.GetInstanceID()] = Time.time;
                Stepped(__instance) = true;
                return false;
            }

            // Grounded characters are tested 0.2 above the ground point, others at the foot
            // transform.
            var ground = who.data.isGrounded ? who.data.groundPos + Vector3.up * Ankle : __instance.transform.position;
            var id = who.GetInstanceID();
            if (FinalAscentFlood.Covers(ground))
            {
                WetFeet[id] = Time.time;
                if (FinalAscentFlood.Covers(who.Head)) { return true; }
            }
            else if (WetFeet.TryGetValue(id, out var at))
            {
                var keep = Time.time - at;
                if (keep > Squelch) { WetFeet.Remove(id); return true; }
                // The chance of a normal step rises with time out of the water: 3 seconds out
                // gives 20 percent normal and 80 percent water steps.
                if (Random.value < keep / Squelch) { return true; }
            }
            else { return true; }

            // Plays step type 10 at the foot and sets t to true, since the original is skipped.
            __instance.surfaceLookup.PlayStep(__instance.transform.position, WaterStep, __instance.audioSourceOverride);
            Stepped(__instance) = true;
            return false;
        }
    }
}
