using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Weather badges: meters and one-off badges earned under the run's weather.
/// </summary>
internal static class FinalAscentBadgeWeather
{
	// "I have never been this cold" needs real snow - a hard climb, most of it exposed,
	// and no fires in reach. Read as a share of the local player's own time under the snow.
	private const float CoolShare = 0.9f;
	/// <summary>How near counts as "right by the warmth": the fire's own reach, but no more than this.</summary>
	private const float FireReachMost = 15f;
	/// <summary>
	/// Reach used for a fire whose morale radius is zero or less.
	/// </summary>
	private const float FireReachFallback = 8f;
	private const float AfterSeconds = 20f;
	/// <summary>A snow that begins past this far into the weather cycle does not count.</summary>
	private const double LateSeconds = 3d;

	/// <summary>
	/// Above zero while AddSunHeat is on the stack; a counter so nested calls stay balanced.
	/// </summary>
	internal static int SunDepth;
	private static float _coolAt = -1f;
	private static int _weatherSeq = -1;

	// Snow: the climb under it, and whether anything inside touched us.
	private static bool _snowOn;
	private static bool _snowHard;
	private static bool _snowDied;
	private static bool _snowLate;   // began late in the weather cycle
	private static float _snowTime;
	private static float _snowHit;

	// Lava: cleared clean = no extra heat taken and no death while in it.
	private const float LavaSeconds = 12f;
	private static bool _lavaOn;
	private static bool _lavaHeat;
	private static bool _lavaDied;
	private static float _lavaAt;

	internal static void Reset()
	{
		// Only the weather sequence is cleared; snow and lava stretches carry on.
		_weatherSeq = -1;
	}

	/// <summary>Counts each new weather once, while the local player is alive.</summary>
	internal static void Began()
	{
		if (FinalAscentWeatherEncore.Showing)
		{
			return;
		}
		int seq = FinalAscentWeather.Seq;
		// The same weather seen again does not count twice.
		if (seq == _weatherSeq)
		{
			return;
		}
		_weatherSeq = seq;
		Character me = Character.localCharacter;
		if (me != null && me.data != null && !me.data.dead)
		{
			FinalAscentBadges.Advance("meteorologist", 1f);
		}
	}

	/// <summary>
	/// A deed the local player did, checked against the slot they did it from.
	/// </summary>
	internal static void Deed(string weather, int slot, float many)
	{
		if (FinalAscentWeatherEncore.Showing)
		{
			return;
		}
		switch (slot)
		{
			// Each slot feeds a fixed meter; unknown slots are ignored.
			case 200: FinalAscentBadges.Advance("clumsy", many); break;
			case 230: FinalAscentBadges.Advance("prodiver", many); break;
			case 208: FinalAscentBadges.Advance("lightcollector", many); break;
			case 239: FinalAscentBadges.Advance("fullyet", many); break;
			case 215: FinalAscentBadges.Advance("windblown", many); break;
			case 216: FinalAscentBadges.Advance("arewethereyet", many); break;
			case 231: FinalAscentBadges.Advance("oxygenjunkie", many); break;
			case 206: if (weather == "dark") FinalAscentBadges.Earn("darkvisitor"); break;
		}
	}

	/// <summary>
	/// Heat the local player took: counts toward crispy while the sun is adding it,
	/// and spoils a clean lava stretch.
	/// </summary>
	internal static void Heat(float amount)
	{
		// Heat is scaled by 100 before it feeds the meter, e.g. 0.05 heat adds 5.
		if (SunDepth > 0) FinalAscentBadges.Advance("crispy", amount * 100f);
		if (_lavaOn) _lavaHeat = true;
	}

	/// <summary>Starts a lava stretch while the local player is alive.</summary>
	internal static void LavaBegin()
	{
		Character me = Character.localCharacter;
		// A stretch begun while dead is never on, so LavaEnd awards nothing.
		_lavaOn = me != null && me.data != null && !me.data.dead;
		_lavaHeat = false;
		_lavaDied = false;
		_lavaAt = Time.time;
	}

	internal static void LavaEnd()
	{
		if (!_lavaOn) return;
		_lavaOn = false;
		Character me = Character.localCharacter;
		if (!_lavaHeat && !_lavaDied && me != null && me.data != null && !me.data.dead
			&& Time.time - _lavaAt >= LavaSeconds)
		{
			FinalAscentBadges.Earn("coolfloor");
		}
	}

	// Every campfire in the scene.
	private static readonly AccessTools.FieldRef<List<Campfire>> Fires =
		AccessTools.StaticFieldRefAccess<List<Campfire>>(AccessTools.Field(typeof(Campfire), "ALL_CAMPFIRES"));

