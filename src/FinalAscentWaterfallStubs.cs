using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Lava waterfall props ('Waterfall...') placed by a prop spawner whose course drops less than
/// <see cref="MinDrop"/> are stubs: they are destroyed and listed in the log. Taller ones are kept.
/// </summary>
internal static class FinalAscentWaterfallStubs
{
    private const string Tag = "[FinalAscent]";

    /// <summary>Waterfalls that drop less than this are removed.</summary>
    private const float MinDrop = 10f;

    /// <summary>Name prefix of the waterfall props (exact prefix match).</summary>
    private const string Prefix = "Waterfall";

    internal static void Clear()
    {
        var removed = new List<string>();
        var kept = 0;
        var lowered = 0;
        foreach (var river in UnityEngine.Object.FindObjectsByType<LavaRiver>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Include inactive parents, so waterfalls under disabled spawners are found too.
            var spawner = river != null ? river.GetComponentInParent<PropSpawner>(true) : null;
            var prop = spawner != null ? PropOf(river.transform, spawner.transform) : null;
            // Only rivers inside a 'Waterfall...' prop placed directly under a spawner count;
            // every other river is left alone.
            if (prop == null || !prop.name.StartsWith(Prefix, StringComparison.Ordinal))
                continue;
            // Drop is the vertical span of the course: points at y 120, 116 and 113 give 7 m,
            // below MinDrop, so the prop is removed.
            var drop = Drop(river.frames);
            if (drop >= MinDrop)
            {
                kept++;
                // Count the kept falls whose shader waterline was lowered.
                if (FinalAscentRiverWaterline.IsLowered(river)) lowered++;
                continue;
            }
            removed.Add($"{FinalAscentBuilder.Fmt(prop.position)} ({drop:0.#} m, {river.frames?.Count ?? 0} points)");
            // The spawn data is cleaned while the prop still exists, so the spawner keeps no entry
            // for it once it is destroyed.
            Forget(spawner, prop.gameObject);
            UnityEngine.Object.DestroyImmediate(prop.gameObject);
        }
        var shader = lowered > 0 ? $" {lowered} kept reach the shader's waterline (lowered)." : "";
        if (removed.Count == 0)
        {
            Plugin.Log.LogInfo($"{Tag} Waterfalls: all {kept} drop at least {MinDrop:0} m.{shader}");
            return;
        }
        Plugin.Log.LogInfo($"{Tag} Waterfall stubs cleared: {removed.Count} of {removed.Count + kept} - their water got stuck after a few "
                         + $"meters: {string.Join(", ", removed)}.{shader}");
    }

    /// <summary>The prop directly under the spawner it belongs to.</summary>
    private static Transform PropOf(Transform at, Transform spawner)
    {
        // Walks up from the river itself; null if the spawner is not above it.
        for (var t = at; t != null; t = t.parent)
            if (t.parent == spawner) return t;
        return null;
    }

    private static float Drop(List<LavaRiver.LavaRiverFrame> frames)
    {
        // A course with fewer than two points has no drop and so always counts as a stub.
        if (frames == null || frames.Count < 2) return 0f;
        var lowest = float.MaxValue;
        var highest = float.MinValue;
        foreach (var frame in frames)
        {
            lowest = Mathf.Min(lowest, frame.position.y);
            highest = Mathf.Max(highest, frame.position.y);
        }
        return highest - lowest;
    }

    /// <summary>
    /// Removes the prop from the spawner's remembered spawn data.
    /// </summary>
    internal static void Forget(PropSpawner spawner, GameObject prop)
    {
        try
        {
            // If the field is not found by name, SpawnData is null and nothing is removed; any
            // failure is only logged and destruction still goes ahead.
            var data = SpawnData?.GetValue(spawner);
            var dict = data != null
                ? AccessTools.Property(data.GetType(), "Dict")?.GetValue(data) as System.Collections.IDictionary
                : null;
            if (dict != null) dict.Remove(prop);
        }
        catch (Exception ex) { Plugin.Detail($"{Tag}   Spawn data of '{spawner.name}' not cleaned up: {ex.Message}"); }
    }

    private static readonly FieldInfo SpawnData = AccessTools.Field(typeof(PropSpawner), "_propSpawnData");
}
