using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Scripting;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Garbage collections in the middle of a run stutter. This collector
    /// fires a collection only inside windows a player cannot see or
    /// feel: the stage curtain in each box, a rest pause, after a death -
    /// and with 'manualgc.txt' in the store folder the collector runs in
    /// manual mode during runs, capped at a collection every 90 s.
    /// </summary>
    internal static class FinalAscentSafeGc
    {
        private const string Tag = "[FinalAscent]";
        private const string SwitchFile = "manualgc.txt";

        /// <summary>
        /// Tick is called every frame; all work below runs at most once per 0.5 s of unscaled time,
        /// so pauses and time scaling do not stretch the polling.
        /// </summary>
        private const float PollEvery = 0.5f;
        // Real-time floor between collections.
        private const float MinGap = 25f;
        // Below this there is nothing worth a collection.
        private const long MinGrowth = 32L << 20;

        // A death shows on the screen - hold it this long so the
        // collection hides under it instead of edging into play.
        private const float DeadHold = 2f;
        /// <summary>
        /// A stage change opens a 20 s window, and within it a collection happens only while the
        /// curtain is still closed.
        /// </summary>
        private const float StageWindow = 20f;
        // The stage curtain: fog sphere still small and the veil still shut.
        private const float CurtainSize = 35f;
        /// <summary>
        /// Manual mode forces a collection once either limit is hit: 400 MB of growth or 90 s since
        /// the last collection.
        /// </summary>
        private const long CapGrowth = 400L << 20;
        private const float CapSeconds = 90f;

        private static float _nextPoll;
        private static bool _seeded;
        private static long _baseUsed;
        private static int _gcSeen;
        private static float _lastCollect;

        private static readonly FieldInfo SphereField =
            AccessTools.Field(typeof(OrbFogHandler), "sphere");

        private static FinalAscentStage _stageSeen;
        /// <summary>
        /// Starts far in the past, so the stage window is shut until a real stage change happens
        /// (for example 0 - (-100) = 100 s ≥ 20 s).
        /// </summary>
        private static float _stageAt = -100f;
        private static bool _wasPaused;
        private static float _deadSince = -1f;

        // -1: switch file not read yet.
        private static int _manual = -1;
        /// <summary>
        /// Mirrors the collector mode last written successfully, so SetMode writes GCMode only when
        /// the wanted mode differs.
        /// </summary>
        private static bool _manualOn;

        private static int _count;

        internal static void Install()
        {
            var go = new GameObject("FA_SafeGc");
            // The driver must survive scene loads, or ticking and the manual-mode switch-back
            // would stop at the first load.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<FinalAscentSafeGcDriver>();
        }

        internal static void Rebase()
        {
            _baseUsed = Profiler.GetMonoUsedSizeLong();
            _gcSeen = GC.CollectionCount(0);
            _lastCollect = Time.unscaledTime;
            _seeded = true;
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _nextPoll) return;
            _nextPoll = now + PollEvery;

            // Outside a run, or while the mountain is being built, all window state is dropped so
            // the next run starts fresh.
            bool run = FinalAscentThrift.TfaRun && !FinalAscentBuilder.Building;
            SetMode(run);
            if (!run)
            {
                _seeded = false;
                _deadSince = -1f;
                _wasPaused = false;
                _stageSeen = null;
                _stageAt = -100f;
                return;
            }

            long used = Profiler.GetMonoUsedSizeLong();
            int gen = GC.CollectionCount(0);
            // The first tick of a run measures growth from its own heap size, never from a stale
            // baseline.
            if (!_seeded)
            {   // began mid-run: growth counted from now, not from the last boot
                _seeded = true;
                _baseUsed = used;
                _gcSeen = gen;
                _lastCollect = now;
            }
            else if (gen != _gcSeen)
            {   // a collection is a collection, wherever it came from
                _gcSeen = gen;
                _baseUsed = used;
                _lastCollect = now;
            }

            string why = SafeWindow(now);
            // All three must hold: a hidden moment, at least 25 s since the last collection, and
            // at least 32 MB of growth.
            if (why != null && now - _lastCollect >= MinGap
                && used - _baseUsed >= MinGrowth)
            {
                Collect(why, used, now);
                return;
            }
            // Manual mode must still collect DURING play, or it degrades
            // to "no collection in a whole run". The cap is the floor:
            // a collection after CapSeconds or after CapGrowth of growth.
            if (_manualOn && (now - _lastCollect >= CapSeconds
                || used - _baseUsed >= CapGrowth))
                Collect("cap in manual mode", used, now);
        }

        /// Reason, when the player cannot see it now; null otherwise.
        private static string SafeWindow(float now)
        {
            string why = null;

            FinalAscentStage stage = MapHandler.Exists
                ? FinalAscentSegments.CurrentStage : null;
            if (!ReferenceEquals(stage, _stageSeen))
            {
                // Only a switch between two real stages counts, so the map appearing (null to a
                // stage) opens no window.
                if (_stageSeen != null && stage != null) _stageAt = now;
                _stageSeen = stage;
            }
            if (now - _stageAt < StageWindow && CurtainClosed())
                why = "stage curtain";

            bool paused = FinalAscentRestPause.Paused;
            // Counts only on the tick the pause begins, and only when the curtain has not already
            // given a reason.
            if (paused && !_wasPaused && why == null)
                why = "rest pause";
            _wasPaused = paused;

            Character c = Character.localCharacter;
            if (c != null && c.data != null && c.data.dead)
            {
                // The hold is timed from the first tick that sees the death and restarts after
                // every revival.
                if (_deadSince < 0f) _deadSince = now;
                if (why == null && now - _deadSince >= DeadHold)
                    why = "dead";
            }
            else _deadSince = -1f;

            return why;
        }

        private static bool CurtainClosed()
        {
            var h = Singleton<OrbFogHandler>.Instance;
            var sphere = h != null && SphereField != null
                ? SphereField.GetValue(h) as FogSphere : null;
            // The curtain is taken as closed when the fog sphere is enabled (above 0.01), less
            // than half revealed, and at most 35 units in size.
            return sphere != null && sphere.ENABLE > 0.01f
                && sphere.REVEAL_AMOUNT < 0.5f && h.currentSize <= CurtainSize;
        }

        private static void Collect(string why, long usedBefore, float now)
        {
            long t0 = Stopwatch.GetTimestamp();
            try { GC.Collect(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Safe GC (" + why
                    + ") failed: " + e.GetType().Name + ": " + e.Message);
                return;
            }
            // Converts Stopwatch ticks to milliseconds.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0
                / Stopwatch.Frequency;
            long usedAfter = Profiler.GetMonoUsedSizeLong();
            Plugin.Log.LogInfo(string.Format(
                "{0} Safe GC ({1}): {2:0} ms, Mono used {3} -> {4} MB, ",
                Tag, why, ms, usedBefore >> 20, usedAfter >> 20)
                + string.Format("{0:0} s after the previous collection{1} (#{2}).",
                    now - _lastCollect,
                    _manualOn ? ", manual mode" : "", ++_count));

            // The post-collection heap becomes the new zero for growth, and the runtime's count is
            // resynced so this collection is not seen again as a foreign one.
            _baseUsed = usedAfter;
            _gcSeen = GC.CollectionCount(0);
            _lastCollect = now;
        }

        private static void SetMode(bool run)
        {
            // The switch file is read once per session, so adding or removing it takes effect only
            // after a restart.
            if (_manual < 0)
            {
                string folder = FinalAscentStore.Folder;
                _manual = folder != null
                    && File.Exists(Path.Combine(folder, SwitchFile)) ? 1 : 0;
                if (_manual == 1)
                    Plugin.Log.LogInfo(string.Format(
                        "{0} Safe GC: '{1}' found - manual collector mode during runs (cap {2:0} s / {3} MB growth).",
                        Tag, SwitchFile, CapSeconds, CapGrowth >> 20));
            }
            bool want = _manual == 1 && run;
            if (want == _manualOn) return;
            try
            {
                GarbageCollector.GCMode = want
                    ? GarbageCollector.Mode.Manual
                    : GarbageCollector.Mode.Enabled;
                _manualOn = want;
                Plugin.Log.LogInfo(string.Format(
                    "{0} Safe GC: collector mode now {1}.",
                    Tag, GarbageCollector.GCMode));
            }
            catch (Exception e)
            {   // a mode that cannot be switched must not become a stuck mode
                // Pinning _manual to 0 keeps later ticks from retrying the switch and logging
                // every half second.
                _manual = 0;
                _manualOn = false;
                Plugin.Log.LogWarning(Tag + " Safe GC: collector mode cannot be"
                    + " switched (" + e.GetType().Name + "); staying automatic.");
            }
        }

        /// Driver shutting down for good: leave the collector automatic.
        internal static void Stop()
        {
            // Blocks manual mode for the rest of the session, even if SetMode is ever called
            // again.
            _manual = 0;
            if (!_manualOn) return;
            _manualOn = false;
            try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; }
            catch (Exception) { }
        }
    }

    internal sealed class FinalAscentSafeGcDriver : MonoBehaviour
    {
        private void Update()
        {
            try { FinalAscentSafeGc.Tick(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "[FinalAscent] Safe GC driver failed and stops: " + e.Message);
                FinalAscentSafeGc.Stop();
                // Disabling the component stops Update, so a tick that throws is logged once and
                // not every frame.
                enabled = false;
            }
        }
    }
}
