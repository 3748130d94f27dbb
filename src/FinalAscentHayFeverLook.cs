namespace TrueFinalAscent;

using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Zorro.Core;
using Debug = UnityEngine.Debug;

/// <summary>
/// The look and sound of the hay fever weather: the sneeze and its warning sniff, the tingling
/// on screen, the pollen in the air and the leaves rustling around the viewer.
/// </summary>
internal static class FinalAscentHayFeverLook {
	private const string SneezeName = "Au_FloralBoost1";

	static readonly string[] RustleNames = {
		"Au_leaf1", "Au_leaf2", "Au_leaf3", "Au_leaf4", "Au_leaf5", "Au_leaf6", "Au_leaf7",
		"Au_PlantMove1", "Au_PlantMove2", "Au_PlantMove3", "Au_PlantMove4"
	};

	static readonly Vector3 Breeze = new(0.35f, 0f, 0.2f);
	static readonly float[] JerkBefore = { 1.5f, 1f, 0.5f };
	static readonly int[] Combs = { 1116, 1188, 1277, 1356 };
	static readonly int[] Allpasses = { 556, 441 };

	const float WarnLevel = 0.6f;      // the sniff before a sneeze, never over it
	const float RustleLevel = 0.5f;
	const float RustleNear = 4f;       // how close the closest rustle may stand, in meters
	const float RustleFar = 14f;       // and how far it may stand
	const float FadeSeconds = 3f;      // pollen season in and out, never a switch

	const float Near = 4f;             // full volume on top of the sneezer
	const float Far = 55f;             // silent beyond this, in meters
	const float SneezeLevel = 1f;
	const float Nod = 2.2f;            // how hard the head is flung forward and down
	const float Jerk = 1.3f;           // the tick, a couple of crisp twitches
	const float CameraJerk = 55f;      // degrees per second of the viewer's own tick
	const float CameraSnap = 140f;     // and the big one, the viewer's own sneeze
	const float RubSeconds = 0.7f;     // how long one rub under the nose lasts
	const float BlurIn = 0.08f;        // the focus goes in fast...
	const float BlurHold = 0.35f;      // ...holds...
	const float BlurOut = 1.1f;        // ...and melts back the slow way
	const float RoomWet = 0.22f;       // how much of the room is mixed under the dry sneeze
	const float RoomFeedback = 0.8f;   // how long each feedback line keeps ringing
	const float RoomDamp = 0.35f;      // the wet part dulled so it sounds far off, not close
	const float RoomPredelay = 0.012f; // twelve milliseconds of quiet before the wet part speaks
	const float Drive = 2.4f;          // into tanh, so the loud picks come out gnarled
	const int Rate44 = 44100;

	static AudioClip _sneeze;
	static float _sneezePeak;
	static float _sneezeRetry;
	static float _sweepAt;
	static bool _flashBig;
	static bool _seedBig;
	const float StrongLevel = 1.3f;
	const float StrongPitch = 0.92f;
	const float StrongSpray = 1.6f;
	const float StrongBeat = 1.7f;

	static readonly List<Cue> Cues = new();
	static readonly List<Itch> Itches = new();
	static readonly HashSet<Character> Covers = new();
	static readonly Dictionary<Character, float> Hands = new();
	static readonly Dictionary<Character, float> Rubs = new();
	static readonly Dictionary<Character, AudioSource> Voices = new();
	static readonly Dictionary<Character, float> Sounded = new();
	static readonly HashSet<Character> Big = new();
	static readonly Dictionary<Character, AudioSource> Warns = new();
	static readonly List<AudioClip> Rustles = new();
	static readonly List<Character> Scratch = new();

	static float _power;                       // 0..1, the season faded in and out
	static GameObject _air;
	static ParticleSystem _dust;               // motes in the sun
	static readonly int[] _airCursors = new int[4]; // cull cursors, one per drift
	static bool _airHidden;
	static float _airScale = 1f;
	static float _thick = 1f;
	static ParticleSystem _fluff;              // puffs of seed
	static ParticleSystem _petals;             // blown catkins, with a wobble
	static ParticleSystem _swaths;             // pale sheets across the sun
	static ParticleSystem _spray;              // the burst of a sneeze
	static ParticleSystem _swirl;              // the spiral that spirals INTO the nose
	static AudioClip _warn;                    // the sniff, baked once
	static AudioSource[] _rustlers;
	static int _rustleNext;
	static float _rustleAt;
	static float _rustleRetry;
	static float _jerkAt = -10f;               // when the viewer's own tick was, for the flash
	static Volume _tint;
	static float _tintRetry;

	static Character _tingler;                 // the viewer's nose and its window, for the edge glow
	static float _tingleFrom, _tingleTo;
	static float _flashUntil;
	static float _blurAt = -10f;               // when the focus was opened
	static RawImage _edge;                     // the red-gold edge
	static RawImage _ringBack;                 // the quiet part of the ring
	static RawImage _seed;                     // the seed at the ring's center, growing as it fills
	static Image _ring;                        // the tingle-and-sneeze meter
	static Volume _volume;                     // the eyes watering
	static float _postRetry;
	static GameObject _hintRoot;               // the prompt above the hotbar
	static TextMeshProUGUI _hint;
	static CanvasGroup _hintGroup;
	static float _hintLift;

	internal static void Warm() => Clip(); // bake the sneeze ahead of the first one

	static AudioClip Clip() {
		// Once baked, the clip is kept for good. Before that, the raw clip is returned so a sneeze
		// still sounds while the bake waits.
		if (_sneeze != null) return _sneeze;
		AudioClip raw = FinalAscentLarder.Sound(SneezeName);
		// Baking is attempted at most every 5 s of real time. Meanwhile the raw clip, or null if
		// the larder has none, is what plays.
		if (raw == null || Time.realtimeSinceStartup < _sneezeRetry) return raw;
		_sneezeRetry = Time.realtimeSinceStartup + 5f;
		// The samples must be loaded before GetData can read them. Loading is started here and the
		// bake waits for a later call.
		if (raw.loadState != AudioDataLoadState.Loaded) { raw.LoadAudioData(); return raw; }
		_sneeze = Bake(raw);
		return _sneeze ?? raw;
	}

