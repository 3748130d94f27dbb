/*
 * Times each frame and logs where a slow frame's time went. On each Frame call, and at most once a
 * second, the code decides whether timing is wanted. If that changes, Hook rewrites the player
 * loop with Mark start/stop systems around the listed groups and systems, and Harmony hooks
 * coroutine stepping. During a frame, those markers fill Sum, Begin/End fill Parts, Note fills
 * Notes, and the coroutine hooks track the slowest step, all in shared static state. When two
 * Frame calls are 40 ms or more apart, Tell turns that state into a throttled log line. Frame then
 * clears it for the next frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.LowLevel;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The player loop is stamped inside itself with stopwatches, and at most
    // every 3 s one line says where a slow frame's time went, the Update body's
    // own parts separately so a blow-up names which system grew.

    internal static partial class FinalAscentLagoonFrames
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Each member indexes Parts and PartNames, so its order must match PartNames; Count only
        /// sizes the array.
        /// </summary>
        internal enum Part
        {
            SeaFloor,
            FarThin,
            WaterLook,
            Muffle,
            Buoys,
            CanyonScan,
            Count
        }

        /// <summary>
        /// One label per Part in enum order.
        /// </summary>
        private static readonly string[] PartNames =
            { "sea floor", "far thin", "water look", "muffle", "buoys", "canyon scan" };

        /// <summary>
        /// Each member indexes Notes and WhatNames in the same order; Count sizes the array.
        /// </summary>
        internal enum What
        {
            Cells,
            Shades,
            Swaps,
            Far,
            Filters,
            SoundSearches,
            Count
        }

        /// <summary>
        /// Printed labels per What in enum order; some differ from the member names.
        /// </summary>
        private static readonly string[] WhatNames =
            { "cells", "shadows", "coral swaps", "far renderers", "sound filters", "sound searches" };

        // The player loop slots the log line reports on: the top-level groups
        // first, then single systems inside them.
        private static readonly string[] Slots =
        {
            "TimeUpdate",
            "Initialization",
            "EarlyUpdate",
            "FixedUpdate",
            "PreUpdate",
            "Update",
            "PreLateUpdate",
            "PostLateUpdate",
            "FixedUpdate.PhysicsFixedUpdate",
            "FixedUpdate.ScriptRunBehaviourFixedUpdate",
            "Update.ScriptRunBehaviourUpdate",
            "Update.ScriptRunDelayedDynamicFrameRate",
            "PreLateUpdate.ScriptRunBehaviourLateUpdate",
            "PreLateUpdate.DirectorUpdateAnimationEnd",
            "PostLateUpdate.GPUResidentDrawer",
            "PostLateUpdate.FinishFrameRendering",
            "PostLateUpdate.UpdateAllRenderers",
            "PostLateUpdate.UpdateAudio",
            "EarlyUpdate.UpdatePreloading"
        };

        /// <summary>
        /// A gap of at least this many milliseconds between two Frame calls counts as a slow frame.
        /// </summary>
        private const double SlowMs = 40.0;
        /// <summary>
        /// Seconds that must pass after a printed line before Tell prints another.
        /// </summary>
        private const float Every = 3f;

        // Lines a run may print before they stop.
        private const int Most = 150;

        /// <summary>
        /// Seconds between checks of whether the hooks should be installed or removed.
        /// </summary>
        private const float GateEvery = 1f;

        // The first Phases slots are the top-level groups; FixedPhase is the
        // fixed-update group, whose starts count the physics steps.
        private const int Phases = 8;
        /// <summary>
        /// Its Start marker runs once per fixed-update pass, so it counts physics steps in _steps.
        /// </summary>
        private const int FixedPhase = 3;

        /// <summary>
        /// Physics steps in the current frame, printed beside the fixed-update time.
        /// </summary>
        private static int _steps;
        private static bool _installed;
        private static bool _failed;
        /// <summary>
        /// Unscaled time at which Frame next re-checks whether timing is wanted.
        /// </summary>
        private static float _gateAt;
        /// <summary>
        /// Earliest unscaled time at which Tell may print again.
        /// </summary>
        private static float _tellAt;
        private static int _told;
        /// <summary>
        /// Slow frames left out by throttling since the last printed line; _skippedMost holds the
        /// longest of them.
        /// </summary>
        private static int _skipped;
        private static double _skippedMost;
        /// <summary>
        /// Timestamp of the previous Frame call; zero means there is no baseline, so no gap is
        /// measured.
        /// </summary>
        private static long _frameAt;

        // A gap the player loop's slots do not account for is reported as
        // "outside".
        private static readonly long[] Started = new long[Slots.Length];
        /// <summary>
        /// Ticks each slot spent this frame, added by the Stop markers and cleared by Frame.
        /// </summary>
        private static readonly long[] Sum = new long[Slots.Length];
        /// <summary>
        /// Ticks per Part from End calls, summed over the frame.
        /// </summary>
        private static readonly long[] Parts = new long[(int)Part.Count];
        /// <summary>
        /// Counts per What from Note calls, summed over the frame.
        /// </summary>
        private static readonly int[] Notes = new int[(int)What.Count];

        /// <summary>
        /// When the unaccounted time reaches this many milliseconds, the line also carries
        /// FinalAscentThriftProbe.Timings.
        /// </summary>
        private const double OutsideMs = 20.0;

        // The slowest single coroutine step inside one frame.
        private const string CoroutineHarmony = "tfa.lagoonframes";

        /// <summary>
        /// Non-null exactly while the coroutine patch is applied; TimeCoroutines uses this as its
        /// on/off state.
        /// </summary>
        private static Harmony _coroutineHarmony;
        private static bool _coroutineFailed;
        /// <summary>
        /// Coroutine steps timed this frame, their total ticks, the costliest step, and that step's
        /// enumerator type.
        /// </summary>
        private static int _coSteps;
        private static long _coSum;
        private static long _coMost;
        private static Type _coWho;
        /// <summary>
        /// Thread id recorded when patching; steps on other threads are not timed.
        /// </summary>
        private static int _main = -1;

        /// <summary>
        /// Callers keep this timestamp and pass it to End with the Part it belongs to.
        /// </summary>
        internal static long Begin()
        {
            return Stopwatch.GetTimestamp();
        }

        internal static void End(Part part, long began)
        {
            // The elapsed ticks add to the frame total, so repeated Begin/End pairs for one part
            // accumulate.
            Parts[(int)part] += Stopwatch.GetTimestamp() - began;
        }

        internal static void Note(What what, int count)
        {
            Notes[(int)what] += count;
        }

        /// <summary>
        /// The timestamp is taken first, so Tell's own cost falls into the next frame's gap rather
        /// than this one.
        /// </summary>
        internal static void Frame(bool run, bool gc)
        {
            long at = Stopwatch.GetTimestamp();
            try
            {
                if (Time.unscaledTime >= _gateAt)
                {
                    _gateAt = Time.unscaledTime + GateEvery;
                    // Timing is wanted only while the caller says run, nothing has failed, shore
                    // places exist, and the drift probe or diagnosing is on.
                    bool want = run && !_failed && FinalAscentShoreFlat.Places.Count > 0
                                    && (FinalAscentDriftProbe.On || Plugin.Diagnosing);
                    if (want != _installed)
                    {
                        // Changing state drops the old baseline and resets the line budget, so the
                        // first frame after a switch is never reported and a new run gets another
                        // 150 lines.
                        Hook(want);
                        _frameAt = 0;
                        _told = 0;
                        _skipped = 0;
                    }
                }

                // A gap is measured only when hooked and the previous call left a timestamp, so it
                // spans the time between two consecutive Frame calls.
                if (_installed && _frameAt != 0)
                {
                    double gap = Ms(at - _frameAt);
                    if (gap >= SlowMs)
                        Tell(gap, gc);
                }
            }
            catch (Exception exception)
            {
                // Setting _failed makes the next gate check compute want as false and unhook.
                _failed = true;
                Plugin.Log.LogWarning(Tag + " Lagoon frame timing failed and stops: " + exception.Message);
            }

            // Reporting happens before this reset, so the printed line describes the frame that
            // just ended; when not running, the next call has no baseline.
            _frameAt = run ? at : 0;
            Array.Clear(Sum, 0, Sum.Length);
            Array.Clear(Parts, 0, Parts.Length);
            Array.Clear(Notes, 0, Notes.Length);
            _steps = 0;
            _coSteps = 0;
            _coSum = 0;
            _coMost = 0;
            _coWho = null;
        }

        /// <summary>
        /// Converts stopwatch ticks to milliseconds; with a frequency of 10,000,000, 400,000 ticks
        /// give 40 ms.
        /// </summary>
        private static double Ms(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        private static void Tell(double ms, bool gc)
        {
            MainCamera camera = MainCamera.instance;
            // Nothing is logged, not even as skipped, unless the camera is inside a tide box; the
            // box's water level is used below.
            if (camera == null || !FinalAscentFlood.TideBoxAt(camera.transform.position, out float level))
                return;
            // Slow frames within 3 s of the last line, or after 150 lines, are only counted and
            // folded into the next line's summary.
            if (Time.unscaledTime < _tellAt || _told >= Most)
            {
                _skipped++;
                _skippedMost = Math.Max(_skippedMost, ms);
                return;
            }

            _tellAt = Time.unscaledTime + Every;
            _told++;

            CultureInfo culture = CultureInfo.InvariantCulture;
            StringBuilder text = new StringBuilder(320);
            text.Append(Tag).Append(" Lagoon frame ").Append(ms.ToString("0", culture)).Append(" ms")
                .Append(gc ? " (GC)" : "").Append(": ");
            long top = 0;
            // Top-level groups print with "Update" stripped, so TimeUpdate becomes "Time" and
            // PreLateUpdate "PreLate"; plain "Update" would strip to empty, so it is appended
            // back.
            for (int i = 0; i < (int)Phases; i++)
            {
                top += Sum[i];
                text.Append(i > 0 ? ", " : "").Append(Slots[i].Replace("Update", ""))
                    .Append(Slots[i] == "Update" ? "Update" : "")
                    .Append(' ').Append(Ms(Sum[i]).ToString("0.0", culture));
                if (i == 3)
                    text.Append(" (").Append(_steps).Append(" steps)");
            }

            // Outside is the gap minus the summed group time; a 60 ms gap with 45 ms in groups
            // prints 15.0.
            text.Append(", outside ").Append((ms - Ms(top)).ToString("0.0", culture)).Append(" |");
            // Single systems print their name after the dot, such as "ScriptRunBehaviourUpdate",
            // and only when they took at least 1 ms.
            for (int i = Phases; i < Slots.Length; i++)
            {
                if (Ms(Sum[i]) >= 1.0)
                    text.Append(' ').Append(Slots[i].Substring(Slots[i].IndexOf('.') + 1))
                        .Append(' ').Append(Ms(Sum[i]).ToString("0.0", culture));
            }

            text.Append(" | ours:");
            // Parts under 0.1 ms and zero counts are left out to keep the line short.
            for (int i = 0; i < Parts.Length; i++)
            {
                if (Ms(Parts[i]) >= 0.1)
                    text.Append(' ').Append(PartNames[i]).Append(' ').Append(Ms(Parts[i]).ToString("0.0", culture));
            }

            text.Append(" |");
            for (int i = 0; i < Notes.Length; i++)
                if (Notes[i] > 0)
                    text.Append(' ').Append(Notes[i]).Append(' ').Append(WhatNames[i]);

            if (_coWho != null && Ms(_coMost) >= 1.0)
            {
                text.Append(" | slowest coroutine step ")
                    .Append(FinalAscentHitchBlame.CoroutineLabel(_coWho.FullName ?? _coWho.Name));
                // The assembly is named only when the coroutine type comes from outside
                // Assembly-CSharp.
                string assemblyName = _coWho.Assembly.GetName().Name;
                if (assemblyName != "Assembly-CSharp")
                    text.Append(" [").Append(assemblyName).Append(']');
                text.Append(' ').Append(Ms(_coMost).ToString("0.0", culture)).Append(" ms (all ")
                    .Append(_coSteps).Append(" steps ").Append(Ms(_coSum).ToString("0.0", culture)).Append(" ms)");
            }

            if (ms - Ms(top) >= OutsideMs)
                text.Append(" | ").Append(FinalAscentThriftProbe.Timings());
            // Camera height minus the tide level; a camera at y 12.5 over level 10 prints 2.5.
            text.Append(" | camera ").Append((camera.transform.position.y - level).ToString("0.0", culture))
                .Append(" u over the tide, under ").Append(FinalAscentFlood.Under.ToString("0.0", culture));
            float sightPath = FinalAscentSeaFloorLook.SightPathNow;
            // A positive sight path prints its length in water units; zero or less prints "full".
            text.Append(", sea floor sight ")
                .Append(sightPath > 0f ? sightPath.ToString("0", culture) + " u of water" : "full");
            if (_skipped > 0)
            {
                text.Append("; ").Append(_skipped).Append(" more since the last line (longest ")
                    .Append(_skippedMost.ToString("0", culture)).Append(" ms)");
                _skipped = 0;
                _skippedMost = 0.0;
            }

            Plugin.Log.LogInfo(text.Append('.').ToString());
        }

        private static void Hook(bool want)
        {
            // Works on a copy of the current loop, edits each group's subsystem array, and writes
            // the result back with SetPlayerLoop.
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList == null)
                return;

            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem group = root.subSystemList[i];
                if (group.subSystemList == null || group.type == null)
                    continue;

                List<PlayerLoopSystem> systems = new List<PlayerLoopSystem>(group.subSystemList.Length + 8);
                int groupSlot = want ? Array.IndexOf(Slots, group.type.Name) : -1;
                if (groupSlot >= 0)
                    systems.Add(Start(groupSlot));

                foreach (PlayerLoopSystem system in group.subSystemList)
                {
                    // Existing markers are dropped first, so re-hooking never doubles them, and
                    // unhooking, where every slot is -1, leaves the loop without markers.
                    if (system.type == typeof(Mark))
                        continue;
                    // Systems are matched by "Group.System" type names against Slots; a name not
                    // in the list gets no markers.
                    int slot = want && system.type != null
                        ? Array.IndexOf(Slots, group.type.Name + "." + system.type.Name) : -1;
                    if (slot >= 0)
                        systems.Add(Start(slot));
                    systems.Add(system);
                    if (slot >= 0)
                        systems.Add(Stop(slot));
                }

                if (groupSlot >= 0)
                    systems.Add(Stop(groupSlot));

                group.subSystemList = systems.ToArray();
                root.subSystemList[i] = group;
            }

            PlayerLoop.SetPlayerLoop(root);
            // Clearing start stamps stops a Stop marker from pairing with a start left over from
            // before the rewrite.
            Array.Clear(Started, 0, Started.Length);
            _installed = want;
            TimeCoroutines(want);
        }

        // Prefix/postfix on SetupCoroutine.InvokeMoveNext: one stopwatch per
        // step on the main thread, summed up for the frame's line.
        private static void TimeCoroutines(bool want)
        {
            // Skips the call if an earlier attempt failed or the patch is already in the wanted
            // state.
            if (_coroutineFailed || want == (_coroutineHarmony != null))
                return;
            try
            {
                if (want)
                {
                    System.Reflection.MethodInfo move = AccessTools.Method("UnityEngine.SetupCoroutine:InvokeMoveNext");
                    if (move == null)
                    {
                        _coroutineFailed = true;
                        return;
                    }

                    _main = Thread.CurrentThread.ManagedThreadId;
                    _coroutineHarmony = new Harmony(CoroutineHarmony);
                    _coroutineHarmony.Patch(move,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(FinalAscentLagoonFrames), nameof(StepBefore))),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(FinalAscentLagoonFrames), nameof(StepAfter))));
                }
                else
                {
                    // The field is cleared before unpatching, so an exception in UnpatchSelf still
                    // leaves the state as unpatched.
                    Harmony unpatching = _coroutineHarmony;
                    _coroutineHarmony = null;
                    unpatching.UnpatchSelf();
                }
            }
            catch (Exception exception)
            {
                // After any failure, coroutine timing stays off for the rest of the run while
                // frame timing continues.
                _coroutineFailed = true;
                _coroutineHarmony = null;
                Plugin.Log.LogInfo(Tag + " Lagoon frame timing: coroutine steps not timed ("
                                   + (exception.InnerException ?? exception).Message + ").");
            }
        }

        /// <summary>
        /// Harmony passes __state from prefix to postfix per call; zero marks a step that is not
        /// timed because hooks are off or it is not on the recorded thread.
        /// </summary>
        private static void StepBefore(out long __state)
        {
            __state = _installed && Thread.CurrentThread.ManagedThreadId == _main
                ? Stopwatch.GetTimestamp() : 0;
        }

        /// <summary>
        /// __0 is the patched method's first argument, and its runtime type names the coroutine in
        /// the log line.
        /// </summary>
        private static void StepAfter(object __0, long __state)
        {
            if (__state == 0)
                return;
            long cost = Stopwatch.GetTimestamp() - __state;
            _coSteps++;
            _coSum += cost;
            if (cost > _coMost && __0 != null)
            {
                _coMost = cost;
                _coWho = __0.GetType();
            }
        }

        /// <summary>
        /// The marker's closure captures the slot, so each inserted system writes only its own
        /// Started entry.
        /// </summary>
        private static PlayerLoopSystem Start(int slot)
        {
            return new PlayerLoopSystem
            {
                type = typeof(Mark),
                updateDelegate = () =>
                {
                    Started[slot] = Stopwatch.GetTimestamp();
                    if (slot == (int)FixedPhase)
                        _steps++;
                }
            };
        }

        private static PlayerLoopSystem Stop(int slot)
        {
            return new PlayerLoopSystem
            {
                type = typeof(Mark),
                updateDelegate = () =>
                {
                    // A stop with no recorded start adds nothing, which covers the first pass
                    // after the loop was rewritten; resetting to zero keeps one start from being
                    // counted twice.
                    if (Started[slot] != 0)
                    {
                        Sum[slot] += Stopwatch.GetTimestamp() - Started[slot];
                        Started[slot] = 0;
                    }
                }
            };
        }
    }
}
