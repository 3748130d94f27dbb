using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// THE HAZE OF THE STORM. While snow blows, the fog is thickened and the weather tint is set to a dim
// blue-grey of its own. The tint is dimmed with the sky's brightness, so the snow stays near-white
// under it. When the storm ends, the weather blend is released.
[HarmonyPatch(typeof(AmbienceManager), "Update")]
internal static class FinalAscentSnowFog
{
    private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
    private static readonly int Blend = Shader.PropertyToID("_WeatherBlend");
    private static readonly int TintKey = Shader.PropertyToID("WindTint");
    private static readonly int DensityKey = Shader.PropertyToID("WindFogDensity");
    private static readonly int WashKey = Shader.PropertyToID("WindSkyBrightnessValue");
    private static readonly int TextureKey = Shader.PropertyToID("WindTextureInfluence");
    private static readonly int MixKey = Shader.PropertyToID("WindMixInfluence");

    private static readonly Color Tint = new(0.50f, 0.52f, 0.56f, 1f);
    private const float Thick = 0.11f;
    private const float Density = 62f;
    private const float SkyWash = 0.2f;

    private static bool _ours;

    private static float Daylight()
    {
        var sky = FinalAscentRainMood.Horizon;
        if (sky < 0f) return 1f;
        // This is the Rec. 601 luma of the tint, about 0.52, used as the reference for sky
        // brightness.
        var grey = Tint.r * 0.299f + Tint.g * 0.587f + Tint.b * 0.114f;
        // A negative Horizon means no sky reading, so the tint is left at full strength.
        return grey > 0.0001f ? Mathf.Clamp01(sky / grey) : 1f;
    }

    private static void Postfix(AmbienceManager __instance)
    {
        var w = FinalAscentWindStorm.SnowStrength;
        if (w <= 0f)
        {
            // The blend is reset only once after the storm, so the weather system is not
            // overridden in every frame with no snow.
            if (_ours)
            {
                _ours = false;
                Shader.SetGlobalFloat(Blend, 0f);
                Plugin.Log.LogInfo("[FinalAscent] Snow fog: weather haze released.");
            }
            return;
        }
        _ours = true;

        // MAXFOG is read back each frame and then scaled, which assumes the game rewrites it in
        // its Update before this postfix runs. At full strength it drops to 11% of its value.
        var m = Shader.GetGlobalFloat(MaxFog);
        var fog = Mathf.Lerp(m, m * Thick, w);
        Shader.SetGlobalFloat(MaxFog, fog);
        Shader.SetGlobalFloat(Blend, w);
        Shader.SetGlobalColor(TintKey, FinalAscentSandSky.Dim(Tint, Daylight()));
        Shader.SetGlobalFloat(DensityKey, Density);
        Shader.SetGlobalFloat(WashKey, SkyWash);
        Shader.SetGlobalFloat(TextureKey, 0f);
        Shader.SetGlobalFloat(MixKey, 0f);
    }
}
