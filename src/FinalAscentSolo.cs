/*
 * Holds tuning constants and shared static state for one part of a static partial class, plus
 * helpers that turn sampled tables and a seeded shape into height and edge profiles. IslandFront
 * and CalderaRingAt read tables declared elsewhere in the class by linear interpolation between
 * evenly spaced samples, and CalderaRingFront smooths and caps the ring values. CalderaJoinFor
 * builds one CalderaShape and one woven ribbon per seed and returns delegates that all close over
 * them, with CalderaLipLow answering windowed lowest-height queries against that ribbon.
 * CalderaTrimZone edits a scene object in place and reports what it did as a string.
 */
using System;
using UnityEngine;

namespace TrueFinalAscent
{
	internal static partial class FinalAscentSolo
	{
		private const float CalderaEdgeAhead = 56f;

		/// <summary>
		/// CalderaJoinDrop below holds the same 23; the two are separate constants, so editing one
		/// leaves the other as it is.
		/// </summary>
		private const float CalderaEdgeDrop = 23f;

		private const float CalderaShoreSink = 0.5f;

		private const float CalderaWallAhead = 60f;

		private const float CalderaWallBehind = 56.5f;

		private const int CalderaViewIds = 88;

		private const string CalderaCone = "VolcanoModel";

		/// <summary>
		/// KilnPostPath further down holds the same path string, so renaming the scene object means
		/// changing both.
		/// </summary>
		private const string CalderaPostPath = "Volcano/LavaPost";

		/// <summary>
		/// CalderaTrimZone looks up this same path written out as a literal, and KilnZonePath
		/// repeats it, so renaming the scene object means changing all three.
		/// </summary>
		private const string CalderaZonePath = "Volcano/SpecialDay Caldera (1)";

		/// <summary>
		/// CalderaTrimZone cuts the zone's far end to this z, but it writes 1902 as a literal
		/// rather than reading this constant, so changing the constant alone does not move the cut.
		/// </summary>
		private const float CalderaZoneBack = 1902f;

		private const string CalderaRimName = "FA_CalderaLip Rim";

		private const string CalderaDeckName = "FA_CalderaLip Deck";

		private const float CalderaLipBack = 1898f;

		private const float CalderaLipEdge = 805f;

		private const float CalderaLipSlope = 1858f;

		/// <summary>
		/// CalderaJoinFor uses the same 828 as the join's Deck and as the base that Sink subtracts
		/// the join level from, both as literals.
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

		/// <summary>
		/// One unit above GloomCalderaLake and KilnLakeTop, which both hold 779.
		/// </summary>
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

		internal const float CalderaCitadelZ = 1832f;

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

		internal const float CalderaHornSink = 40f;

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
		/// CalderaRingFront caps its result at this same 1890, and CalderaRingValue replaces
		/// out-of-range entries with it, both written as literals.
		/// </summary>
		private const float CalderaFrontCap = 1890f;

		/// <summary>
		/// With CalderaColumnStep 2 and CalderaColumns 253, columns run from -252 to -252 + 252 * 2
		/// = 252, the same range that the CalderaJoin delegates and CalderaLipLow clamp x into;
		/// CalderaLipLow's column index also divides by the 2 of the step.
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
		/// Related salts here differ by one from each other, such as CalderaFootSalt and
		/// CalderaFootFineSalt, or the run of CalderaScarp salts from 23721 to 23725.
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
		/// GloomWaterPath further down holds the same path string.
		/// </summary>
		private const string CalderaSwampWaterPath = "Swamp_Segment/Misc/WaterHazard_Swamp";

		private const float CalderaSpillReach = 20f;

		private const string CalderaMesaRidgePath = "Desert_Segment/Platteau/Start";

		private const float CalderaFoodLift = 0.02f;

		private const float CitadelGloomTop = 804.1f;

		private const float CitadelGloomGate = 819.7f;

		private const float CitadelAfterKiln = -8f;

		private const float CitadelAfterCitadel = 61f;

		private const float CitadelOverRoof = 5f;

		/// <summary>
		/// The deck runs from -288 to 299, so it is 587 units wide and not centred on x = 0.
		/// </summary>
		internal const float CitadelDeckXMin = -288f;

