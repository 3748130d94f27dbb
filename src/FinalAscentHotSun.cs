using System;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent;

// Burning Sun: while the sun is up and strong, and nothing stands between the climber and
// the sky, heat is added at a tempo set by the level. Under Heatstroke the tempo halves.
//
// Mesa's permanent sun can feed the same burn; the roar below only plays while the burn is
// the mod's own weather.
internal sealed class FinalAscentHotSun : MonoBehaviour
{
	/// <summary>
	/// Lookup key for this weather's level, levers, mute and ownership; it must match the "sun" key
	/// registered in FinalAscentWeatherOwn.
	/// </summary>
	private const string Key = "sun";

	// Mesa's permanent sun feeds the burn. While it does, the burning sun runs faster -
	// Heatstroke then halves that, as it does anywhere.
	internal static bool Faster;

	// Whether the burning sun is what set the burn, as opposed to Mesa's permanent one. The
	// sound answers this, and only this - it is the mod's weather.
	internal static bool Weather;

	// The sun roars at the level as well as its color. Normal is a low rumble under everything;
	// Heatstroke brings up a wash of heat over it.
	private static readonly Layer[] RoarLayers =
	{
		new Layer("Au_RumbleLoop", 0.5f, 0.305f, 250f, 50f, 2.3f, 1200f), // pitched down and heavier
		new Layer("Au_Ambience_Cavern", 2f, 0.256f, 0f, 0f, 2f, 0f)       // the heat, overtaking it
	};

	private const float HeatstrokeRate = 0.5f;

	// fades away on its own rather than being stood down
	private const float RoarFade = 4f;
	/// <summary>
	/// One source and one low-pass per roar layer, indexed like RoarLayers. Both stay null while
	/// silent, and a layer without a LowPass keeps a null filter slot.
	/// </summary>
	private AudioSource[] _roar;
	private AudioLowPassFilter[] _roarLow;
	private float _roarLevel;

	// how much of the Extreme roar there is: the heat overtakes the rumble
	private float _roarX;

	// the seconds between burns, by level
	private const float RateNormal = 2f;
	private const float RateExtreme = 1.5f;
	private const float RateImpossible = 1.5f;

	// Nightmare is its own figure. Heatstroke still halves it.
	private const float RateNightmare = 0.75f;

	// Far beyond the playable volume: effectively unlimited, but a number, not infinity.
	private const float Reach = 1000f;

	/// <summary>
	/// Seconds since the last burn. Run zeroes it, so a fresh start waits a full interval before
	/// the first burn.
	/// </summary>
	private float counter;
	private bool _told;

	/// <summary>
	/// Static and passed by ref to OpenAirport, so the airport notice logs once per Run.
	/// </summary>
	private static bool _roofTold;

	/// <summary>
	/// Heatstroke counts only while the burn is the mod's weather; Mesa's permanent sun alone never
	/// reaches it.
	/// </summary>
	internal static bool Extreme => Weather && FinalAscentWeather.RunsExtreme(Key);

	// The sun burns twice as fast under Heatstroke. One formula for the log and the burn itself.
	private float RateNow()
	{
		// Relaxed takes the instance's rate field (3s) rather than a constant. Normal hands the
		// lever 2s; with Mesa feeding, that becomes 2 × 2/3 ≈ 1.33s, and Heatstroke halves it to ≈
		// 0.67s.
		float n = BaseRate();
		return Extreme ? n * 0.5f : n;
	}

	// Nightmare is a figure of its own, unless Mesa's sun is feeding the burn; otherwise the
	// level's rate, sped up while Mesa's sun feeds it.
	private float BaseRate() =>
		FinalAscentWeatherApi.Nightmare(Key) && !Faster
			? FinalAscentWeatherApi.F(Key, "every", RateNightmare)
			: FinalAscentWeatherApi.F(Key, "every", FinalAscentWeatherApi.Level(Key) switch
			{
				ApoLevel.Relaxed => rate,
				ApoLevel.Extreme => RateExtreme,
				ApoLevel.Impossible => RateImpossible,
				_ => RateNormal
			} * (Faster ? 2f / 3f : 1f));

	// A level tunes one effect, so its own lever decides the burn; Impossible doubles it.
	private float AmountNow() => FinalAscentWeatherApi.F(Key, "amount", FinalAscentWeatherApi.Impossible(Key) ? amount * 2f : amount);

