using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Dust in the air, whether or not the player is inside the sandstorm box.
//
// This reuses the game's own weather fog path (AmbienceManager.Update): MAXFOG is a ceiling,
// and pulling it down by the storm's strength closes the world in around a sandstorm, while
// the weather blend tints what the scene is lit with. Cover thins the fog but never clears
// it fully.
[HarmonyPatch(typeof(AmbienceManager), "Update")]
internal static class FinalAscentSandFog
{
    private static readonly Color Tint = new Color(0.4f, 0.28f, 0.15f, 1f);
    private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
    private static readonly int Blend = Shader.PropertyToID("_WeatherBlend");
    private static readonly int TintKey = Shader.PropertyToID("WindTint");
    private static readonly int DensityKey = Shader.PropertyToID("WindFogDensity");
    private static readonly int WashKey = Shader.PropertyToID("WindSkyBrightnessValue");
    private static readonly int TextureKey = Shader.PropertyToID("WindTextureInfluence");
    private static readonly int MixKey = Shader.PropertyToID("WindMixInfluence");

    // The fog ceiling at full storm, inside the haboob, and when fully blinded.
    private const float Sight = 6f;
    private const float HaboobSight = 1.3f;
    private const float Blinded = 1f;

    // How much of the storm still shows behind cover, in the open storm and in the haboob.
    private const float Sheltered = 0.3f;
    private const float HaboobSheltered = 0.85f;

    // Fog density in the open storm and in the haboob, and how much the sky is washed.
    private const float Density = 95f;
    private const float HaboobDensity = 170f;
    private const float SkyWash = 0.4f;

    // Whether the weather blend is currently ours to release.
    private static bool _ours;

    private static void Postfix(AmbienceManager __instance)
    {
        float strength = FinalAscentWindStorm.SandStrength;
        if (strength <= 0f)
        {
            if (_ours)
            {
                _ours = false;
                // The blend is released once, on the frame the storm ends, and not on every frame
                // after.
                Shader.SetGlobalFloat(Blend, 0f);
                Plugin.Log.LogInfo("[FinalAscent] Sand fog: weather fog released.");
            }
            return;
        }
        _ours = true;

        // Being blinded by sand overrides cover; under water it does not count.
        float veil = FinalAscentSandBlind.Veil * (1f - FinalAscentFlood.Under);
        float deep = FinalAscentHaboob.Deep;
        float sheltered = Mathf.Lerp(Sheltered, HaboobSheltered, deep);
        // Full exposure keeps all of the strength. Full cover keeps 0.3 in the open storm and 0.85
        // deep in the haboob, unless the veil is larger.
        strength *= Mathf.Max(Mathf.Lerp(sheltered, 1f, FinalAscentSandCover.Exposed), veil);

        // MAXFOG is a ceiling: lower is denser. It is never raised above what the game last
        // asked for.
        float sight = Mathf.Lerp(Mathf.Lerp(Sight, HaboobSight, deep), Blinded, Mathf.Pow(veil, 0.7f));
        float current = Shader.GetGlobalFloat(MaxFog);
        float thickest = Mathf.Min(current, sight);
        float fog = Mathf.Lerp(current, thickest, strength);
        // For example, with current 100, thickest 6 and strength 0.5, the linear result is 53 but
        // the geometric one is about 24.5. Requiring current above 0.01 keeps the logarithm
        // defined.
        if (deep > 0f && current > 0.01f)
        {
            // Inside the haboob the ceiling closes in geometrically, so the wall of dust
            // arrives early rather than at the very end of the ramp.
            fog = Mathf.Lerp(fog, Mathf.Exp(Mathf.Lerp(Mathf.Log(current), Mathf.Log(thickest), strength)), deep);
        }
        Shader.SetGlobalFloat(MaxFog, fog);
        Shader.SetGlobalFloat(Blend, strength);
        Shader.SetGlobalColor(TintKey, FinalAscentSandSky.Dim(Tint, FinalAscentSandSky.Daylight));
        Shader.SetGlobalFloat(DensityKey, Mathf.Lerp(Density, HaboobDensity, deep));
        Shader.SetGlobalFloat(WashKey, SkyWash);
        Shader.SetGlobalFloat(TextureKey, 0f);
        Shader.SetGlobalFloat(MixKey, 0f);
        // The wind pattern and speed are reset every frame the storm is on, along with its texture
        // and mix influence.
        FinalAscentSandSky.Plain();
    }
}
