/*
 * Installs timing markers into the Unity player loop and Harmony timers on Photon's handler, then
 * closes out each frame from the marker that opens the Initialization phase. Sync decides between
 * Start and Stop. Start wraps the loop, opens the profiler recorders and resets the window. Every
 * later frame-start call settles or accumulates the frame just ended, may write a hitch line, and
 * at window end reports, rotates the A/B group and resets. All state is static: the slot-indexed
 * arrays hold window totals, and the Sys arrays hold totals for a single frame. Stop strips the
 * markers and the patches again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Peak;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.LowLevel;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using PlayerLoopSystem = UnityEngine.LowLevel.PlayerLoopSystem;

namespace TrueFinalAscent
{
    // Frame census for diagnosing TFA runs: off unless Diagnose is on during a TFA run. Marker systems wrapped around
    // the player loop phases time each stretch of the frame and the garbage it makes; Photon's network service is timed
    // through Harmony hooks. Every 10 s one line: per-frame averages per stretch, the longest frame's split, GC figures,
    // profiler stats and the census, while the thrift fix groups are switched off one per window for an A/B comparison.
    // Each window starts with settling frames that are dropped, not averaged in.
    internal static partial class FinalAscentThriftProbe
    {
        /// <summary>
        /// Slot values index every per-slot array. Named fixed-phase systems take the indexes after
        /// Count, and Count itself also means "no slot" in PhaseOf and SubOf.
        /// </summary>
        private enum Slot { Init, Early, Fixed, Physics, FixedScripts, PreUpdate, Update, UpdateScripts, PreLate, Animation, LateScripts, PostLate, PhotonIn, PhotonOut, Renderers, Skinned, Particles, Audio, Finish, Present, Pace, Wait, Count }
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Length of one A/B window in unscaled seconds; Reset sets the window end this far ahead.
        /// </summary>
        private const float Window = 10f;
        /// <summary>
        /// Number of frames dropped at the start of each window before averaging begins, so the
        /// flip and its after-effects do not skew a window.
        /// </summary>
        private const int Settle = 30;

        internal static bool Running { get; private set; }

        // Per-system stretches for the hitch blame line: each system's begin tick and its time this frame, by label
        private static readonly Type TimePhase = Type.GetType("UnityEngine.PlayerLoop.TimeUpdate, UnityEngine.CoreModule");
        /// <summary>
        /// Capacity of the per-system table. SysOf gives no row to any system labelled after 256
        /// distinct labels.
        /// </summary>
        private const int SysMax = 256;
        /// <summary>
        /// Timestamp taken at each system's begin marker. It is zeroed at the end marker, so a
        /// begin without a matching end in the same frame adds nothing.
        /// </summary>
        private static readonly long[] SysStarted = new long[SysMax];
        /// <summary>
        /// Per-system ticks for the current frame only; FrameStartCore clears the used rows at each
        /// frame start after Blame has read them.
        /// </summary>
        private static readonly long[] SysSum = new long[SysMax];
        private static readonly string[] SysLabel = new string[SysMax];
        /// <summary>
        /// Number of labels assigned so far; Start resets it before wrapping the loop again.
        /// </summary>
        private static int _sys;
        /// <summary>
        /// Buffer for up to four of the latest frame timings used by Timings.
        /// </summary>
        private static readonly FrameTiming[] Recent = new FrameTiming[4];

        // Frame timing, wait breakdown and the profiler stats — read once per probe frame into the per-frame sums
        private static readonly string[] StatNames = {
            "CPU Main Thread Present Wait Time", "Gfx.WaitForPresentOnGfxThread", "CPU Render Thread Frame Time", "GPU Frame Time" };
        private static readonly string[] StatShort = { "present wait", "gfx wait", "render thread", "gpu" };
        // Nanosecond stats are summed as ms
        private static readonly bool[] StatNs = new bool[StatNames.Length];
        /// <summary>
        /// Running window total of each profiler stat in ms, averaged over _frames in Gpu.
        /// </summary>
        private static readonly double[] StatSum = new double[StatNames.Length];
        /// <summary>
        /// Single-entry buffer that ReadStats fills with the latest frame timing on each counted
        /// frame.
        /// </summary>
        private static readonly FrameTiming[] Timing = new FrameTiming[1];
        private static ProfilerRecorder[] _stats;
        private static double _waitSum, _gpuSum, _renderSum, _mainSum;
        /// <summary>
        /// Number of counted frames for which the frame timing manager returned a sample; the
        /// timing averages divide by this, not by _frames.
        /// </summary>
        private static int _timed;
        private const int BlameMost = 6, BlameMostBig = 16;          // hitch blame lines per window; frames of BigMs
        private const double BigMs = 250;                            // and up get the larger allowance
        private static int _blamed, _blameSkipped;
        private const int NamedMax = 16;             // fixed-phase systems without a slot of their own, timed in the slots after Slot.Count
        /// <summary>
        /// Fixed-phase system names in first-seen order; Named[i] is timed in slot Slot.Count + i.
        /// </summary>
        private static readonly string[] Named = new string[NamedMax];
        private static int _named;
        private static bool _namesTold;

        /// <summary>
        /// Open timestamp per slot, zeroed by Close so a Close without a matching Open is ignored.
        /// </summary>
        private static readonly long[] Started = new long[(int)Slot.Count + NamedMax];
        /// <summary>
        /// Ticks per slot summed over the counted frames of the window. During settling the sum is
        /// cleared every frame.
        /// </summary>
        private static readonly long[] Sum = new long[(int)Slot.Count + NamedMax];
        /// <summary>
        /// Snapshot of Sum taken at each frame start. Sum minus FrameBase is therefore what each
        /// slot spent in the frame just ended.
        /// </summary>
        private static readonly long[] FrameBase = new long[(int)Slot.Count + NamedMax];
        /// <summary>
        /// Per-slot split of the longest counted frame in the window.
        /// </summary>
        private static readonly long[] MaxSlots = new long[(int)Slot.Count + NamedMax];
        private static readonly FinalAscentHitchTally Tally = new FinalAscentHitchTally();
        /// <summary>
        /// _frameAt is the timestamp of the last frame start, where zero means none yet. _frameSum
        /// and _frameMax are in Stopwatch ticks.
        /// </summary>
        private static long _frameAt, _frameSum, _frameMax;
        private static int _frames, _settle;
        private static float _windowEnd, _censusAt, _windowStart;
        private static int _gcAt, _gcs, _gcFrames;
        /// <summary>
        /// _usedAt is the Mono used size at the last frame start. _gcFrameMax and _calmMax are the
        /// longest frames with and without a gen-0 collection.
        /// </summary>
        private static long _usedAt, _gcFrameMax, _calmMax;
        private static float _maxAt;
        private static bool _maxGc;
        /// <summary>
        /// _afterGc holds the Mono used size seen at the last frame with a collection, or -1 when
        /// the window has had none.
        /// </summary>
        private static long _allocSum, _afterGc;
        /// <summary>
        /// Mono used size captured when each slot opened; Close adds only positive growth to Alloc.
        /// </summary>
        private static readonly long[] UsedAt = new long[(int)Slot.Count + NamedMax];
        private static readonly long[] Alloc = new long[(int)Slot.Count + NamedMax];
        private static HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Milliseconds the last window flip took; -1 until a flip has happened since Start.
        /// </summary>
        private static double _flipMs = -1;
        private static long _iterStart, _iterEnd, _probeSelf;        // start of the time update phase, end of PostLateUpdate (the gap between loops), and the probe's own work at frame start
        private static readonly FinalAscentThriftAb Ab = new FinalAscentThriftAb();
        /// <summary>
        /// Position in the A/B rotation. Starting at -1 makes the first Rotate pick group 0.
        /// </summary>
        private static int _round = -1;

        private static bool _lastFlipped;                             // the window flip ran in the frame that is blamed next

        /// <summary>
        /// Clearing _gaveUp whenever Diagnose is off is the only way an install failure gets
        /// another try. When the probe state already matches, Diagnose off still ends a hitch-blame
        /// install left behind.
        /// </summary>
        internal static void Sync(bool diagnosing, bool tfa)
        {
            if (!diagnosing) _gaveUp = false;
            bool on = diagnosing && tfa && !_gaveUp;
            if (on && !Running) Start();
            else if (!on && Running) Stop();
            else if (!diagnosing && FinalAscentHitchBlame.Installed) FinalAscentHitchBlame.End(true);
        }

        /// <summary>
        /// If any step throws, _gaveUp blocks retries and Stop undoes whatever part was already in
        /// place.
        /// </summary>
        private static void Start()
        {
            try
            {
                PlayerLoopSystem top = PlayerLoop.GetCurrentPlayerLoop();
                // Without top-level phases there is nothing to wrap; the method returns with
                // Running still false, so the next Sync tries again.
                if (top.subSystemList == null) return;
                // Labels are rebuilt from scratch for the newly wrapped loop.
                _sys = 0;
                for (int i = 0; i < top.subSystemList.Length; i++)
                    top.subSystemList[i] = Wrap(top.subSystemList[i]);
                // The modified copy takes effect only once it is set back, so the markers start
                // running from the next player loop pass.
                PlayerLoop.SetPlayerLoop(top);
                HookPhoton();
                OpenStats();
                Running = true;
                FinalAscentHitchBlame.Begin();
                // first: true zeroes _frameAt, so the first marked frame start only takes a
                // baseline instead of timing a stale gap.
                Reset(first: true);
                // The first window runs with no fix group off; Rotate chooses the first group at
                // that window's end.
                FinalAscentThrift.SetAbOff(null);
                Ab.Clear();
                _round = -1;
                FinalAscentThriftExperiments.Begin();
                Plugin.Log.LogInfo($"{Tag} Thrift probe on: A/B windows of {Window:F0} s, one fix group off per window, pinned fixes never.");
            }
            catch (Exception e) { _gaveUp = true;       // not retried until Diagnose is switched off and on
                Plugin.Log.LogWarning("[FinalAscent] Thrift probe not installed (" + e.Message + "); no retry until Diagnose is switched off and on."); Stop(); }
        }

        /// <summary>
        /// Each teardown step has its own try, so one failure does not leave the later steps
        /// undone.
        /// </summary>
        private static void Stop()
        {
            // Strip works on the live loop, so markers are removed wherever they sit while other
            // systems stay.
            try { PlayerLoop.SetPlayerLoop(Strip(PlayerLoop.GetCurrentPlayerLoop())); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Thrift probe: removing the timing systems failed: {e.Message}"); }
            try { _harmony?.UnpatchSelf(); } catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Thrift probe: removing the Photon timers failed: {e.Message}"); }
            _harmony = null;
            FinalAscentHitchBlame.End(!Plugin.Diagnosing);
            CloseStats();
            try { FinalAscentThriftExperiments.End(); } catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Thrift probe: reverting the experiments failed: {e.Message}"); }
            // Stop also runs after a failed Start, when Running is still false; the off line and
            // the A/B summary are only logged if the probe had been running.
            if (Running)
            {
                Plugin.Log.LogInfo($"{Tag} Thrift probe off: thrift fixes stay on in TFA runs.");
                LogGroups();
            }
            Running = false;
            FinalAscentThrift.SetAbOff(null);
        }

        /// <summary>
        /// Wraps one top-level phase. A phase not known to PhaseOf is returned unchanged.
        /// </summary>
        private static PlayerLoopSystem Wrap(PlayerLoopSystem top)
        {
            if (top.subSystemList == null || !PhaseOf(top.type, out Slot phase)) return top;
            // Resulting order per child: animation begin (before DirectorUpdateAnimationBegin),
            // system begin, slot begin, the child, slot end, system end, animation end (after
            // DirectorUpdateAnimationEnd). The phase's own begin and end enclose all of it.
            List<PlayerLoopSystem> children = new List<PlayerLoopSystem>(top.subSystemList.Length + 8) { Begin(phase) };
            List<string> names = new List<string>();
            foreach (PlayerLoopSystem child in top.subSystemList)
            {
                string name = child.type != null ? child.type.Name : "";
                names.Add(name);
                // Opening Animation before the director's begin system and closing it after its
                // end system lets the Animation slot cover both director systems and everything
                // between them.
                if (name == "DirectorUpdateAnimationBegin") children.Add(Begin(Slot.Animation));
                int sys = SysOf(top.type, child.type, name);
                if (sys >= 0) children.Add(SysBegin(sys));
                // A child can get both a per-system row and a slot, and the slot markers sit
                // inside the system markers around it.
                bool named = SubOf(phase, name, out int fixedSlot);
                if (named) children.Add(BeginAt(fixedSlot));
                children.Add(child);
                if (named) children.Add(EndAt(fixedSlot));
                if (sys >= 0) children.Add(SysEnd(sys));
                if (name == "DirectorUpdateAnimationEnd") children.Add(End(Slot.Animation));
            }
            children.Add(End(phase));
            top.subSystemList = children.ToArray();
            // Logged once: the PostLateUpdate systems the slots are matched against by name
            if (phase == Slot.PostLate && !_namesTold)
            {
                _namesTold = true;
                Plugin.Log.LogInfo($"[FinalAscent] Thrift probe: PostLateUpdate systems: {string.Join(", ", names)}.");
            }
            return top;
        }

        /// <summary>
        /// Removes every system typed Mark at any depth, recursing into the systems it keeps.
        /// </summary>
        private static PlayerLoopSystem Strip(PlayerLoopSystem system)
        {
            if (system.subSystemList == null) return system;
            List<PlayerLoopSystem> kept = new List<PlayerLoopSystem>(system.subSystemList.Length);
            foreach (PlayerLoopSystem child in system.subSystemList)
                if (child.type != typeof(Mark)) kept.Add(Strip(child));
            system.subSystemList = kept.ToArray();
            return system;
        }

        /// <summary>
        /// Maps a top-level phase type to its slot. The time update phase is looked up by name and
        /// maps to Wait; when that lookup gives null, that phase is never matched.
        /// </summary>
        private static bool PhaseOf(Type type, out Slot slot)
        {
            slot = Slot.Count;
            if (type == typeof(UnityEngine.PlayerLoop.Initialization)) slot = Slot.Init;
            else if (type == typeof(UnityEngine.PlayerLoop.EarlyUpdate)) slot = Slot.Early;
            else if (type == typeof(UnityEngine.PlayerLoop.FixedUpdate)) slot = Slot.Fixed;
            else if (type == typeof(UnityEngine.PlayerLoop.PreUpdate)) slot = Slot.PreUpdate;
            else if (type == typeof(UnityEngine.PlayerLoop.Update)) slot = Slot.Update;
            else if (type == typeof(UnityEngine.PlayerLoop.PreLateUpdate)) slot = Slot.PreLate;
            else if (type == typeof(UnityEngine.PlayerLoop.PostLateUpdate)) slot = Slot.PostLate;
            else if (TimePhase != null && type == TimePhase) slot = Slot.Wait;
            return slot != Slot.Count;
        }

        // Every system in a wrapped phase gets its own row, labelled phase.system, for the hitch blame line
        private static int SysOf(Type phase, Type sub, string name)
        {
            // The stall watch and the probe's own markers get no row, so they never show up as a
            // culprit in the blame line.
            if (sub == null || sub == typeof(FinalAscentStallWatch) || sub == typeof(Mark) || name.Length == 0) return -1;
            string label = (phase != null ? phase.Name : "?") + "." + name;
            // Labels are deduplicated, so a system seen again reuses its row.
            for (int i = 0; i < _sys; i++) if (SysLabel[i] == label) return i;
            if (_sys >= SysMax) return -1;          // table full: the system gets no row
            SysLabel[_sys] = label;
            return _sys++;
        }

        private static PlayerLoopSystem SysBegin(int index)
        {
            return new PlayerLoopSystem { type = typeof(Mark), updateDelegate = () => SysStarted[index] = Stopwatch.GetTimestamp() };
        }

        private static PlayerLoopSystem SysEnd(int index)
        {
            return new PlayerLoopSystem
            {
                type = typeof(Mark),
                updateDelegate = () =>
                {
                    long began = SysStarted[index];
                    if (began != 0) { SysSum[index] += Stopwatch.GetTimestamp() - began; SysStarted[index] = 0; }
                }
            };
        }

        /// <summary>
        /// Called once per measured frame with that frame's length in ticks. The per-system rows
        /// still hold this frame's times because FrameStartCore clears them only afterwards.
        /// </summary>
        private static void Blame(long took)
        {
            // The flip flag and the probe ticks are taken before the 50 ms check, so every frame
            // consumes them whether or not a line is written.
            bool flipped = _lastFlipped;
            _lastFlipped = false;
            long probe = _probeSelf + FinalAscentHitchBlame.TakeStepTicks();
            // The between-loops gap is only known when this frame's time-update start came after
            // the last PostLateUpdate end; otherwise it is -1 and printed as n/a.
            long gap = TimePhase != null && _iterEnd != 0 && _iterStart > _iterEnd ? _iterStart - _iterEnd : -1;
            double totalMs = Ms(took);
            if (totalMs < 50) return;
            // Frames of 250 ms and up may still log while _blamed is below 16; shorter frames stop
            // at 6. For example, after six lines a 100 ms frame is skipped, but a 300 ms frame is
            // still logged.
            if ((totalMs >= BigMs ? BlameMostBig : BlameMost) <= _blamed) { _blameSkipped++; return; }
            _blamed++;
            long probeParts = 0;
            List<int> worst = new List<int>(3);
            // Insertion keeps the three largest rows in descending order. For example, sums 5, 9,
            // 2, 7 for rows 0 to 3 give worst = [1, 3, 0].
            for (int i = 0; i < _sys; i++)
            {
                // Sums every row so that "outside them" is the frame minus all per-system time.
                probeParts += SysSum[i];
                int at = worst.Count;
                while (at > 0 && SysSum[worst[at - 1]] < SysSum[i]) at--;
                if (at < 3) { worst.Insert(at, i); if (worst.Count > 3) worst.RemoveAt(3); }
            }
            StringBuilder parts = new StringBuilder();
            foreach (int k in worst) parts.Append(parts.Length > 0 ? ", " : "").Append(SysLabel[k]).Append(' ').Append(Ms(SysSum[k]).ToString("F1"));
            Plugin.Log.LogInfo(
                $"{Tag} Hitch blame: {totalMs:F1} ms frame at +{Time.unscaledTime - _windowStart:F1} s"
                + (GC.CollectionCount(0) != _gcAt ? " (a GC ran in it)" : " (no GC)")
                + (flipped ? $" (probe flip {_flipMs:F0} ms in it)" : "")
                + (_settle > 0 ? " (settling)" : "")
                + $" | systems {parts}, outside them {Ms(took - probeParts):F1} (between loops {(gap >= 0 ? Ms(gap).ToString("F1") : "n/a")}, probe {Ms(probe):F1}) | {Timings()} | {FinalAscentHitchBlame.Report()}");
        }

        // The last few frames' timings from the frame timing manager, newest first
        internal static string Timings()
        {
            // Each call captures timings afresh; a throw or an empty result reads as "timings
            // n/a".
            uint count;
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                count = FrameTimingManager.GetLatestTimings((uint)Recent.Length, Recent);
            }
            catch (Exception) { return "timings n/a"; }
            if (count == 0) return "timings n/a";
            StringBuilder main = new StringBuilder(), render = new StringBuilder(), gpu = new StringBuilder(), wait = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                string sep = i > 0 ? "/" : "";
                main.Append(sep).Append(Recent[i].cpuMainThreadFrameTime.ToString("F0"));
                render.Append(sep).Append(Recent[i].cpuRenderThreadFrameTime.ToString("F0"));
                gpu.Append(sep).Append(Recent[i].gpuFrameTime.ToString("F0"));
                wait.Append(sep).Append(Recent[i].cpuMainThreadPresentWaitTime.ToString("F0"));
            }
            return $"timings newest first: main {main}, render thread {render}, gpu {gpu}, present wait {wait}";
        }

        /// <summary>
        /// Maps a child system to a slot index. The Particles slot collects two separate stretches:
        /// the begin-update system in PreLateUpdate and the end-update system in PostLateUpdate.
        /// </summary>
        private static bool SubOf(Slot phase, string name, out int slot)
        {
            Slot sub = Slot.Count;
            if (phase == Slot.Fixed && name == "PhysicsFixedUpdate") sub = Slot.Physics;
            else if (phase == Slot.Fixed && name == "ScriptRunBehaviourFixedUpdate") sub = Slot.FixedScripts;
            else if (phase == Slot.Update && name == "ScriptRunBehaviourUpdate") sub = Slot.UpdateScripts;
            else if (phase == Slot.PreLate && name == "ScriptRunBehaviourLateUpdate") sub = Slot.LateScripts;
            else if (phase == Slot.PreLate && name == "ParticleSystemBeginUpdateAll") sub = Slot.Particles;
            else if (phase == Slot.PostLate && name == "ParticleSystemEndUpdateAll") sub = Slot.Particles;
            else if (phase == Slot.PostLate && name == "UpdateAllRenderers") sub = Slot.Renderers;
            else if (phase == Slot.PostLate && name == "UpdateAllSkinnedMeshes") sub = Slot.Skinned;
            else if (phase == Slot.PostLate && name == "UpdateAudio") sub = Slot.Audio;
            else if (phase == Slot.PostLate && name == "FinishFrameRendering") sub = Slot.Finish;
            else if (phase == Slot.PostLate && name == "PresentAfterDraw") sub = Slot.Present;
            else if (phase == Slot.Init && name == "PlayerUpdateTime") sub = Slot.Pace;
            slot = (int)sub;
            if (sub != Slot.Count) return true;
            // Only the fixed phase gives unmatched systems slots of their own; elsewhere they are
            // timed only by their per-system row.
            if (phase != Slot.Fixed || name.Length == 0) return false;
            for (int i = 0; i < _named; i++) if (Named[i] == name) { slot = (int)Slot.Count + i; return true; }
            // With all 16 named slots taken, any later fixed-phase system gets no slot.
            if (_named >= NamedMax) return false;
            Named[_named] = name;
            slot = (int)Slot.Count + _named++;
            return true;
        }

        private static PlayerLoopSystem Begin(Slot slot)
        {
            return BeginAt((int)slot);
        }

        private static PlayerLoopSystem BeginAt(int index)
        {
            // Slot 0 is Init. Its begin marker is the frame start, which closes out the previous
            // frame before opening Init.
            var update = index == 0 ? (PlayerLoopSystem.UpdateFunction)FrameStart : () => Open(index);
            return new PlayerLoopSystem { type = typeof(Mark), updateDelegate = update };
        }

        private static PlayerLoopSystem End(Slot slot)
        {
            return EndAt((int)slot);
        }

        private static PlayerLoopSystem EndAt(int index)
        {
            return new PlayerLoopSystem { type = typeof(Mark), updateDelegate = () => Close(index) };
        }

        private static void Open(int index)
        {
            Started[index] = Stopwatch.GetTimestamp();
            // The Wait slot opens at the time update phase, and its start time also marks the
            // start of the loop iteration for the gap in Blame.
            if (index == (int)Slot.Wait) _iterStart = Started[index];
            UsedAt[index] = Profiler.GetMonoUsedSizeLong();
        }

        private static void Close(int index)
        {
            long began = Started[index];
            // Zero means the slot was not opened, or was already closed, since the last Open, so
            // nothing is added.
            if (began == 0) return;
            long now = Stopwatch.GetTimestamp();
            Sum[index] += now - began;
            Started[index] = 0;
            // The end of PostLateUpdate is the end of the loop iteration that Blame's gap is
            // measured from.
            if (index == (int)Slot.PostLate) _iterEnd = now;
            long used = Profiler.GetMonoUsedSizeLong() - UsedAt[index];
            // A collection between Open and Close can shrink the used size; only growth is
            // counted, so such a stretch adds no allocation.
            if (used > 0) Alloc[index] += used;
        }

        private static void FrameStart()
        {
            FrameStartCore();
            // Measures the probe's own start-of-frame work from the timestamp FrameStartCore
            // stored. Blame reads it one frame later, as part of the frame that contained that
            // work.
            _probeSelf = Stopwatch.GetTimestamp() - _frameAt;
        }

        private static void FrameStartCore()
        {
            long now = Stopwatch.GetTimestamp();
            int collections = GC.CollectionCount(0);
            long used = Profiler.GetMonoUsedSizeLong();
            // Skipped on the first frame after Start; it only records a baseline.
            if (_frameAt != 0)
            {
                long frame = now - _frameAt;
                if (_settle > 0)
                {
                    _settle--;                          // settling frames are dropped, not averaged in
                    // Clearing every settling frame means that only time from the first counted
                    // frame onward lands in the window sums.
                    Array.Clear(Sum, 0, Sum.Length);
                    Array.Clear(Alloc, 0, Alloc.Length);
                }
                else
                {
                    _frameSum += frame;
                    _frames++;
                    // A changed gen-0 collection count means at least one collection ran during
                    // this frame; _gcs adds the full difference.
                    bool gc = collections != _gcAt;
                    if (gc)
                    {
                        _gcs += collections - _gcAt;
                        _gcFrames++;
                        _gcFrameMax = Math.Max(_gcFrameMax, frame);
                        _afterGc = used;
                    }
                    else
                    {
                        _calmMax = Math.Max(_calmMax, frame);
                        // Allocation is measured only on frames without a collection, because a
                        // collection would make the difference in used size meaningless.
                        if (used > _usedAt) _allocSum += used - _usedAt;        // garbage made in a frame without a collection
                    }
                    if (frame > _frameMax)
                    {
                        _frameMax = frame;
                        _maxAt = Time.unscaledTime - _windowStart;
                        _maxGc = gc;
                        // Sum holds window totals, so subtracting the frame-start snapshot
                        // isolates this frame. For example, Update at 40 ms before and 52 ms now
                        // gives 12 ms in this frame.
                        for (int i = 0; i < Sum.Length; i++) MaxSlots[i] = Sum[i] - FrameBase[i];   // which stretches made THIS frame the long one — what `longest:` otherwise averages away
                    }
                    Tally.Add(Time.unscaledTime - _windowStart, Ms(frame), gc);
                    ReadStats();
                }
                // Blame also runs on settling frames and marks them as settling in its line.
                try { Blame(frame); } catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Hitch blame line failed: {e.Message}"); }
            }
            FinalAscentHitchBlame.FrameEnd();
            // Per-system rows are per frame: they are cleared only after Blame has used them.
            Array.Clear(SysSum, 0, _sys);
            // Snapshot for the next frame's MaxSlots split.
            Array.Copy(Sum, FrameBase, Sum.Length);
            _gcAt = collections;
            _usedAt = used;
            _frameAt = now;
            Started[0] = now;   // this frame's slot 0 is already running: open and close balance
            UsedAt[0] = used;
            // Mid-window frames only tick the experiments. A throw there reverts them without
            // stopping the probe.
            if (Time.unscaledTime < _windowEnd)
            {
                try { FinalAscentThriftExperiments.Tick(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Thrift experiments failed and are reverted: {e.Message}"); FinalAscentThriftExperiments.End(); }
            }
            else
            {
                // Window over: report it, move the A/B rotation on and start the next window; how long that took is the flip time
                Stopwatch window = Stopwatch.StartNew();
                bool reported = false;
                // A window is reported only in a TFA run with counted frames; otherwise Ab.Break
                // is called instead of recording.
                try { if (FinalAscentThrift.TfaRun && _frames > 0) { Emit(); reported = true; } }
                catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Thrift probe line failed: {e.Message}"); }
                if (!reported) Ab.Break();
                try { Rotate(); }
                catch (Exception e) { FinalAscentThrift.SetAbOff(null); Plugin.Log.LogWarning($"[FinalAscent] Thrift probe: group rotation failed: {e.Message}"); }
                // first: false keeps _frameAt, so the next frame is still measured, and
                // _lastFlipped marks that frame as containing the flip.
                Reset(first: false);
                try { FinalAscentThriftExperiments.NextWindow(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Thrift experiments failed and are reverted: {e.Message}"); FinalAscentThriftExperiments.End(); }
                // Flip time covers reporting, rotation, reset and the experiments' window change.
                _flipMs = window.Elapsed.TotalMilliseconds;
                _lastFlipped = true;
            }
        }

        // Move on to the fix group the coming window leaves off; one round in every (groups + 1) has none off and
        // logs the A/B summary
        private static void Rotate()
        {
            List<string> groups = FinalAscentThrift.AbGroups();
            // Outside a TFA run, or with no groups, every fix stays on.
            if (!FinalAscentThrift.TfaRun || groups.Count == 0) { FinalAscentThrift.SetAbOff(null); return; }
            // With 3 groups, rounds go 0, 1, 2 (one group off each) and then 3 (none off, summary
            // logged), wrapping back to 0. The modulo keeps _round in range even if the group
            // count changes.
            _round = (_round + 1) % (groups.Count + 1);
            string off = _round < groups.Count ? groups[_round] : null;
            if (off == null) LogGroups();
            FinalAscentThrift.SetAbOff(off);
        }

        private static void LogGroups()
        {
            string summary = Ab.Summary();
            if (summary != null) Plugin.Log.LogInfo($"[FinalAscent] Thrift A/B groups: {summary}");
        }

        // first: also restarts the census clock and forgets the last frame and the last flip
        private static void Reset(bool first)
        {
            Array.Clear(Sum, 0, Sum.Length);
            Array.Clear(FrameBase, 0, FrameBase.Length);
            Array.Clear(MaxSlots, 0, MaxSlots.Length);
            Tally.Reset();
            Array.Clear(Alloc, 0, Alloc.Length);
            Array.Clear(StatSum, 0, StatSum.Length);
            _mainSum = _renderSum = _gpuSum = _waitSum = 0;
            _timed = 0;
            _frameSum = _frameMax = 0;
            _frames = 0;
            _gcs = _gcFrames = 0;
            _gcFrameMax = _calmMax = 0;
            _maxAt = 0;
            _maxGc = false;
            _allocSum = 0;
            // -1 stands for "no collection yet this window" and prints as "-".
            _afterGc = -1;
            _blamed = 0;
            _blameSkipped = 0;
            _settle = Settle;
            _windowStart = Time.unscaledTime;
            _windowEnd = Time.unscaledTime + Window;
            // Only the first reset forgets the last frame start; later resets keep timing across
            // the flip.
            if (first) { _censusAt = Time.unscaledTime; _frameAt = 0; _flipMs = -1; }
        }

        private static double Ms(long ticks)
        {
            // Converts Stopwatch ticks to ms. For example, at a frequency of 10,000,000, 166,667
            // ticks give 16.67 ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        private static string Avg(Slot slot)
        {
            // Callers guarantee _frames > 0, since Emit only runs with counted frames.
            return (Ms(Sum[(int)slot]) / _frames).ToString("F2");
        }

        // One line per window: per-frame averages of every stretch, the A/B state and the census
        private static void Emit()
        {
            // The census interval runs from the last Emit, or from Start, and is clamped so the
            // census rates never divide by zero.
            float dt = Mathf.Max(0.001f, Time.unscaledTime - _censusAt);
            _censusAt = Time.unscaledTime;
            // other: initialization, early update and pre-update
            string otherMs = (Ms(Sum[(int)Slot.Init] + Sum[(int)Slot.Early] + Sum[(int)Slot.PreUpdate]) / _frames).ToString("F2");
            string abOff = FinalAscentThrift.AbOffGroup;
            // The window's average frame time is recorded against whichever group was off, or null
            // for the all-on window.
            Ab.Record(abOff, Ms(_frameSum) / _frames, FinalAscentThrift.AbGroups());
            Plugin.Log.LogInfo(
                $"{Tag} Thrift probe [{(abOff == null ? "ON" : "OFF")}]: " +
                $"frame {(Ms(_frameSum) / _frames):F2} ms avg, {Ms(_frameMax):F1} max ({_frames} frames{Flip()}) | {GcPart()} | {Longest()}" +
                $"{BlamePart()} | fixed {Avg(Slot.Fixed)} (physics {Avg(Slot.Physics)}, scripts {Avg(Slot.FixedScripts)}, photon in {Avg(Slot.PhotonIn)}{FixedRest()}) | update {Avg(Slot.Update)} (scripts {Avg(Slot.UpdateScripts)}) | late {Avg(Slot.PreLate)} (animation {Avg(Slot.Animation)}, scripts {Avg(Slot.LateScripts)}, photon out {Avg(Slot.PhotonOut)}) | post {Avg(Slot.PostLate)} (renderers {Avg(Slot.Renderers)}, skinned {Avg(Slot.Skinned)}, particles {Avg(Slot.Particles)}, audio {Avg(Slot.Audio)}, finish {Avg(Slot.Finish)}, present {Avg(Slot.Present)}) | pace {Avg(Slot.Pace)} | wait {Avg(Slot.Wait)} | other {otherMs} | {Gpu()} | ab-off {abOff ?? "none"} | weather dice '{FinalAscentWeather.Applied}' api '{FinalAscentWeather.AppliedApi}' | {FinalAscentThriftExperiments.Label} || {Census()} || {FinalAscentThrift.Census(dt)}");
        }

        private static string Flip()
        {
            return _flipMs >= 0 ? $", last flip {_flipMs:F0} ms" : "";
        }

        private static double MaxMs(Slot slot)
        {
            return Ms(MaxSlots[(int)slot]);
        }

        private static string Longest()
        {
            // Every value here comes from MaxSlots, so it describes the single longest frame
            // rather than the window average.
            double update = MaxMs(Slot.Update);
            double scripts = MaxMs(Slot.UpdateScripts);
            // gap: what the phase slots don't cover of the longest frame
            double idle = MaxMs(Slot.Init) + MaxMs(Slot.Early) + MaxMs(Slot.PreUpdate);
            // photon holds the sum of all top-level phases plus wait for the longest frame. Gap is
            // the rest of that frame not covered by them.
            double photon = idle + MaxMs(Slot.Wait) + MaxMs(Slot.Fixed) + update + MaxMs(Slot.PreLate) + MaxMs(Slot.PostLate);
            return $"longest: update {update:F1} (scripts {scripts:F1}, rest {update - scripts:F1}), fixed {MaxMs(Slot.Fixed):F1} " +
                $"(physics {MaxMs(Slot.Physics):F1}), late {MaxMs(Slot.PreLate):F1} (scripts {MaxMs(Slot.LateScripts):F1}, animation " +
                $"{MaxMs(Slot.Animation):F1}), post {MaxMs(Slot.PostLate):F1} (renderers {MaxMs(Slot.Renderers):F1}, finish " +
                $"{MaxMs(Slot.Finish):F1}), other {idle:F1}, wait {MaxMs(Slot.Wait):F1}, gap {Ms(_frameMax) - photon:F1}";
        }

        private static string BlamePart()
        {
            string state = FinalAscentHitchBlame.State;
            // Empty when no line was written or skipped and the blame helper reports no state.
            return _blamed == 0 && _blameSkipped == 0 && state == null ? ""
                : $" | blame lines {_blamed}, skipped {_blameSkipped}" + (state != null ? " (" + state + ")" : "");
        }

        private static double Mb(long bytes)
        {
            // Bytes to MiB; for example, 52,428,800 bytes give 50.
            return bytes / 1048576.0;
        }

        private static string AllocOf(Slot slot)
        {
            return Mb(Alloc[(int)slot]).ToString("F0");
        }

        private static string GcPart()
        {
            // Collections, garbage made and what Mono heaped, plus the per-stretch allocation split
            float window = Mathf.Max(0.001f, Time.unscaledTime - _windowStart);
            long heap = Profiler.GetMonoHeapSizeLong();
            long otherAlloc = Alloc[(int)Slot.Init] + Alloc[(int)Slot.Early] + Alloc[(int)Slot.PreUpdate];   // mirrors `other` in Emit
            return $"gc {_gcs} in {window:F1} s (frames with gc {_gcFrames}, max {Ms(_gcFrameMax):F1} ms; without gc max " +
                $"{Ms(_calmMax):F1} ms), longest frame at +{_maxAt:F1} s {(_maxGc ? "WITH gc" : "without gc")}, Mono used " +
                $"{Mb(_usedAt):F0} of {Mb(heap):F0} MB, after last gc {(_afterGc >= 0 ? Mb(_afterGc).ToString("F0") : "-")} MB, " +
                $"allocated ~{Mb(_allocSum):F0} MB ({Mb(_allocSum) / window:F1} MB/s; fixed {AllocOf(Slot.Fixed)} " +
                $"(physics {AllocOf(Slot.Physics)}, scripts {AllocOf(Slot.FixedScripts)}, photon in {AllocOf(Slot.PhotonIn)}), " +
                $"update {AllocOf(Slot.Update)} (scripts {AllocOf(Slot.UpdateScripts)}), late {AllocOf(Slot.PreLate)} " +
                $"(animation {AllocOf(Slot.Animation)}, scripts {AllocOf(Slot.LateScripts)}, photon out {AllocOf(Slot.PhotonOut)}), post " +
                $"{AllocOf(Slot.PostLate)}, other {Mb(otherAlloc):F0}), {Tally.Part()}";
        }

        private static string FixedRest()
        {
            StringBuilder bits = new StringBuilder();
            for (int i = 0; i < _named; i++)
            {
                double avg = Ms(Sum[(int)Slot.Count + i]) / _frames;
                // Named fixed systems averaging below 0.005 ms per frame are left out to keep the
                // line short.
                if (avg >= 0.005) bits.Append(bits.Length == 0 ? ", rest: " : ", ").Append(Named[i]).Append(' ').Append(avg.ToString("F2"));
            }
            return bits.ToString();
        }

        // The four profiler stats are recorders opened here and disposed at Stop(); frame timing rides the frame
        // timing manager
        private static void OpenStats()
        {
            // One recorder slot per stat name; slots whose stat was never found stay invalid and
            // print n/a.
            _stats = new ProfilerRecorder[StatNames.Length];
            List<string> found = new List<string>();
            try
            {
                List<ProfilerRecorderHandle> available = new List<ProfilerRecorderHandle>();
                ProfilerRecorderHandle.GetAvailable(available);
                foreach (ProfilerRecorderHandle handle in available)
                {
                    ProfilerRecorderDescription info = ProfilerRecorderHandle.GetDescription(handle);
                    int index = Array.IndexOf(StatNames, info.Name);
                    // The first handle matching a name wins, and later duplicates are ignored
                    // because that slot is already valid.
                    if (index >= 0 && !_stats[index].Valid)
                    {
                        // A capacity of one sample is enough, because ReadStats reads only
                        // LastValue once per frame.
                        _stats[index] = ProfilerRecorder.StartNew(info.Category, info.Name, 1, ProfilerRecorderOptions.Default);
                        // Nanosecond stats are flagged so ReadStats can divide them by 1e6.
                        StatNs[index] = info.UnitType == ProfilerMarkerDataUnit.TimeNanoseconds;
                        found.Add(info.Name);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Thrift probe: profiler stats unavailable: {e.Message}"); }
            bool timing = false;
            // A throw while checking frame timing only changes the logged state to off.
            try { timing = FrameTimingManager.IsFeatureEnabled(); } catch (Exception) { }
            Plugin.Log.LogInfo($"[FinalAscent] Thrift probe stats: {(found.Count > 0 ? string.Join(", ", found) : "none")} found; frame timing {(timing ? "on" : "off")}.");
        }

        private static void CloseStats()
        {
            if (_stats == null) return;
            // Only recorders that were started are disposed; _stats is nulled so a second Stop
            // does nothing.
            for (int i = 0; i < _stats.Length; i++) if (_stats[i].Valid) _stats[i].Dispose();
            _stats = null;
        }

        private static void ReadStats()
        {
            if (_stats != null)
                for (int i = 0; i < _stats.Length; i++)
                    if (_stats[i].Valid) StatSum[i] += StatNs[i] ? _stats[i].LastValue / 1e6 : _stats[i].LastValue;
            FrameTimingManager.CaptureFrameTimings();
            // Frames where no timing is available leave _timed unchanged, so those averages cover
            // only the frames that had timing.
            if (FrameTimingManager.GetLatestTimings(1, Timing) > 0)
            {
                _waitSum += Timing[0].cpuMainThreadPresentWaitTime;
                _gpuSum += Timing[0].gpuFrameTime;
                _renderSum += Timing[0].cpuRenderThreadFrameTime;
                _mainSum += Timing[0].cpuMainThreadFrameTime;
                _timed++;
            }
        }

        private static string Gpu()
        {
            StringBuilder line = new StringBuilder("timing ");
            if (_timed > 0)
                line.Append($"main {_mainSum / _timed:F2}, present wait {_waitSum / _timed:F2}, render thread {_renderSum / _timed:F2}, " +
                    $"gpu {_gpuSum / _timed:F2}");
            else
                line.Append("n/a");
            line.Append("; stats");
            for (int i = 0; i < StatShort.Length; i++)
            {
                bool on = _stats != null && _stats[i].Valid;
                // Stat averages divide by _frames, matching how ReadStats is called once per
                // counted frame.
                line.Append(' ').Append(StatShort[i]).Append(' ').Append(on ? (StatSum[i] / _frames).ToString("F2") : "n/a");
            }
            return line.ToString();
        }

        private static string Census()
        {
            FinalAscentThriftRopes.CountRopes(out int total, out int awake, out int asleep);
            int optimizers = 0, optimizersActive = 0;
            // Both optimizer lists are read through reflection on static fields. A missing field
            // yields zero optimizers, or -1 for the item data count.
            if (HarmonyLib.AccessTools.Field(typeof(ItemOptimizationManager), "GENERIC_LIST")?.GetValue(null) is List<GenericOptimizer> live)
                foreach (GenericOptimizer optimizer in live) { optimizers++; if (optimizer != null && optimizer.gameObject.activeInHierarchy) optimizersActive++; }
            System.Collections.ICollection itemData = HarmonyLib.AccessTools.Field(typeof(ItemOptimizationManager), "ITEM_DATA_LIST")?.GetValue(null) as System.Collections.ICollection;
            int itemList = itemData != null ? itemData.Count : -1;
            int[] modes = new int[4];
            int observing = 0, quiet = 0, inactive = 0;
            // Views are bucketed by the numeric value of PUN's ViewSynchronization: Off,
            // ReliableDeltaCompressed, Unreliable, UnreliableOnChange. Disabled views are counted
            // only as inactive.
            foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
            {
                if (view == null) continue;
                if (!view.isActiveAndEnabled) { inactive++; continue; }
                int mode = (int)view.Synchronization;
                if (mode >= 0 && mode < modes.Length) modes[mode]++;
                if (view.ObservedComponents != null && view.ObservedComponents.Count > 0) observing++; else quiet++;
            }
            return $"ropes {total} (segment bodies awake {awake}, asleep {asleep}), generic optimizers {optimizers} " +
                $"(active {optimizersActive}), item data {itemList}, items {Item.ALL_ITEMS.Count}, views active " +
                $"{observing + quiet} (off {modes[0]}, reliable delta " +
                $"{modes[1]}, unreliable " +
                $"{modes[2]}, on change {modes[3]}; " +
                $"observing {observing}, none {quiet}), inactive {inactive}";
        }

        // Photon's network service: PhotonHandler's FixedUpdate and LateUpdate timed as photon in and out through a
        // Harmony prefix and finalizer, plus the experiments' own patch
        private static void HookPhoton()
        {
            // Every patch made here carries this id, so UnpatchSelf in Stop removes exactly these
            // patches, the axe prefix included.
            _harmony = new Harmony("tfa.thriftprobe");
            Hook("FixedUpdate", nameof(InBegin), nameof(InEnd));
            Hook("LateUpdate", nameof(OutBegin), nameof(OutEnd));
            // The experiments' prefix is patched only when they report a target method.
            MethodInfo axe = FinalAscentThriftExperiments.AxeTarget();
            if (axe != null) _harmony.Patch(axe, prefix: new HarmonyMethod(AccessTools.Method(typeof(FinalAscentThriftExperiments), nameof(FinalAscentThriftExperiments.AxeContact))));
        }

        private static void Hook(string method, string begin, string end)
        {
            MethodInfo target = AccessTools.Method(typeof(PhotonHandler), method);
            // A missing method only costs that Photon slot; the rest of the probe keeps running.
            if (target == null) { Plugin.Log.LogWarning($"[FinalAscent] Thrift probe: PhotonHandler.{method} not found - Photon time not measured."); return; }
            _harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(FinalAscentThriftProbe), begin)),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(FinalAscentThriftProbe), end)));
        }

        private static void InBegin() { Open((int)Slot.PhotonIn); }
        /// <summary>
        /// As a Harmony finalizer this runs even when FixedUpdate throws, so the slot always
        /// closes. Returning the exception unchanged lets it propagate as before.
        /// </summary>
        private static Exception InEnd(Exception __exception) { Close((int)Slot.PhotonIn); return __exception; }
        private static void OutBegin() { Open((int)Slot.PhotonOut); }
        /// <summary>
        /// Same finalizer rule for LateUpdate: the slot closes on both normal and failing runs, and
        /// the exception is passed on.
        /// </summary>
        private static Exception OutEnd(Exception __exception) { Close((int)Slot.PhotonOut); return __exception; }

        /// <summary>
        /// Set when Start fails; Sync keeps the probe off until Diagnose has been off once.
        /// </summary>
        private static bool _gaveUp;
    }
}
