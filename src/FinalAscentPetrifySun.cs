using System;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;
using Action = System.Action;

namespace TrueFinalAscent;

// Petrifying Sun: a rate and an amount of petrification, added while the climber stands
// in the sunlight. Under Heatstroke it becomes the Petrifying Shadow, which petrifies out
// of the sunlight instead.
internal sealed class FinalAscentPetrifySun : MonoBehaviour
{
	private const float RateRelaxed = 3f;
	/// <summary>
	/// One tick every 4/3 ≈ 1.33 seconds.
	/// </summary>
	private const float RateExtreme = 4f / 3f;  // one petrification every second and a third
	private const float AmountDouble = 2f;

	// Nightmare: one tick a second.
	private const float RateNightmare = 1f;
	private const string Key = "petrify";

	/// <summary>
	/// Checked in order: Relaxed 3s, Nightmare 1s, Extreme 4/3s. Normal and Impossible fall through
	/// to the rate field (2s).
	/// </summary>
	private float RateNow() =>
		FinalAscentWeatherApi.F(Key, "every", FinalAscentWeatherApi.Relaxed(Key) ? RateRelaxed
			: FinalAscentWeatherApi.Nightmare(Key) ? RateNightmare
			: FinalAscentWeatherApi.Extreme(Key) ? RateExtreme : rate);

	// Through the lever; the authored 0.05 (5 points) is what Impossible doubles.
	private float AmountNow() => FinalAscentWeatherApi.F(Key, "amount", FinalAscentWeatherApi.Impossible(Key) ? amount * AmountDouble : amount);

	// Sunscreen wearer, open parasol or glider, or an outright invulnerability: nothing is
	// petrifying then, so nothing counts and no stone forms either.
	internal static bool Shielded(Character me)
	{
		// a character whose statuses are locked takes no status, so no stone forms either
		if (me.statusesLocked)
			return true;
		if (me.data != null && me.data.wearingSunscreen)
			return true;
		Item item = me.data != null ? me.data.currentItem : null;
		if (item != null)
		{
			// A held glider shields as fully as an open parasol.
			if (item.gliderHold)
				return true;
			// a folded parasol shields nothing: only once it opens
			if (item.TryGetComponent(out Parasol p) && p.isOpen)
				return true;
		}
		// refs may be null, and then invulnerability cannot be read and does not shield.
		CharacterAfflictions af = me.refs != null ? me.refs.afflictions : null;
		return af != null &&
		       (af.HasAfflictionType(Affliction.AfflictionType.SetInvulnerable, out _) ||
		        af.HasAfflictionType(Affliction.AfflictionType.SetInvincible, out _));
	}

	private const float Reach = 1000f;
	private float counter;
	private bool _told;
	private bool _shieldTold;

	private static bool _roofTold;

	// The running total of petrification this effect put into the wearer, as the status counts it.
	private static int _fromSun;

	// The total, never above what the wearer still carries.
	internal static int FromSun(Character me)
	{
		// Clamped first, so cured stone shrinks the total. With 30 booked and 20 carried, it drops
		// to 20.
		_fromSun = Mathf.Min(_fromSun, me.data.petrifyAmount);
		return _fromSun;
	}

	private static FinalAscentPetrifySun _instance;

	internal static void Run(bool on)
	{
		if (on && _instance == null)
		{
			var go = new GameObject("FA_PetrifySun");
			UnityEngine.Object.DontDestroyOnLoad(go);
			_instance = go.AddComponent<FinalAscentPetrifySun>();
		}

		if (_instance == null)
			return;
		_instance.counter = 0f;
		_instance._told = false;
		_instance._shieldTold = false;
		_roofTold = false;
		// Heatstroke draws the Petrifying Shadow instead of the sun.
		bool shadow = on && FinalAscentWeather.RunsExtreme(Key);
		// The Shadow only runs when on and at Heatstroke; turning off always passes false.
		FinalAscentPetrifyingShadow.Run(on, shadow);
		if (on)
			Plugin.Log.LogInfo(
				$"[FinalAscent] {(shadow ? "Petrifying Shadow" : "Petrifying Sun")} level {FinalAscentWeatherApi.Level(Key)}: " +
				$"{_instance.AmountNow() * 100f:0} points every {_instance.RateNow():0.#}s {(shadow ? "out of" : "in")} the sunlight, invulnerability protects, fade " +
				$"after {FinalAscentPetrifySunSky.HoldFor(FinalAscentWeatherBook.LeadOf(Key)):0} s lead-in.");
	}

