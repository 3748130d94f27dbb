using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

namespace TrueFinalAscent;

// The fog put you out - and while you are out the death timer does not run.
//
// Two boundaries, both here:
//   - When the fog is what put you under, Holds() freezes the death timer for
//     the whole nap, and for 10 s after the fog ends.
//   - Once the fog is gone, Drowsy drains 50% faster for 60 s (Waking, Harmony
//     on CharacterAfflictions.UpdateNormalStatuses).
internal sealed class FinalAscentComaFog : MonoBehaviour {
	const string Tag = "[FinalAscent] Coma Fog:";

	internal const float NightmareTick = 1.25f;
	const float HoldAfter = 10f;

	internal const float WakeFaster = 1.5f;
	const float WakeSeconds = 60f;

	private static FinalAscentComaFog _instance;
	private bool _was;

	// Once the fog has rolled in the look stays latched until it is no longer
	// running and the sky has let go of it.
	private bool _latched;
	private Character _me;
	private bool _wasDown;
	internal static float SprintEvery => FinalAscentFierce.NightmareOf("sleepfog") ? 1f : WakeFaster;

	// Wanted, not latched.
	internal static bool On => FinalAscentSleepFogSky.Wanted && FinalAscentWeather.RunsExtreme("sleepfog");

	// PermaSickMode (FinalAscentPerma.cs) lives INSIDE sleepfog and ends with it.
	internal static bool PermaWorms => FinalAscentPerma.Is("sleepfog") && FinalAscentWeather.RunsExtreme("sleepfog");

	internal static bool Latched => _instance != null && _instance._latched;

	// The nap you were put under by this fog: no death timer while the fog runs,
	// and for HoldAfter seconds after it ends (_endedAt).
	internal static bool Holds(Character who) {
		var me = _instance;
		// This only applies to the local character that Watch is tracking.
		return me != null && me._coma && who == me._me
			&& (me._was || Time.time < me._endedAt + HoldAfter);
	}

	// The time after the fog: Drowsy is draining at 1.5x (Waking, Harmony on
	// CharacterAfflictions.UpdateNormalStatuses).
	internal static bool Waking => _instance != null && !_instance._was
		&& !FinalAscentSleepFogSky.Wanted
		&& Time.time < _instance._endedAt + WakeSeconds;

	private bool _coma;
	/// <summary>
	/// While negative infinity, both Holds and Waking stay false until a fog has actually ended.
	/// </summary>
	private float _endedAt = float.NegativeInfinity;

	internal static void Ensure() {
		if (_instance != null) {
			return;
		}
		var go = new GameObject("FA_ComaFog");
		// The singleton and its volumes survive scene loads. Ensure builds it only once.
		UnityEngine.Object.DontDestroyOnLoad(go);
		_instance = go.AddComponent<FinalAscentComaFog>();
	}

	// While passed out, the dose is first taken out of the largest of these
	// statuses and goes into Drowsy. Only the dose that just landed is moved
	// (before/after diff); whatever Drowsy could not take is put back.
	static readonly CharacterAfflictions.STATUSTYPE[] Swappable = {
		CharacterAfflictions.STATUSTYPE.Injury,
		CharacterAfflictions.STATUSTYPE.Hunger,
		CharacterAfflictions.STATUSTYPE.Cold,
		CharacterAfflictions.STATUSTYPE.Poison,
		CharacterAfflictions.STATUSTYPE.Crab,
		CharacterAfflictions.STATUSTYPE.Curse,
		CharacterAfflictions.STATUSTYPE.Hot,
		CharacterAfflictions.STATUSTYPE.Spores,
	};
	internal static bool Dose(Character me, float amount) {
		var a = me.refs.afflictions;
		int swapped = -1;
		float moved = 0f;
		if (me.data.passedOut || me.data.fullyPassedOut) {
			float most = 0f;
			for (int i = 0; i < Swappable.Length; i++) {
				float has = a.GetCurrentStatus(Swappable[i]);
				// Strictly greater, so ties keep the earlier entry in Swappable. If all are zero,
				// swapped stays -1 and nothing is moved or reported.
				if (has > most) {
					most = has;
					swapped = (int)Swappable[i];
				}
			}
			if (swapped >= 0) {
				// The move is capped by both the status and the dose. For example, Injury 0.2 with
				// dose 0.5 moves 0.2 and leaves Injury at 0.
				moved = Mathf.Min(most, amount);
				a.SetStatus((CharacterAfflictions.STATUSTYPE)swapped,
					most - moved, false);
			}
		}
		float before = a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);
		bool flooded = FinalAscentWeatherApi.AddStatus("sleepfog", a, CharacterAfflictions.STATUSTYPE.Drowsy, amount);
		if (swapped >= 0) {
			var s = (CharacterAfflictions.STATUSTYPE)swapped;
			// The part of the moved dose that Drowsy did not absorb goes back. For example, moved
			// 0.3 and Drowsy rose by 0.2, so 0.1 returns to the status it came from.
			float returned = moved - (a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) - before);
			if (returned > 0.001f) {
				a.SetStatus(s, a.GetCurrentStatus(s) + returned, true);
			} else {
				Plugin.Detail($"{Tag} {s} {moved * 100f:0.#} turned into Drowsy while passed out.");
			}

