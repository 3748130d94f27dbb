using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

/// <summary>
/// A census of frame times, reported once per window, plus optional windows around
/// stretches an investigation sets out to measure.
/// </summary>
internal static class FinalAscentFrameStats
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// The length of a census window, in seconds.
    /// </summary>
    private const float Every = 60f;

    private static bool _seeded;
    private static int _gcLast;
    private static long _usedLast;

    private static float _since;
    private static int _gcSince;
    private static int _frames;
    private static int _over50;
    private static int _over100;
    private static int _over250;
    private static int _slowGc;
    private static double _sumMs;
    private static double _maxMs;
    private static bool _maxGc;
    private static long _grown;

    /// <summary>
    /// Whether a gen0 collection ran since the previous reading.
    /// </summary>
    internal static bool GcThisFrame { get; private set; }

    /// <summary>
    /// Reads the frame that just ended and accumulates it while the run is on.
    /// </summary>
    internal static void Tick(bool run)
    {
        if (!run)
        {
            // Leaving the run clears the seed, so the next run begins with a fresh window and no
            // stale deltas.
            GcThisFrame = false;
            _seeded = false;
            // An open window is dropped silently, with no report line.
            _win = false;
            FinalAscentWeatherOnset.Clear();
            return;
        }

        try
        {
            int gc = GC.CollectionCount(0);
            long used = Profiler.GetMonoUsedSizeLong();
            // Unscaled time, so slowed or paused game time does not hide slow frames.
            double ms = Time.unscaledDeltaTime * 1000d;
            float now = Time.unscaledTime;

            // The first frame after seeding has no previous GC count or memory size to compare
            // against, so it is not counted.
            if (!_seeded)
            {
                _seeded = true;
                GcThisFrame = false;
                Reset(now, gc);
            }
            else
            {
                // Any change in the gen0 count means at least one collection ran since the last
                // frame.
                GcThisFrame = gc != _gcLast;
                Count(ms, used);
                FinalAscentWeatherOnset.Frame(ms, GcThisFrame);
            }

            _gcLast = gc;
            _usedLast = used;

            // Example: a window started at 120 s reports on the first frame at or after 180 s.
            if (now - _since >= Every)
            {
                Report(now, used);
                Reset(now, gc);
            }
        }
        catch (Exception ex)
        {
            // A counter that cannot be read must never stop the mod.
            _seeded = false;
            Plugin.Log.LogWarning($"{Tag} Frame census failed: {ex.Message}");
        }
    }

    // === WINDOWS — the frames an investigation intends to disturb ===

    private static bool _win;
    // The first reading after opening still belongs to the frame before the window; it is skipped.
    private static bool _winSkip;
    private static bool _winGc;
    private static int _winFrames;
    private static int _winOver50;
    private static double _winSum;
    private static double _winMax;

    /// <summary>
    /// Opens a census window, discarding the state of any previous one.
    /// </summary>
    internal static void WindowBegin()
    {
        _win = true;
        // Set so that the first frame after WindowBegin is not counted in the window.
        _winSkip = true;
        _winGc = false;
        _winFrames = _winOver50 = 0;
        _winSum = _winMax = 0d;
    }

    /// <summary>
    /// Closes the window and reports one line for it.
    /// </summary>
    internal static void WindowEnd(string what)
    {
        // Ending with no open window is a no-op, so the window's end call can run even if no
        // window was opened.
        if (!_win)
        {
            return;
        }
        _win = false;
        var i = CultureInfo.InvariantCulture;
        Plugin.Log.LogInfo(
            $"{Tag} Frames {what}: {_winFrames} frames, {_winSum.ToString("0", i)} ms in all, longest "
            + $"{_winMax.ToString("0", i)} ms{(_winGc ? " (a GC ran in a slow one)" : "")}, {_winOver50} frame(s) >= 50 ms.");
    }

    /// <summary>
    /// Counts one frame of the run; also fills the open window, if there is one.
    /// </summary>
    private static void Count(double ms, long used)
    {
        if (_win)
        {
            if (_winSkip)
            {
                _winSkip = false;
            }
            else
            {
                _winFrames++;
                _winSum += ms;
                _winMax = Math.Max(_winMax, ms);
                if (ms >= 50d)
                {
                    _winOver50++;
                    // A GC is noted only when it fell in a slow frame, not in any frame of the
                    // window.
                    _winGc |= GcThisFrame;
                }
            }
        }

        _frames++;
        _sumMs += ms;

        // Only growth is added, and drops from collections are ignored, so this is a lower bound
        // on allocation.
        if (used > _usedLast)
        {
            _grown += used - _usedLast;
        }

        if (ms >= 50d)
        {
            _over50++;
            if (ms >= 100d)
            {
                _over100++;
            }
            if (ms >= 250d)
            {
                _over250++;
            }
            if (GcThisFrame)
            {
                _slowGc++;
            }
        }

        if (ms > _maxMs)
        {
            _maxMs = ms;
            _maxGc = GcThisFrame;
        }
    }

    /// <summary>
    /// Starts the next census window from zero.
    /// </summary>
    private static void Reset(float now, int gc)
    {
        _since = now;
        _gcSince = gc;
        _slowGc = _over250 = _over100 = _over50 = _frames = 0;
        _sumMs = _maxMs = 0d;
        _maxGc = false;
        _grown = 0L;
    }

    private static bool _drawerTold;

    /// <summary>
    /// Emits one census window's line.
    /// </summary>
    private static void Report(float now, long used)
    {
        // A window with no counted frames would divide by zero in the average.
        if (_frames == 0)
        {
            return;
        }

        // The drawer settings are logged only once per session, before the first census line.
        if (!_drawerTold)
        {
            _drawerTold = true;
            Plugin.Log.LogInfo($"{Tag} {Drawer()}");
        }

        // Under InvariantCulture, so the decimal separator is the same in every locale.
        var i = CultureInfo.InvariantCulture;
        // The floor keeps the MB/s rate from dividing by zero.
        float dt = Mathf.Max(0.001f, now - _since);
        Plugin.Log.LogInfo(
            $"{Tag} Frame census, last {dt.ToString("0", i)} s: {_frames} frames "
            + $"({(_sumMs / _frames).ToString("0.0", i)} ms avg), >= 50 ms {_over50}, >= 100 ms {_over100}, >= 250 ms {_over250}, "
            + $"longest {_maxMs.ToString("0", i)} ms{(_maxGc ? " (with a GC)" : "")}; GC gen0 +{GC.CollectionCount(0) - _gcSince} "
            + $"({_slowGc} of the slow frames carried one); allocated >= {(_grown / (1024L * 1024)).ToString(i)} MB "
            + $"({(_grown / 1048576.0 / dt).ToString("0.0", i)} MB/s), Mono used {(used / (1024L * 1024)).ToString(i)} MB.");
    }

    /// <summary>
    /// Reports the GPU Resident Drawer settings of the current render pipeline.
    /// </summary>
    /// <remarks>
    /// The GPUResidentDrawer class is not public, so it is found and invoked by reflection.
    /// </remarks>
    private static string Drawer()
    {
        try
        {
            RenderPipelineAsset? rp = GraphicsSettings.currentRenderPipeline;
            if (rp == null)
            {
                return "GPU Resident Drawer: no render pipeline asset.";
            }
            object? mode = rp.GetType().GetProperty("gpuResidentDrawerMode",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)?.GetValue(rp, null);
            object? small = rp.GetType().GetProperty("smallMeshScreenPercentage",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)?.GetValue(rp, null);
            object? on = null;
            foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // Every loaded assembly is searched because which one holds the type is not fixed;
                // a miss leaves "n/a".
                Type? t = a.GetType("UnityEngine.Rendering.GPUResidentDrawer", throwOnError: false);
                MethodInfo? m = t?.GetMethod("IsEnabled",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    // A null target, so only a static parameterless IsEnabled is called without
                    // throwing.
                    on = m.Invoke(null, null);
                    break;
                }
            }
            return $"GPU Resident Drawer: mode {mode ?? "n/a"}, enabled now {on ?? "n/a"}, small mesh cull {small ?? "n/a"} %, "
                + $"pipeline {rp.GetType().Name}.";
        }
        catch (Exception ex)
        {
            // Only the exception type is given, so a reflection failure stays on one short line.
            return "GPU Resident Drawer: not readable (" + ex.GetType().Name + ").";
        }
    }
}
