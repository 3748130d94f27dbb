using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Tints the sky dome plum and colours the sun and moon with a violet glow,
    /// dimmed by how bright the underlying sky is, as the poison sky rises.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentPoisonSky
    {
        static readonly Color SkyHigh = new Color(0.13f, 0.05f, 0.19f, 1f);
        static readonly Color SkyMid  = new Color(0.23f, 0.09f, 0.31f, 1f);
        static readonly Color SkyLow  = new Color(0.34f, 0.13f, 0.42f, 1f);
        static readonly Color Glow    = new Color(0.86f, 0.58f, 0.98f, 1f);

        static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

        internal static bool  Wanted;
        internal static float Lift;

        // How bright the underlying sky is against the plum one.
        static float Daylight = 1f;

        // The sky is also held after the fog disperses, until the bombs are
        // scattered and the linger is over.
        internal static bool Full => Lift >= 1f;
        internal static bool Holding;

        // The sky takes this long to rise or fall.
        const float FadeSeconds = 4f;

        const float Gloom = 0.68f;

        static float Lum(Color c) => c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;

        static Color Dim(Color c, float by) => new Color(c.r * by, c.g * by, c.b * by, c.a);

        static void Prefix()
        {
            // Rise while wanted or held, fall otherwise.
            bool wanted = Wanted || Holding;
            // Lift moves by at most one quarter per second, so a full rise or fall takes
            // FadeSeconds.
            Lift = Mathf.MoveTowards(Lift, wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
        }

        static void Postfix(DayNightManager __instance)
        {
            // At zero Lift nothing is painted, leaving the game's sky untouched.
            if (Lift <= 0f) return;

            // The brightness, read off the underlying dome before it is painted over.
            Color ice = Shader.GetGlobalColor(LowKey);
            // Daylight compares the game's own bottom colour with the plum bottom colour, so a
            // dark night sky also darkens the plum tint.
            float backdrop = Lum(SkyLow);
            // The guard avoids dividing by a near-zero brightness; Clamp01 keeps the ratio within
            // 0 to 1.
            Daylight = backdrop > 0.0001f ? Mathf.Clamp01(Lum(ice) / backdrop) : 1f;
            // Even in full daylight the tint is held at 0.68 of its colour.
            Daylight *= Gloom;

            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Dim(SkyHigh, Daylight), Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Dim(SkyMid, Daylight), Lift));
            // The saved bottom colour is reused, since the global one was read before this is
            // written.
            Shader.SetGlobalColor(LowKey, Color.Lerp(ice, Dim(SkyLow, Daylight), Lift));

            Color lit = Dim(Glow, Daylight);
            if (__instance.sun != null) __instance.sun.color = Color.Lerp(__instance.sun.color, lit, Lift);
            if (__instance.moon != null) __instance.moon.color = Color.Lerp(__instance.moon.color, lit, Lift);
        }
    }
}
