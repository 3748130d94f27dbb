using UnityEngine;

namespace TrueFinalAscent;

/// <summary>One stage of the run, placed in the order of its slot.</summary>
internal class FinalAscentStage
{
    internal Biome.BiomeType Type;
    internal ChainKind Kind;
    internal Biome.BiomeType Presence;
    internal string Title;
    internal GameObject Root;
    internal int SegmentIndex;
    internal int ChainIndex;
    internal GameObject Campfire;
    internal bool NextOwnCamp;
    internal GameObject Dressing;
    internal GameObject Terrain;
    internal bool TerrainOnly;
    internal DayNightProfile Profile;
    internal FinalAscentStage Next;
    internal TrueFinalAscent.Api.TfaBiomeSlot Mod;
    internal ModStageRules Rules;
    internal int WallKey = -1;
    internal int Copy;
    internal bool Solo;
    internal int Ordinal = -1;
    internal MountainProgressHandler.ProgressPoint Point;
    internal GameObject Stays;
    /// <summary>
    /// With its own next camp the stage exits at its dressing, otherwise at its campfire.
    /// </summary>
    internal GameObject Exit => NextOwnCamp ? Dressing : Campfire;
    // Outside a chain build (or without an ordinal) the offset is looked up per presence;
    // in a chain build it is the chain's offset at this stage's ordinal.
    internal Vector3 Offset => Ordinal < 0 || !FinalAscentBuilder.ChainBuild
        ? (FinalAscentBuilder.Offsets.TryGetValue(Presence, out Vector3 offset) ? offset : Vector3.zero)
        : FinalAscentChain.OffsetAt(Ordinal);
    /// <summary>
    /// Stays wins over the rest; TerrainOnly picks the terrain only when Stays is null; otherwise
    /// the whole root is deactivated.
    /// </summary>
    internal GameObject ToDeactivate => Stays != null ? Stays : TerrainOnly ? Terrain : Root;
}