	// Under a roof the light is not the mountain's. Every outdoor burn guards this - one read
	// shared by each of them.
	internal static bool OpenAirport(string key, ref bool told)
	{
		// True only at the airport, and callers then skip their shelter ray.
		if (!FinalAscentPlace.AtAirport())
			return false;
		// The flag belongs to the caller, so each weather logs this notice once on its own.
		if (!told)
		{
			told = true;
			Plugin.Log.LogInfo($"[FinalAscent] Mod weather '{key}' in the airport: no shelter check under its roof.");
		}
		return true;
	}

	// Starts the burn (creating its object on first use) or resets it; the level is read live.
	internal static void Run(bool on)
	{
		// An instance is only created when turning on; turning off with no instance does nothing.
		if (on && _instance == null)
		{
			var go = new GameObject("FA_HotSun");
			// Kept across scene loads, so the counter and roar sources outlive map changes.
			UnityEngine.Object.DontDestroyOnLoad(go);
			_instance = go.AddComponent<FinalAscentHotSun>();
		}
		if (_instance == null)
			return;
		_instance.counter = 0f;
		_instance._told = false;
		_roofTold = false;
		FinalAscentHeatDaze.Rearm();
		if (on)
			_instance.Adopt();
	}

	// When diagnosing, the map's own HotSun is logged once next to this burn for comparison.
	private static bool _compared;

	private void Adopt()
	{
		// Logs once per session and only when diagnosing; nothing here resets _compared.
		if (_compared || !Plugin.Diagnosing)
			return;
		_compared = true;
		foreach (var sun in Resources.FindObjectsOfTypeAll<HotSun>())
		{
			// FindObjectsOfTypeAll also returns prefabs and assets outside any scene; the scene
			// check leaves only placed suns.
			if (sun == null || !sun.gameObject.scene.IsValid())
				continue;
			Plugin.Log.LogInfo(
				$"[FinalAscent] For comparison: real HotSun '{sun.name}' on this " +
				$"map is set to {sun.amount:0.###} per {sun.rate:0.##}s " +
				$"(= {(sun.rate > 0f ? sun.amount / sun.rate : 0f):0.###} per second). " +
				$"We stay at {AmountNow():0.###} per {RateNow():0.##}s.");
			// Only the first placed HotSun is reported.
			return;
		}
		Plugin.Log.LogInfo(
			$"[FinalAscent] Burning Sun: {AmountNow():0.###} per {RateNow():0.##}s " +
			$"(= {AmountNow() / RateNow():0.###} per second). No real HotSun on this " +
			$"map for comparison.");
	}

	// The roar exists to say the burning sun is the weather's doing - so it stays with that:
	// silent for a permanent sun, on Mesa unless the weather owns it or runs Heatstroke, and
	// when muted.
	private static bool Roaring()
	{
		if (!Weather || FinalAscentPerma.Is(Key))
			return false;
		if (FinalAscentPlace.Current() == Place.Mesa && !FinalAscentWeatherApi.Owns(Key) && !Extreme)
			return false;
		return !FinalAscentWeatherApi.Muted(Key);
	}

	private void Roar()
	{
		// Each fade moves by deltaTime / 4, so a full swing from 0 to 1 takes 4 seconds.
		_roarLevel = Mathf.MoveTowards(_roarLevel, Roaring() ? 1f : 0f, Time.deltaTime / RoarFade);
		_roarX = Mathf.MoveTowards(_roarX, Extreme ? 1f : 0f, Time.deltaTime / RoarFade);
		// Sources are built lazily, only once sound is wanted. If no clip loads, Hum leaves the
		// arrays null and the build is retried next frame.
		if (_roar == null && (_roarLevel <= 0f || !Hum()))
			return;
		for (int i = 0; i < _roar.Length; i++)
		{
			Layer layer = RoarLayers[i];
			if (_roar[i] != null)
				_roar[i].volume = Mathf.Min(1f, layer.Gain * Mathf.Lerp(1f, layer.XGain, _roarX) * _roarLevel);
			// Only layers with an XLowPass move their cutoff. The rumble opens from 250 Hz to 1200
			// Hz under Heatstroke.
			if (_roarLow[i] != null && layer.XLowPass > 0f)
				_roarLow[i].cutoffFrequency = Mathf.Lerp(layer.LowPass, layer.XLowPass, _roarX);
		}
		// Once fully faded the sources are destroyed; the next roar rebuilds them through Hum.
		if (_roarLevel > 0f)
			return;
		foreach (AudioSource s in _roar)
		{
			if (s != null)
				Destroy(s.gameObject);
		}
		_roar = null;
		_roarLow = null;
	}

