/*
 * Removes the spawns of lava river spawners that sit inside the volcano segment and logs where it
 * did so. Clear scans every PropSpawner in the scene, inactive ones included, and keeps those
 * whose name starts with a target prefix and that have an ancestor named after the segment. For
 * each one it counts the children as rivers, clears the spawner and sets its spawn count to zero.
 * Any exception ends the pass with a warning, and finding no spawner is logged as info.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

internal static class FinalAscentKilnLava
{
    private const string Tag = "[FinalAscent]";

    // Spawner name prefixes whose spawns are cleared inside the volcano segment.
    private static readonly string[] Targets = { "LavaRivers" };

    private const string Segment = "Volcano_Segment";

    internal static void Clear()
    {
        int tops = 0;
        int rivers = 0;
        List<string> at = new List<string>();

        try
        {
            foreach (PropSpawner top in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (top == null || !Wanted(top.name) || !Inside(top.transform, Segment))
                {
                    continue;
                }

                // Children are counted before Clear runs, so the log reports how many spawned
                // rivers were removed.
                rivers += top.transform.childCount;
                at.Add(FinalAscentBuilder.Fmt(top.transform.position));
                top.Clear();
                top.nrOfSpawns = 0;
                tops++;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(Tag + " Kiln lava clearing failed: " + e.Message);
            return;
        }

        if (tops == 0)
        {
            Plugin.Log.LogInfo(Tag + " Kiln lava: no spawner '" + string.Join("/", Targets) + "' in " + Segment + " - this PEAK has no lava flowing out there.");
            return;
        }

        Plugin.Log.LogInfo(
            string.Format("{0} Kiln lava cleared: {1} lava river(s) from ", Tag, rivers)
            + string.Format("{0} spawner(s) at {1}. The ", tops, string.Join(", ", at))
            + "Caldera's lava rivers and the glowing magma rocks stay.");
    }

    private static bool Wanted(string name)
    {
        for (int i = 0; i < Targets.Length; i++)
        {
            if (name.StartsWith(Targets[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The walk starts at the transform itself, so a spawner that is itself named after the segment
    /// also counts.
    /// </summary>
    private static bool Inside(Transform what, string ancestor)
    {
        for (Transform current = what; current != null; current = current.parent)
        {
            if (current.name == ancestor)
            {
                return true;
            }
        }

        return false;
    }
}
