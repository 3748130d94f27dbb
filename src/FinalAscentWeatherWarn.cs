using System;
using UnityEngine;

namespace TrueFinalAscent
{
    // The two-step warning every hazard announces itself with (CR9): an announcement first, with a banner,
    // then ONE clipped echo a beat later. A plain warning plays its stinger alone at normal pitch.
    internal static class FinalAscentWeatherWarn
    {
        // Two sources, not one: an echo-only source would cut into the NEXT warning's stinger.
        // A source each, no collisions.
        private static AudioSource _voice;                                        // the stinger.
        private static AudioSource _echo;                                         // the echo, a beat later.

        internal static void Show(WeatherEntry entry)
        {
            if (entry == null) return;
            if (entry.Prepare != null) entry.Prepare();                           // before the sounds.
            // The sound needs at least one name; an empty array skips the sound but the banner
            // still shows.
            if (entry.WarnSound != null && entry.WarnSound.Length > 0) Sound(entry.WarnSound, entry.WarnPlain);
            // Without a banner key the warning is sound only.
            if (string.IsNullOrEmpty(entry.WarnKey)) return;
            GUIManager gui = GUIManager.instance;
            FinalAscentBanner.Show(FinalAscentText.Get(entry.WarnKey), entry.WarnColor, null,
                gui != null ? gui.lavaRises : null, entry.WarnSeconds, entry.WarnPlain, null,
                entry.WarnRamp != null ? entry.WarnRamp() : null, entry.WarnDress);
        }

        private static void Sound(string[] names, bool plain)
        {
            // The stinger and the echo are drawn independently, so with several names they may
            // differ or match.
            AudioClip stinger = FinalAscentLarder.Sound(names[UnityEngine.Random.Range(0, names.Length)]);
            AudioClip echo = FinalAscentLarder.Sound(names[UnityEngine.Random.Range(0, names.Length)]);
            // A missing stinger drops the echo too, even when the echo clip loaded.
            if (stinger == null) return;
            // Both sources are made together on the first sound, so _echo is set whenever _voice
            // is. The host survives scene loads, so they are made once.
            if (_voice == null)
            {
                GameObject host = new GameObject("FA_WarnVoice");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _voice = host.AddComponent<AudioSource>();
                _echo = host.AddComponent<AudioSource>();
                foreach (AudioSource source in new[] { _voice, _echo })
                {
                    source.playOnAwake = false;
                    source.spatialBlend = 0;                                      // 2-D: a warning is from nowhere.
                    source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                }
            }
            // A plain warning resets the pitch to 1, because the lowered pitch of an earlier
            // warning stays on the shared source.
            if (plain) { _voice.pitch = 1f; _voice.PlayOneShot(stinger); return; }
            _voice.pitch = UnityEngine.Random.Range(0.82f, 0.92f);                // lowered: an AUTOMATED label.
            // PlayOneShot lets a new stinger layer over one still playing rather than cut it.
            _voice.PlayOneShot(stinger);
            if (echo != null)
            {
                // The echo takes the clip slot and PlayDelayed, so a later echo replaces one not
                // yet finished.
                _echo.clip = echo;
                _echo.volume = 0.85f;
                // Range 0.78-0.9 sits below the stinger's 0.82-0.92 on average, so the echo
                // usually lands lower.
                _echo.pitch = UnityEngine.Random.Range(0.78f, 0.9f);              // a beat lower again: a label, not a voice.
                _echo.PlayDelayed(0.55f);                                         // CR24 SB24-3: after the official opener lands.
            }
        }
    }
}