			// When this fog is the culprit, what was moved out of the other
			// status is reported as healed.
			if (FinalAscentWeatherTally.Culprit() == "sleepfog") {
				// Max keeps the healed amount from exceeding moved when Drowsy rose by more than
				// was moved.
				FinalAscentWeatherApi.Healed("sleepfog", s, moved - Mathf.Max(0f, returned));
			}
		}
		return flooded;
	}

	private void Update() {
		bool on = On;

		// Latch the look while the fog runs; note when it ends.
		if (on) {
			_latched = true;
		} else if (_was) {
			// This only runs on the first frame after the fog stops.
			_endedAt = Time.time;
			Plugin.Log.LogInfo($"{Tag} ended - death timers stay paused for {HoldAfter:0} s, Drowsy wears off " +
				$"x{WakeFaster:0.##} for {WakeSeconds:0} s.");
		}
		_was = on;

		// Latch ends once the fog is off and the sky is either still wanted or
		// has fully lifted.
		if (!on && (FinalAscentSleepFogSky.Wanted || FinalAscentSleepFogSky.Lift <= 0f)) {
			_latched = false;
		}

		Watch(on);
		Look();
	}

	void Watch(bool on) {
		var me = Character.localCharacter;
		// A new local character starts with no coma, so one left over from the previous character
		// cannot carry over.
		if (me != _me) {
			_me = me;
			_coma = false;
			_wasDown = false;
		}
		if (me == null || me.data == null || me.refs == null || me.refs.afflictions == null) {
			return;
		}
		bool down = (me.data.passedOut || me.data.fullyPassedOut) && !me.data.dead;
		// The coma is armed only on the frame the character goes down, and only while the fog runs
		// or within HoldAfter after it. Drowsy must already be above zero.
		if (down && !_wasDown && (on || Time.time < _endedAt + HoldAfter)
				&& me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) > 0f) {
			_coma = true;
			Plugin.Log.LogInfo($"{Tag} passed out in the fog - the death timer pauses until {HoldAfter:0} s " +
				"after it ends.");
		}
		if (!down) {
			// Waking up always ends the coma, so the next knockout has to qualify again.
			_coma = false;
		}
		_wasDown = down;
	}

	// ----- look ---------------------------------------------------------------
	// The screen grade follows the sky's lift; the blur eases toward how drowsy
	// the local character is, and both give way under the flood.
	float _blur;
	float _retry;
	Volume _tint;
	Volume _haze;
	DepthOfField _dof;

	static readonly Color Filter = new Color(0.80f, 0.60f, 1.00f);
	// Near-black with a violet cast.
	internal static readonly Color Deep = new Color(0.085f, 0.030f, 0.160f);
	const float Exposure = -0.6f;
	const float Saturation = -15f;

	const float BlurFull = 0.6f;
	const float BlurFarStart = 10f;
	const float BlurNearStart = 0.4f;
	const float BlurRampFar = 30f;
	const float BlurRampNear = 2.5f;
	const float BlurFollow = 0.6f;

	void Look() {
		float held = _latched
			? FinalAscentSleepFogSky.Lift
			: 0f;

		var me = Character.localCharacter;
		float drowsy = held > 0f && me != null && me.data != null && !me.data.dead
				&& me.refs != null && me.refs.afflictions != null
			? me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy)
			: 0f;
		// The target is full at Drowsy 0.6. For example, Drowsy 0.3 aims at 0.5. At 0.6 per
		// second, going from 0 to full takes about 1.7 s.
		_blur = Mathf.MoveTowards(_blur, Mathf.Clamp01(drowsy / BlurFull), Time.deltaTime * BlurFollow);

		// A full flood (Under 1) zeroes both weights.
		float clear = 1f - FinalAscentFlood.Under;
		float weight = held * clear;
		float blurWeight = _blur * held * clear;

		// Nothing running and nothing fading: hand the room back.
		if (weight <= 0.0001f && blurWeight <= 0.0001f) {
			// The volumes are disabled, not destroyed, so they can be reused once the fog returns.
			if (_tint != null && _tint.enabled) {
				_tint.weight = 0f;
				_tint.enabled = false;
			}
			if (_haze != null && _haze.enabled) {
				_haze.weight = 0f;
				_haze.enabled = false;
			}
			return;
		}
		if (!Build()) {
			return;
		}

		_tint.weight = weight;
		_tint.enabled = weight > 0.0001f;
		_haze.weight = blurWeight;
		_haze.enabled = blurWeight > 0.0001f;
		// At _blur 0 the blur spans 10 to 40. At _blur 1 it spans 0.4 to 2.9.
		float near = Mathf.Lerp(BlurFarStart, BlurNearStart, _blur);
		_dof.gaussianStart.value = near;
		_dof.gaussianEnd.value = near + Mathf.Lerp(BlurRampFar, BlurRampNear, _blur);
	}

	bool Build() {
		if (_tint != null && _haze != null) {
			return true;
		}
		// While no PostHandler is found, the search runs at most once every 5 s rather than every
		// frame.
		if (Time.time < _retry) {
			return false;
		}
		var post = FindFirstObjectByType<PostHandler>();
		if (post == null || post.volume == null) {
			_retry = Time.time + 5f;
			return false;
		}
		// The volumes share the layer of the game's own volume, so a camera that filters volumes
		// by layer picks them up too.
		int layer = post.volume.gameObject.layer;

		if (_tint == null) {
			var sheet = ScriptableObject.CreateInstance<VolumeProfile>();
			var color = sheet.Add<ColorAdjustments>(overrides: true);
			color.colorFilter.overrideState = true;
			color.colorFilter.value = Filter;
			color.postExposure.overrideState = true;
			color.postExposure.value = Exposure;
			color.saturation.overrideState = true;
			color.saturation.value = Saturation;
			_tint = Make("FA_ComaFogTint", layer, priority: 900f, sheet);
		}

		if (_haze == null) {
			var sheet = ScriptableObject.CreateInstance<VolumeProfile>();
			_dof = sheet.Add<DepthOfField>(overrides: true);
			_dof.mode.overrideState = true;
			_dof.mode.value = DepthOfFieldMode.Gaussian;
			_dof.gaussianStart.overrideState = true;
			_dof.gaussianStart.value = BlurFarStart;
			_dof.gaussianEnd.overrideState = true;
			_dof.gaussianEnd.value = BlurFarStart + 30f;
			_dof.gaussianMaxRadius.overrideState = true;
			_dof.gaussianMaxRadius.value = 1.5f;
			_dof.highQualitySampling.overrideState = true;
			_dof.highQualitySampling.value = false;
			// Priority 903 puts the blur above the tint at 900.
			_haze = Make("FA_ComaFogBlur", layer, priority: 903f, sheet);
		}

		Plugin.Log.LogInfo($"{Tag} screen grade and blur volumes built.");
		return true;
	}

	static Volume Make(string name, int layer, float priority, VolumeProfile sheet) {
		var go = new GameObject(name);
		UnityEngine.Object.DontDestroyOnLoad(go);
		go.layer = layer;
		var volume = go.AddComponent<Volume>();
		volume.isGlobal = true;
		volume.priority = priority;
		volume.weight = 0f;
		volume.sharedProfile = sheet;
		return volume;
	}
}