	static AudioClip Bake(AudioClip raw) {
		try {
			int ch = Mathf.Max(1, raw.channels), rate = Mathf.Max(1, raw.frequency);
			// Interleaved frames: sample i of channel k sits at i * ch + k.
			float[] data = new float[raw.samples * ch];
			if (!raw.GetData(data, 0)) return null;
			// the dry signal, mono
			int samples = raw.samples, tail = samples + rate; // one second of room on top
			float[] dry = new float[tail];
			// Channels are averaged to mono, so the baked clip always has one channel at the
			// source rate.
			for (int i = 0; i < samples; i++) { float sum = 0f; for (int k = 0; k < ch; k++) sum += data[i * ch + k]; dry[i] = sum / ch; }
			float fs = rate / 44100f;
			// 0.012 s at 44.1 kHz is 529 samples.
			int predelay = Mathf.RoundToInt(RoomPredelay * rate);
			float[] wet = new float[tail];
			foreach (int len in Combs) {
				// The comb and allpass lengths are counted in samples at 44.1 kHz and are rescaled
				// to the clip's own rate. At 48 kHz, 1116 becomes 1215. Max(1) keeps a ring from
				// being empty.
				float[] ring = new float[Mathf.Max(1, Mathf.RoundToInt(len * fs))];
				float lowpass = 0f; int at = 0, j = 0;
				while (j < tail) {
					float back = ring[at];
					// A one-pole low-pass inside the feedback loop, so each pass around the comb
					// comes back duller than the last.
					lowpass = back * (1f - RoomDamp) + lowpass * RoomDamp;
					// Each of the four combs takes a quarter of the input, which keeps their sum
					// near the dry level before feedback.
					ring[at] = (j >= predelay ? dry[j - predelay] : 0f) * 0.25f + lowpass * RoomFeedback;
					wet[j] += back;
					j++; at = (at + 1) % ring.Length;
				}
			}
			foreach (int len in Allpasses) {
				float[] ring = new float[Mathf.Max(1, Mathf.RoundToInt(len * fs))];
				int at = 0;
				for (int j = 0; j < tail; j++) {
					float back = ring[at], through = wet[j];
					// Allpass stages only smear the echoes in time and leave the overall balance
					// of frequencies alone.
					wet[j] = back - through;
					ring[at] = through + back * 0.5f;
					at = (at + 1) % ring.Length;
				}
			}
			// the wet mixed under the dry, the peak found, the quiet end trimmed
			float max = 0f; int after = 0;
			for (int i = 0; i < tail; i++) {
				dry[i] += wet[i] * RoomWet;
				float a = Mathf.Abs(dry[i]);
				// after records where the mixed signal peaks, which becomes _sneezePeak.
				if (a > max) { max = a; after = i; }
			}
			// A fully silent clip cannot be normalised, so the raw clip is used instead.
			if (max <= 0f) return null;
			// The tail is trimmed back while it stays under 0.1% of the peak, but never into the
			// dry part. The result is at least as long as the original.
			int last = tail - 1;
			while (last > samples && Mathf.Abs(dry[last]) < max * 0.001f) last--; // silence off the end
			float[] fixed_ = new float[last + 1];
			// The peak is normalised to 0.9, and Loud maps 0.9 back to exactly 0.9. The shaping
			// therefore lifts quieter parts without raising the peak.
			float scale = 0.9f / max;
			for (int i = 0; i <= last; i++) fixed_[i] = Loud(dry[i] * scale);
			AudioClip baked = AudioClip.Create("FA_HayFeverSneeze", fixed_.Length, 1, rate, false);
			baked.SetData(fixed_, 0);
			// Seconds from the start of the baked clip to its loudest sample, at pitch 1. Tingle
			// uses it to time the cue, so it must describe the clip that Say actually plays.
			_sneezePeak = (float)after / rate;
			Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
				"[FinalAscent] Pollen Season: sneeze baked from {0} ({1:0.00} s, loudest at {2:0.00} s).",
				raw.name, baked.length, _sneezePeak));
			return baked;
		} catch (Exception err) {
			Plugin.Log.LogWarning("[FinalAscent] Pollen Season: sneeze not baked (" + err.Message + ") - plain clip.");
			// A bake that threw is never tried again. From then on the raw clip is always used.
			_sneezeRetry = float.MaxValue;
			return null;
		}
	}

	/// <summary>
	/// The game's own scale turns meters into world units.
	/// </summary>
	static float Units(float meters) => meters / CharacterStats.unitsToMeters;

	// --- the head --------------------------------------------------------------------------

	static Bodypart HeadOf(Character who) {
		Bodypart head = null;
		who.refs?.ragdoll?.partDict?.TryGetValue(BodypartType.Head, out head);
		return head;
	}

	/// <summary>Where the character is looking, or their body's forward.</summary>
	static Vector3 LookOf(Character who) {
		Vector3 look = who.data != null ? who.data.lookDirection : Vector3.zero;
		return look.sqrMagnitude > 0.01f ? look.normalized : who.transform.forward;
	}

	/// <summary>
	/// A tanh curve scaled so that 0.9 in gives 0.9 out. For example, 0.45 in gives tanh(1.2) /
	/// tanh(2.4) * 0.9, about 0.76 out.
	/// </summary>
	static float Loud(float x) => (float)(Math.Tanh(Drive * x / 0.9f) / Math.Tanh(Drive)) * 0.9f;

	// --- the voice -------------------------------------------------------------------------

	static AudioSource Voice(Character who) {
		// A voice whose object was destroyed is rebuilt. The dictionary key is overwritten, not
		// added twice.
		if (Voices.TryGetValue(who, out AudioSource existing) && existing != null) return existing;
		Bodypart head = HeadOf(who);
		GameObject holder = new GameObject("FA_HayFeverVoice");
		// Parented to the head so the sound follows the ragdoll, falling back to the body when
		// there is no head part.
		holder.transform.SetParent(head != null ? head.transform : who.transform, false);
		AudioSource source = holder.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.spatialBlend = 1f;
		source.rolloffMode = AudioRolloffMode.Linear;
		source.minDistance = Units(Near);     // full volume ON TOP of their nose
		source.maxDistance = Units(Far);      // and gone past this
		source.dopplerLevel = 0f;             // a sneeze is not a horn pass
		source.outputAudioMixerGroup = FinalAscentLarder.Bus();
		Voices[who] = source;
		return source;
	}

	/// <summary>Nobody's nose is the same: the character's own pitch, a few hundredths more per player, then a little more or less per sneeze.</summary>
	static float Pitch(Character who) {
		// Without a view, every character gets actor 0, so own is 0.95.
		int nose = who.refs != null && who.refs.view != null ? who.refs.view.OwnerActorNr : 0;
		// The integer remainder goes 0 to 10, so own spans 0.95 to 1.05. Actor 2 gives 15838 % 11
		// = 9, so own is 1.04.
		float own = 0.95f + Mathf.Abs(nose * 7919) % 11 / 100f;
		return FinalAscentVoicePitch.Like(who) * own * UnityEngine.Random.Range(0.88f, 1.14f);
	}

	static void Say(Character who, float pitch, float level = SneezeLevel) {
		AudioClip clip = Clip();
		if (who == null || clip == null || FinalAscentWeatherApi.Muted("hayfever")) return;
		AudioSource source = Voice(who);
		// Pitch is set on the shared source, so it also changes any one-shot from this character
		// still sounding.
		source.pitch = pitch;
		source.PlayOneShot(clip, level);
	}

	/// <summary>One sneeze, or for a big one two at once, a little lower and louder.</summary>
	static void Blast(Character who, float pitch, bool strong) {
		if (!strong) { Say(who, pitch); return; }
		// Two identical one-shots at once sum to roughly twice the amplitude. With pitch 1.04,
		// both play at about 0.96.
		Say(who, pitch * StrongPitch, StrongLevel);
		Say(who, pitch * StrongPitch, StrongLevel);
	}

	// --- when and how loudly they will go --------------------------------------------------

	/// <summary>
	/// The nose begins to tingle: the sneeze is timed so its loudest moment lands at the end
	/// of the tingling, and the warning sniff is timed to finish just before it.
	/// </summary>
	internal static void Tingle(Character who, float seconds) {
		if (who == null) return;
		FinalAscentHayFever.Ensure();
		// Only one cue and one tingle ever exist per character.
		Cancel(who); // a fresh tingling, a fresh count
		float now = Time.time;
		float until = now + seconds;
		float pitch = Pitch(who);
		// _sneezePeak stays 0 until the bake succeeds. In that case the cue simply starts at the
		// end of the tingle.
		Clip(); // bake now, so the peak is known
		// The cue starts early enough that the clip's loudest moment lands on the end of the
		// tingle. Pitch speeds playback, so the peak arrives after _sneezePeak / pitch seconds.
		// With a 0.6 s peak at pitch 1.2, the clip starts 0.5 s before the end. Max keeps the cue
		// from being scheduled in the past when the tingle is shorter than that.
		float at = Mathf.Max(now, until - _sneezePeak / pitch);
		Cues.Add(new Cue { At = at, Who = who, Pitch = pitch });
		Warn(who, pitch, at);
		Itches.Add(new Itch { Who = who, From = now, To = until });
		if (who == FinalAscentViewer.Viewer) { _tingler = who; _tingleFrom = now; _tingleTo = until; }
	}

	/// <summary>The next sneeze from this nose is a big one: two at once, and a bigger spray.</summary>
	internal static void Strong(Character who) { if (who != null) Big.Add(who); }

	static void Warn(Character who, float pitch, float end) {
		if (_warn == null) _warn = Inhales();
		if (_warn == null || FinalAscentWeatherApi.Muted("hayfever")) return;
		if (!Warns.TryGetValue(who, out AudioSource source) || source == null) {
			// The sniff gets its own source on the voice's object. Hush can then Stop it without
			// cutting a sneeze already playing as a one-shot on the voice.
			AudioSource voice = Voice(who); // same spot, same falloff, its own pitch
			source = voice.gameObject.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.spatialBlend = 1f;
			source.rolloffMode = AudioRolloffMode.Linear;
			source.minDistance = voice.minDistance;
			source.maxDistance = voice.maxDistance;
			source.dopplerLevel = 0f;
			source.outputAudioMixerGroup = FinalAscentLarder.Bus();
			Warns[who] = source;
		}
		source.Stop();
		source.clip = _warn;
		source.pitch = pitch;
		source.volume = WarnLevel; // before the sneeze, never over it
		float length = _warn.length / Mathf.Max(0.1f, pitch);
		// lead is how long to wait so the sniff, stretched or squeezed by pitch, ends exactly when
		// the sneeze cue starts.
		float lead = end - length - Time.time;
		if (lead >= 0f) { source.PlayDelayed(lead); return; }
		// too late for the whole sniff - start partway in
		source.time = Mathf.Min(_warn.length - 0.05f, -lead * pitch);
		source.Play();
	}

	/// <summary>A ~1.25 sec sniff and a rush of air a beat later. Baked once.</summary>
	static AudioClip Inhales() {
		float[] data = new float[(int)(Rate44 * 1.25f)];
		// A fixed seed, so the sniff is the same noise every run.
		var rng = new System.Random(7);
		Breath(data, (int)(Rate44 * 0.05f), 0.3f, 0.8f, rng);  // the sniff
		Breath(data, (int)(Rate44 * 0.62f), 0.42f, 1f, rng);   // the rush of air, a beat later
		float low = 0f, peak = 0f;
		// A one-pole low-pass over the whole sniff; the peak is measured after it.
		for (int j = 0; j < data.Length; j++) { low += 0.55f * (data[j] - low); data[j] = low; peak = Mathf.Max(peak, Mathf.Abs(low)); } // darker
		// The sniff's loudest sample is set to 0.7. If the buffer is silent, scale is 0 and it
		// stays silent.
		float scale = peak > 0f ? RubSeconds / peak : 0f;
		for (int j = 0; j < data.Length; j++) data[j] *= scale;
		AudioClip clip = AudioClip.Create("FA_HayFeverInhales", data.Length, 1, Rate44, false);
		clip.SetData(data, 0);
		return clip;
	}

	/// <summary>A breath into the buffer: noise through a few resonances, its pitch climbing, the back of it hollowed out.</summary>
	static void Breath(float[] data, int at, float seconds, float loud, System.Random rng) {
		const int rate = 44100;
		// One low and one band state per formant. Each band keeps its history across samples
		// through index k.
		float[] low = new float[4], band = new float[4];
		int samples = (int)(seconds * rate);
		double phase = 0.0;
		float delayed = 0f;
		// A breath running past the end of the buffer is cut off, not wrapped around.
		for (int j = 0; j < samples && at + j < data.Length; j++) {
			float t = (float)j / samples;
			float fade = Mathf.Min(1f, (samples - j) / (rate * 0.025f)); // out at the end
			// The envelope swells as t to the 1.6 power, with a 12 ms ramp at the start and a 25
			// ms squared fade at the end, so neither edge clicks.
			float body = Mathf.Pow(t, 1.6f) * fade * fade * Mathf.Min(1f, j / (rate * 0.012f));
			float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
			float air = Formant(low, band, 0, noise, 650f + 250f * t, 5f) * 0.55f
				+ Formant(low, band, 1, noise, 1500f + 600f * t, 6f) * 0.45f
				+ Formant(low, band, 2, noise, 2700f + 300f * t, 7f) * 0.25f
				+ Formant(low, band, 3, noise, 5200f, 1.2f) * RoomWet; // the channel's own bump
			phase += (210f + 90f * t) / rate;
			// Sawtooth from the fractional phase, running -1 to 1.
			float tone = 2f * (float)(phase - Math.Floor(phase)) - 1f; // a raspy 210 up to 300
			delayed += BlurIn * (tone - delayed);
			// The raspy tone only enters after 55% of the breath and reaches full weight at its
			// end.
			float hollow = delayed * 0.35f * Mathf.Max(0f, t - 0.55f) / 0.45f;
			data[at + j] += (air + hollow) * body * loud;
		}
	}

	/// <summary>One band-pass of a state-variable filter on the current sample, its state kept in the array.</summary>
	static float Formant(float[] low, float[] band, int k, float x, float freq, float q) {
		// The Chamberlin filter stays stable only while f stays at or below 1. At 44.1 kHz that is
		// 7350 Hz, where f = 2 sin(pi / 6) = 1, so the centre is clamped there.
		float f = 2f * Mathf.Sin(Mathf.PI * Mathf.Min(freq, 7350f) / 44100f);
		low[k] += f * band[k];
		float high = x - low[k] - band[k] / q;
		band[k] += f * high;
		return band[k];
	}

	/// <summary>Stops a waiting warning sniff.</summary>
	static void Hush(Character who) {
		if (who != null && Warns.TryGetValue(who, out AudioSource source) && source != null) source.Stop();
	}

	internal static void Cancel(Character who) {
		Hush(who);
		Big.Remove(who);
		Cues.RemoveAll(c => c.Who == who);
		Itches.RemoveAll(i => i.Who == who);
		Covers.Remove(who);
		Rubs.Remove(who);
		// Cancel leaves Voices, Warns and Sounded alone; Sweep clears those.
		if (_tingler == who) _tingler = null;
	}

	/// <summary>Hands up to the nose and kept, or taken away.</summary>
	internal static void Cover(Character who, bool on) {
		if (who == null) return;
		// Covering replaces a rub in progress.
		if (on) { Covers.Add(who); Rubs.Remove(who); }
		else Covers.Remove(who);
	}

	/// <summary>How far a character's hands are up at the nose right now, 0..1.</summary>
	internal static float HandOf(Character who)
		=> who != null && Hands.TryGetValue(who, out float up) ? up : 0f;

	/// <summary>Eases each character's hands up while they cover or rub their nose, and back down when they stop.</summary>
	static void Handle(float now) {
		if (Hands.Count == 0 && Covers.Count == 0 && Rubs.Count == 0) return;
		// Characters that start covering or rubbing get an entry at 0 so their hands ease up
		// instead of jumping.
		foreach (Character who in Covers) if (who != null && !Hands.ContainsKey(who)) Hands[who] = 0f;
		foreach (KeyValuePair<Character, float> rub in Rubs) if (rub.Key != null && !Hands.ContainsKey(rub.Key)) Hands[rub.Key] = 0f;
		Scratch.Clear();
		// The loop works on a copy of the keys because it removes entries from Hands.
		Scratch.AddRange(Hands.Keys);
		foreach (Character who in Scratch) {
			// A destroyed character compares equal to null in Unity and is dropped here.
			if (who == null) { Hands.Remove(who); Rubs.Remove(who); continue; }
			bool up = Covers.Contains(who) || Rubs.TryGetValue(who, out float until) && now < until;
			// The hands move 6 per second, about 0.17 s from down to fully up. A body that is down
			// always lowers them.
			float level = Mathf.MoveTowards(Hands[who], up && !Down(who) ? 1f : 0f, Time.deltaTime * 6f);
			// The entry is removed only once the hands are fully down and no longer wanted.
			if (level <= 0f && !up) { Hands.Remove(who); Rubs.Remove(who); }
			else Hands[who] = level;
		}
	}

	/// <summary>Hands free for the nose: nothing held, not climbing, not reaching.</summary>
	internal static bool Free(Character who) {
		CharacterData data = who != null ? who.data : null;
		return data != null && data.currentItem == null && !data.isClimbingAnything && data.currentClimbHandle == null && !data.isReaching;
	}

	/// <summary>Gone, dead, passed out or being carried.</summary>
	static bool Down(Character who)
		=> who == null || who.data == null || who.data.dead || who.data.passedOut || who.data.fullyPassedOut || who.data.isCarried;

	/// <summary>Sounds each sneeze whose moment has come: quieter and lower behind covering hands, doubled for a big one, skipped when half a second late or the nose is down.</summary>
	static void Play(float now) {
		// The loop runs backwards so RemoveAt does not shift cues that have not been visited yet.
		for (int i = Cues.Count - 1; i >= 0; i--) {
			if (Cues[i].At > now) continue;
			Cue cue = Cues[i];
			Cues.RemoveAt(i);
			// A cue is removed even when skipped: more than half a second late, or the nose is
			// down.
			if (now - cue.At > 0.5f || Down(cue.Who)) continue;
			bool covered = Covers.Contains(cue.Who);
			if (!covered && Big.Contains(cue.Who)) Blast(cue.Who, cue.Pitch, true);
			else Say(cue.Who, covered ? cue.Pitch * 0.9f : cue.Pitch, covered ? 0.5f : 1f);
			Sounded[cue.Who] = now;
		}
	}

	// --- the sneeze itself -----------------------------------------------------------------

	/// <summary>
	/// The sneeze itself: the warning and tingling end, the game is told, the sound plays if no
	/// timed cue has it, the spray flies, the head is thrown, and the viewer's own camera,
	/// edge and eyes react.
	/// </summary>
	internal static void Sneeze(Character who, Vector3 look, byte kind) {
		if (who == null) return;
		float now = Time.time;
		Hush(who); // the warning does not survive the sneeze it warned of
		Itches.RemoveAll(i => i.Who == who);
		Rubs.Remove(who);
		bool giant = kind == 4;
		// Giant sneezes still use up the big mark, but they are never doubled.
		bool second = Big.Remove(who) && !giant;
		Covers.Remove(who); // the hands come off for good

		if (giant) Rubs[who] = now + 0.4f; // a giant sneeze ends with a quick rub

		FinalAscentHayFever.Caught(who, look.sqrMagnitude > 0.01f ? look.normalized : who.transform.forward, kind);
		FinalAscentPollenStorm.Sneezed(who, look.sqrMagnitude > 0.01f ? look.normalized : who.transform.forward, kind);

		// a sneeze with a timed cue is sounded by Play; otherwise here, at most once a second
		if (!Cues.Exists(c => c.Who == who) && (!Sounded.TryGetValue(who, out float last) || now - last > 1f)) {
			// Play stamps Sounded when it voices a cue, so a sneeze arriving within a second of
			// that cue is not voiced a second time.
			Blast(who, Pitch(who), second);
			Sounded[who] = now;
		}

		Vector3 forward = look.sqrMagnitude > 0.01f ? look.normalized : who.transform.forward;
		if (!giant) {
			Spray(who.Head + forward * 0.2f, forward, FinalAscentSizeRange.Of(who) * (second ? StrongSpray : 1f));
		} else if (who != FinalAscentViewer.Viewer) {
			// the giant kind: only a small puff falling from the nose, and none in the viewer's own face
			Spray(who.Head + forward * 0.1f, Vector3.down, FinalAscentSizeRange.Of(who) * 0.4f);
		}

		// the head thrown forward and down, for any living body
		Bodypart head = HeadOf(who);
		// A kinematic rig cannot take forces, for example while it is held or carried.
		if (head != null && head.Rig != null && !head.Rig.isKinematic && who.data != null && !who.data.dead) {
			Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
			// VelocityChange ignores the head's mass. Looking straight up or down leaves flat at
			// zero, so the head is pushed only downward.
			head.Rig.AddForce((flat.normalized * 0.6f + Vector3.down) * Nod, ForceMode.VelocityChange);
		}

		if (who == FinalAscentViewer.Viewer) {
			_tingler = null;
			_flashUntil = now + 0.5f;
			_flashBig = second;
			_blurAt = now;
			// A giant sneeze spins the camera at 56 degrees per second and a normal one at 140. A
			// big one spins at 140 * 1.7 = 238.
			Beat(giant ? 56f : CameraSnap * (second ? StrongBeat : 1f));
			// a shake too while the viewer is someone else being watched
			if (GamefeelHandler.instance != null && !who.IsLocal) GamefeelHandler.instance.AddPerlinShake(2.5f, 0.2f, 15f);
		}
	}

	/// <summary>A spin of the viewer's camera: a tick is the small one, a sneeze the big one.</summary>
	static void Beat(float speed) {
		var handler = GamefeelHandler.instance;
		Camera eye = Camera.main;
		if (handler == null || handler.loose == null || eye == null) return;
		GUIManager gui = GUIManager.instance;
		// Photosensitivity halves the spin, so a normal sneeze turns at 70 degrees per second.
		if (gui != null && gui.photosensitivity) speed *= 0.5f; // photosensitivity halves it
		handler.AddRotationShake_Local_Loose(eye.transform.right * speed);
	}

	// --- the air ---------------------------------------------------------------------------

	/// <summary>A small puff of bright seed at a point, thrown out and up.</summary>
	internal static void Bloom(Vector3 at) {
		if (_swirl == null) { _swirl = Puff("FA_HayFeverSwirl", false); if (_swirl == null) return; }
		// The swirl system is shared with the tingle motes and is built by whichever needs it
		// first.
		ParticleSystem.EmitParams p = default;
		for (int i = 0; i < 18; i++) {
			p.position = at + UnityEngine.Random.insideUnitSphere * 0.15f;
			p.velocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.4f, 1.2f) + Vector3.up * 0.6f;
			p.startSize = UnityEngine.Random.Range(0.04f, 0.09f);
			p.startLifetime = UnityEngine.Random.Range(0.8f, 1.4f);
			p.startColor = (Color32)(i % 3 == 0 ? new Color(1f, 0.8f, 0.88f, 0.9f) : new Color(1f, 0.86f, 0.3f, 0.9f));
			_swirl.Emit(p, 1);
		}
	}

	internal static void Frame(bool on) {
		// the drift comes in over 3 seconds and goes out over 3: a season, not a switch
		_power = Mathf.MoveTowards(_power, on ? 1f : 0f, Time.deltaTime / FadeSeconds);
		// The season turning off drops every pending sneeze, tingle, cover, rub and big mark, and
		// stops waiting sniffs. Voices and Sounded are kept.
		if (!on && (Cues.Count > 0 || Itches.Count > 0 || Covers.Count > 0 || Rubs.Count > 0 || _tingler != null)) {
			Cues.Clear(); Itches.Clear(); Big.Clear(); Covers.Clear(); Rubs.Clear(); _tingler = null;
			foreach (AudioSource warn in Warns.Values) if (warn != null) warn.Stop();
		}
		float now = Time.time;
		// Play runs before Announce, so a cue falling due this frame sounds before its tingle is
		// ticked or expired.
		Play(now);
		Announce(now);
		Handle(now);
		Sweep();
		Pollen();
		Edge();
		Blur(now);
		Hint(on);
		Tint();
		Rustle(now);
	}

	/// <summary>The tingling: the head ticks before the sneeze and motes swirl in toward the nose.</summary>
	static void Announce(float now) {
		for (int i = Itches.Count - 1; i >= 0; i--) {
			Itch item = Itches[i];
			// A tingle lives on 0.3 s past its end, matching the window the edge glow uses.
			if (Down(item.Who) || now > item.To + 0.3f) { Itches.RemoveAt(i); continue; }
			// The while loop catches up on every mark already passed, so a long frame cannot leave
			// a tick pending forever. Jerks always advances, whether or not the tick plays.
			while (item.Jerks < JerkBefore.Length && now >= item.To - JerkBefore[item.Jerks]) {
				// 1.5, 1 and 0.5 seconds out; a tick already more than a fifth of a second late is skipped
				float mark = item.To - JerkBefore[item.Jerks];
				// Only ticks less than 0.2 s late are played. A 1-second tingle starts with its
				// 1.5 s mark 0.5 s in the past, so that tick is skipped and only the 1 s and 0.5 s
				// ticks play.
				if (now - mark < 0.2f) {
					HeadJerk(item.Who, item.Jerks);
					// Only the first tick starts a rub, and only with empty hands that are not
					// already covering.
					if (item.Jerks == 0 && !Covers.Contains(item.Who) && Free(item.Who)) Rubs[item.Who] = now + RubSeconds;
					// the viewer's own camera ticks with it
					if (item.Who == FinalAscentViewer.Viewer) { _jerkAt = now; Beat(-CameraJerk * (1f + 0.25f * item.Jerks)); }
				}
				item.Jerks++;
			}
			float t = Mathf.InverseLerp(item.From, item.To, now);
			// Whole motes are emitted and the fraction is carried over to the next frame. At t =
			// 0.5 the rate is 8 + 37 * 0.25, about 17 motes per second.
			item.Owed += Time.deltaTime * Mathf.Lerp(8f, 45f, t * t); // 8 to 45 motes a second
			int burst = Mathf.FloorToInt(item.Owed);
			if (burst > 0) { item.Owed -= burst; Swirl(item.Who, burst, t); }
		}
	}

	/// <summary>A small twitch of the head up and back, a little stronger with each tick.</summary>
	static void HeadJerk(Character who, int step) {
		Bodypart head = HeadOf(who);
		if (head == null || head.Rig == null || head.Rig.isKinematic) return; // held, dead, being carried
		Vector3 flat = Vector3.ProjectOnPlane(LookOf(who), Vector3.up).normalized;
		// The three ticks push at 0.91, 1.1 and 1.3.
		float speed = Jerk * (RubSeconds + 0.15f * step);
		// Up and a little back against the look direction, normalised so only speed sets the
		// strength.
		head.Rig.AddForce((Vector3.up - flat * WarnLevel).normalized * speed, ForceMode.VelocityChange);
	}

	/// <summary>A handful of motes swirling in toward the nose, every third one in a small helix above the head, growing as the sneeze nears.</summary>
	static void Swirl(Character who, int count, float t) {
		if (_swirl == null) { _swirl = Puff("FA_HayFeverSwirl", false); if (_swirl == null) return; }
		// The clamp keeps very small or very large characters within 0.3 to 3 times the base
		// spread.
		float scale = Mathf.Clamp(FinalAscentSizeRange.Of(who), 0.3f, 3f);
		Vector3 nose = who.Head + LookOf(who) * 0.15f * scale;
		ParticleSystem.EmitParams p = default;
		Vector3 at = who.Head + Vector3.up * (0.45f + 0.15f * t) * scale; // a tail above the head
		for (int i = 0; i < count; i++) {
			// Every third mote, indexes 2, 5, 8 and so on, goes to the helix above the head
			// instead of the nose.
			if (i % 3 == 2) {
				// the tail: a short, slow helix above the head
				Vector3 spread = UnityEngine.Random.insideUnitSphere * (0.18f + 0.15f * t) * scale;
				p.position = at + spread;
				p.velocity = Vector3.Cross(spread, Vector3.up) * 2.2f + Vector3.up * 0.1f;
				p.startSize = UnityEngine.Random.Range(0.05f, 0.1f) * scale * (0.7f + 0.6f * t);
				p.startLifetime = UnityEngine.Random.Range(0.6f, 1f);
				p.startColor = new Color(1f, UnityEngine.Random.Range(0.8f, 0.9f), 0.32f, 0.55f + 0.35f * t);
				_swirl.Emit(p, 1);
				continue;
			}
			Vector3 away = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.25f, 0.5f) * scale;
			float life = UnityEngine.Random.Range(0.45f, 0.75f);
			p.position = nose + away;
			// Each mote starts 0.25 to 0.5 out and is given -away / life, so it reaches the nose
			// just as it dies. The swirl system is built without the brake so this arrival time
			// holds. The cross term adds the spin around it.
			p.velocity = -away / life + Vector3.Cross(away, Vector3.up) * 1.6f;
			p.startSize = UnityEngine.Random.Range(0.025f, 0.055f) * scale;
			p.startLifetime = life;
			p.startColor = new Color(1f, UnityEngine.Random.Range(0.78f, 0.9f), 0.3f, 0.9f);
			_swirl.Emit(p, 1);
		}
	}

	/// <summary>Every ten seconds, drops destroyed characters from the marks and the voice tables.</summary>
	static void Sweep() {
		if (Time.time < _sweepAt) return;
		_sweepAt = Time.time + 10f;
		// Destroyed characters compare equal to null and are dropped here.
		Big.RemoveWhere(c => c == null);
		List<Character> gone = null;
		foreach (KeyValuePair<Character, AudioSource> entry in Voices)
			if (entry.Key == null || entry.Value == null) (gone ??= new List<Character>()).Add(entry.Key);
		// A character is dropped from all three tables at once, keyed on its voice.
		if (gone != null) foreach (Character c in gone) { Voices.Remove(c); Warns.Remove(c); Sounded.Remove(c); }
	}

	/// <summary>
	/// The pollen around the viewer: built the first time the season shows, kept at the
	/// viewer's ears, fed at the season's rate and thicker in a storm. Under the water the
	/// motes are hidden and none come; with water about, one drift a frame has its motes
	/// culled against the level.
	/// </summary>
	static void Pollen() {
		if (_air == null) {
			// Nothing is built until the season first shows. Once built, the air is kept for good.
			if (_power <= 0f) return; // nothing to build until there is something to show
			BuildAir();
		}
		_air.transform.position = FinalAscentViewer.Ear;
		bool active = FinalAscentFlood.Active;
		// Under above 0.5 counts as underwater. The renderers are switched only on a change, not
		// every frame.
		bool now = active && FinalAscentFlood.Under > 0.5f;
		if (now != _airHidden) {
			_airHidden = now;
			foreach (ParticleSystemRenderer rend in _air.GetComponentsInChildren<ParticleSystemRenderer>(true))
				rend.enabled = !now;
		}
		// Only emission stops, so motes already out age away while their renderers are hidden.
		_airScale = now ? 0f : 1f; // emission only - the motes already out age away
		// The storm's thickness eases at a third per second, so going from 1 to 1.8 takes 2.4 s.
		_thick = Mathf.MoveTowards(_thick, FinalAscentPollenStorm.Raging ? 1.8f : 1f, Time.deltaTime / 3f);
		Rate(_dust, 300f * _thick);
		Rate(_fluff, 30f * _thick);
		Rate(_petals, 24f * _thick);
		Rate(_swaths, 4.5f * _thick);
		if (!active || now) return;
		float level = FinalAscentFlood.LevelAt(FinalAscentViewer.Ear);
		// NaN means there is no water level at the ear, so nothing is culled.
		if (float.IsNaN(level)) return; // no level here
		// One drift is culled per frame: 0 dust, 1 fluff, 2 petals, 3 swaths. Each has its own
		// cursor in _airCursors, so each drift is culled every fourth frame.
		int turn = Time.frameCount & 3;
		ParticleSystem soft = turn == 2 ? _petals : turn == 1 ? _fluff : turn == 0 ? _dust : (ParticleSystem)_swaths;
		if (soft != null) FinalAscentRainVisual.Cull(soft, ref _airCursors[turn], level, false);
	}

	/// <summary>Full rate times the season times the water's say, none of it while off.</summary>
	static void Rate(ParticleSystem system, float full) {
		if (system == null) return;
		ParticleSystem.EmissionModule emission = system.emission;
		// Dust in a full storm with the season at full strength gives 300 * 1.8 = 540 motes per
		// second. Zero season or underwater gives 0.
		emission.rateOverTime = full * _power * _airScale;
	}

	/// <summary>The four drifts around the viewer, built once.</summary>
	static void BuildAir() {
		_air = new GameObject("FA_HayFeverAir");
		UnityEngine.Object.DontDestroyOnLoad(_air);
		Vector3 box = new Vector3(2 * 16f, RustleFar, 2 * 16f); // 32 meters across, 14 high
		// dust: small and many, drifting across the sun
		_dust = Drifter("Dust", null, 0.03f, 0.075f, new Color(1f, 0.86f, 0.3f, 0.85f), new Color(0.95f, 0.75f, 0.2f, 0.7f),
			6f, new Vector2(-0.25f, 0.25f), new Vector2(-0.15f, 0.2f), 0.5f, RubSeconds, 0f, Cap(2400), box, Breeze);
		// fluff: the seed on its own, slower and softer
		_fluff = Drifter("Fluff", Fluff(), 0.15f, 0.28f, new Color(1f, 1f, 0.96f, 0.9f), new Color(0.95f, 0.95f, 0.9f, 0.75f),
			11f, new Vector2(-0.45f, 0.45f), new Vector2(0.08f, 0.35f), 0.25f, 0.18f, 25f, Cap(450), box, Breeze);
		// petals: their own shape, their own color, and a pronounced spin
		_petals = Drifter("Petals", Petal(), 0.09f, 0.17f, new Color(1f, 0.78f, 0.86f, 0.95f), new Color(1f, 0.97f, 0.92f, 0.95f),
			9f, new Vector2(-0.6f, 0.6f), new Vector2(-0.35f, -0.1f), 0.35f, 0.3f, 140f, Cap(300), box, Breeze);
		// swaths: big pale sheets drifting all together
		_swaths = Drifter("Swaths", Cloud(), 5f, 10f, new Color(1f, 0.9f, 0.5f, 0.2f), new Color(1f, 0.84f, 0.4f, 0.3f),
			RustleFar, new Vector2(-0.15f, 0.15f), new Vector2(-0.05f, 0.08f), 0.15f, 0.2f, 6f, Cap(90),
			new Vector3(2 * 20f, 6f, 2 * 20f), Breeze * 2.6f);
		// The swaths float 3.5 units above the ear and move with 2.6 times the breeze.
		_swaths.transform.localPosition = new Vector3(0f, 3.5f, 0f);
		Plugin.Log.LogInfo("[FinalAscent] Pollen Season: pollen around the viewer (dust, fluff, petals, swaths).");
	}

	/// <summary>Room for the storm's 1.8 times thicker drift.</summary>
	static int Cap(int normal) => Mathf.CeilToInt(normal * 1.8f);

	/// <summary>One drift: a box of air, motes at a per-second rate, stirred by noise, carried by the wind, and faded in and out over their life.</summary>
	static ParticleSystem Drifter(string name, Texture2D texture, float least, float most, Color a, Color b,
		float life, Vector2 side, Vector2 rise, float shiver, float shiverRate, float spin, int cap, Vector3 box, Vector3 wind) {
		GameObject holder = new GameObject("FA_HayFever" + name);
		holder.transform.SetParent(_air.transform, false);
		ParticleSystem system = holder.AddComponent<ParticleSystem>();
		// Stopped and cleared before its modules are set, then started with Play at the end.
		system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		ParticleSystem.ShapeModule shape = system.shape;
		shape.enabled = true;
		shape.shapeType = ParticleSystemShapeType.Box;
		shape.scale = box;
		ParticleSystem.MainModule main = system.main;
		main.startLifetime = life;
		main.startSpeed = 0f; // the velocity modules own everything
		main.startSize = new ParticleSystem.MinMaxCurve(least, most);
		main.startColor = new ParticleSystem.MinMaxGradient(a, b);
		main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
		main.gravityModifier = 0f;
		main.maxParticles = cap;
		main.simulationSpace = ParticleSystemSimulationSpace.World; // once placed, the air keeps its place instead of dragging the drift along with the viewer
		main.playOnAwake = false;
		ParticleSystem.EmissionModule emission = system.emission;
		emission.enabled = true;
		emission.rateOverTime = 0f; // the season sets the rate every frame
		ParticleSystem.VelocityOverLifetimeModule drift = system.velocityOverLifetime;
		drift.enabled = true;
		drift.space = ParticleSystemSimulationSpace.World;
		// The breeze shifts the whole random range. Dust goes 0.1 to 0.6 along x.
		drift.x = new ParticleSystem.MinMaxCurve(side.x + wind.x, side.y + wind.x); // across, with the breeze
		drift.y = new ParticleSystem.MinMaxCurve(rise.x, rise.y); // and their own rise or slip
		drift.z = new ParticleSystem.MinMaxCurve(side.x + wind.z, side.y + wind.z);
		ParticleSystem.NoiseModule curl = system.noise;
		curl.enabled = true;
		curl.strength = shiver;
		curl.frequency = shiverRate;
		curl.scrollSpeed = 0.4f;
		curl.quality = ParticleSystemNoiseQuality.Low;
		// Drifts with zero spin get no rotation module, so they keep only their random start
		// angle.
		if (spin > 0f) {
			ParticleSystem.RotationOverLifetimeModule twist = system.rotationOverLifetime;
			twist.enabled = true;
			// rotationOverLifetime takes radians, so 140 degrees per second becomes about 2.44.
			twist.z = new ParticleSystem.MinMaxCurve(-spin * Mathf.Deg2Rad, spin * Mathf.Deg2Rad); // twirling, every mote its own way
		}
		ParticleSystem.ColorOverLifetimeModule life2 = system.colorOverLifetime;
		life2.enabled = true;
		Gradient fade = new Gradient();
		// Every mote fades in over the first 15% of its life and out after 80% of it.
		fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, RoomFeedback), new GradientAlphaKey(0f, 1f) });
		life2.color = fade;
		ParticleSystemRenderer rend = holder.GetComponent<ParticleSystemRenderer>();
		rend.renderMode = ParticleSystemRenderMode.Billboard;
		rend.shadowCastingMode = ShadowCastingMode.Off;
		rend.receiveShadows = false;
		Material material = FinalAscentGrit.Cloth();
		Haze(material);
		if (material != null && texture != null) material.mainTexture = texture;
		rend.sharedMaterial = material;
		FinalAscentFlood.OverWater(rend, true);
		system.Play();
		return system;
	}

	/// <summary>A mid-grey tint on materials that have one, corrected for linear colour space.</summary>
	static void Haze(Material cloth) {
		if (cloth == null || !cloth.HasProperty("_TintColor")) return;
		Color tint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		// In linear colour space, the mid-grey is converted with .gamma so the shader still
		// receives mid-grey.
		cloth.SetColor("_TintColor", QualitySettings.activeColorSpace == ColorSpace.Linear ? tint.gamma : tint);
	}

	/// <summary>A burst of whitish puffs straight ahead of the sneezer, a few golden seeds among them.</summary>
	static void Spray(Vector3 at, Vector3 dir, float size) {
		if (_spray == null) { _spray = Puff("FA_HayFeverSpray", true); if (_spray == null) return; }
		float scale = Mathf.Clamp(size, 0.3f, 3f);
		ParticleSystem.EmitParams p = default;
		for (int i = 0; i < 26; i++) {
			// Each mote is turned up to 28% of the way toward a random direction, so the burst
			// forms a cone around dir.
			Vector3 near = Vector3.Slerp(dir, UnityEngine.Random.onUnitSphere, UnityEngine.Random.Range(0f, 0.28f)).normalized;
			// Seven of the 26 motes, indexes 0, 4 and so on up to 24, are golden seeds.
			bool seed = i % 4 == 0;
			p.position = at;
			p.velocity = near * UnityEngine.Random.Range(1.5f, 4.5f) * scale;
			p.startSize = (seed ? UnityEngine.Random.Range(0.03f, 0.06f) : UnityEngine.Random.Range(0.1f, 0.26f)) * scale;
			p.startLifetime = UnityEngine.Random.Range(0.5f, 1.1f);
			p.startColor = (Color32)(seed ? new Color(1f, 0.85f, 0.3f, 0.9f) : new Color(1f, 0.98f, 0.9f, UnityEngine.Random.Range(0.45f, 0.7f)));
			_spray.Emit(p, 1);
		}
	}

	/// <summary>A puff system of our own for bursts emitted by hand, growing and fading as it goes.</summary>
	static ParticleSystem Puff(string name, bool brake) {
		GameObject holder = new GameObject(name);
		UnityEngine.Object.DontDestroyOnLoad(holder);
		ParticleSystem n = holder.AddComponent<ParticleSystem>();
		n.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		ParticleSystem.MainModule main = n.main;
		main.startSpeed = 0f; // each burst sets its own velocity
		main.gravityModifier = 0.05f;
		main.maxParticles = 400;
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.playOnAwake = false;
		ParticleSystem.EmissionModule emission = n.emission;
		emission.enabled = true;
		emission.rateOverTime = 0f;
		ParticleSystem.ShapeModule shape = n.shape;
		shape.enabled = false;
		if (brake) {
			// the motion: thrown forward, slowing with the air around it - a much shorter reach
			ParticleSystem.LimitVelocityOverLifetimeModule slow = n.limitVelocityOverLifetime;
			slow.enabled = true;
			slow.limit = 0.2f;
			slow.dampen = 0.12f;
		}
		ParticleSystem.SizeOverLifetimeModule puff = n.sizeOverLifetime;
		puff.enabled = true;
		// Each puff grows from 0.6 to 1.7 times its start size over its life.
		puff.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, StrongBeat));
		ParticleSystem.ColorOverLifetimeModule color = n.colorOverLifetime;
		color.enabled = true;
		Gradient faint = new Gradient();
		faint.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
		color.color = faint;
		ParticleSystemRenderer rend = holder.GetComponent<ParticleSystemRenderer>();
		rend.renderMode = ParticleSystemRenderMode.Billboard;
		rend.shadowCastingMode = ShadowCastingMode.Off;
		rend.receiveShadows = false;
		Material material = FinalAscentGrit.Cloth();
		Haze(material);
		if (material != null) material.mainTexture = Soft();
		rend.sharedMaterial = material;
		FinalAscentFlood.OverWater(rend, true);
		n.Play();
		return n;
	}

	// --- on screen -------------------------------------------------------------------------

	/// <summary>
	/// The red-gold frame at the edges and the meter: strong as the tingle nears its end and at
	/// each tick, then a short flash at the sneeze.
	/// </summary>
	static void Edge() {
		float now = Time.time;
		float strength = 0f;
		float fill = -1f; // < 0: no ring this frame
		bool big = false;
		// The tingle branch wins over the flash. Its window runs 0.3 s past the end, like
		// Announce's.
		if (_tingler != null && _tingler == FinalAscentViewer.Viewer && now < _tingleTo + 0.3f) {
			big = Big.Contains(_tingler);
			float t = Mathf.InverseLerp(_tingleFrom, _tingleTo, now);
			// The pulse decays with a 0.18 s time constant, so 0.18 s after a tick it adds 0.4 *
			// 0.37, about 0.15. _jerkAt starts at -10, so there is no pulse at the start.
			float jerk = Mathf.Exp(-Mathf.Max(0f, now - _jerkAt) / 0.18f);
			strength = Mathf.SmoothStep(0.1f, 0.5f, t) + 0.4f * jerk;
			fill = t;
		} else if (now < _flashUntil) {
			// The flash falls in a straight line from 0.9 to 0 over its half second.
			strength = Mathf.InverseLerp(_flashUntil, _flashUntil - 0.5f, now) * 0.9f;
			big = _flashBig;
		}
		GUIManager gui = GUIManager.instance;
		if (gui != null && gui.photosensitivity) strength *= 0.5f; // the setting's dial
		Sheet(strength, big);
		Ring(fill, big);
	}

	/// <summary>
	/// The meter below the middle of the screen: a ring filling with the tingle around a seed
	/// that swells at each tick. <c>fill</c> is the tingle so far; <c>big</c> means the next
	/// one is a big one, and turns it red.
	/// </summary>
	static void Ring(float fill, bool big) {
		if (fill < 0f) {
			if (_ring != null && _ring.gameObject.activeSelf) {
				_ring.gameObject.SetActive(false); _ringBack.gameObject.SetActive(false); _seed.gameObject.SetActive(false);
			}
			return;
		}
		// The meter is parented to the edge sheet's canvas, so the sheet must exist first.
		BuildSheet();
		if (_ring == null) {
			// Creation order sets draw order: the quiet ring first, the filling ring over it, the
			// seed on top.
			_ringBack = Gauge("RingBack", RingTexture(), 72f);
			_ringBack.color = new Color(1f, 0.86f, 0.35f, 0.18f);
			_ring = Filled("Ring", 72f); // fills clockwise from the top
			_seed = Gauge("Seed", Fluff(), 30f); // the seed is what grows
			// Called directly because SeedLook(false) returns early while _seedBig is already
			// false.
			Spores(_seed);
			_seedBig = false;
		}
		if (!_ring.gameObject.activeSelf) {
			_ring.gameObject.SetActive(true); _ringBack.gameObject.SetActive(true); _seed.gameObject.SetActive(true);
		}
		SeedLook(big);
		_ring.fillAmount = fill;
		_ringBack.color = big ? new Color(1f, 0.25f, 0.2f, 0.25f) : new Color(1f, 0.86f, 0.35f, 0.18f);
		_ring.color = big ? new Color(1f, 0.22f, 0.18f, 0.95f) : new Color(1f, 0.86f, 0.35f, 0.85f);
		_seed.color = big ? new Color(1f, 0.2f, 0.16f, 0.85f + 0.15f * fill) : new Color(1f, 0.88f, 0.34f, 0.6f + 0.4f * fill);
		// The seed swells by 18%, or 30% for a big one, at each tick and settles with a 0.15 s
		// time constant.
		float scale = 1f + (big ? 0.3f : 0.18f) * Mathf.Exp(-Mathf.Max(0f, Time.time - _jerkAt) / 0.15f);
		_seed.rectTransform.localScale = Vector3.one * scale;
	}

	/// <summary>Two seed looks on one image, swapped without rebuilding: the fluff, or the exclamation mark for a big one.</summary>
	static void SeedLook(bool big) {
		if (_seedBig == big) return;
		_seedBig = big;
		// The uvRect is reset because Spores may have narrowed it to one sprite in the game's
		// atlas.
		_seed.uvRect = new Rect(0f, 0f, 1f, 1f);
		if (big) {
			_seed.texture = Alarm();
			_seed.rectTransform.sizeDelta = new Vector2(46f, 46f);
		} else {
			_seed.texture = Fluff();
			_seed.rectTransform.sizeDelta = new Vector2(30f, 30f);
			Spores(_seed); // falls back to the fluff itself where the game has no icon
		}
	}

	/// <summary>A bold exclamation mark, dark on white, inside a tapering shape that fits the meter.</summary>
	static Texture2D Alarm() {
		if (_alarmTexture != null) return _alarmTexture;
		Texture2D tex = NewTexture(64);
		tex.filterMode = FilterMode.Bilinear;
		Color32[] pixels = new Color32[64 * 64];
		for (int y = 0; y < 64; y++)
		for (int x = 0; x < 64; x++) {
			float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f;
			// room is the tapering shield with a 1.5-pixel feather. Texture rows run bottom to
			// top, so the dot at v = 0.2 sits below the bar.
			float room = Mathf.Clamp01(Mathf.Min(0.46f * (0.93f - v) / 0.85f - Mathf.Abs(u - 0.5f), Mathf.Min(v - 0.08f, 0.93f - v)) * 64f / 1.5f);
			float bar = Mathf.Abs(u - 0.5f) < Mathf.Lerp(0.03f, 0.055f, (v - 0.3f) / 0.32f) && v > 0.3f && v < 0.62f ? 1f : 0f;
			float dot = new Vector2(u - 0.5f, v - 0.2f).magnitude < 0.055f ? 1f : 0f;
			// The mark is dark (0) on white (255), all within room's alpha.
			byte solid = (byte)(Mathf.Max(bar, dot) > 0f ? 0 : 255);
			pixels[y * 64 + x] = new Color32(solid, solid, solid, (byte)(room * 255f));
		}
		tex.SetPixels32(pixels);
		tex.Apply(false, true);
		_alarmTexture = tex;
		return tex;
	}

	/// <summary>The game's status icon number 10 on the seed, where there is one.</summary>
	static void Spores(RawImage seed) {
		Sprite icon = FinalAscentWeatherReport.StatusIcon(10);
		if (icon == null || icon.texture == null) return;
		Rect r = icon.textureRect;
		Texture tex = icon.texture;
		seed.texture = tex;
		// Converts the sprite's pixel rectangle in its atlas to the 0..1 rectangle RawImage
		// expects.
		seed.uvRect = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
		seed.rectTransform.sizeDelta = new Vector2(38f, 38f);
	}

	static Image Filled(string name, float size) {
		GameObject holder = new GameObject(name);
		holder.transform.SetParent(_edge.transform.parent, false);
		Image img = holder.AddComponent<Image>();
		img.raycastTarget = false;
		Texture2D tex = RingTexture();
		// The sprite is created once, because _ring is built once.
		img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		img.type = Image.Type.Filled;
		img.fillMethod = Image.FillMethod.Radial360;
		img.fillOrigin = (int)Image.Origin360.Top;
		img.fillClockwise = true;
		RectTransform rt = img.rectTransform;
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
		rt.pivot = new Vector2(0.5f, 0.5f);
		rt.sizeDelta = new Vector2(size, size);
		rt.anchoredPosition = new Vector2(0f, -70f); // just below the middle
		return img;
	}

	/// <summary>A texture ring, or the seed itself at the middle of it.</summary>
	static RawImage Gauge(string name, Texture texture, float size) {
		GameObject holder = new GameObject(name);
		holder.transform.SetParent(_edge.transform.parent, false);
		RawImage img = holder.AddComponent<RawImage>();
		img.raycastTarget = false;
		img.texture = texture;
		RectTransform rt = img.rectTransform;
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
		rt.pivot = new Vector2(0.5f, 0.5f);
		rt.sizeDelta = new Vector2(size, size);
		rt.anchoredPosition = new Vector2(0f, -70f);
		return img;
	}

	/// <summary>A white ring with a big hole in the middle, feathered at both its edges.</summary>
	static Texture2D RingTexture() {
		if (_ringTexture != null) return _ringTexture;
		_ringTexture = NewTexture(64);
		Color[] pixels = new Color[64 * 64];
		for (int y = 0; y < 64; y++)
			for (int x = 0; x < 64; x++) {
				float d = new Vector2((x + 0.5f) / 64f - 0.5f, (y + 0.5f) / 64f - 0.5f).magnitude * 2f;
				// d is 1 at the texture's edge. Alpha peaks at 0.82 of the radius and reaches 0
				// about 0.07 either side.
				pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) * 14f));
			}
		_ringTexture.SetPixels(pixels);
		_ringTexture.Apply(false, true);
		return _ringTexture;
	}

	// --- the tint --------------------------------------------------------------------------

	/// <summary>
	/// The season's look: a warm, pale cast, a touch more colour and light, on its own global
	/// volume, faded with the season and gone under water.
	/// </summary>
	static void Tint() {
		if (_power <= 0f) {
			if (_tint != null && _tint.weight > 0f) _tint.weight = 0f;
			return;
		}
		if (_tint == null) {
			if (Time.time < _tintRetry) return;
			PostHandler post = UnityEngine.Object.FindFirstObjectByType<PostHandler>();
			// Without the game's PostHandler there is nothing to follow, so the lookup is retried
			// every 5 s.
			if (post == null || post.volume == null) { _tintRetry = Time.time + 5f; return; }
			VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
			ColorAdjustments grade = profile.Add<ColorAdjustments>(true);
			grade.colorFilter.overrideState = true;
			grade.colorFilter.value = new Color(1f, 0.97f, 0.89f, 1f); // a warm, pale cast
			grade.saturation.overrideState = true;
			grade.saturation.value = 5f;
			grade.postExposure.overrideState = true;
			grade.postExposure.value = 0.02f; // higher, and still never a wash
			GameObject holder = new GameObject("FA_HayFeverTint");
			UnityEngine.Object.DontDestroyOnLoad(holder);
			// The volume takes the game volume's layer so the camera's volume layer mask picks it
			// up.
			holder.layer = post.volume.gameObject.layer;
			_tint = holder.AddComponent<Volume>();
			_tint.isGlobal = true;
			// The tint sits at 899 and the blur at 901, so the blur is blended over the tint.
			_tint.priority = 899f;
			_tint.sharedProfile = profile;
		}
		// The tint fades out linearly as the viewer goes under water.
		_tint.weight = _power * (1f - FinalAscentFlood.Under); // under the water, the water has its own eyes
	}

	// --- the air around you (rustling, eyes) -----------------------------------------------

	/// <summary>
	/// Leaves rustling around the viewer now and then: a few sources taken in turn, each placed
	/// at random a few meters out.
	/// </summary>
	static void Rustle(float now) {
		if (_power <= 0.05f || now < _rustleAt || FinalAscentWeatherApi.Muted("hayfever")) return;
		// After each attempt, the next rustle waits 0.6 to 2.2 s, whether or not it plays.
		_rustleAt = now + UnityEngine.Random.Range(0.6f, 2.2f);
		if (Rustles.Count == 0) {
			// ask for the clips again at most every ten seconds
			if (now < _rustleRetry) return;
			// Clip lookups are retried at most every 10 s while none have loaded. Once any have,
			// the list is never refreshed.
			_rustleRetry = now + 10f;
			foreach (string name in RustleNames) {
				AudioClip clip = FinalAscentLarder.Sound(name);
				if (clip != null && !Rustles.Contains(clip)) Rustles.Add(clip);
			}
			if (Rustles.Count == 0) return;
		}
		if (_rustlers == null) {
			GameObject holder = new GameObject("FA_HayFeverRustle");
			UnityEngine.Object.DontDestroyOnLoad(holder);
			// Six sources in turn, so a new rustle does not cut off the five before it.
			_rustlers = new AudioSource[6];
			for (int i = 0; i < _rustlers.Length; i++) {
				GameObject spot = new GameObject("Rustle" + i);
				spot.transform.SetParent(holder.transform, false);
				AudioSource src = spot.AddComponent<AudioSource>();
				src.playOnAwake = false;
				src.spatialBlend = 1f;
				src.rolloffMode = AudioRolloffMode.Linear;
				src.minDistance = Units(2f);
				src.maxDistance = Units(25f);
				src.dopplerLevel = 0f;
				src.outputAudioMixerGroup = FinalAscentLarder.Bus();
				_rustlers[i] = src;
			}
		}
		AudioSource voice = _rustlers[_rustleNext];
		_rustleNext = (_rustleNext + 1) % _rustlers.Length;
		if (voice == null) return;
		// A random direction on the ground plane, 4 to 14 m out. The height offset is in units,
		// not meters.
		Vector2 spot2 = UnityEngine.Random.insideUnitCircle.normalized * Units(UnityEngine.Random.Range(RustleNear, RustleFar));
		voice.transform.position = FinalAscentViewer.Ear + new Vector3(spot2.x, UnityEngine.Random.Range(-1f, 0.5f), spot2.y);
		voice.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
		voice.clip = Rustles[UnityEngine.Random.Range(0, Rustles.Count)];
		// The volume follows the season, so rustles thin out as it fades.
		voice.volume = RustleLevel * _power * UnityEngine.Random.Range(0.6f, 1f);
		voice.Play();
	}

	/// <summary>
	/// Watery eyes at the viewer's sneeze: a gaussian depth of field on its own volume, in fast
	/// (0.08s), held (0.35s) and out slowly (1.1s); halved for photosensitivity, none under water.
	/// </summary>
	static void Blur(float now) {
		float t = now - _blurAt;
		// A trapezoid: 0 to 1 over 0.08 s, held for 0.35 s, back to 0 over 1.1 s, 1.53 s in all.
		// At t = 0.98 strength is 0.5. _blurAt starts at -10, so there is none at start.
		float strength = t < 0f || t > BlurIn + BlurHold + BlurOut ? 0f
			: t < BlurIn ? t / BlurIn : t < BlurIn + BlurHold ? 1f : 1f - (t - BlurIn - BlurHold) / BlurOut;
		if (strength <= 0f) {
			if (_volume != null && _volume.weight > 0f) _volume.weight = 0f;
			return;
		}
		if (_volume == null) {
			if (now < _postRetry) return;
			PostHandler post = UnityEngine.Object.FindFirstObjectByType<PostHandler>();
			// A missing PostHandler is retried every 5 s, as for the tint.
			if (post == null || post.volume == null) { _postRetry = now + 5f; return; }
			VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
			DepthOfField focus = profile.Add<DepthOfField>(true);
			focus.mode.overrideState = true;
			focus.mode.value = DepthOfFieldMode.Gaussian;
			focus.gaussianStart.overrideState = true;
			focus.gaussianStart.value = 0.2f;
			focus.gaussianEnd.overrideState = true;
			focus.gaussianEnd.value = 1.5f;
			focus.gaussianMaxRadius.overrideState = true;
			focus.gaussianMaxRadius.value = 1.5f;
			focus.highQualitySampling.overrideState = true;
			focus.highQualitySampling.value = false;
			GameObject holder = new GameObject("FA_HayFeverBlur");
			UnityEngine.Object.DontDestroyOnLoad(holder);
			holder.layer = post.volume.gameObject.layer;
			_volume = holder.AddComponent<Volume>();
			_volume.isGlobal = true;
			_volume.priority = 901f;
			_volume.sharedProfile = profile;
		}
		GUIManager gui = GUIManager.instance;
		_volume.weight = Mathf.SmoothStep(0f, 1f, strength) * (gui != null && gui.photosensitivity ? 0.5f : 1f) * (1f - FinalAscentFlood.Under);
	}

	// --- the word above the hotbar ----------------------------------------------------------

	/// <summary>
	/// The prompt above the hotbar, "[key] to cover it", faded in while the viewer's own nose
	/// tingles: gold while they cover it, dim while they can't.
	/// </summary>
	static void Hint(bool on) {
		Character me = Character.localCharacter;
		// Shown only while the local character is also the viewer, so not while spectating.
		bool show = on && me != null && me.data != null && FinalAscentHayFever.Tingling && me == FinalAscentViewer.Viewer;
		// The prompt fades at 6 per second and is deactivated once fully faded.
		_hintLift = Mathf.MoveTowards(_hintLift, show ? 1f : 0f, Time.deltaTime * 6f);
		if (_hintLift <= 0.001f) {
			if (_hintRoot != null && _hintRoot.activeSelf) _hintRoot.SetActive(false);
			return;
		}
		// BuildHint fails until the HUD canvas exists, so it is retried every frame the prompt
		// should show.
		if (_hintRoot == null && !BuildHint()) return;
		_hintRoot.SetActive(true);
		_hintGroup.alpha = _hintLift;
		bool can = me != null && me.data != null && FinalAscentHayFever.CanCover(me);
		bool held = me != null && Covers.Contains(me);
		// Gold while covering, chalk while covering is possible, and dimmed to 45% while it isn't.
		_hint.color = held ? new Color(1f, 0.88f, 0.4f, 1f) : can ? FinalAscentUiKit.Chalk : new Color(FinalAscentUiKit.ChalkDim.r, FinalAscentUiKit.ChalkDim.g, FinalAscentUiKit.ChalkDim.b, 0.45f);
	}

	/// <summary>The prompt's root under the HUD canvas, in the game's prompt font and key sprites; false while the HUD isn't there yet.</summary>
	static bool BuildHint() {
		GUIManager gui = GUIManager.instance;
		if (gui == null || gui.hudCanvas == null) return false;
		_hintRoot = FinalAscentUiKit.Node("FA_HayFeverHint", gui.hudCanvas.transform);
		RectTransform full = FinalAscentUiKit.Rect(_hintRoot);
		full.anchorMin = Vector2.zero; full.anchorMax = Vector2.one;
		full.offsetMin = full.offsetMax = Vector2.zero;
		_hintGroup = _hintRoot.AddComponent<CanvasGroup>();
		_hintGroup.blocksRaycasts = false;
		GameObject words = FinalAscentUiKit.Node("Prompt", _hintRoot.transform);
		_hint = words.AddComponent<TextMeshProUGUI>();
		TextMeshProUGUI bar = gui.interactPromptText; // the game's own prompt: its font
		if (bar != null) { _hint.font = bar.font; _hint.fontSharedMaterial = bar.fontSharedMaterial; }
		try {
			InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
			if (sprites != null && sprites.keyboardSprites != null) _hint.spriteAsset = sprites.keyboardSprites;
		} catch (Exception) { }
		_hint.fontSize = 26f;
		_hint.alignment = TextAlignmentOptions.Center;
		_hint.raycastTarget = false;
		// The key and text are set once when the prompt is built.
		_hint.text = KeyIcon() + " " + FinalAscentText.Get("hayfever.cover");
		RectTransform rt = FinalAscentUiKit.Rect(words);
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
		rt.pivot = new Vector2(0.5f, 0f);
		rt.sizeDelta = new Vector2(560f, 34f);
		rt.anchoredPosition = new Vector2(0f, 92f);
		return true;
	}

	/// <summary>
	/// The player's own keyboard or mouse binding for the secondary use action, as a sprite tag
	/// the way the game's key prompts show it, or the plain wording without one.
	/// </summary>
	static string KeyIcon() {
		try {
			InputAction reach = CharacterInput.action_useSecondary;
			InputSpriteData sprites = SingletonAsset<InputSpriteData>.Instance;
			if (reach != null && sprites != null) {
				foreach (InputBinding binding in reach.bindings) {
					string path = binding.effectivePath;
					if (string.IsNullOrEmpty(path)) continue;
					// Only keyboard and mouse bindings are looked at, and the first one with a
					// sprite tag wins.
					if (path.StartsWith("<Keyboard>") || path.StartsWith("<Mouse>")) {
						string tag = sprites.GetSpriteTagFromInputPathKeyboard(path);
						if (!string.IsNullOrEmpty(tag)) return tag;
					}
				}
			}
		} catch (Exception) { }
		return FinalAscentText.Get("key.reach"); // no binding found: the prompt's own plain wording
	}

	static void Sheet(float strength, bool big) {
		if (strength <= 0.001f) {
			if (_edge != null && _edge.gameObject.activeSelf) _edge.gameObject.SetActive(false);
			return;
		}
		BuildSheet();
		if (!_edge.gameObject.activeSelf) _edge.gameObject.SetActive(true);
		_edge.color = big ? new Color(1f, 0.3f, 0.25f, Mathf.Clamp01(strength)) : new Color(1f, 1f, 1f, Mathf.Clamp01(strength));
	}

	static void BuildSheet() {
		if (_edge != null) return;
		GameObject holder = new GameObject("FA_HayFeverEdge");
		UnityEngine.Object.DontDestroyOnLoad(holder);
		Canvas canvas = holder.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// The negative order draws this overlay beneath canvases with a higher sorting order.
		canvas.sortingOrder = -20;
		GameObject raw = new GameObject("Sheet");
		raw.transform.SetParent(holder.transform, false);
		_edge = raw.AddComponent<RawImage>();
		_edge.raycastTarget = false;
		_edge.texture = EdgeTexture();
		RectTransform rt = _edge.rectTransform;
		rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
		rt.offsetMin = rt.offsetMax = Vector2.zero;
		// The sheet starts inactive; Sheet switches it on when there is something to show.
		raw.SetActive(false);
	}

	/// <summary>The edge frame: clear in the middle, warm gold toward the edges with a little noise and a few brighter flecks, made once.</summary>
	static Texture2D EdgeTexture() {
		if (_edgeTexture != null) return _edgeTexture;
		const int size = 256;
		Texture2D tex = NewTexture(size);
		// A random offset per run, so the grain and flecks differ between sessions.
		float offset = UnityEngine.Random.Range(0f, 100f);
		Color red = new(1f, 0.84f, 0.32f, 1f), gold = new(1f, 0.93f, 0.55f, 1f);
		Color[] pixels = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++) {
				float fx = x / (float)size, fy = y / (float)size;
				// d is 0 at the centre, 1 at the middle of each side and about 1.41 in the
				// corners.
				float d = new Vector2(fx - 0.5f, fy - 0.5f).magnitude * 2f;
				float grain = Mathf.PerlinNoise(offset + fx * 4f, offset + fy * 4f);
				// The glow ramps from d 0.76 to 1.3. The grain moves that edge by up to 0.125
				// either way.
				float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.76f, 1.3f, d + (grain - 0.5f) * 0.25f));
				// Flecks only show where the noise tops 0.72 and only beyond d 0.72.
				float ticks = Mathf.Clamp01((Mathf.PerlinNoise(offset + 31f + fx * 60f, offset + 7f + fy * 60f) - 0.72f) * 6f) * Mathf.Clamp01((d - 0.72f) * 3f);
				Color c = Color.Lerp(red, gold, ticks);
				c.a = Mathf.Clamp01(a * 0.7f + ticks * 0.8f);
				pixels[y * size + x] = c;
			}
		tex.SetPixels(pixels);
		tex.Apply(false, true);
		_edgeTexture = tex;
		return tex;
	}

	/// <summary>Seed: a white, shaggy ball on a transparent square.</summary>
	static Texture2D Fluff() {
		if (_fluffTexture != null) return _fluffTexture;
		const int size = 64;
		Texture2D tex = NewTexture(size);
		Color[] pixels = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++) {
				Vector2 p = new Vector2((x + 0.5f) / size - 0.5f, (y + 0.5f) / size - 0.5f) * 2f;
				float d = p.magnitude;
				float lobe = Mathf.Atan2(p.y, p.x) / (2f * Mathf.PI) * 11f;
				// The slits narrow with distance from the centre, so the rim breaks into 11 tufts
				// while the middle stays whole.
				float through = 1f - Mathf.Clamp01(Mathf.Abs(lobe - Mathf.Round(lobe)) * d * 22f); // 11 slits: the shaggy silhouette
				float a = through * Mathf.Clamp01((0.92f - d) * 8f) * 0.55f; // the ball itself
				a = Mathf.Max(a, Mathf.Clamp01((0.16f - d) * 12f)); // the heart
				a = Mathf.Max(a, through * Mathf.Clamp01(1f - Mathf.Abs(d - 0.84f) * 14f)); // the fluff at its rim
				pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
			}
		tex.SetPixels(pixels);
		tex.Apply(false, true);
		_fluffTexture = tex;
		return tex;
	}

	/// <summary>A petal, seen flat-on: an oval narrowing toward its tip.</summary>
	static Texture2D Petal() {
		if (_petalTexture != null) return _petalTexture;
		const int size = 32;
		Texture2D tex = NewTexture(size);
		Color[] pixels = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++) {
				float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
				// The width shrinks from 0.74 at v = -1 to 0.36 at v = 1, so the tip sits at the
				// top.
				float width = 0.55f * (1f - 0.35f * v); // narrows toward the tip
				float oval = u * u / (width * width) + v * v;
				float a = Mathf.Clamp01((1f - oval) * 5f);
				float shade = Mathf.Lerp(0.82f, 1f, (v + 1f) * 0.5f); // a little darker toward the stem
				pixels[y * size + x] = new Color(shade, shade, shade, a);
			}
		tex.SetPixels(pixels);
		tex.Apply(false, true);
		_petalTexture = tex;
		return tex;
	}

	/// <summary>Soft round fleck for the bursts.</summary>
	static Texture2D Soft() {
		if (_softTexture != null) return _softTexture;
		const int size = 32;
		Texture2D tex = NewTexture(size);
		Color[] pixels = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++) {
				float d = new Vector2((x + 0.5f) / size - 0.5f, (y + 0.5f) / size - 0.5f).magnitude * 2f;
				float a = Mathf.Clamp01(1f - d);
				pixels[y * size + x] = new Color(1f, 1f, 1f, a * a);
			}
		tex.SetPixels(pixels);
		tex.Apply(false, true);
		_softTexture = tex;
		return tex;
	}

	/// <summary>A pale round sheet with a torn edge, for the swaths drifting across the sun.</summary>
	static Texture2D Cloud() {
		if (_cloudTexture != null) return _cloudTexture;
		const int size = 64;
		Texture2D tex = NewTexture(size);
		Color[] pixels = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++) {
				float fx = (x + 0.5f) / size, fy = (y + 0.5f) / size;
				float d = new Vector2(fx - 0.5f, fy - 0.5f).magnitude * 2f;
				float tear = 0.7f + 0.3f * Mathf.PerlinNoise(fx * 4f + 3.1f, fy * 4f + 7.3f);
				pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - d) / 0.85f)) * tear);
			}
		tex.SetPixels(pixels);
		tex.Apply(false, true);
		_cloudTexture = tex;
		return tex;
	}

	static Texture2D _alarmTexture, _ringTexture, _edgeTexture, _fluffTexture, _petalTexture, _softTexture, _cloudTexture;

	private static Texture2D NewTexture(int size) {
		Texture2D tex = new(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
		// The textures are cached in statics; HideAndDontSave keeps them through scene loads and
		// out of saved scenes.
		tex.hideFlags = HideFlags.HideAndDontSave;
		return tex;
	}

	/// <summary>
	/// This must stay a class. Announce changes Jerks and Owed on the item taken from the list, and
	/// with a struct those changes would be lost on the copy.
	/// </summary>
	sealed class Itch {
		internal Character Who;
		internal float From;
		internal float To;
		internal int Jerks;
		internal float Owed;
	}

	/// <summary>
	/// A struct is enough here, because Play only reads a cue and then removes it.
	/// </summary>
	struct Cue {
		internal float At;
		internal Character Who;
		internal float Pitch;
	}
}
