/*
 * Builds the start spot where the chain's first biome begins, and keeps the static state that spot
 * needs during a run. Build chooses one of four routes. A chain that opens on the shore only sets
 * spawn height and the shore fan. An ascending Nadir and a descending Nadir summit each use their
 * own placer. Every other first biome is placed by Place while the sea object is hidden. Reset
 * clears the per-run state, destroys the spawned extras and resets the feet data. PackageLines and
 * ReadPackageLine carry one start-package line out and back in.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    /// <summary>
    /// Prefix on every log message Build writes, so these lines can be filtered from the rest of
    /// the log.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    private const string WreckName = "crashed plane";
    private const float BedSlopeX = -0.054f;
    private const float BedSlopeZ =  0.1986f;
    private const float Grid = 4f;
    private const int Depth = 124;
    private const int Ahead = 36;
    private const int AnchorBack = 64;
    private const float WallInner = 141.4f;
    private const int WallMargin = 14;
    private const float Q = 16f;
    private const int MaxHits = 256;
    private const float LandmarkTall = 113f;
    private const float PlanDrop = 100f;
    /// <summary>
    /// Internal rather than private, so other classes in the assembly can read this value as well
    /// as this one.
    /// </summary>
    internal const float CitadelStartGloomUnder = 6f;
    private const string RisingGloomPath = "Temple_Segment/RisingGloom";

    /// <summary>
    /// Raw line handed in through ReadPackageLine. Reset sets it back to null.
    /// </summary>
    private static string _received;
    /// <summary>
    /// Line sent out by PackageLines. While it is null, PackageLines yields nothing.
    /// </summary>
    private static string _line;
    /// <summary>
    /// Build only warns when this is null and carries on building the plateau and spawn points.
    /// </summary>
    private static Transform _wreck;
    private static GameObject _parking;
    private static Material _sand;
    /// <summary>
    /// Read only through Active, which also requires the builder to be in chain mode.
    /// </summary>
    private static bool _active;
    private static Transform _spawnGroup;
    private static bool _orderLogged;

    private const float NadirTitleAhead = 22f;
    private const float JoinTol = 2f;
    private const int PathRunCells = 5;
    private const float PathMargin = 16f;
    private const float LipRise = 3f;
    private const float LipSpan = 12f;
    private const int LipRun = 2;
    private const float LipGapMin = 3f;
    private const float LipGapMax = 5f;
    private const float LipRMin = 1.4f;
    private const float LipRMax = 2.4f;
    private const float LipSink = 0.4f;
    private const float LipFlat = 1.5f;
    private const int LipMost = 64;
    private const int TopLoneRun = 3;
    private const int FootMean = 2;
    private const float TopScreeStep = 2.5f;
    private const float TopLipRound = 0.6f;
    private const float TopBumpScale = 7f;
    private const float TopFineScale = 3f;
    private const float TopRibAcross = 9f;
    private const float TopRibAlong = 40f;
    private const float TopBumpShare = 0.08f;
    private const float TopBumpMost = 1.4f;
    private const float TopShoulderWander = 0.5f;
    private const float TopLipDrop = 0.5f;
    private const float TopScreeArea = 70f;
    private const float NoiseBack = 4f;
    private const float NoiseDepth = 8f;
    private const float NoiseScale = 24f;
    private const float NoiseSlack = 3.5f;
    private const float BelowReach = 80f;
    private const float BelowStep = 2f;
    /// <summary>
    /// ScreeTan is the tangent of ScreeDeg: tan 40° ≈ 0.839, rounded to 0.84. The two describe one
    /// angle, so changing one without the other leaves them out of step.
    /// </summary>
    private const float ScreeTan = 0.84f;
    private const int ScreeDeg = 40;
    private const float ScreeMinDrop = 3f;
    private const string BelowKey = "below";
    /// <summary>
    /// DiveTan pairs with DiveDeg the same way: tan 55° ≈ 1.428, rounded to 1.43.
    /// </summary>
    private const float DiveTan = 1.43f;
    private const int DiveDeg = 55;
    private const float DiveBury = 1f;
    private const float LavaDive = 3f;
    private const float LavaFlat = 1f;
    private const float ExposeDrop = 1.5f;
    private const float RiverLowTide = 779f;
    private const float ScreeConcave = 0.15f;
    private const float ScreeStep = 4f;
    private const float ScreeRough = 0.25f;
    private const float ScreeRoughScale = 7f;
    private const float ScreeSkirt = 6f;
    private const float ScreeWander = 1.2f;
    private const float WanderWaves = 2f;
    private const float WanderSafe = 0.11f;
    private const float ShoulderArea = 55f;
    private const float ShoulderFlat = 0.6f;
    private const float ScreeArea = 110f;
    private const int ScreeMost = 64;
    private const float ScreeRMin = 0.7f;
    private const float ScreeRMax = 1.8f;
    private const float ScreeSink = 0.35f;
    /// <summary>
    /// ScreeLeanTan is the tangent of ScreeLean: tan 24° ≈ 0.445.
    /// </summary>
    private const float ScreeLean = 24f;
    private const float ScreeLeanTan = 0.445f;
    private const float ScreeGap = 0.6f;
    private const float ScreeTop = 0.08f;
    private const float ScreeFoot = 0.05f;
    private const float TalusRise = 6f;
    private const float TalusSteep = 0.35f;
    private const int TalusMost = 40;
    private const float TalusRMin = 0.9f;
    private const float TalusRMax = 2.6f;
    private const uint LipSalt = 23041u;
    private const uint NoiseSalt = 23042u;
    private const uint ScreeSalt = 23043u;
    private const uint RunSalt = 23044u;
    private const uint RoughSalt = 23045u;
    private const uint TalusSalt = 23046u;
    private const uint WanderSalt = 23047u;
    private const uint ShoulderSalt = 23048u;
    private const uint RibSalt = 23049u;
    private const uint FineSalt = 23050u;
    private const uint FlankSalt = 23051u;
    private static EdgePlan _edges;

    private const int RidgeBack = 24;
    private const int RidgeAhead = 72;
    private const float RidgeDown = 40f;
    private const float RidgeUp = 48f;
    private const float BusyFrom = 0.6f;
    private const float BusyUp = 30f;
    private const float RidgePad = 2f;
    private const float RoofHeight = 14f;
    private const float RidgeLane = 6f;
    private const int MostRidgeBig = 18;
    private const int CellsPerRidgeBig = 50;
    private const int MostRidgeSmall = 44;
    private const int CellsPerRidgeSmall = 20;
    private const int MostRidgeDecor = 110;
    private const int CellsPerRidgeDecor = 8;
    private const float FillPad = 2f;
    private const float FillSlope = 2f;
    private const float WallBehind = 62f;
    private const float NadirWallBehind = 48f;
    private const int WallKey = 99;
    private const float FogMargin = 40f;
    private const float FogShare = 0.18f;
    private const float FootSearchGap = 4f;
    private const int FootMargin = 4;
    private const float DropBlend = 0.5f;
    private const float DropWander = 8f;
    private const float DropWanderScale = 30f;
    private const float DropWanderFine = 3f;
    private const float DropWanderFineScale = 9f;
    private const float DropRough = 0.18f;
    private const float DropRoughScale = 9f;
    private const float DropDeepWander = 4f;
    private const uint SaltDrop = 55051u;
    private const uint SaltDropRough = 55052u;
    private const uint SaltDropFine = 55053u;
    private const uint SaltDropDeep = 55054u;
    private const uint SaltDropGrit = 55055u;
    private const float DiveGrit = 2.5f;
    private const float DiveGritRamp = 6f;
    private const float DiveGritScale = 7f;
    private const float DiveLobe = 7f;
    private const float DiveLobeScale = 15f;
    private const float DiveLobeRamp = 10f;
    private const uint SaltDiveLobe = 55057u;
    private const float LipRockEvery = 7f;
    private const float LipRockMin = 1.8f;
    private const float LipRockMax = 5.5f;
    private const float ToeRockEvery = 5f;
    private const float JoinRockEvery = 6f;
    private const float JoinRockBand = 8f;
    private const float SummitLane = 9f;
    private const float ToeRockMin = 2.5f;
    private const float ToeRockMax = 8f;
    private const float LipRockSink = 0.4f;
    private const uint SaltLipRock = 55056u;
    private const float FootCalmSpan = 16f;
    private const float FootMoundGap = 12f;
    private const float FootDiveGap = 4f;
    private const float FootRunMin = 2f;
    private const float FootRunMax = 3.2f;
    private const float FootRunScale = 26f;
    private const float FootRampMost = 44f;
    private const uint SaltFootRun = 55058u;
    private const float FootApronFall = 1.5f;
    private const float FootApronShareMin = 0.35f;
    private const float FootApronShareMax = 0.75f;
    private const float FootApronScale = 21f;
    private const float FootApronSink = 1f;
    private const float FootApronRough = 0.12f;
    private const float FootApronRoughScale = 8f;
    private const float FootApronTail = 0.5f;
    private const uint SaltFootApron = 55059u;
    private const uint SaltFootApronRough = 55060u;
    private static FootCtx _foot;

    private const uint Camp0SaltBag = 23297u;
    private const uint Camp0SaltSupply = 23298u;
    private const uint Camp0SaltStack = 23299u;
    private const uint Camp0SaltCap = 23300u;
    private const string Camp0ClimbBag = "LuggageBig (1)";
    private const string Camp0SmallFamily = "LuggageSmall";
    private const string Camp0BigFamily = "LuggageBig";
    private const float Camp0BagDisc = 1.5f;
    private const float Camp0Margin = 0.3f;
    private const float Camp0Edge = 14f;
    private const float Camp0Front = 30f;
    private const float Camp0Rest = 0.05f;
    private const float Camp0Perch = 0.1f;
    private const float Camp0KitLift = 2f;
    private const float Camp0PerchReach = 0.75f;
    private const float Camp0StackDxMin = 30f;
    private const float Camp0StackDxMax = 46f;
    private const float Camp0StackDzMin = 4f;
    private const float Camp0StackDzMax = 22f;
    private const float Camp0StackAway = 34f;
    private const float Camp0StackDisc = 7f;
    private const int Camp0StackTries = 10;
    private const float Camp0StackSlope = 0.8f;
    private const float Camp0FootMin = 4f;
    private const float Camp0FootMax = 5f;
    private const float Camp0Grow = 1f;
    private const float Camp0Buried = 0.35f;
    private const float Camp0LowShare = 0.75f;
    private const float Camp0CapWide = 0.75f;
    private const string Camp0MushName = "Mushroom tree Flat";
    private const string Camp0MushHat = "Flat Top Mush";
    private const float Camp0MushMin = 0.3f;
    private const float Camp0MushMax = 0.35f;
    private const float Camp0MushRise = 1.2f;
    private const float Camp0MushNear = 6f;
    private const float Camp0MushFar = 9f;
    private const float Camp0MushDisc = 6.5f;
    private const float Camp0MushSpread = 0.7f;
    private const float Camp0MushFlat = 0.6f;
    private const int Camp0MushTries = 10;
    private const float Camp0BushMin = 0.7f;
    private const float Camp0BushMax = 0.85f;
    private const float Camp0BushDisc = 2.5f;
    private const float Camp0ItemDisc = 1f;
    private const int Camp0SupplyTries = 12;
    private const float Camp0SupplySlope = 0.85f;
    private const float Camp0ItemLift = 0.05f;
    private const string Camp0ItemFolder = "0_Items/";

    private const uint MarkSaltSide = 23809u;
    private const uint MarkSaltMain = 23810u;
    private const uint MarkSaltGrove = 23811u;
    private const float MarkDxMin = 28f;
    private const float MarkDxMax = 42f;
    private const float MarkZMin = -45f;
    private const float MarkZMax = -25f;
    private const float MarkGroveDxMin = 38f;
    private const float MarkGroveDxMax = 58f;
    private const float MarkGroveZMin = -60f;
    private const float MarkGroveZMax = -15f;
    private const int MarkTries = 16;
    private const float MarkClearDefault = 6f;
    private const float MarkMargin = 1f;
    private const float MarkFanReach = 24f;
    private const float MarkLaneKeep = 12f;
    private const float MarkLaneFrom = 20f;
    private const float MarkRimDefault = 8f;
    private const float MarkCutFlat = 0.6f;
    private const float MarkSinkShare = 0.05f;
    private const float MarkSinkMost = 2f;
    private const float MarkYawSpread = 60f;
    private const int MarkMost = 60;
    private const int MarkGroveMost = 12;
    private const float MarkPartNear = 0.67f;
    private const float MarkPartReach = 6f;
    private const float MarkPartPad = 3f;
    private const float MarkPartHull = 6f;
    private const float MarkPartFan = 26f;
    private const float MarkPartFlat = 0.8f;
    private const float MarkPartWide = 1.5f;
    private const float MarkEmitterScale = 0.3f;
    private const float MarkSoundReach = 150f;
    private const int MarkTwinNear = 100;
    private const float MarkHazardBack = 60f;
    private const float MarkHazardAhead = 72f;
    private const float MarkHazardRadius = 6f;
    private const float MarkHazardMerge = 7f;
    private const int MarkHazardMost = 24;
    private const float MarkHazardWidest = 24f;
    private const float MarkPathGap = 24f;
    private const string MarkGlowName = "FA_StartGlow_";
    private const string MarkNoBake = "DoNotBake";
    private static Field _markField;
    private static MarkScan _markScan;
    private static int _markSide;
    private static bool _markHeld;
    private static bool _markTwin;
    private static bool _markMod;
    private static string _markSlotText;
    private static bool _markPadBusy;

    private const int Chunk = 32;
    private const float Skirt = 30f;
    private const float SkirtStone = 64f;
    private const float ApronSink = 0.5f;
    private const float ApronOverlap = 2f;
    private const float ApronReach = 60f;
    private const float DriftZone = 48f;
    private const float DriftCover = 1f;
    private const float DriftBury = 1.5f;
    private const float DriftMin = 2.5f;
    private const float DriftDeep = 10f;
    private const float DriftAbyss = 26f;
    private const float DriftTan = 0.8f;
    /// <summary>
    /// Holds the same value as DiveTan, tan 55° rounded to 1.43.
    /// </summary>
    private const float DiveTanDrift = 1.43f;
    private const int DriftRows = 6;
    private const int DiveRows = 2;
    private const int FanSteps = 3;
    private const float DriftWobble = 0.35f;
    private const float DriftScale = 9f;
    private const float DriftScaleWide = 23f;
    private const float DriftWander = 1.5f;
    private const float DriftRough = 0.6f;
    private const float DriftRoughScale = 5f;
    private const float DriftCurtain = 6f;
    private const uint DriftSalt = 23049u;
    private const uint DriftRoughSalt = 23050u;
    private const uint DriftWideSalt = 23051u;
    private const uint DriftWanderSalt = 23052u;
    private const float DiscStep = 4f;
    private const float DiscRadius = 3.5f;
    private const float DiscSpread = 0.35f;
    private static int _layerFill;

    private const string Version = "5";
    private const int ModValueMost = 2048;
    private const int TailMost = 16384;
    private const string ModKey = "mod.";
    private const string PlateSegment = "Snow_Segment";
    private const string PlateTable = "PlateauRocks";
    private const string PlateSlab = "Rock_Plat";
    private const float GloomClear = 8f;
    private const float LavaClear = 2f;
    private const float LiftSlope = 0.4f;
    private const float MaxLift = 60f;
    private const float SearchDown = 160f;
    private const float SearchUp = 30f;
    private const int SearchAhead = 160;
    private const int SearchBehind = 40;
    private const int StripHalf = 48;
    private const float FrontShare = 0.3f;
    private const int FloorRows = 24;
    private const float WaterLift = 1f;
    private const float FineDown = 40f;
    private const float FineUp = 24f;
    private const float FineFrom = 60f;
    private const float DitchDepth = 4f;
    private const float DryAbove = 0.5f;
    private const int DitchReach = 48;
    private const float DamRise = 12f;
    private const float WaterFlat = 0.1f;
    private const float WaterWide = 20f;
    private const int WaterExtraMost = 4;
    private const float WaterSame = 1f;
    private const float BandAbove = 4f;
    internal const int FlatAhead = 10;
    internal const float FireToFloor = 0.3f;
    private static Transform _topCamp;
    private const int TopSearchBehind = 8;
    private const int TopSearchAhead = 60;
    private const float TopBandDown = 10f;
    private const float TopBandUp = 6f;
    private const float TopJoinDown = 4f;
    private const float GloomCampZ = 1978.6f;

    private const float NadirBagLift = 4f;
    private const string NadirSpawnPath = "Beach/SpawnPoints";
    private const float NadirSeaY = 728.3f;
    private const float NadirCell = 2f;
    private const float NadirX0 = -26f;
    private const float NadirZ0 = 132f;
    private const int NadirNx = 26;
    private const int NadirNz = 26;
    private const float NadirProbeUp = 40f;
    private const float NadirProbeDown = 10f;
    private const float NadirClearHalf = 0.9f;
    private const float NadirClearFrom = 0.5f;
    private const float NadirClearUp = 2.4f;
    private const float NadirGap = 2.5f;
    private const float NadirGapMega = 3.2f;
    private const float NadirSteep = 1.6f;
    private const float NadirTitleClear = 3f;
    private const float NadirKitSide = 10f;
    private const float NadirKitAhead = 3f;
    private const float NadirKitClear = 3f;
    private const float NadirKitGap = 4f;
    private const uint NadirKitSalt = 22786u;
    private const float NadirBagSink = 0.05f;
    private const float WreckMargin = 1f;
    private const float GhostClear = 3f;
    private const float NadirProbeStep = 2f;
    private const float NadirShoreY = 727.5f;
    private const float EdgeBelow = 2f;
    private const float EdgeAbove = 8f;
    private const float EdgeThick = 1f;
    private const float EdgeOverlap = 1f;
    private const float TopSlabX0 = -2f;
    private const float TopSlabX1 = 18f;
    private const float TopSlabZ0 = 410f;
    private const float TopSlabZ1 = 430f;
    private const float TopWalkX0 = 6f;
    private const float TopWalkX1 = 10f;
    private const float TopWalkZ1 = 455f;
    private const float TopEdgeX0 = -2.6f;
    private const float TopEdgeX1 = 18.9f;
    private const float TopWalkEdgeX0 = 5.5f;
    private const float TopWalkEdgeX1 = 10.9f;
    private const float TopWalkEdgeZ1 = 455.3f;
    private const float TopInset = 1f;
    private const string TopKeptBag = "LuggageBig";
    private const float TopKitSide = 8f;
    private const float TopKitAhead = 3f;
    private const float TopKitClear = 2.5f;
    private const float NadirTopWallBehind = 48f;

    private const float TroughDepth = 0.3f;
    private const float TroughHalf = 4f;
    private const float TroughFade = 4f;
    private const float MeanderAmp = 6f;
    private const float MeanderScale = 16f;
    private const float MeanderGain = 1.5f;
    private const float TroughKeepStep = 3f;
    private const float StoneStepMin = 5f;
    private const float StoneStepMax = 7f;
    private const float StoneFirst = 2f;
    private const float StoneSide = 2.5f;
    private const float StoneRMin = 0.7f;
    private const float StoneRMax = 1.1f;
    private const float StoneLiftMin = 0.06f;
    private const float StoneTop = 0.15f;
    private const float StoneFlat = 0.85f;
    private const float StoneStop = 4f;
    private const int MostStones = 40;
    private const float StoneHullClear = 6f;
    private const float GateBack = 20f;
    private const float GateDxMin = 7f;
    private const float GateDxMax = 10f;
    private const float GateDxFar = 18f;
    private const float GateTallMin = 6f;
    private const float GateTallMax = 12f;
    private const float GateSink = 0.25f;
    private const float GateReserve = 5f;
    private const float GateGap = 0.5f;
    private const float CrestDepth = 8f;
    private const float CrestFoot = 36f;
    private const float CrestMin = 9f;
    private const float CrestMax = 17.5f;
    private const float CrestRiserMin = 2.5f;
    private const float CrestRiserMax = 4.5f;
    private const float CrestScale = 52f;
    private const float CrestGain = 1.6f;
    private const float CrestSlope = 1.2f;
    private const float CrestBench = 0.75f;
    private const float CrestWander = 3f;
    private const float CrestWanderScale = 34f;
    private const int CrestRocksMin = 20;
    private const int CrestRocksMost = 30;
    private const float CrestRockLow = 5f;
    private const float CrestRockHigh = 12.5f;
    private const float CrestRockWide = 9f;
    private const float CrestRockBuild = 0.5f;
    private const int CrestRockTries = 8;
    private const float CrestRockEdge = 6f;
    private const float CrestRockClear = 6f;
    private const uint SaltMeander = 24065u;
    private const uint SaltStones = 24066u;
    private const uint SaltGate = 24067u;
    private const uint SaltCrest = 24068u;
    private static Field _pathField;
    private static PathPlan _pathLast;

    private const float RidgeBehind = 20f;
    private const float RidgeReach = 160f;
    private const float FootRidgeBehind = 80f;
    private const float FootRidgeReach = 160f;
    private const string AnyChild = "*";
    private const string SpawnGroupName = "SpawnPoints";
    private const float ClearWreck = 32f;
    private const float ClearSide = 18f;
    private const float DecorFrom = 30f;
    private const float FieldFrom = 38f;
    private const float FieldSide = 22f;
    private const float FanSpare = 6f;
    private const float HullFree = 4f;
    private const float LaneHalf = 12f;
    private const float RimFrom = 0.4f;
    private const float JoinFree = 10f;
    private const int MostRim = 64;
    private const int CellsPerRim = 10;
    private const int MostField = 40;
    private const int CellsPerField = 24;
    private const int MostDecor = 240;
    private const int CellsPerDecor = 8;
    private const int MostHeavy = 28;
    private const int MostBig = 22;
    private const float FieldSeeds = 0.2f;
    private const float FieldPull = 0.3f;
    private const float FieldReach = 22f;
    private const float FrontPull = 0.5f;
    private const float FrontSpan = 70f;
    private const float GroveReach = 9f;
    private const float SmallRock = 3f;
    private const float ShadeRock = 1.2f;
    private const float RimRMax = 16f;
    private const float ScatterCover = 1.5f;
    private const float SightTan = 0.46630767f;
    internal const float SightTall = 6f;
    private const float SightMargin = 0.5f;
    private const float SightSlant = 0.3f;
    private const uint SaltSight = 23554u;
    private const float SafeReach = 10f;
    private const float SafeRockMost = 16f;
    private const float Ramp = 24f;
    private const float MaxStep = 18f;
    private const float Overlap = 12f;
    private const float FrontSlack = 24f;
    private const float FrontReach = 12f;
    private const int TopJoinCells = 4;
    private const float Tuck = 0.4f;
    private const float Bury = 6f;
    private const float Lip = 0.25f;
    private const int PierCells = 2;
    private const float StepRise = 0.6f;
    private const float SoftSide = 1f;
    private const int SoftMean = 2;
    private const float SoftAbove = 1.5f;
    private const float SoftRun = 1.5f;
    private const float SoftRampMost = 48f;
    private const float SoftWall = 6f;
    private const float SoftWallSide = 3f;
    private const float SoftWallBand = 6f;
    private const float SoftFarRise = 6f;
    private const int SoftAhead = 60;
    private const float BankDry = 0.6f;
    private const float BankCover = 2f;
    private const float BankWander = 6f;
    private const float BankSlopeMin = 0.35f;
    private const float BankSlopeMax = 0.6f;
    private const float BankReach = 24f;
    private const float BankScale = 22f;
    private static FinalAscentStartShoreDown _shoreDown;

    private const float TitleAhead = 24f;
    private const float SpawnLift = 0.6f;
    private const int FanNormal = 19;
    private const int FanMega = 16;
    private const float FanClear = 3f;
    private const float FanGapNormal = 4f;
    private const float FanGapMega = 4.4f;
    private const float FanDisc = 3f;
    private const float LookPitch = -3f;
    private const float BeachProbe = 30f;
    private const float BeachWindow = 6f;
    private const float BeachFlat = 0.7f;
    /// <summary>
    /// A Vector3 has no null state, so this field is paired with _lookSet, which records whether it
    /// holds a value.
    /// </summary>
    private static Vector3 _look;
    private static bool _lookSet;

    private const float BermIn = 28f;
    private const float BermSide = 16f;
    private const float BackBerm = 40f;
    private const float BermBack = 14f;
    private const float HillScale = 36f;
    private const float RoughScale = 13f;
    private const float HillFrom = 34f;
    private const float HillFade = 20f;
    private const float MoundMin = 14f;
    private const float MoundClear = 36f;
    private const float BedFull = 18f;
    private const float BedFade = 30f;
    private const float GrainHeight = 0.6f;
    private const float GrainFrom = 22f;
    private const float CabinSink = 0.3f;
    private const float CabinFade = 3f;
    private const float GloomClearance = 0.6f;
    private const float GloomKnee = 1.2f;

    private const float PondGloomRoom = 1.2f;
    private const uint PondSaltWater = 24321u;
    private const uint PondSaltIce = 24322u;
    private const uint PondSaltRim = 24323u;
    private const uint PondSaltWander = 24336u;
    private const uint PondSaltSlope = 24337u;
    private const float PondShore = 5f;
    private const float PondBlend = 0.5f;
    private const float PondDrop = 0.4f;
    private const float PondDepthMost = 1.2f;
    private const float PondIceBank = 4f;
    private const float PondIceLift = 0.02f;
    private const int PondTries = 40;
    private const float PondEdge = 30f;
    private const float PondBack = 38f;
    private const float PondFront = 28f;
    private const float PondFan = 28f;
    private const float PondLane = 12f;
    private const float PondPathFrom = 20f;
    private const float PondApart = 6f;
    private const float PondPlaneGap = 6f;
    private const float PondNearSpread = 40f;
    private const float ZoneShallow = 0.5f;
    private const float ZoneDeep = 0.5f;
    private const float ZoneJumping = 0.3f;
    private const float ZoneJumpMul = 0.5f;
    private const float ZoneAnimDeep = 0.4f;
    private const float ZoneAnimShallow = 0.75f;
    private const float PondZoneDepth = 0.5f;
    private const int PondWatchFrames = 140;
    private const string PondNoBake = "DoNotBake";
    private const float RimNear = 0.8f;
    private const float RimSpan = 2.4f;
    private const float RimSpread = 1.5f;
    private const int RimTries = 8;
    private const float RimSeat = 0.15f;
    private const float RimFloat = 0.05f;
    private const float RimFlat = 0.6f;
    private const float WadeNear = 0.15f;
    private const float WadeSpan = 0.45f;
    private const float WadeDepth = 0.5f;
    private const float WadeCrowd = 0.3f;
    private const float PondBedFade = 30f;
    private static WaterPlan _water;

    private const string ModGroupName = "FA_StartMod";
    private const string ModDressName = "FA_StartModDress";
    private const string ModOwnName = "FA_StartModStyle";
    private const int ModDressMost = 400;
    private const int ModLightMost = 2;
    private const int ModSoundMost = 2;
    private const float ModAhead = 72f;
    private const float ModFrontLane = 12f;
    private const float ModHullGuard = 6f;
    private const float ModBedGuard = 6f;
    private const float ModTrough = 4f;
    private const float ModSeat = 0.15f;
    private const float ModFlat = 0.82f;
    private const float ModSteep = 0.6f;
    private const float ModHullCover = 6f;
    private const float ModHullSolid = 14f;
    private const int ModTries = 12;
    private const uint ModSaltSeed = 32512u;
    private const uint ModSaltSeedHigh = 32513u;
    private const uint ModSaltLayer = 32528u;
    private const double ModSlowMs = 250d;
    private static string _modNote;
    private static ChainInstance _modNotePlace;

    /// <summary>
    /// Alias for VanillaBed. In a shore start, Build passes its y as the spawn zero height.
    /// </summary>
    private static Vector3 Bed => VanillaBed;

    /// <summary>
    /// Requires both the builder's chain mode and _active. If _active is left over while chain
    /// building is off, it still reads false.
    /// </summary>
    internal static bool Active => _active && FinalAscentBuilder.ChainBuild;

    /// <summary>
    /// The public setter is private, so it is only set inside this class. Reset puts it back to the
    /// origin. TitleZ measures forward from its z.
    /// </summary>
    internal static Vector3 Anchor { get; private set; }

    /// <summary>
    /// Set only inside this class, and cleared to null by Reset.
    /// </summary>
    internal static Transform Holder { get; private set; }

    /// <summary>
    /// The title sits a fixed distance ahead of the anchor along z. It is 22 for an ascending Nadir
    /// start and 24 otherwise. With Anchor.z = 100, TitleZ is 122 on the Nadir island and 124
    /// anywhere else.
    /// </summary>
    internal static float TitleZ => Anchor.z + (NadirStart ? NadirTitleAhead : TitleAhead);

    /// <summary>
    /// True only when chain building is on, the run has at least one block, and the run does not
    /// open on the shore. With chain building off, the run is taken as null and the result is
    /// false. This decides whether Build creates a start spot at all.
    /// </summary>
    internal static bool Wanted
    {
        get
        {
            // Reading the run only in chain mode means a leftover run from another mode is never
            // consulted.
            List<ChainBlock> run = FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null;
            return run != null && run.Count > 0 && !FinalAscentChain.ShoreFirst(run);
        }
    }

    /// <summary>
    /// True when the first block is a Nadir climbed upward (Down is false). A descending first
    /// Nadir is handled by NadirTopStart instead, so the two never hold at once.
    /// </summary>
    internal static bool NadirStart
    {
        get
        {
            List<ChainBlock> run = FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null;
            return run != null && run.Count > 0 && run[0].Kind == ChainKind.Nadir && !run[0].Down;
        }
    }

    /// <summary>
    /// Passes a null run when chain building is off. What DownNadir returns for null decides the
    /// answer then.
    /// </summary>
    internal static bool NadirTopStart =>
        FinalAscentChain.DownNadir(FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null, 0);

    /// <summary>
    /// Uses the same null-run rule as NadirTopStart. Wanted is the negation of this check whenever
    /// a run exists.
    /// </summary>
    internal static bool ShoreStart =>
        FinalAscentChain.ShoreFirst(FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null);

    /// <summary>
    /// Every start that Wanted covers needs the wreck, including both Nadir starts.
    /// </summary>
    internal static bool NeedsWreck => Wanted;

    /// <summary>
    /// A plateau is only built for starts that are neither on the Nadir island nor on the
    /// descending Nadir's summit.
    /// </summary>
    internal static bool NeedsPlateau => Wanted && !NadirStart && !NadirTopStart;

    /// <summary>
    /// Returns every per-run field and collection to its empty state so the next build starts
    /// fresh. Extras are destroyed before the list is cleared. Clearing first would lose the
    /// references and leave the objects in the scene. ResetFeet runs last, after the other
    /// collections are empty.
    /// </summary>
    internal static void Reset()
    {
        _received = null;
        _line = null;
        _wreck = null;
        _parking = null;
        _sand = null;
        _active = false;
        _spawnGroup = null;
        _shoreDown = null;
        Anchor = Vector3.zero;
        Holder = null;
        Footprint.Clear();
        RazedRidges.Clear();
        Strangers.Clear();
        foreach (GameObject extra in Extras)
        {
            // Unity's overloaded equality reports destroyed objects as null. This skips entries
            // that are already gone, as well as real nulls.
            if (extra != null)
            {
                UnityEngine.Object.Destroy(extra);
            }
        }
        Extras.Clear();
        ResetFeet();
    }

    /// <summary>
    /// Iterator method: the body runs only when the caller enumerates, so it reads _line at that
    /// moment, not at call time. It yields at most one line, the stored line with a leading "}".
    /// When _line is null the sequence is empty.
    /// </summary>
    internal static IEnumerable<string> PackageLines()
    {
        if (_line != null)
        {
            yield return "}" + _line;
        }
    }

    /// <summary>
    /// Only stores the line. Nothing here parses or checks it, and a later call overwrites an
    /// earlier one.
    /// </summary>
    internal static void ReadPackageLine(string line)
    {
        _received = line;
    }

    /// <summary>
    /// LogPatchOrder always runs first, even when no start spot is needed. The checks then go in a
    /// fixed order. If there is no wreck start, a shore start gets spawn zero and the fan, and
    /// anything else returns untouched. A missing first instance, root or terrain stops with an
    /// error. A missing wreck or inactive terrain only warns. The two Nadir starts return early.
    /// Every other case runs Place with the sea hidden.
    /// </summary>
    internal static void Build()
    {
        LogPatchOrder();
        if (!NeedsWreck)
        {
            // Reached when Wanted is false. That means chain building is off, the run is empty, or
            // the run opens on the shore. Only the last case changes anything here.
            if (ShoreStart)
            {
                // Spawn height is set before PlaceShoreFan runs.
                FinalAscentSpawnZero.SetZero(Bed.y, "beach bed");
                PlaceShoreFan();
            }
            return;
        }

        // A null first instance covers an empty instance list. The next check treats it like a
        // missing root or terrain.
        ChainInstance first = FinalAscentChain.Instances.Count > 0 ? FinalAscentChain.Instances[0] : null;
        if (first == null || first.Root == null || first.Terrain == null)
        {
            Plugin.Log.LogError(Tag + " Builder: start spot without terrain of the first biome - vanilla spawn stays.");
            return;
        }
        // Only a warning. Placement below goes ahead without the wreck.
        if (_wreck == null)
        {
            Plugin.Log.LogWarning(Tag + " Builder: start spot without wreck - plateau and spawn points are created anyway.");
        }
        // An inactive terrain only produces a warning. The build still runs against that terrain
        // object.
        if (!first.Terrain.activeInHierarchy)
        {
            Plugin.Log.LogWarning(Tag + " Builder: terrain '" + first.Terrain.name
                + "' of the first biome is off (mod biome?) - start spot and start package depend on it.");
        }
        // Both Nadir branches log the placer's result string and return, so the sea is never
        // hidden for them.
        if (NadirStart)
        {
            Plugin.Log.LogInfo(Tag + " Builder: start spot on the Nadir island: " + PlaceNadir(first));
            return;
        }
        if (NadirTopStart)
        {
            Plugin.Log.LogInfo(Tag + " Builder: start spot on the descending Nadir's summit slab: " + PlaceNadirTop(first));
            return;
        }

        // HideSea returns the object it switched off, or null when there was nothing to hide. The
        // finally block below turns it back on.
        GameObject sea = FinalAscentShoreMid.HideSea(first);
        try
        {
            // string.Format evaluates Place(first) as an argument before the message is written,
            // so the log line appears only after placement has finished.
            Plugin.Log.LogInfo(string.Format("{0} Builder: start spot in front of {1}{2}: {3}",
                Tag, first.Kind, ModLabel(first), Place(first)));
        }
        finally
        {
            // Runs even if Place throws, so a failed placement never leaves the sea switched off.
            if (sea != null)
            {
                sea.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Picks the object that counts as ground for a chain instance. A built-in biome (ModId null)
    /// uses its root. A mod biome uses its terrain object if it has one, and falls back to the root
    /// when its terrain is null.
    /// </summary>
    private static GameObject GroundOf(ChainInstance place)
    {
        if (place.ModId == null || place.Terrain == null)
        {
            return place.Root;
        }
        return place.Terrain;
    }
}
