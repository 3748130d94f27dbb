/*
 * Declares, on one static partial class, several hundred numeric constants and a few static
 * fields; this declaration holds no methods. The banner comments group the constants into fish,
 * fish kinds, blue jellies, canyon and garden, and the garden run continues into caves, corals,
 * critters, islands, dolphins, finds, jellies, creeks, reefs and squids. Every const is inlined
 * wherever it is read, so a new value takes effect only on rebuild, and the private ones can be
 * read only inside this class. The mutable state is SolidOrigin, _canyonOff, _deepFor, _deepPlan,
 * _boulderTris, _placesOf, _placesBuild and the thread-static CaveForced. None of these has an
 * initializer, so each starts at its type's default. Min/Max and Least/Most pairs keep the smaller
 * value in Min or Least, and every Share or Chance lies between 0 and 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    // ---------------------------------------------------------------- fish
    internal const float FishPer100 = 90f;
    /// <summary>
    /// As a share of FishPer100's 90, FishShoreShare's 0.4 comes to 36.
    /// </summary>
    internal const float FishShoreShare = 0.4f;  // of the school on the shore
    /// <summary>
    /// FishShoreMin and FishShoreMax are 7 apart, and FishShoreGap below is a quarter of the
    /// smaller one.
    /// </summary>
    internal const float FishShoreMin = 6f;      // smallest on the shore
    internal const float FishShoreMax = 13f;     // largest
    internal const float FishShoreGap = 1.5f;    // apart on the shore
    /// <summary>
    /// A half-extent of 130 makes the footprint 260 across, wider than the 170 that JellyHalf and
    /// BlueHalf give and narrower than FieldHalf's 400.
    /// </summary>
    internal const float FishHalf = 130f;        // school footprint half-extent
    /// <summary>
    /// The two margins differ, with 15 at the front and 10 at the end, so swapping them changes the
    /// layout.
    /// </summary>
    internal const float FishFrontGap = 15f;
    internal const float FishEndGap = 10f;
    internal const float FishOpenMax = 5.125f;
    internal const float FishOverGround = 0.6f;  // over the seabed
    internal const float FishUnderTop = 0.45f;   // under the water's surface
    /// <summary>
    /// At 0.8, FishUnderIce is the larger of the two clearances under a top surface, and it matches
    /// DolphinIceUnder and JellyIceUnder.
    /// </summary>
    internal const float FishUnderIce = 0.8f;
    /// <summary>
    /// FishLoopMax is three times FishLoopMin. SquidLoopMin and SquidLoopMax near the end hold 6
    /// and 15 with their own shrink of 0.06.
    /// </summary>
    internal const float FishLoopMin = 8f;       // behaviour loop
    internal const float FishLoopMax = 24f;
    internal const float FishLoopShrink = 0.045f;
    internal const float FishStrayOut = 3f;
    internal const float FishStrayShare = 0.15f;
    /// <summary>
    /// FishVisitReach is 10 more than FishMeetReach's 30, while FishVisitShare and FishMeetShare
    /// are both 0.5.
    /// </summary>
    internal const float FishVisitReach = 40f;
    internal const float FishVisitShare = 0.5f;
    internal const float FishVisitRamp = 3f;
    /// <summary>
    /// FishRestSchools is an int among floats, and FishRestFar is exactly twice FishRestNear.
    /// </summary>
    internal const int FishRestSchools = 3;
    internal const float FishRestNear = 6f;
    internal const float FishRestFar = 12f;

    /// <summary>
    /// MantaPer100 and TurtlePer100 hold the same 0.45, which is 200 times less than FishPer100's
    /// 90.
    /// </summary>
    internal const float MantaPer100 = 0.45f;
    internal const float TurtlePer100 = 0.45f;

    /// <summary>
    /// FishPieceClear and FishPieceScale are equal, and FishStatueClear is one more at 7.
    /// FishStatueBand sits just under FishStatueRing.
    /// </summary>
    internal const float FishPieceClear = 6f;
    internal const float FishPieceScale = 6f;
    internal const float FishStatueClear = 7f;
    internal const float FishStatueRing = 1.8f;
    internal const float FishStatueBand = 1.6f;
    /// <summary>
    /// FishRerolls is four more than SquidRerolls. FishStations equals SquidStations, and
    /// FishCorners equals the private Rim and AnglerPerPlace.
    /// </summary>
    internal const int FishRerolls = 16;
    internal const int FishCorners = 8;
    internal const int FishStations = 32;

    internal const int FishBlends = 5;
    /// <summary>
    /// FishMeetReach is 30, below FishVisitReach's 40, and FishBlends beside it is an int.
    /// </summary>
    internal const float FishMeetReach = 30f;
    internal const float FishMeetShare = 0.5f;
    /// <summary>
    /// FishSalt is private. Its value differs from BlueSalt, CritterSalt, DolphinSalt, EelSalt,
    /// JellySalt and SquidSalt, so no two of these seven share a number.
    /// </summary>
    private const uint FishSalt = 61790u;

    // ------------------------------------------------------------ fish kinds
    internal const int SpeciesClown = 3;
    /// <summary>
    /// The species codes shown are 3, 5, 6 and 7. They skip 4 and start above 0, so compare against
    /// these constants and don't treat their order or largest value as a count.
    /// </summary>
    internal const int SpeciesManta = 5;
    internal const int SpeciesTurtle = 6;
    internal const int SpeciesPuffer = 7;

    /// <summary>
    /// This static nullable holds no value until it is assigned, and every caller in the process
    /// reads the same slot. Reading .Value while it is empty throws, so check HasValue first.
    /// </summary>
    internal static Vector3? SolidOrigin;

    /// <summary>
    /// PufferShare and PufferLoopScale are both 0.7. As a share of FishPer100's 90, 0.7 comes to
    /// 63.
    /// </summary>
    internal const float PufferShare = 0.7f;
    internal const float PufferLoopScale = 0.7f;
    /// <summary>
    /// PoisonReach is exactly 2.5 times PuffNear (3.125 against 1.25), and PuffSwap below also
    /// equals 1.25.
    /// </summary>
    internal const float PuffNear = 1.25f;
    internal const float PoisonReach = 3.125f;   // the cloud a burst leaves behind
    /// <summary>
    /// PuffCooldown is twenty times PuffWaveEvery's 0.5 and 4 longer than BlueCooldown.
    /// </summary>
    internal const float PuffCooldown = 10f;
    /// <summary>
    /// PuffWavesLeast to PuffWavesMost (3 to 5) times PuffWaveLeast to PuffWaveMost (5 to 10) gives
    /// products from 15 to 50, which bracket the 20 to 35 total.
    /// </summary>
    internal const int PuffTotalLeast = 20;
    internal const int PuffTotalMost = 35;
    internal const float PuffPoint = 0.01f;
    internal const int PuffWavesLeast = 3;
    internal const int PuffWavesMost = 5;
    internal const int PuffWaveLeast = 5;
    internal const int PuffWaveMost = 10;
    internal const float PuffWaveEvery = 0.5f;
    /// <summary>
    /// PuffPeak and PuffOver are both above one. PuffInflate, PuffSettle and PuffHold (0.15, 0.3
    /// and 0.8) add up to 1.25, the value of PuffSwap and PuffNear.
    /// </summary>
    internal const float PuffPeak = 2.75f;
    internal const float PuffOver = 1.06f;
    internal const float PuffInflate = 0.15f;
    internal const float PuffSettle = 0.3f;
    internal const float PuffHold = 0.8f;
    /// <summary>
    /// PuffShrinkEnd and PuffDashEnd (3 and 8) both lie beyond PuffSwap's 1.25.
    /// </summary>
    internal const float PuffShrinkEnd = 3f;
    internal const float PuffSwap = 1.25f;
    internal const float PufferDash = 3.5f;
    internal const float PuffDashRise = 1f;
    internal const float PuffDashEnd = 8f;
    /// <summary>
    /// PuffClear and PuffBallReach (0.1 and 0.12) are the two smallest distances in the puffer
    /// group.
    /// </summary>
    internal const float PuffClear = 0.1f;
    internal const float PuffBallReach = 0.12f;

    // ---------------------------------------------------------- blue jellies
    internal const float BlueClustersLeast = 2f;
    /// <summary>
    /// The cluster bounds are floats (2 and 4) beside the int bell counts BlueLeast and BlueMost.
    /// JellySwarmsLeast and JellySwarmsMost follow the same float pattern.
    /// </summary>
    internal const float BlueClustersMost = 4f;
    internal const float BlueHellTimes = 2f;
    internal const int BlueLeast = 12;
    internal const int BlueMost = 28;
    internal const float BlueAreaMin = 10f;
    internal const float BlueAreaMax = 22f;
    internal const float BlueGap = 3f;
    /// <summary>
    /// Blue bells (0.48 to 0.78) and blue tails (3 to 6) are exactly three times the jelly values
    /// further down, which are 0.16 to 0.26 and 1 to 2.
    /// </summary>
    internal const float BlueBellMin = 0.48f;
    internal const float BlueBellMax = 0.78f;
    internal const float BlueTailMin = 3f;
    internal const float BlueTailMax = 6f;
    /// <summary>
    /// BlueRing is 0.02 above JellyRing's 0.12.
    /// </summary>
    internal const float BlueRing = 0.14f;
    /// <summary>
    /// BlueDeep's 3.5 lies inside the 0.5 to 4 depth band, and BlueUnderTop and BlueFloorGap are
    /// clearances of 0.35 and 0.3.
    /// </summary>
    internal const float BlueDepthMin = 0.5f;
    internal const float BlueDepthMax = 4f;
    internal const float BlueUnderTop = 0.35f;
    internal const float BlueFloorGap = 0.3f;
    internal const float BlueDriftMin = 0.6f;
    internal const float BlueDriftMax = 1.4f;
    /// <summary>
    /// The drift period band is 70 wide (90 to 160), against a drift band of 0.8 (0.6 to 1.4).
    /// </summary>
    internal const float BlueDriftPeriodMin = 90f;
    internal const float BlueDriftPeriodMax = 160f;
    /// <summary>
    /// BlueBob is two and a half times JellyBob's 0.06. BlueBeat and BlueSway (0.9 and 0.4) sit
    /// below JellyBeat's 2.4 and JellySway's 0.9.
    /// </summary>
    internal const float BlueBob = 0.15f;
    internal const float BlueBeat = 0.9f;
    internal const float BlueSway = 0.4f;
    internal const float BlueDeep = 3.5f;
    /// <summary>
    /// BlueHalf equals JellyHalf.
    /// </summary>
    internal const float BlueHalf = 85f;
    /// <summary>
    /// BlueReach and BlueAbove sit 0.05 under JellyReach and JellyAbove (0.35 each), while
    /// BlueBelow equals JellyBelow's 0.2.
    /// </summary>
    internal const float BlueReach = 0.3f;
    internal const float BlueAbove = 0.3f;
    internal const float BlueBelow = 0.2f;
    /// <summary>
    /// BlueCooldown is 2 longer than JellyCooldown and 4 shorter than PuffCooldown.
    /// </summary>
    internal const float BlueCooldown = 6f;
    internal const float BlueKeepShare = 0.7f;
    private const uint BlueSalt = 45541u;

    // --------------------------------------------------------------- canyon
    internal const int CanyonFromPercent = 100;
    /// <summary>
    /// CanyonCentreShare is a 0 to 1 fraction, while CanyonFromPercent above it is an int on a 0 to
    /// 100 scale. Keep the two scales apart.
    /// </summary>
    internal const float CanyonCentreShare = 0.7f;
    /// <summary>
    /// CanyonWidthPer100's 67.32 is exactly half of 134.64. The same halving links
    /// CanyonNearSpanPer100 (140.25) to CanyonNearSpan100 (280.5).
    /// </summary>
    internal const float CanyonWidth100 = 134.64f;
    internal const float CanyonWidthPer100 = 67.32f;
    /// <summary>
    /// CanyonDepth plus CanyonFloorDip (133 + 18) equals CanyonFloorLowest's 151. Changing one
    /// breaks that sum unless the others follow.
    /// </summary>
    internal const float CanyonDepth = 133f;
    /// <summary>
    /// The lead band is 4 wide (30 to 34), and CanyonLeadSink and CanyonEndLead (20 and 10) sit
    /// below it.
    /// </summary>
    internal const float CanyonLeadMin = 30f;
    internal const float CanyonLeadMax = 34f;
    internal const float CanyonLeadSink = 20f;
    internal const float CanyonLeadUneven = 2.5f;
    internal const float CanyonEndLead = 10f;
    /// <summary>
    /// CanyonXEnd is 11 short of CanyonBoxHalf's 196.
    /// </summary>
    internal const float CanyonXEnd = 185f;
    internal const float CanyonCorner = 25f;
    internal const float CanyonKettleIn = 22f;
    internal const float CanyonBoxHalf = 196f;
    /// <summary>
    /// CanyonWanderFrom plus CanyonWanderFade (110 + 40) comes to 150. That equals CanyonWallSpan
    /// and CanyonFacetMax and matches GrowthFull plus GrowthFade.
    /// </summary>
    internal const float CanyonWander = 3f;
    internal const float CanyonWanderWave = 37f;
    /// <summary>
    /// CanyonTalusRise and CanyonFloorRise are both 16, equal to CanyonRangeStep and CanyonStratum.
    /// </summary>
    internal const float CanyonCliff = 6f;
    internal const float CanyonTalus = 14f;
    internal const float CanyonTalusRise = 16f;
    internal const float CanyonFloorRise = 16f;
    /// <summary>
    /// CanyonFloorDip, at 18, is the largest floor-shaping value, above CanyonFloorRise at 16 and
    /// CanyonFloorSwell at 12. CanyonFloorRough at 1.5 is the smallest.
    /// </summary>
    internal const float CanyonFloorDip = 18f;
    internal const float CanyonFloorRidge = 3f;
    internal const float CanyonFloorOpen = 10f;
    internal const float CanyonFloorSwell = 12f;
    internal const float CanyonFloorMound = 6f;
    internal const float CanyonFloorRough = 1.5f;
    internal const float CanyonFloorKnoll = 7f;
    /// <summary>
    /// CanyonChannelWander is a fraction, while CanyonChannelHalf is a half-width, so the full
    /// channel is 30 across.
    /// </summary>
    internal const float CanyonChannelWander = 0.3f;
    internal const float CanyonChannelHalf = 15f;
    internal const float CanyonChannelDeep = 14f;
    /// <summary>
    /// CanyonEdgeHalf has the same 18.75 as CanyonPullOut further down.
    /// </summary>
    internal const float CanyonEdgeHalf = 18.75f;
    internal const float CanyonColdShare = 0.5f;
    internal const float CanyonLightFloor = 0.2f;
    internal const float CanyonFlowSpeed = 0.9f;
    /// <summary>
    /// CanyonShowHalf (88) is a little over half of CanyonOpenHalf (160). CanyonHoleIn exceeds
    /// CanyonHoleOut by 30.
    /// </summary>
    internal const float CanyonShowHalf = 88f;
    internal const float CanyonHoleOut = 10f;
    internal const float CanyonHoleIn = 40f;
    internal const float CanyonNearSpan100 = 280.5f;
    internal const float CanyonNearSpanPer100 = 140.25f;
    internal const float CanyonNearBack = 40f;
    internal const float CanyonSpringArea = 1500f;
    /// <summary>
    /// CanyonSpringsMin is an int floor. CanyonSpringGap exceeds CanyonSpringFoot by 8.
    /// </summary>
    internal const int CanyonSpringsMin = 10;
    internal const float CanyonSpringFoot = 14f;
    internal const float CanyonSpringGap = 22f;
    internal const float CanyonOpenHalf = 160f;
    internal const float CanyonLipLean = 4f;
    internal const float CanyonLipFlat = 1.5f;
    internal const float CanyonWanderFrom = 110f;
    internal const float CanyonWanderFade = 40f;
    /// <summary>
    /// CanyonBlendDeep is negative (-32.5) while its neighbours are positive, so keep the sign when
    /// tuning.
    /// </summary>
    internal const float CanyonBlendIn = 2.5f;
    internal const float CanyonBlendDeep = -32.5f;
    internal const float CanyonBlendRamp = 4f;
    /// <summary>
    /// CanyonReliefLow (13) is larger than CanyonReliefHigh (11), so the Low and High suffixes here
    /// do not order the values. CanyonReliefTop (6) is the smallest of the three.
    /// </summary>
    internal const float CanyonRelief = 3f;
    internal const float CanyonReliefFine = 1f;
    internal const float CanyonGully = 3.5f;
    internal const float CanyonFlute = 1.2f;
    internal const float CanyonButtress = 5f;
    internal const float CanyonStrataStep = 2.5f;
    internal const float CanyonStrataEdge = 1.6f;
    internal const float CanyonStrataWave = 3f;
    /// <summary>
    /// CanyonUndercutHigh is twice CanyonUndercut.
    /// </summary>
    internal const float CanyonUndercut = 2f;
    internal const float CanyonUndercutHigh = 4f;
    internal const float CanyonReliefLow = 13f;
    internal const float CanyonReliefHigh = 11f;
    internal const float CanyonReliefTop = 6f;
    internal const float CanyonSwell = 9f;
    internal const float CanyonLeanWave = 7f;
    internal const float CanyonBreak = 2f;
    internal const float CanyonScar = 5f;
    /// <summary>
    /// CanyonScarCellU and CanyonScarCellY differ (28 and 22), so the cell is not square.
    /// </summary>
    internal const float CanyonScarCellU = 28f;
    internal const float CanyonScarCellY = 22f;
    internal const float CanyonStrataDip = 6f;
    /// <summary>
    /// CanyonCalmFadeLow is three times CanyonCalmFade.
    /// </summary>
    internal const float CanyonCalmFade = 4f;
    internal const float CanyonCalmFadeLow = 12f;
    internal const float CanyonLipRound = 1.2f;
    /// <summary>
    /// CanyonFootRound (4) is more than three times CanyonLipRound (1.2).
    /// </summary>
    internal const float CanyonFootRound = 4f;
    /// <summary>
    /// CanyonSlotKinds equals CanyonTestSeeds and FishRerolls.
    /// </summary>
    internal const int CanyonSlotKinds = 16;
    /// <summary>
    /// This static bool starts false and holds one value shared by every thread.
    /// </summary>
    private static bool _canyonOff;
    internal const float CanyonFloorLowest = 151f;
    /// <summary>
    /// These budgets are long literals. The second is about 2.7 times the first (700000 against
    /// 260000), not five times.
    /// </summary>
    internal const long GrowthTrisBudget100 = 260000L;
    internal const long GrowthTrisBudget500 = 700000L;
    /// <summary>
    /// Reaching both GrowthDrawBudget and GrowthViewTrisBudget at once averages about 786 triangles
    /// per draw (330000 ÷ 420).
    /// </summary>
    internal const int GrowthDrawBudget = 420;
    internal const long GrowthViewTrisBudget = 330000L;
    /// <summary>
    /// CanyonAirOffAngler is 2 below DeepAnglerOff and CanyonAnglerOffLandmark, which are both 10.
    /// </summary>
    internal const float CanyonAirOffAngler = 8f;
    internal const int DeepKinds = 6;
    /// <summary>
    /// DeepAreaUnit is 100 squared.
    /// </summary>
    internal const float DeepAreaUnit = 10000f;
    internal const float DeepIsopodSpread = 2.2f;
    /// <summary>
    /// DeepWallOff (18) is the largest Deep clearance. The others fall through DeepAnglerOff (10)
    /// and DeepApart (7), then DeepSpringOff and DeepAirOff (6 each), down to DeepSlotOff (5).
    /// </summary>
    internal const float DeepWallOff = 18f;
    internal const float DeepSpringOff = 6f;
    internal const float DeepAnglerOff = 10f;
    internal const float DeepAirOff = 6f;
    internal const float DeepSlotOff = 5f;
    internal const float DeepApart = 7f;
    internal const float DeepSlopeMost = 0.5f;
    /// <summary>
    /// The DeepTubeNear to DeepTubeFar band is 1.1 wide.
    /// </summary>
    internal const float DeepTubeNear = 2.3f;
    internal const float DeepTubeFar = 3.4f;
    internal const float DeepTubeSpread = 0.45f;
    /// <summary>
    /// The Dumbo band (1.4 to 2.6) lies inside the DeepJelly band (1.2 to 3.8).
    /// </summary>
    internal const float DeepDumboLow = 1.4f;
    internal const float DeepDumboHigh = 2.6f;
    internal const float DeepJellyLow = 1.2f;
    internal const float DeepJellyHigh = 3.8f;
    /// <summary>
    /// DeepBob is five times JellyBob.
    /// </summary>
    internal const float DeepBob = 0.3f;
    internal const float DeepSpiderStep = 5f;
    internal const float DeepSpiderWalk = 0.6f;
    /// <summary>
    /// _deepFor and _deepPlan are mutable statics that start at their types' defaults and are
    /// shared across every thread.
    /// </summary>
    private static FinalAscentShoreFlat.Layout _deepFor;
    private static List<FinalAscentShoreFlat.DeepDweller> _deepPlan;

    // -------------------------------------------------------------- garden
    internal const float GardenDensity = 2.2f;
    internal const float GardenEdge = 3f;
    internal const float GardenLipWeight = 0.7f;
    /// <summary>
    /// As a share of GardenFocus's 96, GardenFocusShare's 0.75 comes to 72.
    /// </summary>
    internal const float GardenFocus = 96f;
    internal const float GardenFocusShare = 0.75f;
    /// <summary>
    /// GardenReefsMost and GardenRocksMost are both 3. The kelp, meadow and critter caps (20, 14
    /// and 24) are larger.
    /// </summary>
    internal const int GardenReefsMost = 3;
    internal const int GardenRocksMost = 3;
    internal const int GardenKelpMost = 20;
    internal const int GardenMeadowsMost = 14;
    internal const int GardenCrittersMost = 24;
    internal const float GardenKelpLean = 16f;
    internal const float GardenCritterEdge = 14f;
    internal const int GardenKinds = 4;          // micro-reef, kelp, submerged rock, meadow
    /// <summary>
    /// GrowthKinds and GrowthLooks are both 15, well above GardenKinds.
    /// </summary>
    internal const int GrowthKinds = 15;
    internal const int GrowthLooks = 15;

    /// <summary>
    /// GrowthWallStep is slightly above GrowthFloorStep. The private GrowthJitter is under a
    /// quarter of either.
    /// </summary>
    internal const float GrowthWallStep = 3.6f;
    internal const float GrowthFloorStep = 3.4f;
    private const float GrowthJitter = 0.8f;
    /// <summary>
    /// GrowthFull plus GrowthFade makes 150, the same pair of values as CanyonWanderFrom and
    /// CanyonWanderFade.
    /// </summary>
    internal const float GrowthFull = 110f;
    internal const float GrowthFade = 40f;
    /// <summary>
    /// GrowthWallChance (0.76) is above GrowthFloorChance (0.6). Both are private.
    /// </summary>
    private const float GrowthWallChance = 0.76f;
    private const float GrowthFloorChance = 0.6f;
    private const float GrowthUnderLip = 2.2f;
    private const float GrowthProbeOut = 13f;
    private const float GrowthProbeIn = 9f;
    private const float GrowthProbeStep = 0.5f;
    private const int GrowthProbeHalves = 7;
    /// <summary>
    /// The GrowthOff values step down from GrowthOffCrack (5.5) and GrowthOffSpring (4.5) through
    /// GrowthOffAngler and GrowthOffRopeFoot (3.5 each), GrowthOffChain (3.2), GrowthOffMouth
    /// (1.5), GrowthOffRope (1.2) and GrowthCalmPad (1), to GrowthOffLedge (0.6).
    /// </summary>
    internal const float GrowthOffSpring = 4.5f;
    internal const float GrowthOffCrack = 5.5f;
    internal const float GrowthOffAngler = 3.5f;
    internal const float GrowthOffRopeFoot = 3.5f;
    internal const float GrowthOffChain = 3.2f;
    internal const float GrowthCalmPad = 1f;
    internal const float GrowthOffMouth = 1.5f;
    internal const float GrowthOffRope = 1.2f;
    internal const float GrowthOffLedge = 0.6f;
    /// <summary>
    /// GrowthSnapFrom and GrowthSnapReach are private, while GrowthSnapMost is internal.
    /// </summary>
    private const float GrowthSnapFrom = 3f;
    private const float GrowthSnapReach = 6.5f;
    internal const float GrowthSnapMost = 2.5f;
    /// <summary>
    /// GrowthTile is twice CanyonTileSize.
    /// </summary>
    internal const float GrowthTile = 80f;
    /// <summary>
    /// PillarSidesFar is half of PillarSides, while PillarRingFar is three times PillarRing.
    /// </summary>
    internal const int PillarSides = 14;
    internal const float PillarRing = 2f;
    internal const int PillarSidesFar = 7;
    internal const float PillarRingFar = 6f;
    /// <summary>
    /// BellRoughOut (0.18) is more than twice BellRoughIn (0.08).
    /// </summary>
    private const int BellSides = 16;
    private const int BellDomeRings = 4;
    internal const float BellRoughOut = 0.18f;
    internal const float BellRoughIn = 0.08f;
    /// <summary>
    /// This static list is null until assigned and is shared across threads. BoulderTris below is a
    /// separate int constant.
    /// </summary>
    private static List<int> _boulderTris;
    internal const int BoulderTris = 80;
    /// <summary>
    /// CanyonJutsPerWall is an int and CanyonJutsMore a float. CanyonJutBags100 and
    /// CanyonJutBagsMore follow the same int-then-float pattern.
    /// </summary>
    internal const int CanyonJutsPerWall = 14;
    internal const float CanyonJutsMore = 2f;
    internal const int CanyonJutBags100 = 5;
    internal const float CanyonJutBagsMore = 1f;
    /// <summary>
    /// CanyonJutSpan is 32 wider than CanyonJutBagSpan. CanyonJutTop and CanyonJutDeep differ by
    /// 72.
    /// </summary>
    internal const float CanyonJutSpan = 124f;
    internal const float CanyonJutBagSpan = 92f;
    internal const float CanyonJutTop = 30f;
    internal const float CanyonJutDeep = 102f;
    private const float CanyonJutOverFloor = 5f;
    private const int CanyonJutCandidates = 160;
    private const int CanyonJutProbes = 24;
    private const float CanyonJutCalmGap = 2f;
    /// <summary>
    /// CanyonJutGapLess is half of CanyonJutGap.
    /// </summary>
    private const float CanyonJutGap = 5f;
    private const float CanyonJutGapLess = 2.5f;
    /// <summary>
    /// CanyonJutSeatFlat is the only internal seat value. The private ones run from
    /// CanyonJutSeatRoom (4.6) to CanyonJutSeatHigh (6), with Level and Thick both at 4.8.
    /// </summary>
    internal const float CanyonJutSeatFlat = 2f;
    private const float CanyonJutSeatLevel = 4.8f;
    private const float CanyonJutSeatHold = 5.2f;
    private const float CanyonJutSeatRoom = 4.6f;
    private const float CanyonJutSeatHigh = 6f;
    private const float CanyonJutSeatThick = 4.8f;
    private const float CanyonJutWild = 1.35f;
    private const float CanyonJutRoot = 15f;
    private const float CanyonJutKnob = 1.6f;
    /// <summary>
    /// Even the smallest major (9) is nearly twice the largest minor (4.8).
    /// </summary>
    internal const float CanyonHoopMajorMin = 9f;
    internal const float CanyonHoopMajorMax = 11f;
    internal const float CanyonHoopMinorMin = 4.2f;
    internal const float CanyonHoopMinorMax = 4.8f;
    /// <summary>
    /// The hoop depth band (66 to 100) and the chain depth band (56 to 92) overlap from 66 to 92,
    /// and both lie within CanyonDepth's 133.
    /// </summary>
    private const float CanyonHoopDepthMin = 66f;
    private const float CanyonHoopDepthMax = 100f;
    private const float CanyonChainDepthMin = 56f;
    private const float CanyonChainDepthMax = 92f;
    internal const float CanyonChainKeep = 6f;
    internal const float CanyonAnchorScale = 2f;
    internal const float CanyonAnchorArms = 2.2f;
    internal const float CanyonChainClear = 0.35f;
    /// <summary>
    /// CanyonChainStep equals CanyonRopeSegment.
    /// </summary>
    private const float CanyonChainStep = 1.5f;
    private const int CanyonBellsLeast = 4;
    private const int CanyonBellsMost = 6;
    /// <summary>
    /// CanyonBellRim equals CanyonBellInnerMin, and CanyonBellInnerMax equals CanyonBellInnerDome.
    /// CanyonBellOuterDome is 1.4 above that.
    /// </summary>
    internal const float CanyonBellRim = 1.6f;
    internal const float CanyonBellInnerMin = 1.6f;
    internal const float CanyonBellInnerMax = 2.8f;
    internal const float CanyonBellOut = 1.2f;
    internal const float CanyonBellInnerDome = 2.8f;
    internal const float CanyonBellOuterDome = 4.2f;
    internal const float CanyonBellSurface = 2.2f;
    internal const float CanyonBellPocketIn = 0.45f;
    internal const float CanyonPillarR0Min = 5f;
    internal const float CanyonPillarR0Max = 7f;
    /// <summary>
    /// CanyonPillarTopMin and CanyonPillarTopMax are fractions under one, while the H pair (28 to
    /// 50) are lengths.
    /// </summary>
    internal const float CanyonPillarTopMin = 0.5f;
    internal const float CanyonPillarTopMax = 0.62f;
    internal const float CanyonPillarHMin = 28f;
    internal const float CanyonPillarHMax = 50f;
    internal const float CanyonWhaleMin = 22f;
    internal const float CanyonWhaleMax = 28f;
    internal const float CanyonHullReach = 9f;
    internal const float CanyonAnglerOffLandmark = 10f;
    /// <summary>
    /// LookDarkAt and LookDeepAt are both 25. LookDarkBy is three times LookDarkByPlain.
    /// </summary>
    internal const float LookDarkFrom = 3.1f;
    internal const float LookDarkAt = 25f;
    internal const float LookDarkBy = 0.3f;
    internal const float LookDarkByPlain = 0.1f;
    internal const float LookPlainLeast = 0.8f;
    internal const float LookRedDepthPlain = 40f;
    internal const float LookClarity = 28f;
    internal const float LookDeepAt = 25f;
    internal const float LookBodyFrom = 1.9f;
    internal const float LookBodyFull = 15.6f;
    internal const float LookBodyCurve = 1.6f;
    /// <summary>
    /// Each of these four suffixed values exceeds its counterpart without the suffix: 5 against
    /// 3.1, 50 against 25, 38 against 28 and 60 against 25.
    /// </summary>
    internal const float LookDarkFromOld = 5f;
    internal const float LookDarkAtOld = 50f;
    internal const float LookClarityOld = 38f;
    internal const float LookDeepAtOld = 60f;
    /// <summary>
    /// CanyonHueMostOld (0.6) is below CanyonHueMost (0.7).
    /// </summary>
    internal const float CanyonDeepFrom = 0f;
    internal const float CanyonDeepBy = 0.45f;
    internal const float CanyonDeepFromOld = 25f;
    internal const float CanyonDeepByOld = 0.405f;
    internal const float CanyonHueMostOld = 0.6f;
    /// <summary>
    /// CanyonMurkOut equals CanyonSightFloor (12), and CanyonMurkIn is zero.
    /// </summary>
    internal const float CanyonMurkFrom = 33f;
    internal const float CanyonSightFloor = 12f;
    internal const float CanyonMurkPower = 1f;
    internal const float CanyonMurkAbove = 6f;
    internal const float CanyonMurkIn = 0f;
    internal const float CanyonMurkOut = 12f;
    /// <summary>
    /// The three shade values descend from CanyonFogShadeLip (0.79) through CanyonFogShadeKnee
    /// (0.65) to CanyonFogShadeFloor (0.43). CanyonFogShadePower exceeds the other two Power
    /// values, which are both 2.
    /// </summary>
    internal const float CanyonFogShadeLip = 0.79f;
    internal const float CanyonFogShadeFloor = 0.43f;
    internal const float CanyonFogShadePower = 2.6f;
    internal const float CanyonKneeFrom = 0.5f;
    internal const float CanyonKneePower = 2f;
    internal const float CanyonFogShadeKnee = 0.65f;
    /// <summary>
    /// CanyonLightKnee and CanyonLightLip (0.15 and 0.85) add to one, and GlowFogShare lies midway.
    /// </summary>
    internal const float CanyonLightKnee = 0.15f;
    internal const float GlowFogShare = 0.5f;
    internal const float CanyonLightLip = 0.85f;
    internal const float CanyonLightPower = 2f;
    /// <summary>
    /// The abyss band is 23 wide (22 to 45).
    /// </summary>
    internal const float CanyonAbyssFrom = 22f;
    internal const float CanyonAbyssTo = 45f;
    internal const float CanyonAbyssPad = 40f;
    internal const float CanyonHueMost = 0.7f;
    /// <summary>
    /// CanyonRayLip and CanyonRayNear are both 30, and CanyonRayNearFade is half of that.
    /// CanyonRayFull (35) stays under CanyonRayGone (50).
    /// </summary>
    internal const float CanyonRayFlat = 6f;
    internal const float CanyonRayLip = 30f;
    internal const float CanyonRayNear = 30f;
    internal const float CanyonRayNearFade = 15f;
    internal const float CanyonRayFull = 35f;
    internal const float CanyonRayGone = 50f;
    internal const float CanyonStreakStrength = 0.8f;
    internal const float CanyonStreakPad = 12f;
    internal const float CanyonTintLeadShare = 0.3f;
    /// <summary>
    /// The tint runs from 10 down to a negative -15, a 25 span that crosses zero.
    /// </summary>
    internal const float CanyonTintFrom = 10f;
    internal const float CanyonTintTo = -15f;
    internal const float CanyonStreakIn = 8f;
    internal const float CanyonTintSlopeMost = 0.07f;
    /// <summary>
    /// At the top end, 64 schools of 14 come to 896 fish. At CanyonAirFishLeast, the same 64
    /// schools hold 512.
    /// </summary>
    internal const int CanyonAirSchoolsMost = 64;
    internal const int CanyonAirFishLeast = 8;
    internal const int CanyonAirFishMost = 14;
    internal const float CanyonAirFishSpeed = 1.7f;
    internal const float CanyonAirFishRise = 3f;
    private const float LookGround = 0.4f;
    internal const float LookDensity = 0.0055f;
    /// <summary>
    /// BladderStalkMax is twice BladderStalkMin.
    /// </summary>
    internal const int BladderStalks = 2;
    internal const float BladderStalkMin = 6f;
    internal const float BladderStalkMax = 12f;
    internal const int BladderLeast = 5;
    internal const int BladderMost = 8;
    /// <summary>
    /// BladderGrab (1.2) is more than three times the largest radius (0.35).
    /// </summary>
    internal const float BladderRMin = 0.25f;
    internal const float BladderRMax = 0.35f;
    internal const float BladderGrab = 1.2f;
    /// <summary>
    /// This is the float nearest one third.
    /// </summary>
    internal const float BladderAir = 0.33333334f;
    internal const float BladderBucket = 30f;
    internal const int BladderBack = 2;
    /// <summary>
    /// BladderLeanOut (0.32) is well above BladderLeanFlow (0.12).
    /// </summary>
    internal const float BladderLeanOut = 0.32f;
    internal const float BladderLeanFlow = 0.12f;
    internal const float BladderApart = 1.1f;
    internal const float BubbleR = 1f;
    internal const float BubbleReach = 1.9f;
    internal const float BubbleRise = 3f;
    internal const float BubbleSway = 0.8f;
    /// <summary>
    /// BubbleBurstHigh is twice BubbleBurstLow.
    /// </summary>
    internal const float BubbleBurstLow = 18f;
    internal const float BubbleBurstHigh = 36f;
    internal const float BubbleDelayMost = 8f;
    internal const float BubbleWarn = 2f;
    internal const float BubbleAirSeconds = 45f;
    internal const float CavePocketUnder = 0.25f;
    internal const float CavePocketHeadroom = 0.3f;
    internal const float CanyonEdgeEffort = 2f;
    internal const float CanyonPullSpeed = 0.55f;
    /// <summary>
    /// CanyonPullOut equals CanyonEdgeHalf, and CanyonPullDeep is 1.25 above it.
    /// </summary>
    internal const float CanyonPullOut = 18.75f;
    internal const float CanyonPullDeep = 20f;
    /// <summary>
    /// CanyonColdAmount equals JellyHeat.
    /// </summary>
    internal const float CanyonColdAmount = 0.05f;
    internal const float CanyonColdEvery = 3.5f;
    internal const float CanyonColdFade = 6f;
    internal const float CanyonWarmReach = 4.5f;
    /// <summary>
    /// CanyonWarmUp is seven times CanyonWarmDown.
    /// </summary>
    internal const float CanyonWarmUp = 7f;
    internal const float CanyonWarmDown = 1f;
    internal const float CanyonWarmRate = 0.035f;
    internal const float CanyonVentHigh = 0.6f;
    internal const float CanyonSpringRing = 1.35f;
    internal const float CanyonSpringLight = 5f;
    /// <summary>
    /// Among the shark clearances, CanyonSharkWall is largest at 8, then CanyonSharkDeepFor (6),
    /// CanyonSharkLedge (4), CanyonSharkJut (2.5) and CanyonSharkOver (2).
    /// </summary>
    internal const float CanyonSharkOver = 2f;
    internal const float CanyonSharkWall = 8f;
    internal const float CanyonSharkLedge = 4f;
    internal const float CanyonSharkJut = 2.5f;
    internal const float CanyonSharkDeepFor = 6f;
    internal const float CanyonRopeSegment = 1.5f;
    internal const float CanyonRopeSway = 0.4f;
    internal const float CanyonRopeStipe = 0.3f;
    internal const float AnglerBiteInjury = 0.15f;
    /// <summary>
    /// AnglerBiteReach (2.2) is shorter than AnglerLureReach (3).
    /// </summary>
    internal const float AnglerBiteReach = 2.2f;
    internal const float AnglerLureReach = 3f;
    internal const float AnglerLureCone = 35f;
    internal const float AnglerSnap = 0.35f;
    internal const float AnglerHold = 0.5f;
    internal const float AnglerFlee = 2.5f;
    /// <summary>
    /// AnglerBack is by far the largest angler value, over twenty times AnglerWake.
    /// </summary>
    internal const float AnglerBack = 900f;
    internal const float AnglerWake = 40f;
    internal const float AnglerHover = 3f;
    internal const float AnglerSize = 1.8f;
    internal const float AnglerLight = 3f;
    internal const float AnglerSwing = 0.45f;
    internal const float AnglerSwingPeriod = 1.9f;
    internal const float AnglerStalkLong = 0.42f;
    /// <summary>
    /// AnglerPerPlace equals FishCorners and the private Rim.
    /// </summary>
    internal const int AnglerPerPlace = 8;

    /// <summary>
    /// CanyonTileSize holds 10 steps of CanyonStep, 20 of CanyonFineStep and 5 of CanyonFarStep.
    /// </summary>
    internal const float CanyonTileSize = 40f;
    internal const float CanyonStep = 4f;
    /// <summary>
    /// The Y steps equal their X steps at the base and fine levels, but CanyonFarStepY (16) is
    /// twice CanyonFarStep (8).
    /// </summary>
    internal const float CanyonStepY = 4f;
    internal const float CanyonFineStep = 2f;
    internal const float CanyonFineStepY = 2f;
    /// <summary>
    /// CanyonLedgeGrid equals CanyonStep.
    /// </summary>
    internal const float CanyonLedgeGrid = 4f;
    internal const float CanyonFarStep = 8f;
    internal const float CanyonFarStepY = 16f;
    /// <summary>
    /// CanyonFarOverlap equals CanyonFarStep.
    /// </summary>
    internal const float CanyonFarOverlap = 8f;
    internal const float CanyonFarSink = 0.5f;
    /// <summary>
    /// The private CanyonRangeStep equals CanyonStratum and CanyonFarStepY.
    /// </summary>
    private const float CanyonRangeStep = 16f;
    internal const float CanyonStratum = 16f;
    internal const float CanyonShadeDeep = 0.68f;
    private const float CanyonFar = 100f;
    internal const float CanyonBlendLift = 3f;
    internal const float CanyonEndCalm = 0.5f;
    /// <summary>
    /// The private CanyonWeld (0.001) is the smallest distance in the canyon group.
    /// </summary>
    private const float CanyonWeld = 0.001f;
    /// <summary>
    /// CanyonCandidatesMore is eight times CanyonCandidates and twice CanyonCandidatesWide.
    /// </summary>
    private const int CanyonCandidates = 24;
    private const int CanyonCandidatesMore = 192;
    private const int CanyonCandidatesWide = 96;
    private const int CanyonSpareSlots = 6;
    private const int CanyonSlotTries = 10;
    internal const float CanyonWallSpan = 150f;
    /// <summary>
    /// The private CanyonBoulderTop sits 1 under CanyonJutTop.
    /// </summary>
    private const float CanyonBoulderTop = 29f;
    /// <summary>
    /// Across the ledge, reach and thickness pairs, the largest thickness (6) stays under the
    /// smallest reach (7.75).
    /// </summary>
    internal const float CanyonLedgeMin = 16f;
    internal const float CanyonLedgeMax = 22f;
    internal const float CanyonReachMin = 7.75f;
    internal const float CanyonReachMax = 9f;
    internal const float CanyonThickMin = 4.5f;
    internal const float CanyonThickMax = 6f;
    /// <summary>
    /// CanyonPorch is four times CanyonPorchIn and CanyonPorchRise, which are both 2.
    /// </summary>
    internal const float CanyonPorch = 8f;
    internal const float CanyonPorchIn = 2f;
    internal const float CanyonLedgeRim = 4.2f;
    internal const float CanyonLedgeWalk = 4f;
    internal const float CanyonLedgeEnd = 4f;
    internal const float CanyonLedgeCell = 3.4f;
    /// <summary>
    /// CanyonLedgeBulge and CanyonLedgeKnob are both 2.5, under CanyonLedgeKeel.
    /// </summary>
    internal const float CanyonLedgeBulge = 2.5f;
    internal const float CanyonLedgeKeel = 4.5f;
    internal const float CanyonLedgeKnob = 2.5f;
    internal const float CanyonPorchRise = 2f;
    internal const float CanyonOverMin = 8f;
    internal const float CanyonOverMax = 10f;
    /// <summary>
    /// CanyonRopeApart and CanyonRopeOut exceed CanyonRopeChannel and CanyonRopeEnd.
    /// CanyonRopeRadius is the smallest of the rope values.
    /// </summary>
    internal const float CanyonRopeApart = 2.6f;
    internal const float CanyonRopeOut = 2.2f;
    internal const float CanyonRopeEnd = 1.6f;
    internal const float CanyonRopeRadius = 0.45f;
    internal const float CanyonRopeChannel = 1.8f;
    internal const float CanyonRopeOver = 1.2f;
    internal const float CanyonRopeLipOver = 1f;
    internal const float CanyonWreckLong = 28f;
    internal const float CanyonWreckReach = 11f;
    internal const float CanyonWreckThick = 5.5f;
    /// <summary>
    /// CanyonWreckPorch is 4 above CanyonPorch.
    /// </summary>
    internal const float CanyonWreckPorch = 12f;
    internal const float CanyonCaveR = 2.6f;
    internal const float CanyonCaveIn = 6f;
    /// <summary>
    /// CanyonChamberRH (6) is above CanyonChamberRV (4.5).
    /// </summary>
    internal const float CanyonChamberRH = 6f;
    internal const float CanyonChamberRV = 4.5f;
    internal const float CanyonChamberFloor = 2.5f;
    internal const float CanyonChamberCover = 5f;
    internal const int CanyonCavesPerWall = 2;
    internal const int CanyonBladdersPerTier = 2;
    /// <summary>
    /// CanyonCaveArchGap is 2 above CanyonCaveGap, and CanyonBladderGap is 4 below it.
    /// </summary>
    internal const float CanyonCaveGap = 16f;
    internal const float CanyonCaveArchGap = 18f;
    internal const float CanyonBladderGap = 12f;
    private const int CanyonTestSeeds = 16;
    private const float CanyonFacetMax = 150f;
    private const int CanyonFacetsOver = 40;
    /// <summary>
    /// GlowFrom and GlowColony are equal. GlowChamberChance (0.8) is more than twice
    /// GlowColonyChance (0.38).
    /// </summary>
    internal const float GlowFrom = 2.5f;
    internal const float GlowColony = 2.5f;
    internal const float GlowColonyChance = 0.38f;
    internal const float GlowChamberChance = 0.8f;
    internal const float GlowPick = 0.3f;
    /// <summary>
    /// GlowMost is seven times GlowLeast.
    /// </summary>
    internal const int GlowLeast = 60;
    internal const int GlowMost = 420;
    /// <summary>
    /// The spot values stay under one, while both halo values exceed it.
    /// </summary>
    internal const float GlowSpotMin = 0.1f;
    internal const float GlowSpotMax = 0.3f;
    internal const float GlowHaloMin = 1.1f;
    internal const float GlowHaloMax = 1.6f;
    internal const float GlowLift = 0.06f;
    internal const float GlowBend = 2.4f;
    internal const int GlowShafts = 3;
    internal const float GlowShaftMin = 4.5f;
    internal const float GlowShaftMax = 6f;
    internal const float GlowShaftPeak = 0.14f;

    /// <summary>
    /// CaveFarBlock is half of Rim.
    /// </summary>
    private const int Rim = 8;
    private const int CaveFarBlock = 4;
    private const float CaveRockUp = 0.78f;
    private const float CaveRockHigh = 2.5f;
    private const float CaveNarrowest = 1.1400001f;
    internal const float StatueKeep = 6f;
    internal const float StatueBand = 0.25f;
    /// <summary>
    /// StatueDeep is the only negative value in the statue group.
    /// </summary>
    internal const float StatueDeep = -0.2f;
    internal const float StatueHigh = 1f;

    /// <summary>
    /// Because this is a const false, any branch that tests it is settled at compile time.
    /// </summary>
    internal const bool CaveAlwaysTest = false;
    /// <summary>
    /// ThreadStatic gives each thread its own copy. With no initializer, it reads false on every
    /// thread until that thread sets it, and a set on one thread is not seen by any other.
    /// </summary>
    [ThreadStatic]
    internal static bool CaveForced;

    /// <summary>
    /// CaveReefChance is about three times CaveIslandChance.
    /// </summary>
    internal const float CaveReefChance = 0.17f;
    internal const float CaveIslandChance = 0.055f;
    internal const int CaveMostPer100 = 2;
    /// <summary>
    /// CaveReefTries is twice CaveTries.
    /// </summary>
    internal const int CaveTries = 160;
    internal const float CaveCanyonRun = 45f;
    internal const float CaveFootOut = 1f;
    internal const float CaveReefOut = 12f;
    internal const float CaveReefHalf = 105f;
    internal const int CaveReefTries = 320;
    internal const float CaveAditIn = 3f;
    internal const float CaveAditLift = 1.5f;
    /// <summary>
    /// CaveFlankRise equals CaveAditLift.
    /// </summary>
    internal const float CaveFlankRise = 1.5f;
    internal const float CaveFlankSteep = 0.6f;
    internal const float CaveDepth = 10f;
    /// <summary>
    /// CaveMouth (2.75) lies inside the 2.4 to 2.9 tube band.
    /// </summary>
    internal const float CaveMouth = 2.75f;
    internal const float CaveTubeMin = 2.4f;
    internal const float CaveTubeMax = 2.9f;
    internal const float CaveCover = 3f;
    internal const float CaveBore = 0.85f;
    internal const float CaveBoreSlack = 0.3f;
    internal const float CaveBoreTop = 2f;
    internal const float CaveBoreStep = 0.5f;
    internal const float CaveRough = 0.3f;
    internal const float CaveBlend = 1.6f;
    internal const float CaveLip = 1f;
    /// <summary>
    /// CaveHoleSafe is half of CaveHole, and CaveHoleFlank lies between them.
    /// </summary>
    internal const float CaveHole = 10f;
    internal const float CaveHoleSafe = 5f;
    internal const float CaveHoleFlank = 7f;
    internal const float CaveFunnelR = 5.5f;
    internal const float CaveFunnelDepth = 1.1f;
    /// <summary>
    /// CaveKeep equals StatueKeep.
    /// </summary>
    internal const float CaveKeep = 6f;
    internal const float CaveFunnelWobble = 0.22f;
    internal const float CaveFunnelBumps = 0.35f;
    /// <summary>
    /// CaveMouthRough is twice CaveFunnelBumps.
    /// </summary>
    internal const float CaveMouthRough = 0.7f;
    internal const float CaveMouthDeep = 3.5f;
    internal const int CaveRocksMin = 4;
    internal const int CaveRocksMax = 6;
    /// <summary>
    /// Each slab value halves the one two steps before it: CaveSlabLong (1.9) is half of CaveSlabAt
    /// (3.8), and CaveSlabHigh (0.65) is half of CaveSlabWide (1.3).
    /// </summary>
    internal const float CaveSlabAt = 3.8f;
    internal const float CaveSlabLong = 1.9f;
    internal const float CaveSlabWide = 1.3f;
    internal const float CaveSlabHigh = 0.65f;
    internal const float CaveRockReach = 5.8f;
    /// <summary>
    /// 0.85 to the fourth power, matching CaveRockShrinks, is about 0.52.
    /// </summary>
    internal const float CaveRockShrink = 0.85f;
    internal const int CaveRockShrinks = 4;
    /// <summary>
    /// CaveRockCut is negative (-0.8).
    /// </summary>
    internal const float CaveRockCut = -0.8f;
    internal const float CaveLift = 2f;
    internal const float CaveLiftDepth = 5f;
    /// <summary>
    /// Four strata of 1.4 make 5.6, just above CaveLiftDepth's 5.
    /// </summary>
    internal const int CaveStrata = 4;
    internal const float CaveStratum = 1.4f;
    internal const float CaveBedFrom = 2.5f;
    internal const float CaveBedSlope = 0.65f;
    /// <summary>
    /// CaveSpillSlope (0.45) is gentler than CaveBedSlope (0.65).
    /// </summary>
    internal const float CaveSpillTo = 3.5f;
    internal const float CaveSpillSlope = 0.45f;
    /// <summary>
    /// CaveDrop and CaveRun are both 4.5, the same as CaveRiserDeep.
    /// </summary>
    internal const float CaveDrop = 4.5f;
    internal const float CaveRun = 4.5f;
    /// <summary>
    /// The route band (90 to 105) far exceeds the trunk, bend and dead-end bands. CaveLastMin to
    /// CaveLastMax (8 to 36) is the widest spread of all.
    /// </summary>
    internal const float CaveRouteMin = 90f;
    internal const float CaveRouteMax = 105f;
    internal const float CaveTrunkMin = 13f;
    internal const float CaveTrunkMax = 17f;
    internal const float CaveBendMin = 10f;
    internal const float CaveBendMax = 14f;
    internal const float CaveDeadMin = 9f;
    internal const float CaveDeadMax = 16f;
    internal const float CaveLastMin = 8f;
    internal const float CaveLastMax = 36f;
    internal const float CaveJitter = 1f;
    internal const int CaveDeadEnds = 2;
    internal const float CaveDescend = 3f;
    /// <summary>
    /// Both the width band and the height band straddle one.
    /// </summary>
    internal const float CaveWideLow = 0.75f;
    internal const float CaveWideHigh = 1.2f;
    internal const float CaveTallLow = 0.8f;
    internal const float CaveTallHigh = 1.25f;
    internal const float CaveWave = 6f;
    internal const float CaveGrottoDepth = 9f;
    internal const float CavePoolBelow = 0.45f;
    /// <summary>
    /// CaveGrottoH is almost twice CaveGrottoV.
    /// </summary>
    internal const float CaveGrottoH = 6f;
    internal const float CaveGrottoV = 3.4f;
    internal const float CaveGrottoLift = 0.8f;
    internal const float CaveRiserDeep = 4.5f;
    internal const float CaveRiserRun = 2.5f;
    internal const float CaveRiserR = 2f;
    internal const float CaveGrottoPocketPad = 0.5f;
    /// <summary>
    /// CaveBagOut (2.6) is above CaveBagApart (1.9).
    /// </summary>
    internal const float CaveBagOut = 2.6f;
    internal const float CaveBagApart = 1.9f;
    internal const float CavePearlOut = 4f;
    internal const float CavePearlChance = 0.5f;
    /// <summary>
    /// The bulb band (3.1 to 3.7) lies above CaveHeadR, CaveHeadLift and CaveHeadPocket.
    /// </summary>
    internal const float CaveHeadR = 1.7f;
    internal const float CaveHeadLift = 0.4f;
    internal const float CaveHeadPocket = 1.4f;
    internal const float CaveBulbMin = 3.1f;
    internal const float CaveBulbMax = 3.7f;
    internal const float CaveHalf = 115f;
    internal const float CaveEndGap = 60f;

    private const float BoreMargin = 0.1f;
    internal const int CaveKeepStride = 9;
    internal const float CaveKeepRim = 1.5f;
    internal const float CaveDecorSink = 2.5f;
    /// <summary>
    /// CoralSolidKinds is two fewer than CoralKinds.
    /// </summary>
    internal const int CoralKinds = 9;
    internal const int CoralSolidKinds = 7;
    /// <summary>
    /// The shade codes run 0 to 3 without gaps, so a value from ShadeLight through ShadeDeep can
    /// index an array of length four.
    /// </summary>
    internal const int ShadeLight = 0;
    internal const int ShadeVivid = 1;
    internal const int ShadeMuted = 2;
    internal const int ShadeDeep = 3;

    internal const float CoralBaseTwo = 0.35f;   // and two sometimes
    internal const float CoralBaseRoom = 1.4f;   // flat around the base
    /// <summary>
    /// CoralBaseSunk (0.45) lies inside the 0.3 to 0.7 rise band.
    /// </summary>
    internal const float CoralBaseRiseMin = 0.3f;
    internal const float CoralBaseRiseMax = 0.7f;
    internal const float CoralBaseSunk = 0.45f;
    internal const int CoralBaseTilt = 5;
    /// <summary>
    /// CoralEmbedSand (0.1) is below CoralEmbedBase (0.15).
    /// </summary>
    internal const float CoralEmbedSand = 0.1f;
    internal const float CoralEmbedBase = 0.15f;
    internal const float CoralRimSlack = 0.4f;
    /// <summary>
    /// ReefSatMax further down (5) sits inside this 3 to 6 band.
    /// </summary>
    internal const int CoralSatMin = 3;
    internal const int CoralSatMax = 6;
    internal const int CoralSceneryMax = 3;
    internal const int CoralSceneryReef = 5;
    internal const float CoralShrinkLeast = 0.6f;
    /// <summary>
    /// CoralOnBaseSlack is exactly a quarter of CoralOnBaseReach.
    /// </summary>
    internal const float CoralOnBaseReach = 0.25f;
    internal const float CoralOnBaseSlack = 0.0625f;
    internal const float BedRise = 0.28f;
    internal const float BedMound = 0.4f;
    internal const float BedMoundReach = 1.5f;
    internal const float BedEdge = 2.5f;
    /// <summary>
    /// BedNoise equals BedPatchScale.
    /// </summary>
    internal const float BedHighFade = 0.5f;
    internal const float BedNoise = 3.5f;
    internal const float BedGrain = 1.7f;
    /// <summary>
    /// The relief scales grow from ReliefCrackScale (4.2) through ReliefRidgeScale (6.5) and
    /// ReliefGullyScale (10) to ReliefBroadScale (13).
    /// </summary>
    internal const float ReliefRidge = 0.95f;
    internal const float ReliefRidgeScale = 6.5f;
    internal const float ReliefBroadScale = 13f;
    internal const float ReliefBommieArea = 22f;
    internal const float ReliefBommieShare = 0.62f;
    internal const float ReliefBommieMin = 1.6f;
    internal const float ReliefBommieMax = 4.4f;
    internal const float ReliefBommieLow = 0.9f;
    internal const float ReliefBommieHigh = 2.6f;
    internal const float ReliefGullyScale = 10f;
    /// <summary>
    /// The gully width and cut (0.19 and 0.92) both exceed the crack values (0.1 and 0.8), and all
    /// four stay under one.
    /// </summary>
    internal const float ReliefGullyWidth = 0.19f;
    internal const float ReliefGullyCut = 0.92f;
    /// <summary>
    /// BedLeast and BedMost bracket BedRise and BedMound.
    /// </summary>
    internal const float BedLeast = 0.06f;
    internal const float ReliefCrackScale = 4.2f;
    internal const float ReliefCrackWidth = 0.1f;
    internal const float ReliefCrackCut = 0.8f;
    internal const float ReliefLedges = 3f;
    internal const float ReliefLedgeBlend = 0.55f;
    internal const float ReliefHeadFlat = 0.6f;
    internal const float CoralSurfaceGap = 1.5f;
    internal const float BedMost = 3.462f;
    internal const int ReefSatMax = 5;
    internal const float CoralCoarse = 1f;
    /// <summary>
    /// ReefGrow is the only value above one among the reef head factors.
    /// </summary>
    internal const float ReefHeadMin = 2f;
    internal const float ReefHeadMax = 3.4f;
    internal const float ReefGrow = 1.3f;
    internal const float ReefBaseShare = 0.4f;
    internal const float ReefFanTwo = 0.5f;
    internal const float ReefSceneryMore = 0.15f;
    internal const float FanBigShare = 0.25f;
    internal const float FanBigMin = 1.8f;
    internal const float FanBigMax = 2.6f;
    internal const float TuftArea = 4f;
    internal const float TuftMin = 0.45f;
    internal const float TuftMax = 0.95f;
    internal const float TuftClear = 0.1f;
    internal const float TuftGroup = 0.55f;
    internal const int TuftGroupMost = 3;
    internal const float TuftGroupReach = 1.4f;
    internal const float TuftGroupScale = 0.8f;
    /// <summary>
    /// LitterArea is three and a half times TuftArea, and LitterClear is half of TuftClear.
    /// </summary>
    internal const float LitterArea = 14f;
    internal const float LitterMin = 0.12f;
    internal const float LitterMax = 0.32f;
    internal const float LitterClear = 0.05f;
    internal const float LitterPale = 0.65f;
    internal const int LitterBone = 10;
    internal const float ReefStarsPerHead = 0.8f;
    internal const float ReefStarClear = 0.25f;
    internal const float ReefStarGap = 1.5f;
    internal const int CoralSwayMax = 6;
    internal const float CoralDeg = 0.017454f;
    /// <summary>
    /// CoralPlateMax is twice CoralPlateMin.
    /// </summary>
    private const float CoralPlateMin = 0.7f;
    private const float CoralPlateMax = 1.4f;
    /// <summary>
    /// BedPatchBare and BedFleckBare are the only negative Bed values.
    /// </summary>
    internal const float BedPatchScale = 3.5f;
    internal const float BedPatchNeighbour = 0.3f;
    internal const float BedPatchBare = -0.45f;
    internal const float BedStep = 1f;
    internal const float BedTuck = 0.12f;
    internal const int BedFine = 3;
    internal const float BedBump = 0.08f;
    internal const float BedBumpScale = 1.2f;
    internal const float BedSwell = 0.07f;
    internal const float BedSwellScale = 3f;
    /// <summary>
    /// BedNoduleOne is twice BedNoduleTwo.
    /// </summary>
    internal const float BedNoduleLeast = 0.18f;
    internal const float BedNoduleMost = 0.34f;
    internal const float BedNodule = 0.08f;
    internal const float BedNoduleOne = 0.7f;
    internal const float BedNoduleTwo = 0.35f;
    /// <summary>
    /// BedMottleLow, BedPore, BedGrainLow, BedHollow, BedSeam, BedLow and BedLowRise all fall
    /// between 0.74 and 0.92.
    /// </summary>
    internal const float BedMottleScale = 1.3f;
    internal const float BedMottleLow = 0.8f;
    internal const float BedPoreShare = 0.18f;
    internal const float BedPore = 0.76f;
    internal const float BedGrainLow = 0.92f;
    internal const float BedHollow = 0.84f;
    internal const float BedSeam = 0.74f;
    internal const float BedLow = 0.8f;
    internal const float BedLowRise = 0.9f;
    internal const float BedFleckScale = 1.1f;
    internal const float BedFleckHue = 0.6f;
    internal const float BedFleckBare = -0.72f;
    /// <summary>
    /// Reaching both CoralDrawBudget and CoralTrisBudget at once averages about 387 triangles per
    /// draw (580000 ÷ 1500).
    /// </summary>
    internal const float CoralSolidPer100 = 750f;
    internal const float CoralSceneryPer100 = 270f;
    internal const int CoralDrawBudget = 1500;
    internal const long CoralTrisBudget = 580000L;
    /// <summary>
    /// The group rates run from CrabGroupsPer100 (90) down to CucumberGroupsPer100 (50).
    /// RaysPer100, below them, is 13.
    /// </summary>
    internal const float CucumberGroupsPer100 = 50f;
    internal const float CrabGroupsPer100 = 90f;
    internal const float SnailGroupsPer100 = 76f;
    internal const float HermitGroupsPer100 = 52f;
    internal const float DusterGroupsPer100 = 56f;
    internal const float RaysPer100 = 13f;
    internal const float LandCrabGroupsPer100 = 30f;
    internal const float LandHermitGroupsPer100 = 20f;
    internal const float LandOver = 0.3f;
    internal const float OctopusPer100 = 2.2f;
    internal const float SeahorseForestShare = 0.8f;
    internal const float CritterFootNear = 1.15f;
    internal const float CritterFootFar = 2.1f;
    internal const float CritterUnder = 0.8f;
    internal const float CritterCaveGap = 3f;
    internal const float CritterSteep = 0.25f;
    /// <summary>
    /// RimUnder is twice RimOver.
    /// </summary>
    internal const float RimUnder = 1.2f;
    internal const float RimOver = 0.6f;
    internal const int CritterStops = 8;
    internal const float HorseHoverMin = 0.9f;
    internal const float HorseHoverMax = 2.2f;
    internal const float CucumberHaloMargin = 0.9f;
    internal const float CucumberHaloLift = 0.05f;
    internal const int CaveCucumbersMost = 9;
    internal const float CaveCucumberReach = 1.3f;
    private const uint CritterSalt = 50199u;
    internal const int CritterKinds = 8;
    /// <summary>
    /// TideHigh is exactly twice TideLow.
    /// </summary>
    internal const float TideLow = 6.25f;
    internal const float TideHigh = 12.5f;
    internal const float FloorY = 0.5f;
    internal const float FloorWave = 0.6f;
    internal const float FloorSideSink = 2f;
    internal const float RippleLength = 14f;
    internal const float RippleHeight = 0.5f;
    /// <summary>
    /// CalderaDepth plus BelowCaldera (53.5 + 9.375) is 62.875, exactly ArrivalRise.
    /// </summary>
    internal const float CalderaDepth = 53.5f;
    internal const float BelowCaldera = 9.375f;
    internal const float ArrivalRise = 62.875f;
    /// <summary>
    /// FrontZ is negative, while RampFrom and BasinFrom are positive.
    /// </summary>
    internal const float FrontZ = -24f;
    internal const float RampFrom = 15f;
    internal const float BasinFrom = 165f;
    /// <summary>
    /// LipHalf times LipSideShare (90 × 0.6) is 54, the value of BoxIntoApron.
    /// </summary>
    internal const float LipHalf = 90f;
    internal const float LipSideShare = 0.6f;
    internal const float BoxFront = 85f;
    /// <summary>
    /// ApronFront equals the private GroundZ0, and ApronEnd lies 340 beyond it.
    /// </summary>
    internal const float ApronFront = -104f;
    internal const float ApronBlend = 40f;
    internal const float ApronEnd = 236f;
    internal const float EndRise = 22f;
    internal const float ApronLift = 0.5f;
    internal const float BoxIntoApron = 54f;
    /// <summary>
    /// FieldHalf is the largest half-extent, and the side fog band (100 to 155) lies inside it.
    /// </summary>
    internal const float FieldHalf = 200f;
    internal const float SideFogFrom = 100f;
    internal const float SideFogEnd = 155f;
    internal const float IslandHalf = 150f;
    internal const float CliffSlopeShare = 0.25f;
    internal const float CliffSliceKeep = 4.25f;
    /// <summary>
    /// LargeArea is about 2.4 times SmallArea, and the large band (15 to 30) does not overlap the
    /// small band (5 to 11).
    /// </summary>
    internal const float LargeArea = 12500f;
    internal const float SmallArea = 5250f;
    internal const float LargeMin = 15f;
    internal const float LargeMax = 30f;
    internal const float SmallMin = 5f;
    internal const float SmallMax = 11f;
    internal const float TopMin = 6.75f;
    internal const float TopMax = 24f;
    internal const float IslandEndGap = 30f;
    internal const float IslandEndKeep = 4f;
    internal const float RestOverTide = 3f;
    internal const float RestSway = 30f;
    internal const float RestRadius = 14f;
    internal const float StartAhead = 56f;
    internal const float StartAbove = 0f;
    private static ChainInstance _placesOf;
    private static bool _placesBuild;
    internal const float FogMargin = 60f;
    /// <summary>
    /// The private Bucket is a power of two.
    /// </summary>
    private const float Bucket = 64f;
    /// <summary>
    /// DolphinHalf lies between OpenHalf (100) and FishHalf (130).
    /// </summary>
    internal const float DolphinChance = 0.5f;
    internal const float DolphinHalf = 120f;
    /// <summary>
    /// DolphinDeep and DolphinNeck are equal.
    /// </summary>
    internal const float DolphinDeep = 0.75f;
    internal const float DolphinNeck = 0.75f;
    internal const float DolphinNeckCost = 4f;
    internal const float DolphinCell = 8f;
    internal const float DolphinProbe = 2.5f;
    internal const float DolphinLane = 75f;
    internal const float DolphinStep = 2f;
    internal const int DolphinPhases = 10;
    /// <summary>
    /// The calm band (2.8 to 4.2) lies below the sprint band (8 to 10). The calm time band (8 to
    /// 16) lies above the sprint time band (5 to 9) at both ends.
    /// </summary>
    internal const float DolphinCalmMin = 2.8f;
    internal const float DolphinCalmMax = 4.2f;
    internal const float DolphinSprintMin = 8f;
    internal const float DolphinSprintMax = 10f;
    internal const float DolphinCalmForMin = 8f;
    internal const float DolphinCalmForMax = 16f;
    internal const float DolphinSprintForMin = 5f;
    internal const float DolphinSprintForMax = 9f;
    internal const float DolphinSprintChance = 0.6f;
    internal const float DolphinRamp = 1.8f;
    internal const float DolphinArc = 2.2f;
    internal const float DolphinArcLength = 20f;
    internal const float DolphinTop = 0.15f;
    internal const float DolphinBand = 1.1f;
    internal const float DolphinDive = 2.4f;
    /// <summary>
    /// DolphinOverGround and DolphinIceUnder are both 0.8, matching FishUnderIce.
    /// </summary>
    internal const float DolphinOverGround = 0.8f;
    internal const float DolphinIceUnder = 0.8f;
    /// <summary>
    /// DolphinJumpDeep (3) is above DolphinJumpDip (1.6) and DolphinJumpHigh (1.3).
    /// </summary>
    internal const float DolphinJumpChance = 0.65f;
    internal const float DolphinJumpEvery = 24f;
    internal const float DolphinJumpLength = 7.5f;
    internal const float DolphinJumpHigh = 1.3f;
    internal const float DolphinJumpDip = 1.6f;
    internal const float DolphinJumpDeep = 3f;
    internal const float DolphinBridgeClear = 6f;
    internal const float DolphinSize = 0.8f;
    internal const float DolphinFinTop = 0.34f;
    internal const float DolphinRadius = 4f;
    internal const float DolphinCircleFor = 7f;
    internal const float DolphinApproach = 9f;
    internal const float DolphinGroupRadius = 12f;
    internal const float DolphinCircleSpeed = 7.1807833f;
    /// <summary>
    /// DolphinStayMax is twice DolphinStayMin, and DolphinFleeFor equals DolphinCircleFor.
    /// </summary>
    internal const float DolphinStayMin = 60f;
    internal const float DolphinStayMax = 120f;
    internal const float DolphinFleeFor = 7f;
    /// <summary>
    /// DolphinFleeSpeed equals DolphinSprintMin.
    /// </summary>
    internal const float DolphinFleeSpeed = 8f;
    internal const float DolphinFleeDive = 3f;
    internal const float DolphinBless = 6f;
    internal const float DolphinBlessHigh = 4f;
    private const uint DolphinSalt = 53279u;
    /// <summary>
    /// The Kit values are distinct powers of two from 1 to 128. Any mix of them combines with |
    /// into a single mask of at most 255 and can be tested with &amp;, and KitGroups equals their
    /// count.
    /// </summary>
    internal const int KitRocks = 1;
    internal const int KitBasalt = 2;
    internal const int KitClusters = 4;
    internal const int KitUrchins = 8;
    internal const int KitBushes = 16;
    internal const int KitPalms = 32;
    internal const int KitDrift = 64;
    internal const int KitGrass = 128;
    internal const int KitGroups = 8;
    internal const int KitLeast = 3;
    internal const int KitMost = 5;
    internal const float KitBoost = 2f;
    internal const float KitDriftWeight = 0.35f;
    internal const float KitDryOver = 1.5f;
    internal const float KitRadius = 12f;
    internal const float GroveEvery = 200f;
    internal const float GroveRadius = 18f;
    internal const float GroveCampChance = 0.5f;
    /// <summary>
    /// CastawayEvery equals CreekEvery.
    /// </summary>
    internal const float CastawayEvery = 250f;
    internal const float CastawayMin = 15f;
    internal const float CastawayMax = 24f;
    internal const float CastawayBagSide = 3f;
    internal const float CoveChance = 0.05f;
    internal const float CoveRadius = 16f;
    internal const int CoveLeast = 2;            // the least and the most a cove roll lays
    internal const int CoveMost = 3;
    internal const float CoveOverTide = 2.5f;
    internal const float CoveSpacing = 2.2f;
    internal const float ReefPer100 = 1f;
    internal const float ReefBandKeep = 2.5f;
    internal const float ReefCell = 8f;
    internal const float ReefRelief = 0.9f;
    internal const float ReefRadius = 10f;
    /// <summary>
    /// MoleHigh is 7 above MoleLow.
    /// </summary>
    internal const float MoleLow = 9.5f;
    internal const float MoleHigh = 16.5f;
    internal const float ArchPer100 = 0.6f;
    internal const float ArchGround = 9.25f;
    internal const float ArchKeep = 10f;
    internal const float SerpentPer100 = 1f;
    internal const float SerpentGapMin = 24f;
    internal const float SerpentGapMax = 50f;
    internal const float SerpentCommon = 0.3f;
    internal const int SerpentLeast = 3;
    internal const int SerpentMost = 4;
    internal const float TropicShare = 0.5f;
    internal const float TropicLink = 8f;
    internal const float JungleStep = 2.3f;
    internal const float JungleShare = 0.55f;
    internal const float JungleOver = 1f;
    internal const float JungleSteep = 0.85f;
    internal const int JungleMost = 180;
    internal const float JungleKeep = 3f;
    /// <summary>
    /// JunglePalmFrom and JunglePalmTo are adjacent ints.
    /// </summary>
    internal const int JunglePalmFrom = 7;
    internal const int JunglePalmTo = 8;
    internal const float CampKeep = 4.5f;
    internal const float ShelterKeep = 5f;
    internal const float CapybaraKeep = 2.5f;
    /// <summary>
    /// GreenBuried equals JungleGreen.
    /// </summary>
    internal const float GreenRise = 0.5f;
    internal const float GreenWander = 1.4f;
    internal const float GreenBuried = 0.6f;
    internal const float JungleGreen = 0.6f;
    /// <summary>
    /// At the top end, 7 groups of 6 eels make 42. At the bottom, 4 groups of 3 make 12.
    /// </summary>
    internal const float EelGroupsLeast = 4f;
    internal const float EelGroupsMost = 7f;
    internal const int EelsLeast = 3;
    internal const int EelsMost = 6;
    internal const float EelLengthMin = 1f;
    internal const float EelLengthMax = 1.4f;
    internal const float EelTiltMin = 0.12f;
    internal const float EelTiltMax = 0.38f;
    /// <summary>
    /// EelTiltShade equals EelTiltMin.
    /// </summary>
    internal const float EelTiltShade = 0.12f;
    internal const float EelFootNear = 1.45f;
    internal const float EelFootFar = 2.2f;
    internal const float EelSpread = 0.9f;
    internal const float EelGap = 0.35f;
    internal const float EelGroupGap = 16f;
    internal const float EelSideMost = 92f;
    internal const float EelShadeShare = 0.35f;
    internal const float EelHover = 0.08f;
    internal const float EelUnder = 0.6f;
    private const uint EelSalt = 60949u;
    /// <summary>
    /// The two home codes are 0 and 1.
    /// </summary>
    internal const int EelHomeRock = 0;
    internal const int EelHomeShade = 1;
    internal const float DamGapMin = 25f;
    internal const float DamGapMax = 60f;
    internal const float DamShare = 0.3f;
    internal const int DamPerIsland = 2;
    /// <summary>
    /// DamCrestHigh is exactly twice DamCrestLow, and DamBowMax is twice DamBowMin.
    /// </summary>
    internal const float DamCrestLow = 1.0625f;
    internal const float DamCrestHigh = 2.125f;
    internal const float DamHalfMin = 1.75f;
    internal const float DamHalfMax = 2.75f;
    internal const float DamFlank = 7f;
    internal const float DamBowMin = 0.12f;
    internal const float DamBowMax = 0.24f;
    internal const float DamBowLeast = 4f;
    internal const float DamWave = 2.2f;
    internal const float DamWaveLength = 21f;
    internal const float DamRipple = 0.7f;
    internal const float DamRippleLength = 6.5f;
    internal const float DamInto = 0.6f;
    private const float DamStep = 2f;
    /// <summary>
    /// RefugeOverHigh is twice RefugeOverLow.
    /// </summary>
    internal const float RefugeMin = 4f;
    internal const float RefugeMax = 5.5f;
    internal const float RefugeOverLow = 1.5f;
    internal const float RefugeOverHigh = 3f;
    internal const int WreckBigParts = 4;
    internal const float WreckBigChance = 0.1f;
    internal const int WreckLeast = 6;
    internal const int WreckMost = 10;
    internal const float SizeStep = 0.6f;
    private const float WreckRestClear = 8f;
    /// <summary>
    /// WreckFrom and WreckTo add to one, so each lies 0.12 from its end of the 0 to 1 range.
    /// </summary>
    internal const float WreckFrom = 0.12f;
    internal const float WreckTo = 0.88f;
    internal const float WreckBowMin = 40f;
    internal const float WreckBowMax = 110f;
    internal const float RefugeUnder = 2f;
    internal const float WreckMarkScale = 1.9f;
    /// <summary>
    /// WreckSinkMax is twice WreckSinkMin.
    /// </summary>
    internal const float WreckSinkMin = 0.35f;
    internal const float WreckSinkMax = 0.7f;
    /// <summary>
    /// TreasurePer100 is twice TreasureFloorPer100.
    /// </summary>
    internal const float TreasurePer100 = 2f;
    internal const float TreasureFloorPer100 = 1f;
    internal const float TreasureFloorClear = 40f;
    internal const float OpenHalf = 100f;
    internal const float BridgeMin = 18f;
    internal const float BridgeMax = 45f;
    internal const float BridgeOver = 2f;
    internal const float BridgeEvery = 140f;
    /// <summary>
    /// BridgePerIsland and BridgeRestLinks are both 2.
    /// </summary>
    internal const int BridgePerIsland = 2;
    internal const int BridgeRestLinks = 2;
    internal const float BridgeSagMin = 1.5f;
    internal const float BridgeSagMax = 4f;
    internal const float BridgeDry = 1f;
    internal const float BridgeClear = 0.6f;
    internal const float DriftPer100 = 4f;
    internal const float DriftIslandClear = 10f;
    internal const float DriftDamClear = 4f;
    internal const float DriftSpacing = 120f;
    private const float DamIslandClear = 3f;
    private const float DamDamClear = 2f;
    /// <summary>
    /// The find codes run 0 to 5 without gaps, and FindKinds is 6, one past the last, so FindKinds
    /// can size an array indexed by them.
    /// </summary>
    internal const int FindAnchor = 0;
    internal const int FindBarrels = 1;
    internal const int FindNet = 2;
    internal const int FindClam = 3;
    internal const int FindBank = 4;
    internal const int FindBottle = 5;
    internal const int FindKinds = 6;
    internal const float AnchorPer100 = 1f;
    internal const float BarrelGroupsLeast = 2f;
    internal const float BarrelGroupsMost = 4f;
    internal const float NetsLeast = 1f;
    internal const float NetsMost = 2f;
    /// <summary>
    /// ClamBankPer100 and BottlePer100 below are both 0.5.
    /// </summary>
    internal const float OverhangsLeast = 3f;
    internal const float OverhangsMost = 5f;
    internal const float GiantClamsLeast = 4f;
    internal const float GiantClamsMost = 6f;
    internal const float ClamBankPer100 = 0.5f;
    internal const float BottlePer100 = 0.5f;
    internal const float PearlChance = 0.4f;
    /// <summary>
    /// As a share of DollarPer100's 45, DollarShoreShare's 0.6 comes to 27.
    /// </summary>
    internal const float DollarPer100 = 45f;
    internal const float DollarShoreShare = 0.6f;
    internal const int DollarMost = 4;
    internal const float FindTopUnder = 0.8f;
    /// <summary>
    /// AnchorKeep and AnchorTall are equal.
    /// </summary>
    internal const float AnchorKeep = 2.4f;
    internal const float AnchorTall = 2.4f;
    internal const float AnchorFoot = 2.2f;
    /// <summary>
    /// At ChainStep 0.5, ChainLeast's 8 steps span 4 and ChainMost's 24 span 12.
    /// </summary>
    internal const float ChainStep = 0.5f;
    internal const int ChainLeast = 8;
    internal const int ChainMost = 24;
    internal const float BarrelKeepMin = 2.2f;
    internal const float BarrelKeepMax = 3f;
    internal const float BarrelTall = 1.6f;
    internal const int BarrelPiecesLeast = 2;
    internal const int BarrelPiecesMost = 5;
    internal const float BarrelWreckShare = 0.6f;
    /// <summary>
    /// BarrelWreckFar is 13 beyond BarrelWreckNear.
    /// </summary>
    internal const float BarrelWreckNear = 9f;
    internal const float BarrelWreckFar = 22f;
    internal const float NetKeep = 2.6f;
    internal const float NetTall = 2.8f;
    internal const float NetShoreShare = 0.5f;
    internal const float OverhangLongMin = 3f;
    internal const float OverhangLongMax = 4.5f;
    internal const float OverhangWideMin = 2f;
    internal const float OverhangWideMax = 3f;
    internal const float OverhangClearMin = 1.3f;
    internal const float OverhangClearMax = 1.9f;
    internal const float OverhangThick = 0.8f;
    /// <summary>
    /// OverhangPost equals OverhangClearMin.
    /// </summary>
    internal const float OverhangPost = 1.3f;
    internal const float OverhangShoreShare = 0.5f;
    internal const float ClamWideMin = 0.85f;
    internal const float ClamWideMax = 1.2f;
    internal const float ClamKeepGap = 0.5f;
    internal const float ClamTall = 1.6f;
    internal const float ClamReefShare = 0.6f;
    internal const float ClamBankMin = 2f;
    internal const float ClamBankMax = 3.2f;
    internal const float BottleKeep = 0.6f;
    /// <summary>
    /// LootShoreShare and ClamSnapShare are both 0.5.
    /// </summary>
    internal const float LootShoreShare = 0.5f;
    internal const float ClamSnapShare = 0.5f;
    internal const float JellySwarmsLeast = 5f;
    internal const float JellySwarmsMost = 8f;
    internal const float JellyHellTimes = 2.25f;
    internal const int JellyBellsLeast = 15;
    internal const int JellyBellsMost = 40;
    internal const float JellyPatchMin = 2.5f;
    internal const float JellyPatchMax = 4.5f;
    internal const float JellyBellGap = 0.45f;
    internal const float JellyRoamMin = 6f;
    internal const float JellyRoamMax = 14f;
    internal const float JellyDrift = 0.3f;
    internal const float JellySwirlMin = 0.03f;
    internal const float JellySwirlMax = 0.07f;
    internal const float JellyHalf = 85f;
    internal const float JellyDeep = 3f;
    /// <summary>
    /// The jelly bell and tail bands are a third of the blue values.
    /// </summary>
    internal const float JellyBellMin = 0.16f;
    internal const float JellyBellMax = 0.26f;
    internal const float JellyTailMin = 1f;
    internal const float JellyTailMax = 2f;
    internal const float JellyRing = 0.12f;
    internal const float BellRingFit = 0.75f;
    /// <summary>
    /// JellyUnder equals JellyRing.
    /// </summary>
    internal const float JellyUnder = 0.12f;
    internal const float JellyBob = 0.06f;
    internal const float JellyIceUnder = 0.8f;
    internal const float JellyBeat = 2.4f;
    internal const float JellySway = 0.9f;
    /// <summary>
    /// JellyReach and JellyAbove are equal, and JellyBelow matches BlueBelow.
    /// </summary>
    internal const float JellyReach = 0.35f;
    internal const float JellyAbove = 0.35f;
    internal const float JellyBelow = 0.2f;
    internal const int JellyStingLeast = 3;
    internal const int JellyStingMost = 5;
    /// <summary>
    /// JellyHeat equals CanyonColdAmount.
    /// </summary>
    internal const float JellyHeat = 0.05f;
    internal const float JellyCooldown = 4f;
    internal const int JellyStuckMost = 30;
    internal const float JellyPullFor = 1.5f;
    internal const float JellyLookDown = 20f;
    internal const int JellyTries = 16;
    internal const float JellySample = 2.5f;
    private const uint JellySalt = 32273u;
    internal const float CreekEvery = 250f;
    internal const int CreekLeast = 2;
    internal const float CreekHalfMin = 4f;
    internal const float CreekHalfMax = 6.5f;
    internal const float CreekDepthMin = 1f;
    internal const float CreekDepthMax = 2f;
    internal const float CreekBank = 0.55f;
    internal const float CreekBankWidth = 7f;
    internal const float CreekMeanderMin = 16f;
    internal const float CreekMeanderMax = 30f;
    /// <summary>
    /// The wave band (80 to 120) lies far above the meander band (16 to 30).
    /// </summary>
    internal const float CreekWaveMin = 80f;
    internal const float CreekWaveMax = 120f;
    internal const float ReliefFade = 40f;
    internal const float MegaLength = 45f;
    internal const float MegaHeight = 0.35f;
    /// <summary>
    /// ScourWidth is twice PieceScourWidth.
    /// </summary>
    internal const float ScourWidth = 6f;
    internal const float ScourDepth = 0.8f;
    internal const float PieceScour = 0.5f;
    internal const float PieceScourRing = 4.5f;
    internal const float PieceScourWidth = 3f;
    internal const float PoolPer100 = 4f;
    internal const float PoolShare = 0.13f;
    internal const float PoolMax = 3.2f;
    internal const float PoolLeast = 2f;
    internal const float PoolDepth = 0.7f;
    internal const float FloorHalf = 140f;
    internal const float FloorEndGap = 20f;
    internal const float FloorOpenRise = 1.8f;
    internal const float CoralMin = 1.6f;
    internal const float CoralMax = 3f;
    internal const int CoralColours = 12;
    internal const float CoralReefPer100 = 4f;
    internal const float ReefMin = 15f;
    internal const float ReefMax = 26f;
    internal const int ReefLobesMin = 4;
    internal const int ReefLobesMax = 6;
    internal const float ReefWobble = 0.25f;
    internal const float ReefWobbleScale = 9f;
    internal const float ReefFill = 17f;
    internal const int ReefLeast = 8;
    internal const int ReefHeadsMost = 90;
    internal const float ReefHeadGap = 0.2f;
    internal const float ReefPack = 0.96f;
    internal const float ReefShoreNear = 0.35f;
    internal const float ReefShoreFar = 0.8f;
    internal const int ReefClustersLeast = 3;
    internal const int ReefClustersMost = 6;
    internal const float ReefClusterWarp = 4f;
    internal const float ReefKeepBase = 0.6f;
    internal const float LoosePer100 = 2f;
    internal const float LooseReefGap = 10f;
    internal const float CoralShoreShare = 0.5f;
    internal const float ShoreNear = 3f;
    internal const float ShoreFar = 18f;
    /// <summary>
    /// CoralTop is above RuinTop and GardenTop, and MeadowTop (10.5) is well above all three.
    /// </summary>
    internal const float CoralTop = 4.6f;
    internal const float GardenTop = 3.6f;
    internal const float RuinTop = 4.2f;
    internal const float GardenPer100 = 6f;
    internal const float GardenMin = 12f;
    internal const float GardenMax = 20f;
    internal const float RuinPer100 = 0.75f;
    internal const float RuinKeep = 7f;
    internal const int RuinParts = 3;
    internal const float MeadowPer100 = 30f;
    internal const float MeadowShoreShare = 0.4f;
    internal const float MeadowMin = 9f;
    internal const float MeadowMax = 17f;
    internal const float MeadowTop = 10.5f;
    internal const float MeadowPitch = 2.2f;
    internal const int MeadowMost = 220;
    internal const float BankPer100 = 27f;
    internal const float BankMin = 2.5f;
    internal const float BankMax = 4.5f;
    internal const int BankLeast = 25;
    internal const int BankMost = 50;
    /// <summary>
    /// KelpShoreShare and KelpCreekShare are both 0.35, which together make 0.7.
    /// </summary>
    internal const float KelpPer100 = 54f;
    internal const float KelpShoreShare = 0.35f;
    internal const float KelpCreekShare = 0.35f;
    internal const float KelpMin = 7f;
    internal const float KelpMax = 20f;
    internal const int KelpTiers = 4;
    internal const float KelpSpacing = 1f;
    internal const int KelpClumpsLeast = 5;
    internal const int KelpClumpsMost = 90;
    /// <summary>
    /// KelpBladeTrisFar is 16 under KelpBladeTrisNear.
    /// </summary>
    internal const int KelpBladeTrisNear = 40;
    internal const int KelpBladeTrisFar = 24;
    internal const float SpringPer100 = 10f;
    internal const float SpringSpacing = 6f;
    internal const float SpringNearShare = 0.7f;
    /// <summary>
    /// StarPer100 equals ScatterPer100.
    /// </summary>
    internal const float StarPer100 = 210f;
    internal const float StarNearShare = 0.55f;
    internal const float StarShoreShare = 0.3f;
    internal const int StarColours = 5;
    internal const float StarLeast = 180f;
    internal const float ScatterPer100 = 210f;
    internal const float ScatterShoreShare = 0.7f;
    internal const float NestHeadShare = 0.3f;
    internal const float NestPoolShare = 0.5f;
    internal const float NestPer100 = 14f;
    internal const float SkullChance = 0.6f;
    internal const int SkullMost = 2;
    internal const float SkullNear = 1.6f;
    internal const float SkullFar = 2.4f;
    internal const int DebrisLeast = 8;
    internal const int DebrisMost = 15;
    internal const float DebrisNear = 4f;
    internal const float DebrisFar = 14f;
    internal const float DebrisScaleMin = 0.4f;
    internal const float DebrisScaleMax = 0.7f;
    /// <summary>
    /// The nest codes run 0 to 2 without gaps.
    /// </summary>
    internal const int NestCoral = 0;
    internal const int NestGarden = 1;
    internal const int NestPool = 2;
    private const float DecorCell = 32f;
    /// <summary>
    /// DecorDrawBudget (3600) is the largest draw budget, above the coral (1500), kelp (1400) and
    /// growth (420) budgets.
    /// </summary>
    internal const int DecorDrawBudget = 3600;
    /// <summary>
    /// AnemoneFour (0.2) is a third of AnemoneThree (0.6).
    /// </summary>
    internal const float AnemoneFour = 0.2f;
    internal const float AnemoneThree = 0.6f;
    internal const float AnemonesPerHead = 2.8f;
    internal const float MeadowLand = 0.3f;
    /// <summary>
    /// Reaching both kelp budgets at once averages about 129 triangles per draw (180000 ÷ 1400).
    /// </summary>
    internal const int KelpDrawBudget = 1400;
    internal const long KelpTrisBudget = 180000L;
    /// <summary>
    /// If grid points sit at the start plus index times pitch, 47 points from -184 reach 184 (-184
    /// + 46 × 8), and 44 points from -104 reach 240 (-104 + 43 × 8).
    /// </summary>
    private const float GroundX0 = -184f;
    private const float GroundZ0 = -104f;
    private const float GroundPitch = 8f;
    private const int GroundNx = 47;
    private const int GroundNz = 44;
    /// <summary>
    /// GroundNone is private and negative.
    /// </summary>
    private const float GroundNone = -60f;
    /// <summary>
    /// The island kind shares, DuneShare through SkerryShare (0.12, 0.12, 0.08, 0.06, 0.14, 0.06,
    /// 0.08), add up to 0.66.
    /// </summary>
    internal const float DuneShare = 0.12f;
    internal const float TwoLevelShare = 0.12f;
    internal const float OrganShare = 0.08f;
    internal const float LagoonShare = 0.06f;
    internal const int LagoonMost = 1;
    internal const float SandbarShare = 0.14f;
    internal const float StackShare = 0.06f;
    internal const float SkerryShare = 0.08f;
    internal const float SmallDryMax = 20f;
    internal const float BarMin = 6f;
    internal const float BarMax = 9f;
    internal const float BarLongMin = 1.2f;
    internal const float BarLongMax = 2f;
    internal const float BarBow = 0.6f;
    internal const float BarRipple = 13f;
    internal const float StackMin = 9.5f;
    internal const float StackMax = 11f;
    internal const float StackWallMin = 6f;
    internal const float StackWallMax = 8f;
    internal const float StackTopMin = 20f;
    internal const float StackTopMax = 25f;
    internal const float StackLuggage = 0.5f;
    internal const float OrganMin = 26f;
    internal const float OrganMax = 32f;
    internal const float OrganTread = 9f;
    internal const float OrganRiser = 1.5f;
    internal const float OrganCliff = 5f;
    /// <summary>
    /// LagoonGapCos is below one.
    /// </summary>
    internal const float LagoonMin = 24f;
    internal const float LagoonMax = 30f;
    internal const float LagoonRingMin = 13f;
    internal const float LagoonRingMax = 16f;
    internal const float LagoonFlank = 6f;
    internal const float LagoonGapCos = 0.86f;
    internal const float TwoLevelMin = 15f;
    internal const float TwoLevelMax = 23f;
    internal const float LobeOffMin = 1.4f;
    internal const float LobeOffMax = 1.55f;
    internal const float LobeShareMin = 0.65f;
    internal const float LobeShareMax = 0.85f;
    internal const float SecondLobe = 0.5f;
    internal const float DuneWaveMin = 20f;
    internal const float DuneWaveMax = 26f;
    internal const float DuneHeight = 0.1f;
    internal const float DuneLee = 0.45f;

    internal const int SkerryLeast = 3;
    internal const int SkerryMost = 5;
    internal const float SkerryMin = 6f;
    internal const float SkerryMax = 7.5f;
    internal const float SkerrySpreadMin = 12f;
    internal const float SkerrySpreadMax = 17f;
    internal const float SkerryGap = 0.9f;
    /// <summary>
    /// FlankPlateSeam is more than twice FlankPlateSeamLow.
    /// </summary>
    internal const float ShapeRockRise = 1f;
    internal const float FlankPlateSeam = 0.75f;
    internal const float FlankPlateSeamLow = 0.35f;
    private const int ShoreRays = 12;
    private const float ShoreStep = 2f;
    /// <summary>
    /// SquidLoopShrink (0.06) is above FishLoopShrink (0.045).
    /// </summary>
    internal const float SquidsPer100 = 6f;
    internal const float SquidLoopMin = 6f;
    internal const float SquidLoopMax = 15f;
    internal const float SquidLoopShrink = 0.06f;
    internal const float SquidSide = 1f;
    internal const float SquidSpeed = 0.8f;
    internal const float SquidPulseMin = 1.8f;
    internal const float SquidPulseMax = 3f;
    internal const float SquidSurge = 0.75f;
    /// <summary>
    /// SquidOverGround equals FishOverGround.
    /// </summary>
    internal const float SquidOverGround = 0.6f;
    internal const float SquidUnderTop = 0.5f;
    internal const float SquidBody = 0.1f;
    /// <summary>
    /// SquidStations equals FishStations.
    /// </summary>
    internal const int SquidStations = 32;
    internal const int SquidRerolls = 12;
    /// <summary>
    /// SquidSalt is private and distinct from the other six salts.
    /// </summary>
    private const uint SquidSalt = 23581u;
}
