using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent {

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
            // Heard from under the water, the rain is muffled down.
            if (Time.frameCount - _diveFrame <= 1) volume *= UnderWater;
            Scale(__instance.loopRainHeavy, volume);
            Scale(__instance.loopRainSoft, volume);
        }

        private const float ThunderQuiet = 0.6f;
        // guess: the rain's share heard under the water
        private const float UnderWater = 0.3f;
        private static int _diveFrame = int.MinValue / 2;

        /// <summary>The eye is under the water this frame: the rain loops are muffled (called every frame while diving).</summary>
        internal static void Dive() {
            _diveFrame = Time.frameCount;
        }

        /// <summary>A loop's own volume as StormAudio set it, before this scaling; its current volume when not scaled.</summary>
        internal static float Unscaled(AudioLoop loop) {
            if (loop == null) return 0f;
            return Raw.TryGetValue(loop, out var value) ? value : loop.volume;
        }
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
