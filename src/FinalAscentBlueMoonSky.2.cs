using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentBlueMoonSky
    {
        /// <summary>
        /// Target brightness for the blue moon, higher than the red one; the moon is only raised
        /// towards it.
        /// </summary>
        private const float Glowing = 7.5f;

        private static readonly Color Moonlight = new Color(0.525f, 0.648f, 0.875f, 1f);
        private static readonly Color SkyHigh = new Color(0.066f, 0.114f, 0.254f, 1f);
        private static readonly Color SkyMid = new Color(0.118f, 0.188f, 0.363f, 1f);
        private static readonly Color SkyLow = new Color(0.184f, 0.284f, 0.477f, 1f);
        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
        /// <summary>What the turn is meant to do. The effect
        /// itself goes down again over seconds (FadeSeconds) instead of cutting
        /// off.</summary>
        internal static bool Wanted;
        /// <summary>How much of the turn is on right now - 0 day/off, 1 full Blue Moon.</summary>
        internal static float Lift;
        private const float FadeSeconds = 6f;
        private static void Prefix(DayNightManager __instance)
        {
            // Unlike the red moon, there is no start delay; only the night check applies.
            bool wantGlow = Wanted && __instance.isDay < 0.5f;
            // Fades over six seconds, e.g. Lift 0 to 1 in 6 s at any frame rate.
            Lift = Mathf.MoveTowards(Lift, wantGlow ? 1f : 0f, Time.deltaTime / FadeSeconds);
        }
        /// <summary>
        /// Only the amount the effect calls for is pulled towards it. Postfix,
        /// because UpdateCycle writes the sky again around this.
        /// </summary>
        private static void Postfix(DayNightManager __instance)
        {
            // With Lift at zero the vanilla sky and lights are left as they are.
            if (Lift <= 0f || __instance.moon == null) return;
            var moon = __instance.moon;
            float intensity = Mathf.Lerp(moon.intensity, Glowing, Lift);
            if (intensity > moon.intensity) moon.intensity = intensity;
            moon.color = Color.Lerp(moon.color, Moonlight, Lift);
            if (__instance.sun != null) __instance.sun.color = Color.Lerp(__instance.sun.color, Moonlight, Lift);
            // Each sky band is blended from the value UpdateCycle just wrote, so partial Lift
            // gives a partial tint.
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), SkyHigh, Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), SkyMid, Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), SkyLow, Lift));
        }
    }
}
