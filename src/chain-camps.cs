using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Camp fires of a chain build: the camps are not the game's per-segment ones, so the game's picks are
// overridden. The last lit fire is the base camp, the one lit before it is the reserve.
internal static class FinalAscentCamps
{
    /// <summary>
    /// Fires in the order they were lit. Relighting a fire moves it to the end. Destroyed fires
    /// stay in the list but are skipped on read.
    /// </summary>
    private static readonly List<Campfire> Lit = new();

    internal static void Reset()
    {
        Lit.Clear();
    }

    internal static void NoteLit(Campfire fire)
    {
        if (fire == null) return;
        Lit.Remove(fire);
        Lit.Add(fire);
    }

    internal static Campfire Last
    {
        get
        {
            for (var i = Lit.Count - 1; i >= 0; --i)
                if (Lit[i] != null)
                    return Lit[i];
            return null;
        }
    }

    /// <summary>
    /// The second fire from the end that is still alive.
    /// </summary>
    internal static Campfire Previous
    {
        get
        {
            var seen = false;
            for (var i = Lit.Count - 1; i >= 0; --i) {
                if (Lit[i] == null) continue;
                if (!seen) seen = true;
                else return Lit[i];
            }
            return null;
        }
    }

    /// <summary>The last lit fire once everyone is in its range, else the one lit before it.</summary>
    internal static Campfire BaseCamp
    {
        get
        {
            var last = Last;
            if (last == null) return null;
            var previous = Previous;
            // With only one fire lit, that fire is the camp even before everyone has reached it.
            if (previous != null && !last.EveryoneInRange()) return previous;
            return last;
        }
    }

    /// <summary>Is the base camp safe? Not while lava runs in the current segment, nor while the orb fog
    /// works on the segment and not everyone is at the fire.</summary>
    internal static bool BaseCampIsSafe()
    {
        var camp = BaseCamp;
        // With no lit camp there is nothing to guard against, so the camp counts as safe.
        if (camp == null) return true;
        if (LavaRunsHere()) return false;
        if (OrbFogHandler.IsFoggingCurrentSegment && !camp.EveryoneInRange()) return false;
        return true;
    }

    /// <summary>Is there lava in the segment the party is standing in? Only a source that has started and
    /// not yet ended counts.</summary>
    internal static bool LavaRunsHere()
    {
        var segment = MapHandler.CurrentSegmentNumber;
        foreach (var lava in LavaRising.ALL_LAVA)
            if (lava != null && lava.started && !lava.ended && lava.requiredSegment == segment) return true;
        // Frozen lava counts only while its object is active.
        foreach (var lava in FinalAscentSegments.Frozen)
            if (lava != null && lava.gameObject.activeInHierarchy && lava.started && !lava.ended
                && lava.requiredSegment == segment) return true;
        return false;
    }

    private static readonly List<RespawnChest> Chests = new();

    /// <summary>Chests are rescanned only once one of them is gone; chests of rest parts are left out.</summary>
    private static List<RespawnChest> KnownChests()
    {
        var gone = Chests.Count == 0;
        // Stops at the first destroyed chest and marks the list for a rescan. An empty list is
        // always rescanned.
        for (var i = 0; !gone && i < Chests.Count; gone = Chests[i] == null, i++) { }
        if (gone) {
            Chests.Clear();
            // The scan includes inactive chests so hidden statues can be found.
            foreach (var chest in UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include,
                FindObjectsSortMode.None))
                if (!FinalAscentGrow.IsRestPart(chest.transform)) Chests.Add(chest);
        }
        return Chests;
    }

    /// <summary>The statue at the base camp: the nearest active one, else the nearest hidden one, else the
    /// one of its stage's dressing.</summary>
    internal static RespawnChest StatueAtBaseCamp()
    {
        var camp = BaseCamp;
        if (camp == null) return null;
        // Tried in this order: an active chest, a hidden one, then the stage dressing's own.
        return NearestChest(camp, false) ?? NearestChest(camp, true) ?? DressingChest(camp);
    }

    /// <summary>The statue in the dressing of the stage whose camp fire holds this camp.</summary>
    private static RespawnChest DressingChest(Campfire camp)
    {
        foreach (var stage in FinalAscentSegments.AllStages())
            if (stage.Dressing != null && stage.Campfire != null && camp.transform.IsChildOf(stage.Campfire.transform))
                return stage.Dressing.GetComponentInChildren<RespawnChest>(true);
        return null;
    }

    private static RespawnChest NearestChest(Campfire camp, bool hidden)
    {
        RespawnChest best = null;
        float bestDistance = float.MaxValue;
        foreach (var chest in KnownChests()) {
            if (chest == null) continue;
            var graphics = chest.transform.parent;
            bool onStage = chest.gameObject.activeInHierarchy;
            bool stageUp = graphics == null || graphics.gameObject.activeInHierarchy;
            // The hidden pass takes only inactive chests whose parent is active or missing.
            if (hidden ? onStage || !stageUp : !onStage) continue;
            var d = Vector3.Distance(chest.transform.position, camp.transform.position);
            if (d < bestDistance) {
                bestDistance = d;
                best = chest;
            }
        }
        // A chest 60 units or more away from the camp is not taken.
        if (bestDistance >= 60f) return null;
        return best;
    }
}

