/*
 * Measures how much the local character's camera, held hand and ragdoll limbs shake during a
 * stage, and writes the results to the log. Begin opens a stage and clears every tally.
 * FrameSample fits a straight line through three consecutive camera and hand samples and bins what
 * departs from it; it needs CameraMoved to have run in the same frame. StepSample bins, for each
 * physics step, the second difference of every body part's offset from the hip. MotionOf files
 * each sample under a motion class, and only the steady classes feed the score. End logs a stage
 * line and books an Entry, and Overview merges the booked stages by key and ranks them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentJitterProbe
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Master switch. Begin does nothing while it is false, and any exception during sampling
        /// sets it false for the rest of the session.
        /// </summary>
        internal static bool Live;

        /// <summary>
        /// _failed stops sampling for good after an exception. _told makes the setup line log once
        /// per session, because Clear never resets it. _quitHooked keeps the quit handler from
        /// being added twice.
        /// </summary>
        private static bool _failed, _told, _quitHooked;

        /// <summary>
        /// Motion classes 0 to 7 index Seconds, Steps, Twitches, Looked and MotionNames: 0 stand, 1
        /// walk, 2 climb, 3 hang, 4 air, then the three classes below.
        /// </summary>
        internal const int Motions = 8;
        private const int Event = 5;   // falling, not fully conscious, carried, just pushed, or still settling after air time
        private const int Foreign = 6; // flown by another mod: sits outside the score
        private const int StandOff = 7; // standing with the hold off (the A/B): judged on its own, not folded into stand

        /// <summary>
        /// Seconds after a push, and after the last airborne classification, during which a
        /// grounded body still counts as Event.
        /// </summary>
        private const float Settling = 0.4f;
        /// <summary>
        /// Metric slots of Hists, with Metrics as their count. The sampling code reads Hists metric
        /// first and motion second, and CamPos is mostly written as the literal 0.
        /// </summary>
        private const int CamPos = 0, Turn = 1, HandMm = 2, HandPx = 3, Head = 4, Limb = 5, CamHold = 6, HoldKick = 7, Metrics = 8;
        private const float TwitchLeast = 0.001f; // a reversal below this is the solver's own step-to-step hum, not a twitch

        private const float Cut = 1f;

        /// <summary>
        /// Ragdoll control totals over every sampled step, whatever the motion: summed control,
        /// step count, steps under 0.95 and steps with a positive pass-out value. _movingGround
        /// keeps the last ground name passed to Gate.
        /// </summary>
        private static double _controlSum;
        private static int _controlSteps;
        private static int _lowControl, _passingOut;
        private static string _movingGround;

        /// <summary>
        /// Counts the steps that reached the limb histogram and, of those, the steps that had the
        /// solver boost on.
        /// </summary>
        private static int _solverSteps, _solverOn;

        /// <summary>
        /// Ground-check diagnostics. They count steps and steps grounded at step start, checks seen
        /// by Evaluated and how many ended grounded, checks with any contact samples and the total
        /// of those samples, hip linecast hits, and checks where the jump and handle rule allowed
        /// standing.
        /// </summary>
        private static int _gSteps, _gStepGrounded, _gEvals, _gEvalGrounded, _gWithSamples, _gSampleSum;
        private static int _gHipRay, _gCanStand;
        /// <summary>
        /// Holds the largest single sample of each kind, taken only from steady motions, with where
        /// and when it happened.
        /// </summary>
        private static Worst _worstHand, _worstCam, _worstLimb;

        /// <summary>
        /// State of the open stage: key, name, start time, and the smallest and largest coordinate
        /// size seen at the character's center. Clear sets the low end to float.MaxValue and the
        /// high end to zero, so a zero _largeHigh means no frame was sampled.
        /// </summary>
        private static bool _open;
        private static int _key;
        private static string _name;
        private static float _start;
        private static float _largeLow, _largeHigh;
        /// <summary>
        /// Pixels per radian for the current screen height and field of view, refreshed on every
        /// sampled frame.
        /// </summary>
        private static float _pxPerRad;

        /// <summary>
        /// Frame history for the three-point fit. _frameHave counts the usable earlier frames, from
        /// 0 to 2. The 0 and 1 suffixes hold the older and newer frame's time, camera position,
        /// forward, up, hand point in camera space, look-quiet flag and motion.
        /// </summary>
        private static int _frameHave, _lastFrame;
        private static double _t0, _t1;
        private static Vector3 _cam0, _cam1, _f0, _f1, _u0, _u1, _h0, _h1;
        private static bool _still0, _still1;
        private static int _motion0, _motion1;
        /// <summary>
        /// Camera taken from the mover on first use and cached.
        /// </summary>
        private static Camera _eye;
        /// <summary>
        /// Step history count for the ragdoll fit, from 0 to 2, like _frameHave.
        /// </summary>
        private static int _stepHave;
        private static bool _toldForeign;
        /// <summary>
        /// Set by Evaluated from the game's last ground check, even while no stage is open.
        /// MotionOf uses it to spot a grounded flag that this check did not set.
        /// </summary>
        private static bool _evalKnown, _lastEvalGrounded;
        /// <summary>
        /// Field of another mod, found by reflection once. It is null when the field is absent or
        /// not a bool.
        /// </summary>
        private static FieldInfo _flyField;
        private static bool _flyLooked;
        /// <summary>
        /// Number of booked entries the last overview already covered.
        /// </summary>
        private static int _toldEntries;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The index order matches the motion numbers returned by MotionOf.
        /// </summary>
        private static readonly string[] MotionNames = { "stand", "walk", "climb", "hang", "air", "event", "flown", "stand (hold off)" };
        private static readonly FinalAscentJitterProbe.Hist[,] Hists = NewHists();
        /// <summary>
        /// Per motion: seconds booked by frames, steps that reached the limb histogram, steps with
        /// a twitch, and frames skipped for mouse look.
        /// </summary>
        private static readonly float[] Seconds = new float[Motions];
        private static readonly int[] Steps = new int[Motions];
        private static readonly int[] Twitches = new int[Motions];
        private static readonly int[] Looked = new int[Motions];
        /// <summary>
        /// One counter per stand hold outcome, in GateNames order.
        /// </summary>
        private static readonly int[] Gates = new int[FinalAscentStandHold.GateNames.Length];

        /// <summary>
        /// Per-floor tally: the collider type name, whether the collider has a non-kinematic
        /// rigidbody, stand and walk steps with their summed limb curvature in metres, and the
        /// standing-only share of both.
        /// </summary>
        private sealed class GroundTally
        {
            internal string Kind;
            internal bool Moving;
            internal int Steps;
            internal double LimbSum;
            // Steps of this floor while standing.
            internal int StandSteps;
            internal double StandLimbSum;
            // The reach of the ground's shared shape (largest local coordinate times the scale).
            internal float Local;
        }

        // Grounds the body stood or walked on, by name, with the limb error measured per floor and the standing-only error.
        private static readonly Dictionary<string, GroundTally> Grounds = new Dictionary<string, GroundTally>();
        /// <summary>
        /// Maps a collider instance ID to its display name, so GroundName walks the hierarchy once
        /// per collider. Different colliders with the same name share one tally.
        /// </summary>
        private static readonly Dictionary<int, string> GroundNames = new Dictionary<int, string>();

        /// <summary>
        /// Time of the last airborne classification. Starting at -10 keeps the first grounded check
        /// clear of the settling window.
        /// </summary>
        private static float _airAt = -10f;

        /// <summary>
        /// Frame in which the camera last reported a move. The value -1 matches no frame, so
        /// nothing is sampled until CameraMoved runs.
        /// </summary>
        private static int _camFrame = -1;

        /// <summary>
        /// Per-body-part history for the step fit: offsets from the hip one and two steps back, and
        /// the last second difference. These arrays are reallocated and the history reset when the
        /// part count changes.
        /// </summary>
        private static Vector3[] _r0 = Array.Empty<Vector3>();
        private static Vector3[] _r1 = Array.Empty<Vector3>();
        private static Vector3[] _d2 = Array.Empty<Vector3>();
        /// <summary>
        /// Motions of the two previous steps, or -1 when unknown, so the first steps never count as
        /// settled.
        /// </summary>
        private static int _stepMotion0 = -1, _stepMotion1 = -1;

        /// <summary>
        /// Builds one empty histogram per cell. Clear empties these histograms rather than
        /// replacing them.
        /// </summary>
        private static FinalAscentJitterProbe.Hist[,] NewHists()
        {
            FinalAscentJitterProbe.Hist[,] r = new FinalAscentJitterProbe.Hist[Motions, Metrics];
            for (int m = 0; m < Motions; m++) for (int k = 0; k < Metrics; k++) r[m, k] = new Hist();
            return r;
        }
        /// <summary>
        /// Entries booked by End across the whole session. Clear never empties this list, and
        /// Overview reads it.
        /// </summary>
        private static readonly List<Entry> Run = new List<Entry>();

        /// <summary>
        /// One booked stage: how long it lasted, the float step in mm at its largest coordinate,
        /// the seconds-weighted perceived p95 and p50 in pixels over steady motions, and the
        /// weighted limb p50 in mm.
        /// </summary>
        internal struct Entry
        {
            internal int Key;
            internal string Name;
            internal float Seconds;
            internal float Step;
            internal float Score;
            internal float Median;
            internal float Limb;
        }

        /// <summary>
        /// Set tells a recorded worst apart from the default. The default Value of zero also lets
        /// any positive sample replace it.
        /// </summary>
        private struct Worst { internal bool Set; internal float Value, At; internal int Motion; internal Vector3 Where; }

        /// <summary>
        /// Log-scale histogram. Bin 0 holds values up to 0.001, and bins 1 to 119 each span a
        /// factor of two to the power one quarter. A quantile read at a bin's geometric middle is
        /// therefore within about nine percent of the true value. Values past the top land in bin
        /// 119, and Most caps what they read back as.
        /// </summary>
        internal sealed class Hist
        {
            private const float Least = 0.001f;
            private const int PerOctave = 4;    // four boxes per doubling
            private const int Bins = 120;
            private readonly int[] _bins = new int[Bins];
            internal int Count;
            internal float Most;

            internal void Add(float v)
            {
                // NaN, infinite and negative values are dropped without being counted.
                if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) { return; }
                Count++;
                Most = Mathf.Max(Most, v);
                _bins[BinOf(v)]++;
            }

            internal void Clear() { Array.Clear(_bins, 0, Bins); Count = 0; Most = 0f; }

            private static int BinOf(float v)
            {
                if (v <= Least) return 0;
                // Example: 0.004 gives log2(4) = 2, times 4 is 8, so bin 9, which covers 0.004 up
                // to about 0.00476. The clamp puts edge rounding in bin 1 and very large values in
                // the last bin.
                int b = 1 + (int)Math.Floor(Math.Log(v / Least, 2.0) * PerOctave);
                return Math.Min(Bins - 1, Math.Max(1, b));
            }

            internal float Quantile(float q)
            {
                if (Count == 0) return 0f;
                // Rank of the wanted sample, at least 1. For example, q = 0.5 over 100 samples
                // looks for the 50th smallest.
                int rank = Math.Max(1, (int)Math.Ceiling(q * Count));
                int seen = 0;
                for (int b = 0; b < Bins; b++)
                {
                    seen += _bins[b];
                    // Returns the geometric middle of the first bin whose running count reaches
                    // the rank, never above the largest value seen. Example: with 0.01 to 1.00 in
                    // steps of 0.01, the 50th value (0.50) lies in bin 36, which spans about 0.43
                    // to 0.51, so it reads as about 0.47. Bin 0 reads as 0.001, or as the maximum
                    // if that is smaller.
                    if (seen >= rank)
                        return b == 0 ? Mathf.Min(Least, Most) : Mathf.Min(Most, (float)(Least * Math.Pow(2.0, (b - 0.5) / PerOctave)));
                }
                return Most;
            }
        }

        /// <summary>
        /// The steady motions are stand, walk, climb, hang, air and stand with the hold off, and
        /// only these feed the score and the worst samples. IsStand picks out the two standing
        /// classes.
        /// </summary>
        internal static bool IsSteady(int s) => Steady(s);
        internal static bool IsStand(int s) => s == 0 || s == StandOff;
        private static bool Steady(int s) => s < Event || s == StandOff;

        // --- runs and stages ------------------------------------------------------------------

        internal static void Begin(int key, string name)
        {
            // While the probe is off the stage stays closed.
            if (!Live) { return; }
            // Wipes every per-stage tally, the coordinate range included, before the stage opens.
            Clear();
            _open = true; _key = key; _name = name; _start = Time.time;
            // Registers the quit handler on the first opened stage only.
            HookQuit();
            FinalAscentJitterTimeline.Stage(key, name);
        }

        internal static void End(string why)
        {
            if (_open)
            {
                _open = false;
                // Length in game time since Begin. The report below also needs _largeHigh above
                // zero, which only a sampled frame sets. Book then adds a row only if steady
                // motions have both time and hand data.
                float len = Time.time - _start;
                // A stage is only reported when it lasted at least five seconds.
                if (len >= 5f && _largeHigh > 0f) { Plugin.Log.LogInfo($"[FinalAscent] Jitter probe stage {StageText(len)} ({why})."); Book(len); }
            }
            // Leaving the run logs the overview even when no stage was open.
            if (why == "left") { FinalAscentJitterTimeline.Left(); Overview("left the run"); }
        }

        // Closes the stage and books a fresh one under the same heading.
        internal static void RunEnd(string why)
        {
            // The reopened stage starts from cleared tallies. If the probe was switched off in the
            // meantime, Begin returns early and the stage stays closed.
            if (_open)
            {
                End(why);
                Begin(_key, _name);
            }
            // Logs only when entries were added since the last overview.
            Overview(why);
        }

        private static void HookQuit()
        {
            if (_quitHooked) { return; }
            _quitHooked = true;
            // Exceptions are swallowed, so a failing report cannot interrupt quitting.
            Application.quitting += () =>
            {
                try { End("quit"); Overview("quit"); }
                catch (Exception) { }
            };
        }

        /// <summary>
        /// Resets per-stage state only. The session flags, the booked Run entries, the flown notice
        /// and the reflected field all survive. Zeroing _frameHave and _stepHave makes both fits
        /// rebuild their three-sample history.
        /// </summary>
        private static void Clear()
        {
            for (int m = 0; m < Motions; m++)
                for (int k = 0; k < Metrics; k++) Hists[m, k].Clear();
            Array.Clear(Seconds, 0, Motions);
            Array.Clear(Steps, 0, Motions);
            Array.Clear(Twitches, 0, Motions);
            Array.Clear(Looked, 0, Motions);
            Array.Clear(Gates, 0, Gates.Length);
            Grounds.Clear(); GroundNames.Clear();
            _controlSum = 0; _controlSteps = _lowControl = _passingOut = 0; _movingGround = null;
            _gSteps = _gStepGrounded = _gEvals = _gEvalGrounded = _gWithSamples = _gSampleSum = _gHipRay = _gCanStand = 0;
            _solverSteps = _solverOn = 0;
            _evalKnown = _lastEvalGrounded = false;
            _worstHand = _worstCam = _worstLimb = default;
            _largeLow = float.MaxValue; _largeHigh = 0f;
            _frameHave = 0; _stepHave = 0; _stepMotion0 = _stepMotion1 = -1;
        }

        /// <summary>
        /// Returns the motion number, checked in this order: flown, event, climbing, grounded,
        /// otherwise air. As a side effect it stamps the airborne time, so every caller (frame,
        /// step and stand hold kick) moves the settling window.
        /// </summary>
        internal static int MotionOf(Character me)
        {
            // A character nobody here steers: another mod flies it, or it is grounded past the last ground check's answer.
            if (ForeignFlight() || (_evalKnown && me.data.isGrounded && !_lastEvalGrounded
                && (!FinalAscentBallBody.AnyRolling || !FinalAscentBallBody.IsBall(me))))
            { return Foreign; }
            CharacterData d = me.data;
            float now = Time.time;
            // Movement counts as intended from a squared input magnitude of 0.01, which is a
            // length of 0.1.
            bool moves = me.input != null && me.input.movementInput.sqrMagnitude >= 0.01f;
            // Falling, not fully conscious, ragdoll not back at full strength, carried, or still within the settling
            // period after a push: noise here.
            if (d.fallSeconds > 0f || !d.fullyConscious || d.currentRagdollControll < 0.95f || d.isCarried || d.carrier != null || FinalAscentStandHold.SincePush < Settling)
            { return Event; }
            if (d.isClimbing)
            {
                // Hanging still is the climb without movement input.
                return moves ? 2 : 3;
            }
            // Grounded and not on a rope or vine. Rope and vine climbing fall through to air (4).
            if (d.isGrounded && !d.isRopeClimbing && !d.isVineClimbing)
            {
                // Just back on the feet after air time: still settling.
                if (now - _airAt >= Settling)
                    return moves || d.isSprinting ? 1
                        : FinalAscentStandHold.SwitchedOffNow ? StandOff
                        : 0;
                // Within 0.4 s of the last airborne classification, a landing is still Event.
                return Event;
            }
            // In the air.
            _airAt = now;
            return 4;
        }
        /// <summary>
        /// Must run in the same frame as FrameSample. A frame without it is skipped and breaks the
        /// frame history.
        /// </summary>
        internal static void CameraMoved() => _camFrame = Time.frameCount;

        // After the camera is homed: measure camera and hand against what they did the frames before.
        internal static void FrameSample(MainCameraMovement mover)
        {
            // Does nothing once the probe has failed or when no stage is open.
            if (_failed || !_open) { return; }
            // Any exception is caught, switches the probe off for the rest of the session and is
            // logged once.
            try { FinalAscentJitterTimeline.Frame(); Sample(mover); }
            catch (Exception ex) { _failed = true; Live = false; Plugin.Log.LogWarning("[FinalAscent] Jitter probe off for this session: " + ex.GetType().Name + ": " + ex.Message); }
        }

        private static void Sample(MainCameraMovement mover)
        {
            Character me = Character.localCharacter;
            // A missing, dead or warping character, or a frame without a camera move, drops the
            // history so no fit spans the gap.
            if (me == null || me.data == null || me.data.dead || me.warping || _camFrame != Time.frameCount)
            { _frameHave = 0; return; }
            if (_eye == null) { _eye = mover.GetComponent<Camera>(); }
            // Falls back to 70 degrees when no camera is found.
            float fov = _eye != null ? _eye.fieldOfView : 70f;
            // At 1080 px high and 70 degrees this is about 771 px per radian.
            _pxPerRad = PxPerRad(Screen.height, fov);
            Tell(me, fov);

            Transform t = mover.transform;
            Vector3 camPos = t.position;
            // Expresses the hand point in the camera's own frame, so the camera's position and
            // rotation are taken out of the hand's shake.
            Quaternion invCam = Quaternion.Inverse(t.rotation);
            Vector3 handWorld = HandPoint(me);
            Vector3 hand = invCam * (handWorld - camPos);

            int motion = MotionOf(me);
            // The notice logs once per session. Its text names which of the two flown tests fired.
            if (motion == Foreign && !_toldForeign)
            {
                _toldForeign = true;
                Plugin.Log.LogInfo("[FinalAscent] Jitter probe: the own character is flown by another mod (" + (ForeignFlight() ? "Cube-X Fly" : "ground flag set past vanilla's check") + ") - that time counts as 'flown', outside the score.");
            }
            float dt = Time.deltaTime; // the time that passed since last frame, however long the lag spike was
            // Time is booked under this frame's motion, but the residuals below go to the middle
            // frame's motion.
            Seconds[motion] += dt;
            FinalAscentJitterTimeline.Motion(motion, dt);

            // Size of the largest coordinate at the character's center. The stage keeps its low
            // and high ends, and the high end sets the float step shown in the report.
            float size = FinalAscentClimbHold.Largest(me.Center);
            _largeLow = Mathf.Min(_largeLow, size);
            _largeHigh = Mathf.Max(_largeHigh, size);

            // The camera hold's own correction this frame.
            if (FinalAscentCameraHold.ShiftFrame == Time.frameCount)
                { Hists[CamHold, motion].Add(FinalAscentCameraHold.Shift * 1000f); }

            // Time is kept as a double so the weight below keeps its precision.
            double now = Time.timeAsDouble;
            // Drops the history when a frame was skipped, when the camera or hand point moved more
            // than 1 m since the last frame, or when the clock did not advance. A clock that does
            // not advance would make now - _t0 zero or negative in the weight.
            if (_frameHave > 0 && (Time.frameCount != _lastFrame + 1 || (camPos - _cam1).sqrMagnitude > 1f || (hand - _h1).sqrMagnitude > 1f || now <= _t1))
            { _frameHave = 0; } // new map or teleport or stalled clock: no speeds straight across

            // Look input counts as quiet below a squared magnitude of 1e-6. A fit needs all three
            // frames to be quiet.
            bool quiet = me.input == null || me.input.lookInput.sqrMagnitude < 1e-6f;
            // Needs three frames in a row with the same motion. After a motion change nothing is
            // recorded or counted.
            if (_frameHave >= 2 && _motion0 == _motion1 && _motion1 == motion)
            {
                // Frames with mouse look are only counted, which feeds the mouse look percentage,
                // since turning the camera on purpose is not shake.
                if (!(_still0 && _still1 && quiet)) { Looked[_motion1]++; }
                else
                {
                    // Fraction of the span at which the middle frame lies; equal frame times give
                    // 0.5.
                    float w = (float)((_t1 - _t0) / (now - _t0));
                    // Camera position residual in mm. Example with w = 0.5: positions 0, 1.001 and
                    // 2 m along one axis give mid 1.001 and last 2. Then 1.001 - 2 × 0.5 = 0.001
                    // m, which is 1 mm.
                    float camMm = Residual(_cam1 - _cam0, camPos - _cam0, w).magnitude * 1000f;
                    Hists[0, _motion1].Add(camMm);
                    FinalAscentJitterTimeline.Add(0, _motion1, camMm);
                    // Rotation shake is the larger residual of the forward and up unit vectors.
                    // For small angles this is in radians, and it is turned into screen pixels.
                    float turnPx = Mathf.Max(Residual(_f1 - _f0, t.forward - _f0, w).magnitude,
                                             Residual(_u1 - _u0, t.up - _u0, w).magnitude) * _pxPerRad;
                    Hists[Turn, _motion1].Add(turnPx);
                    // dMm is in metres here, and the mm histogram gets it multiplied by 1000.
                    float dMm = Residual(_h1 - _h0, hand - _h0, w).magnitude;
                    // Converts the hand shake to an angle at its distance from the camera, then to
                    // pixels. Example: 1 mm at 0.5 m is 0.002 rad, about 1.5 px at 771 px per
                    // radian.
                    float handPx = dMm / Mathf.Max(0.15f, _h1.magnitude) * _pxPerRad; // hand distance floored at 150 mm
                    Hists[HandMm, _motion1].Add(dMm * 1000f);
                    FinalAscentJitterTimeline.Add(1, _motion1, dMm * 1000f);
                    Hists[HandPx, _motion1].Add(handPx);
                    // Worst samples are stamped with the middle frame's time since stage start and
                    // with its camera position.
                    float seconds = (float)(_t1 - _start);
                    Note(ref _worstHand, handPx, seconds, _motion1, _cam1);
                    Note(ref _worstCam, camMm, seconds, _motion1, _cam1);
                }
            }
            // Shifts the history: the current frame becomes the newer sample, and the newer one
            // becomes the older.
            _t0 = _t1; _t1 = now; _cam0 = _cam1; _cam1 = camPos;
            _f0 = _f1; _f1 = t.forward; _u0 = _u1; _u1 = t.up; _h0 = _h1; _h1 = hand;
            _still0 = _still1; _still1 = quiet; _motion0 = _motion1; _motion1 = motion;
            // Capped at 2, the number of earlier frames the fit needs.
            _frameHave = Mathf.Min(_frameHave + 1, 2);
            _lastFrame = Time.frameCount;
        }

        // Where the hand is: what it holds, else the left hand.
        private static Vector3 HandPoint(Character me)
        {
            // Uses the held item's position when there is one.
            Item held = me.data.currentItem;
            if (held != null) { return held.transform.position; }
            Bodypart hand = null; me.refs.ragdoll?.partDict?.TryGetValue(BodypartType.Hand_L, out hand);
            return hand != null ? hand.transform.position : me.Center; // last resort: the character's center
        }

        /// <summary>
        /// Logs the setup once per session: interpolation of the hip and head rigidbodies, the
        /// fixed and maximum step, screen size, field of view and how many mm one pixel covers at
        /// 0.5 m.
        /// </summary>
        private static void Tell(Character me, float fov)
        {
            if (_told) { return; }
            _told = true;
            Rigidbody hip = null, head = null; var dict = me.refs.ragdoll?.partDict;
            if (dict != null) { if (dict.TryGetValue(BodypartType.Hip, out Bodypart h) && h != null) { hip = h.Rig; } if (dict.TryGetValue(BodypartType.Head, out Bodypart e) && e != null) { head = e.Rig; } }
            Plugin.Log.LogInfo("[FinalAscent] Jitter probe on: rig interpolation hip " + (hip != null ? hip.interpolation.ToString() : "-") + " head " + (head != null ? head.interpolation.ToString() : "-") + ", fixed step " + F(Time.fixedDeltaTime * 1000f, "F1") + " ms, "
                + $"catch-up limit {F(Time.maximumDeltaTime * 1000f, "F0")} ms, screen {Screen.width}x{Screen.height}, fov " + F(fov, "F0") + ", 1 px at 0.5 m = " + F(0.5f / _pxPerRad * 1000f, "F2") + " mm. Values are high-frequency residuals (p50/p95/max per motion); positions are world.");
        }

        #region The own step's ragdoll

        // Each step: the body positions relative to the hip, the limb scatter against last step, the reversals.
        internal static void StepSample(CharacterRagdoll ragdoll, Character me)
        {
            // Same guard and failure handling as FrameSample. The step fit keeps its own history,
            // separate from the frame fit.
            if (_failed || !_open) { return; }
            try { Step(ragdoll, me); }
            catch (Exception ex) { _failed = true; Live = false; Plugin.Log.LogWarning("[FinalAscent] Jitter probe step off for this session: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Fits each body part's offset from the hip over three consecutive steps. The second
        /// difference rel - 2 r1 + r0 is zero when an offset stays still or changes evenly, so its
        /// largest magnitude across parts is the step's limb error. A reversal against the previous
        /// second difference marks a twitch.
        /// </summary>
        private static void Step(CharacterRagdoll ragdoll, Character me)
        {
            List<Bodypart> parts = ragdoll.partList;
            Bodypart hip = null; ragdoll.partDict?.TryGetValue(BodypartType.Hip, out hip);
            // A missing hip or part list, death or warping drops the history.
            if (parts == null || hip == null || hip.Rig == null || me.data == null || me.data.dead || me.warping)
            { _stepHave = 0; return; }
            int n = parts.Count;
            // A new part count reallocates the buffers and restarts the history.
            if (_r0.Length != n) { _r0 = new Vector3[n]; _r1 = new Vector3[n]; _d2 = new Vector3[n]; _stepHave = 0; }

            // Offsets are taken from the hip so the body's travel through the world does not
            // count.
            Vector3 hipPos = hip.Rig.position;
            // Grounding and control tallies count every step that gets this far, before any
            // settling or tear filter.
            _gSteps++;
            _gStepGrounded += me.data.isGrounded ? 1 : 0;
            int motion = MotionOf(me);
            _controlSum += me.data.currentRagdollControll; _controlSteps++;
            _lowControl += me.data.currentRagdollControll < 0.95f ? 1 : 0;
            _passingOut += me.data.passOutValue > 0f ? 1 : 0;
            FinalAscentJitterTimeline.Step(hipPos, motion);
            FinalAscentJitterTimeline.Rounding(hip.transform.position - hipPos, hip.Rig.linearVelocity, motion);
            // Settled means this step and the two before share one motion, the same rule the frame
            // fit uses.
            bool settled = _stepMotion0 == _stepMotion1 && _stepMotion1 == motion; // no motion change at either side
            _stepMotion0 = _stepMotion1; _stepMotion1 = motion;

            float maxCurvature = 0f, head = -1f;
            bool hasTwitch = false, tore = false;
            for (int i = 0; i < n; i++)
            {
                Bodypart p = parts[i];
                // A missing part reads as offset zero, the hip itself.
                Vector3 rel = (p != null && p.Rig != null) ? p.Rig.position - hipPos : Vector3.zero;
                if (_stepHave >= 2)
                {
                    // Displacement curvature over the last three steps.
                    Vector3 c = rel - 2f * _r1[i] + _r0[i];
                    float mag = c.magnitude;
                    // Any part whose second difference passes 1 m marks the step as torn. A torn
                    // step is left out of the histograms and restarts the history.
                    if (mag > 1f) { tore = true; }
                    maxCurvature = Mathf.Max(maxCurvature, mag);
                    // The head's value is kept separately; -1 means no head part was found.
                    if (p != null && p.partType == BodypartType.Head) { head = mag; }
                    // Straight reversal versus previous step, above the solver's own step-size hum.
                    if (mag > TwitchLeast && _d2[i].magnitude > TwitchLeast && Vector3.Dot(c, _d2[i]) < 0f) { hasTwitch = true; }
                    _d2[i] = c;
                }
                else { _d2[i] = Vector3.zero; }
                _r0[i] = _r1[i]; _r1[i] = rel;
            }
            if (_stepHave >= 2 && !tore && settled)
            {
                Steps[motion]++;
                // Only stand (0) and walk (1) steps are traced to a floor.
                if (motion <= 1) { Ground(hipPos, maxCurvature, motion == 0); }
                _solverSteps++;
                _solverOn += FinalAscentSolverBoost.On ? 1 : 0;
                // Histogram values are stored in mm.
                Hists[Limb, motion].Add(maxCurvature * 1000f);
                FinalAscentJitterTimeline.Add(3, motion, maxCurvature * 1000f);
                if (head >= 0f) { Hists[Head, motion].Add(head * 1000f); FinalAscentJitterTimeline.Add(2, motion, head * 1000f); }
                if (hasTwitch) { Twitches[motion]++; }
                Note(ref _worstLimb, maxCurvature * 1000f, Time.time - _start, motion, hipPos);
            }
            // A torn step resets the history to zero, so the next two steps only refill it.
            _stepHave = tore ? 0 : Mathf.Min(_stepHave + 1, 2);
        }

        // The floor the body stands on now: stored by collider, with the step's limb error measured per floor.
        private static void Ground(Vector3 hip, float limb, bool standing)
        {
            // Looks straight down 2.5 m from the hip against terrain layers, ignoring triggers.
            // With no hit, nothing is tallied.
            if (!Physics.Raycast(hip, Vector3.down, out RaycastHit hit, 2.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                || hit.collider == null) { return; }
            int key = hit.collider.GetInstanceID();
            if (!GroundNames.TryGetValue(key, out string name)) { name = GroundName(hit.collider); GroundNames[key] = name; }
            if (!Grounds.TryGetValue(name, out GroundTally g))
            {
                // At most 64 distinct names are tallied; steps on further new floors are dropped.
                if (Grounds.Count >= 64) { return; }
                // Moving means a rigidbody that is not kinematic. Local is -1 for anything but a
                // mesh collider that has a mesh.
                g = new GroundTally { Kind = hit.collider.GetType().Name, Moving = hit.rigidbody != null && !hit.rigidbody.isKinematic, Local = LocalReach(hit.collider) };
                Grounds[name] = g;
            }
            g.Steps++; g.LimbSum += limb;
            if (standing) { g.StandSteps++; g.StandLimbSum += limb; }
        }

        // Reach of a mesh collider's own shape: largest local coordinate times the largest axis scale.
        private static float LocalReach(Collider c)
        {
            // A negative reach tells the report to print a dash.
            if (!(c is MeshCollider mc) || mc.sharedMesh == null) { return -1f; }
            Bounds b = mc.sharedMesh.bounds;
            Vector3 s = c.transform.lossyScale;
            // Uses the largest absolute scale axis, so a negative (mirrored) scale still counts by
            // its size.
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            // Takes the larger of the two bounds corners by their largest coordinate, then applies
            // the scale.
            return Mathf.Max(FinalAscentClimbHold.Largest(b.min), FinalAscentClimbHold.Largest(b.max)) * scale;
        }

        // The collider's name, with the topmost ancestor below the root when there is one.
        private static string GroundName(Collider c)
        {
            Transform t = c.transform;
            // Climbs until t is a direct child of the root, or the root itself. Example: collider
            // Rock under Cliffs under a root gives 'Rock in Cliffs', while a collider already at
            // that level keeps its plain name.
            while (t.parent != null && t.parent.parent != null) { t = t.parent; }
            return t == c.transform ? c.name : c.name + " in " + t.name;
        }

        // After the game's ground check: what it decided and what it had to go on.
        internal static void Evaluated(Character me, int samples)
        {
            // Ignored while the probe is off. The two eval flags are set before the open check, so
            // they stay current with no stage open, as MotionOf needs.
            if (!Live || me == null || me.data == null) { return; }
            CharacterData d = me.data;
            _evalKnown = true;
            _lastEvalGrounded = d.isGrounded;
            if (!_open) { return; }
            _gEvals++;
            _gEvalGrounded += d.isGrounded ? 1 : 0;
            _gWithSamples += samples > 0 ? 1 : 0;
            _gSampleSum += samples;
            // Counts checks where more than 0.3 s have passed since the jump and no climb handle
            // or climb is active.
            _gCanStand += d.sinceJump > 0.3f && d.currentClimbHandle == null && !d.isClimbing ? 1 : 0;
            Bodypart hip = null; me.refs.ragdoll?.partDict?.TryGetValue(BodypartType.Hip, out hip);
            if (hip != null && hip.Rig != null)
            {
                Vector3 p = hip.Rig.position;
                // Hip ray: a linecast down the target hip height plus 0.3 m, counted when it hits
                // terrain.
                _gHipRay += Physics.Linecast(p, p + Vector3.down * (d.targetHipHeight + 0.3f), HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) ? 1 : 0;
            }
        }
        #endregion

        #region Other mods, stand hold and helpers

        // Whether another mod (Cube-X's Fly flag) flies the own character.
        internal static bool ForeignFlight()
        {
            // The lookup runs on the first call only, and its result, found or not, is kept for
            // the session.
            if (!_flyLooked)
            {
                _flyLooked = true;
                Type menu = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly that has the type wins.
                    menu = menu ?? asm.GetType("CubeX.Features.MenuFeatures", false);
                }
                _flyField = menu != null ? menu.GetField("Fly", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static) : null;
                // A field of any other type is treated as absent, which keeps the cast below
                // valid.
                if (_flyField != null && _flyField.FieldType != typeof(bool)) { _flyField = null; }
            }
            return _flyField != null && (bool)_flyField.GetValue(null);
        }

        /// <summary>
        /// Counts one stand hold outcome by its index into GateNames, and ignores out-of-range
        /// reasons. A non-null ground name replaces the last one kept.
        /// </summary>
        internal static void Gate(int reason, string ground)
        {
            if (Live && _open && reason >= 0 && reason < Gates.Length)
            {
                Gates[reason]++;
                FinalAscentJitterTimeline.Gate(reason);
                if (ground != null) { _movingGround = ground; }
            }
        }

        /// <summary>
        /// Records a stand hold correction, times 1000, under the current motion. Calling MotionOf
        /// here also moves the airborne time.
        /// </summary>
        internal static void Kick(Character me, float change)
        {
            if (Live && _open && me != null && me.data != null)
            {
                Hists[HoldKick, MotionOf(me)].Add(change * 1000f);
                FinalAscentJitterTimeline.Shift(change * 1000f);
            }
        }

        // What is left of the middle sample after a straight line through the first and last.
        internal static Vector3 Residual(Vector3 mid, Vector3 last, float w) => mid - last * w;

        // Pixels per radian: the screen height over twice the tangent of half the vertical field of view.
        internal static float PxPerRad(int height, float fovDeg)
            => height / (2f * Mathf.Tan(Mathf.Clamp(fovDeg, 10f, 170f) * 0.5f * Mathf.Deg2Rad));

        /// <summary>
        /// Keeps the largest value from a steady motion; on a tie the earlier sample stays.
        /// </summary>
        private static void Note(ref Worst worst, float value, float at, int motion, Vector3 where)
        {
            if (Steady(motion) && value > worst.Value)
            { worst = new Worst { Value = value, At = at, Motion = motion, Where = where, Set = true }; }
        }

        /// <summary>
        /// Formats with the invariant culture so the log always uses a dot for decimals.
        /// </summary>
        private static string F(float v, string f) => v.ToString(f, Inv);

        /// <summary>
        /// Gives the p50/p95/max of one histogram.
        /// </summary>
        private static string Q(Hist h, string f) => F(h.Quantile(0.5f), f) + "/" + F(h.Quantile(0.95f), f) + "/" + F(h.Most, f);
        #endregion

        #region Run-end report

        // The worse of hand and camera, the camera's p95 read as pixels at 0.5 m.
        private static float Seen(int s)
        {
            // Turns the camera p95 in mm into the pixels it would shift a point 0.5 m away.
            // Example: 1 mm becomes 0.002 rad, about 1.5 px at 771 px per radian. This is zero
            // until a frame has set the pixel scale.
            float cam = _pxPerRad > 0f ? Hists[0, s].Quantile(0.95f) / 1000f / 0.5f * _pxPerRad : 0f;
            return Mathf.Max(Hists[HandPx, s].Quantile(0.95f), cam);
        }

        // A quantile over the steady motions, weighted by their seconds.
        private static float Weighted(int metric, float q, out float seconds)
        {
            double sum = 0;
            seconds = 0f;
            for (int m = 0; m < Motions; m++)
            {
                // Only steady motions that have both hand pixel samples and samples of the
                // requested metric take part.
                if (!Steady(m) || Hists[HandPx, m].Count == 0 || Hists[metric, m].Count == 0) { continue; }
                // For the score (hand pixels at p95 or above), the worse of hand and camera from
                // Seen is used in place of the hand alone.
                float v = metric == HandPx && q >= 0.95f ? Seen(m) : Hists[metric, m].Quantile(q);
                // Example: stand at 0.8 px for 100 s and walk at 1.6 px for 50 s give (80 + 80) /
                // 150 = 1.07 px.
                sum += v * Seconds[m];
                seconds += Seconds[m];
            }
            // Returns zero when no steady motion qualified. Book uses the returned seconds to skip
            // such stages.
            return seconds > 0f ? (float)(sum / seconds) : 0f;
        }

        /// <summary>
        /// The stage score: the seconds-weighted perceived p95 in pixels.
        /// </summary>
        private static float Score(out float seconds) => Weighted(HandPx, 0.95f, out seconds);

        private static string StageText(float seconds)
        {
            var b = new System.Text.StringBuilder();
            // Float spacing at the largest coordinate, in mm. Dividing camera p50 by it gives how
            // many float steps the camera shakes.
            float step = FinalAscentClimbHold.Ulp(_largeHigh) * 1000f;
            float score = Score(out _);
            b.Append(_name).Append(" (key ").Append(_key).Append("): ").Append(F(seconds, "F0")).Append(" s, largest coordinate ")
                .Append(F(_largeLow, "F0")).Append("..").Append(F(_largeHigh, "F0")).Append(" (float step ").Append(F(step, "F2"))
                .Append(" mm), perceived p95 ").Append(F(score, "F2")).Append(" px");
            bool first = true;
            // Only stand, stand with the hold off and hang get this ratio.
            foreach (int s in new[] { 0, StandOff, 3 })
            {
                if (Hists[0, s].Count > 0 && step > 0f)
                {
                    b.Append(first ? ", camera p50 in float steps: " : ", ").Append(MotionNames[s]).Append(' ').Append(F(Hists[0, s].Quantile(0.5f) / step, "F2"));
                    first = false;
                }
            }
            b.Append(FinalAscentStandHold.SwitchedOffNow ? ", stand hold A/B: OFF now" : ", stand hold A/B: on now");
            b.Append(", solver boost ").Append(_solverSteps > 0 ? F(100f * _solverOn / _solverSteps, "F0") + " % of steps" : "-").Append(FinalAscentSolverBoost.On ? " (on now)" : " (off now)");
            for (int m = 0; m < Motions; m++)
            {
                // Leaves out motions under one second and motions with neither frame nor step
                // samples.
                if (Seconds[m] < 1f || (Hists[0, m].Count == 0 && Steps[m] == 0)) { continue; }
                // Twitches per second of sampled steps, where steps times the fixed step is the
                // time those steps covered.
                float twitchRate = Steps[m] > 0 ? Twitches[m] / (Steps[m] * Time.fixedDeltaTime) : 0f;
                // Fitted frames plus frames skipped for mouse look give the base of the mouse look
                // percentage.
                int frames = Hists[0, m].Count + Looked[m];
                b.Append("; ").Append(MotionNames[m]).Append(' ').Append(F(Seconds[m], "F0")).Append(" s (mouse look ")
                    .Append(F(frames > 0 ? 100f * Looked[m] / frames : 0f, "F0")).Append(" %): camera ").Append(Q(Hists[0, m], "F2")).Append(" mm");
                if (Hists[Turn, m].Count > 0) { b.Append(", turn ").Append(Q(Hists[Turn, m], "F2")).Append(" px"); }
                b.Append(", hand ").Append(Q(Hists[HandMm, m], "F2")).Append(" mm = ").Append(Q(Hists[HandPx, m], "F2")).Append(" px");
                if (Steps[m] > 0)
                {
                    b.Append(", head ").Append(Q(Hists[Head, m], "F2")).Append(" mm, limbs ").Append(Q(Hists[Limb, m], "F2"))
                        .Append(" mm, twitches ").Append(F(twitchRate, "F1")).Append("/s");
                }
                if (Hists[CamHold, m].Count > 0) { b.Append(", camera hold moved ").Append(Q(Hists[CamHold, m], "F3")).Append(" mm"); }
                if (Hists[HoldKick, m].Count > 0)
                { b.Append(", stand hold shift ").Append(Q(Hists[HoldKick, m], "F1")).Append(" mm/s in ").Append(Hists[HoldKick, m].Count).Append(" steps"); }
            }
            AppendBody(b);
            AppendWorst(b, "hand", _worstHand, "px");
            AppendWorst(b, "camera", _worstCam, "mm");
            AppendWorst(b, "limb", _worstLimb, "mm");
            return b.ToString();
        }

        // Grounding, ragdoll control, the grounds stood on and the stand hold's outcomes.
        private static void AppendBody(System.Text.StringBuilder b)
        {
            // Percentage that reads zero for an empty base instead of dividing by it.
            float Pct(int part, int of) => of <= 0 ? 0f : 100f * part / of;
            if (_gSteps > 0)
            {
                b.Append("; grounding: at step start ").Append(F(Pct(_gStepGrounded, _gSteps), "F0")).Append(" % of ").Append(_gSteps)
                    .Append(" steps, ground checks per step ").Append(F((float)_gEvals / _gSteps, "F2"))
                    .Append(", after the check ").Append(F(Pct(_gEvalGrounded, _gEvals), "F0")).Append(" % grounded, contact samples in ")
                    .Append(F(Pct(_gWithSamples, _gEvals), "F0")).Append(" % (mean ").Append(F(_gEvals > 0 ? (float)_gSampleSum / _gEvals : 0f, "F1"))
                    .Append("), hip ray hits ").Append(F(Pct(_gHipRay, _gEvals), "F0")).Append(" %, jump/handle rule allows standing ")
                    .Append(F(Pct(_gCanStand, _gEvals), "F0")).Append(" %");
            }
            if (_controlSteps > 0)
            {
                b.Append("; ragdoll control mean ").Append(F((float)(_controlSum / _controlSteps), "F3")).Append(", under 0.95 in ")
                    .Append(F(100f * _lowControl / _controlSteps, "F1")).Append(" % of steps, passing out in ")
                    .Append(F(100f * _passingOut / _controlSteps, "F1")).Append(" %");
            }
            // Copies the tallies and sorts them by step count, most first. Only the top four are
            // printed, with seconds derived from steps times the fixed step.
            var grounds = new List<KeyValuePair<string, GroundTally>>(Grounds);
            grounds.Sort((x, y) => y.Value.Steps.CompareTo(x.Value.Steps));
            for (int i = 0; i < grounds.Count && i < 4; i++)
            {
                GroundTally g = grounds[i].Value;
                b.Append(i == 0 ? "; ground (stand+walk steps, limb mean, standing only, shape-space reach): " : ", ")
                    .Append("'").Append(grounds[i].Key).Append("' ").Append(g.Kind).Append(g.Moving ? " moving" : "").Append(' ')
                    .Append(F(g.Steps * Time.fixedDeltaTime, "F0")).Append(" s ").Append(F((float)(g.LimbSum / Math.Max(1, g.Steps) * 1000.0), "F1"))
                    .Append(" mm, standing ").Append(F(g.StandSteps * Time.fixedDeltaTime, "F0")).Append(" s ")
                    .Append(g.StandSteps > 0 ? F((float)(g.StandLimbSum / g.StandSteps * 1000.0), "F1") + " mm" : "-")
                    .Append(", reach ").Append(g.Local >= 0f ? F(g.Local, "F0") + " (step " + F(FinalAscentClimbHold.Ulp(g.Local) * 1000f, "F2") + " mm)" : "-");
            }
            int total = 0;
            foreach (int n in Gates) { total += n; }
            if (total > 0)
            {
                // The standing outcomes are held, in-band and settling, and the share held is how
                // often the hold moved the body.
                int held = Gates[Array.IndexOf(FinalAscentStandHold.GateNames, "held")];
                int inBand = Gates[Array.IndexOf(FinalAscentStandHold.GateNames, "in-band")];
                int settling = Gates[Array.IndexOf(FinalAscentStandHold.GateNames, "settling")];
                int standing = held + inBand + settling;
                if (standing > 0) { b.Append("; stand hold moved the body in ").Append(F(100f * held / standing, "F1")).Append(" % of its standing steps"); }
                b.Append("; stand hold steps by outcome:");
                for (int i = 0; i < Gates.Length; i++)
                {
                    if (Gates[i] > 0) { b.Append(' ').Append(FinalAscentStandHold.GateNames[i]).Append(' ').Append(Gates[i]); }
                }
                if (_movingGround != null) { b.Append(" (moving ground '").Append(_movingGround).Append("')"); }
            }
        }

        /// <summary>
        /// Skips kinds never set. Otherwise prints the value, seconds since stage start, the motion
        /// name and the world position rounded to metres.
        /// </summary>
        private static void AppendWorst(System.Text.StringBuilder b, string what, Worst w, string unit)
        {
            if (!w.Set) { return; }
            b.Append("; worst ").Append(what).Append(' ').Append(F(w.Value, "F2")).Append(" ").Append(unit)
                .Append(" at +").Append(F(w.At, "F1")).Append(" s ").Append(MotionNames[w.Motion])
                .Append(" (").Append(F(w.Where.x, "F0")).Append(" / ").Append(F(w.Where.y, "F0")).Append(" / ").Append(F(w.Where.z, "F0")).Append(')');
        }

        // The row for the per-stage overview: perceived p95 score, hand p50 in pixels and limb p50.
        private static void Book(float seconds)
        {
            // Stages without steady time are not booked, so they never reach the overview.
            float score = Score(out float secs);
            if (secs <= 0f) { return; }
            // Step is stored in mm and later serves as the grouping key in OverviewText.
            Run.Add(new Entry { Key = _key, Name = _name, Seconds = seconds, Step = FinalAscentClimbHold.Ulp(_largeHigh) * 1000f,
                Score = score, Median = Weighted(HandPx, 0.5f, out _), Limb = Weighted(Limb, 0.5f, out _) });
        }

        internal static void Overview(string why)
        {
            // Stays silent when nothing is new since the last overview, so repeated run ends do
            // not repeat the line.
            if (Run.Count == 0 || Run.Count == _toldEntries) { return; }
            _toldEntries = Run.Count;
            Plugin.Log.LogInfo("[FinalAscent] Jitter overview (" + why + "): " + OverviewText(Run) + ".");
        }

        // The overview's text: stages merged by key and ranked by score, then the same grouped by float step.
        internal static string OverviewText(List<Entry> run)
        {
            // Merges entries that share a key into seconds-weighted averages and keeps the larger
            // float step. Example: two 60 s stages scoring 1.5 and 2.5 merge to 2.0 over 120 s.
            var merged = new List<Entry>();
            foreach (Entry e in run)
            {
                int idx = merged.FindIndex(m => m.Key == e.Key);
                if (idx < 0) { merged.Add(e); continue; }
                Entry m = merged[idx]; float s = m.Seconds + e.Seconds;
                m.Score = (m.Score * m.Seconds + e.Score * e.Seconds) / s;
                m.Median = (m.Median * m.Seconds + e.Median * e.Seconds) / s;
                m.Limb = (m.Limb * m.Seconds + e.Limb * e.Seconds) / s;
                m.Seconds = s;
                m.Step = Mathf.Max(m.Step, e.Step);
                merged[idx] = m;
            }
            // Worst score first; equal scores fall back to key order.
            merged.Sort((a, b) => b.Score != a.Score ? b.Score.CompareTo(a.Score) : a.Key.CompareTo(b.Key));
            var sb = new System.Text.StringBuilder("stages by perceived p95/p50 (worse of hand and camera at 0.5 m; steady motions, no mouse look) and limb p50: ");
            for (int i = 0; i < merged.Count; i++)
            { sb.Append(i > 0 ? ", " : "").Append(merged[i].Name).Append(' ').Append(F(merged[i].Score, "F2")).Append('/').Append(F(merged[i].Median, "F2")).Append(" px, limbs ").Append(F(merged[i].Limb, "F1")).Append(" mm (").Append(F(merged[i].Step, "F2")).Append(" mm, ").Append(F(merged[i].Seconds, "F0")).Append(" s)"); }
            // Groups the unmerged entries by exact float step, ascending. Each group sums score,
            // median and limb, each times seconds, plus the seconds themselves. Example: at step
            // 0.488, scores 1.5, 2.5 and 1.0 over 60, 60 and 40 s average to (90 + 150 + 40) / 160
            // = 1.75.
            var groups = new SortedDictionary<float, float[]>();
            foreach (Entry e in run)
            {
                if (!groups.TryGetValue(e.Step, out float[] a)) { groups[e.Step] = a = new float[4]; }
                a[0] += e.Score * e.Seconds; a[1] += e.Seconds; a[2] += e.Median * e.Seconds; a[3] += e.Limb * e.Seconds;
            }
            sb.Append("; by float step: ");
            bool first = true;
            foreach (var kv in groups)
            {
                float ts = kv.Value[1];
                sb.Append(first ? "" : ", ").Append(F(kv.Key, "F2")).Append(" mm ").Append(F(kv.Value[0] / ts, "F2")).Append('/').Append(F(kv.Value[2] / ts, "F2"))
                    .Append(" px, limbs ").Append(F(kv.Value[3] / ts, "F1")).Append(" mm (").Append(F(ts, "F0")).Append(" s)");
                first = false;
            }
            return sb.ToString();
        }
        #endregion

        #region Test seam

        /// <summary>
        /// Runs checks that need no scene and returns one ok or FAIL line for each. They cover the
        /// line fit, histogram quantiles, the flown test, pixels per radian and the overview's
        /// merging and grouping.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> t = new List<string>();
            void Check(string what, bool ok) => t.Add((ok ? "ok " : "FAIL ") + "jitter probe: " + what);
            Vector3 start = new Vector3(0.3f, 5128.7f, 5441.2f), drift = new Vector3(0.4f, 1.1f, -3.2f);
            // Mid and last lie on one straight line from start, at 0.013 and 0.031 of the drift.
            // The weight passed below is 0.013 / 0.031.
            Vector3 mid = start + drift * 0.013f, last = start + drift * 0.031f;

            float far = Residual(mid - start, last - start, 0.41935486f).magnitude;
            // Far from the origin, rounding of coordinates near 5441 allows up to one and a half
            // float steps of residual.
            Check("straight far line within one step (" + F(far * 1000f, "F3") + " mm)", far <= 1.5f * FinalAscentClimbHold.Ulp(5441.2f));
            Vector3 freeze = new Vector3(0.3f, 12.7f, 41.2f);
            float near = Residual(freeze + drift * 0.013f - freeze, freeze + drift * 0.031f - freeze, 0.41935486f).magnitude;
            // Near the origin the same line must come out almost exactly straight.
            Check("straight near line clean (" + F(near * 1000f, "F4") + " mm)", near < 1e-5f);
            Vector3 timeBump = Residual(mid + new Vector3(0f, 0.001f, 0f) - start, last - start, 0.41935486f);
            // A 1 mm vertical bump on the middle sample must read back as about 1 mm.
            Check("1 mm bump reads 1 mm (" + F(timeBump.magnitude * 1000f, "F3") + ")", Mathf.Abs(timeBump.magnitude - 0.001f) < 0.0006f);

            var h = new Hist();
            for (int v = 1; v <= 100; v++) { h.Add(v * 0.01f); }
            float p50 = h.Quantile(0.5f), p95 = h.Quantile(0.95f);
            Check("percentiles p50 " + F(p50, "F3") + " p95 " + F(p95, "F3") + " max " + F(h.Most, "F2"), Mathf.Abs(p50 - 0.5f) < 0.06f && Mathf.Abs(p95 - 0.95f) < 0.1f && h.Most == 1f);
            // Passes only when the other mod's flag is absent or false.
            Check("without Cube-X nothing counts as flown", !ForeignFlight());

            float oneRad = PxPerRad(1080, 70f);
            // 1080 / (2 × tan 35°) ≈ 771.2.
            Check("pixels per radian at 1080p 70 deg (" + F(oneRad, "F1") + ")", Mathf.Abs(oneRad - 771.2f) < 0.5f);

            string compare = OverviewText(new List<Entry>
            {
                new Entry { Key = 192, Name = "Caldera", Seconds = 100f, Step = 0.244f, Score = 0.4f, Median = 0.2f, Limb = 3f },
                new Entry { Key = 257, Name = "Citadel", Seconds = 60f, Step = 0.488f, Score = 1.5f, Median = 0.5f, Limb = 10f },
                new Entry { Key = 257, Name = "Citadel", Seconds = 60f, Step = 0.488f, Score = 2.5f, Median = 1.5f, Limb = 20f },
                new Entry { Key = 256, Name = "Kiln", Seconds = 40f, Step = 0.488f, Score = 1.0f, Median = 0.4f, Limb = 5f }
            });
            // Expected: the Citadel pair merges to 2.00 over 120 s and ranks first, and step 0.488
            // groups Citadel and Kiln to 1.75 over 160 s.
            Check("overview ranks and merges -> " + compare, compare.Contains("and limb p50: Citadel 2.00/1.00 px, limbs 15.0 mm (0.49 mm, 120 s), Kiln 1.00/0.40 px, limbs 5.0 mm")
                && compare.Contains("by float step: 0.24 mm 0.40/0.20 px, limbs 3.0 mm (100 s), 0.49 mm 1.75/0.85 px, limbs 12.5 mm (160 s)"));
            return t;
        }
        #endregion
    }
}
