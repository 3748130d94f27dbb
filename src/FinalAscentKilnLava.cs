using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Clears the lava river spawners ('LavaRivers...') inside the volcano segment: what they spawned
/// is removed and they spawn nothing again. Spawners are picked by name only; if none is found,
/// this is logged and nothing happens.
/// </summary>
internal static class FinalAscentKilnLava
{
    private const string Tag = "[FinalAscent]";

    /// <summary>Name prefixes of the spawners that are cleared.</summary>
    private static readonly string[] Targets = { "LavaRivers" };

    /// <summary>Only spawners below an object of this name are cleared.</summary>
    private const string Segment = "Volcano_Segment";

    internal static void Clear()
    {
        var cleared = 0;
        var rivers = 0;
        var names = new List<string>();
        try
        {
            foreach (var spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Both the name prefix and an ancestor named Volcano_Segment are required; lava
                // spawners elsewhere stay.
                if (spawner == null || !Wanted(spawner.name) || !Inside(spawner.transform, Segment)) continue;
                // Counted before Clear, which removes these children.
                rivers += spawner.transform.childCount;   // each child is a spawned river
                names.Add(FinalAscentBuilder.Fmt(spawner.transform.position));
                ((LevelGenStep)spawner).Clear();          // removes what it spawned
                spawner.nrOfSpawns = 0;                   // and spawns nothing again
                cleared++;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Tag} Kiln lava clearing failed: {ex.Message}");
            // Spawners cleared before the failure stay cleared, but no summary is logged.
            return;
        }
        if (cleared == 0)
        {
            Plugin.Log.LogInfo($"{Tag} Kiln lava: no spawner '{string.Join("/", Targets)}' in {Segment} - this PEAK has no lava flowing out there.");
            return;
        }
        Plugin.Log.LogInfo($"{Tag} Kiln lava cleared: {rivers} lava river(s) from {cleared} spawner(s) at {string.Join(", ", names)}. The "
                         + "Caldera's lava rivers and the glowing magma rocks stay.");
    }

    private static bool Wanted(string name)
    {
        foreach (var wanted in Targets)
            if (name.StartsWith(wanted, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool Inside(Transform what, string ancestor)
    {
        // Starts with the object itself and compares names exactly.
        for (var t = what; t != null; t = t.parent)
            if (t.name == ancestor) return true;
        return false;
    }
}
