using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// This Harmony Postfix runs after DayNightManager.UpdateCycle and blends the
// Sky* Color keys toward a grey dust palette while the gale is active.
[HarmonyPatch(typeof(DayNightManager), nameof(DayNightManager.UpdateCycle))]
internal static class FinalAscentDustSky
{
    private static readonly Color SkyHigh = new Color(0.26f, 0.27f, 0.3f, 1f);
    private static readonly Color SkyMid = new Color(0.36f, 0.37f, 0.4f, 1f);
    private static readonly Color SkyLow = new Color(0.46f, 0.47f, 0.49f, 1f);

    private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
    private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

    // World (sun/ambient) multiplier: <1 darkens, 1 leaves it as it is.
    internal static float Daylight { get; private set; } = 1f;

    private static void Postfix(DayNightManager __instance)
    {
        float strength = FinalAscentWindStorm.GaleStrength;
        // When no gale is active, Daylight is reset to 1 so any effect that reads it goes back to
        // full brightness.
        if (strength <= 0f)
        {
            Daylight = 1f;
            return;
        }

        // The bottom colour is read before LowKey is written, so both the luminance and the final
        // Lerp use the sky as it was before this blend.
        Color current = Shader.GetGlobalColor(LowKey);
        // Luminance of the baked low grey is about 0.469. A current sky at 0.235 gives a Daylight
        // of 0.5 times the gloom.
        float sourceLum = SkyLow.r * 0.299f + SkyLow.g * 0.587f + SkyLow.b * 0.114f;
        float targetLum = current.r * 0.299f + current.g * 0.587f + current.b * 0.114f;
        // Relative brightness of the current sky against the baked grey, multiplied
        // by the gale's current gloom.
        Daylight = (sourceLum > 0.0001f ? Mathf.Clamp01(targetLum / sourceLum) : 1f)
            * FinalAscentWindStorm.GaleGloomNow();

        // Color.Lerp clamps strength to 0..1. At a strength of 1 the dimmed grey fully replaces
        // the sky colour.
        Shader.SetGlobalColor(TopKey,
            Color.Lerp(Shader.GetGlobalColor(TopKey), FinalAscentSandSky.Dim(SkyHigh, Daylight), strength));
        Shader.SetGlobalColor(MidKey,
            Color.Lerp(Shader.GetGlobalColor(MidKey), FinalAscentSandSky.Dim(SkyMid, Daylight), strength));
        Shader.SetGlobalColor(LowKey,
            Color.Lerp(current, FinalAscentSandSky.Dim(SkyLow, Daylight), strength));
    }
}