	// One struct per layer, so its gain and its filters stay together.
	private struct Layer
	{
		internal readonly string Clip;
		internal readonly float Pitch;
		internal readonly float Gain;
		internal readonly float LowPass;
		internal readonly float HighPass;
		internal readonly float XGain;
		internal readonly float XLowPass;

		internal Layer(string clip, float pitch, float gain, float lowPass, float highPass, float xGain, float xLowPass) =>
			(Clip, Pitch, Gain, LowPass, HighPass, XGain, XLowPass) = (clip, pitch, gain, lowPass, highPass, xGain, xLowPass);
	}

	/// <summary>
	/// Builds one looping 2D source per clip that loads. It returns false and builds nothing only
	/// when no clip loads at all.
	/// </summary>
	private bool Hum()
	{
		AudioClip[] clips = new AudioClip[RoarLayers.Length];
		bool any = false;
		for (int i = 0; i < RoarLayers.Length; i++)
		{
			clips[i] = FinalAscentLarder.Sound(RoarLayers[i].Clip);
			any |= clips[i] != null;
		}
		if (!any)
			return false;

		_roar = new AudioSource[RoarLayers.Length];
		_roarLow = new AudioLowPassFilter[RoarLayers.Length];
		for (int i = 0; i < RoarLayers.Length; i++)
		{
			AudioClip clip = clips[i];
			if (clip == null)
				continue;
			var go = new GameObject("Roar " + RoarLayers[i].Clip);
			go.transform.SetParent(transform, false);
			AudioSource roar = go.AddComponent<AudioSource>();
			if (RoarLayers[i].LowPass > 0f)
			{
				_roarLow[i] = go.AddComponent<AudioLowPassFilter>();
				_roarLow[i].cutoffFrequency = RoarLayers[i].LowPass;
			}
			if (RoarLayers[i].HighPass > 0f)
				go.AddComponent<AudioHighPassFilter>().cutoffFrequency = RoarLayers[i].HighPass;
			roar.clip = clip;
			roar.loop = true;
			roar.pitch = RoarLayers[i].Pitch;
			roar.spatialBlend = 0f;
			// Starts silent; Roar sets the real volume in the same frame.
			roar.volume = 0f;
			roar.outputAudioMixerGroup = FinalAscentLarder.Bus();
			roar.Play();
			_roar[i] = roar;
		}
		return true;
	}

	internal float rate = 3f;
	internal float amount = .025f;
	/// <summary>
	/// A million units on each side, so every reachable position is inside.
	/// </summary>
	internal Bounds bounds = new(Vector3.zero, new Vector3(1000000f, 1000000f, 1000000f));

	private static FinalAscentHotSun _instance;

	private void Update()
	{
		// Runs before the early-outs, so the roar keeps fading after the weather ends.
		Roar();
		// Stands down as it fades out too - otherwise the heat aches on after the sun.
		if (!FinalAscentHotSunSky.Wanted && FinalAscentHotSunSky.Lift <= 0f)
			return;
		Character me = Character.localCharacter;
		var dnm = DayNightManager.instance;
		if (me == null || me.data == null || me.data.dead || dnm == null || dnm.sun == null)
			return;
		// Needs a strong sun (intensity 5 or more); by day the sky patch aims the light at 6.
		if (!bounds.Contains(me.Center) || dnm.sun.intensity < 5f || FinalAscentWeatherApi.Spares(me, Key))
			return;
		Transform sun = dnm.sun.transform;
		if (!OpenAirport(Key, ref _roofTold))
		{
			RaycastHit roof = FinalAscentSunShelter.LineCheck(
				me.Center + sun.forward * -Reach, me.Center, HelperFunctions.LayerType.AllPhysical);
			// Hits on the climber's own hierarchy do not count as a roof.
			if (roof.transform != null && roof.transform.root != me.transform.root)
				return; // a roof between you and the sky stops the burn
		}
		counter += Time.deltaTime;
		// Strictly greater, and the counter restarts at zero on each burn.
		if (counter > RateNow())
		{
			counter = 0f;
			using (FinalAscentWeatherApi.From(Key))
				me.refs.afflictions.AddSunHeat(AmountNow());
			if (!_told)
			{
				_told = true;
				Plugin.Log.LogInfo(
					$"[FinalAscent] Burning Sun burning: time of day {dnm.timeOfDay:0.0}, " +
					$"sun intensity {dnm.sun.intensity:0.0}, " +
					$"{AmountNow():0.###} per {RateNow():0.##} s" +
					$"{(Faster ? " (Mesa permanent sun)" : "")}, level {FinalAscentWeatherApi.Level(Key)}.");
			}
		}
	}
}