		internal const float CitadelDeckXMax = 299f;

		/// <summary>
		/// GloomStatuePath holds the same path string.
		/// </summary>
		private const string CitadelStatuePath = "Gloom Temple/RespawnChest";

		private const float CitadelHallFloorOverStatue = 1.26f;

		private const float CitadelDownTopGap = 85f;

		private const float CitadelDownTopRise = 40f;

		private const float CitadelDownFlush = 1f;

		private const float CitadelDownFootTopPast = 8f;

		private const string Tag = "[FinalAscent]";

		private const int KilnCitadelFloorRev = 1;

		private const int CalderaRampRev = 1;

		private const int CalderaMesaRev = 1;

		private const string HolderSuffix = "_Halter";

		private const float FireRingWidth = 4f;

		/// <summary>
		/// IslandFront treats its table samples as starting at this x and spaced 2 apart, the value
		/// of IslandStep, though it writes the 2 as a literal.
		/// </summary>
		private const float IslandX0 = -40f;

		private const float IslandStep = 2f;

		private const float IslandLeft = -40.7f;

		private const float IslandRight = 46.6f;

		/// <summary>
		/// NadirSea exposes this value to other types in the assembly.
		/// </summary>
		private const float NadirSeaTop = 724.9f;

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

		/// <summary>
		/// Holds the same 21 as GloomWalkEdge; only GloomWalkEdge is visible outside the class.
		/// </summary>
		private const float GloomLastEdge = 21f;

		internal const float GloomWalkEdge = 21f;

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

		private const float GloomLipX0 = -152f;

		private const float GloomColumnStep = 2f;

		private const int GloomColumns = 161;

		private const float GloomSkirtFront = 14f;

		private const float GloomSkirtSides = 30f;

		/// <summary>
		/// KilnLakeTop holds the same 779.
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

		private static Campfire _gloomFireTemplate;

		private static bool _gloomFireScanned;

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

		private const float GateShare = 0.7f;

		private const float GateReach = 100f;

		private const float GateEvery = 0.25f;

		private static float _gateNext;

		private static FinalAscentHullGateDriver _gateDriver;

		private const float BehindBand = 25f;

		private const float BehindFlipEvery = 1f;

		private static float _behindFlip;

		private const float BehindBelow = 20f;

		private const float KilnStart = 50f;

		private const float KilnDepth = 31f;

		private const int KilnViewIds = 16;

		/// <summary>
		/// Holds the same -8 as CitadelAfterKiln.
		/// </summary>
		private const float KilnAfterKiln = -8f;

		private const float KilnUnderKiln = 20f;

		internal const float KilnOverGloom = 13f;

		internal const float KilnCloserToGloom = 36f;

		private const float KilnAfterCitadel = 132f;

		private const float KilnStartReach = 40f;

		private const string KilnStartGround = "M_Rock_Volcano";

		private const float KilnKeepOutWall = 141.4f;

		private const int KilnKeepOutSide = 22;

		private const float KilnKeepOutBehind = 132f;

		private const float KilnKeepOutAhead = 40f;

		private const float KilnKeepOutAbove = 40f;

		private const float KilnFirstMark = 1f;

		private const float KilnGrooveHalf = 40f;

		private const float KilnGrooveBelow = 2f;

		private const string KilnBackdropPath = "Volcano/Caldera_Segment";

		private const string KilnAmbiencePath = "Volcano/Caldera_Segment/Ambience";

		private const string KilnAmbienceName = "Ambience";

		private const string KilnZonePath = "Volcano/SpecialDay Caldera (1)";

		private const float KilnZoneFront = 1865f;

		private const float KilnZoneDropped = 2f;

		private const string KilnPostPath = "Volcano/LavaPost";

		private const string KilnLavaStartPath = "Volcano/HelperObjects/LavaStart";

		private const string KilnAnchorPath = "Volcano/Volcano_Segment/LavaPostSwitcher";

		private const float KilnRiverReach = 1.5f;

		private const float KilnLakeTop = 779f;

		private const float KilnFallClear = 8f;

		private const int KilnFallFrames = 3;

