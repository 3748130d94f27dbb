using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// The sky colours during a sandstorm: the game's three sky colours and its sun and moon are
// pulled toward dust by the storm's strength, dimmed by how much daylight the game itself
// is showing.
[HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentSandSky
{
    // The dust sky, top to bottom, and the dusty light.
    private static readonly Color SkyHigh = new Color(0.19f, 0.13f, 0.06f, 1f);
    private static readonly Color SkyMid = new Color(0.36f, 0.25f, 0.12f, 1f);
    private static readonly Color SkyLow = new Color(0.52f, 0.38f, 0.19f, 1f);
    private static readonly Color Dusty = new Color(0.75f, 0.44f, 0.18f, 1f);
    private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
    private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
    private static readonly int PatternKey = Shader.PropertyToID("_WindTexture");
    private static readonly int DriftKey = Shader.PropertyToID("WindSpeed");

    // How much daylight the game is showing, recovered by comparing the low sky colour it
    // wrote against the dust's own. Recomputed each UpdateCycle.
    internal static float Daylight { get; private set; } = 1f;

    private static float Lum(Color c)
    {
        // Perceived brightness, using the common 0.299, 0.587 and 0.114 weights.
        return c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
    }

    internal static Color Dim(Color c, float by)
    {
        return new Color(c.r * by, c.g * by, c.b * by, c.a);
    }

    // Resets the wind pattern and its speed.
    internal static void Plain()
    {
        Shader.SetGlobalTexture(PatternKey, Texture2D.grayTexture);
        Shader.SetGlobalVector(DriftKey, Vector4.zero);
    }

    private static void Postfix(DayNightManager __instance)
    {
        float sand = FinalAscentWindStorm.SandStrength;
        if (sand <= 0f)
        {
            // With no sand, the grains and the fog tint are not dimmed.
            Daylight = 1f;
            return;
        }

        // Read before this patch overwrites it, so it still holds the game's own colour for this
        // cycle.
        Color low = Shader.GetGlobalColor(LowKey);
        float baseLum = Lum(SkyLow);
        // The dust's low sky has a luminance of about 0.40. A game low sky of 0.20 gives a
        // daylight of 0.5, and anything brighter than the dust is clamped to 1.
        Daylight = baseLum > 0.0001f ? Mathf.Clamp01(Lum(low) / baseLum) : 1f;

        // Only part way by the storm's strength: the rest of the game's mood still shows
        // through underneath the dust.
        Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Dim(SkyHigh, Daylight), sand));
        Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Dim(SkyMid, Daylight), sand));
        Shader.SetGlobalColor(LowKey, Color.Lerp(low, Dim(SkyLow, Daylight), sand));

        // The sun and the moon are both directional lights, and whichever is up lights the
        // cliffs, so both are tinted.
        Color dune = Dim(Dusty, Daylight);
        if (__instance.sun != null)
        {
            __instance.sun.color = Color.Lerp(__instance.sun.color, dune, sand);
        }
        if (__instance.moon != null)
        {
            __instance.moon.color = Color.Lerp(__instance.moon.color, dune, sand);
        }
    }
}
