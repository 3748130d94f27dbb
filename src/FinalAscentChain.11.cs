using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Where the group respawns: the base camp of the ascent, or before any camp is lit,
/// the camp above the ghosts.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "get_CurrentBaseCampSpawnPoint")]
internal static class FinalAscentBaseCampPatch
{
    private static bool Prefix(ref Transform __result)
    {
        // In the void biome, or without an ascent, the game's own spawn point is used.
        if (!FinalAscent.Active || Peak.VoidBiome.VoidBiomeActive) return true;

        Campfire camp = FinalAscentCamps.BaseCamp;
        if (camp == null)
        {
            // No camp is lit yet: the resurrection lands at the start camp.
            Transform before = FinalAscentStartCamp.CampAboveGhosts();
            if (before != null)
            {
                __result = before;
                return false;
            }
            return true;
        }

        __result = camp.transform;
        return false;
    }
}

/// <summary>
/// Is the last lit camp safe by the map's standards - lava and fog included.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "get_LastSeenCampfireIsSafe")]
internal static class FinalAscentCampfireSafePatch
{
    private static bool Prefix(ref bool __result)
    {
        if (!FinalAscent.Active || Peak.VoidBiome.VoidBiomeActive) return true;

        __result = FinalAscentCamps.BaseCampIsSafe();
        return false;
    }
}

/// <summary>
/// The current campfire in a chain build: the game's own lookup while the segment's
/// camp root holds a fire, otherwise the last lit camp or the stage's entry fire.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "get_CurrentCampfire")]
internal static class FinalAscentChainCampfirePatch
{
    private static bool Prefix(ref Campfire __result)
    {
        // Only chain builds in the ascent are redirected. The void biome keeps the game's lookup.
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Peak.VoidBiome.VoidBiomeActive) return true;

        GameObject origFire = MapHandler.GetCampfireRoot((int)MapHandler.CurrentSegmentNumber);
        // If the segment's own camp root holds an active fire, the game's lookup already finds it.
        if (origFire != null && origFire.GetComponentInChildren<Campfire>() != null) return true;

        // The order is: the last lit camp, then the stage's entry fire, then an inactive fire
        // under the camp root.
        __result = FinalAscentCamps.Last ?? FinalAscentSegments.EntryFireOfStage(FinalAscentRoom.Stage)
                   ?? (origFire != null ? origFire.GetComponentInChildren<Campfire>(true) : null);
        return false;
    }
}

/// <summary>
/// The statue of the camp the group has reached in a chain build. Segments above
/// three keep the original lookup.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "get_CurrentScoutStatue")]
internal static class FinalAscentChainStatuePatch
{
    private static bool Prefix(ref RespawnChest __result)
    {
        int seg = (int)MapHandler.CurrentSegmentNumber;
        // The beach counts once the start camp is wanted.
        bool beach = seg == 0 && FinalAscentStartCamp.Wanted;
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Peak.VoidBiome.VoidBiomeActive || seg > 3) return true;

        // A stage's exit statue outranks everything else.
        RespawnChest exit = FinalAscentSegments.ExitChestOf(seg);
        if (exit != null)
        {
            __result = exit;
            return false;
        }

        if (seg < 1 && !beach) return true;

        GameObject campRoot = MapHandler.GetCampfireRoot(seg);
        FinalAscentStage home = FinalAscentSegments.FirstOf(seg);

        if (beach)
        {
            // When the beach camp already holds an active statue, the game's own lookup is kept.
            if (campRoot != null && campRoot.GetComponentInChildren<RespawnChest>() != null) return true;

            // The nadir camp's statue sits inside its camp, switched off until the camp
            // is lit, so it is looked for inactive too.
            RespawnChest forNadir = home != null && home.Kind == ChainKind.Nadir && campRoot != null
                ? campRoot.GetComponentInChildren<RespawnChest>(true) : null;
            Transform homeCampHouse = home != null && home.Terrain != null ? home.Terrain.transform.parent : null;
            // The order is: the nadir statue, then an active stage statue, then a hidden stage
            // statue, then the base camp's statue, then any statue in the scene.
            __result = forNadir ?? (homeCampHouse != null ? OwnChestUnder(homeCampHouse, false) : null)
                       ?? (homeCampHouse != null ? OwnChestUnder(homeCampHouse, true) : null)
                       ?? (FinalAscentCamps.StatueAtBaseCamp()
                           ?? Object.FindFirstObjectByType<RespawnChest>(FindObjectsInactive.Include));
            return false;
        }

        if (campRoot != null)
        {
            // The camp keeps its original statue, except on segment three when the
            // stage is not the caldera.
            if (seg != 3 || home == null || home.Kind == ChainKind.Caldera) return true;
        }

        Transform campHouse = home != null && home.Terrain != null ? home.Terrain.transform.parent : null;

