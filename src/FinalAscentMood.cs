using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent {
    /// <summary>
    /// While storm mood is held, the sky gradient the day-night cycle sets each frame is pulled
    /// toward one shared dark overcast, and the sun and moon are dimmed and greyed.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentRainMood {
        // Luminance of the sky's bottom colour before the tint, -1 while no tint is applied.
        internal static float Horizon { get; private set; } = -1f;

        private static readonly int SkyTop = Shader.PropertyToID("SkyTopColor");
        private static readonly int SkyMid = Shader.PropertyToID("SkyMidColor");
        private static readonly int SkyLow = Shader.PropertyToID("SkyBottomColor");


        /// <summary>
        /// Tints the sky gradient, the lights and the sky bodies by the held storm strength.
        /// </summary>
        private static void Postfix(DayNightManager __instance) {
            var strength = FinalAscentThunder.Mood;
            // The sky is tinted by the stronger of wind-storm mood and thunder mood, but the
            // darkness of the deck follows thunder mood alone.
            var active = Mathf.Max(FinalAscentWindStorm.MoodStrength, strength);
            if (active <= 0f) {
                Horizon = -1f;
                FinalAscentSkyBodies.Fade(__instance, 0f);
                return;
            }

            // The globals still hold this frame's values from the day-night cycle, because this
            // runs after UpdateCycle has set them.
            var old = Shader.GetGlobalColor(SkyTop);
            var mid = Shader.GetGlobalColor(SkyMid);
            var low = Shader.GetGlobalColor(SkyLow);
            // Rec. 601 luma of the untinted horizon colour, read before the tint below overwrites
            // the global.
            Horizon = low.r * 0.299f + low.g * 0.587f + low.b * 0.114f;
            var deck = Deck(old, mid, low, strength);
            // A thunder flash lights the overcast.
            var shared = FinalAscentThunder.Flash > 0f
                    ? Color.Lerp(deck, FinalAscentThunder.FlashSky, FinalAscentThunder.Flash * 0.65f)
                    : deck;

            Shader.SetGlobalColor(SkyTop, Color.Lerp(old, shared, active));
            Shader.SetGlobalColor(SkyMid, Color.Lerp(mid, shared, active));
            Shader.SetGlobalColor(SkyLow, Color.Lerp(low, shared, active));

            Dim(__instance.sun, active, strength);
            Dim(__instance.moon, active, strength);
            // Shadows fade with thunder mood only. At full strength the sun casts no shadow.
            if (strength > 0f && __instance.sun != null) __instance.sun.shadowStrength *= 1f - strength;

            FinalAscentSkyBodies.Fade(__instance, active);
        }

        /// <summary>
        /// One grey from the darkest of the three colours, slightly cool, darker in a storm.
        /// </summary>
        private static Color Deck(Color top, Color mid, Color low, float storm) {
            // Starting from the darkest of the three colours means the deck is never brighter than
            // any band of the sky.
            var lum = Mathf.Min(top.grayscale, Mathf.Min(mid.grayscale, low.grayscale));
            // Rain alone scales the grey by 0.55 and a full storm by 0.25. A darkest band at 0.4
            // gives 0.22 or 0.1.
            var grey = lum * Mathf.Lerp(Shade, StormShade, storm);
            var warmth = Mathf.Lerp(0.94f, 0.88f, storm);
            var depth = Mathf.Lerp(1.1f, 1.08f, storm);
            return new Color(grey * warmth, grey * Mathf.Lerp(0.97f, 0.95f, storm), grey * depth, top.a);
        }

        internal const float Rest = 0.45f;
        private const float Shade = 0.55f;
        private const float StormShade = 0.25f;
        private const float StormRest = 0.3f;
        private const float ColourTaken = 0.85f;

        private static void Dim(Light light, float rain, float storm) {
            if (light == null) return;
            // Intensity goes down to Rest in plain rain and StormRest at full storm. With rain 1
            // and storm 0 the light ends at 0.45 of its value.
            light.intensity *= Mathf.Lerp(1f, Mathf.Lerp(Rest, StormRest, storm), rain);
            var was = light.color;
            var darkish = new Color(was.grayscale, was.grayscale, was.grayscale, was.a);
            // At most 85 percent of the way to grey, so a little of the light's hue always stays.
            light.color = Color.Lerp(was, darkish, ColourTaken * rain);
        }

    }

    /// <summary>
    /// Rain cools: heat builds at half the rate while a character stands in rain.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentRainCool {
        private const float Damped = 0.5f;

        private static void Prefix(CharacterAfflictions __instance,
                CharacterAfflictions.STATUSTYPE statusType, ref float amount) {
            // Only positive heat is damped, so cooling and other statuses pass through unchanged.
            if (statusType != CharacterAfflictions.STATUSTYPE.Hot || amount <= 0f) return;
            if (__instance == null || __instance.character == null) return;
            if (!FinalAscentWindStorm.InRain(__instance.character)) return;
            amount *= Damped;
        }
    }

    /// <summary>
    /// The storm's rain loops follow this mod's rain strength, and are quieter under its thunder.
    /// </summary>
    [HarmonyPatch(typeof(StormAudio), "Update")]
    internal static class FinalAscentRainVolume {
        private static void Prefix(StormAudio __instance) {
            // StormAudio's update sees the loops at their own volume, not at what was scaled last
            // frame.
            Restore(__instance.loopRainHeavy);
            Restore(__instance.loopRainSoft);
        }

        private static void Postfix(StormAudio __instance) {
            var rain = FinalAscentWindStorm.RainStrength;
            // No rain leaves the loops untouched. Otherwise they follow rain strength up to 1,
            // times 0.6 under thunder rain.
            var volume = rain <= 0f ? 1f
                    : Mathf.Min(rain, 1f) * (FinalAscentWindStorm.ThunderRain ? ThunderQuiet : 1f);
            Scale(__instance.loopRainHeavy, volume);
            Scale(__instance.loopRainSoft, volume);
        }

        private const float ThunderQuiet = 0.6f;
        // Each loop's own volume, restored before StormAudio's update and scaled again after.
        private static readonly Dictionary<AudioLoop, float> Raw = new Dictionary<AudioLoop, float>();

        private static void Restore(AudioLoop loop) {
            if (loop != null && Raw.TryGetValue(loop, out var value)) loop.volume = value;
        }

        private static void Scale(AudioLoop loop, float volume) {
            if (loop == null) return;
            // Bounded, so loops that are gone do not pile up.
            if (Raw.Count > 16) Raw.Clear();
            // The volume is recorded after StormAudio's update, so it is the value to restore next
            // frame.
            Raw[loop] = loop.volume;
            loop.volume *= volume;
        }
    }

    /// <summary>
    /// Wet steps: while your feet are under rain and not in water, each step also plays one of the
    /// game's own water step sounds.
    /// </summary>
    [HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
    internal static class FinalAscentRainSteps {
        private const float Softness = 0.2f;
        private const float PitchSpread = 0.08f;

        private static readonly Dictionary<FootStepPlayer, AudioSource> Speakers
                = new Dictionary<FootStepPlayer, AudioSource>();

        private static readonly List<FootStepPlayer> Gone = new List<FootStepPlayer>();

        private static void Tidy() {
            Gone.Clear();
            foreach (var p in Speakers) if (p.Key == null || p.Value == null) Gone.Add(p.Key);
            for (var i = 0; i < Gone.Count; i++) Speakers.Remove(Gone[i]);
            Gone.Clear();
        }

        private static AudioSource SpeakerFor(FootStepPlayer step) {
            // A step player with its own override source is used as it is, and nothing is added to
            // it.
            if (step.audioSourceOverride != null) return step.audioSourceOverride;
            if (Speakers.TryGetValue(step, out var mine) && mine != null) return mine;
            // Dead entries are cleared only when a new source is about to be added.
            Tidy();
            try {
                var own = step.gameObject.AddComponent<AudioSource>();
                own.playOnAwake = false;
                own.spatialBlend = 1f;
                own.rolloffMode = AudioRolloffMode.Logarithmic;
                own.minDistance = 1.5f;
                own.maxDistance = 28f;
                own.outputAudioMixerGroup = FinalAscentLarder.Bus();
                Speakers[step] = own;
                Plugin.Log.LogInfo("[FinalAscent] Own audio source for wet steps created - the step player had none.");
                return own;
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("[FinalAscent] Audio source for wet steps could not be built: " + e.Message);
                return null;
            }
        }

        private static void Postfix(FootStepPlayer __instance) {
            var rain = FinalAscentWindStorm.RainStrength;
            if (rain <= 0.05f) return;

            var lookup = __instance.surfaceLookup;
            if (lookup == null) return;
            var puddles = lookup.water;
            if (puddles == null || puddles.Length == 0) return;

            var character = __instance.GetComponentInParent<Character>();
            if (character == null) return;
            // Wading already sounds wet.
            if (character.data.isInWater) return;
            // Only steps taken on the ground.
            if (character.data.sinceGrounded > Softness) return;
            // Only under open rain.
            if (FinalAscentWeather.Exposure(character.Center) <= 0f) return;

            var banks = puddles[Random.Range(0, puddles.Length)];
            var clip = banks != null ? banks.GetClip() : null;
            if (clip == null) return;
            var speaker = SpeakerFor(__instance);
            if (speaker == null) return;

            speaker.pitch = 1f + Random.Range(-PitchSpread, PitchSpread);
            // The volume scale is 0.2 times rain strength, and rain at or below 0.05 has already
            // returned.
            speaker.PlayOneShot(clip, Softness * rain);
        }
    }
}
