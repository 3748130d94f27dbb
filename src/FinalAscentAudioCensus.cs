/*
 * Logs a census of playing audio sources while in a run. It also lets F7 stop paused looping
 * sources for debugging. Whether the census runs is decided once, from the presence of
 * buildprobe.txt in the store folder, and cached. F7 ignores that flag but needs diagnosing mode.
 * Each census pass counts sources by priority band, 2D/3D reach and looping, and lists the most
 * common clips. It then appends a line about paused sources, which reads profiler voice counters
 * that are opened lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent;

internal static class FinalAscentAudioCensus
{
    private const string Tag = "[FinalAscent]";
    private const float Every = 30f;
    private const Key StopKey = Key.F7;
    private const int StatsMax = 12;

    /// <summary>
    /// Unscaled time of the next census; it starts at 0, so the first eligible frame logs at once.
    /// </summary>
    private static float _nextAt;
    /// <summary>
    /// Parallel to _statNames, one name per recorder, and null when no matching counter was found.
    /// </summary>
    private static ProfilerRecorder[] _stats;
    private static string[] _statNames;
    /// <summary>
    /// Makes OpenStats run at most once, even when it finds nothing.
    /// </summary>
    private static bool _statsTried;
    /// <summary>
    /// -1 means not yet checked, 0 means census off, 1 means census on; caching avoids a file
    /// lookup every frame.
    /// </summary>
    private static int _on = -1;

    internal static void Frame()
    {
        if (_on < 0)
        {
            string folder = FinalAscentStore.Folder;
            _on = (folder == null || !File.Exists(Path.Combine(folder, "buildprobe.txt"))) ? 0 : 1;
        }

        bool inRun = FinalAscent.Active && FinalAscentPlace.InRun() && !FinalAscentBuilder.Building;
        if (inRun && Plugin.Diagnosing && Keyboard.current != null && Keyboard.current[StopKey].wasPressedThisFrame)
        {
            StopPaused();
        }

        // With the 30 s spacing, at most one census is logged per 30 s of unscaled time.
        if (_on == 0 || Time.unscaledTime < _nextAt || !inRun)
        {
            return;
        }
        _nextAt = Time.unscaledTime + Every;

        AudioListener listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
        // Without a listener, reach is measured from the origin and the logged height reads 0.
        Vector3 ear = listener != null ? listener.transform.position : Vector3.zero;
        int playing = 0;
        int flat = 0;
        int inReach = 0;
        int loops = 0;
        int[] bands = new int[3];
        Dictionary<string, int> clips = new Dictionary<string, int>();
        foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            if (source == null || !source.isPlaying)
            {
                continue;
            }
            playing++;
            bands[Band(source.priority)]++;
            if (source.loop)
            {
                loops++;
            }
            // Sources with spatialBlend below 0.5 count as 2D. Only 3D sources get the reach test,
            // so 2D plus in-reach can be fewer than the number playing.
            if (source.spatialBlend < 0.5f)
            {
                flat++;
            }
            else if (Vector3.Distance(source.transform.position, ear) <= source.maxDistance)
            {
                inReach++;
            }
            string clip = source.clip != null ? source.clip.name : "(no clip)";
            // Counts sources per clip name; clipless sources share the "(no clip)" bucket.
            clips[clip] = clips.TryGetValue(clip, out int count) ? count + 1 : 1;
        }

        AudioConfiguration config = AudioSettings.GetConfiguration();
        string top = string.Join(", ", clips.OrderByDescending(c => c.Value).Take(8).Select(c => string.Format("{0} x{1}", c.Key, c.Value)));
        Plugin.Log.LogInfo(string.Format("{0} Audio census at y {1:F0} (stage {2}): {3} sources playing ({4} loops, ", Tag, ear.y, FinalAscentRoom.Stage, playing, loops)
            + string.Format("{0} 2D, {1} 3D in reach; priority <128 {2}, 128 {3}, >128 {4}), voices real ", flat, inReach, bands[0], bands[1], bands[2])
            + string.Format("{0} / virtual {1}; top: {2}.", config.numRealVoices, config.numVirtualVoices, top));
        Plugin.Log.LogInfo(Tag + " Audio census paused: " + PausedLine(false));
    }

    /// <summary>
    /// Splits priorities into three bands around Unity's default of 128, e.g. 64 gives 0, 128 gives
    /// 1, 200 gives 2.
    /// </summary>
    private static int Band(int priority)
    {
        if (priority < 128)
        {
            return 0;
        }
        return priority == 128 ? 1 : 2;
    }

    /// <summary>
    /// A source counts as paused when it is active and enabled, not playing, and its playback
    /// position is past the start. A stopped source sitting at position 0 is not counted.
    /// </summary>
    private static bool Paused(AudioSource source)
    {
        return source != null && source.isActiveAndEnabled && !source.isPlaying && source.timeSamples > 0;
    }

    /// <summary>
    /// Collects the loops owned by environment loop helpers, then classifies each paused source by
    /// band, owner and clip. When stop is true, only the looping paused sources are stopped, and
    /// each stop is reported to the governor.
    /// </summary>
    private static string PausedLine(bool stop)
    {
        HashSet<AudioSource> helperLoops = new HashSet<AudioSource>();
        foreach (Peak.EnvironmentLoopHelper helper in UnityEngine.Object.FindObjectsByType<Peak.EnvironmentLoopHelper>(FindObjectsSortMode.None))
        {
            if (helper != null && helper.loops != null)
            {
                foreach (AudioSource loop in helper.loops)
                {
                    helperLoops.Add(loop);
                }
            }
        }

        int[] bands = new int[3];
        int[] owners = new int[3];
        int paused = 0;
        int loops = 0;
        int stopped = 0;
        Dictionary<string, int> clips = new Dictionary<string, int>();
        foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            if (!Paused(source))
            {
                continue;
            }
            paused++;
            loops += source.loop ? 1 : 0;
            bands[Band(source.priority)]++;
            // The governor check comes first, so a source that the governor holds and a helper
            // also lists is counted once, under governor.
            owners[FinalAscentAudioGovernor.IsHeld(source) ? 0 : helperLoops.Contains(source) ? 1 : 2]++;
            string clip = source.clip != null ? source.clip.name : "(no clip)";
            clips[clip] = clips.TryGetValue(clip, out int count) ? count + 1 : 1;
            if (stop && source.loop)
            {
                source.Stop();
                FinalAscentAudioGovernor.DebugStopped(source);
                stopped++;
            }
        }

        string top = string.Join(", ", clips.OrderByDescending(c => c.Value).Take(6).Select(c => string.Format("{0} x{1}", c.Key, c.Value)));
        return string.Format("{0} paused ({1} loops; priority <128 {2}, 128 {3}, >128 {4}; by governor {5}, ", paused, loops, bands[0], bands[1], bands[2], owners[0])
            + string.Format("loop helper {0}, other {1})", owners[1], owners[2])
            + (stop ? string.Format(", {0} loops stopped now", stopped) : "")
            + "; top: " + top + "; " + Voices();
    }

    /// <summary>
    /// Both passes run together: the first stops paused loops while counting them, and the second
    /// counts again without stopping, to show what is still paused.
    /// </summary>
    private static void StopPaused()
    {
        try
        {
            Plugin.Log.LogInfo(Tag + " Audio debug (F7): before: " + PausedLine(true));
            Plugin.Log.LogInfo(Tag + " Audio debug (F7): after: " + PausedLine(false));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(Tag + " Audio debug stop failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the counters on the first call only. Each counter shows its last recorded value, or
    /// n/a when its recorder is not valid.
    /// </summary>
    private static string Voices()
    {
        if (!_statsTried)
        {
            _statsTried = true;
            OpenStats();
        }
        if (_stats == null)
        {
            return "voice counters n/a";
        }

        StringBuilder line = new StringBuilder("voice counters");
        for (int i = 0; i < _stats.Length; i++)
        {
            line.Append(i > 0 ? ", " : " ").Append(_statNames[i]).Append(' ').Append(_stats[i].Valid ? _stats[i].LastValue.ToString() : "n/a");
        }
        return line.ToString();
    }

    /// <summary>
    /// Picks profiler counters whose name contains "voice" in any category, or "source" in the
    /// Audio category, and starts at most 12 of them. Capacity 1 with wrap-around keeps only the
    /// latest sample, and samples within a frame are summed.
    /// </summary>
    private static void OpenStats()
    {
        List<ProfilerRecorder> recorders = new List<ProfilerRecorder>();
        List<string> names = new List<string>();
        try
        {
            List<ProfilerRecorderHandle> handles = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(handles);
            foreach (ProfilerRecorderHandle handle in handles)
            {
                ProfilerRecorderDescription description = ProfilerRecorderHandle.GetDescription(handle);
                bool audioCounter = description.Name.IndexOf("voice", StringComparison.OrdinalIgnoreCase) >= 0
                    || (description.Category.Name == "Audio" && description.Name.IndexOf("source", StringComparison.OrdinalIgnoreCase) >= 0);
                if (audioCounter && recorders.Count < StatsMax)
                {
                    recorders.Add(ProfilerRecorder.StartNew(description.Category, description.Name, 1,
                        ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame));
                    names.Add(description.Name);
                }
            }
        }
        catch (Exception ex)
        {
            // Recorders started before the failure are kept and still reported.
            Plugin.Log.LogWarning(Tag + " Audio census: profiler counters unavailable: " + ex.Message);
        }

        Plugin.Log.LogInfo(Tag + " Audio census: voice counters " + (names.Count > 0 ? string.Join(", ", names) : "none") + " found.");
        // When nothing matched, _stats stays null, so Voices keeps answering n/a without searching
        // again.
        if (recorders.Count > 0)
        {
            _stats = recorders.ToArray();
            _statNames = names.ToArray();
        }
    }
}