	/// <summary>"Right by the warmth" is near a lit fire, within its morale reach (capped).</summary>
	private static bool AtFire(Character me)
	{
		List<Campfire> fires = Fires();
		if (fires == null) return false;
		for (int i = 0; i < fires.Count; i++)
		{
			Campfire fire = fires[i];
			if (fire == null || !fire.Lit) continue;
			float reach = fire.moraleBoostRadius > 0f ? Mathf.Min(fire.moraleBoostRadius, FireReachMost) : FireReachFallback;
			// Squared distances avoid a square root; e.g. a radius of 20 is capped to 15, so
			// within 225 squared units.
			if ((fire.transform.position - me.Center).sqrMagnitude <= reach * reach) return true;
		}
		return false;
	}

	internal static void Frame()
	{
		// The meters follow the weather actually applied.
		Character me = Character.localCharacter;
		bool alive = me != null && me.data != null && !me.data.dead;
		// Dying at any point spoils the lava stretch even if the player is back by LavaEnd.
		if (_lavaOn && !alive) _lavaDied = true;
		if (FinalAscentWeather.Applied == "snow")
		{
			if (!_snowOn)
			{
				_snowOn = true;
				_snowTime = 0f;
				_snowHit = 0f;
				_snowDied = false;
				_snowHard = false;
				// A snow that began well into the weather cycle does not count.
				_snowLate = FinalAscentWeatherCycle.RunningFor() > LateSeconds;
			}
			// Time while dead adds neither to the snow time nor to the exposed time.
			if (!alive) _snowDied = true;
			else
			{
				// Only time exposed to the snow and away from fires counts.
				_snowTime += Time.deltaTime;
				if (FinalAscentWindStorm.SnowExposure() > 0f && !AtFire(me)) _snowHit += Time.deltaTime;
			}
			// One moment at Impossible level or above makes the whole snow count as hard.
			if (FinalAscentApoLevel.AtLeast(ApoLevel.Impossible)) _snowHard = true;
		}
		else if (_snowOn)
		{
			_snowOn = false;
			// Needs at least 5 s of snow and 90% of it exposed; e.g. 100 s of snow needs 90 s
			// exposed.
			if (_snowHard && !_snowDied && !_snowLate && _snowTime >= 5f && _snowHit >= CoolShare * _snowTime)
			{
				// The badge comes 20 s after the snow ends, and only if the player is still alive
				// then.
				_coolAt = Time.time + AfterSeconds;
			}
		}
		if (_coolAt > 0f)
		{
			// Dying in the wait cancels the badge.
			if (!alive) { _coolAt = -1f; return; }
			if (Time.time >= _coolAt) { _coolAt = -1f; FinalAscentBadges.Earn("coolhead"); }
		}
	}
}

/// <summary>Marks heat added while the sun is adding it.</summary>
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddSunHeat))]
internal static class FinalAscentBadgeSunHeat
{
	private static void Prefix() => FinalAscentBadgeWeather.SunDepth++;
	/// <summary>
	/// A finalizer, so the count goes down even when AddSunHeat throws.
	/// </summary>
	private static void Finalizer() => FinalAscentBadgeWeather.SunDepth--;
}

/// <summary>Heat added to the local player, counted on what was added.</summary>
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
internal static class FinalAscentBadgeHeat
{
	private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool __result)
	{
		if (!__result || statusType != CharacterAfflictions.STATUSTYPE.Hot
			|| amount <= 0f || __instance.character == null || !__instance.character.IsLocal)
		{
			return;
		}
		// Badge trouble never breaks the status change.
		try { FinalAscentBadgeWeather.Heat(amount); } catch (System.Exception) {}
	}
}

/// <summary>
/// Drowsiness the local player sheds while the sleep fog is wanted counts toward the night owl meter.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
internal static class FinalAscentBadgeNightOwl
{
	private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, out float __state)
	{
		Character me = __instance != null ? __instance.character : null;
		// NaN marks a call that should not count, so Postfix can skip it.
		__state = statusType == CharacterAfflictions.STATUSTYPE.Drowsy && FinalAscentSleepFogSky.Wanted
			&& FinalAscentModLog.Natural == 0
			&& me != null && me.IsLocal && me.data != null && !me.data.dead
			? __instance.GetCurrentStatus(statusType) : float.NaN;
	}

	private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float __state)
	{
		if (float.IsNaN(__state)) return;
		float drained = __state - __instance.GetCurrentStatus(statusType);
		// Only a real drop counts; scaled by 100, e.g. 0.2 shed adds 20.
		if (drained > 0f) FinalAscentBadges.Advance("nightowl", drained * 100f);
	}
}
