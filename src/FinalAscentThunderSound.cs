/*
 * Plays a thunderstorm's sound: strikes, a warning, a giant bolt, a wind bed with gusts and
 * passing thunder, a looping residue and a crackle on a character. Everything goes through a pool
 * of AudioSources on one persistent Host object. Ensure creates that host on first use and starts
 * LoadAll, which reads audio files beside the assembly into one long take, cut up by the Near and
 * Far cue sheets, and into lists of cracks and rolls. Until those arrive, or if they are absent,
 * callers fall back to game clips from FinalAscentLarder or play less. Play records each voice's
 * intended volume and cutoff as a Tone and, when asked, a Fade, which Host.Update scales by the
 * flood weather and steps every frame. Tick schedules gusts and rumbles against Time.time, so they
 * only come while it keeps being called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace TrueFinalAscent
{
    /// <summary>
    /// All state is static and shared by every caller; the per-frame work runs on the Host
    /// component that Ensure creates.
    /// </summary>
    internal static class FinalAscentThunderSound
    {
        /// <summary>
        /// One cue in the takes clip: a start and end time in seconds, and a gain that PlayCut
        /// multiplies into the requested volume.
        /// </summary>
        private struct Cut
        {
            internal float From;
            internal float To;
            internal float Gain;

            internal Cut(float from, float to, float gain)
            {
                From = from;
                To = to;
                Gain = gain;
            }
        }

        // The cue sheet: ranges of the take in seconds, each with its own gain.
        private static readonly Cut[] Near =
        {
            new Cut( 0.11f,   8f, 0.6f),
            new Cut(11.98f,  16.6f, 1f),
            new Cut(27.48f,  33.55f, 1f),
            new Cut(45.12f,  52.6f, 0.9f),
            new Cut(70.14f,  77.1f, 0.42f),
            new Cut(90.1f,  99.1f, 1f),
            new Cut(106.09f,  114.5f, 0.38f),
            new Cut(122.06f,  129.35f, 0.45f),
        };

        /// <summary>
        /// Cues used for distant rolls, the warning's low turn and the Rolling strike, while Near
        /// feeds close hits, doubles and the giant bolt.
        /// </summary>
        private static readonly Cut[] Far =
        {
            new Cut(16.6f,  24.4f, 1f),
            new Cut(34.59f,  44f, 0.44f),
            new Cut(53.27f,  60f, 0.78f),
            new Cut(80.2f,  89.4f, 1f),
            new Cut(114.5f,  121.8f, 1f),
            new Cut(129.35f,  141.5f, 1f),
        };

        /// <summary>
        /// Index of the cue last picked from each sheet, so PickCut can avoid repeating it; -1
        /// means nothing has been picked yet, so any index is allowed.
        /// </summary>
        private static int _lastNear = -1;
        private static int _lastFar = -1;

        /// <summary>
        /// Clip names resolved through FinalAscentLarder.Sound: one random entry for a close
        /// strike, three for the giant bolt.
        /// </summary>
        private static readonly string[] Blasts =
        {
            "Au_ExplosionLayer1", "Au_ExplosionLayer2", "Au_ExplosionLayer4",
            "Au_ExplosionLayer5", "Au_ExplosionLayer6", "Au_ExplosionLayer7",
        };

        /// <summary>
        /// Three of these are picked at random, possibly repeating, for the stone landing after the
        /// giant bolt.
        /// </summary>
        private static readonly string[] Rocks =
        {
            "Au_StoneHit3", "Au_Stonehit4", "Au_Stonehit5",
        };

        /// <summary>
        /// Lives on the DontDestroyOnLoad object, so the pool and the fades outlive scene loads;
        /// its Update is the only place that ramps fade volumes.
        /// </summary>
        private sealed class Host : MonoBehaviour
        {
            /// <summary>
            /// The reusable voices. Voice() adds to this list when every entry is busy, and nothing
            /// in this class removes from it.
            /// </summary>
            internal readonly List<AudioSource> Voices = new List<AudioSource>();
            /// <summary>
            /// For each voice, the Time.time until which it stays reserved. It covers the stretch
            /// of a PlayDelayed call before the voice reports isPlaying, so a delayed voice is not
            /// handed out twice.
            /// </summary>
            internal readonly Dictionary<AudioSource, float> Busy = new Dictionary<AudioSource, float>();
            /// <summary>
            /// Volume envelopes in progress, at most one per voice, because Play removes a voice's
            /// old fade before adding a new one.
            /// </summary>
            internal readonly List<Fade> Fades = new List<Fade>();
            /// <summary>
            /// The Tone for every pooled voice, created together with the voice in Voice() and
            /// updated on each Play.
            /// </summary>
            internal readonly Dictionary<AudioSource, Tone> Given = new Dictionary<AudioSource, Tone>();
            /// <summary>
            /// Tones of crackle voices parented to characters; these sit outside the pool and are
            /// dropped here once Unity has destroyed their AudioSource.
            /// </summary>
            internal readonly List<Tone> Crackles = new List<Tone>();
            /// <summary>
            /// Whether the weather was dulling sound on the previous frame.
            /// </summary>
            private bool _dulled;

            private void Update()
            {
                float heard = TrueFinalAscent.FinalAscentFlood.WeatherHeard;
                float cut = TrueFinalAscent.FinalAscentFlood.WeatherCut;
                // Dulled means the weather lowers volume or cuts highs. Heard 1 with cut 22000 is
                // clear weather, in which case the Tones are not reapplied this frame.
                bool enough = heard < 1f || cut < 22000f;

                // A voice's own volume and filter are respected unless the weather is dulled, or was
                // dulled last frame and has to be put back.
                if (enough || _dulled)
                {
                    // Only playing voices are touched; an idle one gets its values from the next
                    // Play that takes it.
                    foreach (KeyValuePair<AudioSource, Tone> one in Given)
                        if (one.Key != null && one.Key.isPlaying)
                            one.Value.Apply(heard, cut);
                }
                // Walks backwards so RemoveAt does not skip the next entry; a destroyed
                // AudioSource compares equal to null through Unity's equality.
                for (int j = Crackles.Count - 1; j >= 0; j--)
                {
                    if (Crackles[j].Voice == null)
                        Crackles.RemoveAt(j);
                    else if (enough || _dulled)
                        Crackles[j].Apply(heard, cut);
                }
                // Stored after applying, so the first clear frame after dulled weather still runs
                // Apply once with heard 1 and cut 22000, putting the Tone values back.
                _dulled = enough;

                // Backwards for the same reason as the crackle loop: entries are removed as they
                // finish.
                for (int i = Fades.Count - 1; i >= 0; i--)
                {
                    Fade one = Fades[i];
                    float at = Time.time - one.Start;
                    // A negative age means the delayed start has not come yet; the voice keeps the
                    // volume Play gave it, which is 0 when there is a fade-in.
                    if (at < 0f)
                        continue;
                    // The 0.2 s grace lets a voice that has just been told to play report
                    // isPlaying before a stopped voice is taken as finished and its fade
                    // discarded.
                    if (one.Voice == null || (!one.Voice.isPlaying && at > 0.2f))
                    {
                        Fades.RemoveAt(i);
                        continue;
                    }
                    float fading = one.In > 0f ? Mathf.Clamp01(at / one.In) : 1f;
                    // Hold counts from Start, fade-in included. For example, In 1, Hold 6 and Out
                    // 2 give 0.5 at 0.5 s, 1 from 1 s to 6 s, 0.5 at 7 s and 0 at 8 s, when the
                    // voice is stopped.
                    float ending = at > one.Hold ? Mathf.Clamp01(1f - (at - one.Hold) / one.Out) : 1f;
                    one.Voice.volume = one.Volume * fading * ending * TrueFinalAscent.FinalAscentFlood.WeatherHeard;
                    // Stopping the voice makes isPlaying false, which returns it to the pool once
                    // its Busy time has passed.
                    if (at > one.Hold + one.Out)
                    {
                        one.Voice.Stop();
                        Fades.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// The volume and low-pass cutoff a voice was asked for before weather; Apply turns them
        /// into the values the AudioSource actually uses.
        /// </summary>
        private sealed class Tone
        {
            internal AudioSource Voice;
            internal AudioLowPassFilter Filter;
            internal float Volume;
            internal float Cut;

            // Defers to a fade in motion, which owns the volume; the filter is always set.
            internal void Apply(float heard, float cut)
            {
                // Scans every fade for this voice. It reads the static _host, so Ensure must have
                // run before any Tone is applied.
                bool planned = false;
                foreach (Fade one in _host.Fades)
                    planned |= one.Voice == Voice;
                if (!planned)
                    Voice.volume = Volume * heard;
                if (Filter != null)
                    Filter.cutoffFrequency = Mathf.Min(Cut, cut);
            }
        }

        /// <summary>
        /// Start is the Time.time at which playback begins, after the delay; In, Hold and Out are
        /// seconds of that playback.
        /// </summary>
        private sealed class Fade
        {
            internal AudioSource Voice;
            internal float Start;
            internal float Volume;
            internal float In;
            internal float Hold;
            internal float Out;
        }

        /// <summary>
        /// Subfolder next to the mod's assembly that LoadAll scans.
        /// </summary>
        private const string Folder = "Sounds";

        /// <summary>
        /// Speed of sound in air, used to turn a strike's distance into the delay before it is
        /// heard.
        /// </summary>
        private const float SoundSpeed = 343f; // m/s

        private const float RumbleLeast = 6f; // s
        private const float RumbleMost = 15f; // s
        private const float GustLeast = 3f; // s
        private const float GustMost = 15f; // s

        private const float StrikeVolume = 1f;
        private const float RumbleVolume = 0.9f;
        private const float WindBed = 0.11f;
        private const float GustLeastVolume = 0.2f;
        private const float GustMostVolume = 0.55f;
        /// <summary>
        /// Strikes nearer than this count as overhead, and it is the distance at which a
        /// character's crackle fades out completely.
        /// </summary>
        private const float CloseMeters = 45f;
        private const float ResidueVolume = 0.22f;

        /// <summary>
        /// Any audio file whose lowercased name contains this becomes the takes clip; the Near and
        /// Far cue times refer to positions in that recording.
        /// </summary>
        private const string TakesName = "thunderstorm-takes-07";

        /// <summary>
        /// Null until LoadAll has loaded the take; each take-based branch checks it and falls back,
        /// and PlayCut does nothing without it.
        /// </summary>
        private static AudioClip _takes;

        /// <summary>
        /// Keeps LoadAll from being started again if a new host is ever made.
        /// </summary>
        private static bool _loading;
        private static Host _host;
        /// <summary>
        /// The looping wind bed made by Tick, with its own low-pass filter; it is not a pooled
        /// voice, so Tick sets its weather itself on each call.
        /// </summary>
        private static AudioSource _bed;
        private static AudioLowPassFilter _bedDull;
        private const float BedCut = 5500f; // Hz

        /// <summary>
        /// The looping static made by Residue, which is outside the pool, so Host.Update does not
        /// dull it.
        /// </summary>
        private static AudioSource _residue;
        private static AudioClip _crackle;
        private static AudioClip _static;
        /// <summary>
        /// Loaded files whose names mention lightning or crack go to Cracks; every other non-take
        /// file goes to Rolls.
        /// </summary>
        private static readonly List<AudioClip> Cracks = new List<AudioClip>();
        private static readonly List<AudioClip> Rolls = new List<AudioClip>();

        /// <summary>
        /// Time.time at which the next rumble and the next gust are due; both start at 0, so the
        /// first Tick with mood of at least 0.5 fires each at once.
        /// </summary>
        private static float _nextRumble;
        private static float _nextGust;

        /// <summary>
        /// Low-pass cutoffs for the warning, keeping its roll and its crack muffled and distant.
        /// </summary>
        private const float WarnRollCut = 1500f;
        private const float WarnStrikeCut = 2200f;

        // The most dangerous sky: the rumble swells, the gusts and the wind bed blow harder.
        private const float FierceBed = 2.2f;
        /// <summary>
        /// The bed's cutoff at full fierceness, still capped by the weather's cut.
        /// </summary>
        private const float FierceBedCut = 9000f;
        private const float FierceGust = 1.5f;
        private const float FierceRumble = 1.4f;
        private const float FierceSooner = 0.5f;

        /// <summary>
        /// Converts meters into game units, the inverse of Strike's multiplication by
        /// CharacterStats.unitsToMeters.
        /// </summary>
        private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

        /// <summary>
        /// Every public entry calls this first; Play, Voice and Tone.Apply rely on _host being set
        /// afterwards.
        /// </summary>
        private static Host Ensure()
        {
            if (_host != null)
                return _host;

            GameObject root = new GameObject("FA_ThunderSound");
            // Kept across scene loads, together with the pool, the fades and the loading coroutine
            // running on it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _host = root.AddComponent<Host>();
            if (!_loading)
            {
                _loading = true;
                // The coroutine runs on the host, so loading continues across frames while sounds
                // that don't need the files can already play.
                _host.StartCoroutine(LoadAll());
            }
            return _host;
        }

        // Every sound file in the folder beside the mod: the takes, the cracks and the rolls.
        private static IEnumerator LoadAll()
        {
            // Falls back to a relative "." when the assembly has no directory.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentThunderSound).Assembly.Location) ?? ".", Folder);
            if (!Directory.Exists(folder))
                yield break;

            foreach (string file in Directory.GetFiles(folder))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS
                    : extension == ".mp3" ? AudioType.MPEG
                    : extension == ".wav" ? AudioType.WAV
                    : AudioType.UNKNOWN;
                // Files in any other format are skipped.
                if (type == AudioType.UNKNOWN)
                    continue;

                string name = Path.GetFileNameWithoutExtension(file);
                string lower = name.ToLowerInvariant();
                bool takes = lower.Contains(TakesName);

                // Uses Unity's web request on a file URI to decode the file into an AudioClip; the
                // using block disposes the request even when the loop continues early.
                using (UnityWebRequest ask = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
                {
                    DownloadHandlerAudioClip handler = ask.downloadHandler as DownloadHandlerAudioClip;
                    if (takes && handler != null)
                        handler.compressed = true;

                    // Files are loaded one after another, each awaited before the next starts.
                    yield return ask.SendWebRequest();

                    if (ask.result != UnityWebRequest.Result.Success)
                        continue;

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(ask);
                    if (clip == null)
                        continue;

                    clip.name = name;
                    if (takes)
                        _takes = clip;
                    else
                        (lower.Contains("lightning") || lower.Contains("crack") ? Cracks : Rolls).Add(clip);
                }
            }
        }

        /// <summary>
        /// Lets callers create the host and start loading ahead of the first storm sound.
        /// </summary>
        internal static void Warm() => Ensure();

        // The warning: a low turn of thunder, and one hard crack after the given delay.
        internal static void Warning(float crackDelay, float crackLoud)
        {
            Host host = Ensure();
            if (_takes != null)
            {
                // A far cue, muffled to WarnRollCut, starting at once at center pan and swelling
                // in over 0.6 s.
                PlayCut(PickCut(Far, ref _lastFar), RumbleVolume, UnityEngine.Random.Range(0.78f, 0.86f),
                    WarnRollCut, 0f, 0f, 0.6f);
                // The crack: a near cue at the caller's loudness, arriving after crackDelay with a
                // short 0.12 s fade-in.
                PlayCut(PickCut(Near, ref _lastNear), crackLoud, UnityEngine.Random.Range(0.82f, 0.88f),
                    WarnStrikeCut, 0f, crackDelay, 0.12f);
            }
            else
            {
                // Without the take, a roll stands in for the low turn; if Rolls is empty this
                // plays nothing.
                Play(Pick(Rolls), 0.8f, UnityEngine.Random.Range(0.8f, 0.9f), WarnRollCut, 0f, 0f, 0f, 0.5f);
            }
            // Played whether or not the take exists, quietly at 30% of the crack's loudness;
            // silent if no crack files were loaded.
            Play(Pick(Cracks), crackLoud * 0.3f, UnityEngine.Random.Range(0.84f, 0.9f),
                1760f, 0f, crackDelay, 0f, 0.08f);
            // A pitched-down deep explosion 50 ms after the crack gives it weight.
            Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), crackLoud * 0.6f,
                UnityEngine.Random.Range(0.46f, 0.52f), 900f, 0f, crackDelay + 0.05f, 0f, 0.1f);
        }

        // A hit somewhere. The thunder is at the ear after the time sound takes to cover the distance.
        internal static void Strike(Vector3 point, bool mega)
        {
            Host host = Ensure();

            // Distance is measured in game units and converted to meters. A strike 100 m away is
            // heard 100 / 343 ≈ 0.29 s later.
            float meters = Vector3.Distance(Ear(), point) * CharacterStats.unitsToMeters;
            float delay = meters / SoundSpeed;
            float pan = Pan(point);

            // The giant bolt has its own scale and layering and skips everything below.
            if (mega) { Mega(meters, delay, pan); return; }

            float near = Mathf.Clamp01(1f - meters / 110f);
            // Near is 1 at the ear and 0 from 110 m outward. The cutoff follows near squared, so
            // at 55 m near is 0.5 and the cutoff is 900 + 0.25 × 21100 = 6175 Hz.
            float cutoff = Mathf.Lerp(900f, 22000f, near * near);

            bool overhead = meters < CloseMeters;

            // The storm is not one crack: a whip, a boom, a double strike two claps apart, or a strike
            // with a roll after it.
            Colour colour = (Colour)UnityEngine.Random.Range(0, 4);

            if (_takes != null)
            {
                // An overhead strike always uses a near cue; a farther one uses a near cue 35% of
                // the time and a far one otherwise.
                Cut take = overhead || UnityEngine.Random.value < 0.35f ? PickCut(Near, ref _lastNear) : PickCut(Far, ref _lastFar);
                // Distance also lowers the pitch by up to 12%, on top of a random spread.
                float pitch = UnityEngine.Random.Range(0.93f, 1.06f) * Mathf.Lerp(0.88f, 1f, near);
                float dull = cutoff;
                float most = 0f;
                if (colour == Colour.Whip)
                {
                    pitch *= UnityEngine.Random.Range(1.06f, 1.14f);
                    // The whip is raised in pitch and cut off after 3.5 to 5 s of the cue.
                    most = UnityEngine.Random.Range(3.5f, 5f);
                }
                else if (colour == Colour.Boom)
                {
                    pitch *= UnityEngine.Random.Range(0.84f, 0.92f);
                    // The boom is lowered in pitch and muffled further, to 55 to 80% of the
                    // distance cutoff.
                    dull *= UnityEngine.Random.Range(0.55f, 0.8f);
                }
                float volume = Mathf.Lerp(0.35f, 1f, near) * StrikeVolume;
                PlayCut(take, volume, pitch, dull, pan, delay,
                    overhead ? 0.015f : Mathf.Lerp(0.5f, 0.05f, near), 0f, most);
                if (colour == Colour.Double)
                    PlayCut(PickCut(Near, ref _lastNear), volume * UnityEngine.Random.Range(0.55f, 0.8f),
                        pitch * UnityEngine.Random.Range(0.94f, 1.04f), dull,
                        Mathf.Clamp(pan + UnityEngine.Random.Range(-0.2f, 0.2f), -1f, 1f),
                        delay + UnityEngine.Random.Range(0.12f, 0.45f), 0.02f);
                else if (colour == Colour.Rolling)
                    PlayCut(PickCut(Far, ref _lastFar), volume * UnityEngine.Random.Range(0.7f, 1f),
                        pitch * UnityEngine.Random.Range(0.85f, 0.95f), Mathf.Min(dull, 2500f), pan * 0.5f,
                        delay + UnityEngine.Random.Range(0.6f, 1.4f), 0.6f);
            }
            else
            {
                // Without the take, a roll plays 0.05 to 0.25 s after the sound's arrival, with
                // narrow pan and a cutoff that opens with nearness.
                Play(Pick(Rolls), 0.35f + 0.5f * near, UnityEngine.Random.Range(0.9f, 1.05f),
                    Mathf.Lerp(1500f, 16000f, near), pan * 0.4f, delay + UnityEngine.Random.Range(0.05f, 0.25f));
                if (Rolls.Count == 0)
                    Play(FinalAscentLarder.Sound("Au_Earth_Rumble"), 0.3f + 0.4f * near,
                        UnityEngine.Random.Range(0.75f, 0.9f), Mathf.Lerp(900f, 6000f, near),
                        0f, delay + 0.2f, 0f, 0.3f, 6f, 2f);
            }

            // The bang itself is the one thing the take does not have, unless the stroke was close enough for
            // the take to itself crack.
            if (overhead || _takes == null)
            {
                // With the take (only when overhead, so near is above about 0.59), the crack's
                // loudness depends on colour and nearness; without it, it runs from 0.3 far away
                // to 1 at the ear.
                float burst = _takes != null ? (colour == Colour.Boom ? 0.35f : colour == Colour.Whip ? 0.8f : 0.55f) * near : 0.3f + 0.7f * near;
                Play(Pick(Cracks), burst * StrikeVolume, UnityEngine.Random.Range(0.92f, 1.08f),
                    cutoff, pan, delay);
            }

            // near raised to the power 1.4 drops the deep layer faster with distance: near 0.5
            // gives about 0.38. At 110 m or more it is 0, and Play skips it.
            float rumble = Mathf.Pow(near, FierceRumble);
            float low = rumble;
            if (colour == Colour.Boom)
                Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), low, UnityEngine.Random.Range(0.5f, 0.6f),
                    22000f, pan * 0.5f, delay);
            else
                Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), colour == Colour.Whip ? rumble * 0.45f : rumble * 0.8f,
                    colour == Colour.Whip ? UnityEngine.Random.Range(0.7f, 0.8f) : UnityEngine.Random.Range(0.58f, 0.74f),
                    22000f, pan * 0.5f, delay);

            // A strike landing near enough to throw stone: a blast somewhere close.
            if (meters < 30f && UnityEngine.Random.value < 0.5f)
                Play(FinalAscentLarder.Sound(Blasts[UnityEngine.Random.Range(0, Blasts.Length)]), 0.35f * near,
                    UnityEngine.Random.Range(0.6f, 0.8f), cutoff, pan, delay);

            // Only the close ones throw stone.
            if (meters < 15f && UnityEngine.Random.value < 0.6f)
                Play(FinalAscentLarder.Sound("Au_Explosion_Debris"), GustMostVolume * near, UnityEngine.Random.Range(0.9f, 1.1f),
                    22000f, pan, delay);
        }

        // The giant bolt. Nothing in the game is this big, so it is layered: a clap and a sharp blast at the
        // target, a rumble after it and lower, and stone slamming around wherever it landed.
        private static void Mega(float meters, float delay, float pan)
        {
            // The giant bolt reaches 170 m instead of 110 m and keeps at least 60% volume at any
            // distance; its cutoff opens linearly from 1500 Hz.
            float near = Mathf.Clamp01(1f - meters / 170f);
            float volume = Mathf.Lerp(0.6f, 1f, near);
            float cutoff = Mathf.Lerp(WarnRollCut, 22000f, near);

            if (_takes != null)
            {
                // Two near cues stack into one clap, the second lower, quieter and 50 to 120 ms
                // behind with jittered pan; a far roll follows 0.7 to 1.1 s later, capped at 3000
                // Hz.
                PlayCut(PickCut(Near, ref _lastNear), volume, UnityEngine.Random.Range(0.8f, 0.88f), cutoff, pan, delay, 0.015f);
                PlayCut(PickCut(Near, ref _lastNear), volume * 0.8f, UnityEngine.Random.Range(0.72f, 0.8f), cutoff,
                    Mathf.Clamp(pan + UnityEngine.Random.Range(-0.25f, 0.25f), -1f, 1f), delay + UnityEngine.Random.Range(0.05f, 0.12f), 0.02f);
                PlayCut(PickCut(Far, ref _lastFar), volume * RumbleVolume, UnityEngine.Random.Range(0.78f, 0.86f),
                    Mathf.Min(cutoff, 3000f), pan * 0.5f, delay + UnityEngine.Random.Range(0.7f, 1.1f), 0.5f);
            }
            // These layers play with or without the take; a missing crack file or game clip comes
            // back null and is skipped by Play.
            Play(Pick(Cracks), volume, UnityEngine.Random.Range(0.85f, 0.95f), cutoff, pan, delay);
            Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), volume, UnityEngine.Random.Range(0.45f, 0.52f), 22000f, pan * 0.5f, delay);
            // A second deep explosion at a higher pitch, 70 ms after the first.
            Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), volume * 0.8f, UnityEngine.Random.Range(0.62f, 0.7f),
                22000f, pan * 0.5f, delay + 0.07f);
            // Three random blasts, possibly the same clip more than once, 40 ms apart.
            for (int b = 0; b < 3; b++)
                Play(FinalAscentLarder.Sound(Blasts[UnityEngine.Random.Range(0, Blasts.Length)]), 0.65f * volume,
                    UnityEngine.Random.Range(0.55f, 0.72f), cutoff, pan, delay + b * 0.04f);

            // Debris loudness, from 0.35 at 170 m or more to 1 at the ear.
            float thrown = Mathf.Lerp(0.35f, 1f, near);
            Play(FinalAscentLarder.Sound("Au_Explosion_Debris"), thrown, UnityEngine.Random.Range(0.8f, 0.95f), cutoff, pan, delay);
            Play(FinalAscentLarder.Sound("Au_Explosion_Debris"), thrown * 0.8f, UnityEngine.Random.Range(0.65f, 0.78f), cutoff,
                Mathf.Clamp(pan + UnityEngine.Random.Range(-0.3f, 0.3f), -1f, 1f), delay + UnityEngine.Random.Range(0.12f, 0.22f));

            Play(FinalAscentLarder.Sound("Au_DMG_Impact_Heavy"), thrown * 0.9f, UnityEngine.Random.Range(0.5f, 0.6f), cutoff, pan, delay + 0.02f);
            // Three rock hits scattered over the next 0.05 to 0.5 s with widely jittered pan, as
            // if stone lands all around.
            for (int i = 0; i < 3; i++)
                Play(FinalAscentLarder.Sound(Rocks[UnityEngine.Random.Range(0, Rocks.Length)]), thrown * UnityEngine.Random.Range(0.5f, 0.8f),
                    UnityEngine.Random.Range(0.6f, 0.85f), cutoff, Mathf.Clamp(pan + UnityEngine.Random.Range(-0.4f, 0.4f), -1f, 1f),
                    delay + UnityEngine.Random.Range(0.05f, 0.5f));
        }

        internal static void Crackle(Character who, float seconds)
        {
            // A null character plays nothing.
            if (who == null) return;
            Ensure();
            // Makes sure the synthesized crackle clip exists before it is assigned below.
            CrackleClip();

            GameObject tone = new GameObject("FA_ThunderCrackle");
            // Parented to the character so the sound moves with it, placed at the character's
            // center.
            tone.transform.SetParent(who.transform, false);
            tone.transform.position = who.Center;

            AudioSource voice = tone.AddComponent<AudioSource>();
            voice.clip = _crackle;
            // Fully 3D with linear rolloff: full volume within 3 m and silent at CloseMeters, both
            // converted to game units.
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = Units(3f);
            voice.maxDistance = Units(CloseMeters);
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();

            // Not a pooled voice. Its Tone is applied once now so the first frame is already
            // weathered, then added to Crackles so Host.Update keeps dulling it until the object
            // is gone.
            Tone allowed = new Tone { Voice = voice, Filter = tone.AddComponent<AudioLowPassFilter>(), Volume = RumbleVolume, Cut = 22000f };
            allowed.Apply(TrueFinalAscent.FinalAscentFlood.WeatherHeard, TrueFinalAscent.FinalAscentFlood.WeatherCut);
            _host.Crackles.Add(allowed);

            voice.Play();
            // The object, and with it the voice and its filter, is destroyed 0.3 s after the
            // requested length.
            UnityEngine.Object.Destroy(tone, seconds + 0.3f);
        }

        internal static AudioClip StaticClip()
        {
            // Built on first request and reused afterwards; Residue fills the same cache.
            return _static != null ? _static : _static = Static();
        }

        internal static AudioClip CrackleClip()
        {
            // Synthesized once at 3 s long and shared by every crackle.
            return _crackle != null ? _crackle : _crackle = Synth(3f);
        }

        // The sound a strike leaves behind, at a volume that follows the time remaining.
        internal static void Residue(float remaining)
        {
            // Zero or less stops the loop but keeps the source for the next call.
            if (remaining <= 0f)
            {
                if (_residue != null && _residue.isPlaying) _residue.Stop();
                return;
            }
            Host host = Ensure();
            if (_residue == null)
            {
                // Built on the first call with time left: a 2D looping source under the host, with
                // an open low-pass filter.
                GameObject buried = new GameObject("Residue");
                buried.transform.SetParent(host.transform, false);
                _residue = buried.AddComponent<AudioSource>();
                _residue.loop = true;
                _residue.spatialBlend = 0f;
                _residue.playOnAwake = false;
                _residue.outputAudioMixerGroup = FinalAscentLarder.Bus();
                buried.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
            }
            if (!_residue.isPlaying)
            {
                if (_static == null) _static = Static();
                _residue.clip = _static;
                // Starts at a random point in the first 90% of the clip, so each new play does not
                // open the same way.
                _residue.time = UnityEngine.Random.Range(0f, _static.length * 0.9f);
                _residue.Play();
            }
            // Full ResidueVolume at 1.2 s or more remaining, falling linearly below that: 0.6 s
            // left gives 0.11.
            _residue.volume = ResidueVolume * Mathf.Clamp01(remaining / 1.2f);
        }

        // High-passed hiss with the odd crack in it.
        private static AudioClip Static()
        {
            // Four seconds of mono audio at 44.1 kHz. The fixed seed makes the clip the same on
            // every run.
            const int rate = 44100;
            int length = rate * 4;
            float[] samples = new float[length];
            System.Random random = new System.Random(815);
            int crack = 0;
            float crackVolume = 0f;
            float dirt = 0f;
            float a = 0f;
            float b = 0f;
            for (int i = 0; i < length; i++)
            {
                // While no crack is sounding, each sample has a 0.09% chance to start one, kept
                // away from the clip's first 900 and last 1300 samples.
                if (crack <= 0 && i > 900 && i < length - 1300 && random.NextDouble() < 0.0009)
                {
                    // A crack lasts 30 to 189 samples, and its loudness falls linearly by crack /
                    // 190 as it runs out.
                    crack = 30 + random.Next(160);
                    crackVolume = Mathf.Lerp(0.25f, 0.8f, (float)random.NextDouble());
                }
                float hiss = (float)random.NextDouble() * 2f - 1f;
                float sample = hiss * 0.012f;
                if (crack > 0) { sample += hiss * crackVolume * (crack / 190f); crack--; }
                // One-pole high-pass: each output is 0.95 × (previous output + this input −
                // previous input), which removes the low rumble and any DC offset from the noise.
                float high = 0.95f * (b + sample - a);
                a = sample;
                b = high;
                samples[i] = Mathf.Clamp(high * 0.8f, -1f, 1f);
            }
            AudioClip clip = AudioClip.Create("FA_ThunderResidue", length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // Filtered noise bursts that grow denser towards the end, over a drifting tone.
        private static AudioClip Synth(float seconds)
        {
            const int rate = 44100;
            // The fixed seed gives the same crackle every run; the length is seconds × 44100
            // samples.
            int length = (int)(rate * seconds);
            float[] samples = new float[length];
            System.Random random = new System.Random(4711);

            int burst = 0;
            float min = 0f;
            float tone = 0f;
            float a = 0f;
            float b = 0f;

            for (int i = 0; i < length; i++)
            {
                float at = i / (float)rate;
                // Envelope rises from 0 to 1 over the first 90% of the clip; tail fades the last
                // 80 ms to silence so the clip does not end in a click.
                float envelope = Mathf.Clamp01(at / (seconds * 0.9f));
                float tail = at > seconds - 0.08f ? Mathf.Clamp01((seconds - at) / 0.08f) : 1f;

                // The chance of a burst per sample grows from 0.06% at the start to 0.66% at full
                // envelope, because it follows the envelope squared.
                if (burst <= 0 && random.NextDouble() < 0.0006 + 0.006 * envelope * envelope)
                {
                    burst = 40 + random.Next(260);
                    // Each burst lasts 40 to 299 samples at a random peak between 0.35 and 1,
                    // fading as burst / 300 counts down.
                    min = Mathf.Lerp(0.35f, 1f, (float)random.NextDouble());
                }

                float noise = (float)random.NextDouble() * 2f - 1f;
                float sample = 0f;
                if (burst > 0)
                {
                    sample += noise * min * (burst / 300f);
                    burst--;
                }

                // A drifting tone underneath, so the gap between bursts is not a hard hole.
                if (random.NextDouble() < 0.0012) tone = (float)random.NextDouble();
                // Occasionally jumps to a new random level, then decays by 0.9996 per sample,
                // halving in about 1730 samples, roughly 39 ms.
                tone *= 0.9996f;
                // A 110 Hz sawtooth from −1 to 1, weighted by the drifting level and the envelope.
                float beat = (at * 110f) % 1f * 2f - 1f;
                sample += beat * 0.10f * envelope * tone + noise * 0.05f * envelope;

                // The same one-pole high-pass as in Static, with a slightly higher coefficient.
                float high = 0.97f * (b + sample - a);
                a = sample;
                b = high;
                samples[i] = Mathf.Clamp(high * 0.9f * tail, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("FA_ThunderCrackle", length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // What the sky is at between strikes: the wind bed, gusts and passing thunder.
        // fierce 0 is the plain storm (every Lerp by fierce stays at its first value); FinalAscentThunder
        // ticks the bed with the mood alone.
        internal static void Tick(float mood, float fierce = 0f)
        {
            // Zero mood stops the bed; gusts and rumbles only happen inside this method, so they
            // stop as well.
            if (mood <= 0f)
            {
                if (_bed != null && _bed.isPlaying) _bed.Stop();
                return;
            }
            Ensure();
            // Built once: a 2D looping source under the host with its own low-pass filter.
            if (_bed == null)
            {
                GameObject air = new GameObject("Bed");
                air.transform.SetParent(_host.transform, false);
                _bed = air.AddComponent<AudioSource>();
                _bed.loop = true;
                _bed.spatialBlend = 0f;
                _bed.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _bedDull = air.AddComponent<AudioLowPassFilter>();
                _bedDull.cutoffFrequency = BedCut;
            }
            if (!_bed.isPlaying)
            {
                AudioClip wind = FinalAscentLarder.Sound("Au_Wind_Loop");
                // If the game's wind loop is missing the bed stays silent, but gusts and rumbles
                // below still play.
                if (wind != null)
                {
                    _bed.clip = wind;
                    // Starts at a random point in the first 80% of the loop.
                    _bed.time = UnityEngine.Random.Range(0f, wind.length * 0.8f);
                    _bed.Play();
                }
            }
            // Recomputed on every call. Mood 1, fierce 1 and clear weather give 0.11 × 2.2 =
            // 0.242.
            _bed.volume = WindBed * Mathf.Lerp(1f, FierceBed, fierce) * mood * TrueFinalAscent.FinalAscentFlood.WeatherHeard;

            if (_bedDull != null)
                _bedDull.cutoffFrequency = Mathf.Min(Mathf.Lerp(BedCut, FierceBedCut, fierce), TrueFinalAscent.FinalAscentFlood.WeatherCut);

            // Below half mood there is only the bed, with no gusts or thunder.
            if (mood < 0.5f) return;

            // Full fierceness halves the gaps: gusts come every 1.5 to 7.5 s instead of every 3 to
            // 15 s.
            float gap = Mathf.Lerp(1f, 0.5f, fierce);

            // A wind gust every few seconds, each one different
            if (Time.time >= _nextGust)
            {
                _nextGust = Time.time + UnityEngine.Random.Range(3f, 15f) * gap;
                // The rough gust is only in the mix from half fierceness up.
                string[] gusts = fierce >= 0.5f
                    ? new[] { "Au_Ambience_WindLow", "Au_Ambience_WindMedium", "Au_Ambience_WindRough" }
                    : new[] { "Au_Ambience_WindLow", "Au_Ambience_WindMedium" };
                AudioClip gust = FinalAscentLarder.Sound(gusts[UnityEngine.Random.Range(0, gusts.Length)]);
                if (gust != null)
                {
                    float more = UnityEngine.Random.Range(4f, 10f);
                    // Starts at a random offset that leaves roughly the hold plus 2 s of clip,
                    // fades in over 1 to 2 s, holds to 4 to 10 s from its start, then fades out
                    // over 1 to 2 s.
                    Play(gust, UnityEngine.Random.Range(GustLeastVolume, GustMostVolume) * UnityEngine.Mathf.Lerp(1f, FierceGust, fierce) * mood, UnityEngine.Random.Range(0.9f, 1.1f),
                        7000f, UnityEngine.Random.Range(-0.4f, 0.4f), 0f,
                        UnityEngine.Random.Range(0f, Mathf.Max(0f, gust.length - more - 2f)), UnityEngine.Random.Range(1f, 2f), more, UnityEngine.Random.Range(1f, 2f));
                }
            }

            // Thunder rolling past
            if (Time.time >= _nextRumble)
            {
                _nextRumble = Time.time + UnityEngine.Random.Range(6f, 15f) * gap;
                // The thunder passing by is louder with fierceness, by up to 1.4 times the mood.
                Rumble(mood * Mathf.Lerp(1f, FierceRumble, fierce));
            }
        }

        // One piece of thunder passing. With the takes it may start in the middle of the roll rather than
        // at its opening hit.
        private static void Rumble(float mood)
        {
            // Passing thunder is panned less widely than a strike's maximum of ±0.6 from Pan is
            // only matched at the edges.
            float pan = UnityEngine.Random.Range(-0.6f, 0.6f);
            if (_takes != null)
            {
                // 60% of the time a far cue, muffled to 1200 to 2500 Hz, swelling in over 0.4 to 1
                // s, capped at 6 to 10 s with a 2 s fade-out.
                if (UnityEngine.Random.value < 0.6f)
                    // A distant roll
                    PlayCut(PickCut(Far, ref _lastFar), UnityEngine.Random.Range(0.6f, 1f) * mood * RumbleVolume,
                        UnityEngine.Random.Range(0.85f, 1.0f), UnityEngine.Random.Range(1200f, 2500f),
                        pan, 0f, UnityEngine.Random.Range(0.4f, 1f), 0f, UnityEngine.Random.Range(6f, 10f), 2f);
                else
                    // A near cue, dulled and started past its opening hit
                    PlayCut(PickCut(Near, ref _lastNear), UnityEngine.Random.Range(0.35f, 0.6f) * mood * RumbleVolume,
                        UnityEngine.Random.Range(0.8f, 0.92f), UnityEngine.Random.Range(700f, 1100f),
                        pan, 0f, UnityEngine.Random.Range(0.6f, 1.2f), UnityEngine.Random.Range(1.2f, 2.5f),
                        UnityEngine.Random.Range(5f, 8f), 2f);
            }
            else
            {
                AudioClip roll = Pick(Rolls);
                float rolling = UnityEngine.Random.Range(5f, 9f);
                // The roll starts somewhere between 1.5 s in and the point that still leaves its
                // hold length of clip; a clip shorter than that starts at 1.5 s.
                if (roll != null)
                    Play(roll, UnityEngine.Random.Range(0.4f, 0.75f) * mood, UnityEngine.Random.Range(0.85f, 1.05f),
                        900f, pan, 0f, UnityEngine.Random.Range(FierceGust, Mathf.Max(FierceGust, roll.length - rolling)),
                        0.6f, rolling, 2f);
                // With no roll at all, or 40% of the time alongside one, the game's earth rumble
                // joins in low and muffled.
                if (roll == null || UnityEngine.Random.value < 0.4f)
                    Play(FinalAscentLarder.Sound("Au_Earth_Rumble"), UnityEngine.Random.Range(0.25f, 0.45f) * mood,
                        UnityEngine.Random.Range(0.75f, 0.9f), 700f, 0f, UnityEngine.Random.Range(0f, 0.8f),
                        UnityEngine.Random.Range(0f, 8f), 1f, rolling, 2.5f);
            }
        }

        private enum Colour { Whip, Boom, Double, Rolling }

        private static AudioClip Pick(List<AudioClip> list)
        {
            // An empty list gives null, which Play ignores, so a missing category makes its layer
            // silent.
            return list.Count <= 0 ? null : list[UnityEngine.Random.Range(0, list.Count)];
        }

        // A cue from a take, chosen so it is not the one just chosen.
        private static Cut PickCut(Cut[] set, ref int last)
        {
            // A repeat is redrawn among the other cues with equal odds. With 8 cues and last 3, a
            // draw of 3 becomes 4 + r mod 8 for r in 0..6, which is any of 4, 5, 6, 7, 0, 1, 2; a
            // sheet with one cue returns it every time.
            int index = UnityEngine.Random.Range(0, set.Length);
            if (set.Length > 1 && index == last)
                index = (index + 1 + UnityEngine.Random.Range(0, set.Length - 1)) % set.Length;
            last = index;
            return set[index];
        }

        // The ear for thunder: the camera when there is one, the local character otherwise.
        private static Vector3 Ear()
        {
            // The camera's position when it exists, then the local character's center, and the
            // world origin when neither exists.
            if (MainCamera.instance != null) return MainCamera.instance.transform.position;
            Character me = Character.localCharacter;
            return me != null ? me.Center : Vector3.zero;
        }

        // Which side of the camera this is on.
        private static float Pan(Vector3 point)
        {
            if (MainCamera.instance == null) return 0f;
            // Only the horizontal direction counts: the dot with the camera's right gives −1 to 1,
            // scaled to ±0.6, so even the hardest side keeps some sound in both ears.
            Vector3 toward = point - MainCamera.instance.transform.position;
            toward.y = 0f;
            // Less than 0.1 units away horizontally gives no usable direction, so the sound stays
            // centered.
            if (toward.sqrMagnitude < 0.01f) return 0f;
            return Vector3.Dot(toward.normalized, MainCamera.instance.transform.right) * 0.6f;
        }

        private static AudioSource Voice()
        {
            Host host = Ensure();

            // The first voice that still exists, is not playing and is past its Busy time is
            // reused.
            foreach (AudioSource voice in host.Voices)
            {
                if (voice && !voice.isPlaying && !(host.Busy.TryGetValue(voice, out float until) && Time.time < until))
                {
                    Setup(voice);
                    return voice;
                }
            }

            // Otherwise the pool grows by one voice with its own low-pass filter and a Tone, so
            // Play and Host.Update can manage it from then on.
            GameObject add = new GameObject("Voice");
            add.transform.SetParent(host.transform, false);
            AudioSource grown = add.AddComponent<AudioSource>();
            AudioLowPassFilter minus = add.AddComponent<AudioLowPassFilter>();
            Setup(grown);
            host.Voices.Add(grown);
            host.Given[grown] = new Tone { Voice = grown, Filter = minus, Volume = 0f, Cut = 22000f };
            return grown;
        }

        /// <summary>
        /// Undoes what a previous use may have left: loop, pan, position in the clip and the
        /// filter's cutoff.
        /// </summary>
        private static void Setup(AudioSource voice)
        {
            voice.playOnAwake = false;
            voice.loop = false;
            voice.spatialBlend = 0f;
            voice.panStereo = 0f;
            voice.time = 0f;
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            AudioLowPassFilter dull = voice.GetComponent<AudioLowPassFilter>();
            if (dull != null) dull.cutoffFrequency = 22000f;
        }

        private static AudioSource Play(AudioClip clip, float volume, float pitch, float cutoff, float pan,
            float delay, float offset = 0f, float fadeIn = 0f, float hold = 0f, float fadeOut = 0f)
        {
            // A missing clip or a volume of 0.001 or less plays nothing and returns null.
            if (clip == null || volume <= 0.001f)
                return null;

            AudioSource voice = Voice();
            // A voice taken again drops whatever fade it still had.
            _host.Fades.RemoveAll(one => one.Voice == voice);
            voice.clip = clip;
            voice.pitch = pitch;
            voice.panStereo = Mathf.Clamp(pan, -1f, 1f);
            // The offset is kept inside the clip, at least 0.1 s before its end.
            voice.time = Mathf.Clamp(offset, 0f, Mathf.Max(0f, clip.length - 0.1f));

            // Remembered, so the weather dulling can change it later.
            if (_host.Given.TryGetValue(voice, out Tone tone))
            {
                tone.Volume = volume;
                tone.Cut = cutoff;
                // Apply sets the filter to the stricter of this cutoff and the weather's; the
                // volume it sets is then replaced just below.
                tone.Apply(TrueFinalAscent.FinalAscentFlood.WeatherHeard, TrueFinalAscent.FinalAscentFlood.WeatherCut);
            }

            // A gust builds and dies away rather than arriving as a click. The fade owns the volume while
            // it is moving.
            voice.volume = fadeIn > 0f ? 0f : volume * TrueFinalAscent.FinalAscentFlood.WeatherHeard;
            voice.PlayDelayed(delay);
            // The voice stays reserved until 0.3 s after its delayed start, because it does not
            // report isPlaying before then.
            _host.Busy[voice] = Time.time + delay + 0.3f;
            if (fadeIn > 0f || fadeOut > 0f)
                _host.Fades.Add(new Fade { Voice = voice, Start = Time.time + delay, Volume = volume,
                    In = fadeIn, Hold = hold > 0f ? hold : clip.length / Mathf.Max(0.1f, pitch), Out = Mathf.Max(0.05f, fadeOut) });
            return voice;
        }

        // A cue of a take, with a fade-in and a tail rather than stopping dead at the end of the range. The
        // hold and fade are lengths of playback at that pitch, not of the source.
        private static void PlayCut(Cut cut, float volume, float pitch, float cutoff, float pan,
            float delay, float fadeIn, float skip = 0f, float most = 0f, float fadeOut = 1.2f)
        {
            if (_takes == null)
                return;

            // Skipping into a cue always leaves at least 1 s before its end.
            float from = Mathf.Min(cut.From + skip, cut.To - 1f);
            float span = cut.To - from;
            if (most > 0f) span = Mathf.Min(span, most);
            // The fade-out takes at most 40% of the span. A cue from 11.98 to 16.6 s has a span of
            // 4.62 s and keeps the 1.2 s fade-out.
            fadeOut = Mathf.Min(fadeOut, span * 0.4f);

            // At pitch 0.9 that cue holds (4.62 − 1.2) / 0.9 ≈ 3.8 s and fades over 1.33 s, ending
            // as the 4.62 s of source runs out; the fade-in is never shorter than 15 ms.
            Play(_takes, volume * cut.Gain, pitch, cutoff, pan, delay, from, Mathf.Max(0.015f, fadeIn),
                (span - fadeOut) / Mathf.Max(0.1f, pitch), fadeOut / Mathf.Max(0.1f, pitch));
        }
    }
}
