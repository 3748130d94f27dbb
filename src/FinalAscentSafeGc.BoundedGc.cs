/*
 * FinalAscentSafeGcDriver, placed by Install on a persistent object, calls Tick every frame. Tick
 * acts at most every half second and keeps a baseline of Mono used memory, the collection count
 * and the time of the last collection. SafeWindow picks the reason for a window, Collect runs the
 * collection and moves the baseline, and SetMode switches Unity's collector between manual and
 * automatic. Rebase lets the build-end trim set the baseline from outside, and Stop returns the
 * collector to automatic for good.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Scripting;
using Zorro.Core;
using Object = UnityEngine.Object;


namespace TrueFinalAscent;

// Bounded GC during runs.
//
// While a run is going and nothing is being built, the heap is polled twice a second. A collection
// is made in a safe window (the stage curtain after a stage change, the start of a rest pause, or
// being dead for a while) once enough time has passed and the heap has grown enough since the last
// one. With the switch file present the collector runs in manual mode during runs, and a time or
// growth cap forces a collection.
internal static class FinalAscentSafeGc
{
    private const string Tag = "[FinalAscent]";
    private const string SwitchFile = "manualgc.txt";

    private const float PollEvery = 0.5f;
    private const float MinGap = 25f;
    private const long MinGrowth = 32L * 1024 * 1024;
    private const float DeadHold = 2f;

    private const float StageWindow = 20f;
    private const float CurtainSize = 35f;

    private const float CapSeconds = 90f;
    private const long CapGrowth = 400L * 1024 * 1024;

    private static float _nextPoll;
    private static bool _seeded;
    private static long _baseUsed;
    private static int _gcSeen;
    private static float _lastCollect;

    // A stage change opens the curtain window for StageWindow seconds.
    private static FinalAscentStage _stageSeen;
    /// <summary>
    /// -100 keeps the curtain window closed until a stage change has actually been seen.
    /// </summary>
    private static float _stageAt = -100f;
    private static float _deadSince = -1f;
    private static bool _wasPaused;
    /// <summary>
    /// -1 means the switch file has not been looked for yet, 0 off and 1 on; the file is checked
    /// only once.
    /// </summary>
    private static int _manual = -1;
    private static bool _manualOn;
    private static int _count;

    internal static void Install()
    {
        var hostObject = new GameObject("FA_SafeGc");
        Object.DontDestroyOnLoad(hostObject);
        hostObject.AddComponent<FinalAscentSafeGcDriver>();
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
        var now = Time.unscaledTime;
        if (now < _nextPoll)
        {
            return;
        }

        _nextPoll = now + PollEvery;
        var running = FinalAscentThrift.TfaRun && !FinalAscentBuilder.Building;
        SetMode(running);
        if (!running)
        {
            // Outside a run all tracking is cleared, so the next run reseeds its baseline on its
            // first poll and an old stage does not count as a change.
            _seeded = false;
            _deadSince = -1f;
            _wasPaused = false;
            _stageSeen = null;
            _stageAt = -100f;
            return;
        }

        var used = Profiler.GetMonoUsedSizeLong();
        var collections = GC.CollectionCount(0);
        if (!_seeded)
        {
            _seeded = true;
            _baseUsed = used;
            _gcSeen = collections;
            _lastCollect = now;
        }
        else if (collections != _gcSeen)
        {
            // Someone else collected: measure from there.
            _gcSeen = collections;
            _baseUsed = used;
            _lastCollect = now;
        }

        var why = SafeWindow(now);
        // Inside a window both thresholds must hold: 40 MB of growth only 20 s after the last
        // collection waits, and so do 60 s with only 10 MB.
        if (why != null && now - _lastCollect >= MinGap && used - _baseUsed >= MinGrowth)
        {
            Collect(why, used, now);
            return;
        }

        // In manual mode nothing else collects, so 90 s or 400 MB of growth forces a collection
        // even outside a safe window.
        if (_manualOn && (now - _lastCollect >= CapSeconds || used - _baseUsed >= CapGrowth))
        {
            Collect("cap in manual mode", used, now);
        }
    }

    private static string SafeWindow(float now)
    {
        string why = null;
        var stage = MapHandler.Exists ? FinalAscentSegments.CurrentStage : null;
        if (!ReferenceEquals(stage, _stageSeen))
        {
            // A change counts only between two non-null stages, so entering or leaving a map does
            // not open the curtain window.
            if (_stageSeen != null && stage != null)
            {
                _stageAt = now;
            }

            _stageSeen = stage;
        }

        // The curtain reason takes precedence; the other two apply only while why is still null.
        if (now - _stageAt < StageWindow && CurtainClosed())
        {
            why = "stage curtain";
        }

        var paused = FinalAscentRestPause.Paused;
        // Only the first poll of a pause counts, and _wasPaused is updated regardless, so a pause
        // that begins during a curtain window never yields this reason later.
        if (paused && !_wasPaused && why == null)
        {
            why = "rest pause";
        }

        _wasPaused = paused;

        var character = Character.localCharacter;
        if (character != null && character.data != null && character.data.dead)
        {
            if (_deadSince < 0f)
            {
                _deadSince = now;
            }

            // The local character must stay dead for 2 s across polls before this counts.
            if (why == null && now - _deadSince >= DeadHold)
            {
                why = "dead";
            }
        }
        else
        {
            _deadSince = -1f;
        }

        return why;
    }

    private static bool CurtainClosed()
    {
        var handler = Singleton<OrbFogHandler>.Instance;
        var sphere = handler != null && SphereField != null ? SphereField.GetValue(handler) as FogSphere : null;
        // Closed means the fog sphere is switched on, less than half revealed, and the handler's
        // size is at most 35.
        return sphere != null && sphere.ENABLE > 0.01f && sphere.REVEAL_AMOUNT < 0.5f &&
               handler.currentSize <= CurtainSize;
    }

    private static void Collect(string why, long usedBefore, float now)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try { GC.Collect(); }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"{Tag} Safe GC ({why}) failed: {exception.GetType().Name}: {exception.Message}");
            // On failure the baseline is not moved, so a later poll can try again.
            return;
        }

        var took = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000d / System.Diagnostics.Stopwatch.Frequency;
        var usedAfter = Profiler.GetMonoUsedSizeLong();
        Plugin.Log.LogInfo($"{Tag} Safe GC ({why}): {took:0} ms, Mono used {usedBefore >> 20} -> {usedAfter >> 20} MB, " +
                           $"{now - _lastCollect:0} s after the previous collection{(_manualOn ? ", manual mode" : "")} (#{++_count}).");
        _baseUsed = usedAfter;
        _gcSeen = GC.CollectionCount(0);
        _lastCollect = now;
    }

    private static void SetMode(bool running)
    {
        if (_manual < 0)
        {
            var folder = FinalAscentStore.Folder;
            _manual = folder != null && File.Exists(Path.Combine(folder, SwitchFile)) ? 1 : 0;
            if (_manual == 1)
            {
                Plugin.Log.LogInfo($"{Tag} Safe GC: '{SwitchFile}' found - manual collector mode during runs (cap {CapSeconds:0} s / " +
                                   $"{CapGrowth / (1024 * 1024)} MB growth).");
            }
        }

        var manual = _manual == 1 && running;
        // The setter is called only when the wanted mode differs from the current one, not on
        // every poll.
        if (manual == _manualOn)
        {
            return;
        }

        try
        {
            GarbageCollector.GCMode = manual ? GarbageCollector.Mode.Manual : GarbageCollector.Mode.Enabled;
            _manualOn = manual;
            Plugin.Log.LogInfo($"{Tag} Safe GC: collector mode now {GarbageCollector.GCMode}.");
        }
        catch (Exception exception)
        {
            // A failed switch turns manual mode off for the rest of the process.
            _manual = 0;
            _manualOn = false;
            Plugin.Log.LogWarning($"{Tag} Safe GC: collector mode cannot be switched ({exception.GetType().Name}); staying automatic.");
        }
    }

    internal static void Stop()
    {
        // Setting _manual to 0 keeps SetMode from turning manual mode on again.
        _manual = 0;
        if (!_manualOn)
        {
            return;
        }

        _manualOn = false;
        try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; }
        catch (Exception) { }
    }

    private static readonly System.Reflection.FieldInfo SphereField =
        AccessTools.Field(typeof(OrbFogHandler), "sphere");
}


internal sealed class FinalAscentSafeGcDriver : MonoBehaviour
{
    private void Update()
    {
        try { FinalAscentSafeGc.Tick(); }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Safe GC driver failed and stops: {exception.Message}");
            FinalAscentSafeGc.Stop();
            // Disabling the component stops further Update calls, so a failing Tick is not retried
            // every frame.
            enabled = false;
        }
    }
}