[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.CurrentBaseCampSpawnPoint), MethodType.Getter)]
internal static class FinalAscentBaseCampPatch
{
    /// <summary>Spawns at the base camp; with none, at the camp above the ghosts when there is one.</summary>
    private static bool Prefix(ref Transform __result)
    {
        // Returning true lets the game's own getter run.
        if (!FinalAscent.Active || Peak.VoidBiome.VoidBiomeActive) return true;
        var camp = FinalAscentCamps.BaseCamp;
        if (camp == null) {
            var above = FinalAscentStartCamp.CampAboveGhosts();
            if (above != null) {
                __result = above;
                return false;
            }
            return true;
        }
        __result = camp.transform;
        return false;
    }
}

/// <summary>The last seen camp fire is safe when the base camp is.</summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.LastSeenCampfireIsSafe), MethodType.Getter)]
internal static class FinalAscentCampfireSafePatch
{
    private static bool Prefix(ref bool __result)
    {
        if (!FinalAscent.Active || Peak.VoidBiome.VoidBiomeActive) return true;
        __result = FinalAscentCamps.BaseCampIsSafe();
        return false;
    }
}

// In a chain build without a camp fire of the game's own in the current segment, the current camp fire is
// the last lit one, else the entry fire of the room's stage.
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.CurrentCampfire), MethodType.Getter)]
internal static class FinalAscentChainCampfirePatch
{
    private static bool Prefix(ref Campfire __result)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Peak.VoidBiome.VoidBiomeActive) return true;
        var root = MapHandler.GetCampfireRoot((int)MapHandler.CurrentSegmentNumber);
        // Only an active camp fire counts as the game's own. The last fallback accepts an inactive
        // one.
        if (root != null && root.GetComponentInChildren<Campfire>() != null) return true; // game's own one
        __result = FinalAscentCamps.Last ?? FinalAscentSegments.EntryFireOfStage(FinalAscentRoom.Stage)
            ?? (root != null ? root.GetComponentInChildren<Campfire>(true) : null);
        return false;
    }
}

// In a chain build the current statue comes from the segment's exit chest or from its own built part.
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.CurrentScoutStatue), MethodType.Getter)]
internal static class FinalAscentChainStatuePatch
{
    private static bool Prefix(ref RespawnChest __result)
    {
        // wantFromWing applies only to segment 0.
        var segment = (int)MapHandler.CurrentSegmentNumber;
        bool wantFromWing = segment == 0 && FinalAscentStartCamp.Wanted;
        // Segments above 3 always go to the game.
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Peak.VoidBiome.VoidBiomeActive || segment > 3) return true;
        var pace = FinalAscentSegments.ExitChestOf(segment);
        // An exit chest of the segment wins over everything else.
        if (pace != null) { __result = pace; return false; }
        if (segment < 1 && !wantFromWing) return true;
        var root = MapHandler.GetCampfireRoot(segment);
        var stage = FinalAscentSegments.FirstOf(segment);
        if (wantFromWing) {
            if (root != null && root.GetComponentInChildren<RespawnChest>() != null) return true;
            var dressing = stage != null && stage.Kind == ChainKind.Nadir && root != null
                ? root.GetComponentInChildren<RespawnChest>(true) : null;
            var terrain = stage != null && stage.Terrain != null ? stage.Terrain.transform.parent : null;
            __result = dressing ?? (terrain != null ? Own(terrain, false) ?? Own(terrain, true) : null)
                ?? FinalAscentCamps.StatueAtBaseCamp() ?? UnityEngine.Object.FindFirstObjectByType<RespawnChest>(FindObjectsInactive.Include);
            return false;
        }
        if (root != null) {
            // Where a camp root exists the game picks, except on segment 3 of a stage that is not
            // a Caldera.
            if (segment != 3 || stage == null || stage.Kind == ChainKind.Caldera) return true;
        }
        var under = stage != null && stage.Terrain != null ? stage.Terrain.transform.parent : null;
        // With no root the result is null and the game's getter is still skipped.
        __result = root != null ? (root.GetComponentInChildren<RespawnChest>()
            ?? (under != null ? Own(under, false) : null)) : null;
        return false;
    }

    /// <summary>The first chest under a built part that is not a rest part's.</summary>
    private static RespawnChest Own(Transform under, bool inactive)
    {
        foreach (var chest in under.GetComponentsInChildren<RespawnChest>(inactive))
            if (!FinalAscentGrow.IsRestPart(chest.transform)) return chest;
        return null;
    }
}

