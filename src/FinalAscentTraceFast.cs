/*
 * Records the local player's recent positions and logs horizontal moves faster than a speed limit,
 * each tagged with its likeliest cause. Watch is called with a state mask and a mask of allowed
 * states. It fills a ring of times and positions and tracks the largest recent per-frame jump.
 * When no allowed bit is set, it measures speed over about 0.3 s and calls Note. Harmony patches
 * on Character.AddForce, AddForceToBodyPart and CharacterClimbing.StartClimbRpc feed Forced and
 * ClimbStarted, but only while Armed, that is, within two frames of a Watch call. Note turns this
 * shared static state into one line for the trace and one for the plugin log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Optional fast-move recorder: keeps a short ring of the local player's positions
/// and notes horizontal speeds above the limit, with the likeliest cause
/// (a frame jump, a recent force and its caller, or a climb start).
/// </summary>
internal static class FinalAscentTraceFast
{
	private const string Tag = "[FinalAscent]";
	/// <summary>
	/// Speed limit in game units per second; speeds are compared in units and converted to meters
	/// only for output.
	/// </summary>
	private const float Limit = 16.6f;
	/// <summary>
	/// Shortest sampling window in seconds used to measure speed.
	/// </summary>
	private const float Span = 0.3f;
	/// <summary>
	/// Seconds during which a recorded jump, force or climb start still counts as a cause.
	/// </summary>
	private const float Memory = 1.5f;
	/// <summary>
	/// A single frame's horizontal step longer than this, in units, counts as a frame jump.
	/// </summary>
	private const float FrameJump = 4f;
	/// <summary>
	/// Minimum seconds between two notes.
	/// </summary>
	private const float Gap = 3f;
	/// <summary>
	/// Maximum notes until Reset.
	/// </summary>
	private const int MostNotes = 60;
	/// <summary>
	/// The ring must span more than Span seconds of frames: 64 samples cover 0.3 s only up to about
	/// 213 fps, and above that Watch finds no sample old enough and never notes.
	/// </summary>
	private const int Ring = 64;
	/// <summary>
	/// Maximum stack-trace lookups in Forced per one-second window.
	/// </summary>
	private const int MostLookups = 6;

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	private static readonly float[] Times = new float[Ring];
	private static readonly Vector3[] Spots = new Vector3[Ring];

	private static int _head;
	private static int _filled;
	private static int _notes;
	private static float _step;
	private static float _force;
	private static float _lookupSecond;
	private static int _lookups;
	private static float _climbReach;
	/// <summary>
	/// The -100 starting times make every "now - time" check exceed Memory and Gap until a real
	/// event is recorded.
	/// </summary>
	private static float _noteAt = -100f;
	private static float _stepAt = -100f;
	private static int _armedFrame = -100;
	private static float _forceAt = -100f;
	private static string _forceBy = "";
	private static float _climbAt = -100f;

	/// <summary>True while Watch ran within the last two frames.</summary>
	internal static bool Armed => Time.frameCount - _armedFrame <= 2;

	/// <summary>
	/// _step, _force and _forceBy are left as they are; they are only read while their timestamps
	/// are recent, so ageing the timestamps is enough.
	/// </summary>
	internal static void Reset()
	{
		_head = 0;
		_filled = 0;
		_noteAt = -100f;
		_notes = 0;
		_stepAt = -100f;
		_forceAt = -100f;
		_climbAt = -100f;
	}

	internal static void Watch(Character me, int state, int legal)
	{
		_armedFrame = Time.frameCount;
		float now = Time.time;
		Vector3 here = me.Center;
		if (_filled > 0)
		{
			// Slot written by the previous call; adding Ring keeps the modulo non-negative when
			// _head is 0.
			int last = (_head + Ring - 1) % Ring;
			Vector3 step = here - Spots[last];
			step.y = 0f;
			float length = step.magnitude;
			// A new jump replaces the stored one if the stored one has expired or is shorter.
			// Example: 5 units at t=10, then 4.5 units at t=11 is ignored, but at t=12 it replaces
			// the first.
			if (length > FrameJump && (now - _stepAt > Memory || length > _step))
			{
				_step = length;
				_stepAt = now;
			}
		}
		Times[_head] = now;
		Spots[_head] = here;
		_head = (_head + 1) % Ring;
		_filled = Math.Min(_filled + 1, Ring);
		// Positions are still recorded above; only the speed check is skipped when an allowed
		// state bit is set, when the note cap is reached, when the last note is under Gap old, or
		// when FinalAscentDailyRun.Seconds has a value.
		if ((state & legal) != 0 || _notes >= MostNotes || now - _noteAt < Gap || FinalAscentDailyRun.Seconds.HasValue)
		{
			return;
		}
		int from = -1;
		// Walks back from the newest older sample and takes the first one at least Span old, so
		// the window is the shortest one of at least 0.3 s. At 60 fps that is i = 18.
		for (int i = 1; i < _filled; i++)
		{
			int index = (_head + Ring - 1 - i) % Ring;
			if (now - Times[index] >= Span)
			{
				from = index;
				break;
			}
		}
		// No sample is old enough right after Reset or at very high frame rates.
		if (from < 0)
		{
			return;
		}
		Vector3 moved = here - Spots[from];
		moved.y = 0f;
		// Max guards against dividing by a near-zero interval. Example: 6 units over 0.3 s gives
		// 20 units/s, which is above 16.6, so it is noted.
		float speed = moved.magnitude / Mathf.Max(0.01f, now - Times[from]);
		if (speed <= Limit)
		{
			return;
		}
		_noteAt = now;
		_notes++;
		Note(me, speed, now);
	}

	/// <summary>
	/// A frame jump takes precedence over a force as the cause. Force details appear only when
	/// _forceBy is non-empty.
	/// </summary>
	private static void Note(Character me, float speed, float now)
	{
		float meters = CharacterStats.unitsToMeters;
		bool jumped = now - _stepAt <= Memory;
		bool forced = now - _forceAt <= Memory && _forceBy.Length > 0;
		string cause = jumped ? "frame jump" : forced ? "force " + _forceBy : "unknown";
		CharacterData data = me.data;
		Item item = data != null ? data.currentItem : null;
		string itemName = item != null ? FinalAscentModLog.NameOf(item) : "none";
		string detail = string.Format(Inv, "step {0} m, force {1}, climb start {2}, item {3}, ground {4}, climbing {5}, fall {6:0.0} s",
			jumped ? (_step * meters).ToString("0.0", Inv) + " m at -" + (now - _stepAt).ToString("0.0", Inv) + " s" : "-",
			forced ? _force.ToString("0", Inv) + " at -" + (now - _forceAt).ToString("0.0", Inv) + " s" : "-",
			now - _climbAt <= Memory ? (_climbReach * meters).ToString("0.0", Inv) + " m away at -" + (now - _climbAt).ToString("0.0", Inv) + " s" : "-",
			itemName,
			data != null && data.isGrounded ? 1 : 0,
			data != null && data.isClimbing ? 1 : 0,
			data != null ? data.fallSeconds : 0f);
		// Trace fields are separated by '|', so Clean keeps the free text from adding extra
		// fields.
		cause = Clean(cause, 80);
		detail = Clean(detail, 200);
		// Trace record: run time|fast|cause|detail|speed in m/s.
		FinalAscentTrace.Note(string.Format(Inv, "{0:0.0}|fast|{1}|{2}|{3:0.#}", FinalAscentTrace.RunTime, cause, detail, speed * meters));
		Plugin.Log.LogInfo(string.Format("{0} Trace: fast move {1:0.#} m/s noted - {2}; {3}.", Tag, speed * meters, cause, detail));
	}

	/// <summary>
	/// Replaces pipes with slashes, strips angle brackets, then truncates to most characters.
	/// </summary>
	private static string Clean(string text, int most)
	{
		string cleaned = text.Replace("|", "/").Replace("<", "").Replace(">", "");
		if (cleaned.Length <= most)
		{
			return cleaned;
		}
		return cleaned.Substring(0, most);
	}

	/// <summary>
	/// Within Memory, weaker forces are ignored so the strongest recent force is kept. Each
	/// accepted force costs a stack walk.
	/// </summary>
	internal static void Forced(Vector3 force)
	{
		float size = force.magnitude;
		float now = Time.time;
		if (now - _forceAt <= Memory && size <= _force)
		{
			return;
		}
		// The one-second lookup window restarts at the first call after the previous window has
		// passed.
		if (now - _lookupSecond >= 1f)
		{
			_lookupSecond = now;
			_lookups = 0;
		}
		// Once six lookups are used in a window, further forces, even stronger ones, are not
		// recorded until the window restarts.
		if (_lookups >= MostLookups)
		{
			return;
		}
		_lookups++;
		_force = size;
		_forceAt = now;
		_forceBy = Caller();
	}

	internal static void ClimbStarted(Character me, Vector3 climbPos)
	{
		_climbAt = Time.time;
		_climbReach = Vector3.Distance(me.Center, climbPos);
	}

	/// <summary>First caller outside Character, this recorder and Harmony, as Type.Method.</summary>
	private static string Caller()
	{
		try
		{
			// Skips Caller and Forced themselves. The patch postfix classes are skipped by the
			// name check below, since their names start with FinalAscentTraceFast.
			StackTrace trace = new StackTrace(2, false);
			// At most 14 frames are inspected; past that the result is "unknown".
			for (int i = 0; i < trace.FrameCount && i < 14; i++)
			{
				MethodBase method = trace.GetFrame(i)?.GetMethod();
				Type type = method != null ? method.DeclaringType : null;
				if (type == null || type == typeof(Character) || type.Name.StartsWith("FinalAscentTraceFast", StringComparison.Ordinal))
				{
					continue;
				}
				if (type.Namespace != null && type.Namespace.StartsWith("HarmonyLib", StringComparison.Ordinal))
				{
					continue;
				}
				// For a nested type whose name begins with '<', the enclosing type's name is
				// reported instead.
				string owner = type.Name.StartsWith("<", StringComparison.Ordinal) && type.DeclaringType != null ? type.DeclaringType.Name : type.Name;
				return (owner + "." + method.Name).Replace("<", "").Replace(">", "").Replace("|", "/");
			}
		}
		catch (Exception)
		{
		}
		return "unknown";
	}
}

[HarmonyPatch(typeof(Character), "AddForce", new Type[] { typeof(Vector3), typeof(float), typeof(float) })]
internal static class FinalAscentTraceFastForce
{
	// The parameter named move is the force vector passed to AddForce.
	private static void Postfix(Character __instance, Vector3 move)
	{
		if (FinalAscentTraceFast.Armed && __instance != null && __instance == Character.localCharacter)
		{
			FinalAscentTraceFast.Forced(move);
		}
	}
}

[HarmonyPatch(typeof(Character), "AddForceToBodyPart")]
internal static class FinalAscentTraceFastBodyForce
{
	private static void Postfix(Character __instance, Vector3 wholeBodyForce)
	{
		if (FinalAscentTraceFast.Armed && __instance != null && __instance == Character.localCharacter)
		{
			FinalAscentTraceFast.Forced(wholeBodyForce);
		}
	}
}

[HarmonyPatch(typeof(CharacterClimbing), "StartClimbRpc")]
internal static class FinalAscentTraceFastClimb
{
	/// <summary>
	/// Reads CharacterClimbing's private character field to tell whether the climber is the local
	/// player.
	/// </summary>
	private static readonly AccessTools.FieldRef<CharacterClimbing, Character> Owner = AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

	private static void Prefix(CharacterClimbing __instance, Vector3 climbPos)
	{
		// Exceptions are swallowed so a failure here does not propagate into StartClimbRpc.
		try
		{
			Character local = Character.localCharacter;
			if (FinalAscentTraceFast.Armed && local != null && __instance != null && Owner(__instance) == local)
			{
				FinalAscentTraceFast.ClimbStarted(local, climbPos);
			}
		}
		catch (Exception)
		{
		}
	}
}
