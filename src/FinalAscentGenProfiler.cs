/*
 * Collects where one level generation spends its time and which warnings or errors Unity printed
 * meanwhile, then logs a summary. Begin empties every table, marks the profiler as running and
 * subscribes OnUnityLog once. Record then takes each step's seconds and files them under the
 * step's enclosing biome type. Report stops recording, unsubscribes, and prints biome totals, the
 * slowest steps and the most frequent messages. Record and the log handler only act between Begin
 * and Report, so that order of calls is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Where the generation time goes - per biome.
/// <para>- <b>seconds per biome</b>: every step is attributed to the biome it sits
/// under (<c>GetComponentInParent&lt;Biome&gt;</c>) and its time accumulated; steps of
/// half a second or more are also listed one by one.</para>
/// <para>- <b>complaints</b>: every non-plain message Unity printed while generating,
/// counted by exact message (up to 300 distinct ones).</para>
/// Only listens while running, so it costs nothing otherwise.
/// </summary>
internal static class FinalAscentGenProfiler
{
    private const string Tag = "[FinalAscent]";
    private static readonly Dictionary<string, float> BiomeSeconds = new();
    private static readonly Dictionary<string, int> BiomeSteps = new();
    private static readonly List<KeyValuePair<string, float>> StepSeconds = new();
    private static readonly Dictionary<string, int> Complaints = new();
    /// <summary>
    /// Keeps OnUnityLog from being subscribed twice when Begin runs again before a Report.
    /// </summary>
    private static bool _listening;
    /// <summary>
    /// Counts messages that were new but arrived after 300 distinct ones already filled the table;
    /// the Report header mentions them.
    /// </summary>
    private static int _droppedComplaints;

    internal static bool Running { get; private set; }

    internal static void Begin()
    {
        BiomeSeconds.Clear();
        BiomeSteps.Clear();
        StepSeconds.Clear();
        Complaints.Clear();
        _droppedComplaints = 0;
        Running = true;
        if (!_listening)
        {
            Application.logMessageReceived += OnUnityLog;
            _listening = true;
        }
    }

    /// <summary>One generation step and how long it took.</summary>
    internal static void Record(LevelGenStep step, float seconds)
    {
        if (!Running || step == null)
        {
            return;
        }

        // The true argument includes inactive objects, so a step under a disabled biome still
        // counts for that biome; a step with no Biome ancestor goes under one shared key.
        var biome = step.GetComponentInParent<Biome>(true);
        var key = biome != null ? biome.biomeType.ToString() : "(outside the biomes)";
        // A missing key leaves total at 0, so the first step of a biome starts from zero; for
        // example, 1.2s then 0.3s in one biome gives 1.5s over 2 steps.
        BiomeSeconds.TryGetValue(key, out var total);
        BiomeSeconds[key] = total + seconds;
        BiomeSteps.TryGetValue(key, out var steps);
        BiomeSteps[key] = steps + 1;
        // Only steps of at least half a second are kept individually; shorter ones only add to the
        // biome totals.
        if (seconds >= 0.5f)
        {
            StepSeconds.Add(new KeyValuePair<string, float>($"{key}/{step.name}", seconds));
        }
    }

    private static void OnUnityLog(string condition, string stackTrace, LogType type)
    {
        // Plain Log messages are skipped, so only the other log types (warnings, errors, asserts,
        // exceptions) are counted.
        if (!Running || type == LogType.Log || string.IsNullOrEmpty(condition))
        {
            return;
        }

        // A message already in the table keeps counting even after the cap, so the 300 limits
        // distinct texts, not occurrences.
        if (Complaints.ContainsKey(condition))
        {
            Complaints[condition]++;
            return;
        }

        if (Complaints.Count >= 300)
        {
            _droppedComplaints++;
            return;
        }

        Complaints[condition] = 1;
    }

    internal static void Report(float totalSeconds)
    {
        Running = false;
        if (_listening)
        {
            Application.logMessageReceived -= OnUnityLog;
            _listening = false;
        }

        // This is the sum over recorded steps only, shown next to the caller's total so time spent
        // outside the steps stays visible.
        var attributed = BiomeSeconds.Values.Sum();
        Plugin.Log.LogInfo(
            $"{Tag} Time per biome ({attributed:F1}s of {totalSeconds:F1}s in steps):");
        foreach (var pair in BiomeSeconds.OrderByDescending(e => e.Value))
        {
            BiomeSteps.TryGetValue(pair.Key, out var steps);
            Plugin.Log.LogInfo($"{Tag}   {pair.Key,-24} {pair.Value,6:F1}s  ({steps} steps)");
        }

        if (StepSeconds.Count > 0)
        {
            Plugin.Log.LogInfo($"{Tag} Slowest single steps:");
            foreach (var step in StepSeconds.OrderByDescending(e => e.Value).Take(12))
            {
                Plugin.Log.LogInfo($"{Tag}   {step.Value,6:F1}s  {step.Key}");
            }
        }

        if (Complaints.Count == 0)
        {
            return;
        }

        Plugin.Log.LogInfo(
            $"{Tag} Complaints during generation ({Complaints.Count} distinct" +
            (_droppedComplaints > 0 ? $", {_droppedComplaints} more not recorded" : "") +
            "):");
        // Messages are listed most frequent first, at most 25, while the header still gives the
        // full distinct count.
        foreach (var pair in Complaints.OrderByDescending(e => e.Value).Take(25))
        {
            // Long messages are cut to 160 characters, and newlines are then replaced so each
            // entry stays on one log line.
            var text = pair.Key.Length > 160 ? pair.Key.Substring(0, 160) + "..." : pair.Key;
            Plugin.Detail($"{Tag}   {pair.Value,4}x {text.Replace("\n", " ")}");
        }
    }
}