        // Without a camp root this returns null and skips the original getter.
        __result = campRoot != null
            ? campRoot.GetComponentInChildren<RespawnChest>() ?? (campHouse != null ? OwnChestUnder(campHouse, false) : null)
            : null;
        return false;
    }

    /// <summary>
    /// A statue that belongs to a stage - never a rest part's copy.
    /// </summary>
    private static RespawnChest OwnChestUnder(Transform under, bool inactive)
    {
        foreach (RespawnChest chest in under.GetComponentsInChildren<RespawnChest>(inactive))
            if (!FinalAscentGrow.IsRestPart(chest.transform)) return chest;
        return null;
    }
}

/// <summary>
/// The camp the ascent stripped gets no camp items; every other camp reports its
/// stock before and after the game spawns it.
/// </summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.SpawnCampfireItems))]
internal static class FinalAscentChainNoCampFood
{
    private static bool Prefix(GameObject campfireRoot)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || campfireRoot == null) return true;
        // Returning false here means the stripped camp never gets its items spawned.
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

/// <summary>
/// Reaching the peak's progress point ends the chain when the peak is at the last camp.
/// </summary>
[HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.TriggerReached))]
internal static class FinalAscentChainPeakFogPatch
{
    private static void Prefix(MountainProgressHandler.ProgressPoint progressPoint)
    {
        if (FinalAscent.Active && FinalAscentSegments.PeakAtLastCamp && progressPoint != null
            && progressPoint.biome == Biome.BiomeType.Peak)
        {
            FinalAscentSegments.EndOfChain();
            // The curtain is skipped for this one call only.
            FinalAscentTitleOnce.SkipCurtain = true;
        }
    }

    private static void Postfix()
    {
        FinalAscentTitleOnce.SkipCurtain = false;
    }
}

/// <summary>
/// The chains that end at a camp: the chain ends once the living local player is past
/// the camp's fog line.
/// </summary>
[HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.Update))]
internal static class FinalAscentChainCampFogPatch
{
    private static void Postfix()
    {
        float? fogZ = FinalAscentSegments.CampFogZ;
        if (fogZ == null || !FinalAscent.Active || !FinalAscentSegments.PeakAtLastCamp) return;
        Character me = Character.localCharacter;
        // The local player must be alive and past the fog line, and the fog must not have ended,
        // so EndOfChain runs once, not every frame.
        if (me == null || me.data.dead || me.Center.z <= fogZ.Value || FinalAscentSegments.FogEnded()) return;

        FinalAscentSegments.EndOfChain();
    }
}

/// <summary>
/// Jumping to a segment re-applies the mesa band drop in a chain build.
/// </summary>
[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.JumpToSegmentLogic))]
internal static class FinalAscentChainJumpWallsPatch
{
    private static void Postfix()
    {
        if (FinalAscent.Active && FinalAscentBuilder.ChainBuild)
            FinalAscentBuilder.ReapplyMesaBandDrop();
    }
}

/// <summary>
/// The previous segment's statue: the one in its camp, else its exit statue, else the
/// base camp's statue.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "get_PreviousScoutStatue")]
internal static class FinalAscentChainPreviousStatuePatch
{
    private static bool Prefix(ref RespawnChest __result)
    {
        int seg = (int)MapHandler.CurrentSegmentNumber;
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild
            || Peak.VoidBiome.VoidBiomeActive || seg < 1) return true;

        // The camp root below the current segment gives the previous statue, so segment 0 keeps
        // the game's own lookup.
        GameObject campRoot = MapHandler.GetCampfireRoot(seg - 1);
        __result = campRoot != null ? campRoot.GetComponentInChildren<RespawnChest>() : null;
        // without a camp, the stage's exit statue stands in
        if (__result == null) __result = FinalAscentSegments.ExitChestOf(seg - 1);

        if (__result == null)
            __result = FinalAscentCamps.StatueAtBaseCamp()
                       ?? Object.FindFirstObjectByType<RespawnChest>(FindObjectsInactive.Include);
        return false;
    }
}

/// <summary>
/// Scouts count as revived at the base camp only while no lava runs on the current
/// segment.
/// </summary>
[HarmonyPatch(typeof(CharacterSpawner), "get_ScoutsWereRevivedAtCurrentBaseCamp")]
internal static class FinalAscentChainRevivedPatch
{
    private static bool Prefix(ref bool __result)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild
            || Peak.VoidBiome.VoidBiomeActive) return true;

        // Lava on the current segment cancels the revive, even after the base camp has revived.
        __result = !FinalAscentCamps.LavaRunsHere() && MapHandler.BaseCampHasRevived;
        return false;
    }
}

/// <summary>
/// A base camp without a statue of its own falls back to the statue nearest the
/// group's base camp.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "get_BaseCampScoutStatue")]
internal static class FinalAscentBaseCampStatuePatch
{
    private static void Postfix(ref RespawnChest __result)
    {
        // This only fills in a null result, so a statue the game found always wins.
        if (!FinalAscent.Active || __result != null || Peak.VoidBiome.VoidBiomeActive) return;

        __result = FinalAscentCamps.StatueAtBaseCamp();
    }
}
