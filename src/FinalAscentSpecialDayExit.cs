/*
 * While Final Ascent is active, the prefix tracks which special day zones hold the observed
 * character, resets a zone's blend on the frame the character leaves it, and zeroes the sun and
 * sky blends when no zone holds them. The postfix, inside the Summit zone during a chain build,
 * scales down the colour of other local zone lights by the character's depth into the Summit.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Leaving a special day zone resets its blend, and outside every zone the special sun
    /// and sky blends are cleared. Near the Summit zone's edge, the lights of other local
    /// zones are dimmed so they fade in only outside it.
    /// </summary>
    [HarmonyPatch(typeof(SpecialDayManager), "Update")]
    internal static class FinalAscentSpecialDayExit
    {
        private static readonly AccessTools.FieldRef<SpecialDayManager, float> LastBlend =
            AccessTools.FieldRefAccess<SpecialDayManager, float>("lastBlendFactor");
        /// <summary>
        /// Zones the observed character was inside on the previous frame, so a leave is noticed
        /// only once.
        /// </summary>
        private static readonly HashSet<SpecialDayZone> Inside = new HashSet<SpecialDayZone>();

        private static void Prefix(SpecialDayManager __instance)
        {
            if (!FinalAscent.Active || !Character.observedCharacter || __instance.zones == null || DayNightManager.instance == null)
                return;

            bool inAny = false;
            foreach (SpecialDayZone zone in __instance.zones)
            {
                if (zone == null) continue;
                if (zone.ObservedCharWithinBounds())
                {
                    inAny = true;
                    Inside.Add(zone);
                }
                else if (Inside.Remove(zone))
                {
                    // The manager's private lastBlendFactor is cleared before the zone is updated
                    // with a blend of zero.
                    LastBlend(__instance) = 0f;
                    __instance.UpdateSpecialDayZone(zone, 0f);
                }
            }

            if (!inAny)
            {
                DayNightManager.instance.specialDaySunBlend = 0f;
                DayNightManager.instance.specialDaySkyBlend = 0f;
            }
        }

        private static void Postfix(SpecialDayManager __instance)
        {
            SpecialDayZone summit = FinalAscentZones.Summit;
            Transform cap = FinalAscentZones.SummitCap;
            if (summit == null || cap == null || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild ||
                !Character.observedCharacter || __instance.zones == null || !summit.ObservedCharWithinBounds())
                return;

            Vector3 centre = Character.observedCharacter.Center;
            float depth = Vector3.Distance(centre, summit.bounds.ClosestPoint(centre));
            // keep is depth over half the blend size, clamped to 0..1: with blendSize 10, a depth
            // of 2 gives 0.4 and any depth of 5 or more gives 1, which changes nothing; a zero
            // blend size gives 0.
            float keep = summit.blendSize > 0f ? Mathf.Clamp01(2f * depth / summit.blendSize) : 0f;
            if (keep >= 1f) return;

            foreach (SpecialDayZone zone in __instance.zones)
            {
                if (zone == null || zone == summit || zone.globalZone) continue;
                if (zone.specialLight == null || !zone.specialLight.enabled || zone.specialLight == summit.specialLight) continue;
                if (zone.transform.IsChildOf(cap)) continue;
                zone.specialLight.color *= keep;
            }
        }
    }
}
