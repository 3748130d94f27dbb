/*
 * Plays the antigravity audio: bubble enter and exit sounds, a blink tick, and a looping hum that
 * ducks the mixer's music volume. Sounds and their sources are found or created lazily, with each
 * source on its own persistent object. Update calls Hold every frame to ease the hum's loudness,
 * and Hush lowers MusicVolume in step, remembering the original level and restoring it when the
 * hum reaches zero.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent
{
    internal static class FinalAscentAntigravSound
    {
        private const string Tag = "[FinalAscent]";

        static SFX_Instance _in, _out;
        static AudioClip _inClip, _outClip;
        static AudioSource _gate;
        static bool _looked;

        /// <summary>
        /// Tries the loaded "nadir-music" first, then the ambience's nadir stinger, and then a
        /// loaded clip by name.
        /// </summary>
        static AudioClip Pick()
        {
            var music = FinalAscentLarder.Sound("nadir-music");
            if (music != null)
            {
                return music;
            }
            var ambience = UnityEngine.Object.FindAnyObjectByType<AmbienceAudio>();
            if (ambience != null && ambience.climbStingerNadir != null)
            {
                return ambience.climbStingerNadir;
            }
            return FinalAscentLarder.Sound("Music Nadir Climb");
        }

        static AudioMixerGroup Desk() => FinalAscentLarder.Bus();

        /// <summary>
        /// Scans once per session. The first SFX instance whose name contains each marker is kept,
        /// and it warns when no sound at all was found.
        /// </summary>
        static void Look()
        {
            if (_looked)
            {
                return;
            }
            _looked = true;
            foreach (var instance in Resources.FindObjectsOfTypeAll<SFX_Instance>())
            {
                if (instance == null || instance.name == null)
                {
                    continue;
                }
                if (_in == null
                    && instance.name.IndexOf("BubbleEnter", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _in = instance;
                }
                else if (_out == null
                    && instance.name.IndexOf("BubbleExit", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _out = instance;
                }
            }
            _inClip = FinalAscentLarder.Sound("bubble ENTER");
            _outClip = FinalAscentLarder.Sound("bubble EXIT");
            if (_inClip == null && _outClip == null && _in == null && _out == null)
            {
                Plugin.Log.LogWarning(
                    $"{Tag} Antigravity: no bubble sounds found - the field turns on and off silently.");
            }
        }

        static AudioSource _tick;

        private const string MusicKnob = "MusicVolume";

        private const float Silence = -80f;

        static bool _tookMusic;

        static float _wasMusic;

        /// <summary>
        /// `much` 0 restores the remembered level. Otherwise volume is lerped from the original
        /// toward −80 dB: with an original of 0 dB, `much` 0.5 gives −40 dB. If the mixer does not
        /// expose the knob, nothing changes.
        /// </summary>
        static void Hush(float much)
        {
            much = Mathf.Clamp01(much);
            if (much <= 0.001f && !_tookMusic)
            {
                return;
            }
            var mixer = FinalAscentLarder.Mixer();
            if (mixer == null)
            {
                return;
            }
            if (!_tookMusic)
            {
                if (!mixer.GetFloat(MusicKnob, out _wasMusic))
                {
                    return;
                }
                _tookMusic = true;
                Plugin.Log.LogInfo($"{Tag} Antigravity: music was at {_wasMusic:0.#} dB - " +
                                   "remembered and restored at the end.");
            }
            if (much <= 0.001f)
            {
                mixer.SetFloat(MusicKnob, _wasMusic);
                _tookMusic = false;
                return;
            }
            mixer.SetFloat(MusicKnob, Mathf.Lerp(_wasMusic, Silence, much));
        }

        static Vector3 Here() => FinalAscentViewer.Ear;

        /// <summary>
        /// Prefers the game's SFX player at the listener position. The loaded clip plays on the 2D
        /// gate source only when that gives no result.
        /// </summary>
        static void Play(SFX_Instance what, AudioClip fallback)
        {
            Look();
            if (what != null && SFX_Player.instance != null
                && SFX_Player.instance.PlaySFX(what, Here()) != null)
            {
                return;
            }
            if (fallback == null) return;
            Voice().PlayOneShot(fallback, Loud);
        }

        static AudioSource Voice()
        {
            if (_gate == null)
            {
                var go = new GameObject("FA_AntigravGate");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _gate = go.AddComponent<AudioSource>();
                _gate.spatialBlend = 0f;
                _gate.playOnAwake = false;
                _gate.outputAudioMixerGroup = Desk();
            }
            return _gate;
        }

        private const float Tick = 0.25f;

        const float Gate = 3f;

        const float Loud = 0.7f;

        internal static void On() => Play(_in, _inClip);

        /// <summary>
        /// Preloads the bubble clips so the first play does not wait on loading audio data.
        /// </summary>
        internal static void Warm()
        {
            Look();
            Load(_inClip);
            Load(_outClip);
            if (_in != null && _in.clips != null)
            {
                foreach (var clip in _in.clips)
                {
                    Load(clip);
                }
            }
        }

        static void Load(AudioClip clip)
        {
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
        }

        static bool _enterNoted;

        /// <summary>
        /// Volume is the SFX setting times 3, clamped to 0.7–1: a setting of 0.3 gives 0.9. It
        /// falls back to the recording at 0.7, and only the first play is logged.
        /// </summary>
        internal static void Enter()
        {
            Look();
            var played = _in != null && _in.clips != null && _in.clips.Length > 0;
            var clip = played ? _in.GetClip() : null;
            float volume = played && _in.settings != null
                ? Mathf.Clamp(_in.settings.volume * Gate, Loud, 1f)
                : Loud;
            if (clip == null)
            {
                clip = _inClip;
                volume = Loud;
            }
            if (clip == null)
            {
                return;
            }
            Load(clip);
            Voice().PlayOneShot(clip, volume);
            if (!_enterNoted)
            {
                _enterNoted = true;
                Plugin.Log.LogInfo($"[FinalAscent] Warp Zone: bubble enter '{clip.name}' (" +
                                   (played ? $"from {_in.name}" : "recording") +
                                   $", data {clip.loadState}, volume {volume:0.##}).");
            }
        }

        internal static void Off() => Play(_out, _outClip);

        /// <summary>
        /// Does nothing if the tick clip cannot be found. Each tick gets a random pitch between 0.9
        /// and 1.15.
        /// </summary>
        internal static void Blink()
        {
            if (_tick == null)
            {
                var clip = FinalAscentLarder.Sound("Au_WarpCompass");
                if (clip == null)
                {
                    return;
                }
                var go = new GameObject("FA_AntigravTick");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _tick = go.AddComponent<AudioSource>();
                _tick.clip = clip;
                _tick.spatialBlend = 0f;
                _tick.volume = Tick;
                _tick.playOnAwake = false;
                _tick.outputAudioMixerGroup = Desk();
            }
            _tick.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
            _tick.PlayOneShot(_tick.clip, Tick);
        }

        static AudioSource _hum;

        static float _loud;

        const float Loudest = 0.7f;

        /// <summary>
        /// Loudness moves at 0.8 per second toward `much` × 0.7, so going from silent to full takes
        /// about 0.875 s. The music duck follows the same ratio, so a full hum means fully ducked
        /// music.
        /// </summary>
        internal static void Hold(float much)
        {
            _loud = Mathf.MoveTowards(
                _loud, Mathf.Clamp01(much) * Loudest, Time.deltaTime * 0.8f);
            Hush(_loud / Loudest);
            if (_loud <= 0.001f)
            {
                if (_hum != null && _hum.isPlaying)
                {
                    _hum.Stop();
                }
                return;
            }
            if (_hum == null)
            {
                var clip = Pick();
                if (clip == null)
                {
                    return;
                }
                Plugin.Log.LogInfo($"[FinalAscent] Antigravity: music '{clip.name}' " +
                                   $"({clip.length:0.0}s) at {Loudest:0.00} of the effects volume.");
                var go = new GameObject("FA_AntigravHum");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _hum = go.AddComponent<AudioSource>();
                _hum.clip = clip;
                _hum.loop = true;
                _hum.spatialBlend = 0f;
                _hum.volume = 0f;
                _hum.outputAudioMixerGroup = Desk();
            }
            _hum.volume = _loud;
            if (!_hum.isPlaying)
            {
                _hum.Play();
            }
        }
    }
}