		private const float KilnFallDrop = 12f;

		private const string KilnExtrudeType = "SplineExtrude";

		private const string KilnStartRock = "RockFinal";

		private const float KilnBackdropPoll = 0.25f;

		private static int _kilnEntries;

		private const float KilnDownTopGap = 42f;

		private const float KilnDownTopRise = 40f;

		private const float KilnDownSummitInto = 3.5f;

		private const float KilnDownFootTopPast = 8f;

		internal const float CalderaHandover = 0.75f;

		private const float KilnZoneBoxFront = 1916f;

		private const float KilnZoneBlend = 100f;

		private const int KilnCascadeLinks = 6;

		private const float KilnCascadeAbove = 20f;

		private const float KilnCascadeReach = 0.9f;

		private static bool _kilnPaintWarned;

		private static LavaRising _kilnHeldField;

		private static bool _kilnHolding;

		private static Transform _shieldOpen;

		/// <summary>
		/// Read-only view of NadirSeaTop for other types in the assembly; it has no backing field
		/// of its own.
		/// </summary>
		internal static float NadirSea => NadirSeaTop;

		/// <summary>
		/// Reads three parallel tables, IslandFrontZ, IslandFrontY and IslandRise, at x by linear
		/// interpolation between samples spaced 2 apart from IslandX0. x outside the sampled span
		/// is clamped, so the profile stays flat past either end. Each table needs at least two
		/// entries, and IslandFrontY and IslandRise need at least as many as IslandFrontZ, whose
		/// length sets the span.
		/// </summary>
		internal static void IslandFront(float x, out float z, out float y, out float rise)
		{
			int last = IslandFrontZ.Length - 1;
			// Example: x = -35 gives pos = (-35 + 40) / 2 = 2.5, so i = 2 and t = 0.5, halfway
			// between samples 2 and 3.
			float pos = (Mathf.Clamp(x, IslandX0, IslandX0 + (float)last * 2f) - IslandX0) / 2f;
			// At the clamped right end pos equals last; capping i at last - 1 makes t = 1 there,
			// so i + 1 stays inside the table and the last sample is returned exactly.
			int i = Mathf.Min(Mathf.FloorToInt(pos), last - 1);
			float t = pos - (float)i;
			z = IslandFrontZ[i] + (IslandFrontZ[i + 1] - IslandFrontZ[i]) * t;
			y = IslandFrontY[i] + (IslandFrontY[i + 1] - IslandFrontY[i]) * t;
			rise = IslandRise[i] + (IslandRise[i + 1] - IslandRise[i]) * t;
		}

		/// <summary>
		/// Builds the caldera join for one seed from a single CalderaShape, a ribbon woven from its
		/// columns, and a height lookup laid on that ribbon. Every delegate in the result closes
		/// over these same objects, so they stay consistent with each other, and the weave runs
		/// once per call rather than once per query.
		/// </summary>
		internal static CalderaJoin CalderaJoinFor(uint seed)
		{
			CalderaShape shape = new CalderaShape(seed, false, true);
			// Weave takes the shape's columns, its row count and a per-x column builder; the
			// resulting ribbon r is also handed to CalderaLipLow through the LipLow delegate.
			FinalAscentExitLip.Ribbon r = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, new Func<float, FinalAscentExitLip.Column>(shape.Column));
			// laid answers height queries from the woven ribbon, with shape.Height passed to
			// OnMesh alongside it.
			Func<float, float, float> laid = FinalAscentExitLip.OnMesh(r, new Func<float, float, float>(shape.Height));
			// frontMin ends as the smallest JoinFrom over all columns; if Columns yields none it
			// stays float.MaxValue.
			float frontMin = float.MaxValue;
			foreach (float x in shape.Columns())
			{
				frontMin = Mathf.Min(frontMin, shape.Column(x).JoinFrom);
			}
			// Sink is how far the shape's join level lies below the 828 deck, and Coarse and Fine
			// scale the shape's noise by JoinShareAt, so both vanish wherever that share is zero.
			// LipLow clamps x the same way as Lip before its window search.
			return new CalderaJoin
			{
				Lip = delegate(float x, float z)
				{
					// x is clamped into -252..252, the span of the lip columns, so queries past
					// either side are answered as at the nearer edge.
					return laid(Mathf.Clamp(x, CalderaLipX0, 252f), z);
				}, 
				LipLow = (float x, float z, float half) => CalderaLipLow(r, shape, laid, Mathf.Clamp(x, CalderaLipX0, 252f), z, half), 
				Back = new Func<float, float>(shape.JoinBack), 
				Front = new Func<float, float>(shape.JoinFront), 
				Sink = (float x) => 828f - shape.JoinLevel(x), 
				Coarse = (float x, float z, float grow) => shape.JoinShareAt(x, z, grow) * shape.Coarse(x, z), 
				Fine = (float x, float z, float grow) => shape.JoinShareAt(x, z, grow) * shape.FineMid(x, z), 
				Deck = 828f, 
				XMin = CalderaLipX0, 
				XMax = 252f, 
				FrontMin = frontMin
			};
		}

