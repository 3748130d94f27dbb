/*
 * Changes how other players' voices sound while a fog weather is on, and puts them back when it
 * ends. A persistent component runs each LateUpdate. For every other player it finds the voice
 * filter and snapshots its settings into a Voice on first sight. It then applies the frozen-fog
 * treatment, or muffles and flattens voices farther than Close from the listener, or restores near
 * ones. Volume changes go through the shared Hushed and Quieted tables, stamped with HushedFrame,
 * which the Harmony postfix on CharacterVoiceHandler.Update applies again after the handler's own
 * update.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
namespace TrueFinalAscent
{
    internal sealed class FinalAscentFogVoices : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Distance from the listener's ear beyond which Sleeping Fog alters a voice; a player
        /// exactly 5.0 away still counts as near.
        /// </summary>
        private const float Close = 5.0f;
        /// <summary>
        /// Low-pass cutoff in Hz for bent voices; with Thin as the high-pass cutoff, the band left
        /// is roughly 180 to 3200 Hz.
        /// </summary>
        private const float Muffle = 3200.0f;
        private const float Thin = 180.0f;
        private static FinalAscentFogVoices _instance;
        /// <summary>
        /// Snapshot per filter, kept until the full Straighten so restoring uses values from before
        /// any change; entries for players who leave stay until then.
        /// </summary>
        private readonly Dictionary<VoiceObscuranceFilter, Voice> _known = new Dictionary<VoiceObscuranceFilter, Voice>();
        /// <summary>
        /// Cache from character to filter; a destroyed filter compares equal to null and is looked
        /// up again.
        /// </summary>
        private readonly Dictionary<Character, VoiceObscuranceFilter> _filters = new Dictionary<Character, VoiceObscuranceFilter>();
        /// <summary>
        /// _told and _toldHush let each log line appear once per fog episode; the full Straighten
        /// resets them.
        /// </summary>
        private bool _told;
        /// <summary>
        /// Handlers to silence, rebuilt each LateUpdate and read by the postfix.
        /// </summary>
        internal static readonly Dictionary<CharacterVoiceHandler, AudioSource> Hushed = new Dictionary<CharacterVoiceHandler, AudioSource>();
        /// <summary>
        /// Handlers whose volume the postfix multiplies by the paired factor.
        /// </summary>
        internal static readonly Dictionary<CharacterVoiceHandler, KeyValuePair<AudioSource, float>> Quieted = new Dictionary<CharacterVoiceHandler, KeyValuePair<AudioSource, float>>();
        /// <summary>
        /// Frame of the last LateUpdate that filled the tables; -1 until the first one.
        /// </summary>
        internal static int HushedFrame = -1;
        private bool _toldHush;

        internal static void Install()
        {
            if (_instance != null)
            {
                return;
            }
            var host = new GameObject("FA_FogVoices");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentFogVoices>();
        }

        private void LateUpdate()
        {
            // Ice fog counts as open even with Lift at 0, and then sends every voice through
            // Freeze.
            bool freeze = FinalAscentIceFog.Sounding;
            bool open = FinalAscentSleepFogSky.Lift > 0.0f || freeze;
            Character me = Character.localCharacter;
            if (!open || me == null)
            {
                Straighten();
                return;
            }
            // Tables are rebuilt from scratch each frame, so a player who comes back inside Close
            // or whose fog thins stops being silenced.
            if (Hushed.Count > 0)
            {
                Hushed.Clear();
            }
            if (Quieted.Count > 0)
            {
                Quieted.Clear();
            }
            PeakHandler peak = Singleton<PeakHandler>.Instance;
            // Silencing applies only when the Sleeping Fog is flagged impossible, and is dropped
            // during the peak cinematic.
            bool mute = FinalAscentWeatherApi.Impossible("sleepfog") && !(peak != null && peak.isPlayingCinematic);
            // The postfix runs in the next frame's Update, sees a difference of 1 and still
            // applies these tables.
            HushedFrame = Time.frameCount;
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character one = all[i];
                if (one == null || one == me)
                {
                    continue;
                }
                VoiceObscuranceFilter works = FilterOf(one);
                if (works == null)
                {
                    continue;
                }
                Voice voice = Remember(works);
                if (voice == null)
                {
                    continue;
                }
                // Frozen fog takes precedence; otherwise voices beyond Close are bent, and
                // silenced when mute is set, while near voices are restored.
                if (freeze)
                {
                    Freeze(voice, one);
                }
                else if (Vector3.Distance(one.Center, FinalAscentViewer.Ear) > Close)
                {
                    Bend(voice);
                    if (mute)
                    {
                        Hush(voice);
                    }
                }
                else
                {
                    Straighten(voice);
                }
            }
        }

        private VoiceObscuranceFilter FilterOf(Character one)
        {
            VoiceObscuranceFilter works;
            if (_filters.TryGetValue(one, out works) && works != null)
            {
                return works;
            }
            // includeInactive true also finds filters on disabled children.
            works = one.GetComponentInChildren<VoiceObscuranceFilter>(true);
            if (works != null)
            {
                _filters[one] = works;
            }
            else
            {
                _filters.Remove(one);
            }
            return works;
        }

        private Voice Remember(VoiceObscuranceFilter works)
        {
            Voice voice;
            // An existing snapshot is returned unchanged, so it keeps the values captured before
            // any bending.
            if (_known.TryGetValue(works, out voice))
            {
                return voice;
            }
            // Handler and Source come from the filter's own GameObject and may be null; Hush and
            // Freeze then skip the volume step.
            voice = new Voice
            {
                Works = works,
                Handler = works.GetComponent<CharacterVoiceHandler>(),
                Source = works.GetComponent<AudioSource>(),
                WasEnabled = works.enabled,
            };
            if (voice.Source != null)
            {
                voice.WasBlend = voice.Source.spatialBlend;
            }
            if (works.lowPass != null)
            {
                voice.WasLow = works.lowPass.enabled;
                voice.WasCutoff = works.lowPass.cutoffFrequency;
            }
            if (works.highPass != null)
            {
                voice.WasHigh = works.highPass.enabled;
            }
            if (works.reverb != null)
            {
                voice.WasReverb = works.reverb.enabled;
                voice.WasPreset = works.reverb.reverbPreset;
            }
            _known[works] = voice;
            return voice;
        }

        private void Bend(Voice voice)
        {
            if (voice.Source != null)
            {
                // spatialBlend 0 makes the source fully 2D, so the voice loses direction; it is
                // written on every call, even when already bent, so a value set elsewhere is
                // overwritten each frame.
                voice.Source.spatialBlend = 0.0f;
            }
            // The filter settings below are applied once per bend; Bent is shared with Freeze, so
            // whichever path set it first decides them until a Straighten.
            if (voice.Bent)
            {
                return;
            }
            voice.Bent = true;
            // The obscurance filter is switched off while its low-pass, high-pass and reverb are
            // set by hand below.
            voice.Works.enabled = false;
            if (voice.Works.lowPass != null)
            {
                voice.Works.lowPass.enabled = true;
                voice.Works.lowPass.cutoffFrequency = Muffle;
            }
            if (voice.Works.highPass != null)
            {
                voice.Works.highPass.enabled = true;
                voice.Works.highPass.cutoffFrequency = Thin;
            }
            if (voice.Works.reverb != null)
            {
                voice.Works.reverb.enabled = true;
                voice.Works.reverb.reverbPreset = AudioReverbPreset.Room;
            }
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: voices beyond {Close:0}m become "
                    + "directionless, echoey and flat.");
            }
        }

        private void Freeze(Voice voice, Character one)
        {
            float strength = FinalAscentIceFog.VoiceFog(one);
            // Strength at or below 0.05 counts as clear and restores the voice.
            if (strength <= 0.05f)
            {
                Straighten(voice);
                return;
            }
            if (!voice.Bent)
            {
                voice.Bent = true;
                voice.Works.enabled = false;
                if (voice.Works.reverb != null)
                {
                    voice.Works.reverb.enabled = true;
                    voice.Works.reverb.reverbPreset = AudioReverbPreset.Stoneroom;
                }
            }
            if (voice.Works.lowPass != null)
            {
                voice.Works.lowPass.enabled = true;
                // Cutoff falls as the fog thickens: strength 0.5 gives 5650 Hz and strength 1
                // gives 3800 Hz; it is set every frame because strength changes.
                voice.Works.lowPass.cutoffFrequency = Mathf.Lerp(7500.0f, 3800.0f, strength);
            }
            if (voice.Handler != null && voice.Source != null)
            {
                // Example: strength 0.5 with VoiceMute 0 gives 0.75, and VoiceMute 1 gives 0, a
                // silent voice; the postfix multiplies the volume by this after the handler's
                // Update.
                float quieter = Mathf.Lerp(1.0f, 0.5f, strength) * (1.0f - FinalAscentIceFog.VoiceMute(one));
                Quieted[voice.Handler] = new KeyValuePair<AudioSource, float>(voice.Source, quieter);
            }
        }

        private void Hush(Voice voice)
        {
            if (voice.Handler == null || voice.Source == null)
            {
                return;
            }
            // The volume is zeroed now and also recorded, so the postfix zeroes it again after the
            // handler's next Update.
            Hushed[voice.Handler] = voice.Source;
            voice.Source.volume = 0.0f;
            if (!_toldHush)
            {
                _toldHush = true;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog (Brutal): voices beyond {Close:0}m fall silent.");
            }
        }

        private void Straighten(Voice voice)
        {
            // Only bent voices are touched, so near voices cost nothing here.
            if (!voice.Bent)
            {
                return;
            }
            voice.Bent = false;
            if (voice.Source != null)
            {
                voice.Source.spatialBlend = voice.WasBlend;
            }
            if (voice.Works.lowPass != null)
            {
                voice.Works.lowPass.enabled = voice.WasLow;
                voice.Works.lowPass.cutoffFrequency = voice.WasCutoff;
            }
            if (voice.Works.highPass != null)
            {
                voice.Works.highPass.enabled = voice.WasHigh;
            }
            if (voice.Works.reverb != null)
            {
                voice.Works.reverb.enabled = voice.WasReverb;
                voice.Works.reverb.reverbPreset = voice.WasPreset;
            }
            voice.Works.enabled = voice.WasEnabled;
        }

        private void Straighten()
        {
            // Full reset when no fog is on: caches and volume tables are emptied so the postfix
            // stops acting, then every snapshot whose filter still exists is restored.
            if (_filters.Count > 0)
            {
                _filters.Clear();
            }
            if (Hushed.Count > 0)
            {
                Hushed.Clear();
            }
            if (Quieted.Count > 0)
            {
                Quieted.Clear();
            }
            _toldHush = false;
            if (_known.Count == 0)
            {
                return;
            }
            foreach (Voice voice in _known.Values)
            {
                // Filters destroyed along with their player are skipped.
                if (voice.Works != null)
                {
                    Straighten(voice);
                }
            }
            // With the snapshots cleared, the next fog episode takes fresh ones.
            _known.Clear();
            _told = false;
        }

        /// <summary>
        /// Per-voice snapshot of every setting Bend and Freeze change, plus Bent, which is true
        /// while changed settings are in place.
        /// </summary>
        private sealed class Voice
        {
            internal VoiceObscuranceFilter Works;
            internal CharacterVoiceHandler Handler;
            internal AudioSource Source;
            internal bool WasEnabled;
            internal float WasBlend;
            internal bool WasLow;
            internal bool WasHigh;
            internal bool WasReverb;
            internal float WasCutoff;
            internal AudioReverbPreset WasPreset;
            internal bool Bent;
        }
    }
    [HarmonyPatch(typeof(CharacterVoiceHandler), "Update")]
    internal static class FinalAscentFogVoicesHush
    {
        private static void Postfix(CharacterVoiceHandler __instance)
        {
            // Nothing to do when both tables are empty or the stamp is older than the previous
            // frame, which happens once LateUpdate stops filling them.
            if ((FinalAscentFogVoices.Hushed.Count == 0 && FinalAscentFogVoices.Quieted.Count == 0)
                || Time.frameCount - FinalAscentFogVoices.HushedFrame > 1)
            {
                return;
            }
            AudioSource quiet;
            // Hushed is checked first, so a handler in both tables is silenced rather than scaled.
            if (FinalAscentFogVoices.Hushed.TryGetValue(__instance, out quiet) && quiet != null)
            {
                quiet.volume = 0.0f;
                return;
            }
            KeyValuePair<AudioSource, float> muffled;
            if (FinalAscentFogVoices.Quieted.TryGetValue(__instance, out muffled) && muffled.Key != null)
            {
                // Multiplying after Update scales whatever volume the handler set this frame; a
                // destroyed source fails the null check.
                muffled.Key.volume *= muffled.Value;
            }
        }
    }
}
