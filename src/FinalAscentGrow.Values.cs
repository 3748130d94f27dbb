// The numeric constants and colours of FinalAscentGrow, by chain. A value the callers fix (a comment, a
// self-test, a twin line of a left-out piece, a row it stands in) says where it comes from; one marked
// "guess" is only the plainest value that keeps the callers' arithmetic sensible.
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // ---- Shared by every chain: numbers and colours ----
        internal const float HullTeeReach = 0.01f; // a small tolerance: 0.01 in the twin colour test of FinalAscentGrow.AlpineEnds.cs
        internal const float NudgeRise = 20f; // between 10 and 30 in TonguePush
        internal const int TerrainLayer = 20; // the game's "Terrain" layer (FinalAscentGapFill falls back to 20; the self-test expects AlpineShoulderCount(100, 298) = 20)
        internal const float LandmarkOver = 150f; // 150 in the twin colour test of FinalAscentGrow.AlpineEnds.cs
        internal const float FloorHigh = 220f; // guess: above the 170 m floor
        internal const float ChainTolerance = 0.05f; // guess: metres
        internal const uint FlankSalt = 20897u; // guess: any distinct salt
        internal const uint ShellSalt = 20913u; // guess: any distinct salt
        internal const uint ColourSalt = 20945u; // guess: any distinct salt
        internal const uint WanderSalt = 20961u; // guess: any distinct salt
        internal const uint OctaveSalt = 20977u; // guess: any distinct salt
        internal const uint SeracSalt = 20993u; // guess: any distinct salt
        internal const int Cap = 100; // guess: the flat and descent self-tests want at least 86

        // ---- The rest tongue (a ledge grown out of a wall): numbers and colours ----
        internal const float TongueLoose = 1000f; // the test walls' top: the pond depths are read down from 999.85
        internal const int TongueUnder = 13; // the underside runs RestDir(0) to RestDir(12), one edge to the other (0 to 180 degrees)
        internal const float TongueProbeStep = 1f; // guess: a probe step in metres
        internal const float TongueOpenUp = 80f; // the Mesa tongue reach: 80 in the twin length check of FinalAscentGrow.TongueSelfCheck.cs
        internal const float TongueShellMost = 35f; // between 25.4 and 50 in the shell list
        internal const float TongueSeatBand = 100f; // guess: metres
        internal const float TongueFlat = 0.86f; // mirrors -0.86 in TongueTopQ
        internal const float TongueSlope = 0.66f; // between 0.72 and 0.6 in RestPostDepths
        internal const float TongueFrontMost = 24f; // guess: at most 24: the length check walks its 68 m loft from TongueFrontMost, and 68 m walks from 24 at most
        internal const int TongueNearFits = 48; // guess: as the later passes

        // ---- Rests: islands, slabs, springs, oases, decor and links: numbers and colours ----
        internal const float RestSpringRimOver = 0.95f; // "the rim peeks 0.95 out over water" in the rest spring self-test
        internal const float RestOasisCapyLeast = 0.7f; // guess: a share and a least ground normal y (about 45 degrees)
        internal const int RestFrom = 400; // between 300 and 500 in every level list
        internal const float RestBeamHeight = 100f; // last of the beam rings 0, 3, 12, 30, 60
        internal const int RestLinkSamples = 24; // "24, -1 becomes 23 and 25 becomes 1" beside the wrap-around
        internal const float RestStatueSink = 0.55f; // 0.55 in the twin clamp of FinalAscentGrow.KilnTypes.cs
        internal const float RestPondDip = 1.2f; // "the dip must reach 1.2 at the centre"
        internal const float RestRoofPondOut = 11f; // the Nadir rest slab built with it is logged as "floating island r 11"
        internal const float RestPondOut = 6f; // guess: the dip is 0 from here; must lie between 3.9 and 9
        internal const int RestStepTemplates = 16; // "RestStepTemplates is 16" (FinalAscentGrow.18.2.cs)
        internal const float RestPondIn = 3f; // guess: the dip is full depth out to here; must lie under 3.9
        internal const float RestClumpInside = 0.92f; // 0.92 in the twin clump size of FinalAscentGrow.19.2.cs
        internal const float RestGlowRadius = 32f; // the list runs 0, ±8, ±16, ±24, then 32 before -32
        internal const float SpringMoundFoot = 1f; // guess: a scale
        internal const float ClampOpenMax = 38f; // the cap landing of a box from 37 to 43 lies one step in, at 38
        internal const float RestSeatRing = 3f; // guess: metres from the camp
        internal const float SpringFloorGlowSize = 2f; // guess: metres
        internal const float RestOasisRimOver = 0.3f; // guess: metres
        internal const float ClampSnapOpenMax = 55f; // guess: above the 40 it is lerped from
        internal const float ClampOpenMin = 26f; // 26 in the twin rest link rule and Ring call (FinalAscentGrow.SteppingStones.cs, .Kiln.2.cs)
        internal const float RestSpringPool = 3.6f; // 3.6 in the twin pond check of FinalAscentGrow.Rest.cs
        internal const float RestSpringReach = 3.6f; // guess: the spring pool
        internal const float SpringMoundTop = 0.34f; // 0.34 in the twin line of FinalAscentGrow.Kiln.2.cs
        internal const float RestRing = 3.4f; // Ringed() sets the other bag 3.4 from the statue and the plan checks both
        internal const float RestRoofPondAlong = 9f; // guess: the spring roof must cover 1.8 times the old 7.2 m disc (9 * 11 >= 93.3) with at most ShelfTries clumps

        // ---- Alpine: numbers and colours ----
        internal const float AlpineColourJitter = 0.07f; // 0.07 in the twin wall-wave line of FinalAscentGrow.SteppingStones.cs
        internal const int AlpineFlankColumns = 12; // AlpineShoulderCount(50, 250) = 12 in the colour test
        internal const float AlpineBandLow = 539f; // guess: the highest foot the storm self-test allows (its low top stays under 555.01 = foot + 16)
        internal const float AlpineBandHigh = AlpineBandLow + 214.5f; // AlpineSquash needs a band 214.5 tall (198.5 / (1 - 0.074592076))
        internal const float AlpineContourLength = 300f; // guess: about one wall's width
        internal const float AlpineFlankFoot = 34f; // guess: mirrors the -34 anchors of the rest link test
        internal const float AlpineRim = 5f; // guess: metres

        // ---- Shore: numbers and colours ----
        internal const float ShoreSquashHigh = 262f; // the 50 % slice test: the Shore band ends at 262, which maps to 262 + ShoreRise(50) = 262 - 142 = 120
        internal const float ShoreSliceHigh = 242f; // "ShoreSliceKeep only when ShoreSliceHigh is 110 + 132" (FinalAscentGrow.ShoreSquash.cs)
        internal const float ShoreStatueShare = 0.58f; // TongueTopQ is symmetric: mirrors -0.58
        internal const float ShoreSliceKeep = 11.5f; // the 50 % slice test: 93.5 + 11.5 + 0.75 * (262 - 242) = 120, so the band meets the 50 % drop of 142
        internal const int ShoreContourPoints = 64; // guess: points
        internal const float ShoreContourLength = 300f; // guess: metres
        internal const float ShoreSquashShare = 0.75f; // "0.75 and ShoreSliceKeep reproduce ShoreSquash" (FinalAscentGrow.ShorePlan.cs)

        // ---- The forests: Tropics and Roots, their giants and shelves: numbers and colours ----
        internal const int GiantFrom = 200; // the altitude levels run GiantFrom, 300, RestFrom, 500
        internal const float TrunkKeep = 0.1f; // RestSpringSquash(100, 0.95, 0.6) bottoms out at 0.1 in the rest self-test
        internal const int ShelfTries = 40; // 40 in the twin Ring call of FinalAscentGrow.KilnTypes.cs; shifts Part past Sub's 8 bits
        internal const float ForestSliceLow = 278f; // "292 equals ForestSliceLow + 14" (FinalAscentGrow.35.cs)
        internal const float ShelfFiveFrom = 0.96f; // mirrors -0.96 in TongueTopQ
        internal const float GardenPitch = 3.2f; // the test matrix columns (3.2, 0, -2.4) and (3.6, 0, 4.8) are 4 and 6 long and at right angles
        internal const float ShelfThreeFrom = 0.76f; // the shelf size shares 50/26/14/6/4 % put it at 0.76
        internal const float TropicsSpan = 250f; // AlpineShoulderCount's example "50 spawns on 250 m give 12" (FinalAscentGrow.AlpineEnds.cs)
        internal const float ForestBandLow = 278f; // guess: the squeezed band of FinalAscentGrow.35.cs starts at ForestSliceLow
        internal const float ForestBandHigh = 292f; // guess: the squeezed band's top (FinalAscentGrow.35.cs)
        internal const float SilhouetteLeast = 1.4f; // guess: the thin lip of the corbel test
        internal const int ShelfMost = 140; // "one per 14 units of height plus one, capped at 140" (FinalAscentGrow.6.cs)
        internal const float GardenGap = 0f; // guess: a noise threshold in -1..1
        internal const float ShelterLean = 55f; // 55 in the twin Ring call of FinalAscentGrow.KilnTypes.cs
        internal const float ShelterLog = 2.8f; // 2.8 in the twin line of FinalAscentGrow.Kiln.2.cs

        // ---- Mesa: numbers and colours ----
        internal const float MesaStatueShare = 0.5f; // guess: a share
        internal const float MesaBandHigh = 700f; // guess: the Mesa cut (FillMesa)
        internal const float MesaBandLow = 520f; // guess: at or under AlpineBandLow, as the storm self-test wants
        internal const float MesaHalfWidth = 150f; // guess: over the 60 m kept on each side
        internal const uint MesaCapSalt = 21041u; // guess: any distinct salt
        internal const uint MesaReliefSalt = 21057u; // guess: any distinct salt
        internal const int MesaProfileColumns = 21; // the key packs 21-bit cells: h at 0, z at 21, x at 42

        // ---- Nadir: numbers and colours ----
        internal const float NadirFloor = 726.1125f; // RestNadirPoint puts the island at 863.8 + growth / 2, which the rest plan test wants at NadirFloor + (NadirWhole + growth) / 2
        internal const float NadirWhole = 275.375f; // the Nadir growth row: -137.6875 at 50 %, 275.375 at 200 %
        internal const float NadirAxisY = 1f; // guess: straight up
        internal const float NadirAxisZ = 0f; // guess: straight up

        // ---- Caldera: numbers and colours ----
        internal const float CalderaRiverFront = 1208.2f; // guess: the Caldera's From
        internal const float CalderaRiverBack = 1500f; // guess: between the river front and the ruins
        internal const float CalderaRuinFront = CalderaRiverFront + 366.6f; // the ambience keeps its share of the 366.6 m from the river front
        internal const float CalderaCut = 1500f; // guess: as CalderaRiverBack
        internal const float CalderaLowTide = 0f; // guess: the lava's local height
        internal const float CalderaSoundPitch = 30f; // guess: metres
        internal const float CalderaFieldFront = 1313f; // guess: where the vine field starts (CalderaFields)
        internal const float CalderaRimFront = 1313f; // guess: as CalderaFieldFront
        internal const float CalderaEruptAt = 1300f; // guess: the eruption spawner's z
        internal const float CalderaCragPitch = 40f; // guess: metres
        internal const float CalderaLavaPitch = 30f; // guess: the pitch of the run example
        internal const float CalderaStatueFront = 1400f; // guess: z
        internal const float CalderaStatueBack = 1450f; // guess: z
        internal const float CalderaRimBack = 1603f; // guess: where the vine field ends (CalderaFields)
        internal const float CalderaHighTide = 6f; // guess: above CalderaLowTide
        internal const int CalderaEruptFront = 1300; // guess: z
        internal const float CalderaEruptBack = 1600f; // guess: z
        internal const float CalderaTripletLow = 1400f; // guess: z
        internal const float CalderaTripletHigh = 1450f; // guess: z

        // ---- Gloom: numbers and colours ----
        internal const float GloomRestRadius = 13f; // 13 in the twin colour test of FinalAscentGrow.AlpineEnds.cs
        internal const float GloomPlaceholderHalf = 352f; // the Tropics growth at 200 % (-176 at 50 %, 704 at 300 %); the giants test wants 1/3/4/6 per TropicsSpan
        internal const float GloomFencePitch = 100f; // guess: the fence piece length (GloomFencePlan's example)
        internal const float GloomCut = 1753f; // guess: the vanilla statue rectangle's far end
        internal const float GloomRestAbove = 4f; // guess: metres over the water
        internal const float GloomWalk = 700f; // "growth 3080 adds 44 to 10 runs" (ratio 4.4) and "+8 per +100 %"
        internal const float GloomStatueLowLength = 248f; // guess: the vanilla rectangle's length
        internal const float GloomSleepOverWater = 2f; // guess: metres
        internal const float GloomStatueLowCentre = 1398f; // guess: the vanilla centre 1629 less the 70 % shrink of 231
        internal const float GloomFrontReach = 10f; // guess: metres
        internal const float GloomPlaceholderY = 1f; // guess: metres

        // ---- Kiln: numbers and colours ----
        internal const float KilnStep = 365f; // four steps make the 1460 of the Kiln self-test, within 0.5 of the Kiln's Whole 364.7
        internal const float KilnRimInner = 70f; // 70 in the twin Ring and Noise calls of FinalAscentGrow.KilnTypes.cs
        internal const int KilnStingerY = 900; // guess: under the first Kiln band, 950
        internal const long KilnPillarId = 1L; // guess: an id
        internal const uint KilnReliefSalt = 20929u; // guess: any distinct salt

        // ---- Citadel: numbers and colours ----
        internal const float CitadelDamageCosWide = 0.85f; // guess: cosine of a 32 degree cut
        internal const float CitadelColumnHall = 120f; // 120 in the twin colour test of FinalAscentGrow.AlpineEnds.cs
        internal const float CitadelStep = 405f; // the Citadel zone test: the reverb box (foot below the bands, top above) moves by half the growth, 202.5
        internal const float CitadelShaftReach = 20.7f; // guess: metres
        internal const float CitadelShaftMid = CitadelShaftReach + CitadelShaftSwing; // the middle of the swing range
        internal const int CitadelShaftSwing = 10; // guess: half the swing range up to 40.7 m
        internal const float CitadelDamageCosNarrow = 0.5f; // guess: cosine of a 60 degree cut
        internal const uint CitadelRingSalt = 21009u; // guess: any distinct salt
        internal const uint CitadelFeatureSalt = 21025u; // guess: any distinct salt

        // ---- The flat islands, canyons and caves: numbers and colours ----
        internal static readonly Color[] FlatStarColours = { new Color(0.85f, 0.35f, 0.25f), new Color(0.9f, 0.6f, 0.2f), new Color(0.55f, 0.3f, 0.6f) }; // guess
        internal static readonly Color FlatPocketTint = new Color(0.2f, 0.35f, 0.4f); // guess
        internal const int ReefShells = 10; // the key packs id & 1023 below it; 10 + j in the twin of FinalAscentGrow.StairReel.cs
        internal const float FlatApronDecorEnd = 40f; // guess: metres
        internal const int FlatCaveBeamQueue = 3100; // guess: a transparent render queue
        internal static readonly Color FlatSeaGrass = new Color(0.3f, 0.55f, 0.3f); // guess: a sea-grass green
        internal static readonly Color[] FlatCoralColours = { new Color(0.9f, 0.45f, 0.4f), new Color(0.95f, 0.7f, 0.3f), new Color(0.6f, 0.4f, 0.75f) }; // guess
        internal const float FlatCanyonLodFar = 1500f; // the spine z of the twin rest plan test in FinalAscentGrow.RestIslands.cs
        internal static readonly Color[] FlatAnemoneColours = { new Color(0.9f, 0.3f, 0.5f), new Color(0.4f, 0.8f, 0.6f) }; // guess
        internal const float FlatGrowthCull = 180f; // 180 in the twin turn check of FinalAscentGrow.Rest.cs
        internal const float FlatFloorSliceMs = 4f; // guess: a few ms of a frame per slice
        internal const int MoleDolo = 30; // guess: Unity's default cooking options
        internal static readonly Color[] FlatCaveStrata = { new Color(0.35f, 0.32f, 0.3f), new Color(0.3f, 0.28f, 0.27f), new Color(0.25f, 0.24f, 0.23f) }; // guess
        internal static readonly Color FlatKelp = new Color(0.3f, 0.4f, 0.15f);
        internal static readonly Color FlatGlowTint = new Color(0.5f, 0.9f, 0.8f);
        internal const float FlatGreenOutside = 0.5f; // guess: a share
        internal static readonly Color FlatChamberTint = new Color(0.6f, 0.8f, 0.9f);
        internal const float FlatCliffFootZ = 0f; // guess: only logged
        internal const float FlatWhole = 812.5f; // metres per +100 %: the flat Shore length of the size self-test (FinalAscentChain.OffsetPlan.cs)
        internal static readonly Color FlatBladderTint = new Color(0.6f, 0.55f, 0.3f);

        // ---- Coral: numbers and colours ----
        internal const float CoralMute = 0.35f; // 0.35 in the twin serac line of FinalAscentGrow.RibbonGrowth.cs
        internal static readonly Color CoralBone = new Color(0.9f, 0.87f, 0.78f);
        internal const float CoralGainStone = 1.5f; // guess: a gain
        internal static readonly Color CoralSand = new Color(0.82f, 0.76f, 0.6f);
        internal const float CoralLight = 0.3f; // guess: a share

        // ---- Finds on the flats (colours): numbers and colours ----
        internal static readonly Color[] FindWood = { new Color(0.55f, 0.4f, 0.28f), new Color(0.45f, 0.32f, 0.22f) }; // guess: driftwood browns
        internal static readonly Color[] FindSmallClams = { new Color(0.8f, 0.75f, 0.65f), new Color(0.6f, 0.55f, 0.5f) }; // guess
        // Colours of finds, coral and flats, by name (guesses).
        internal static readonly Color FindRust = new Color(0.55f, 0.27f, 0.12f);
        internal static readonly Color[] FindSmallMantles = { new Color(0.3f, 0.5f, 0.7f), new Color(0.6f, 0.3f, 0.6f) }; // guess
        internal static readonly Color[] FindFloats = { new Color(0.95f, 0.4f, 0.1f), new Color(0.95f, 0.95f, 0.9f) }; // guess: float colours, orange and white
        internal static readonly Color FindGlowTint = new Color(0.6f, 0.95f, 0.85f);
        internal static readonly Color FindSnapGlowTint = new Color(0.9f, 0.6f, 0.95f);
        internal static readonly Color FindCork = new Color(0.72f, 0.58f, 0.4f);
        internal static readonly Color FindDollar = new Color(0.88f, 0.85f, 0.75f);
        internal static readonly Color FindDollarPetal = new Color(0.75f, 0.7f, 0.6f);
        internal static readonly Color FindUrchinTest = new Color(0.6f, 0.45f, 0.55f);
        internal static readonly Color FindWoodDark = new Color(0.3f, 0.2f, 0.13f);
        internal static readonly Color FindRope = new Color(0.7f, 0.62f, 0.45f);
        internal static readonly Color FindClamShell = new Color(0.85f, 0.8f, 0.72f);
        internal static readonly Color FindSnapMantle = new Color(0.35f, 0.2f, 0.5f);
        internal static readonly Color FindMantle = new Color(0.2f, 0.45f, 0.6f);

        // ---- Stairs: numbers and colours ----
        internal const float StairCrestWave = 28f; // the Mesa growth z rises 14 per +100 %: 14, 28, 42, 56
        internal const uint StairPitchSalt = 21073u; // guess: any distinct salt
        internal const uint StairLedgeSalt = 21089u; // guess: any distinct salt
        internal const uint StairBreakSalt = 21105u; // guess: any distinct salt
        internal const uint StairCrestSalt = 21121u; // guess: any distinct salt
        internal const uint StairTiltSalt = 21137u; // guess: any distinct salt
    }
}