		/// <summary>
		/// Returns the lowest surface in a square of half-width half around (x, z), measured
		/// against the join target and moved back onto the target at the centre. Each sample
		/// contributes its height plus JoinRoll minus JoinTarget at its own position, so the result
		/// follows the target's shape at (x, z) while keeping the smallest clearance found nearby.
		/// </summary>
		private static float CalderaLipLow(FinalAscentExitLip.Ribbon r, CalderaShape shape, Func<float, float, float> laid, float x, float z, float half)
		{
			// Starting at infinity lets any sample win; the nine direct samples further down
			// always run, so the result does not stay infinite.
			float low = float.PositiveInfinity;
			// Only ribbon rows from r.First(1) through r.First(4) are searched.
			int rowFirst = r.First(1);
			int rowLast = r.First(4);
			// Column indices come from dividing by the 2-unit column step from CalderaLipX0.
			// Example: x = 0, half = 3 gives colFirst = ceil(249 / 2) = 125 and colLast =
			// floor(255 / 2) = 127, and both ends are clamped to the ribbon's columns.
			int colFirst = Mathf.Max(0, Mathf.CeilToInt((x - half - CalderaLipX0) / 2f));
			int colLast = Mathf.Min(r.Xs.Length - 1, Mathf.FloorToInt((x + half - CalderaLipX0) / 2f));
			for (int i = colFirst; i <= colLast; i++)
			{
				for (int j = rowFirst; j <= rowLast; j++)
				{
					Vector3 point = r.Point[i, j];
					// The index range only bounds the search; each point's own x and z are
					// checked, so a point that sits off the regular grid counts only if it truly
					// falls inside the square.
					if (!(Mathf.Abs(point.z - z) > half) && !(Mathf.Abs(point.x - x) > half))
					{
						low = Mathf.Min(low, point.y + shape.JoinRoll(point.x, point.z) - shape.JoinTarget(point.x, point.z));
					}
				}
			}
			// Samples the centre, edges and corners of the square through laid, which keeps the
			// result defined even where no ribbon point lands in the window.
			for (int k = -1; k <= 1; k++)
			{
				for (int l = -1; l <= 1; l++)
				{
					float sx = Mathf.Clamp(x + (float)k * half, CalderaLipX0, 252f);
					// z is clamped between the join's front and back at that x, so samples stay
					// within the join band; x is clamped to the lip span first so the band is read
					// where it is defined.
					float sz = Mathf.Clamp(z + (float)l * half, shape.JoinFront(sx), shape.JoinBack(sx));
					low = Mathf.Min(low, laid(sx, sz) + shape.JoinRoll(sx, sz) - shape.JoinTarget(sx, sz));
				}
			}
			// Example: if the lowest offset found is -0.8 and the target here is 830, the result
			// is 829.2.
			return shape.JoinTarget(x, z) + low;
		}