// After the fog, the local character's Drowsy drains 1.5x as fast; the old
// rate is put back once the method has run.
[HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
internal static class FinalAscentComaFogWake {
	static float _kept = -1f;

	static void Prefix(CharacterAfflictions __instance) {
		if (!FinalAscentComaFog.Waking
				|| __instance.character == null || !__instance.character.IsLocal) {
			return;
		}
		// The rate is only changed for the local character, so the single static _kept belongs to
		// that one instance.
		_kept = __instance.drowsyReductionPerSecond;
		__instance.drowsyReductionPerSecond = _kept * FinalAscentComaFog.WakeFaster;
	}

	/// <summary>
	/// Harmony finalizers also run when the method throws, so the rate is restored either way. The
	/// -1 sentinel marks that nothing was changed.
	/// </summary>
	static void Finalizer(CharacterAfflictions __instance) {
		if (_kept >= 0f) {
			__instance.drowsyReductionPerSecond = _kept;
			_kept = -1f;
		}
	}
}

[HarmonyPatch(typeof(Character), "UpdateVariablesFixed")]
internal static class FinalAscentComaFogHold {
	// The death timer is sampled before the character's fixed update and held
	// at that sample afterwards, for every frame the fog's nap holds.
	static void Prefix(Character __instance, out float __state) {
		// This is sampled for every character. The postfix decides whether to use it.
		__state = __instance.data != null ? __instance.data.deathTimer : 0f;
	}

	static void Postfix(Character __instance, float __state) {
		if (!__instance.IsLocal || __instance.data == null || !__instance.data.fullyPassedOut
				|| !FinalAscentComaFog.Holds(__instance)
				// A held interact key is not sleeping - the freeze does not
				// cover it.
				|| (__instance.input != null && __instance.input.interactIsPressed)) {
			return;
		}
		// Only upward: never lengthen a clock that is already ticking.
		if (__instance.data.deathTimer > __state) {
			__instance.data.deathTimer = __state;
		}
	}
}
