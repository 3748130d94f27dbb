/*
 * Makes surfaces look rain-soaked by writing a fixed set of global shader values plus a fading
 * _WeatherBlend amount. Run creates one persistent host, and Show sets the target blend.
 * LateUpdate eases the blend toward that target at 0.3 per second and rewrites every global while
 * the blend is above zero. After an announced wet spell fades to zero, the blend is written as 0
 * and a dried-off message is logged.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
namespace TrueFinalAscent
{
    internal sealed class FinalAscentRainWet : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// The one live instance. Show does nothing until Run(true) has created it.
        /// </summary>
        private static FinalAscentRainWet _instance;
        private static readonly int Blend = Shader.PropertyToID("_WeatherBlend");
        private static readonly int TexSlot = Shader.PropertyToID("_WindTexture");
        private static readonly int TintKey = Shader.PropertyToID("WindTint");
        private static readonly int SkyKey = Shader.PropertyToID("WindSkyBrightnessValue");
        private static readonly int TexKey = Shader.PropertyToID("WindTextureInfluence");
        private static readonly int DenseKey = Shader.PropertyToID("WindFogDensity");
        private static readonly int TexDenseKey = Shader.PropertyToID("WindFogTextureDensity");
        private static readonly int MixKey = Shader.PropertyToID("WindMixInfluence");
        private static readonly int SpeedKey = Shader.PropertyToID("WindSpeed");
        private static readonly int AxisKey = Shader.PropertyToID("WindRotationAxis");
        private static readonly int AngleKey = Shader.PropertyToID("WindRotationAngle");
        private static readonly int ScaleKey = Shader.PropertyToID("WindSphereScale");
        private float _want;
        private float _wet;
        /// <summary>
        /// Whether the current wet spell has been logged. It also gates the single write of 0 to
        /// _WeatherBlend when wetness returns to zero.
        /// </summary>
        private bool _told;
        /// <summary>
        /// Handle of the active scene last searched for the texture. int.MinValue lets the first
        /// search run.
        /// </summary>
        private int _textureScene = int.MinValue;
        private Texture _texture;
        private const string TextureName = "A_Texture 60";
        private const float SkyWash = 0.5f;
        private const float TextureInfluence = 0.2f;
        private const float FogDensity = 50f;
        private const float FogTextureDensity = 15f;
        private const float MixInfluence = 0.8f;
        private const float SphereScale = 0.25f;
        /// <summary>
        /// Cap on the blend: even full strength stops at 0.96.
        /// </summary>
        private const float WetMost = 0.96f;
        /// <summary>
        /// Example: going from 0 to 0.96 at 0.3 per second takes 3.2 s.
        /// </summary>
        private const float PerSecond = 0.3f;
        private static readonly Vector4 Speed = new Vector4(0f, 0.4f, 0f, 0f);
        private static readonly Color Tint = new Color(0.468f, 0.522f, 0.594f, 1f);
        internal static void Run(bool on)
        {
            if (on)
            {
                if (_instance == null)
                {
                    GameObject host = new GameObject("FA_RainWet");
                    Object.DontDestroyOnLoad(host);
                    _instance = host.AddComponent<FinalAscentRainWet>();
                }
                return;
            }
            // Run(false) only zeroes the target, so wetness dries off gradually and the host
            // stays.
            if (_instance != null) _instance._want = 0f;
        }

        internal static void Show(float strength)
        {
            // Example: strength 0.5 gives a target of 0.48, and strength 2 is clamped to 1, giving
            // 0.96.
            if (_instance != null) _instance._want = Mathf.Clamp01(strength) * WetMost;
        }

        private Texture FindTexture()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // A found texture is reused across scenes while it still exists. A missing one is
            // searched for again only after the active scene changes, so the scan and its warning
            // happen at most once per scene.
            if (_texture != null || scene == _textureScene) return _texture;
            _textureScene = scene;
            // Scans every loaded Texture2D for an exact name match and keeps the first one.
            foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                if (t != null && t.name == TextureName) { _texture = t; break; }
            }
            if (_texture == null)
                Plugin.Log.LogWarning($"{Tag} Rain wetness: texture '{TextureName}' not loaded - tint and mix still work, only the streak pattern is missing. PEAK probably renamed it; see FinalAscentRainWet.");
            return _texture;
        }

        private void LateUpdate()
        {
            _wet = Mathf.MoveTowards(_wet, _want, Time.deltaTime * PerSecond);
            // MoveTowards lands exactly on its target, so the zero test is reached exactly once
            // the target is 0.
            if (_wet <= 0f)
            {
                if (_told)
                {
                    _told = false;   // re-announce on the next rain
                    // Written here because the per-frame writes below stop as soon as wetness is
                    // zero.
                    Shader.SetGlobalFloat(Blend, 0f);
                    Plugin.Log.LogInfo($"{Tag} Rain wetness: dried off.");
                }
                return;
            }
            Texture tex = FindTexture();
            // Without a texture the slot keeps whatever was last set globally, while the other
            // values still apply.
            if (tex != null) Shader.SetGlobalTexture(TexSlot, tex);
            // These are rewritten every frame, so any other writer of the same global names is
            // overridden by the next frame.
            Shader.SetGlobalColor(TintKey, Tint);
            Shader.SetGlobalFloat(SkyKey, SkyWash);
            Shader.SetGlobalFloat(TexKey, TextureInfluence);
            Shader.SetGlobalFloat(DenseKey, FogDensity);
            Shader.SetGlobalFloat(TexDenseKey, FogTextureDensity);
            Shader.SetGlobalFloat(MixKey, MixInfluence);
            Shader.SetGlobalVector(SpeedKey, Speed);
            Shader.SetGlobalVector(AxisKey, new Vector4(0f, 0f, 1f, 0f));
            Shader.SetGlobalFloat(AngleKey, 180f);
            Shader.SetGlobalFloat(ScaleKey, SphereScale);
            Shader.SetGlobalFloat(Blend, _wet);
            // Logs once per wet spell, after the blend first passes 0.02.
            if (!_told && _wet > 0.02f)
            {
                _told = true;
                Plugin.Log.LogInfo(
                    $"{Tag} Rain wetness applied (vanilla's measured set): blend " +
                    $"{_wet:0.00} -> {WetMost:0.00}, mix {MixInfluence:0.0}, " +
                    $"sphere {SphereScale:0.00}, texture " +
                    (tex != null ? $"'{tex.name}'" : "MISSING") +
                    ". Hits rock and foliage; masonry reads no weather.");
            }
        }
    }
}
