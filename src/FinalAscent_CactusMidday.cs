/*
 * Adds a sandy daytime look driven by one shared value, Lift, which the UpdateCycle prefix eases
 * toward 1 while Wanted is set and it is day, and toward 0 otherwise. The postfix uses Lift to
 * warm the sun, strengthen the lens flare and blend the global sky colours, and Tick uses it for
 * loop volumes and a camera-following sand particle system. FinalAscentCactusHaze reads the same
 * Lift to pull in the fog and tint the wind haze, and hands the weather blend back once Lift is
 * zero.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // A sandy midday: by day, a warm sky and glare fade in with the Lift, and
    // a floor of sand rolls along the ground around the camera.
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentCactusNoon
    {
        /// <summary>
        /// Set from outside; together with isDay at 0.5 or more it makes the prefix raise Lift
        /// toward 1.
        /// </summary>
        internal static bool Wanted;

        private static readonly Color SkyHigh = new Color(0.88f, 0.80f, 0.64f, 1f);
        private static readonly Color SkyMid = new Color(0.94f, 0.87f, 0.72f, 1f);
        private static readonly Color SkyLow = new Color(0.98f, 0.93f, 0.8f, 1f);
        private static readonly Color Glare = new Color(1f, 0.84f, 0.58f, 1f);

        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
        /// <summary>
        /// Fractions of the way each colour moves toward its sandy target at Lift 1; the flare
        /// multiplier reaches Flare at full Lift.
        /// </summary>
        private const float SkyShare = 0.85f;
        private const float GlareShare = 0.6f;
        private const float Flare = 1.6f;

        /// <summary>
        /// Only a fade-out uses HurrySeconds, so the noon can leave in half a second while it still
        /// arrives over FadeSeconds.
        /// </summary>
        internal static bool Hurry;
        private const float HurrySeconds = 0.5f;

        private const string Tag = "[FinalAscent]";

        internal static float Lift
        {
            get;
            private set;
        }

        private const float FadeSeconds = 6f;

        /// <summary>
        /// Moves Lift by deltaTime over the fade time each frame, so a full rise takes six seconds:
        /// at 60 frames a second each step is about 0.0028, and MoveTowards keeps Lift within 0 to
        /// 1.
        /// </summary>
        private static void Prefix(DayNightManager __instance)
        {
            // Only by day.
            bool on = Wanted && __instance.isDay >= 0.5f;
            Lift = Mathf.MoveTowards(Lift, on ? 1f : 0f,
                Time.deltaTime / (Hurry && !on ? HurrySeconds : FadeSeconds));
        }

        /// <summary>
        /// Runs after the original UpdateCycle, so its blends start from whatever sun and sky
        /// values that call left.
        /// </summary>
        private static void Postfix(DayNightManager __instance)
        {
            // The clear sky and sun follow the haze, not the hour.
            FinalAscentSkyBodies.Swell(Lift);
            // Swell sees every Lift, zero included, before this return skips the colour work.
            if (Lift <= 0f) return;

            if (__instance.sun != null)
                __instance.sun.color = Color.Lerp(__instance.sun.color, Glare, GlareShare * Lift);
            if (__instance.lensFlare != null)
                __instance.lensFlare.intensity *= Mathf.Lerp(1f, Flare, Lift);

            // The sandy sky folded in by the Lift, eighty-five per cent at full.
            float share = SkyShare * Lift;
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), SkyHigh, share));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), SkyMid, share));
            Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), SkyLow, share));
        }

        /// <summary>
        /// Parallel arrays: Loudest[i] is the volume of Voices[i] at full power.
        /// </summary>
        private static readonly string[] Voices = new string[0];
        private static readonly float[] Loudest = new float[0];
        private static AudioSource[] _voices;

        private static ParticleSystem _dust;

        internal static void Tick()
        {
            Sound(Lift);
            Dust(Lift);
        }

        private static void Sound(float power)
        {
            if (Voices.Length == 0) return;
            // The sources are built once, on the first call with power above zero; a clip that
            // cannot be found leaves a null slot, which the volume loop skips.
            if (_voices == null)
            {
                if (power <= 0f) return;
                GameObject root = new GameObject("FA_NoonVoice");
                Object.DontDestroyOnLoad(root);
                _voices = new AudioSource[Voices.Length];
                int found = 0;
                for (int i = 0; i < Voices.Length; i++)
                {
                    AudioClip clip = FinalAscentLarder.Sound(Voices[i]);
                    if (clip == null) continue;
                    AudioSource source = root.AddComponent<AudioSource>();
                    source.clip = clip;
                    // A loop, started from a random point.
                    source.loop = true;
                    source.playOnAwake = false;
                    source.spatialBlend = 0f;
                    source.volume = 0f;
                    source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    source.Play();
                    // Starts at a random point kept 0.05 seconds short of the end, with 0.01 as
                    // the upper bound for very short clips.
                    source.time = Random.Range(0f, Mathf.Max(0.01f, clip.length - 0.05f));
                    _voices[i] = source;
                    found++;
                }
                if (!_toldVoices)
                {
                    _toldVoices = true;
                    Plugin.Log.LogInfo(Tag + " Cactus Rain sound: " + found + " of " + Voices.Length
                        + " tracks found.");
                }
            }
            for (int i = 0; i < _voices.Length; i++)
                if (_voices[i] != null) _voices[i].volume = Loudest[i] * power;
        }

        private static bool _toldVoices;

        // The floor of sand follows the camera; its emission scales with the power.
        private static void Dust(float power)
        {
            // Nothing is built while the noon is absent; once built, the system stays and is only
            // turned down, giving 25 particles a second at Lift 1 and 10 at Lift 0.4.
            if (_dust == null)
            {
                if (power <= 0f) return;
                BuildDust();
            }
            Camera camera = Camera.main;
            if (camera != null) _dust.transform.position = camera.transform.position;
            var rate = _dust.emission;
            rate.rateOverTime = 25f * power;
        }

        private static void BuildDust()
        {
            GameObject root = new GameObject("FA_NoonDust");
            Object.DontDestroyOnLoad(root);
            _dust = root.AddComponent<ParticleSystem>();
            _dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var shape = _dust.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Recentred on the camera each tick, so sand appears in a 44 by 44 area around it, 16
            // high.
            shape.scale = new Vector3(44f, 16f, 44f);

            var main = _dust.main;
            main.startLifetime = 7f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
            // Dark and light sand, in world space.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.86f, 0.73f, 0.5f, 0.55f),
                new Color(0.7f, 0.57f, 0.38f, 0.45f));
            main.gravityModifier = 0f;
            // At full emission, 25 a second living 7 seconds gives about 175 particles, well under
            // this cap.
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;

            var emission = _dust.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;   // set every frame with the rise

            var velocity = _dust.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // With startSpeed zero, this gives a world-space drift of 1.2 to 2.2 units a second
            // along x, slight vertical wobble, and up to 0.4 either way along z.
            velocity.x = new ParticleSystem.MinMaxCurve(2.4f * 0.5f, 4.4f * 0.5f);
            velocity.y = new ParticleSystem.MinMaxCurve(-0.1f, 0.15f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            // Rolling.
            var noise = _dust.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.5f;
            noise.scrollSpeed = 0.6f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            var renderer = root.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = FinalAscentGrit.Cloth();
            _dust.Play();
        }
    }

    // A sandy distance haze, scaled by the noon's Lift.
    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    internal static class FinalAscentCactusHaze
    {
        private static readonly Color Tint = new Color(0.92f, 0.85f, 0.7f, 1f);
        private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
        private static readonly int BlendKey = Shader.PropertyToID("_WeatherBlend");
        private static readonly int TintKey = Shader.PropertyToID("WindTint");
        private static readonly int DensityKey = Shader.PropertyToID("WindFogDensity");
        private static readonly int WashKey = Shader.PropertyToID("WindSkyBrightnessValue");
        private static readonly int TextureKey = Shader.PropertyToID("WindTextureInfluence");
        private static readonly int MixKey = Shader.PropertyToID("WindMixInfluence");

        private const float Sight = 700f;

        private const float Blend = 0.12f;
        private const float Density = 10f;

        private const float SkyWash = 0.1f;

        /// <summary>
        /// Marks that this postfix has written the weather blend, so it is reset to zero only once
        /// after Lift falls to zero rather than every frame.
        /// </summary>
        private static bool _ours;

        private static void Postfix()
        {
            float power = FinalAscentCactusNoon.Lift;
            if (power <= 0f)
            {
                // Handed back once, when the haze is gone.
                if (_ours)
                {
                    _ours = false;
                    Shader.SetGlobalFloat(BlendKey, 0f);
                }
                return;
            }
            _ours = true;

            // Pulled in toward the haze's horizon with the power.
            float sight = Shader.GetGlobalFloat(MaxFog);
            // Eases the fog distance toward 700 but never raises it: a sight of 1000 at power 0.5
            // becomes 850, and a sight already under 700 stays as it is.
            Shader.SetGlobalFloat(MaxFog, Mathf.Lerp(sight, Mathf.Min(sight, Sight), power));

            // Only the blend scales with power, up to 0.12; tint, density and wash are written at
            // fixed values and the texture and mix influences are zeroed.
            Shader.SetGlobalFloat(BlendKey, Blend * power);
            Shader.SetGlobalColor(TintKey, Tint);
            Shader.SetGlobalFloat(DensityKey, Density);
            Shader.SetGlobalFloat(WashKey, SkyWash);
            Shader.SetGlobalFloat(TextureKey, 0f);
            Shader.SetGlobalFloat(MixKey, 0f);

            FinalAscentSandSky.Plain();
        }
    }
}
