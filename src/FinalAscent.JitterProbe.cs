/*
 * Records how steady the local player's camera and body stay over a session. Harmony postfixes
 * pass camera moves, finished frames, ground-check sample counts and the end screen to
 * FinalAscentJitterProbe, and FinalAscentJitterTimeline gathers per-window statistics into a CSV
 * file in the session folder. The timeline opens its file on the first Stage call, starts a run
 * there, and writes one row from Frame after Window seconds of unscaled time, on each later stage
 * change, and from Left. Every row ends with Reset, so the shared static histograms, counters and
 * event list cover exactly one window. Any exception in the timeline stops it for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

namespace TrueFinalAscent;

// Player camera and foot stillness over a whole session.

/// <summary>
/// Hooks: CharacterCam marks that the camera moved; LateUpdate samples the finished frame;
/// MenuWindow.Open writes the run overview when the end screen opens.
/// </summary>
[HarmonyPatch(typeof(MainCameraMovement), "CharacterCam")]
internal static class FinalAscentJitterProbeCam
{
    /// <summary>
    /// Live is checked first, so when the probe is off each CharacterCam call costs only one bool
    /// read.
    /// </summary>
    private static void Postfix()
    {
        if (FinalAscentJitterProbe.Live)
        {
            FinalAscentJitterProbe.CameraMoved();
        }
    }
}

[HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
internal static class FinalAscentJitterProbeView
{
    /// <summary>
    /// As a postfix this runs after the game's own LateUpdate body, so the sample is taken once
    /// that method's work for the frame is done.
    /// </summary>
    private static void Postfix(MainCameraMovement __instance)
    {
        if (FinalAscentJitterProbe.Live)
        {
            FinalAscentJitterProbe.FrameSample(__instance);
        }
    }
}

[HarmonyPatch(typeof(MenuWindow), "Open")]
internal static class FinalAscentJitterProbeEnd
{
    // When the end screen opens.
    private static void Postfix(MenuWindow __instance)
    {
        // Open fires for every menu window, but only EndScreen instances trigger the overview, and
        // the try/catch keeps a failure from escaping into the game's Open call.
        if (FinalAscentJitterProbe.Live && __instance is EndScreen)
        {
            try { FinalAscentJitterProbe.RunEnd("end screen"); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Jitter overview failed: {ex.Message}"); }
        }
    }
}

// --- timeline ------------------------------------------------------------

/// <summary>
/// Counts the local character's ground samples around each ground check evaluation and hands
/// them to the probe. Any failure switches the hook off for the rest of the session.
/// </summary>
[HarmonyPatch(typeof(CharacterMovement), "EvaluateGroundChecks")]
[HarmonyPriority(Priority.Last)]
internal static class FinalAscentJitterProbeGround
{
    /// <summary>
    /// Read as a plain ICollection below, so only the element count matters, not the element type.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Samples =
        AccessTools.Field(typeof(CharacterMovement), "groundSamples");
    /// <summary>
    /// Read once in the prefix and again in the postfix.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterMovement, Character> Who =
        AccessTools.FieldRefAccess<CharacterMovement, Character>("character");
    /// <summary>
    /// Set by Off after the first exception; from then on both hooks return at once.
    /// </summary>
    private static bool _off;

    /// <summary>
    /// Harmony skips this patch entirely when Prepare returns false, so a missing private field
    /// never reaches the hooks.
    /// </summary>
    private static bool Prepare() => Samples != null && AccessTools.Field(typeof(CharacterMovement), "character") != null;

    /// <summary>
    /// __state carries the pre-call sample count to the postfix; -1 means skip, which happens when
    /// off, when the probe is not live, or for a non-local character.
    /// </summary>
    private static void Prefix(CharacterMovement __instance, out int __state)
    {
        __state = -1;
        if (_off || !FinalAscentJitterProbe.Live) return;
        try
        {
            Character who = Who(__instance);
            if (who != null && who.IsLocal)
            {
                // A value that is not an ICollection still yields 0 rather than -1, so the postfix
                // reports the evaluation anyway.
                __state = Samples.GetValue(__instance) is System.Collections.ICollection sampled
                    ? sampled.Count : 0;
            }
        }
        catch (Exception ex) { Off(ex); }
    }

    /// <summary>
    /// Priority.Last runs this after other postfixes on EvaluateGroundChecks; it passes the
    /// character and the count captured before the call.
    /// </summary>
    private static void Postfix(CharacterMovement __instance, int __state)
    {
        // Live is not rechecked here, so an evaluation whose prefix captured a count is always
        // reported, while _off is rechecked in case the prefix failed.
        if (_off || __state < 0) return;
        try { FinalAscentJitterProbe.Evaluated(Who(__instance), __state); }
        catch (Exception ex) { Off(ex); }
    }

    /// <summary>
    /// Once _off is set both hooks return before reaching Off again, so the warning is logged once.
    /// </summary>
    private static void Off(Exception ex)
    {
        _off = true;
        Plugin.Log.LogWarning($"[FinalAscent] Jitter probe ground check failed and stays off - {ex.GetType().Name}: {ex.Message}");
    }
}

internal static class FinalAscentJitterTimeline
{
    private const string Tag = "[FinalAscent]";
    internal const string FileName = "jitter-timeline.csv";
    /// <summary>
    /// Unscaled seconds after which Frame closes the current row.
    /// </summary>
    internal const float Window = 2f;
    // Camera, right hand, head, nearest limb.
    internal const int Cam = 0, Hand = 1, Head = 2, Limb = 3;
    private const int Metrics = 4;
    /// <summary>
    /// Filter time constant in seconds; per step alpha = dt / SlideTau, so a 0.02 s fixed step
    /// gives 0.04.
    /// </summary>
    private const float SlideTau = 0.5f;
    /// <summary>
    /// Metres of hip travel between two polls that log a jump event; compared squared to avoid a
    /// square root.
    /// </summary>
    private const float Jump = 5f;
    /// <summary>
    /// Seconds between Rigidbody censuses, used only when no profiler counter was found.
    /// </summary>
    private const float CensusEvery = 10f;
    /// <summary>
    /// Column order must match the Append order in Write and Probe; SelfTest checks only that the
    /// names are unique.
    /// </summary>
    internal const string Header = "run,unscaled_s,run_s,stage_key,stage,x,y,z,abs_height,largest,"
        + "float_step_mm,stand_share,walk_share,climb_share,air_share,flown_share,event_share,"
        + "stand_cam_p50,stand_cam_p95,stand_hand_p50,stand_hand_p95,stand_head_p50,stand_head_p95,"
        + "stand_limb_p50,stand_limb_p95,all_cam_p50,all_cam_p95,all_hand_p50,all_hand_p95,"
        + "all_head_p50,all_head_p95,all_limb_p50,all_limb_p95,stand_s,slide_cm_s,hold_moved_pct,"
        + "hold_shift_p50_mm_s,solver_pct,solver_ab,standhold_ab,frame_p50_ms,frame_p95_ms,"
        + "fixed_per_frame_mean,fixed_per_frame_max,active_bodies,pushed_steps,root_dist_m,"
        + "reset_x_mm_s,reset_y_mm_s,reset_z_mm_s,stand_vx_mm_s,stand_vy_mm_s,stand_vz_mm_s,"
        + "ground,ground_move_mm,forces_at,rigroot_ab,rig_recenters,events";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// StandHist takes samples only while standing, AllHist takes every steady motion (see Add).
    /// </summary>
    private static readonly FinalAscentJitterProbe.Hist[] StandHist = NewHists();
    private static readonly FinalAscentJitterProbe.Hist[] AllHist = NewHists();
    private static readonly FinalAscentJitterProbe.Hist FrameHist = new FinalAscentJitterProbe.Hist();
    private static readonly FinalAscentJitterProbe.Hist ShiftHist = new FinalAscentJitterProbe.Hist();
    /// <summary>
    /// Seconds per motion index 0 to 7 for the window; Write folds them into shares as 0+7 stand, 1
    /// walk, 2+3 climb, 4 air, 6 flown, 5 event.
    /// </summary>
    private static readonly float[] Seconds = new float[8];
    /// <summary>
    /// Joined with "; " into the last column; Event caps its own additions at 32, but Stage, Left,
    /// Poll and the census add regardless.
    /// </summary>
    private static readonly List<string> Events = new List<string>();
    private static StreamWriter _out;
    private static bool _failed;
    /// <summary>
    /// Counts runs across the session and is never reset, so rows from different runs stay
    /// distinguishable.
    /// </summary>
    private static int _run;
    private static bool _inRun;
    private static float _runStart; private static float _windowStart;
    private static int _key; private static string _name = "";
    /// <summary>
    /// Per-window fixed-step counters: all steps, steps with the solver boost on, steps within one
    /// step of a stand-hold push, and the two reasons counted by Gate.
    /// </summary>
    private static int _steps, _solverOn, _pushed, _held, _inBand;
    private static Vector3 _roundSum, _velSum;
    private static int _roundSteps, _velSteps;
    /// <summary>
    /// _movesAt snapshots FinalAscentRigRoot.Moves at Reset so rig_recenters reports only this
    /// window's increase.
    /// </summary>
    private static int _forcesAt, _movesAt;
    /// <summary>
    /// Collider under the hip at the last row and its position then, compared in the next row for
    /// ground_move_mm.
    /// </summary>
    private static Collider _ground;
    private static Vector3 _groundAt;
    private static bool _rigOff;
    /// <summary>
    /// _stepsThisFrame counts fixed steps since the last Frame call, which folds it into the sum
    /// and the maximum.
    /// </summary>
    private static int _frames, _stepsThisFrame, _stepsMost;
    private static long _stepsSum;
    private static string _weather = "", _weatherApi = "";
    // Stand slide: one cascaded one-pole filter pair over every standing fixed step, horizontal
    // only; each segment adds |B_end - B_start| and its seconds. slide_cm_s is written once the
    // window holds at least 0.5 s of standing.
    private static bool _standing;
    /// <summary>
    /// _lpA and _lpB are the two filter stages; _segStart is the filtered position where the
    /// current segment began.
    /// </summary>
    private static Vector3 _lpA, _lpB, _segStart;
    private static float _segSeconds, _standSeconds;
    private static double _slideSum;
    /// <summary>
    /// Cleared at run start so the first Poll compares against all-off defaults and logs whatever
    /// is currently on as an event.
    /// </summary>
    private static bool _known;
    private static bool _fly, _rest, _warp, _dead, _holdOff, _solverOff;
    private static Vector3 _lastHip;
    private static bool _haveHip;
    private static ProfilerRecorder _bodies;
    private static bool _bodiesLooked;
    /// <summary>
    /// _censusAt starts far in the past so the first call without a profiler counter takes a census
    /// at once.
    /// </summary>
    private static int _censusBodies = -1;
    private static float _censusAt = -100f;

    private static FinalAscentJitterProbe.Hist[] NewHists()
    {
        FinalAscentJitterProbe.Hist[] set = new FinalAscentJitterProbe.Hist[Metrics];
        for (int i = 0; i < Metrics; i++) set[i] = new FinalAscentJitterProbe.Hist();
        return set;
    }

    /// <summary>
    /// True once the file is open and nothing has failed; only Stage can open it.
    /// </summary>
    private static bool On => !_failed && _out != null;

    /// <summary>
    /// The first call opens the file if needed and starts a run; a later call writes the ending
    /// stage's row before switching key and name, so each row carries the stage it measured.
    /// </summary>
    internal static void Stage(int key, string name)
    {
        if (_failed) return;
        try
        {
            // Open sets _failed itself when the session folder is missing, so later calls return
            // early.
            if (_out == null && !Open()) return;
            float now = Time.unscaledTime;
            if (!_inRun)
            {
                _inRun = true; _run++;
                // run_s uses scaled Time.time while windows use unscaled time, so the two columns
                // differ whenever the time scale is not 1.
                _runStart = Time.time; _windowStart = now; _known = false;
                Reset(); Events.Add("run start");
            }
            else Write(now);
            _key = key; _name = name ?? ""; Events.Add("stage " + _name);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Ends the run with a final partial row; the file stays open for the next Stage.
    /// </summary>
    internal static void Left()
    {
        if (!On || !_inRun) return;
        try { Events.Add("left run"); Write(Time.unscaledTime); _inRun = false; }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Records frame time in ms, moves the fixed steps counted since the last call into the mean
    /// and maximum, polls state changes, and closes the window once Window seconds have passed.
    /// </summary>
    internal static void Frame()
    {
        if (!On || !_inRun) return;
        try
        {
            FrameHist.Add(Time.unscaledDeltaTime * 1000f);
            _frames++; _stepsSum += _stepsThisFrame;
            _stepsMost = Math.Max(_stepsMost, _stepsThisFrame); _stepsThisFrame = 0;
            Poll();
            float now = Time.unscaledTime;
            // A row covers _windowStart to now, so it can run past 2 s; at 30 fps a window closes
            // between 2.0 and about 2.033 s.
            if (now - _windowStart >= Window) Write(now);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Negative indices or indices of 8 and above are dropped rather than thrown on.
    /// </summary>
    internal static void Motion(int motion, float dt)
    {
        if (On && _inRun && motion >= 0 && motion < Seconds.Length) Seconds[motion] += dt;
    }

    /// <summary>
    /// Non-steady motions are dropped, and standing samples go into both histograms; metric is not
    /// range-checked, so it must be one of Cam through Limb.
    /// </summary>
    internal static void Add(int metric, int motion, float mm)
    {
        if (!On || !_inRun || !FinalAscentJitterProbe.IsSteady(motion)) return;
        AllHist[metric].Add(mm);
        if (FinalAscentJitterProbe.IsStand(motion)) StandHist[metric].Add(mm);
    }

    /// <summary>
    /// Counts solver and push steps, then feeds the horizontal hip position to the slide filter
    /// while standing.
    /// </summary>
    internal static void Step(Vector3 hip, int motion)
    {
        if (!On || !_inRun) return;
        float dt = Time.fixedDeltaTime;
        _steps++; _stepsThisFrame++;
        _solverOn += FinalAscentSolverBoost.On ? 1 : 0;
        // A step counts as pushed when the last stand-hold push was less than one fixed step ago.
        _pushed += FinalAscentStandHold.SincePush < dt ? 1 : 0;
        // Zeroing y keeps vertical bob out of the filter, so only horizontal slide is measured.
        hip.y = 0f;
        if (!FinalAscentJitterProbe.IsStand(motion))
        {
            // Leaving stand closes the segment and adds its filtered displacement before _standing
            // drops.
            EndSegment();
            _standing = false;
            return;
        }
        if (!_standing)
        {
            _standing = true;
            // Seeding both stages and the start at the current hip makes a new segment begin at
            // zero displacement, with no step response from older positions.
            _segStart = _lpA = _lpB = hip;
            _segSeconds = 0f;
        }
        Filter(ref _lpA, ref _lpB, hip, dt);
        _segSeconds += dt;
    }

    // The two-cascade one-pole filter; internal so the self-test can drive it directly.
    internal static void Filter(ref Vector3 a, ref Vector3 b, Vector3 at, float dt)
    {
        // Clamping makes a dt longer than SlideTau copy the input; the second stage follows the
        // first, so sway is damped twice while steady drift passes through both (dt 1/60 s gives
        // alpha 1/30).
        float alpha = Mathf.Clamp01(dt / SlideTau);
        a += (at - a) * alpha;
        b += (a - b) * alpha;
    }

    /// <summary>
    /// Reason 12 counts as held and 14 as in band; Write reports held / (held + in band) as
    /// hold_moved_pct.
    /// </summary>
    internal static void Gate(int reason)
    {
        if (!On || !_inRun) return;
        _held += reason == 12 ? 1 : 0;
        _inBand += reason == 14 ? 1 : 0;
    }

    /// <summary>
    /// Sums per-step values that Probe turns into means in mm/s; velocity is summed only while
    /// standing.
    /// </summary>
    internal static void Rounding(Vector3 written, Vector3 velocity, int motion)
    {
        if (!On || !_inRun) return;
        _roundSum += written; _roundSteps++;
        if (FinalAscentJitterProbe.IsStand(motion)) { _velSum += velocity; _velSteps++; }
    }

    internal static void Event(string text)
    {
        if (On && _inRun && Events.Count < 32) Events.Add(text);
    }

    internal static void ForceAt()
    {
        if (On && _inRun) _forcesAt++;
    }

    internal static void Shift(float mmPerSecond)
    {
        if (On && _inRun) ShiftHist.Add(mmPerSecond);
    }

    /// <summary>
    /// The header is written only when the file did not yet exist; ReadWrite and Delete sharing let
    /// other processes read or remove the file while it is open, and each row is flushed explicitly
    /// because AutoFlush is off.
    /// </summary>
    private static bool Open()
    {
        string dir = FinalAscentBlackBox.Session;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { _failed = true; return false; }
        string path = Path.Combine(dir, FileName);
        bool fresh = !File.Exists(path);
        _out = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false)) { AutoFlush = false, NewLine = "\n" };
        if (fresh) { _out.WriteLine(Header); _out.Flush(); }
        Plugin.Log.LogInfo($"{Tag} Jitter timeline: {Window:F0} s rows in {path}.");
        return true;
    }

    /// <summary>
    /// Adds the segment's filtered distance and restarts it at the current filter output, so Write
    /// can cut a stand mid-way and the next row continues without a jump.
    /// </summary>
    private static void EndSegment()
    {
        if (_standing && _segSeconds > 0f) { _slideSum += (_lpB - _segStart).magnitude; _standSeconds += _segSeconds; }
        _segStart = _lpB;
        _segSeconds = 0f;
    }

    /// <summary>
    /// Compares this frame's flags and weather strings with the previous poll, records each change
    /// as an event, then checks the hip for jumps.
    /// </summary>
    private static void Poll()
    {
        Character self = Character.localCharacter;
        string weather = FinalAscentWeather.Applied ?? "";
        string api = FinalAscentWeather.AppliedApi ?? "";
        bool fly = FinalAscentJitterProbe.ForeignFlight();
        bool rest = FinalAscentRestPause.Paused;
        bool warp = self != null && self.warping;
        bool dead = self != null && self.data != null && self.data.dead;
        bool holdOff = FinalAscentStandHold.SwitchedOffNow;
        bool solverOff = FinalAscentSolverBoost.SwitchedOffNow;
        bool rigOff = FinalAscentRigRoot.SwitchedOffNow;
        if (!_known)
        {
            _known = true; _weather = _weatherApi = "";
            _fly = _rest = _warp = _dead = _holdOff = _solverOff = _rigOff = false;
        }
        // An empty string means no weather, so a stop event names the previous value.
        if (weather != _weather) Events.Add(weather.Length > 0 ? "weather " + weather : "weather stop " + _weather);
        if (api != _weatherApi) Events.Add(api.Length > 0 ? "api weather " + api : "api weather stop " + _weatherApi);
        Flip(fly, _fly, "fly on", "fly off");
        Flip(rest, _rest, "rest pause on", "rest pause off");
        Flip(warp, _warp, "warp", "warp end");
        Flip(dead, _dead, "dead", "alive");
        Flip(holdOff, _holdOff, "stand hold A/B off", "stand hold A/B on");
        Flip(solverOff, _solverOff, "solver A/B off", "solver A/B on");
        Flip(rigOff, _rigOff, "rig root A/B off", "rig root A/B on");
        _weather = weather; _weatherApi = api;
        _fly = fly; _rest = rest; _warp = warp; _dead = dead; _holdOff = holdOff; _solverOff = solverOff; _rigOff = rigOff;
        if (self != null)
        {
            Vector3 hip = self.Center;
            // With Jump 5, a move of more than 5 m between two polls logs "jump N m"; a missing
            // character clears _haveHip, so reappearing is not counted as a jump.
            if (_haveHip && (hip - _lastHip).sqrMagnitude > Jump * Jump)
                Events.Add($"jump {(hip - _lastHip).magnitude.ToString("F0", Inv)} m");
            _lastHip = hip;
            _haveHip = true;
        }
        else _haveHip = false;
    }

    private static void Flip(bool now, bool was, string on, string off)
    {
        if (now != was) Events.Add(now ? on : off);
    }

    /// <summary>
    /// Builds one row in header order from the window's data, writes and flushes it, then starts
    /// the next window at now.
    /// </summary>
    private static void Write(float now)
    {
        // Closes the current stand segment first, so slide covers standing time up to now.
        EndSegment();
        Character self = Character.localCharacter;
        Vector3 at = self != null ? self.Center : Vector3.zero;
        float largest = FinalAscentClimbHold.Largest(at);
        float seconds = 0f;
        foreach (float part in Seconds) seconds += part;
        var b = new StringBuilder(512);
        // run, unscaled_s and run_s, followed by the stage key and its name, quoted if needed.
        b.Append(_run).Append(',').Append(F(now, "F1")).Append(',').Append(F(Time.time - _runStart, "F1")).Append(',');
        b.Append(_key).Append(',').Append(Csv(_name)).Append(',');
        b.Append(F(at.x)).Append(',').Append(F(at.y)).Append(',').Append(F(at.z)).Append(',');
        b.Append(F(at.y, "F1")).Append(',').Append(F(largest, "F0")).Append(',');
        b.Append(F(FinalAscentClimbHold.Ulp(largest) * 1000f, "F3"));
        // Each share is a fraction of the summed motion seconds; 1.5 s in index 0 and 0.5 s in
        // index 1 give stand_share 0.75 and walk_share 0.25, and all shares are empty when no time
        // was recorded.
        Share(b, Seconds[0] + Seconds[7], seconds);
        Share(b, Seconds[1], seconds);
        Share(b, Seconds[2] + Seconds[3], seconds);
        Share(b, Seconds[4], seconds);
        Share(b, Seconds[6], seconds);
        Share(b, Seconds[5], seconds);
        Quantiles(b, StandHist);
        Quantiles(b, AllHist);
        b.Append(',').Append(F(_standSeconds, "F1"));
        // Metres slid per standing second times 100; 0.012 m over 1.2 s gives 1.00 cm/s, and the
        // column stays empty under 0.5 s of standing.
        b.Append(',').Append(_standSeconds >= 0.5f ? F((float)(_slideSum / _standSeconds * 100d)) : "");
        int gated = _held + _inBand;
        // Three held and one in band give 75.0; empty when neither was counted.
        b.Append(',').Append(gated > 0 ? F(100f * _held / gated, "F1") : "");
        b.Append(',').Append(ShiftHist.Count > 0 ? F(ShiftHist.Quantile(0.5f), "F1") : "");
        b.Append(',').Append(_steps > 0 ? F(100f * _solverOn / _steps, "F0") : "");
        b.Append(',').Append(FinalAscentSolverBoost.SwitchedOffNow ? "off" : "on");
        b.Append(',').Append(FinalAscentStandHold.SwitchedOffNow ? "off" : "on");
        b.Append(',').Append(FrameHist.Count > 0 ? F(FrameHist.Quantile(0.5f), "F1") : "");
        b.Append(',').Append(FrameHist.Count > 0 ? F(FrameHist.Quantile(0.95f), "F1") : "");
        // Mean and maximum fixed steps per rendered frame in this window.
        b.Append(',').Append(_frames > 0 ? F((float)_stepsSum / _frames) : "");
        b.Append(',').Append(_frames > 0 ? _stepsMost.ToString(Inv) : "");
        int bodies = Bodies();
        b.Append(',').Append(bodies >= 0 ? bodies.ToString(Inv) : "");
        b.Append(',').Append(_pushed);
        Probe(b, self);
        // Events are joined and quoted as one field because their texts can hold commas.
        b.Append(',').Append(Csv(string.Join("; ", Events)));
        _out.WriteLine(b.ToString());
        _out.Flush();
        _windowStart = now;
        Reset();
    }

    // Columns appended after pushed_steps: hip rig to character root distance, mean rounding
    // write per step and mean standing velocity (mm/s), the collider under the hip and how far it
    // moved since the last row, forces counted, the rig root A/B state and its recenters.
    private static void Probe(StringBuilder b, Character me)
    {
        // hip is null when the character or its refs are missing, which leaves the distance and
        // ground columns empty.
        Bodypart hip = me != null && me.refs != null ? me.refs.hip : null;
        Vector3 rig = hip != null && hip.Rig != null ? hip.Rig.position : Vector3.zero;
        b.Append(',').Append(hip != null ? F((rig - me.transform.position).magnitude, "F1") : "");
        // Dividing the per-step mean by fixedDeltaTime gives a rate and *1000 gives mm/s; a mean
        // of 0.00002 m per 0.02 s step reads 1.00.
        float inverse = 1000f / Time.fixedDeltaTime;
        Vector3 rounding = _roundSteps > 0 ? _roundSum / _roundSteps * inverse : Vector3.zero;
        b.Append(',').Append(_roundSteps > 0 ? F(rounding.x) : "").Append(',')
         .Append(_roundSteps > 0 ? F(rounding.y) : "").Append(',')
         .Append(_roundSteps > 0 ? F(rounding.z) : "");
        // Velocity is already per second, so only the *1000 to mm/s is needed.
        Vector3 reset = _velSteps > 0 ? _velSum / _velSteps * 1000f : Vector3.zero;
        b.Append(',').Append(_velSteps > 0 ? F(reset.x) : "").Append(',')
         .Append(_velSteps > 0 ? F(reset.y) : "").Append(',')
         .Append(_velSteps > 0 ? F(reset.z) : "");
        Collider under = null;
        // Casts 2.5 m down from the hip rig against the terrain mask, ignoring triggers.
        if (hip != null
            && Physics.Raycast(rig, Vector3.down, out RaycastHit step, 2.5f,
                               HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
        {
            under = step.collider;
        }
        b.Append(',').Append(under != null ? Csv(under.name) : "");
        // Filled only when the same collider as at the last row is under the hip; a shift of 0.003
        // m in its transform reads 3.00.
        b.Append(',').Append(under != null && under == _ground ? F((under.transform.position - _groundAt).magnitude * 1000f) : "");
        _ground = under;
        _groundAt = under != null ? under.transform.position : Vector3.zero;
        b.Append(',').Append(_forcesAt);
        b.Append(',').Append(FinalAscentRigRoot.SwitchedOffNow ? "off" : "on");
        b.Append(',').Append(FinalAscentRigRoot.Moves - _movesAt);
    }

    /// <summary>
    /// Clears all per-row data, but keeps _run, the stage, the stand filter, the ground collider
    /// and the last poll flags, which carry across windows.
    /// </summary>
    private static void Reset()
    {
        for (int m = 0; m < Metrics; m++) { StandHist[m].Clear(); AllHist[m].Clear(); }
        FrameHist.Clear();
        ShiftHist.Clear();
        Array.Clear(Seconds, 0, Seconds.Length);
        Events.Clear();
        _inBand = _held = _pushed = _solverOn = _steps = _frames = _stepsMost = 0;
        _roundSum = _velSum = Vector3.zero;
        _forcesAt = _velSteps = _roundSteps = 0;
        _movesAt = FinalAscentRigRoot.Moves;
        _stepsSum = 0; _slideSum = 0; _standSeconds = 0f;
    }

    private static void Share(StringBuilder b, float part, float total)
    {
        b.Append(',').Append(total > 0f ? F(part / total, "F2") : "");
    }

    /// <summary>
    /// p50 and p95 per metric in Cam, Hand, Head, Limb order, matching the header pairs.
    /// </summary>
    private static void Quantiles(StringBuilder b, FinalAscentJitterProbe.Hist[] hists)
    {
        for (int m = 0; m < Metrics; m++)
        {
            FinalAscentJitterProbe.Hist h = hists[m];
            b.Append(',').Append(h.Count > 0 ? F(h.Quantile(0.5f)) : "");
            b.Append(',').Append(h.Count > 0 ? F(h.Quantile(0.95f)) : "");
        }
    }

    /// <summary>
    /// Searches once for a profiler counter whose name contains "Active Dynamic" and records its
    /// latest value; if none is found or the lookup throws, it counts awake non-kinematic
    /// Rigidbodies every CensusEvery seconds and returns the last census in between.
    /// </summary>
    private static int Bodies()
    {
        if (!_bodiesLooked)
        {
            _bodiesLooked = true;
            string chosen = null;
            try
            {
                List<ProfilerRecorderHandle> handles = new List<ProfilerRecorderHandle>();
                ProfilerRecorderHandle.GetAvailable(handles);
                foreach (ProfilerRecorderHandle handle in handles)
                {
                    ProfilerRecorderDescription description = ProfilerRecorderHandle.GetDescription(handle);
                    if (description.Name == null ||
                        description.Name.IndexOf("Active Dynamic", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    _bodies = ProfilerRecorder.StartNew(description.Category, description.Name, 1,
                        ProfilerRecorderOptions.Default);
                    chosen = description.Name;
                    break;
                }
            }
            catch (Exception) { chosen = null; }
            Plugin.Log.LogInfo($"{Tag} Jitter timeline: active bodies from " + (chosen != null
                ? $"profiler counter '{chosen}'" : $"a census every {CensusEvery:F0} s") + ".");
        }
        if (_bodies.Valid) return (int)_bodies.LastValue;
        float now = Time.unscaledTime;
        if (now - _censusAt >= CensusEvery)
        {
            _censusAt = now;
            Events.Add("body census");
            int count = 0;
            // Scans every active Rigidbody in loaded scenes, which is why this runs at most once
            // per CensusEvery seconds.
            foreach (Rigidbody body in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (!body.isKinematic && !body.IsSleeping()) count++;
            }
            _censusBodies = count;
        }
        return _censusBodies;
    }

    // Checks the CSV quoting, the header's column names and the slide filter against 30 s of
    // synthetic sway with and without creep.
    internal static List<string> SelfTest()
    {
        // Runs the filter for 1800 steps of 1/60 s (30 s) while truth moves at a constant creep
        // plus a 1 Hz sine of amplitude sway; the second stage's final offset over 30 s is the
        // measured slide.
        float Slide(float creep, float sway)
        {
            Vector3 a = Vector3.zero, b = Vector3.zero, truth = Vector3.zero;
            const float Dt = 1f / 60f;
            for (int i = 0; i < 1800; i++)
            {
                truth.x += (creep + sway * Mathf.Sin(2 * Mathf.PI * i * Dt)) * Dt;
                Filter(ref a, ref b, truth, Dt);
            }
            return b.magnitude / 30f;
        }
        List<string> log = new List<string>();
        void Check(string what, bool ok) => log.Add((ok ? "ok " : "FAIL ") + "jitter timeline: " + what);
        Check("plain text unquoted, comma and quote quoted",
              Csv("stage Kiln") == "stage Kiln" && Csv("a, b") == "\"a, b\""
              && Csv("say \"x\"") == "\"say \"\"x\"\"\"");
        string[] columns = Header.Split(',');
        Check($"header names unique ({columns.Length} columns)", new HashSet<string>(columns).Count == columns.Length);
        // The two stages lag about 2 × SlideTau = 1 s, so 3 cm/s creep (0.9 m in 30 s) reads about
        // 0.87 m, or 2.9 cm/s, inside the 2.6 to 3.1 band.
        float honest = Slide(0f, 0.1f), cheat = Slide(0.03f, 0.1f);
        Check("sway alone slides " + F(honest * 100f, "F2") + " cm/s", honest < 0.002f);
        Check("3 cm/s creep under sway reads " + F(cheat * 100f, "F2") + " cm/s", cheat > 0.026f && cheat < 0.031f);
        return log;
    }

    /// <summary>
    /// Quotes only when the text holds a comma, quote or newline, doubling inner quotes; null and
    /// empty give an empty field.
    /// </summary>
    private static string Csv(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so commas never appear inside numbers.
    /// </summary>
    private static string F(float v, string f = "F2") => v.ToString(f, Inv);

    /// <summary>
    /// Flushes what is buffered, swallowing a second failure; On stays false from then on, so
    /// nothing more is written.
    /// </summary>
    private static void Fail(Exception ex)
    {
        _failed = true;
        try { _out?.Flush(); } catch (Exception) { }
        Plugin.Log.LogWarning($"[FinalAscent] Jitter timeline off for this session: {ex.GetType().Name}: {ex.Message}");
    }
}
