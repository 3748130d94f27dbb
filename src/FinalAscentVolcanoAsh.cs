/*
 * Overrides global fog shader values after each AmbienceManager.Update while
 * FinalAscentVolcano.Ash is above zero, with every change scaled by that ash amount. It thins
 * MAXFOG, sets the weather blend to the ash level, and writes a daylight-dimmed grey tint plus
 * Glow with fixed wind fog settings, then calls FinalAscentSandSky.Plain. When ash falls to zero,
 * _ours makes the blend reset run only once.
 */
using BepInEx.Configuration;
using HarmonyLib;


using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(AmbienceManager), "Update")]
internal static class FinalAscentVolcanoAsh
{
    /// <summary>
    /// Share of MAXFOG left at full ash; with fog 1000 and ash 0.5, Lerp(1000, 60, 0.5) gives 530.
    /// </summary>
    private const float Thick = 0.06f;

    private const float Density = 24f;

    /// <summary>
    /// Alpha is 0, so adding it warms a colour without changing its alpha; the sky patch reuses it.
    /// </summary>
    internal static readonly Color Glow = new Color(0.08f, 0.03f, 0.008f, 0f);

    private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");

    private static readonly int Blend = Shader.PropertyToID("_WeatherBlend");

    private static readonly int TintKey = Shader.PropertyToID("WindTint");

    private static readonly int DensityKey = Shader.PropertyToID("WindFogDensity");

    private static readonly int WashKey = Shader.PropertyToID("WindSkyBrightnessValue");

    private static readonly int TextureKey = Shader.PropertyToID("WindTextureInfluence");

    private static readonly int MixKey = Shader.PropertyToID("WindMixInfluence");

    private static readonly Color Tint = new Color(0.17f, 0.15f, 0.135f, 1f);

    /// <summary>
    /// Set while ash is applied, so the zero-ash branch resets the blend and logs once rather than
    /// every frame.
    /// </summary>
    private static bool _ours;

    private static void Postfix(AmbienceManager __instance)
    {
        float ash = FinalAscentVolcano.Ash;
        if (ash <= 0f)
        {
            if (_ours)
            {
                _ours = false;
                Shader.SetGlobalFloat(Blend, 0f);
                Plugin.Log.LogInfo("[FinalAscent] Ash fog: weather haze released.");
            }
        }
        else
        {
            _ours = true;
            float fog = Shader.GetGlobalFloat(MaxFog);
            Shader.SetGlobalFloat(MaxFog, Mathf.Lerp(fog, fog * Thick, ash));
            Shader.SetGlobalFloat(Blend, ash);
            Shader.SetGlobalColor(TintKey, FinalAscentSandSky.Dim(Tint, FinalAscentVolcanoLook.Daylight()) + Glow);
            Shader.SetGlobalFloat(DensityKey, Density);
            Shader.SetGlobalFloat(WashKey, 0f);
            Shader.SetGlobalFloat(TextureKey, 0f);
            Shader.SetGlobalFloat(MixKey, 0f);
            FinalAscentSandSky.Plain();
        }
    }
}
