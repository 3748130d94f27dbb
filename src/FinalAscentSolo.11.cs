/*
 * Holds the fixed measurements, scene paths and seed salts for the Caldera, Gloom, Kiln, Island
 * and Citadel stretches of the ascent, plus a few static fields that other parts of this partial
 * class share as state between calls. IslandFront interpolates the island edge tables.
 * CalderaJoinFor weaves a seeded CalderaShape into a ribbon mesh and returns lookups for where
 * terrain meets that mesh, and CalderaLipLow answers how low that merge falls around a point.
 * CalderaRim and the ring helpers give smooth profiles across x. CalderaTrimZone shortens a placed
 * level's lighting zone so it stops at z 1902.
 */
using System;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        private const float CitadelGloomTop = 804.1f;
        private const float CitadelGloomGate = 819.7f;

        /// <summary>
        /// KilnAfterKiln and CitadelAfterKiln hold the same value, -8.
        /// </summary>
        private const float KilnAfterKiln = -8f;
        private const float CitadelAfterCitadel = 61f;
        private const float CitadelOverRoof = 5f;
        private const float KilnUnderKiln = 20f;

        /// <summary>
        /// Mutable static state shared by every part of this partial class, so its value carries
        /// over from one call to the next.
        /// </summary>
        private static int _kilnEntries;
        // Where the terrain joins the mesh, on the Caldera; 0 where there is no mesh.
        internal const float CalderaHandover = 0.75f;

        private const string Tag = "[FinalAscent]";
        private const string KilnBackdropPath = "Volcano/Caldera_Segment";
        /// <summary>
        /// KilnAmbienceName is the last segment of this path and must stay in step with it.
        /// </summary>
        private const string KilnAmbiencePath = "Volcano/Caldera_Segment/Ambience";
        private const string KilnAmbienceName = "Ambience";
        /// <summary>
        /// CitadelStatuePath and GloomStatuePath are the same object path.
        /// </summary>
        private const string CitadelStatuePath = "Gloom Temple/RespawnChest";
        private const float CitadelHallFloorOverStatue = 1.26f;
        /// <summary>
        /// The deck span is not centred on zero: it runs 587 units from -288 to 299.
        /// </summary>
        internal const float CitadelDeckXMin = -288f;
        internal const float CitadelDeckXMax = 299f;
        private const float KilnZoneBoxFront = 1916f;
        private const float KilnStart = 50f;
        private const float KilnDepth = 31f;
        private const int KilnViewIds = 16;
        private const float KilnZoneFront = 1865f;
        private const float KilnZoneDropped = 2f;
        private const string KilnStartGround = "M_Rock_Volcano";
        private const float KilnKeepOutWall = 141.4f;
        private const int KilnKeepOutSide = 22;
        private const float KilnKeepOutBehind = 132f;
        private const float KilnKeepOutAhead = 40f;
        private const float KilnKeepOutAbove = 40f;
        private const float KilnFirstMark = 1f;
        private const float KilnGrooveHalf = 40f;
        private const float KilnGrooveBelow = 2f;
        /// <summary>
        /// Same string as CalderaZonePath. CalderaTrimZone finds the lighting zone through this one
        /// with Transform.Find under the level root, where each slash steps one child deeper, so
        /// renaming only one of the two would leave them out of step.
        /// </summary>
        private const string KilnZonePath = "Volcano/SpecialDay Caldera (1)";
        /// <summary>
        /// Same string as CalderaPostPath.
        /// </summary>
        private const string KilnPostPath = "Volcano/LavaPost";
        private const string KilnLavaStartPath = "Volcano/HelperObjects/LavaStart";
        private const string KilnAnchorPath = "Volcano/Volcano_Segment/LavaPostSwitcher";
        private const float KilnRiverReach = 1.5f;
        private const float KilnLakeTop = 779f;
        private const float KilnFallClear = 8f;
        private const int KilnFallFrames = 3;
        private const float KilnFallDrop = 12f;
        private const string KilnExtrudeType = "SplineExtrude";
        /// <summary>
        /// A static Transform reference outlives the scene it came from, and Unity's overloaded
        /// equality makes it compare equal to null once that object is destroyed.
        /// </summary>
        private static Transform _shieldOpen;
        private const string KilnStartRock = "RockFinal";
        private const float KilnBackdropPoll = 0.25f;
        private const float KilnCascadeAbove = 20f;
        private const float KilnCascadeReach = 0.9f;
        private const int KilnCascadeLinks = 6;
        private const float KilnZoneBlend = 100f;

        /// <summary>
        /// Static like the flag below it, so whatever it holds stays set across calls until
        /// something in the class replaces it.
        /// </summary>
        private static Campfire _gloomFireTemplate;
        private static bool _gloomFireScanned;
        private const int CalderaViewIds = 88;
        internal const float CalderaCitadelZ = 1832f;
        internal const float CalderaHornSink = 40f;
        /// <summary>
        /// Read-only outward view of the private NadirSeaTop constant (724.9), giving other types
        /// the value without exposing the constant itself.
        /// </summary>
        internal static float NadirSea { get { return NadirSeaTop; } }

        private const int CalderaRampRev = 1;

        private const string HolderSuffix = "_Halter";

        /// <summary>
        /// IslandFront writes its step as a literal 2, equal to IslandStep, and starts its tables
        /// at this x; change the step here and there together.
        /// </summary>
        private const float IslandX0 = -40f;

        private const float IslandStep = 2f;

        private const float IslandLeft = -40.7f;

        private const float IslandRight = 46.6f;
        /// <summary>
        /// Read from outside through the NadirSea property.
        /// </summary>
        private const float NadirSeaTop = 724.9f;

        private const float CalderaEdgeAhead = 56f;
        private const float CalderaEdgeDrop = 23f;
        private const float CalderaShoreSink = 0.5f;
        private const float CalderaWallAhead = 60f;
        private const float CalderaWallBehind = 56.5f;
        private const string CalderaCone = "VolcanoModel";
        private const string CalderaPostPath = "Volcano/LavaPost";
        private const string CalderaZonePath = "Volcano/SpecialDay Caldera (1)";
        /// <summary>
        /// Equals the literal 1902 that CalderaTrimZone cuts the lighting zone back to.
        /// </summary>
        private const float CalderaZoneBack = 1902f;
        private const string CalderaRimName = "FA_CalderaLip Rim";
        private const string CalderaDeckName = "FA_CalderaLip Deck";
        private const float CalderaLipBack = 1898f;
        private const float CalderaLipEdge = 805f;
        private const float CalderaLipSlope = 1858f;
        /// <summary>
        /// Equals the 828 that CalderaJoinFor writes as a literal for the join's Deck and for Sink.
        /// </summary>
        private const float CalderaLipDeck = 828f;
        private const float CalderaLipFoot = 774f;
        private const float CalderaLipCrest = 6f;
        private const float CalderaLipInner = 10f;
        private const float CalderaFaceNear = 14f;
        private const float CalderaFaceMin = 18f;
        private const float CalderaFaceVar = 9f;
        private const float CalderaFaceWave = 46f;
        private const float CalderaFootWobble = 5f;
        private const float CalderaCrestRelief = 5f;
        private const float CalderaCrestFine = 1.6f;
        private const float CalderaHornFrom = 196f;
        private const float CalderaHornLow = 14f;
        private const float CalderaBands = 4f;
        private const float CalderaTerrace = 0.8f;
        private const float CalderaPlateX = 11f;
        private const float CalderaPlateY = 9f;
        private const float CalderaPlate = 2.6f;
        private const float CalderaPlateTilt = 0.16f;
        private const float CalderaPlateSeam = 0.07f;
        private const float CalderaRib = 1.8f;
        private const float CalderaGrain = 0.6f;
        private const float CalderaCliffDrop = 42f;
        private const int CalderaLedges = 4;
        private const float CalderaRiserRun = 0.02f;
        private const float CalderaRiserRunVar = 0.1f;
        private const float CalderaLedgeMin = 0.3f;
        private const float CalderaLedgeVar = 2.7f;
        private const float CalderaLedgeFall = 0.05f;
        private const float CalderaLedgeWander = 0.1f;
        private const float CalderaLedgeJitter = 0.03f;
        private const float CalderaLedgeShow = 0.45f;
        private const float CalderaRoll = 1.5f;
        private const float CalderaRollVar = 4f;
        private const float CalderaToe = 0.1f;
        private const float CalderaToeVar = 0.24f;
        private const float CalderaGully = 7f;
        private const float CalderaGullyWave = 27f;
        private const float CalderaButtress = 0.6f;
        private const float CalderaButtressWave = 19f;
        private const float CalderaCliffDeepest = 70f;
        private const float CalderaCliffMost = 76.76f;
        private const float CalderaCliffStretch = 4f;
        private const float CalderaRiserSteep = 8f;
        private const float CalderaCliffRib = 1.4f;
        private const float CalderaCliffChute = 1f;
        private const float CalderaCliffPlate = 1.2f;
        private const float CalderaLakeFront = 1264.1f;
        private const float CalderaLakeLava = 780f;
        private const float CalderaApronOver = 12f;
        private const float CalderaApronReach = 40f;
        private const float CalderaApronTongue = 12f;
        private const float CalderaApronFall = 0.03f;
        private const float CalderaApronDive = 6f;
        private const float CalderaApronDiveVar = 6f;
        private const float CalderaApronSink = 4f;
        private const float CalderaApronLump = 1f;
        private const float CalderaTalus = 3.5f;
        private const float CalderaTalusRun = 9f;
        private const float CalderaTalusCone = 5f;
        private const float CalderaTalusConeRun = 12f;
        private const float CalderaReliefSpan = 0.06f;
        private const float CalderaScarpAt = 0.15f;
        private const float CalderaScarpAtVar = 0.3f;
        private const float CalderaScarpFill = 0.55f;
        private const float CalderaBenchDrop = 0.5f;
        private const float CalderaBenchLump = 1f;
        private const float CalderaScarpPlate = 2.2f;
        private const float CalderaEdgeWobble = 4f;
        private const float CalderaEdgeNotch = 2f;
        private const float CalderaEdgeCrumble = 1.5f;
        private const float CalderaJoinLane = 14f;
        private const float CalderaJoinLaneBlend = 28f;
        private const float CalderaJoinSide = 14f;
        private const float CalderaJoinWander = 4f;
        private const float CalderaJoinDeck = 2f;
        private const float CalderaJoinRun = 16f;
        private const float CalderaJoinRunVar = 3f;
        private const float CalderaJoinFine = 6f;
        private const float CalderaJoinFineVar = 2f;
        private const float CalderaJoinClear = 8f;
        private const float CalderaJoinRoll = 0.4f;
        private const float CalderaJoinRollRun = 2f;
        private const float CalderaJoinBack = 8f;
        private const float CalderaJoinDrop = 23f;
        private const float CalderaJoinKink = 0.5f;
        private const uint CalderaJoinSalt = 28699u;
        private const float CalderaPathBump = 0.6f;
        private const float CalderaSwell = 5f;
        private const float CalderaCoarseTerrace = 0.5f;
        private const float CalderaSwellMid = 2f;
        private const float CalderaKnollCell = 14f;
        private const float CalderaKnollLow = -0.35f;
        private const float CalderaKnollHigh = 0.85f;
        private const float CalderaKnollFlat = 0.75f;
        private const float CalderaLedgeStep = 2.2f;
        private const float CalderaTopRidge = 2f;
        private const float CalderaTopPlate = 1.5f;
        private const float CalderaWildLane = 10f;
        private const float CalderaWildLaneVar = 3f;
        private const float CalderaWildBlend = 18f;
        private const float CalderaWildCamp = 14f;
        private const float CalderaWildCampVar = 6f;
        private const float CalderaWildIn = 3f;
        private const float CalderaWildBack = 0.55f;
        private const float CalderaWildRamp = 0.15f;
        private const float CalderaRampFrom = 1852f;
        private const float CalderaRampFoot = 739f;
        private const float CalderaRampEnd = 2000f;
        private const float CalderaRampEndVar = 26f;
        private const float CalderaRampEase = 0.24f;
        private const float CalderaRampTail = 8f;
        private const float CalderaRampSink = 6f;
        private const float CalderaBluffAt = 0.12f;
        private const float CalderaBluffAtVar = 0.3f;
        private const float CalderaBluffRun = 0.36f;
        private const float CalderaRampBlockLane = 1.2f;
        private const float CalderaRampBlock = 2.6f;
        private const float CalderaRampRidgeLane = 1f;
        private const float CalderaRampRidge = 3.5f;
        private const float CalderaRampLobeLane = 1.2f;
        private const float CalderaRampLobe = 3f;
        private const float CalderaLaneMeander = 9f;
        private const float CalderaBridgeTop = 825f;
        private const float CalderaTuck = 0.4f;
        private const float CalderaCorridor = 12f;
        private const float CalderaCorridorKeep = 9f;
        private const float CalderaCorridorWander = 9f;
        private const float CalderaCorridorBank = 5f;
        private const float CalderaCorridorBankVar = 7f;
        private const float CalderaCorridorFlare = 0.6f;
        private const float CalderaCorridorSlope = 1.6f;
        private const float CalderaCorridorOut = 10f;
        private const float CalderaCorridorFar = 60f;
        private const float CalderaBridgeEnd = 1812f;
        private const float CalderaRampTo = 1828f;
        private const float CalderaRampToVar = 5f;
        /// <summary>
        /// Equals the 1890 cap that CalderaRingFront and CalderaRingValue write as literals.
        /// </summary>
        private const float CalderaFrontCap = 1890f;
        /// <summary>
        /// With CalderaColumnStep 2 and 253 columns, the last column sits at -252 + 252 * 2 = 252.
        /// That is the ±252 bound CalderaJoinFor and CalderaLipLow clamp x to, and the (x + 252) /
        /// 2 column index CalderaLipLow computes.
        /// </summary>
        private const float CalderaLipX0 = -252f;
        private const float CalderaColumnStep = 2f;
        private const int CalderaColumns = 253;
        private const float CalderaSkirtFront = 14f;
        private const float CalderaSkirtSides = 24f;
        private const float CalderaSkirtSeam = 12f;
        private const float CalderaSkirtBack = 20f;
        private const float CalderaSkirtTail = 10f;
        private const float CalderaCapAhead = 26f;
        private const float CalderaLane = 14f;
        private const float CalderaFireDisc = 10f;
        private const float CalderaGateX = 16f;
        private const float CalderaGateZ = 1784f;
        /// <summary>
        /// Each salt here is its own uint. Many sit one apart in small families, such as the scarp
        /// salts 23721 to 23725 and the cliff ledge run 49443 to 49451, so adding a new one next to
        /// a family can land on a value already taken.
        /// </summary>
        private const uint CalderaWidthSalt = 16436737u;
        private const uint CalderaFootSalt = 983153u;
        private const uint CalderaFootFineSalt = 983154u;
        private const uint CalderaCrestSalt = 798295u;
        private const uint CalderaCrestFineSalt = 798296u;
        private const uint CalderaBandSalt = 32324u;
        private const uint CalderaPlateSalt = 596606u;
        private const uint CalderaRibSalt = 8629u;
        private const uint CalderaGrainSalt = 38561u;
        private const uint CalderaRampEndSalt = 3709u;
        private const uint CalderaRampEndFineSalt = 3710u;
        private const uint CalderaLobeSalt = 45083u;
        private const uint CalderaRidgeSalt = 23303u;
        private const uint CalderaBlockSalt = 45324u;
        private const uint CalderaBluffSalt = 45567u;
        private const uint CalderaBluffAtSalt = 45552u;
        private const uint CalderaBluffBandSalt = 45553u;
        private const uint CalderaBluffPlateSalt = 45554u;
        private const uint CalderaScarpAtSalt = 23721u;
        private const uint CalderaScarpRunSalt = 23722u;
        private const uint CalderaScarpBandSalt = 23723u;
        private const uint CalderaScarpPlateSalt = 23724u;
        private const uint CalderaScarpRibSalt = 23725u;
        private const uint CalderaEdgeSalt = 60782u;
        private const uint CalderaPathSalt = 39549u;
        private const uint CalderaLaneSalt = 6734u;
        private const uint CalderaLaneWidthSalt = 6735u;
        private const uint CalderaBenchSalt = 48716u;
        private const uint CalderaNotchSalt = 60783u;
        private const uint CalderaDropSalt = 53769u;
        private const uint CalderaCliffRibSalt = 49443u;
        private const uint CalderaCliffPlateSalt = 596607u;
        private const uint CalderaLedgeSalt = 49444u;
        private const uint CalderaLedgeDeepSalt = 49445u;
        private const uint CalderaRiserSalt = 49446u;
        private const uint CalderaLedgeShowSalt = 49447u;
        private const uint CalderaRollSalt = 49448u;
        private const uint CalderaToeSalt = 49449u;
        private const uint CalderaGullySalt = 49450u;
        private const uint CalderaButtressSalt = 49451u;
        private const uint CalderaApronSalt = 43360u;
        private const uint CalderaApronEndSalt = 43361u;
        private const uint CalderaTalusSalt = 43362u;
        private const uint CalderaSwellSalt = 24081u;
        private const uint CalderaKnollSalt = 450577u;
        private const uint CalderaTopRidgeSalt = 7534u;
        private const uint CalderaTopPlateSalt = 596609u;
        private const uint CalderaWildSalt = 12567u;
        private const uint CalderaCorridorSalt = 49373u;
        private const uint CalderaBrinkSalt = 45596u;
        private const float CalderaRampBury = 0.5f;
        /// <summary>
        /// Same path as GloomWaterPath.
        /// </summary>
        private const string CalderaSwampWaterPath = "Swamp_Segment/Misc/WaterHazard_Swamp";
        private const float CalderaSpillReach = 20f;
        private const float CalderaFoodLift = 0.02f;
        private const float CitadelAfterKiln = -8f;

        private const float IslandShore = 0.25f;
        private const float IslandSeaReach = 145f;
        private const float IslandCover = 0.3f;
        private const float IslandOnto = 3f;
        private const float IslandSink = 0.6f;
        private const float IslandBlend = 7f;
        private const float NadirSeaFront = 143f;
        private const float IslandBrinkBehind = 6f;

        private const float GloomDrop = 12f;
        private const float GloomEdgeAhead = 48f;
        private const float GloomEdgeDrop = 18f;
        private const float GloomWallBehind = 68f;
        private const string GloomCampPath = "Gloom Temple/Campfire-Temple";
        private const string GloomStatuePath = "Gloom Temple/RespawnChest";
        private const string GloomLuggageName = "FA_GloomLipLuggage";
        private const string GloomFloorPath = "Swamp_Segment/SwampGround";
        private const string GloomGroundName = "FA_GloomLip Ground";
        private const string GloomBankName = "FA_GloomLip Bank";
        private const string GloomWaterPath = "Swamp_Segment/Misc/WaterHazard_Swamp";
        private const float GloomWaterZ = 545f;
        private const float GloomWaterScale = 80f;
        private const float GloomWaterEnd = 1940f;
        private const float GloomFenceScale = 0.52f;
        private const float GloomSideRocksZ = 579f;
        private const float GloomSideRocksLength = 1000f;
        private const float GloomSideRocksCut = 745f;
        private const float GloomStatuePivot = 803.9f;
        private const float GloomFront = 1918f;
        private const float GloomShelf = 1921f;
        private const float GloomShelfVar = 3f;
        private const float GloomCrest = 1956f;
        private const float GloomCrestVar = 4f;
        private const float GloomFootLow = 771f;
        private const float GloomFootPath = 785f;
        private const float GloomPathFootX = 2f;
        private const float GloomPathFootCore = 6f;
        private const float GloomPathFootBlend = 10f;
        private const float GloomPathCrestCore = 12f;
        private const float GloomPathCrestBlend = 20f;
        private const float GloomPlateau = 794f;
        private const float GloomRelief = 2.5f;
        private const float GloomWave = 60f;
        private const float GloomReliefFine = 0.7f;
        private const float GloomWaveFine = 13f;
        private const float GloomCampRadius = 18f;
        private const float GloomCampBlend = 8f;
        private const float GloomBands = 2.3f;
        private const float GloomTerrace = 0.75f;
        private const float GloomLump = 1.6f;
        private const float GloomPlateX = 9f;
        private const float GloomPlateY = 5f;
        private const float GloomPlate = 1.2f;
        private const float GloomPlateSeam = 0.1f;
        private const float GloomSwell = 3.4f;
        private const float GloomSwellMid = 1.5f;
        private const float GloomMoundCell = 13f;
        private const float GloomMoundLow = -0.35f;
        private const float GloomMoundHigh = 0.65f;
        private const float GloomStep = 1.8f;
        private const float GloomStepSharp = 0.5f;
        private const float GloomRoot = 0.9f;
        private const float GloomRootCross = 0.6f;
        private const float GloomGrain = 0.35f;
        private const float GloomWildBlend = 12f;
        private const float GloomWildLane = 14f;
        private const float GloomWildLaneVar = 3f;
        private const float GloomWildCampVar = 5f;
        private const float GloomWildFlatLane = 18f;
        private const float GloomWildBack = 0.6f;
        private const float GloomSideCentre = 8f;
        private const float GloomSideFrom = 132f;
        private const float GloomSideRun = 20f;
        private const float GloomSideLow = 773.5f;
        private const float GloomSideBack = 30f;
        private const float GloomLaneHalf = 16f;
        private const float GloomLaneBlend = 6f;
        private const float GloomPlateauAhead = 16f;
        private const float GloomEndReach = 7f;
        private const float GloomSkirtBack = 12f;
        private const float GloomNadirEdge = 20f;
        private const float GloomLastEdge = 21f;
        private const float GloomCapHalf = 9f;
        private const float GloomCapBlend = 12f;
        private const float GloomSeatBlend = 3f;
        private const float GloomRollBlend = 10f;
        private const float GloomRollLump = 0.8f;
        private const float GloomCapRun = 7f;
        private const float GloomCapDeck = 0.3f;
        private const float GloomLastWobble = 5f;
        private const float GloomLastBay = 6f;
        private const float GloomLastSink = 3f;
        private const float GloomLastSpread = 6f;
        private const float GloomNoseRing = 22.6f;
        private const float GloomNoseRingVar = 0.5f;
        private const float GloomNoseDeep = 8f;
        private const float GloomNoseReach = 22f;
        private const float GloomNoseRoll = 1.2f;
        private const float GloomNoseRun = 4.5f;
        private const uint GloomLastSalt = 6743u;
        private const float GloomLastX0 = -200f;
        private const int GloomLastColumns = 203;
        private const float GloomEndLeft = -144.5f;
        private const float GloomEndRight = 147f;
        private const float GloomEndFrom = 1.5f;
        private const float GloomEndWander = 10f;
        private const float GloomEndRun = 34f;
        private const float GloomEndRunVar = 6f;
        private const float GloomEndLow = 700f;
        private const float GloomEndLowVar = 6f;
        private const float GloomEndDeepen = 1.5f;
        private const uint GloomEndSinkSalt = 59349u;
        private const float GloomJoinRun = 8f;
        private const float GloomJoinRunMax = 24f;
        private const float GloomJoinSteep = 1.8f;
        private const float GloomBrinkRun = 7f;
        private const float GloomBrinkWobble = 3.5f;
        private const float GloomBrinkBite = 2f;
        private const float GloomBrinkRoll = 0.6f;
        private const float GloomBrinkRollVar = 1.8f;
        private const float GloomBreakDrop = 40f;
        private const float GloomBreakDropVar = 8f;
        private const float GloomBreakRun = 20f;
        private const float GloomBreakRunVar = 5f;
        private const uint GloomBrinkSalt = 45597u;
        /// <summary>
        /// With GloomColumnStep 2 and 161 columns, the Gloom lip columns run from -152 to -152 +
        /// 160 * 2 = 168, so the span is not symmetric about zero.
        /// </summary>
        private const float GloomLipX0 = -152f;
        private const float GloomColumnStep = 2f;
        private const int GloomColumns = 161;
        private const float GloomSkirtFront = 14f;
        private const float GloomSkirtSides = 30f;
        /// <summary>
        /// Same height as KilnLakeTop, 779.
        /// </summary>
        private const float GloomCalderaLake = 779f;
        private const float GloomBankSink = 4f;
        private const float GloomBankRun = 26f;
        private const float GloomBankRunVar = 5f;
        private const float GloomTalusDrop = 46f;
        private const float GloomTalusDropVar = 8f;
        private const float GloomTalusRun = 30f;
        private const float GloomTalusRunVar = 6f;
        private const float GloomTalusGullyRun = 3f;
        private const float GloomTalusGullyDrop = 4f;
        private const float GloomTalusLane = 18f;
        private const int GloomTalusTailRocks = 14;
        private const uint GloomTalusTailSalt = 31249u;
        private const float GloomBankWobble = 4f;
        private const float GloomBankNotch = 1.5f;
        private const float GloomBankBands = 3f;
        private const float GloomBankPlate = 2f;
        private const float GloomBankGully = 1.6f;
        private const float GloomBankSpan = 0.06f;
        private const float GloomBankHemFoot = 6f;
        private const float GloomConeX0 = -176f;
        private const float GloomConeStep = 4f;
        private const float GloomConeInto = 4f;
        private const float GloomConeRun = 12f;
        private const float GloomConeDrop = 14f;
        private const float GloomConeHeadroom = 6f;
        private const float GloomConeLane = 1803f;
        private const uint GloomFineSalt = 28818u;
        private const uint GloomShelfSalt = 24095u;
        private const uint GloomCrestSalt = 49893u;
        private const uint GloomBandSalt = 32325u;
        private const uint GloomLumpSalt = 503u;
        private const uint GloomPlateSalt = 596608u;
        private const uint GloomGrainSalt = 38577u;
        private const uint GloomBankSalt = 47692u;
        private const uint GloomBankEdgeSalt = 47693u;
        private const uint GloomBankPlateSalt = 47694u;
        private const uint GloomBankGullySalt = 47695u;
        private const uint GloomSwellSalt = 24082u;
        private const uint GloomMoundSalt = 16597u;
        private const uint GloomRootSalt = 8199u;
        private const uint GloomWildSalt = 12568u;
        private const uint GloomEndSalt = 12569u;
        private const string GloomFireLookName = "FA_GloomFireLook";
        private const float GloomFireLift = 0.25f;
        private const int GloomTalusSlices = 8;
        private const int GloomTalusWant = 3;
        private const float GloomTalusRMin = 1.5f;
        private const float GloomTalusRMax = 4f;
        private const uint GloomTalusSalt = 31262u;
        private const float GloomTalusBury = 0.5f;
        private const float GloomMouthX = 2f;
        private const float GloomMouthFree = 36f;
        private const float GloomMouthRun = 16f;
        private const float GloomConeGap = 1f;
        private const float GloomFreeLeft = -140f;
        private const float GloomFreeRight = 140f;
        private const float GloomLastKeep = 3f;

        /// <summary>
        /// Internal, so other types in the assembly read these two; changing them moves those
        /// readers too.
        /// </summary>
        internal const float KilnOverGloom = 13f;
        internal const float KilnCloserToGloom = 36f;
        private const float KilnAfterCitadel = 132f;
        private const float KilnStartReach = 40f;

        /// <summary>
        /// Static flags and a held LavaRising reference shared across the partial class; like the
        /// fields above, they keep their values between calls.
        /// </summary>
        private static bool _kilnPaintWarned;
        private static LavaRising _kilnHeldField;
        private static bool _kilnHolding;

        /// <summary>
        /// Linearly interpolates the IslandFrontZ, IslandFrontY and IslandRise tables, whose
        /// entries sit 2 units apart from IslandX0. x outside the tables is clamped to their ends,
        /// so nothing is extrapolated. The three tables are indexed together, so they need the same
        /// length, and at least two entries, or the index below goes out of range.
        /// </summary>
        internal static void IslandFront(float x, out float z, out float y, out float rise)
        {
            // num is the last index, so the usable x span is IslandX0 to IslandX0 + 2 * num.
            int num = IslandFrontZ.Length - 1;
            // Example: x = -37 gives num2 = (-37 + 40) / 2 = 1.5, so num3 = 1 and num4 = 0.5, and
            // each output lands halfway between entries 1 and 2.
            float num2 = (Mathf.Clamp(x, IslandX0, IslandX0 + num * 2f) - IslandX0) / 2f;
            // At the right end num2 equals num. Capping num3 at num - 1 makes num4 = 1, which
            // returns exactly the last entry without reading past the array.
            int num3 = Mathf.Min(Mathf.FloorToInt(num2), num - 1);
            float num4 = num2 - num3;
            z = IslandFrontZ[num3] + (IslandFrontZ[num3 + 1] - IslandFrontZ[num3]) * num4;
            y = IslandFrontY[num3] + (IslandFrontY[num3 + 1] - IslandFrontY[num3]) * num4;
            rise = IslandRise[num3] + (IslandRise[num3 + 1] - IslandRise[num3]) * num4;
        }

        // The joined shape, returned as the single surface the mesh rides.
        internal static CalderaJoin CalderaJoinFor(uint seed)
        {
            // The shape supplies the column positions, the rows and the per-column data. Weave
            // turns them into the ribbon r of points, and OnMesh pairs that ribbon with
            // shape.Height to give cone, the (x, z) surface lookup that Lip and LipLow read.
            FinalAscentSolo.CalderaShape shape = new FinalAscentSolo.CalderaShape(seed, false, true);
            FinalAscentExitLip.Ribbon r = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, shape.Column);
            Func<float, float, float> cone = FinalAscentExitLip.OnMesh(r, shape.Height);
            // FrontMin is the smallest JoinFrom over all columns. If Columns yields nothing it
            // stays float.MaxValue. Columns() is enumerated a second time here after being handed
            // to Weave.
            float num = float.MaxValue;
            foreach (float item in shape.Columns())
            {
                num = Mathf.Min(num, shape.Column(item).JoinFrom);
            }
            // The lambdas capture shape, r and cone, so every lookup reads the same woven ribbon.
            // x is clamped to ±252, the span of the columns, so a query beyond either side reads
            // the edge column. Sink is the drop from the 828 deck to JoinLevel(x); a JoinLevel of
            // 820 gives a sink of 8. Coarse and Fine scale the shape's relief by JoinShareAt, so
            // wherever that share is 0 the relief vanishes.
            return new CalderaJoin
            {
                Lip = (float x, float z) => cone(Mathf.Clamp(x, -252f, 252f), z),
                LipLow = (float x, float z, float half) => CalderaLipLow(r, shape, cone, Mathf.Clamp(x, -252f, 252f), z, half),
                Back = shape.JoinBack,
                Front = shape.JoinFront,
                Sink = (float x) => 828f - shape.JoinLevel(x),
                Coarse = (float x, float z, float grow) => shape.JoinShareAt(x, z, grow) * shape.Coarse(x, z),
                Fine = (float x, float z, float grow) => shape.JoinShareAt(x, z, grow) * shape.FineMid(x, z),
                Deck = 828f,
                XMin = CalderaLipX0,
                XMax = 252f,
                FrontMin = num
            };
        }

        // The deepest the merge-tied surface falls around one point: its smallest
        // (surface + roll - merging level) within the half-width, sampled over the
        // rows that run through it and the laid surface just ahead, behind and to
        // either side.
        private static float CalderaLipLow(FinalAscentExitLip.Ribbon r, CalderaShape shape, Func<float, float, float> laid, float x, float z, float half)
        {
            // Only the rows from r.First(1) through r.First(4), inclusive, are scanned.
            int num2 = r.First(1);
            int num3 = r.First(4);
            // Column indices come from (x + 252) / 2, the same grid as columns at -252 + 2i.
            // Example: x = 0, half = 3 gives ceil(124.5) = 125 up to floor(127.5) = 127, three
            // columns. Both ends are clamped to the ribbon, so a window past an edge just shrinks,
            // and a negative half leaves it empty.
            int num4 = Mathf.Max(0, Mathf.CeilToInt((x - half + 252f) / 2f));
            int num5 = Mathf.Min(r.Xs.Length - 1, Mathf.FloorToInt((x + half + 252f) / 2f));
            // Starting at positive infinity lets the first sample win. The ribbon loop may add
            // nothing, but the nine laid samples below always add one each.
            float num6 = float.PositiveInfinity;
            for (int i = num4; i <= num5; i++)
            {
                for (int j = num2; j <= num3; j++)
                {
                    Vector3 vector = r.Point[i, j];
                    // Keeps only points inside the square of side 2 * half around (x, z). A row
                    // can bend in z, so a column inside the window may still hold points outside
                    // the square.
                    if (!(Mathf.Abs(vector.z - z) > half) && !(Mathf.Abs(vector.x - x) > half))
                    {
                        // Each sample measures how far surface plus roll stands above the merge
                        // target at that point; a negative value means it lies below the target.
                        num6 = Mathf.Min(num6, vector.y + shape.JoinRoll(vector.x, vector.z) - shape.JoinTarget(vector.x, vector.z));
                    }
                }
            }
            // A 3 by 3 grid at offsets -half, 0 and +half. x is clamped to ±252, and z is clamped
            // between JoinFront and JoinBack at that clamped x, so every sample stays on the join
            // strip of its column.
            for (int k = -1; k <= 1; k++)
            {
                for (int l = -1; l <= 1; l++)
                {
                    float num7 = Mathf.Clamp(x + k * half, -252f, 252f);
                    float num8 = Mathf.Clamp(z + l * half, shape.JoinFront(num7), shape.JoinBack(num7));
                    num6 = Mathf.Min(num6, laid(num7, num8) + shape.JoinRoll(num7, num8) - shape.JoinTarget(num7, num8));
                }
            }
            // Adds the smallest offset back onto the target at the query point. With a target of
            // 826 and a smallest offset of -1.5, the result is 824.5.
            return shape.JoinTarget(x, z) + num6;
        }

        // The mountain's height off the middle line: flat near the middle, then
        // the rock rising steadily to its far flank.
        private static float CalderaRim(float x)
        {
            // Only |x| is used, so the profile is the same on both sides of the middle line.
            float num = Mathf.Abs(x);
            // Inside 12 units of the middle the result is exactly 0, and no easing is applied.
            if (num <= 12f)
            {
                return 0f;
            }
            // Two eased terms: one of weight 4 whose input runs from 0 at |x| 12 to 1 at |x| 21,
            // and one of weight 10 whose input runs from 0 at |x| 40 to 1 at |x| 150. How far past
            // those points each term keeps changing depends on FinalAscentExitLip.Smooth.
            return 4f * FinalAscentExitLip.Smooth((num - 12f) / 9f) + 10f * FinalAscentExitLip.Smooth((num - 40f) / 110f);
        }

        // The front of the ring at x, eased along the way.
        private static float CalderaRingFront(float x)
        {
            // A 1-2-1 weighted average of ring samples 10 units to either side, capped at 1890.
            // Ring values of 1880, 1870 and 1860 give (1880 + 3740 + 1860) / 4 = 1870.
            return Mathf.Min(1890f, (CalderaRingAt(x - 10f) + CalderaRingAt(x) * 2f + CalderaRingAt(x + 10f)) * 0.25f);
        }

        /// <summary>
        /// Linear lookup in CalderaRing, with entries 10 units apart starting at x = -260 and x
        /// clamped to ±260.
        /// </summary>
        private static float CalderaRingAt(float x)
        {
            // Example: x = -245 gives (15) / 10 = 1.5, halfway between entries 1 and 2. At x = 260
            // the index is 52. Both indices are capped at the last entry, so a shorter table holds
            // its final value flat and a longer one never reads past index 53.
            float num = (Mathf.Clamp(x, -260f, 260f) + 260f) / 10f;
            int num2 = Mathf.Min(Mathf.FloorToInt(num), CalderaRing.Length - 1);
            int num3 = Mathf.Min(num2 + 1, CalderaRing.Length - 1);
            return Mathf.Lerp(CalderaRingValue(num2), CalderaRingValue(num3), num - num2);
        }

        /// <summary>
        /// An entry at or below 0, or above 1890, reads as 1890, so such entries never place the
        /// ring front beyond the cap.
        /// </summary>
        private static float CalderaRingValue(int i)
        {
            float num = CalderaRing[i];
            return (!(num <= 0f) && !(num > 1890f)) ? num : 1890f;
        }

        // Ends the Caldera's lighting zone where this level's shore does, cutting
        // the zone's box back so it reaches no further than z 1902.
        private static string CalderaTrimZone(ChainInstance place)
        {
            // If the object or its SpecialDayZone is missing, only a message is returned and
            // nothing is changed. The return value is always a status string rather than a log
            // call.
            Transform transform = place.Root.transform.Find(KilnZonePath);
            SpecialDayZone specialDayZone = (transform != null) ? transform.GetComponent<SpecialDayZone>() : null;
            if (specialDayZone == null)
            {
                return "light zone not found";
            }
            // Every z below is relative to the level root, so 1902 is measured from the level's
            // own origin and not in world space.
            float z = place.Root.transform.position.z;
            float num = transform.position.z - z;
            // The code takes the box as centred on the object's position, so its ends along z are
            // that centre minus and plus half the size.
            float num2 = num - specialDayZone.bounds.size.z * 0.5f;
            float num3 = num + specialDayZone.bounds.size.z * 0.5f;
            // A zone already ending at or before 1902 is left as it is.
            if (num3 <= 1902f)
            {
                return $"light zone ends at z {num3:F0} already";
            }
            // The new length runs from the near end to 1902, and the new centre is its midpoint,
            // so the near end stays put. Example: a local centre of 1850 and size 200 span 1750 to
            // 1950; the length becomes 152 and the centre 1826, giving 1750 to 1902.
            float num4 = 1902f - num2;
            transform.position = new Vector3(transform.position.x, transform.position.y, z + num2 + num4 * 0.5f);
            // Only the z size changes; x and y keep their values.
            specialDayZone.bounds.size = new Vector3(specialDayZone.bounds.size.x, specialDayZone.bounds.size.y, num4);
            return $"light zone z {num2:F0}-{num3:F0} cut to {1902f:F0}";
        }
    }
}
