using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// The heights each heightmap was generated with, and which heightmaps already hold a
// delivered grid.

internal static class FinalAscentHeightmap
{
    // The heights each heightmap was last generated with.
    private static readonly Dictionary<HeightmapMesh, float[,]> Built = new Dictionary<HeightmapMesh, float[,]>();

    // Heightmaps that already carry the host's delivered grid and must not be rebuilt.
    private static readonly HashSet<HeightmapMesh> Delivered = new HashSet<HeightmapMesh>();

    internal static void Reset()
    {
        Built.Clear();
        Delivered.Clear();
    }

    internal static void Note(HeightmapMesh who, float[,] heights)
    {
        if (who != null && heights != null)
        {
            Built[who] = heights;
        }
    }

    internal static bool TryGet(HeightmapMesh who, out float[,] heights)
    {
        // Holds only heights noted while the mod was active and not yet forgotten.
        return Built.TryGetValue(who, out heights);
    }

    // Drops the recorded heights, keeping the delivered marks, and says how many there were.
    internal static int ForgetBuilt()
    {
        int count = Built.Count;
        Built.Clear();
        return count;
    }

    internal static bool IsDelivered(HeightmapMesh who)
    {
        // Membership is by the heightmap instance itself, so a new instance of the same floor is
        // not marked.
        return who != null && Delivered.Contains(who);
    }

    internal static void MarkDelivered(HeightmapMesh who)
    {
        if (who != null)
        {
            Delivered.Add(who);
        }
    }
}

// Records the heights of every heightmap that is generated while the mod is active.
[HarmonyPatch(typeof(HeightmapMesh), "Generate")]
internal static class FinalAscentHeightmapLog
{
    /// <summary>
    /// Runs after generation, so only heights that were actually built are recorded.
    /// </summary>
    static void Postfix(HeightmapMesh __instance, float[,] heights)
    {
        if (FinalAscent.Active)
        {
            FinalAscentHeightmap.Note(__instance, heights);
        }
    }
}

// A swamp floor that already holds the host's delivered heightmap is not rebuilt.
[HarmonyPatch(typeof(SwampMeshGen), "Generate")]
internal static class FinalAscentSwampGenGuard
{
    static bool Prefix(SwampMeshGen __instance)
    {
        if (!FinalAscent.Active)
        {
            // Inactive, the original generation always runs unchanged.
            return true;
        }
        HeightmapMesh grid = __instance.GetComponent<HeightmapMesh>();
        if (grid != null && FinalAscentHeightmap.IsDelivered(grid))
        {
            Plugin.Detail("[FinalAscent]   '" + __instance.name + "' wanted to rebuild the swamp floor - the delivered heightmap from the host applies.");
            // Returning false skips the original generation, leaving the delivered grid in place.
            return false;
        }
        // Otherwise the grow logic decides whether the floor is built.
        return !FinalAscentGrow.GloomFloor(__instance);
    }
}
