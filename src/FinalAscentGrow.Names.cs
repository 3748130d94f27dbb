// The object names and paths FinalAscentGrow looks up or makes, by chain. A name marked "guess" is not
// fixed by any caller; the others say where they come from.

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // ---- Shared by every chain: names and paths ----
        internal const string Tag = "[FinalAscent]"; // the log prefix every other class of the mod uses
        internal const string ProbeFile = "ProbeFile"; // guess
        internal const string TreeFile = "TreeFile"; // guess

        // ---- Rests: islands, slabs, springs, oases, decor and links: names and paths ----
        internal const string RestOasisDune = "RestOasisDune"; // guess
        internal const string RestOasisPool = "RestOasisPool"; // guess
        internal const string RestOasisWater = "RestOasisWater"; // guess
        internal const string RestOasisName = "Oasis"; // RestPrefabName("Oasis(Clone)") == RestOasisName in the rest self-test
        internal const string RestGroundName = "TFA_RestGround";
        internal const string RestOasisCapy = "RestOasisCapy"; // guess
        internal const string RestGrillName = "TFA_RestGrill";
        internal const string RestHolderName = "TFA_RestHolder"; // the mod's own object names (guess: TFA_ prefix like its other objects)
        internal const string RestFlagName = "RestFlagName"; // guess
        internal const string RestFlagObject = "RestFlagObject"; // guess
        internal const string RestSpringRockName = "RestSpringRockName"; // guess
        internal const string RestOasisPalms = "RestOasisPalms"; // guess
        internal const string RestCalderaStatue = "RestCalderaStatue"; // guess
        internal const string RestGloomStatue = "RestGloomStatue"; // guess
        internal const string RestCapybaraPath = "Snow_Segment/Capybara"; // the rest sources' message and map path name it (FinalAscentGrow.Rest.cs)
        internal const string RestOasisPath = "Desert_Segment/Platteau/Rocks/Oasis"; // the rest sources' message and map path name it (FinalAscentGrow.Rest.cs)
        internal const string RestOasisSandName = "RestOasisSandName"; // guess

        // ---- Alpine: names and paths ----
        internal const string AlpineSegment = "Snow_Segment"; // the Alpine place's segment, as in the map path "Biome_3/Alpine/Snow_Segment/Capybara"
        internal const string AlpineStormPath = "AlpineStormPath"; // guess

        // ---- Shore: names and paths ----
        internal const string ShoreSegmentName = "Segment_Biome_Derelict"; // the Shore's variant holder: ShoreRowsFor matches it against the catalogue's Segment
        internal const string ShoreCampName = "ShoreCampName"; // guess
        internal const string ShoreBottomPath = "ShoreBottomPath"; // guess
        internal const string ShoreTopPath = "ShoreTopPath"; // guess

        // ---- The forests: Tropics and Roots, their giants and shelves: names and paths ----
        internal const string RootsGiantKey = "RootsGiantKey"; // guess
        internal const string ShelfNode = "ShelfNode"; // guess

        // ---- Nadir: names and paths ----
        internal const string NadirSegment = "Beach/Beach_Segment"; // GrowNadir's message names it
        internal const string NadirSpine = "NadirSpine"; // guess
        internal const string NadirWreckLine = "NadirWreckLine"; // guess
        internal const string NadirSlab = "NadirSlab"; // guess

        // ---- Caldera: names and paths ----
        internal const string CalderaRiverPath = "Volcano/Caldera_Segment/River"; // guess: listed by FinalAscentSolo beside the lava ash and bubbles
        internal const string CalderaLinkVines = "CalderaLinkVines"; // guess
        internal const string CalderaRestName = "CalderaRestName"; // guess
        internal const string CalderaPostPath = "Volcano/LavaPost"; // as FinalAscentSolo's
        internal const string CalderaStatuePath = "Volcano/Caldera_Segment/ScoutStatueSpawner_Caldera"; // guess: listed by FinalAscentSolo
        internal const string CalderaLuggagePath = "CalderaLuggagePath"; // guess
        internal const string CalderaEruptionPath = "Volcano/EruptionSpawner"; // guess: the parent of the Start and Stop parts in the Caldera sets
        internal const string CalderaZonePath = "Volcano/SpecialDay Caldera (1)"; // as FinalAscentSolo's
        internal const string CalderaAshPath = "Volcano/Caldera_Segment/Lava ash"; // guess: listed by FinalAscentSolo
        internal const string CalderaBubblesPath = "Volcano/Caldera_Segment/Lava Bubbles"; // guess: listed by FinalAscentSolo
        internal const string CalderaAmbiencePath = "Volcano/Caldera_Segment/Ambience"; // guess: the holder FinalAscentSolo calls KilnAmbiencePath
        internal const string CalderaRimName = "FA_CalderaLip Rim"; // as FinalAscentSolo's
        internal const string CalderaLavaName = "CalderaLavaName"; // guess
        internal const string CalderaBridgePath = "CalderaBridgePath"; // guess

        // ---- Gloom: names and paths ----
        internal const string GloomWaterPath = "Swamp_Segment/Misc/WaterHazard_Swamp"; // as FinalAscentSolo's
        internal const string GloomSleepPath = "SleepyFog"; // guess: the fog holder of GloomBedPath
        internal const string GloomLinkVines = "GloomLinkVines"; // guess
        internal const string GloomStatuePath = "Gloom Temple/RespawnChest"; // as FinalAscentSolo's
        internal const string GloomFenceFront = "GloomFenceFront"; // guess
        internal const string GloomFenceBack = "GloomFenceBack"; // guess
        internal const string GloomGhostBallPath = "GloomGhostBallPath"; // guess
        internal const string GloomReverbPath = "GloomReverbPath"; // guess
        internal const string GloomFiresPath = "GloomFiresPath"; // guess
        internal const string GloomPlanePath = "GloomPlanePath"; // guess
        internal const string GloomBedPath = "SleepyFog/GloomAmbience"; // as FinalAscentDomeAmbience's
        internal const string GloomGroundPath = "Swamp_Segment/SwampGround"; // the literal of the twin line in FinalAscentGrow.GloomFloor.cs

        // ---- Kiln: names and paths ----
        internal const string KilnSegmentPath = "Volcano/Volcano_Segment"; // the Kiln twin's message names it (FinalAscentGrow.Kiln.cs)
        internal const string KilnFallsPath = "Volcano/Caldera_Segment/LavaRivers"; // the Kiln twin's message names it (FinalAscentGrow.Kiln.cs)
        internal const string KilnConePath = "VolcanoModel"; // guess: the cone FinalAscentCopies finds
        internal const string KilnSummitName = "KilnSummitName"; // guess
        internal const string KilnReachName = "KilnReachName"; // guess
        internal const string KilnRockPaint = "M_Rock_Volcano"; // the Kiln twin's message names it (FinalAscentGrow.KilnRocks.cs)
        internal const string KilnModelPath = "VolcanoModel/VolcanoModel"; // the Kiln twin's message names it (FinalAscentGrow.Kiln.cs)
        internal const string KilnSmokePath = "KilnSmokePath"; // guess
        internal const string KilnDayZonePath = "KilnDayZonePath"; // guess
        internal const string KilnPillarMesh = "KilnPillarMesh"; // guess
        internal const string KilnDayZonePrefix = "KilnDayZonePrefix"; // guess
        internal const string KilnRockSource = "Volcano/Volcano_Segment/Edges/Rocks"; // the rock kits' message names it (FinalAscentGrow.KilnRocks.cs)
        internal const string KilnFoundationSource = "KilnFoundationSource"; // guess
        internal const string KilnPillarSource = "KilnPillarSource"; // guess
        internal const string KilnRocksName = "KilnRocksName"; // guess

        // ---- Citadel: names and paths ----
        internal const string CitadelSegmentPath = "CitadelSegmentPath"; // guess
        internal const string CitadelModelPath = "Gloom Temple/Temple_Model"; // the Citadel twin's message names it (FinalAscentGrow.2.2.cs)
        internal const string CitadelDetailsPath = "Gloom Temple/Temple Interior Details"; // guess: listed by FinalAscentSolo
        internal const string CitadelTemplePath = "CitadelTemplePath"; // guess
        internal const string CitadelReverbPath = "CitadelReverbPath"; // guess
        internal const string CitadelMarkerPath = "CitadelMarkerPath"; // guess
        internal const string CitadelFeatureName = "CitadelFeatureName"; // guess
        internal const string CitadelSpawnerGroup = "CitadelSpawnerGroup"; // guess
        internal const string CitadelGloomPart = "CitadelGloomPart"; // guess
        internal const string CitadelSummitPart = "CitadelSummitPart"; // guess
        internal const string CitadelModelPart = "CitadelModelPart"; // guess
        internal const string CitadelDayZonePart = "CitadelDayZonePart"; // guess
        internal const string CitadelPlankLook = "CitadelPlankLook"; // guess
        internal const string CitadelGoldLook = "CitadelGoldLook"; // guess

        // ---- The flat islands, canyons and caves: names and paths ----
        internal const string FlatFloorName = "FlatFloorName"; // guess
        internal const string FlatCanyonName = "TFA_ShoreFlatCanyon"; // FlatCanyonRockLook looks the canyon rock up under it (FinalAscentGrow.CanyonWreck.cs)
        internal const string FlatCanyonGrowthName = "FlatCanyonGrowthName"; // guess
        internal const string FlatReefName = "TFA_ShoreFlatReef"; // the find loot looks the giant clams up under it (FinalAscentGrow.SeaFinds.cs)
        internal const string FlatRockName = "FlatRockName"; // guess
        internal const string FlatCastawayName = "FlatCastawayName"; // guess
        internal const string FlatDressName = "FlatDressName"; // guess
        internal const string FlatStatuePath = "FlatStatuePath"; // guess
        internal const string FlatCaveName = "FlatCaveName"; // guess
        internal const string FlatCaveFloorName = "FlatCaveFloorName"; // guess
        internal const string FlatCaveLootName = "FlatCaveLootName"; // guess
        internal const string FlatFieldName = "FlatFieldName"; // guess
        internal const string FlatRestName = "FlatRestName"; // guess
        internal const string FlatDecorName = "FlatDecorName"; // guess
        internal const string FlatBridgeName = "FlatBridgeName"; // guess
        internal const string FlatFindLootName = "FlatFindLootName"; // guess
        internal const string FlatCanyonFloorName = "FlatCanyonFloorName"; // guess
        internal const string FlatCanyonRocksName = "FlatCanyonRocksName"; // guess
    }
}