	private void Update()
	{
		// Stands down as it fades out too - otherwise the counter runs on after the sky.
		if (FinalAscentPetrifySunSky.Lift <= 0f)
			return;
		Character me = Character.localCharacter;
		var dnm = DayNightManager.instance;
		bool shadow = FinalAscentPetrifyingShadow.Held;

		if (me == null || me.data == null || me.data.dead || dnm == null || dnm.sun == null)
			return;
		// The Shadow needs daytime and a settled Shadow; the sun needs intensity 5 or more.
		if (shadow ? dnm.isDay < 0.5f || !FinalAscentPetrifyingShadow.Settled : dnm.sun.intensity < 5f)
			return;
		Transform sun = dnm.sun.transform;
		// The sun petrifies only out of the shade; the Shadow only in it.
		bool warm = false;
		// At the airport the shade check is skipped and counts as unshaded. The sun petrifies
		// there; the Shadow does not.
		if (!FinalAscentHotSun.OpenAirport(Key, ref _roofTold))
			warm = FinalAscentPetrifyingShadow.Shaded(me, sun);
		if (warm != shadow)
			return;

		// While the Shadow holds, time spent in it counts as a deed - unless the climber is
		// passed out, has their head under cover, is spared or shielded.
		if (shadow && !me.data.passedOut && !FinalAscentWeatherApi.HeadUnder(me) && !FinalAscentWeatherApi.Harmless(Key) && !FinalAscentRestPause.Spares(me) && !Shielded(me))
			FinalAscentWeatherApi.Deed("x.petrify", 257, Time.deltaTime); // presence, not contact

		counter += Time.deltaTime;
		if (counter > RateNow())
		{
			counter = 0f;
			if (FinalAscentWeatherApi.HeadUnder(me) || FinalAscentWeatherApi.Harmless(Key) || FinalAscentRestPause.Spares(me))
				return; // head out of the sunlight (or harmless today): nothing petrifies
			if (Shielded(me))
			{
				// sunscreen, an open parasol or glider, or invulnerability shields -
				// the effect's count is untouched
				if (!_shieldTold)
				{
					_shieldTold = true;
					Plugin.Log.LogInfo("[FinalAscent] Petrifying Sun: protected (invulnerable, sunscreen, parasol or glider) - no stone while that lasts.");
				}
				return;
			}
			// The clamp runs before the snapshot, so stone lost between ticks leaves the total
			// before this tick adds to it.
			FromSun(me);                                 // snapshot before the tick
			int before = me.data.petrifyAmount;
			using (FinalAscentWeatherApi.From(Key))
				me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, AmountNow(), false, true);
			if (FinalAscentWeatherApi.Books(Key))
				_fromSun += Mathf.Max(0, me.data.petrifyAmount - before);
			if (!_told)
			{
				_told = true;
				Plugin.Log.LogInfo(
					$"[FinalAscent] {(shadow ? "Petrifying Shadow" : "Petrifying Sun")} active: {AmountNow() * 100f:0} " +
					$"points every {RateNow():0.#}s, time of day {dnm.timeOfDay:0.0}, " +
					$"sun intensity {dnm.sun.intensity:0.0}, level {FinalAscentWeatherApi.Level(Key)}.");
			}
		}
	}

	internal float rate = 2f;
	internal float amount = 0.05f;
}
