using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Which camp the scout statue belongs to.
/// </summary>
internal static class FinalAscentCamps
{
    // Camps in the order they were lit. Dead references are skipped on read, so a
    // camp that is unloaded afterwards never lingers.
    private static readonly List<Campfire> Lit = new List<Campfire>();

    // The statue cache is rebuilt whenever one of its entries has been destroyed,
    // so a lookup stays a distance check per chest instead of a scene search.
    private static readonly List<RespawnChest> Chests = new List<RespawnChest>();

    internal static void Reset()
    {
        Lit.Clear();
        // Chests rebuild their own cache on the next scan.
    }

    internal static void NoteLit(Campfire fire)
    {
        // A null fire is never stored, so the order only ever holds camps that were once real.
        if (fire == null) return;

        // Re-lighting moves a camp to the end of the order.
        Lit.Remove(fire);
        Lit.Add(fire);
    }

    internal static Campfire Last
    {
        get
        {
            for (int i = Lit.Count - 1; i >= 0; i--)
                if (Lit[i] != null) return Lit[i];
            return null;
        }
    }

    /// <summary>
    /// The second live camp from the end, with destroyed entries skipped. For example, [A, null, C]
    /// gives A.
    /// </summary>
    internal static Campfire Previous
    {
        get
        {
            bool seenLast = false;
            for (int i = Lit.Count - 1; i >= 0; i--)
            {
                if (Lit[i] == null) continue;
                if (!seenLast) { seenLast = true; continue; }
                return Lit[i];
            }
            return null;
        }
    }

    /// <summary>
    /// The camp the group actually has to get back to: the last one lit, or the one
    /// before it while anyone is out of the last camp's range.
    /// </summary>
    internal static Campfire BaseCamp
    {
        get
        {
            Campfire last = Last;
            if (last == null) return null;
            Campfire previous = Previous;
            // Falls back to the previous camp only while someone is out of the last camp's range
            // and such a camp exists.
            if (previous != null && !last.EveryoneInRange())
                return previous;
            return last;
        }
    }

    /// <summary>
    /// MapHandler.LastSeenCampfireIsSafe: the base camp is safe unless lava runs on the
    /// current segment, or the fog rises while anyone is out of range.
    /// </summary>
    internal static bool BaseCampIsSafe()
    {
        Campfire camp = BaseCamp;
        // With no camp lit there is nothing to lose, so it reports safe.
        if (camp == null) return true;

        if (LavaRunsHere()) return false;
        if (OrbFogHandler.IsFoggingCurrentSegment && !camp.EveryoneInRange()) return false;
        return true;
    }

    /// <summary>
    /// The lava that is on the way right now: rising, not finished, on the segment the
    /// group is standing on.
    /// </summary>
    internal static bool LavaRunsHere()
    {
        Segment here = MapHandler.CurrentSegmentNumber;
        foreach (LavaRising lava in LavaRising.ALL_LAVA)
        {
            if (lava == null) continue;
            if (lava.started && !lava.ended && lava.requiredSegment == here) return true;
        }

        // Frozen stages only count while they are switched on.
        foreach (LavaRising lava in FinalAscentSegments.Frozen)
            if (lava != null && lava.gameObject.activeInHierarchy &&
                lava.started && !lava.ended && lava.requiredSegment == here)
                return true;

        return false;
    }

    private static List<RespawnChest> KnownChests()
    {
        // A destroyed cached chest makes the scan rebuild.
        bool stale = Chests.Count == 0;
        for (int i = 0; !stale && i < Chests.Count; i++)
            stale = Chests[i] == null;
        if (stale)
        {
            Chests.Clear();
            foreach (RespawnChest chest in Object.FindObjectsByType<RespawnChest>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Copies inside rest parts are left out of the cache, so they can never be chosen
                // as a statue.
                if (FinalAscentGrow.IsRestPart(chest.transform)) continue;
                Chests.Add(chest);
            }
        }
        return Chests;
    }

    /// <summary>
    /// The scout statue of the group's base camp - nearest active one near the camp,
    /// then nearest hidden one, then the dressing statue of the camp's own stage.
    /// </summary>
    internal static RespawnChest StatueAtBaseCamp()
    {
        Campfire camp = BaseCamp;
        if (camp == null) return null;
        return NearestChest(camp, false) ?? NearestChest(camp, true) ?? DressingChest(camp);
    }

    private static RespawnChest DressingChest(Campfire camp)
    {
        foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
        {
            if (stage.Dressing == null || stage.Campfire == null) continue;
            if (camp.transform.IsChildOf(stage.Campfire.transform))
                return stage.Dressing.GetComponentInChildren<RespawnChest>(true);
        }

        return null;
    }

    private static RespawnChest NearestChest(Campfire camp, bool hidden)
    {
        RespawnChest best = null;
        float bestDist = float.MaxValue;
        foreach (RespawnChest chest in KnownChests())
        {
            if (chest == null) continue;
            Transform parent = chest.transform.parent;
            // hidden: switched off inside a building that is on; otherwise: active
            bool chestOn = chest.gameObject.activeInHierarchy;
            bool buildingOn = parent == null || parent.gameObject.activeInHierarchy;
            // A chest inside a switched-off building is never chosen here, neither as active nor
            // as hidden.
            if (hidden ? (chestOn || !buildingOn) : !chestOn) continue;
            float d = Vector3.Distance(chest.transform.position, camp.transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = chest;
            }
        }

        // Only a chest within sixty units of the camp counts. A nearer chest farther out than that
        // yields null.
        return bestDist < 60f ? best : null;
    }
}
