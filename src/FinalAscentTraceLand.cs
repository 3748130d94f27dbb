/*
 * Compares the injury expected from a landing with the injury actually gained, and logs both
 * through FinalAscentModLog.Landed. Prefixes on the two CheckFallDamage methods call Begin, which
 * stores the character, the fall measure and the current injury. When a raw damage amount is
 * available, Begin also predicts the result with Expected. Postfixes call End, and finalizers call
 * Clear so the static state is reset even when the method throws. While Who is set, an AddStatus
 * prefix adds Expected for each injury request on that character into Requested, which End uses
 * when there is no raw prediction.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>Optional landing recorder: injury expected from a fall or impact against injury actually gained.</summary>
internal static class FinalAscentTraceLand
{
	/// <summary>
	/// Non-null only between Begin and End or Clear; the AddStatus prefix uses it as its on-switch.
	/// </summary>
	internal static Character Who;
	/// <summary>
	/// NaN means no injury AddStatus call was seen since Begin.
	/// </summary>
	internal static float Requested = float.NaN;
	private static float _measure;
	private static float _before;
	private static float _expected = float.NaN;

	private static readonly AccessTools.FieldRef<CharacterData, bool> Invincible = AccessTools.FieldRefAccess<CharacterData, bool>("isInvincible");
	private static readonly AccessTools.FieldRef<CharacterAfflictions, bool> InAirport = AccessTools.FieldRefAccess<CharacterAfflictions, bool>("m_inAirport");
	private static readonly AccessTools.FieldRef<CharacterAfflictions, float[]> Incremental = AccessTools.FieldRefAccess<CharacterAfflictions, float[]>("currentIncrementalStatuses");

	/// <summary>
	/// Returns false when nothing should be traced, so the matching postfix skips End.
	/// </summary>
	internal static bool Begin(Character who, float measure, float raw)
	{
		if (who == null || !who.IsLocal || !FinalAscentTrace.Noting || who.refs == null || who.refs.afflictions == null)
		{
			return false;
		}
		Who = who;
		Requested = float.NaN;
		_measure = measure;
		_before = Injury(who);
		_expected = float.NaN;
		try
		{
			// With no raw amount, or for characters that OwnSkip excludes, no prediction is made
			// and End falls back to Requested.
			if (!float.IsNaN(raw) && !OwnSkip(who))
			{
				_expected = Expected(who.refs.afflictions, raw, false, false);
			}
		}
		catch (Exception)
		{
			_expected = float.NaN;
		}
		return true;
	}

	internal static void End(string how)
	{
		Character who = Who;
		// A prediction from raw damage is preferred over the summed AddStatus requests; if both
		// are NaN nothing is logged.
		float expected = !float.IsNaN(_expected) ? _expected : Requested;
		if (who != null && !float.IsNaN(expected))
		{
			// Actual gain is current injury minus the injury at Begin. Example: 0.2 before and
			// 0.35 after logs 0.15.
			FinalAscentModLog.Landed(how, _measure, expected, Injury(who) - _before);
		}
		Clear();
	}

	internal static void Clear()
	{
		Who = null;
		Requested = float.NaN;
		_expected = float.NaN;
	}

	/// <summary>
	/// True when FinalAscentMiniLanding.Immune or FinalAscentBallRules.Ball is true, or
	/// FinalAscentFloodSoftClimb.Hurts is false.
	/// </summary>
	private static bool OwnSkip(Character who)
	{
		return FinalAscentMiniLanding.Immune(who) || FinalAscentBallRules.Ball(who) || !FinalAscentFloodSoftClimb.Hurts(who);
	}

	/// <summary>Injury that AddStatus would actually add for this amount.</summary>
	internal static float Expected(CharacterAfflictions aff, float amount, bool ignoreInvincibility, bool ignoreSkeleton)
	{
		Character who = aff != null ? aff.character : null;
		// These characters or states produce zero injury.
		if (who == null || who.data == null || amount == 0f || who.isZombie || who.statusesLocked || who.isScoutmaster || InAirport(aff) || (!ignoreInvincibility && Invincible(who.data)))
		{
			return 0f;
		}
		if (who.data.isSkeleton && !ignoreSkeleton)
		{
			amount *= 8f;
		}
		amount *= Ascents.etcDamageMultiplier;
		int index = (int)CharacterAfflictions.STATUSTYPE.Injury;
		float[] incremental = Incremental(aff);
		// Amount is added to the fraction already held in the incremental injury status.
		float pending = (incremental != null && index < incremental.Length ? incremental[index] : 0f) + amount;
		if (pending < 0.025f || aff.currentStatuses == null || index >= aff.currentStatuses.Length)
		{
			return 0f;
		}
		// Only whole 0.025 steps are applied, capped by the room left under a total of 2. Example:
		// pending 0.06 gives 2 steps, 0.05; with statusSum 1.98 it drops to 0.02.
		float added = Mathf.Min(Mathf.FloorToInt(pending / 0.025f) * 0.025f, 2f - aff.statusSum);
		float current = aff.currentStatuses[index];
		float next = aff.RoundStatus(Mathf.Clamp(current + added, 0f, aff.GetStatusCap(CharacterAfflictions.STATUSTYPE.Injury)));
		// Returns the increase after clamping to the injury cap and rounding, never below zero.
		return Mathf.Max(0f, next - current);
	}

	private static float Injury(Character who)
	{
		float[] statuses = who.refs.afflictions.currentStatuses;
		int index = (int)CharacterAfflictions.STATUSTYPE.Injury;
		if (statuses == null || index >= statuses.Length)
		{
			return 0f;
		}
		return statuses[index];
	}
}

[HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
internal static class FinalAscentTraceLandFall
{
	private static readonly AccessTools.FieldRef<CharacterMovement, Character> Owner = AccessTools.FieldRefAccess<CharacterMovement, Character>("character");
	private static readonly AccessTools.FieldRef<CharacterMovement, float> DamageTime = AccessTools.FieldRefAccess<CharacterMovement, float>("fallDamageTime");
	private static readonly AccessTools.FieldRef<CharacterMovement, float> Cap = AccessTools.FieldRefAccess<CharacterMovement, float>("fallDamageCap");
	private static readonly AccessTools.FieldRef<CharacterMovement, float> CapEnd = AccessTools.FieldRefAccess<CharacterMovement, float>("fallDamageCapEndTime");
	/// <summary>
	/// Delegates to CharacterMovement's private FallFactor and MaxVelDmg.
	/// </summary>
	private static readonly Func<CharacterMovement, float, float, float> Factor = AccessTools.MethodDelegate<Func<CharacterMovement, float, float, float>>(AccessTools.Method(typeof(CharacterMovement), "FallFactor"), null, true);
	private static readonly Func<CharacterMovement, float> MaxVel = AccessTools.MethodDelegate<Func<CharacterMovement, float>>(AccessTools.Method(typeof(CharacterMovement), "MaxVelDmg"), null, true);

	/// <summary>
	/// Priority.First makes this prefix run before other prefixes on the method.
	/// </summary>
	[HarmonyPriority(Priority.First)]
	private static void Prefix(CharacterMovement __instance, out bool __state)
	{
		__state = false;
		try
		{
			Character who = __instance != null ? Owner(__instance) : null;
			// For falls, the measure logged is FallTime.
			__state = who != null && who.IsLocal && FinalAscentTraceLand.Begin(who, __instance.FallTime(), Raw(__instance));
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Recomputes the fall damage amount; NaN means no damage is expected.
	/// </summary>
	private static float Raw(CharacterMovement move)
	{
		try
		{
			if (!(move.FallTime() > DamageTime(move)))
			{
				return float.NaN;
			}
			// The factor is raised to at least 0.05 and capped by MaxVelDmg.
			float damage = Mathf.Min(Mathf.Max(Factor(move, 3f, 1.5f), 0.05f), MaxVel(move));
			if (damage < 0.025f)
			{
				return float.NaN;
			}
			// While the cap window is open, damage cannot exceed the stored cap.
			if (Time.time < CapEnd(move))
			{
				damage = Mathf.Min(damage, Cap(move));
			}
			// Expected multiplies by etcDamageMultiplier again, so dividing here leaves only
			// fallDamageMultiplier in the final amount.
			return damage * Ascents.fallDamageMultiplier / Ascents.etcDamageMultiplier;
		}
		catch (Exception)
		{
			return float.NaN;
		}
	}

	private static void Postfix(bool __state)
	{
		try
		{
			if (__state)
			{
				FinalAscentTraceLand.End("fall");
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// The exception is returned unchanged so it still propagates. Clearing keeps a throw from
	/// leaving Who set, which would make the AddStatus prefix keep summing.
	/// </summary>
	private static Exception Finalizer(Exception __exception)
	{
		FinalAscentTraceLand.Clear();
		return __exception;
	}
}

[HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
internal static class FinalAscentTraceLandImpact
{
	private static readonly AccessTools.FieldRef<CharacterClimbing, Character> Owner = AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

	[HarmonyPriority(Priority.First)]
	private static void Prefix(CharacterClimbing __instance, out bool __state)
	{
		__state = false;
		try
		{
			Character who = __instance != null ? Owner(__instance) : null;
			// For impacts, the measure logged is the absolute vertical slide speed.
			__state = who != null && who.IsLocal && FinalAscentTraceLand.Begin(who, Mathf.Abs(__instance.playerSlide.y), Raw(__instance));
		}
		catch (Exception)
		{
		}
	}

	private static float Raw(CharacterClimbing climb)
	{
		float slide = climb.playerSlide.y;
		// Upward slides do no damage.
		if (slide > 0f)
		{
			return float.NaN;
		}
		// Example: slide -20 gives 5 × 0.035 = 0.175, which is at least 0.1, so (0.175 - 0.05) ×
		// fallDamageMultiplier. A slide of -17 gives 0.07, which returns NaN.
		float damage = (Mathf.Abs(slide) - 15f) * 0.035f;
		if (!(damage < 0.1f))
		{
			return (damage - 0.05f) * Ascents.fallDamageMultiplier;
		}
		return float.NaN;
	}

	private static void Postfix(bool __state)
	{
		try
		{
			if (__state)
			{
				FinalAscentTraceLand.End("impact");
			}
		}
		catch (Exception)
		{
		}
	}

	private static Exception Finalizer(Exception __exception)
	{
		FinalAscentTraceLand.Clear();
		return __exception;
	}
}

[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
internal static class FinalAscentTraceLandInjury
{
	[HarmonyPriority(Priority.First)]
	private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool ignoreInvincibility, bool ignoreSkeleton)
	{
		// Only injury requests against the character between Begin and End are counted.
		if (FinalAscentTraceLand.Who == null || statusType != CharacterAfflictions.STATUSTYPE.Injury || __instance == null || __instance.character != FinalAscentTraceLand.Who)
		{
			return;
		}
		try
		{
			float expected = FinalAscentTraceLand.Expected(__instance, amount, ignoreInvincibility, ignoreSkeleton);
			// The first request replaces NaN; later ones in the same landing are added to it.
			FinalAscentTraceLand.Requested = float.IsNaN(FinalAscentTraceLand.Requested) ? expected : FinalAscentTraceLand.Requested + expected;
		}
		catch (Exception)
		{
		}
	}
}
