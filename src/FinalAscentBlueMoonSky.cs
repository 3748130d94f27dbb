/*
 * Harmony prefix and postfix around DayNightManager.UpdateCycle pull the moon, sun and three
 * global sky colors toward a blue night look. The prefix eases two weights each frame: Lift toward
 * 1 at night while Wanted, and Harvest toward the held harvest flag. The postfix then blends the
 * current lighting toward the blue or warm targets by those weights. While Wanted and the applied
 * weather is "moon", the prefix overwrites any value set by Mark.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Blue Moon night: the moon burns brighter and the sky turns blue at
    /// every level; at Extreme it also tints warm.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), nameof(DayNightManager.UpdateCycle))]
    static class FinalAscentBlueMoonSky
    {
        const float Glowing = 7.5f;
        static readonly Color Moonlight = new(0.525f, 0.648f, 0.875f, 1f);
        static readonly Color SkyHigh = new(0.066f, 0.114f, 0.254f, 1f);
        static readonly Color SkyMid = new(0.118f, 0.188f, 0.363f, 1f);
        static readonly Color SkyLow = new(0.184f, 0.284f, 0.477f, 1f);
        static readonly Color HarvestLight = new(1.0f, 0.66f, 0.36f, 1f);
        static readonly Color HarvestHigh = new(0.25f, 0.11f, 0.04f, 1f);
        static readonly Color HarvestMid = new(0.42f, 0.2f, 0.07f, 1f);
        static readonly Color HarvestLow = new(0.62f, 0.33f, 0.12f, 1f);
        static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

        const float FadeSeconds = 6f;
        internal static bool Wanted;
        internal static float Lift;
        static void Prefix(DayNightManager __instance)
        {
            // Only night counts, meaning isDay below 0.5.
            bool target = Wanted && __instance.isDay < 0.5f;
            // A step of deltaTime/6 makes a full fade take 6 s; at 60 fps Lift moves about 0.0028
            // a frame.
            Lift = Mathf.MoveTowards(Lift, target ? 1f : 0f, Time.deltaTime / FadeSeconds);
            if (Wanted && FinalAscentWeather.Applied == "moon")
                _harvestHeld = FinalAscentWeather.AppliedExtreme;
            else if (!Wanted && Lift <= 0f)
                _harvestHeld = false;
            // Harvest fades over 2 s.
            Harvest = Mathf.MoveTowards(Harvest, _harvestHeld ? 1f : 0f, Time.deltaTime / HarvestFade);
        }

        internal static bool Harvesting => _harvestHeld;

        /// <summary>
        /// Sets the harvest look directly.
        /// </summary>
        internal static void Mark(bool harvest)
        {
            _harvestHeld = harvest;
        }

        const float HarvestFade = 2f;
        internal static float Harvest;
        static bool _harvestHeld;

        static void Postfix(DayNightManager __instance)
        {
            // At Lift 0 the game's lighting is left untouched.
            if (Lift <= 0f || __instance.moon == null)
                return;
            // Example: intensity 3 at Lift 0.5 gives 5.25. The intensity is only ever raised, so a
            // moon already above 7.5 keeps its value.
            float glow = Mathf.Lerp(__instance.moon.intensity, Glowing, Lift);
            if (glow > __instance.moon.intensity)
                __instance.moon.intensity = glow;
            Color tint = Color.Lerp(Moonlight, HarvestLight, Harvest);
            __instance.moon.color = Color.Lerp(__instance.moon.color, tint, Lift);
            if (__instance.sun != null)
                __instance.sun.color = Color.Lerp(__instance.sun.color, tint, Lift);

            // Each sky band blends from its current global value by Lift, toward blue mixed with
            // warm by Harvest.
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey),
                Color.Lerp(SkyHigh, HarvestHigh, Harvest), Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey),
                Color.Lerp(SkyMid, HarvestMid, Harvest), Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey),
                Color.Lerp(SkyLow, HarvestLow, Harvest), Lift));
        }
    }
}
