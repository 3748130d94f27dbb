/*
 * Darkens the day-night lighting after each DayNightManager.UpdateCycle while ash is above zero.
 * Sun and moon lose intensity, the sun turns toward Rust, and the three sky gradient globals blend
 * toward daylight-dimmed ash greys. Every change scales with FinalAscentVolcano.Ash, and each sky
 * blend starts from the colour currently set, so ash 1 replaces it fully.
 */
using BepInEx.Configuration;
using HarmonyLib;


using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentVolcanoAshSky
{
    /// <summary>
    /// Share of sun intensity kept at full ash; ash 0.5 multiplies it by Lerp(1, 0.3, 0.5) = 0.65.
    /// </summary>
    private const float SunKeep = 0.3f;

    private const float MoonKeep = 0.5f;

    /// <summary>
    /// At ash 1 the sun colour moves 60% of the way to Rust.
    /// </summary>
    private const float RustShare = 0.6f;

    private static readonly Color Rust = new Color(1f, 0.62f, 0.42f, 1f);

    private static readonly Color SkyHigh = new Color(0.09f, 0.08f, 0.075f, 1f);

    private static readonly Color SkyMid = new Color(0.14f, 0.125f, 0.115f, 1f);

    private static readonly Color SkyLow = new Color(0.17f, 0.15f, 0.135f, 1f);

    private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");

    private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");

    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

    private static void Postfix(DayNightManager __instance)
    {
        float ash = FinalAscentVolcano.Ash;
        if (ash <= 0f)
        {
            return;
        }

        if (__instance.sun != null)
        {
            __instance.sun.intensity *= Mathf.Lerp(1f, SunKeep, ash);
            __instance.sun.color = Color.Lerp(__instance.sun.color, Rust, RustShare * ash);
        }

        if (__instance.moon != null)
        {
            __instance.moon.intensity *= Mathf.Lerp(1f, MoonKeep, ash);
        }

        float daylight = FinalAscentVolcanoLook.Daylight();
        Color glow = FinalAscentVolcanoAsh.Glow;
        // Glow weight rises toward the lowest band, 0.15 at the top, 0.5 mid and 1 at the bottom,
        // so the warm cast gathers low in the sky.
        Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), FinalAscentSandSky.Dim(SkyHigh, daylight) + glow * 0.15f, ash));
        Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), FinalAscentSandSky.Dim(SkyMid, daylight) + glow * 0.5f, ash));
        Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), FinalAscentSandSky.Dim(SkyLow, daylight) + glow, ash));
    }
}
