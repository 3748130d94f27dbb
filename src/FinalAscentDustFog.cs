/*
 * Runs after each AmbienceManager.Update and, while FinalAscentWindStorm reports a gale strength
 * above zero, pulls the global MAXFOG toward the gale's sight distance and writes the wind fog
 * globals. Once strength falls to zero or below, it sets the weather blend back to zero. The _ours
 * flag links the two branches so that this release happens only once per gale.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// While the gale blows, caps the scene fog to the gale's sight and sets the weather fog globals; releases them afterwards.
    /// </summary>
    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    internal static class FinalAscentDustFog
    {
        private static readonly Color Tint = new Color(0.42f, 0.43f, 0.46f, 1f);

        private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
        private static readonly int Blend = Shader.PropertyToID("_WeatherBlend");
        private static readonly int TintKey = Shader.PropertyToID("WindTint");
        private static readonly int DensityKey = Shader.PropertyToID("WindFogDensity");
        private static readonly int WashKey = Shader.PropertyToID("WindSkyBrightnessValue");
        private static readonly int TextureKey = Shader.PropertyToID("WindTextureInfluence");
        private static readonly int MixKey = Shader.PropertyToID("WindMixInfluence");
        /// <summary>
        /// True after this patch has written the globals, so the calm branch resets the blend once
        /// rather than on every frame.
        /// </summary>
        private static bool _ours;

        private const float Density = 30f;

        private static void Postfix(AmbienceManager __instance)
        {
            float wind = FinalAscentWindStorm.GaleStrength;
            if (wind <= 0f)
            {
                if (_ours)
                {
                    _ours = false;

                    Shader.SetGlobalFloat(Blend, 0f);
                    Plugin.Log.LogInfo("[FinalAscent] Windstorm haze: weather fog released.");
                }
                return;
            }

            float own = FinalAscentWindStorm.GaleSightNow();
            float current = Shader.GetGlobalFloat(MaxFog);
            // Blends by strength: with MAXFOG 200, gale sight 50 and strength 0.5 the cap becomes
            // 125, and at strength 1 it is 50. A gale sight above MAXFOG leaves the cap unchanged.
            float fitted = Mathf.Lerp(current, Mathf.Min(current, own), wind);

            Shader.SetGlobalFloat(MaxFog, fitted);
            _ours = true;

            // The gale strength doubles as the weather blend, so the fog globals below take effect
            // in proportion to it.
            Shader.SetGlobalFloat(Blend, wind);

            Shader.SetGlobalColor(TintKey, FinalAscentSandSky.Dim(Tint, FinalAscentDustSky.Daylight));

            Shader.SetGlobalFloat(DensityKey, Density);
            Shader.SetGlobalFloat(WashKey, 0f);
            Shader.SetGlobalFloat(TextureKey, 0f);
            Shader.SetGlobalFloat(MixKey, 0f);
        }
    }
}