		/// <summary>
		/// Zero for |x| up to 12 and symmetric about x = 0. Beyond that, the first term's argument
		/// (|x| - 12) / 9 runs from 0 at 12 to 1 at 21, and the second term's argument (|x| - 40) /
		/// 110 goes from 0 at 40 to 1 at 150, with its Smooth weighted 10 against 4 for the first.
		/// </summary>
		private static float CalderaRim(float x)
		{
			float ax = Mathf.Abs(x);
			if (ax <= 12f)
			{
				return 0f;
			}
			return 4f * FinalAscentExitLip.Smooth((ax - 12f) / 9f) + 10f * FinalAscentExitLip.Smooth((ax - 40f) / 110f);
		}

		/// <summary>
		/// Smooths the ring with 1-2-1 weights over samples 10 apart; the weights sum to 4, hence
		/// the 0.25. Example: ring values 1800, 1820 and 1860 at x - 10, x and x + 10 give (1800 +
		/// 3640 + 1860) / 4 = 1825. The result is then capped at 1890.
		/// </summary>
		private static float CalderaRingFront(float x)
		{
			return Mathf.Min(1890f, (CalderaRingAt(x - 10f) + 2f * CalderaRingAt(x) + CalderaRingAt(x + 10f)) * 0.25f);
		}

		/// <summary>
		/// Reads CalderaRing by linear interpolation, with entries 10 apart starting at x = -260; x
		/// is clamped to -260..260 first.
		/// </summary>
		private static float CalderaRingAt(float x)
		{
			// Example: x = -255 gives pos = 0.5, halfway between entries 0 and 1.
			float pos = (Mathf.Clamp(x, -260f, 260f) + 260f) / 10f;
			// lo and hi are both capped at the last entry, so past the table's end the value stays
			// at that entry instead of indexing beyond it.
			int lo = Mathf.Min(Mathf.FloorToInt(pos), CalderaRing.Length - 1);
			int hi = Mathf.Min(lo + 1, CalderaRing.Length - 1);
			return Mathf.Lerp(CalderaRingValue(lo), CalderaRingValue(hi), pos - (float)lo);
		}

		/// <summary>
		/// Entries at or below zero, or above 1890, are read as 1890, so such a slot reads as
		/// sitting at the cap that CalderaRingFront also applies.
		/// </summary>
		private static float CalderaRingValue(int i)
		{
			float value = CalderaRing[i];
			if (!(value <= 0f) && !(value > 1890f))
			{
				return value;
			}
			return 1890f;
		}

		/// <summary>
		/// Shortens a scene zone so it ends no further than z 1902 relative to the chain's root,
		/// keeping its near end fixed, and returns a line describing what it found or did.
		/// Positions are worked out relative to the root's z and written back in world space.
		/// </summary>
		private static string CalderaTrimZone(ChainInstance place)
		{
			Transform transform = place.Root.transform.Find("Volcano/SpecialDay Caldera (1)");
			// Unity's null check on transform decides whether to look for the component; a missing
			// object and a missing component both lead to the early return.
			SpecialDayZone specialDayZone = ((transform != null) ? ((Component)transform).GetComponent<SpecialDayZone>() : null);
			if (specialDayZone == null)
			{
				return "light zone not found";
			}
			float baseZ = place.Root.transform.position.z;
			float centre = transform.position.z - baseZ;
			// The zone's extent is taken as the transform's z plus and minus half the bounds size
			// along z, so the bounds' own centre plays no part.
			float from = centre - specialDayZone.bounds.size.z * 0.5f;
			float to = centre + specialDayZone.bounds.size.z * 0.5f;
			// A zone already ending at or before 1902 is left unchanged.
			if (to <= 1902f)
			{
				return string.Format("light zone ends at z {0:F0} already", to);
			}
			// Example: centre 1800 with size 300 gives from 1650 and to 1950; length becomes 252
			// and the new centre 1776, so the zone spans 1650 to 1902.
			float length = 1902f - from;
			// Moving the centre and setting the size together is what keeps the near end at from;
			// setting only the size would pull both ends toward the old centre.
			transform.position = new Vector3(transform.position.x, transform.position.y, baseZ + from + length * 0.5f);
			specialDayZone.bounds.size = new Vector3(specialDayZone.bounds.size.x, specialDayZone.bounds.size.y, length);
			return string.Format("light zone z {0:F0}-{1:F0} cut to {2:F0}", from, to, 1902f);
		}
	}
}
