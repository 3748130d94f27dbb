/*
 * Samples the local character every frame from Frame and every physics step from the ragdoll
 * patch, turning hip, camera, limb and grip movement into windowed figures that go to the log and
 * into one reusable StageTally. Frame gates everything on a marker file or the diagnosing chain.
 * When the gate fails it drops the open windows and closes the stage. Otherwise it always feeds
 * the stage tally and the standing and wall windows, while the rig, view, walking and air reports
 * run only with the marker file. All state is static, and each window's start time is -1 while
 * that window is idle. The same file also patches GoToSegment so a segment change reaches the
 * mod's stage, wall, biome and fog handlers, or on a chain build the next group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Diagnostics for finding the shakes and slides the player sees.

// Measures, in five second windows, how far the local character's hip moved
// while standing still, walking, hanging on a wall and falling, and tallies
// the results per stage.
static class FinalAscentDriftProbe
{
	const string Tag = "[FinalAscent]";
	/// <summary>
	/// Window and WallWindow are seconds per sample window, ViewWindow is the camera report's
	/// window, and Every and AirEvery are the least seconds between two log lines of one kind.
	/// </summary>
	const float Window = 5f;
	const float Every = 20f;
	/// <summary>
	/// Hip rigidbody speed in m/s below which a grounded, idle character counts as standing still.
	/// </summary>
	const float StillHip = 0.2f;
	const float ViewWindow = 10f;
	const float WallWindow = 5f;
	const float AirEvery = 10f;
	/// <summary>
	/// Least physics samples the airborne bins must hold before Air prints them.
	/// </summary>
	const int AirLeast = 250;
	/// <summary>
	/// Seconds after which an open stage tally is closed and a fresh one opened for the same stage.
	/// </summary>
	const float StagePart = 180f;

	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// -1 means the marker file has not been looked for yet, 0 means off and 1 means on; once set
	/// it is kept for the session.
	/// </summary>
	static int _on = -1;
	/// <summary>
	/// Each of these start times is -1 while no window is open.
	/// </summary>
	static float _since = -1f;
	static float _walkSince = -1f;
	static float _wallSince = -1f;

	// Airborne steps by magnitude in local ULP.
	static readonly int[,] AirBins = new int[3, 7];
	static float _viewSince = -1f;
	static readonly StageTally Stage = new StageTally();

	/// <summary>
	/// True only with the marker file, not for the diagnosing chain; the physics step patch checks
	/// this alone.
	/// </summary>
	internal static bool On => _on == 1;

	internal static void Frame()
	{
		if (_on < 0)
		{
			var folder = FinalAscentStore.Folder;
			// The marker file is looked up only on the first call, so creating or deleting it
			// later changes nothing; a null folder turns the probe off.
			_on = folder != null && System.IO.File.Exists(System.IO.Path.Combine(folder, "buildprobe.txt")) ? 1 : 0;
		}
		var me = Character.localCharacter;
		// Any missing character part, an inactive ascent or a running build counts as leaving, so
		// no window spans a build or a character swap.
		if (!(_on == 1 || (Plugin.Diagnosing && FinalAscentChain.Active)) || me == null || me.data == null || me.input == null || !FinalAscent.Active || FinalAscentBuilder.Building)
		{
			_viewSince = -1f;
			_since = -1f;
			_wallSince = -1f;
			FinalAscentJitterProbe.Live = false;
			// Does nothing when no stage tally is open.
			StageEnd("left");
			return;
		}
		// The jitter probe follows only the diagnosing chain, whatever the marker file says.
		FinalAscentJitterProbe.Live = Plugin.Diagnosing && FinalAscentChain.Active;
		StageTrack(me);
		if (_on == 1) { TellRig(me); View(me); Walking(me); Air(me); }
		Wall(me);
		Standing(me);
	}

	static Rigidbody HipRig(Character me)
	{
		Bodypart hip = null;
		me.refs.ragdoll?.partDict?.TryGetValue(BodypartType.Hip, out hip);
		// Null when there is no ragdoll, no part dictionary or no hip part.
		return hip != null ? hip.Rig : null;
	}
	static bool _toldRig;

	// Reports the hip rig's interpolation and the fixed step once.
	static void TellRig(Character me)
	{
		// Retried every frame until a hip rig exists, then printed once for the session.
		if (_toldRig) return;
		var rig = HipRig(me);
		if (rig == null) return;
		_toldRig = true;
		Plugin.Log.LogInfo(Tag + " Drift probe: hip rig interpolation " + rig.interpolation + ", fixed step " +
			(Time.fixedDeltaTime * 1000f).ToString("F1") + " ms, catch-up limit " +
			(Time.maximumDeltaTime * 1000f).ToString("F0") + " ms.");
	}

	static void Standing(Character me)
	{
		var rig = HipRig(me);
		// Still means grounded, not climbing, dead, warping or sprinting, a stick length under 0.1
		// and a hip rigidbody slower than 0.2 m/s.
		bool still = me.data.isGrounded && !me.data.isClimbing && !me.data.dead && !me.warping
			&& me.input.movementInput.sqrMagnitude < 0.01f && !me.data.isSprinting && rig != null
			&& rig.linearVelocity.magnitude < StillHip;
		Vector3 hip = me.Center;
		// Leaving stillness drops the partial window, so only full five second stretches are ever
		// measured.
		if (!still) { _since = -1f; return; }

		float now = Time.time;
		// The first still frame only records where the hip is.
		if (_since < 0f) { _since = now; _from = hip; return; }
		if (now - _since < Window) return;

		Vector3 delta = hip - _from;
		// Only horizontal slide counts, since y is logged on its own; for example 0.02 m over 5 s
		// prints as 2.00 cm and 0.40 cm/s.
		Vector3 flat = new Vector3(delta.x, 0f, delta.z);
		float span = now - _since;
		Stage.Stand(flat.magnitude, span, hip);
		// The next window starts where this one ended, so a long stand gives back-to-back windows.
		_since = now;
		_from = hip;
		// The stage tally gets every window, but the log line needs the marker file and at most
		// one line per 20 s.
		if (_on != 1 || now < _nextAt) return;
		_nextAt = now + Every;
		Plugin.Log.LogInfo(Tag + " Drift probe: standing " + span.ToString("F1") + "s, hip slid " +
			(flat.magnitude * 100f).ToString("F2") + " cm (" + (flat.magnitude / span * 100f).ToString("F2") + " cm/s), y " +
			(delta.y * 100f).ToString("+0.00;-0.00") + " cm at (" + hip.x.ToString("F0") + " / " + hip.y.ToString("F0") + " / " +
			hip.z.ToString("F0") + "), " + hip.magnitude.ToString("F0") + " from the origin, ground normal y " +
			me.data.groundNormal.y.ToString("F2") + ", fps " + (1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)).ToString("F0") + ".");
	}
	static Vector3 _from;
	static float _nextAt;

	// While walking, averages the character's speed along the input and
	// sideways to it.
	static float _walkSide, _walkAlong;
	static int _walkSteps;
	static float _walkNextAt;

	static void Walking(Character me)
	{
		var stick = me.input.movementInput;
		// A stick length of at least 0.5 counts as walking; anything else closes the averaging
		// window.
		if (!(me.data.isGrounded && !me.data.isClimbing && !me.data.dead && !me.warping && stick.sqrMagnitude >= 0.25f))
		{
			_walkSince = -1f;
			return;
		}
		var want = me.data.lookDirection_Flat * stick.y + me.data.lookDirection_Right * stick.x;
		want.y = 0f;
		// Skips the frame when the look vectors cancel and there is no direction to compare
		// against.
		if (want.sqrMagnitude < 0.0001f) return;
		want.Normalize();
		var vel = me.data.avarageVelocity;
		vel.y = 0f;
		float along = Vector3.Dot(vel, want);
		// along is the signed speed toward the input and side the remainder; with the input along
		// +z and a flat velocity of (0.3, 0, 2), along is 2 and side is 0.3.
		var side = vel - along * want;
		float now = Time.time;
		if (_walkSince < 0f)
		{
			_walkSince = now;
			_walkSide = _walkAlong = 0f;
			_walkSteps = 0;
		}
		_walkSide += side.magnitude;
		_walkAlong += along;
		// Plain per-frame averages, not weighted by frame time.
		_walkSteps++;
		// Past five seconds the window keeps gathering until the 20 s throttle allows a line, so a
		// printed window can be longer than Window.
		if (now - _walkSince < Window || now < _walkNextAt) return;
		_walkNextAt = now + Every;
		Plugin.Log.LogInfo(Tag + " Drift probe walking: along " + (_walkAlong / _walkSteps * 100f).ToString("F0") + " cm/s, sideways " +
			(_walkSide / _walkSteps * 100f).ToString("F1") + " cm/s over " + (now - _walkSince).ToString("F1") + "s at " +
			me.Center.magnitude.ToString("F0") + " from the origin.");
		// Opens a fresh window on the next walking frame.
		_walkSince = -1f;
	}

	// While hanging still on a wall, compares how far the hip and the grip
	// point moved. Printed with the climb hold's step count and the slippy
	// value.
	static Vector3 _wallHip, _wallPoint;
	static int _wallHolds;

	static void Wall(Character me)
	{
		var d = me.data;
		// climbPos is the point the character is stuck to.
		bool holding = d.isClimbing && !d.dead && !me.warping && me.input.movementInput.sqrMagnitude < 0.0001f
			&& d.currentClimbHandle == null && me.refs.climbing != null
			&& me.refs.climbing.playerSlide.sqrMagnitude < 0.000001f;
		if (!holding) { _wallSince = -1f; return; }

		float now = Time.time;
		// The first holding frame stores the hip, the grip point and the climb hold counter as the
		// baseline.
		if (_wallSince < 0f) { _wallSince = now; _wallHip = me.Center; _wallPoint = d.climbPos; _wallHolds = FinalAscentClimbHold.Holds; return; }
		float span = now - _wallSince;
		if (span < WallWindow) return;

		var hipMoved = me.Center - _wallHip;
		var pointMoved = d.climbPos - _wallPoint;
		Stage.Wall(pointMoved.magnitude, hipMoved.magnitude, span);
		// Without the marker file the window only feeds the stage tally and is rebased.
		if (_on != 1) { _wallSince = now; _wallHip = me.Center; _wallPoint = d.climbPos;
			return; }
		// The hold figure is how many climb hold steps ran during this window, and the ulp is
		// taken at the hip's largest coordinate.
		Plugin.Log.LogInfo(Tag + " Drift probe wall: still " + span.ToString("F1") + "s, hip moved " +
			(hipMoved.magnitude * 100f).ToString("F2") + " cm (y " + (hipMoved.y * 100f).ToString("+0.00;-0.00") + "), grip point " +
			(pointMoved.magnitude * 100f).ToString("F2") + " cm (" + (pointMoved.magnitude / span * 100f).ToString("F2") + " cm/s), " +
			"climb hold " + (FinalAscentClimbHold.Holds - _wallHolds) + " steps, slippy " + d.slippy.ToString("F2") + ", modifier " +
			(d.climbMod != null ? d.climbMod.name : "none") + ", at " + me.Center.magnitude.ToString("F0") + " from the origin " +
			"(ulp " + (FinalAscentClimbHold.Ulp(FinalAscentClimbHold.Largest(me.Center)) * 1000f).ToString("F2") + " mm).");
		// Rebased after every window, so each line covers five fresh seconds of holding.
		_wallSince = now; _wallHip = me.Center; _wallPoint = d.climbPos;
		_wallHolds = FinalAscentClimbHold.Holds;
	}

	// The hip's per-step world motion in its own float steps while airborne.
	// A float position steps once per representable magnitude, so this counts
	// how many steps each fixed step actually moved the rigidbody.
	internal static void AirStep(Character me)
	{
		var d = me.data;
		var rig = HipRig(me);
		// Any kind of climbing, a handle, death or warping counts as not airborne.
		bool air = rig != null && !d.isGrounded && !d.isClimbing && !d.isRopeClimbing && !d.isVineClimbing
			&& !d.dead && !me.warping && d.currentClimbHandle == null;
		// Clearing _airHave makes the next airborne step only a baseline, so no sample spans a
		// landing or a climb.
		if (!air) { _airHave = false; return; }
		var now = rig.position;
		if (_airHave)
		{
			for (int a = 0; a < 3; a++)
			{
				float span = FinalAscentClimbHold.Ulp(Mathf.Max(Mathf.Abs(now[a]), Mathf.Abs(_airLast[a])));
				// The step size is the ulp of the larger of the old and new coordinate; with a 0.5
				// mm ulp, a 2 mm move on one axis is 4 steps.
				float steps = span > 0f ? Mathf.Abs(now[a] - _airLast[a]) / span : 0f;
				AirBins[a, Bin(steps)]++;
			}
			// One sample per fixed step, covering all three axes.
			_airSteps++;
		}
		_airHave = true;
		_airLast = now;
	}

	// Exact small counts, then buckets.
	static int Bin(float steps)
	{
		int whole = Mathf.RoundToInt(steps);
		// Rounds first, so 3.4 goes to bin 3, 7.6 rounds to 8 and goes to bin 5, and anything from
		// 32 up goes to bin 6.
		return whole <= 3 ? whole : whole < 8 ? 4 : whole < 32 ? 5 : 6;
	}

	static int _airSteps;
	static float _airNextAt;
	static bool _airHave;
	static Vector3 _airLast;

	static void Air(Character me)
	{
		// Bins keep filling until there are 250 samples and 10 s have passed since the last
		// report.
		if (_airSteps < AirLeast || Time.time < _airNextAt) return;
		_airNextAt = Time.time + AirEvery;
		var hip = me.Center;
		string Row(int axis) => AirBins[axis, 0] + "/" + AirBins[axis, 1] + "/" + AirBins[axis, 2] + "/" + AirBins[axis, 3] + "/" +
			AirBins[axis, 4] + "/" + AirBins[axis, 5] + "/" + AirBins[axis, 6];
		Plugin.Log.LogInfo(Tag + " Drift probe air: " + _airSteps + " steps, hip step in ULP 0/1/2/3/4-7/8-31/32+ - x " + Row(0) +
			", y " + Row(1) + ", z " + Row(2) + "; ulp x " + (FinalAscentClimbHold.Ulp(hip.x) * 1000f).ToString("F3") +
			" y " + (FinalAscentClimbHold.Ulp(hip.y) * 1000f).ToString("F3") +
			" z " + (FinalAscentClimbHold.Ulp(hip.z) * 1000f).ToString("F3") + " mm, " + hip.magnitude.ToString("F0") + " from the origin.");
		// Every report starts the counts over.
		System.Array.Clear(AirBins, 0, AirBins.Length);
		_airSteps = 0;
	}

	// Largest offset per physics step between a limb's transform and its
	// rigidbody.
	static double _limbSum;
	static float _limbMost;
	static int _limbSteps;

	internal static void LimbStep(CharacterRagdoll ragdoll)
	{
		// The worst offset of any part in this step; a step with no usable parts adds 0.
		float worst = 0f;
		foreach (var part in ragdoll.partList)
		{
			if (part == null || part.Rig == null) continue;
			float d = (part.transform.position - part.Rig.position).magnitude;
			if (d > worst) worst = d;
		}
		_limbSum += worst;
		if (worst > _limbMost) _limbMost = worst;
		_limbSteps++;
	}

	// The camera's smoothness against the torso, with slow frames and the
	// limb offset, over ten second windows.
	static void View(Character me)
	{
		float now = Time.time;
		// Window start snapshots the camera hold counters and clears the limb sums, so the logged
		// limb figures cover this window only.
		if (_viewSince < 0f)
		{
			_viewSince = now; _viewFrames = 0; _camHave = 0;
			_d2Sum = 0; _d2Most = 0f; _d2Count = 0; _camStuck = 0; _slow = 0; _slowMost = 0f;
			_holdFrames = FinalAscentCameraHold.Frames; _holdResyncs = FinalAscentCameraHold.Resyncs;
			_limbSum = 0; _limbMost = 0f; _limbSteps = 0;
		}
		_viewFrames++;
		// On the unscaled clock.
		float dt = Time.unscaledDeltaTime;
		// A frame counts as slow when its unscaled time exceeds the physics catch-up limit.
		if (dt > Time.maximumDeltaTime) { _slow++; if (dt > _slowMost) _slowMost = dt; }

		var cam = MainCamera.instance;
		Vector3 torso = me.Center;
		if (cam != null && !me.data.dead && !me.warping)
		{
			Vector3 p = cam.transform.position;
			// A camera jump of more than 5 m between frames drops the history rather than counting
			// as a shake.
			if (_camHave > 0 && (p - _cam1).sqrMagnitude > 25f) _camHave = 0;
			if (_camHave >= 2)
			{
				// Second difference of three camera positions: steady motion 0, 0.1, 0.2 gives 0,
				// while 0, 0.1, 0.25 gives 0.05 m, logged as 50 mm.
				float d2 = (p - _cam1 - (_cam1 - _cam2)).magnitude;
				_d2Sum += d2; if (d2 > _d2Most) _d2Most = d2; _d2Count++;
			}
			// Counts frames where the camera stayed exactly where it was although the torso moved.
			if (_camHave >= 1 && p == _cam1 && torso != _torso1) _camStuck++;
			_cam2 = _cam1; _cam1 = p; _torso1 = torso;
			// History is capped at two earlier positions.
			_camHave = Mathf.Min(_camHave + 1, 2);
		}
		else _camHave = 0;

		float span = now - _viewSince;
		if (span < ViewWindow) return;
		Plugin.Log.LogInfo(Tag + " Drift probe view: " + span.ToString("F1") + "s, " + _viewFrames + " frames, camera 2nd diff mean " +
			(_d2Count > 0 ? _d2Sum / _d2Count * 1000.0 : 0.0).ToString("F2") + " mm max " + (_d2Most * 1000f).ToString("F2") +
			" mm, camera stood while the torso moved " + _camStuck + "x, camera hold " + (FinalAscentCameraHold.Frames - _holdFrames) +
			" frames (" + (FinalAscentCameraHold.Resyncs - _holdResyncs) + " resyncs), limb offset after reset mean " +
			(_limbSteps > 0 ? _limbSum / _limbSteps * 1000.0 : 0.0).ToString("F2") + " mm max " + (_limbMost * 1000f).ToString("F2") +
			" mm over " + _limbSteps + " steps, " +
			"frames over " + (Time.maximumDeltaTime * 1000f).ToString("F0") + " ms " + _slow + " (worst " + (_slowMost * 1000f).ToString("F0") + " ms), at (" +
			torso.x.ToString("F0") + " / " + torso.y.ToString("F0") + " / " + torso.z.ToString("F0") + "), " + torso.magnitude.ToString("F0") + " from the origin.");
		// The next frame opens a new window.
		_viewSince = -1f;
	}

	static int _viewFrames;
	static int _camHave;
	static Vector3 _cam1, _cam2, _torso1;
	static double _d2Sum;
	static float _d2Most;
	static int _d2Count;
	static int _camStuck;
	static int _slow;
	static float _slowMost;
	static int _holdFrames, _holdResyncs;

	// Opens a tally per stage, closes it when the stage changes or after a
	// part's length, and feeds it the frame's largest coordinate and hold
	// strength.
	static void StageTrack(Character me)
	{
		// Nothing is tracked until the map handler exists.
		if (Zorro.Core.Singleton<MapHandler>.Instance == null) return;
		var stage = FinalAscentSegments.CurrentStage;
		int key = FinalAscentSegments.KeyOf(stage);
		// A stage change or 180 s in one tally closes it, and the block below reopens one in the
		// same frame.
		if (Stage.Open && Stage.Key != key) StageEnd("next stage");
		else if (Stage.Open && Time.time - Stage.Since >= StagePart) StageEnd("part");
		if (!Stage.Open)
		{
			// Falls back to the segment number when no mod stage is current.
			string name = stage != null ? stage.Kind.ToString() : "segment " + ((int)MapHandler.CurrentSegmentNumber).ToString();
			Stage.Start(key, name);
			FinalAscentJitterProbe.Begin(key, name);
		}
		var hip = me.Center;
		// Each frame widens the tally's range of largest coordinate and hold strength and counts
		// slow frames.
		Stage.Frame(FinalAscentClimbHold.Largest(hip), FinalAscentStandHold.BuilderRamp(hip), Time.unscaledDeltaTime);
	}

	static void StageEnd(string why)
	{
		if (!Stage.Open) return;
		FinalAscentJitterProbe.End(why);
		// Close gives null for a tally shorter than 5 s or one never fed a frame, and then nothing
		// is logged.
		var line = Stage.Close(Time.time);
		if (line != null) Plugin.Log.LogInfo(Tag + " Drift probe stage " + line + " (" + why + ").");
	}

	// Per-stage tally of the probe's windows and the holds' counters.
	internal sealed class StageTally
	{
		/// <summary>
		/// Key and the counter snapshots decide when a tally ends and what it reports.
		/// </summary>
		internal bool Open;
		internal int Key;
		string _name;
		float _start;
		float _largeLow, _largeHigh, _strongLow, _strongHigh;
		float _standSeconds, _standSlid, _standWorst;
		Vector3 _standWorstAt;
		int _standWindows;
		float _wallSeconds, _wallGrip, _wallHip, _wallWorst;
		int _wallWindows;
		int _slow;
		float _slowMost;
		int _holds, _pushSkips, _climbHolds, _camFrames, _camResyncs;

		internal float Since => _start;

		internal void Start(int key, string name)
		{
			Open = true; Key = key; _name = name; _start = Time.time;
			// The MaxValue low marks are replaced by the first Frame; Close treats one still at
			// MaxValue as never fed.
			_largeLow = float.MaxValue; _largeHigh = 0f;
			_strongLow = float.MaxValue; _strongHigh = 0f;
			_standSeconds = _standSlid = _standWorst = 0f; _standWorstAt = Vector3.zero; _standWindows = 0;
			_wallSeconds = _wallGrip = _wallHip = _wallWorst = 0f; _wallWindows = 0;
			_slow = 0; _slowMost = 0f;
			// Global hold counters are snapshotted so Close reports only what happened while this
			// tally was open.
			_holds = FinalAscentStandHold.Holds; _pushSkips = FinalAscentStandHold.PushSkips;
			_climbHolds = FinalAscentClimbHold.Holds;
			_camFrames = FinalAscentCameraHold.Frames; _camResyncs = FinalAscentCameraHold.Resyncs;
		}

		internal void Frame(float largest, float strength, float dt)
		{
			_largeLow = Mathf.Min(_largeLow, largest); _largeHigh = Mathf.Max(_largeHigh, largest);
			_strongLow = Mathf.Min(_strongLow, strength); _strongHigh = Mathf.Max(_strongHigh, strength);
			if (dt > Time.maximumDeltaTime) { _slow++; _slowMost = Mathf.Max(_slowMost, dt); }
		}

		internal void Stand(float slid, float span, Vector3 at)
		{
			if (!Open || span <= 0f) return;
			_standSeconds += span; _standSlid += slid; _standWindows++;
			// Worst is the highest slide rate of any single window, with the hip position where it
			// happened.
			if (slid / span > _standWorst) { _standWorst = slid / span; _standWorstAt = at; }
		}

		internal void Wall(float grip, float hip, float span)
		{
			if (!Open || span <= 0f) return;
			_wallSeconds += span; _wallGrip += grip; _wallHip += hip; _wallWindows++;
			_wallWorst = Mathf.Max(_wallWorst, grip / span);
		}

		internal string Close(float now)
		{
			// Marked closed before the length check, so even a dropped tally is closed.
			Open = false;
			float span = now - _start;
			if (span < 5f || _largeLow == float.MaxValue) return null;
			return Format(_name, Key, span, _largeLow, _largeHigh, _strongLow, _strongHigh,
				_standSeconds, _standSlid, _standWorst, _standWorstAt, _standWindows,
				_wallSeconds, _wallGrip, _wallHip, _wallWorst, _wallWindows,
				FinalAscentStandHold.Holds - _holds, FinalAscentStandHold.PushSkips - _pushSkips,
				FinalAscentClimbHold.Holds - _climbHolds, FinalAscentCameraHold.Frames - _camFrames,
				FinalAscentCameraHold.Resyncs - _camResyncs, _slow, _slowMost, Time.maximumDeltaTime);
		}
	}

	// Builds the per-stage line; SelfTest checks its wording.
	internal static string Format(string name, int key, float seconds, float largeLow, float largeHigh,
		float strongLow, float strongHigh,
		float standSeconds, float standSlid, float standWorst, Vector3 standWorstAt, int standWindows,
		float wallSeconds, float wallGrip, float wallHip, float wallWorst, int wallWindows,
		int holds, int pushSkips, int climbHolds, int camFrames, int camResyncs, int slow, float slowMost, float limit)
	{
		// Invariant culture keeps the decimal point fixed, so SelfTest can match the text.
		string F(float v, string f) => v.ToString(f, Inv);
		// Mean rate is total metres over total seconds in cm/s, or "-" when no window was
		// recorded.
		string Cm(float metres, float span) => span > 0f ? F(metres / span * 100f, "F2") : "-";
		return name + " (key " + key + "): " + F(seconds, "F0") + " s, largest coordinate " + F(largeLow, "F0") + ".." + F(largeHigh, "F0")
			+ " (float step up to " + F(FinalAscentClimbHold.Ulp(largeHigh) * 1000f, "F2") + " mm), hold strength "
			+ F(strongLow, "F2") + "-" + F(strongHigh, "F2")
			+ "; standing " + F(standSeconds, "F0") + " s in " + standWindows + " windows, slid " + Cm(standSlid, standSeconds)
			+ " cm/s mean, worst " + F(standWorst * 100f, "F2") + " cm/s at (" + F(standWorstAt.x, "F0") + " / "
			+ F(standWorstAt.y, "F0") + " / " + F(standWorstAt.z, "F0")
			+ "); wall still " + F(wallSeconds, "F0") + " s in " + wallWindows + " windows, grip "
			+ Cm(wallGrip, wallSeconds) + " cm/s mean, worst " + F(wallWorst * 100f, "F2") + " cm/s, hip " + Cm(wallHip, wallSeconds)
			+ " cm/s; stand hold " + holds + " steps (" + pushSkips + " paused by pushes), climb hold " + climbHolds + " steps, camera hold "
			+ camFrames + " frames (" + camResyncs + " resyncs); frames over " + F(limit * 1000f, "F0") + " ms " + slow
			+ " (worst " + F(slowMost * 1000f, "F0") + " ms)";
	}

	internal static List<string> SelfTest()
	{
		// The wall seconds here are Every, 20; stand 0.5 m over 50 s gives 1.00 cm/s, grip 0.04 m
		// over 20 s gives 0.20 cm/s and worst 0.003 m/s gives 0.30 cm/s.
		var line = Format("Gloom", 115, 300f, 980f, 4952f, 0f, 1f, 50f, 0.5f, 0.02f, new Vector3(1, 1500, 4500), 10,
			Every, 0.04f, 0.1f, 0.003f, 4, 3000, 30, 120, 9000, 2, 31, 0.092f, 0.05f);
		bool labelled = line.Contains("largest coordinate 980..4952 (float step up to 0.49 mm)")
			&& line.Contains("slid 1.00 cm/s mean, worst 2.00 cm/s at (1 / 1500 / 4500)")
			&& line.Contains("grip 0.20 cm/s mean, worst 0.30 cm/s")
			&& line.Contains("frames over 50 ms 31 (worst 92 ms)");
		// Returns one line, prefixed "ok " when all four expected fragments appear and "FAIL "
		// otherwise.
		return new List<string> { (labelled ? "ok " : "FAIL ") + "drift probe: stage line -> " + line };
	}
}

// Per physics step samples for the local character: the jitter probe's, and
// the drift probe's limb offset and airborne steps.
[HarmonyPatch(typeof(CharacterRagdoll), "FixedUpdate")]
static class FinalAscentDriftProbeStep
{
	static bool _failed;

	/// <summary>
	/// Harmony fills ___character from the ragdoll's private character field.
	/// </summary>
	static void Postfix(CharacterRagdoll __instance, Character ___character)
	{
		// The jitter sample comes first and is not stopped by a drift failure.
		if (FinalAscentJitterProbe.Live && ___character != null && ___character.IsLocal)
			FinalAscentJitterProbe.StepSample(__instance, ___character);
		if (_failed || !FinalAscentDriftProbe.On || ___character == null || !___character.IsLocal
			|| !FinalAscent.Active || FinalAscentBuilder.Building) return;
		try
		{
			FinalAscentDriftProbe.LimbStep(__instance);
			FinalAscentDriftProbe.AirStep(___character);
		}
		catch (Exception e)
		{
			// After the first exception, drift sampling stays off for the session, so only one
			// warning is logged.
			_failed = true;
			Plugin.Log.LogWarning("[FinalAscent] Drift probe step off: " + e.GetType().Name + ": " + e.Message);
		}
	}
}

// Hands a segment change over to the mod's stages.
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GoToSegment))]
static class FinalAscentGoToSegmentPatch
{
	/// <summary>
	/// -1 until the first segment change while the ascent is active.
	/// </summary>
	internal static float TransitionStart = -1f;

	static void Prefix(Segment s)
	{
		if (!FinalAscent.Active) return;

		// The zone-change clock, on real time.
		TransitionStart = Time.realtimeSinceStartup;
		Plugin.Log.LogInfo($"[FinalAscent] GoToSegment({s}) requested.");

		if (FinalAscentBuilder.ChainBuild)
		{
			EnterGroup(s);
			return;
		}

		// The group being left is the target segment minus one, and it hands over its parent and
		// walls.
		int destinationGroup = (int)s - 1;
		FinalAscentSegments.HandOverSegmentParent(destinationGroup);
		// The published stage key is the segment number times 16, so segment 2 gives 32.
		FinalAscentRoom.PublishStage((int)s * 16, true);
		FinalAscentSegments.WallsOnSegmentLeave(destinationGroup);
		FinalAscentSegments.WallsOnSegmentEnter((int)s);
		FinalAscentBiomes.LeaveSegment(s);
		FinalAscentAmbience.OnSegmentEntered(s);
		FinalAscentCampfireFood.AfterSegment();
		// Alpine uses the Alpine offset, Caldera and The Kiln the Volcano one, and every other
		// segment the Tropics one.
		var demoBiome = s switch
		{
			Segment.Alpine => Biome.BiomeType.Alpine,
			Segment.Caldera or Segment.TheKiln => Biome.BiomeType.Volcano,
			_ => Biome.BiomeType.Tropics,
		};
		FinalAscentBuilder.HeightFog.SetLift(
			FinalAscentBuilder.Offsets.TryGetValue(demoBiome, out var lift) ? lift.y : 0f,
			s.ToString());
	}

	// On a chain build, a segment change past the current one enters the next
	// group: the segment parent, stage, walls, biomes, copies, parking,
	// ambience and fog lift all move on to its first stage.
	static void EnterGroup(Segment s)
	{
		int current = (int)MapHandler.CurrentSegmentNumber;
		int nextGroup = current + 1;
		var stage = FinalAscentSegments.FirstOf(nextGroup);
		// At segment 1, GoToSegment(2) enters group 2, and so does GoToSegment(4), since only one
		// group is entered per call; a target at or below the current segment, or a group with no
		// first stage, changes nothing.
		if ((int)s <= current || stage == null)
		{
			Plugin.Log.LogInfo($"[FinalAscent]   Builder: no group change ({s} at segment {current}).");
			return;
		}

		FinalAscentSegments.HandOverSegmentParent(nextGroup - 1);
		FinalAscentRoom.PublishStage(FinalAscentSegments.KeyOf(stage), true);
		FinalAscentSegments.WallsOnSegmentLeave(nextGroup - 1);
		FinalAscentSegments.WallsOnSegmentEnter(nextGroup);
		FinalAscentBiomes.EnterGroup(nextGroup);
		FinalAscentCopies.EnterStage(stage);
		FinalAscentParking.ApplyLater(stage, "group change");
		FinalAscentAmbience.OnSegmentEntered((Segment)(byte)nextGroup);
		FinalAscentCampfireFood.AfterSegment();
		FinalAscentBuilder.HeightFog.SetLift(stage.Offset.y, stage.Kind.ToString());
		// Reaching The Kiln also marks the peak as spawned.
		if (s == Segment.TheKiln) FinalAscentSegments.PeakSpawned = true;

		FinalAscentSegments.AfterGroupEntered(stage, s);
		Plugin.Log.LogInfo($"[FinalAscent]   Builder: group {nextGroup} starts with {stage.Kind}.");
	}
}
