/*
 * Plays thunder and storm audio: strikes built from cuts of a long recorded takes clip layered
 * with loaded crack and roll clips and the game's own explosion and debris sounds, a looping wind
 * bed with timed gusts and rumbles, and two clips synthesised in code for a pre-strike crackle and
 * a post-strike static residue. The first call to any entry point goes through Ensure, which
 * creates one persistent host object and starts a coroutine that loads clips from disk. One-shot
 * sounds go through Play, which borrows a pooled voice and optionally registers a Fade that the
 * host's Update applies every frame. Until the takes clip has loaded, Strike and Rumble use
 * fallback layers instead of cuts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using AudioType = UnityEngine.AudioType;

namespace TrueFinalAscent
{
    /// Thunder and storm audio. A strike is a cut of the recorded takes with a
    /// crack, a deep boom and debris; the storm keeps a wind bed, gusts and
    /// rumbles; a crackle comes before a strike and a static residue after.
    internal static class FinalAscentThunderSound
    {
        /// The decoded takes recording, cut into notes by Near and Far.
        private static AudioClip _takes;
        /// <summary>
        /// Set by the first Ensure call and cleared nowhere in this class, so the folder is loaded
        /// at most once per session even if the host is later destroyed and rebuilt.
        /// </summary>
        private static bool _loading;

        /// <summary>
        /// Persistent behaviour that owns the voice pool, the reservation times and the running
        /// envelopes, and drives the envelopes from its Update.
        /// </summary>
        private sealed class Host : MonoBehaviour
        {
            /// <summary>
            /// Pool of one-shot voices, each a child object with its own low-pass filter; Voice
            /// only ever adds to it, so the pool grows to the largest overlap heard.
            /// </summary>
            internal readonly List<AudioSource> Voices = new List<AudioSource>();
            /// A voice stays reserved until shortly after its delayed start.
            internal readonly Dictionary<AudioSource, float> Busy = new Dictionary<AudioSource, float>();
            /// Volume envelopes applied every frame.
            internal readonly List<Fade> Fades = new List<Fade>();

            /// <summary>
            /// Recomputes each envelope's volume from Time.time, so a volume set elsewhere on a
            /// faded voice is overwritten on the next frame.
            /// </summary>
            private void Update()
            {
                // Walks backwards so RemoveAt does not skip the entry that slides into the freed
                // slot.
                for (int i = Fades.Count - 1; i >= 0; i--)
                {
                    Fade one = Fades[i];
                    // Negative while the delayed start has not yet come; those envelopes are left
                    // untouched and the voice keeps the zero or full volume Play gave it.
                    float now = Time.time - one.Start;
                    if (now < 0f)
                    {
                        continue;
                    }
                    // The 0.2 s grace keeps an envelope alive while its voice has only just
                    // started; after that, a destroyed or finished voice drops its envelope.
                    if (one.Voice == null || (!one.Voice.isPlaying && now > 0.2f))
                    {
                        Fades.RemoveAt(i);
                        continue;
                    }
                    // Linear ramp from 0 to 1 over In seconds; with no fade-in the rise is full at
                    // once.
                    float rise = one.In > 0f ? Mathf.Clamp01(now / one.In) : 1f;
                    // Hold counts from the start, so the fade-in lies inside it. For example, with
                    // Volume 0.5, In 1, Hold 4 and Out 2, at 5 s rise is 1, hold is 0.5 and the
                    // volume is 0.25.
                    float hold = now <= one.Hold
                        ? 1f
                        : Mathf.Clamp01(1f - (now - one.Hold) / one.Out);
                    one.Voice.volume = one.Volume * rise * hold;
                    // Once the fade-out is complete the voice is stopped, so a clip longer than
                    // its envelope ends here rather than at its own end.
                    if (now > one.Hold + one.Out)
                    {
                        one.Voice.Stop();
                        Fades.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Envelope for one voice: Start is the Time.time at which the sound begins, Volume is the
        /// peak, and In, Hold and Out are in real seconds.
        /// </summary>
        private sealed class Fade
        {
            internal AudioSource Voice;
            internal float Start, Volume, In, Hold, Out;
        }

        /// <summary>
        /// Created once by Ensure; every other static here that touches the host reads this field
        /// after calling Ensure.
        /// </summary>
        private static FinalAscentThunderSound.Host _host;
        /// <summary>
        /// Looping wind source owned by Tick.
        /// </summary>
        private static AudioSource _bed;
        /// <summary>
        /// Looping static source owned by Residue.
        /// </summary>
        private static AudioSource _residue;
        /// <summary>
        /// Built on first use by Crackle and Residue and then cached for the session.
        /// </summary>
        private static AudioClip _crackle;
        private static AudioClip _static;
        /// <summary>
        /// Both timers start at zero, so the first Tick with a mood of 0.5 or more fires a gust and
        /// a rumble at once.
        /// </summary>
        private static float _nextRumble;
        private static float _nextGust;
        private const string Folder = "Sounds";
        private const string TakesName = "thunderstorm-takes-07";
        /// <summary>
        /// Speed of sound in metres per second; Strike divides distance by it, so a strike 100 m
        /// away is heard about 0.29 s later.
        /// </summary>
        private const float SoundSpeed = 343f;
        private const float RumbleLeast = 6f;
        private const float RumbleMost = 15f;
        private const float GustLeast = 3f;
        private const float GustMost = 15f;
        private const float StrikeVolume = 1f;
        private const float RumbleVolume = 0.90f;
        private const float WindBed = 0.11f;
        private const float GustLeastVolume = 0.20f;
        private const float GustMostVolume = 0.55f;
        private const float CloseMeters = 45f;
        private const float ResidueVolume = 0.22f;

        /// <summary>
        /// Converts metres to world units, the inverse of the scaling Strike applies with the same
        /// factor.
        /// </summary>
        private static float Units(float meters)
        {
            return meters / CharacterStats.unitsToMeters;
        }

        /// <summary>
        /// Lazily creates the host and kicks off loading; it must run before any code that reads
        /// _host.
        /// </summary>
        private static FinalAscentThunderSound.Host Ensure()
        {
            if (_host != null)
            {
                return _host;
            }
            GameObject holder = new GameObject("FA_ThunderSound");
            // Keeps the host, its voices and the bed alive across scene loads.
            Object.DontDestroyOnLoad(holder);
            _host = holder.AddComponent<FinalAscentThunderSound.Host>();
            // Starts the coroutine only once, so a second host never repeats the load.
            if (!_loading)
            {
                _loading = true;
                _host.StartCoroutine(LoadAll());
            }
            return _host;
        }

        /// Loads the .ogg, .mp3 and .wav clips in the Sounds folder beside the assembly.
        private static IEnumerator LoadAll()
        {
            // Resolves the sound folder next to the assembly file, falling back to the working
            // directory when the assembly path has no directory part.
            string directory = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(FinalAscentThunderSound).Assembly.Location) ?? ".",
                Folder
            );
            // With no folder nothing loads, _takes stays null and every sound uses the fallback
            // paths.
            if (!System.IO.Directory.Exists(directory))
            {
                yield break;
            }
            // Files are fetched one after another, each waiting for its request to finish before
            // the next starts.
            foreach (string path in System.IO.Directory.GetFiles(directory))
            {
                string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                // The extension check is case-insensitive; any other type is skipped.
                AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS
                    : extension == ".mp3" ? AudioType.MPEG
                    : extension == ".wav" ? AudioType.WAV
                    : AudioType.UNKNOWN;
                if (type == AudioType.UNKNOWN)
                {
                    continue;
                }
                string name = System.IO.Path.GetFileNameWithoutExtension(path);
                string lower = name.ToLowerInvariant();
                // The long takes recording is kept compressed in memory.
                bool takes = lower.Contains(TakesName);
                // Reads the local file through a file URI, which is what the web request API
                // expects for disk paths.
                using (UnityWebRequest ask = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, type))
                {
                    // Compression must be set on the handler before the request is sent to take
                    // effect.
                    if (ask.downloadHandler is DownloadHandlerAudioClip handler && takes)
                    {
                        handler.compressed = true;
                    }
                    yield return ask.SendWebRequest();
                    // A failed or empty load is skipped without a trace, so a missing clip just
                    // means a thinner sound.
                    if (ask.result != UnityWebRequest.Result.Success)
                    {
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(ask);
                    if (clip == null)
                    {
                        continue;
                    }
                    clip.name = name;
                    if (takes)
                    {
                        _takes = clip;
                    }
                    // Named cracks carry the sharp part of a strike; the
                    // unnamed bed is the rumble that rides along under all.
                    else if (lower.Contains("lightning") || lower.Contains("crack"))
                    {
                        Cracks.Add(clip);
                    }
                    else
                    {
                        Rolls.Add(clip);
                    }
                }
            }
        }

        // The same voice is never cut off mid-note; overlap is the storm.
        private static AudioSource Voice()
        {
            // Linear scan for the first free voice: present, not playing and past its reservation
            // time.
            FinalAscentThunderSound.Host host = Ensure();
            foreach (AudioSource voice in host.Voices)
            {
                // A voice whose delayed start is still pending stays reserved through Busy even if
                // it does not report playing yet.
                if (voice != null && !voice.isPlaying &&
                    (!host.Busy.TryGetValue(voice, out float busyTo) || Time.time >= busyTo))
                {
                    Setup(voice);
                    return voice;
                }
            }
            // With no free voice a new one is built, with the low-pass filter that Setup and Play
            // then set.
            GameObject made = new GameObject("Voice");
            made.transform.SetParent(host.transform, false);
            AudioSource result = made.AddComponent<AudioSource>();
            made.AddComponent<AudioLowPassFilter>();
            Setup(result);
            host.Voices.Add(result);
            return result;
        }

        /// <summary>
        /// Resets a reused voice, since a pooled source keeps pitch, pan, time and filter cutoff
        /// from its previous note.
        /// </summary>
        private static void Setup(AudioSource voice)
        {
            voice.playOnAwake = false;
            voice.loop = false;
            voice.spatialBlend = 0f;
            voice.panStereo = 0f;
            voice.time = 0f;
            // Routes every voice to the shared mixer group given by that helper.
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            AudioLowPassFilter low = voice.GetComponent<AudioLowPassFilter>();
            if (low != null)
            {
                // A 22 kHz cutoff leaves the voice effectively unfiltered until Play sets its own
                // cutoff.
                low.cutoffFrequency = 22000f;
            }
        }

        /// A pitch above 1 consumes the source faster; the Fade's hold is
        /// the real duration in seconds, not the clip's.
        private static AudioSource Play(AudioClip clip, float volume, float pitch, float cutoff, float pan,
            float delay, float offset = 0f, float fadeIn = 0f, float hold = 0f, float fadeOut = 0f)
        {
            // A null clip or near-silent volume returns null without taking a voice; callers
            // ignore the result, so missing game sounds are skipped quietly.
            if (clip == null || volume <= 0.001f)
            {
                return null;
            }
            // Voice also calls Ensure, so _host is set from here on.
            AudioSource voice = Voice();
            // Drops any stale envelope still tied to this pooled voice, or it would fight the new
            // note's volume.
            _host.Fades.RemoveAll(one => one.Voice == voice);
            voice.clip = clip;
            voice.pitch = pitch;
            voice.panStereo = Mathf.Clamp(pan, -1f, 1f);
            // A faded note starts silent and the envelope raises it; an unfaded one plays at full
            // volume with no envelope.
            voice.volume = fadeIn > 0f ? 0f : volume;
            // Keeps the start offset at least 0.1 s before the clip's end, so a large offset still
            // plays a short tail.
            voice.time = Mathf.Clamp(offset, 0f, Mathf.Max(0f, clip.length - 0.1f));
            AudioLowPassFilter low = voice.GetComponent<AudioLowPassFilter>();
            if (low != null)
            {
                low.cutoffFrequency = cutoff;
            }
            voice.PlayDelayed(delay);
            // Reserves the voice until 0.3 s past its scheduled start, covering the moment before
            // it reports playing.
            _host.Busy[voice] = Time.time + delay + 0.3f;
            // The envelope's hold defaults to the clip's real playing time, its length divided by
            // pitch, with a floor of 0.1 on the pitch; its fade-out is never shorter than 0.05 s,
            // which keeps Update from dividing by zero.
            if (fadeIn > 0f || fadeOut > 0f)
            {
                _host.Fades.Add(new FinalAscentThunderSound.Fade
                {
                    Voice = voice,
                    Start = Time.time + delay,
                    Volume = volume,
                    In = fadeIn,
                    Hold = hold > 0f ? hold : clip.length / Mathf.Max(0.1f, pitch),
                    Out = Mathf.Max(0.05f, fadeOut),
                });
            }
            return voice;
        }

        /// Plays one cut of the takes, faded in and out within its span.
        private static void PlayCut(FinalAscentThunderSound.Cut cut, float volume, float pitch,
            float cutoff, float pan, float delay, float fadeIn, float skip = 0f,
            float most = 0f, float fadeOut = 1.2f)
        {
            if (_takes == null)
            {
                return;
            }
            // Starts skip seconds into the cut but never later than one second before the cut's
            // end.
            float offset = Mathf.Min(cut.From + skip, cut.To - 1f);
            // Span is the remaining cut length in clip seconds, trimmed to most when most is
            // positive.
            float span = cut.To - offset;
            if (most > 0f)
            {
                span = Mathf.Min(span, most);
            }
            // The fade-out takes at most 40 % of the span. For cut 11.98 to 16.6 the span is 4.62,
            // so end is the smaller of 1.2 and 1.848, which is 1.2.
            float end = Mathf.Min(fadeOut, span * 0.4f);
            // Clip seconds are divided by the pitch to give real seconds: at pitch 0.9 that cut
            // holds (4.62 − 1.2) / 0.9 ≈ 3.8 s and fades over about 1.33 s, so the fade ends right
            // at the cut's end.
            float rate = Mathf.Max(0.1f, pitch);
            // The cut's own gain scales the caller's volume, and the fade-in is never shorter than
            // 15 ms, which always gives each note an envelope.
            Play(_takes, volume * cut.Gain, pitch, cutoff, pan, delay,
                offset, Mathf.Max(0.015f, fadeIn),
                (span - end) / rate, end / rate);
        }

        /// Picks a cut from the set, never the one picked last.
        private static FinalAscentThunderSound.Cut PickCut(FinalAscentThunderSound.Cut[] set,
            ref int last)
        {
            // Random.Range with int arguments excludes the upper bound, so pick is a valid index.
            int pick = Random.Range(0, set.Length);
            // A repeat is moved on by 1 to Length − 1 steps around the ring. With 8 cuts and last
            // 3, a repeated 3 becomes one of 4, 5, 6, 7, 0, 1 or 2, so it never equals 3.
            if (set.Length > 1 && pick == last)
            {
                // Any cut other than the repeat is picked with equal chance.
                pick = (pick + 1 + Random.Range(0, set.Length - 1)) % set.Length;
            }
            // Written back through ref, so each set keeps its own last pick across calls.
            last = pick;
            return set[pick];
        }

        private static AudioClip Pick(List<AudioClip> list)
        {
            // Returns null on an empty list, which Play then ignores.
            return list.Count > 0 ? list[Random.Range(0, list.Count)] : null;
        }

        // Where the storm is heard from: the camera, or else the local character.
        private static Vector3 Ear()
        {
            // Falls back to the local character's centre and then to the world origin when neither
            // exists.
            if (MainCamera.instance != null)
            {
                return MainCamera.instance.transform.position;
            }
            Character who = Character.localCharacter;
            return who != null ? who.Center : Vector3.zero;
        }

        /// A gentle stereo pan, from where the point lies against the
        /// camera's right.
        private static float Pan(Vector3 point)
        {
            if (MainCamera.instance == null)
            {
                return 0f;
            }
            // Only the horizontal offset counts, so a strike straight overhead pans to centre.
            Vector3 delta = point - MainCamera.instance.transform.position;
            // Dropping height before normalising keeps pan from shrinking for high strikes.
            delta.y = 0f;
            // A point almost at the camera would give an unstable direction, so it pans to centre.
            if (delta.sqrMagnitude < 0.01f)
            {
                return 0f;
            }
            // Dot with the camera's right gives −1 to 1, scaled to at most ±0.6: a strike due
            // right pans 0.6, one ahead pans 0.
            return Vector3.Dot(delta.normalized, MainCamera.instance.transform.right) * 0.6f;
        }

        /// A stroke: a cut of the takes, a crack when close, a deep boom,
        /// and blasts and debris when very close. Delay is the sound's
        /// travel time to the ear.
        internal static void Strike(Vector3 point, bool mega)
        {
            // Ensures the host exists before distance, pan and pooled voices are used.
            Ensure();
            // Distance is taken in world units and converted to metres for every threshold below.
            float meters = Vector3.Distance(Ear(), point) * CharacterStats.unitsToMeters;
            float delay = meters / SoundSpeed;
            float pan = Pan(point);
            if (mega)
            {
                Mega(meters, delay, pan);
                return;
            }
            // Closeness falls linearly to zero at 110 m: a strike 55 m away gives 0.5.
            float closeness = Mathf.Clamp01(1f - meters / 110f);
            // Distance takes the top: a far one is rounded at 900Hz, a
            // close one keeps its air.
            float cutoff = Mathf.Lerp(900f, 22000f, closeness * closeness);
            // Under 45 m a strike always gets a near cut and a crack even with the takes loaded.
            bool near = meters < CloseMeters;
            // An int range of 0 to 4 gives each of the four colours an equal chance.
            FinalAscentThunderSound.Colour colour = (FinalAscentThunderSound.Colour)Random.Range(0, 4);
            if (_takes != null)
            {
                // A close strike, and about a third of the far ones, take a near cut.
                FinalAscentThunderSound.Cut cut = near || Random.value < 0.35f
                    ? PickCut(Near, ref _lastNear)
                    : PickCut(Far, ref _lastFar);
                // Far strikes are pitched up to 12 % lower, on top of a random ±7 % spread.
                float rate = Random.Range(0.93f, 1.06f) * Mathf.Lerp(0.88f, 1f, closeness);
                float cut2 = cutoff;
                // Tail is passed as PlayCut's most, so only a whip cuts its note short, to 3.5 to
                // 5 s; zero keeps the whole cut.
                float tail = 0f;
                // A whip is faster and shorter, a boom slower and darker.
                if (colour == FinalAscentThunderSound.Colour.Whip)
                {
                    rate *= Random.Range(1.06f, 1.14f);
                    tail = Random.Range(3.5f, 5f);
                }
                else if (colour == FinalAscentThunderSound.Colour.Boom)
                {
                    rate *= Random.Range(0.84f, 0.92f);
                    cut2 *= Random.Range(0.55f, 0.8f);
                }
                // Volume runs from 0.35 at 110 m or more up to full when the strike is at the ear.
                float volume = Mathf.Lerp(0.35f, 1f, closeness) * StrikeVolume;
                // A near strike attacks in 15 ms; a far one fades in over up to 0.5 s, softening
                // its onset.
                PlayCut(cut, volume, rate, cut2, pan, delay,
                    near ? 0.015f : Mathf.Lerp(0.5f, 0.05f, closeness), 0f, tail);
                // A double stroke is a second near cut, a step apart.
                if (colour == FinalAscentThunderSound.Colour.Double)
                {
                    // The second stroke uses the same near set, so PickCut keeps it from repeating
                    // the first note.
                    PlayCut(PickCut(Near, ref _lastNear), volume * Random.Range(0.55f, 0.8f),
                        rate * Random.Range(0.94f, 1.04f), cut2,
                        Mathf.Clamp(pan + Random.Range(-0.2f, 0.2f), -1f, 1f),
                        delay + Random.Range(0.12f, 0.45f), 0.02f);
                }
                // A rolling boom adds a far cut, lower and later.
                else if (colour == FinalAscentThunderSound.Colour.Rolling)
                {
                    // The rolling layer is capped at 2500 Hz and panned half as wide, so it sits
                    // behind the strike.
                    PlayCut(PickCut(Far, ref _lastFar), volume * Random.Range(0.7f, 1f),
                        rate * Random.Range(0.85f, 0.95f), Mathf.Min(cut2, 2500f), pan * 0.5f,
                        delay + Random.Range(0.6f, 1.4f), 0.6f);
                }
            }
            else
            {
                // The bed stands until the takes do.
                Play(Pick(Rolls), 0.35f + 0.5f * closeness, Random.Range(0.9f, 1.05f),
                    Mathf.Lerp(1500f, 16000f, closeness), pan * 0.4f,
                    delay + Random.Range(0.05f, 0.25f));
                // With neither takes nor loaded rolls, the game's rumble replaces the bed, held 6
                // s and faded over 2 s.
                if (Rolls.Count == 0)
                {
                    Play(FinalAscentLarder.Sound("Au_Earth_Rumble"), 0.3f + 0.4f * closeness,
                        Random.Range(0.75f, 0.9f), Mathf.Lerp(900f, 6000f, closeness), 0f,
                        delay + 0.2f, 0f, 0.3f, 6f, 2f);
                }
            }
            // The crack is the sharp part of a strike: heard when close, and
            // always while there are no takes.
            if (near || _takes == null)
            {
                // Crack volume depends on colour when takes exist: boom quietest, whip loudest;
                // without takes a crack is always heard at 0.3 or more.
                float tint = _takes == null
                    ? 0.3f + 0.7f * closeness
                    : colour == FinalAscentThunderSound.Colour.Boom
                    ? 0.35f * closeness
                    : colour == FinalAscentThunderSound.Colour.Whip
                    ? 0.8f * closeness
                    : 0.55f * closeness;
                // Pick returns null when no cracks loaded, and Play then skips it.
                Play(Pick(Cracks), tint * StrikeVolume, Random.Range(0.92f, 1.08f),
                    cutoff, pan, delay, 0f);
            }
            // The power of 1.4 thins the boom faster with distance: closeness 0.5 gives about
            // 0.38, and at 110 m or more the boom is silent and Play skips it.
            float depth = Mathf.Pow(closeness, 1.4f);
            // The deep boom, lowered in pitch, fades away with distance.
            if (colour == FinalAscentThunderSound.Colour.Boom)
            {
                // A boom colour plays the deep explosion at full depth and the lowest pitch.
                Play(FinalAscentLarder.Sound("Au_Explosion_Deep"),
                    depth * 1f, Random.Range(0.5f, 0.6f), 22000f, pan * 0.5f, delay);
            }
            else
            {
                Play(FinalAscentLarder.Sound("Au_Explosion_Deep"),
                    depth * (colour == FinalAscentThunderSound.Colour.Whip ? 0.45f : 0.8f),
                    colour == FinalAscentThunderSound.Colour.Whip
                        ? Random.Range(0.7f, 0.8f)
                        : Random.Range(0.58f, 0.74f),
                    22000f, pan * 0.5f, delay);
            }
            // Within 30 m, half the strikes add a pitched-down explosion layer.
            if (meters < 30f && Random.value < 0.5f)
            {
                Play(FinalAscentLarder.Sound(FinalAscentThunderSound.Blasts[Random.Range(0, FinalAscentThunderSound.Blasts.Length)]),
                    StrikeVolume * 0.35f * closeness, Random.Range(0.6f, 0.8f), cutoff, pan, delay);
            }
            // Within 15 m, 60 % add debris, whose volume reuses the loudest gust volume scaled by
            // closeness.
            if (meters < 15f && Random.value < 0.6f)
            {
                Play(FinalAscentLarder.Sound("Au_Explosion_Debris"),
                    GustMostVolume * closeness, Random.Range(0.9f, 1.1f), 22000f, pan, delay);
            }
        }

        /// The big strike: near and far cuts of the takes, the crack, deep
        /// explosions, broken blasts, debris and rock hits.
        private static void Mega(float meters, float delay, float pan)
        {
            // The big strike reaches farther: closeness hits zero at 170 m instead of 110.
            float closeness = Mathf.Clamp01(1f - meters / 170f);
            // Even at its farthest the big strike plays at 60 % volume.
            float volume = Mathf.Lerp(0.6f, 1f, closeness) * StrikeVolume;
            // Cutoff rises linearly here, not squared, so a distant big strike keeps more top than
            // an ordinary one.
            float cutoff = Mathf.Lerp(1500f, 22000f, closeness);
            if (_takes != null)
            {
                // Two near notes for the strike, a far roll after.
                PlayCut(PickCut(Near, ref _lastNear), volume * 1f, Random.Range(0.8f, 0.88f),
                    cutoff, pan, delay, 0.015f, 0f, 0f, 1.2f);
                PlayCut(PickCut(Near, ref _lastNear), volume * 0.8f, Random.Range(0.72f, 0.8f),
                    cutoff, Mathf.Clamp(pan + Random.Range(-0.25f, 0.25f), -1f, 1f),
                    delay + Random.Range(0.05f, 0.12f), 0.02f, 0f, 0f, 1.2f);
                PlayCut(PickCut(Far, ref _lastFar), volume * RumbleVolume, 
                    Random.Range(0.78f, 0.86f),
                    Mathf.Min(cutoff, 3000f), pan * 0.5f, delay + Random.Range(0.7f, 1.1f), 0.5f, 0f, 0f, 1.2f);
            }

            // These layers play whether or not the takes are loaded.
            Play(FinalAscentThunderSound.Pick(Cracks), volume, Random.Range(0.85f, 0.95f), cutoff, pan, delay);
            Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), volume, Random.Range(0.45f, 0.52f), 22000f, pan * 0.5f, delay);
            Play(FinalAscentLarder.Sound("Au_Explosion_Deep"), volume * 0.8f, Random.Range(0.62f, 0.7f), 22000f, pan * 0.5f, delay + 0.07f);
            // Three explosion layers 40 ms apart give a broken, stuttering blast.
            for (int slice = 0; slice < 3; slice++)
            {
                Play(FinalAscentLarder.Sound(FinalAscentThunderSound.Blasts[Random.Range(0, FinalAscentThunderSound.Blasts.Length)]),
                    0.65f * volume, Random.Range(0.55f, 0.72f), cutoff, pan, delay + slice * 0.04f);
            }
            // Debris and rock hits scale from 0.35 far to full close.
            float debris = Mathf.Lerp(0.35f, 1f, closeness);
            Play(FinalAscentLarder.Sound("Au_Explosion_Debris"),
                debris, Random.Range(0.8f, 0.95f), cutoff, pan, delay);
            Play(FinalAscentLarder.Sound("Au_Explosion_Debris"),
                debris * 0.8f, Random.Range(0.65f, 0.78f), cutoff,
                Mathf.Clamp(pan + Random.Range(-0.3f, 0.3f), -1f, 1f),
                delay + Random.Range(0.12f, 0.22f));
            Play(FinalAscentLarder.Sound("Au_DMG_Impact_Heavy"), debris * 0.9f,
                Random.Range(0.5f, 0.6f), cutoff, pan, delay + 0.02f);
            // Three rock hits scattered over half a second and across the stereo field.
            for (int rock = 0; rock < 3; rock++)
            {
                Play(FinalAscentLarder.Sound(FinalAscentThunderSound.Rocks[Random.Range(0, FinalAscentThunderSound.Rocks.Length)]),
                    debris * Random.Range(0.5f, 0.8f), Random.Range(0.6f, 0.85f), cutoff,
                    Mathf.Clamp(pan + Random.Range(-0.4f, 0.4f), -1f, 1f),
                    delay + Random.Range(0.05f, 0.5f));
            }
        }

        /// A crackle at the character, heard by those nearby.
        internal static void Crackle(Character who, float seconds)
        {
            // A null character plays nothing and does not create the host.
            if (who == null)
            {
                return;
            }
            Ensure();
            // The clip is built once, from the seconds of the first call, and reused by later
            // calls whatever their seconds.
            if (_crackle == null)
            {
                _crackle = Synth(seconds);
            }
            GameObject made = new GameObject("FA_ThunderCrackle");
            // Parented to the character so the crackle follows them while it plays.
            made.transform.SetParent(who.transform, false);
            made.transform.position = who.Center;
            AudioSource source = made.AddComponent<AudioSource>();
            source.clip = _crackle;
            // Fully 3D, unlike the storm's 2D voices, so only listeners near the character hear
            // it.
            source.spatialBlend = 1f;
            // Linear rolloff from full at 3 m to silence at 45 m, the same range that makes a
            // strike close.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = Units(3f);
            source.maxDistance = Units(CloseMeters);
            source.volume = RumbleVolume;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            source.Play();
            // The object is destroyed 0.3 s after the requested length, freeing its source.
            Object.Destroy(made, seconds + 0.3f);
        }

        /// When the lightning stops, a looping static that fades with the
        /// remaining time; zero or less stops it.
        internal static void Residue(float remaining)
        {
            // Called with zero or less every time the lightning is over, so the stop check runs
            // before anything is created.
            if (remaining <= 0f)
            {
                if (_residue != null && _residue.isPlaying)
                {
                    _residue.Stop();
                }
                return;
            }
            Ensure();
            // The residue source is made once and parented to the host, so it survives scene
            // loads.
            if (_residue == null)
            {
                GameObject made = new GameObject("Residue");
                made.transform.SetParent(_host.transform, false);
                _residue = made.AddComponent<AudioSource>();
                _residue.loop = true;
                _residue.spatialBlend = 0f;
                _residue.playOnAwake = false;
                _residue.outputAudioMixerGroup = FinalAscentLarder.Bus();
            }
            // Restarting only when stopped lets repeated calls just update the volume.
            if (!_residue.isPlaying)
            {
                if (_static == null)
                {
                    _static = Static();
                }
                _residue.clip = _static;
                // A random start inside the first 90 % keeps successive residues from sounding
                // identical.
                _residue.time = Random.Range(0f, _static.length * 0.9f);
                _residue.Play();
            }
            // Full volume until the last 1.2 s, then a linear fade: remaining 0.6 gives 0.11.
            _residue.volume = FinalAscentThunderSound.ResidueVolume * Mathf.Clamp01(remaining / 1.2f);
        }

        /// Four seconds of faint static with short scrapes through it.
        private static AudioClip Static()
        {
            // 176400 samples at 44100 Hz mono is the four seconds named above.
            int count = 176400;
            float[] data = new float[count];
            // A fixed seed makes the same static on every run.
            System.Random noise = new System.Random(815);
            int scrape = 0;
            float pitch = 0f;
            float booms = 0f, raw1 = 0f;
            // Each sample is faint white noise, with a scrape added while one is running.
            for (int sample = 0; sample < count; sample++)
            {
                // Scrapes stay away from the clip's ends.
                if (scrape <= 0 && sample > 900 && sample < count - 1300
                    && noise.NextDouble() < 0.0009)
                {
                    // A scrape runs 30 to 189 samples; the start window leaves 1300 samples before
                    // the end, so every scrape finishes inside the clip.
                    scrape = 30 + noise.Next(160);
                    // Scrape strength is 0.25 to 0.80 times the noise.
                    pitch = 0.25f + FinalAscentThunderSound.GustMostVolume * (float)noise.NextDouble();
                }
                float stat = (float)noise.NextDouble() * 2f - 1f;
                float wideband = stat * 0.012f;
                if (scrape > 0)
                {
                    // The scrape's share shrinks linearly as its counter runs down, so each scrape
                    // decays.
                    wideband += stat * pitch * (scrape / 190f);
                    scrape--;
                }
                // DC removal.
                const float loCut = 0.95f;
                // One-pole high-pass: the output is 0.95 times the previous output plus the change
                // in input, which strips any constant offset from the noise.
                float dc = loCut * (booms + wideband - raw1);
                raw1 = wideband;
                booms = dc;
                // Scaled and clamped to the legal sample range.
                data[sample] = Mathf.Clamp(dc * 0.8f, -1f, 1f);
            }
            // Mono, 44.1 kHz and not streamed, so SetData can fill it at once.
            AudioClip clip = AudioClip.Create("FA_ThunderResidue", count, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// A crackle that builds over the given seconds, with a stuttering
        /// low buzz under it.
        private static AudioClip Synth(float seconds)
        {
            // Length is seconds at 44.1 kHz; one second gives 44100 samples.
            int count = (int)(44100f * seconds);
            float[] data = new float[count];
            System.Random noise = new System.Random(4711);
            int gap = 0;
            float pitch = 0f;
            float booms = 0f, raw1 = 0f, raw2 = 0f;
            for (int sample = 0; sample < count; sample++)
            {
                float time = sample / 44100f;
                // Bursts of noise come thicker as the crackle builds.
                float strike = Mathf.Clamp01(time / (seconds * 0.9f));
                // The last 80 ms fade linearly to zero, so the clip ends without a click.
                float fade = time > seconds - 0.08f ? Mathf.Clamp01((seconds - time) / 0.08f) : 1f;
                // Burst chance per sample rises with the square of the build, from 0.0006 to
                // 0.0066.
                if (gap <= 0 && noise.NextDouble() < 0.0006 + 0.006 * strike * strike)
                {
                    // A burst lasts 40 to 299 samples at 35 % to 100 % strength.
                    gap = 40 + noise.Next(260);
                    pitch = 0.35f + 0.65f * (float)noise.NextDouble();
                }
                float stat = (float)noise.NextDouble() * 2f - 1f;
                float wide = 0f;
                if (gap > 0)
                {
                    // Like the scrapes, each burst decays as its counter runs down.
                    wide += stat * pitch * (gap / 300f);
                    gap--;
                }
                // A stuttering low buzz under it.
                if (noise.NextDouble() < 0.0012)
                {
                    // Now and then the buzz level jumps to a new random value.
                    raw1 = (float)noise.NextDouble();
                }
                // Between jumps the level decays by 0.9996 per sample, giving the stutter.
                raw1 *= 0.9996f;
                // A 110 Hz sawtooth from −1 to 1 carries the buzz.
                float low = ((time * 110f) % 1f) * 2f - 1f;
                wide += low * 0.1f * strike * raw1 + stat * 0.05f * strike;

                // DC removal.
                const float loCut = 0.97f;
                // Same high-pass as the static, with a slightly slower 0.97 coefficient.
                float dc = loCut * (booms + wide - raw2);
                raw2 = wide;
                booms = dc;
                // The end fade is applied after the high-pass so the filter cannot reintroduce a
                // step.
                data[sample] = Mathf.Clamp(dc * 0.9f * fade, -1f, 1f);
            }
            AudioClip clip = AudioClip.Create("FA_ThunderCrackle", count, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// The storm bed for a mood of 0 to 1: the wind loop, and from half
        /// up gusts and rumbles. Zero stops the bed.
        internal static void Tick(float mood)
        {
            // Called with zero or less to silence the bed; gusts and rumbles stop with it.
            if (mood <= 0f)
            {
                if (_bed != null && _bed.isPlaying)
                {
                    _bed.Stop();
                }
                return;
            }
            Ensure();
            // The bed gets a fixed 5.5 kHz low-pass so the wind stays soft.
            if (_bed == null)
            {
                GameObject made = new GameObject("Bed");
                made.transform.SetParent(_host.transform, false);
                _bed = made.AddComponent<AudioSource>();
                _bed.loop = true;
                _bed.spatialBlend = 0f;
                _bed.outputAudioMixerGroup = FinalAscentLarder.Bus();
                made.AddComponent<AudioLowPassFilter>().cutoffFrequency = 5500f;
            }
            // If the wind loop is not available the bed stays silent but gusts and rumbles still
            // run.
            if (!_bed.isPlaying)
            {
                AudioClip wind = FinalAscentLarder.Sound("Au_Wind_Loop");
                if (wind != null)
                {
                    _bed.clip = wind;
                    _bed.time = Random.Range(0f, wind.length * 0.8f);
                    _bed.Play();
                }
            }
            // The bed reaches 0.11 at full mood.
            _bed.volume = WindBed * mood;
            // A gust and a distant rumble, each in its own time.
            if (mood < 0.5f)
            {
                return;
            }
            // Each gust sets the next one 3 to 15 s away.
            if (Time.time >= _nextGust)
            {
                _nextGust = Time.time + Random.Range(GustLeast, GustMost);
                string[] winds = { "Au_Ambience_WindLow", "Au_Ambience_WindMedium" };
                AudioClip gust = FinalAscentLarder.Sound(winds[Random.Range(0, winds.Length)]);
                if (gust != null)
                {
                    // Length is the gust's hold in real seconds, before its fade-out.
                    float length = Random.Range(4f, 10f);
                    // An offset into the clip, faded out before its end, so
                    // it never stops on the clip's own cut.
                    Play(gust, Random.Range(GustLeastVolume, GustMostVolume) * mood,
                        Random.Range(0.9f, 1.1f), 7000f, Random.Range(-0.4f, 0.4f), 0f,
                        Random.Range(0f, Mathf.Max(0f, gust.length - length - 2f)),
                        Random.Range(1f, 2f), length, Random.Range(1f, 2f));
                }
            }
            // Rumbles keep their own timer, 6 to 15 s apart.
            if (Time.time >= _nextRumble)
            {
                _nextRumble = Time.time + Random.Range(RumbleLeast, RumbleMost);
                Rumble(mood);
            }
        }

        /// A distant rumble: a cut of the takes, or else a loaded roll and
        /// the game's own rumble.
        private static void Rumble(float mood)
        {
            // Rumbles pan up to ±0.6, the same reach as Pan gives strikes.
            float pan = Random.Range(-0.6f, 0.6f);
            if (_takes != null)
            {
                // Mostly a far note; otherwise a near one, darker, quieter
                // and started past its head.
                if (UnityEngine.Random.value < 0.6f)
                {
                    // A far note held 6 to 10 s at most, dark at 1.2 to 2.5 kHz, fading in over up
                    // to a second.
                    PlayCut(PickCut(Far, ref _lastFar),
                        Random.Range(0.6f, 1f) * mood * RumbleVolume,
                        Random.Range(0.85f, 1f),
                        Random.Range(1200f, 2500f),
                        pan,
                        0f, Random.Range(0.4f, 1f), 0f, Random.Range(6f, 10f), 2f);
                }
                else
                {
                    // The near note skips 1.2 to 2.5 s past its start, filtered to about 1 kHz and
                    // played at 35 % to 60 % volume.
                    PlayCut(PickCut(Near, ref _lastNear),
                        Random.Range(0.35f, 0.6f) * mood * RumbleVolume,
                        Random.Range(0.8f, 0.92f),
                        Random.Range(700f, 1100f),
                        pan,
                        0f, Random.Range(0.6f, 1.2f), Random.Range(1.2f, 2.5f),
                        Random.Range(5f, 8f), 2f);
                }
                return;
            }
            // Without the takes, a loaded roll stands in for the cut.
            AudioClip roll = Pick(Rolls);
            // One length is shared by the roll and the game rumble so both end together.
            float length = Random.Range(5f, 9f);
            if (roll != null)
            {
                // From a random point past the roll's start.
                Play(roll, Random.Range(0.4f, 0.75f) * mood,
                    Random.Range(0.85f, 1.05f), 900f, pan, 0f,
                    Random.Range(1.5f, Mathf.Max(1.5f, roll.length - length)), 0.6f,
                    length, 2f);
            }
            // The game's rumble, under the roll or alone.
            if (roll == null || Random.value < 0.4f)
            {
                // The game rumble starts up to 0.8 s late and from up to 8 s into its clip.
                Play(FinalAscentLarder.Sound("Au_Earth_Rumble"),
                    Random.Range(0.25f, 0.45f) * mood, Random.Range(0.75f, 0.9f), 700f, 0f,
                    Random.Range(0f, 0.8f), Random.Range(0f, 8f), 1f, length, 2.5f);
            }
        }

        /// <summary>
        /// Game sound names for explosion layers; Strike and Mega pick one at random.
        /// </summary>
        private static readonly string[] Blasts =
        {
            "Au_ExplosionLayer1", "Au_ExplosionLayer2", "Au_ExplosionLayer4",
            "Au_ExplosionLayer5", "Au_ExplosionLayer6", "Au_ExplosionLayer7",
        };
        /// <summary>
        /// Game sound names for rock hits used by Mega.
        /// </summary>
        private static readonly string[] Rocks =
        {
            "Au_StoneHit3", "Au_Stonehit4", "Au_Stonehit5",
        };
        /// A note of the takes: From and To in seconds, and its gain.
        private struct Cut
        {
            /// <summary>
            /// Times are in seconds of the takes clip; Gain evens out louder and quieter notes.
            /// </summary>
            internal float From, To, Gain;

            /// <summary>
            /// From must be at least a second before To for PlayCut to play a useful span.
            /// </summary>
            internal Cut(float from, float to, float gain)
            {
                From = from;
                To = to;
                Gain = gain;
            }
        }

        /// The near notes of the takes.
        private static readonly Cut[] Near =
        {
            new Cut(0.11f, 8f, 0.6f), new Cut(11.98f, 16.6f, 1f),
            new Cut(27.48f, 33.55f, 1f), new Cut(45.12f, 52.6f, 0.9f),
            new Cut(70.14f, 77.1f, 0.42f), new Cut(90.1f, 99.1f, 1f),
            new Cut(106.09f, 114.5f, 0.38f), new Cut(122.06f, 129.35f, 0.45f),
        };

        /// The far, rolling notes of the takes.
        private static readonly Cut[] Far =
        {
            new Cut(16.6f, 24.4f, 1f), new Cut(34.59f, 44f, 0.44f),
            new Cut(53.27f, 60f, 0.78f), new Cut(80.2f, 89.4f, 1f),
            new Cut(114.5f, 121.8f, 1f), new Cut(129.35f, 141.5f, 1f),
        };

        /// The last take of each set, so a burst is never the same note
        /// twice in a row.
        private static int _lastNear = -1;
        /// <summary>
        /// Both start at −1, which matches no index, so the first pick of each set is never moved.
        /// </summary>
        private static int _lastFar = -1;

        /// Loaded clips: sharp cracks and rumbling rolls.
        private static readonly List<AudioClip> Cracks = new List<AudioClip>();
        /// <summary>
        /// Filled by LoadAll from every loaded file that is not the takes recording and has no
        /// crack name.
        /// </summary>
        private static readonly List<AudioClip> Rolls = new List<AudioClip>();
        /// How a single strike sounds.
        private enum Colour { Whip, Boom, Double, Rolling }
    }
}