// The stripped camp of a chain build gets no food; the other camps report their stock before and after
// the game's spawn.
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.SpawnCampfireItems))]
internal static class FinalAscentChainNoCampFood
{
    private static bool Prefix(GameObject campfireRoot)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || campfireRoot == null) return true;
        // Skips the game's spawn for the stripped camp. The postfix still runs, so it excludes
        // that camp on its own.
        if (campfireRoot == FinalAscentSegments.StrippedCamp) return false;
        FinalAscentCampfireFood.ReportStock(campfireRoot, false);
        return true;
    }

    private static void Postfix(GameObject campfireRoot)
    {
        if (FinalAscent.Active && FinalAscentBuilder.ChainBuild && campfireRoot != null
            && campfireRoot != FinalAscentSegments.StrippedCamp)
            FinalAscentCampfireFood.ReportStock(campfireRoot, true);
    }
}

/// <summary>Reaching the peak while the peak sits at the last camp ends the chain, without the title curtain.</summary>
[HarmonyPatch(typeof(MountainProgressHandler), "TriggerReached")]
internal static class FinalAscentChainPeakFogPatch
{
    private static void Prefix(MountainProgressHandler.ProgressPoint progressPoint)
    {
        if (FinalAscent.Active && FinalAscentSegments.PeakAtLastCamp && progressPoint != null
            && progressPoint.biome == Biome.BiomeType.Peak) {
            FinalAscentSegments.EndOfChain();
            // Set only for the duration of the game's call; the postfix always clears it.
            FinalAscentTitleOnce.SkipCurtain = true;
        }
    }

    private static void Postfix()
    {
        FinalAscentTitleOnce.SkipCurtain = false;
    }
}

/// <summary>A living local player past the camp's fog line ends the chain while the fog still runs.</summary>
[HarmonyPatch(typeof(MountainProgressHandler), "Update")]
internal static class FinalAscentChainCampFogPatch
{
    private static void Postfix()
    {
        float? fogZ = FinalAscentSegments.CampFogZ;
        if (!fogZ.HasValue || !FinalAscent.Active || !FinalAscentSegments.PeakAtLastCamp) return;
        var local = Character.localCharacter;
        // Each client checks only its own player, so one living player past the line is enough.
        if (local == null || local.data.dead || local.Center.z <= fogZ.Value || FinalAscentSegments.FogEnded()) return;
        FinalAscentSegments.EndOfChain();
    }
}

/// <summary>After the game jumps to a segment, the mesa band drop of a chain build is applied again.</summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.JumpToSegmentLogic))]
internal static class FinalAscentChainJumpWallsPatch
{
    private static void Postfix()
    {
        if (FinalAscent.Active && FinalAscentBuilder.ChainBuild) FinalAscentBuilder.ReapplyMesaBandDrop();
    }
}

/// <summary>The previous statue is the one at the previous segment's camp root, or that segment's exit chest,
/// else the base camp's.</summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.PreviousScoutStatue), MethodType.Getter)]
internal static class FinalAscentChainPreviousStatuePatch
{
    private static bool Prefix(ref RespawnChest __result)
    {
        var segment = (int)MapHandler.CurrentSegmentNumber;
        // Segment 0 has no previous segment, so the game's getter answers.
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Peak.VoidBiome.VoidBiomeActive || segment < 1) return true;
        var root = MapHandler.GetCampfireRoot(segment - 1);
        __result = (root != null ? root.GetComponentInChildren<RespawnChest>() : null)
            ?? FinalAscentSegments.ExitChestOf(segment - 1);
        // As a last resort, any chest in the scene, inactive ones included.
        if (__result == null) __result = FinalAscentCamps.StatueAtBaseCamp() ?? UnityEngine.Object.FindFirstObjectByType<RespawnChest>(FindObjectsInactive.Include);
        return false;
    }
}

/// <summary>Scouts count as revived at the base camp only while no lava runs in the current segment.</summary>
[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.ScoutsWereRevivedAtCurrentBaseCamp), MethodType.Getter)]
internal static class FinalAscentChainRevivedPatch
{
    private static bool Prefix(ref bool __result)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Peak.VoidBiome.VoidBiomeActive) return true;
        // Any running lava in the segment makes this false even when the base camp has revived.
        __result = !FinalAscentCamps.LavaRunsHere() && MapHandler.BaseCampHasRevived;
        return false;
    }
}

/// <summary>When the game could not find a base camp statue, take the base camp's own one instead of none.</summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.BaseCampScoutStatue), MethodType.Getter)]
internal static class FinalAscentBaseCampStatuePatch
{
    private static void Postfix(ref RespawnChest __result)
    {
        // Fills in only when the game found no statue.
        if (!FinalAscent.Active || __result != null || Peak.VoidBiome.VoidBiomeActive) return;
        __result = FinalAscentCamps.StatueAtBaseCamp();
    }
}
