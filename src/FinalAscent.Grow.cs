/*
 * Sets up, in one static constructor, every lookup table and shared collection the static
 * FinalAscentGrow class reads. These are scene paths grouped per region, numeric height and length
 * bands, one scaling row per ChainKind, spawner tables for the forest and shore regions, and
 * dictionaries, lists and sets that start out empty. Apart from calls to Long, Dome, MesaOne and
 * FarSteps, the body only assigns literals and named constants, so its whole effect is to give
 * each static field its starting value. The runtime runs it once, before the first use of any
 * static member, and every collection it creates is then one instance shared by all code in the
 * class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// A static constructor takes no arguments and cannot be called directly. The runtime runs
        /// it at most once per application domain, after the static field initializers in every
        /// part of this partial class. If any assignment here throws, the type stays unusable and
        /// each later access to it throws TypeInitializationException. Each dictionary collection
        /// initializer below calls Add, which throws on a repeated key, so every key written in
        /// these initializers must stay unique.
        /// </summary>
        static FinalAscentGrow()
        {
            // Index 0 is Right and index 1 is Left, so any code that picks a side by position
            // depends on this order.
            AlpineSides = new[] { "Right", "Left" };
            // Four variant names, with Default at index 0 and GeyserHell last.
            AlpineVariants = new[] { "Default", "Lava", "Spiky", "GeyserHell" };
            // The " (1)" and " (2)" suffixes are part of each name, including the space before the
            // bracket, so each entry must match its object's name character for character.
            AlpineQuads = new[] { "Misc/Quad", "Misc/Quad (1)", "Misc/Quad (2)" };
            // Mixes one literal name with the NadirWreckLine constant, the same constant that
            // GloomSleepKeep lists further down.
            AlpineRootTops = new[] { "Snow_Campfire", NadirWreckLine };
            // Starts empty and has the same key and value types as Ledges near the end of the
            // constructor.
            AlpineLedgesMore = new Dictionary<int, StairLedges>();
            // A 14-by-2 rectangular array indexed as [row, column], with GetLength(0) equal to 14.
            // Down the rows the first column rises from -76.9 to 190.4 while the second falls from
            // 1169.1 to 996.6. The first step, for example, moves by (23.9, -2.0), and the steps
            // in the middle rows are larger, such as (17.7, -28.3) between 25.1 and 42.8.
            AlpineTestXz = new float[,] {
                { -76.9f, 1169.1f }, { -53f, 1167.1f }, { -22.5f, 1165.5f }, { -3.3f, 1163.3f }, { 7.1f, 1158.9f }, { 12.6f, 1149.9f }, { 25.1f, 1123.2f },
                { 42.8f, 1094.9f }, { 68.6f, 1060.4f }, { 101.1f, 1030.1f }, { 130.1f, 1013.3f }, { 157.7f, 1003.6f }, { 181.7f, 998.1f }, { 190.4f, 996.6f } };
            // Its z of 1208.2 is the same number as the From value of both the Caldera and Gloom
            // rows in Rows below.
            AlpineCampAt = new Vector3(0f, 861.8f, 1208.2f);
            // Maps a Transform to a list of GameObjects. It starts empty, and each key can own a
            // list of any length, including zero.
            Colliders = new Dictionary<Transform, List<GameObject>>();

            // Twelve paths, part named constants and part literals; every literal begins with
            // "Volcano/". The set holds both "Volcano/EruptionSpawner/Stop" here and
            // "Volcano/EruptionSpawner/Start" in CalderaFrontSet, so the two spawner children fall
            // into different sets.
            CalderaBackSet = new[] { KilnConePath, KilnSegmentPath, "Volcano/Volcano_Campfire", "Volcano/Respawn_Kiln", KilnDayZonePath,
                "Volcano/Caldera_Segment/Entrance/LavaTemple", "Volcano/Caldera_Segment/Entrance/CampfireSpawner_Volcano",
                "Volcano/Caldera_Segment/Entrance/Boxes", KilnFallsPath, KilnSmokePath,
                "Volcano/Caldera_Segment/Ambience/Volcano Ambience (2)", "Volcano/EruptionSpawner/Stop" };
            // Built only from five named path constants, with no literals.
            CalderaStretchSet = new[] { CalderaRiverPath, CalderaZonePath, CalderaAshPath, CalderaBubblesPath, CalderaEruptionPath };
            // Thirteen paths: CalderaPostPath followed by twelve literals under "Volcano/".
            // "Rocks/small" and "Rocks/Small" differ only in letter case and are kept as two
            // separate entries. Likewise "Condor" and "Condor (1)" differ only by the suffix.
            CalderaFrontSet = new[] { CalderaPostPath, "Volcano/HelperObjects", "Volcano/EruptionSpawner/Start",
                "Volcano/Caldera_Segment/Rocks/Beach", "Volcano/Caldera_Segment/Rocks/Big", "Volcano/Caldera_Segment/Rocks/Big (1)",
                "Volcano/Caldera_Segment/Rocks/small", "Volcano/Caldera_Segment/Rocks/Small", "Volcano/Caldera_Segment/CULL_LAVAFIELD",
                "Volcano/Caldera_Segment/Entrance/CULLER", "Volcano/Caldera_Segment/Removers", "Volcano/Caldera_Segment/Condor",
                "Volcano/Caldera_Segment/Condor (1)" };
            // Each CalderaField pairs a path with two ascending bounds and an integer. Middle,
            // Pillars, Bridges and Platforms share 1316.4 to 1791.4, a span of 475. Tall (1287.7
            // to 1637.7) and UltraTall (1347.1 to 1697.1) each span 350. LuggageSpawner (1), Eggs
            // and CalderaLuggagePath share 1318.6 to 1618.6, a span of 300, and CalderaLinkVines
            // spans 290, from 1313 to 1603. The integers fall from 500 for Middle to 3 for
            // UltraTall and LuggageSpawner (1).
            CalderaFields = new[] {
                new CalderaField("Volcano/Caldera_Segment/Rocks/Middle", 1316.4f, 1791.4f, 500),
                new CalderaField("Volcano/Caldera_Segment/Rocks/Pillars", 1316.4f, 1791.4f, 300),
                new CalderaField("Volcano/Caldera_Segment/Rocks/Bridges", 1316.4f, 1791.4f, 30),
                new CalderaField("Volcano/Caldera_Segment/Rocks/Platforms", 1316.4f, 1791.4f, 10),
                new CalderaField("Volcano/Caldera_Segment/Rocks/Tall", 1287.7f, 1637.7f, 15),
                new CalderaField("Volcano/Caldera_Segment/Rocks/UltraTall", 1347.1f, 1697.1f, 3),
                new CalderaField("Volcano/Caldera_Segment/Rocks/LuggageSpawner (1)", 1318.6f, 1618.6f, 3),
                new CalderaField(CalderaLinkVines, 1313f, 1603f, 70),
                new CalderaField("Volcano/Caldera_Segment/Props/Eggs", 1318.6f, 1618.6f, 4),
                new CalderaField(CalderaLuggagePath, 1318.6f, 1618.6f, 5) };
            // Every entry is also a CalderaFields path. UltraTall and Eggs are written out again
            // as literals while CalderaLinkVines shares the constant, so a rename must change both
            // copies of each literal to keep them equal.
            CalderaSignatures = new[] { "Volcano/Caldera_Segment/Rocks/UltraTall", CalderaLinkVines, "Volcano/Caldera_Segment/Props/Eggs" };
            // Both paths are CalderaFields entries from the widest band, 1316.4 to 1791.4. Their
            // integers there are 500 and 10.
            CalderaLowFields = new[] { "Volcano/Caldera_Segment/Rocks/Middle", "Volcano/Caldera_Segment/Rocks/Platforms" };
            // Maps a GameObject to a list of PropSpawner and int pairs. Because each value is a
            // list of pairs rather than a dictionary, one spawner may appear more than once in the
            // same list, and insertion order is kept.
            CalderaTiles = new Dictionary<GameObject, List<KeyValuePair<PropSpawner, int>>>();

            // Two object names; Central Tower comes first.
            CitadelStackers = new[] { "Central Tower", "Floors" };
            // A 2D point with components 7 and 2092.5.
            CitadelAxis = new Vector2(7f, 2092.5f);
            // Eight names, two of which differ only by the " (1)" suffix: "Floor Small" and "Floor
            // Small (1)".
            CitadelWallLines = new[] { "posts", "Lamps", "Loose Bricks", "Ladders", "Floor", "Floor Small", "Floor Small (1)", "Rubble Chunk" };
            // Read by index together with CitadelCourseHigh. Index 0 spans 990.55 to 1011.1, a
            // height of 20.55, and index 1 spans 1024.9 to 1039.9, a height of 15. All four
            // numbers reappear in CitadelBands.
            CitadelCourseLow = new[] { 990.55f, 1024.9f };
            // Each entry is larger than the CitadelCourseLow value at the same index, so the pairs
            // form two non-overlapping ranges.
            CitadelCourseHigh = new[] { 1011.1f, 1039.9f };
            // Nine lows, paired by index with CitadelFeatureHigh. The first four are evenly spaced
            // about 12.76 apart (904.86, 917.63, 930.39, 943.15). The next four step about 12.54
            // (1061.19 to 1098.81). The ninth, 801.78, sits below them all, so the array is not
            // sorted.
            CitadelFeatureLow = new[] { 904.86f, 917.63f, 930.39f, 943.15f, 1061.19f, 1073.73f, 1086.27f, 1098.81f, 801.78f };
            // Each high exceeds its paired low by between about 4.2 and 5.6. For example, index 0
            // gives 910.5 − 904.86 = 5.64, and index 8 gives 806 − 801.78 = 4.22.
            CitadelFeatureHigh = new[] { 910.5f, 922.83f, 935.11f, 947.88f, 1066.35f, 1078.4f, 1090.94f, 1103.65f, 806f };
            // cos(k × 11.25°) for k = 0 to 7. For example, k = 2 gives cos 22.5° = 0.9238795 and k
            // = 4 gives cos 45° = 0.70710677. The table stops at 78.75°, so 90° is not included.
            CitadelTurnCos = new[] { 1f, 0.98078525f, 0.9238795f, 0.8314696f, 0.70710677f, 0.55557024f, 0.38268343f, 0.19509032f };
            // sin(k × 11.25°) for the same k. Since sin θ = cos(90° − θ), CitadelTurnSin[k] equals
            // CitadelTurnCos[8 − k] for k = 1 to 7; for instance, Sin[1] and Cos[7] are both
            // 0.19509032. Index 0 gives the pair (1, 0).
            CitadelTurnSin = new[] { 0f, 0.19509032f, 0.38268343f, 0.55557024f, 0.70710677f, 0.8314696f, 0.9238795f, 0.98078525f };

            // A row with Axis None and an empty Growth map. Every other PlanRow member is left at
            // its default value, and no ChainKind key in Rows refers to it.
            FixedRow = new PlanRow { Axis = ScaleAxis.None, Growth = new Dictionary<int, Vector3>() };
            // One PlanRow per ChainKind, ten in all. Caldera and Gloom scale along Length and the
            // rest along Height, and only Shore, Tropics, Roots and Alpine set Stairs. For Shore,
            // Tropics, Roots, Alpine and Mesa, the y offset at keys 50, 300 and 500 equals (k −
            // 100) / 100 times a per-row step. Shore's step is 284, so key 50 gives −0.5 × 284 =
            // −142 and key 500 gives 4 × 284 = 1136. The Long calls fit the same rule: 75 goes
            // with −0.25 × 751 = −187.75, and 70 goes with −0.3 × 770 = −231.
            Rows = new Dictionary<ChainKind, PlanRow> {
                { ChainKind.Shore, new PlanRow { Axis = ScaleAxis.Height, Whole = 285.3f, From = 0f, MinutesPer100 = 3f, PropsPer100 = 1700, ViewsPer100 = 90, PackKbPer100 = 80,
                    Stairs = new StairShape { Pitch = 100f, LeanShare = 0.125f, PitchJitter = 0.3f, LedgeJitter = 0.3f, LedgeMin = 10f, Rise = 4f, Round = 5f, Crest = 6f, Tilt = 3f, Break = 18f },
                    Growth = new Dictionary<int, Vector3> { { 50, new Vector3(0f, -142f, 0f) }, { GiantFrom, new Vector3(0f, 284f, 82.5f) },
                        { 300, new Vector3(0f, 568f, 165f) }, { RestFrom, new Vector3(0f, 852f, 247.5f) }, { 500, new Vector3(0f, 1136f, 330f) } } } },
                { ChainKind.Tropics, new PlanRow { Axis = ScaleAxis.Height, Whole = 353.9f, From = 211.1f, MinutesPer100 = 10f, PropsPer100 = 5456, ViewsPer100 = 103, PackKbPer100 = 373,
                    Stairs = new StairShape { Pitch = TongueSeatBand, LeanShare = TrunkKeep, PitchJitter = 0.3f, LedgeJitter = 0.35f, LedgeMin = 14f, Rise = 4f, Round = 6f, Crest = 7f, Tilt = 3f, Break = NudgeRise },
                    Growth = new Dictionary<int, Vector3> { { 50, new Vector3(0f, -176f, 0f) }, { GiantFrom, new Vector3(0f, GloomPlaceholderHalf, 110f) },
                        { 300, new Vector3(0f, 704f, 195.5f) }, { RestFrom, new Vector3(0f, 1056f, 280.5f) }, { 500, new Vector3(0f, 1408f, 366f) } } } },
                { ChainKind.Roots, new PlanRow { Axis = ScaleAxis.Height, Whole = 353.5f, From = 211.1f, MinutesPer100 = 10f, PropsPer100 = 4878, ViewsPer100 = 90, PackKbPer100 = 333,
                    Stairs = new StairShape { Pitch = CitadelColumnHall, LeanShare = 0.12f, PitchJitter = 0.25f, LedgeJitter = 0.3f, LedgeMin = AlpineFlankFoot, Rise = 5f, Round = 7f, Crest = 8f, Tilt = TongueProbeStep, Break = 16f, BreakWidthMax = RestBeamHeight },
                    Growth = new Dictionary<int, Vector3> { { 50, new Vector3(0f, -176f, 0f) }, { GiantFrom, new Vector3(0f, GloomPlaceholderHalf, 183f) },
                        { 300, new Vector3(0f, 704f, 366.5f) }, { RestFrom, new Vector3(0f, 1056f, 549.75f) }, { 500, new Vector3(0f, 1408f, 733f) } } } },
                { ChainKind.Alpine, new PlanRow { Axis = ScaleAxis.Height, Whole = 397f, From = 466.5f, MinutesPer100 = 10f, PropsPer100 = 1610, ViewsPer100 = 320, PackKbPer100 = 116,
                    Stairs = new StairShape { Pitch = 100f, LeanShare = 0.06f, PitchJitter = 0.25f, LedgeJitter = 0.3f, LedgeMin = 9f, Rise = 2.5f, Round = TongueProbeStep, Crest = 3f, Tilt = 2f, Break = 10f, BreakWidthMax = TongueOpenUp },
                    Growth = new Dictionary<int, Vector3> { { 50, new Vector3(0f, -198.5f, 0f) }, { GiantFrom, new Vector3(0f, 397f, 76f) },
                        { 300, new Vector3(0f, 794f, 152f) }, { RestFrom, new Vector3(0f, 1191f, 228f) }, { 500, new Vector3(0f, 1588f, 304f) } } } },
                { ChainKind.Mesa, new PlanRow { Axis = ScaleAxis.Height, Whole = 382f, From = 485f, MinutesPer100 = 10f, PropsPer100 = 2910, ViewsPer100 = 292, PackKbPer100 = 155,
                    Growth = new Dictionary<int, Vector3> { { 50, new Vector3(0f, -191f, 53f) }, { GiantFrom, new Vector3(0f, 382f, 14f) },
                        { 300, new Vector3(0f, 764f, StairCrestWave) }, { RestFrom, new Vector3(0f, 1146f, 42f) }, { 500, new Vector3(0f, 1528f, 56f) } } } },
                { ChainKind.Nadir, new PlanRow { Axis = ScaleAxis.Height, Whole = NadirWhole, From = NadirFloor, MinutesPer100 = 12f, PropsPer100 = 3233, ViewsPer100 = 231, PackKbPer100 = 260,
                    Growth = new Dictionary<int, Vector3> { { 50, new Vector3(0f, -137.6875f, -94.625f) }, { GiantFrom, new Vector3(0f, 275.375f, 189.125f) },
                        { 300, new Vector3(0f, 550.8125f, 378.3125f) }, { RestFrom, new Vector3(0f, 826.1875f, 567.375f) }, { 500, new Vector3(0f, 1101.625f, 756.625f) } } } },
                { ChainKind.Caldera, new PlanRow { Axis = ScaleAxis.Length, Whole = 751.1f, From = 1208.2f, MinutesPer100 = 8f, PropsPer100 = 1490, ViewsPer100 = 211, PackKbPer100 = 102,
                    Growth = Long(75, -187.75f, 751f, 1502f, 2253f, 3004f) } },
                { ChainKind.Gloom, new PlanRow { Axis = ScaleAxis.Length, Whole = 770.4f, From = 1208.2f, MinutesPer100 = 8f, PropsPer100 = 3540, ViewsPer100 = 131, PackKbPer100 = 244,
                    Growth = Long(70, -231f, 770f, 1540f, 2310f, 3080f) } },
                { ChainKind.Kiln, new PlanRow { Axis = ScaleAxis.Height, Whole = 364.7f, From = 823f, MinutesPer100 = 12f, PropsPer100 = 640, ViewsPer100 = 17, PackKbPer100 = 45,
                    Growth = Dome(KilnStep) } },
                { ChainKind.Citadel, new PlanRow { Axis = ScaleAxis.Height, Whole = CitadelStep, From = 777.8f, MinutesPer100 = 12f, PropsPer100 = 2750, ViewsPer100 = 770, PackKbPer100 = 145,
                    Growth = Dome(CitadelStep) } } };
            // Starts empty. Its key type matches Rows, but no entries are added here.
            Specs = new Dictionary<ChainKind, Spec>();
            // Holds all ten kinds that Rows has keys for. As a HashSet it answers membership tests
            // but does not fix an enumeration order.
            OpenKinds = new HashSet<ChainKind> { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa,
                ChainKind.Nadir, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Kiln, ChainKind.Citadel };
            // The same set minus Kiln and Citadel, the two rows whose Growth comes from Dome
            // rather than from a literal map or Long.
            LowOpenKinds = new HashSet<ChainKind> { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa,
                ChainKind.Nadir, ChainKind.Caldera, ChainKind.Gloom };
            // The same ten kinds as OpenKinds, but as an array, so the sequence is fixed: Shore
            // first, Citadel last, in the order the Rows entries are written.
            StampOrder = new[] { ChainKind.Shore, ChainKind.Tropics, ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa,
                ChainKind.Nadir, ChainKind.Caldera, ChainKind.Gloom, ChainKind.Kiln, ChainKind.Citadel };
            // A set of 64-bit values that starts empty. Adding a value twice leaves one copy.
            Grown = new HashSet<long>();
            // Maps each LevelGenStep to a list of LevelGenSteps, while OriginalOf on the next line
            // maps a step to exactly one step. Both start empty.
            TilesOf = new Dictionary<LevelGenStep, List<LevelGenStep>>();
            // A single-valued map, so each key step has at most one recorded partner step.
            OriginalOf = new Dictionary<LevelGenStep, LevelGenStep>();
            // Two ascending values with a gap of 137.
            KilnBands = new[] { 950f, 1087f };
            // Ten ascending heights. They include both CitadelCourseLow/High pairs (990.55 to
            // 1011.1 and 1024.9 to 1039.9). The smallest gap is 1.6, between 1080.4 and 1082, and
            // the largest is 24.2, between 1042.2 and 1066.4.
            CitadelBands = new[] { 981.9f, 990.55f, 1011.1f, 1024.9f, 1039.9f, 1042.2f, 1066.4f, 1073.7f, 1080.4f, 1082f };

            // Slot 0 holds the LandmarkOver constant. Slots 1 to 4 rise in steps of 30, from 180
            // to 270.
            FlankX = new[] { LandmarkOver, 180f, 210f, 240f, 270f };
            // Same layout as FlankX: slot 0 is LandmarkOver, then steps of 45 from 195 to 330. The
            // two arrays share a length of five, so the same index can address both.
            FlankZ = new[] { LandmarkOver, 195f, 240f, 285f, 330f };
            // The single entry is spelled exactly as the variant folder in the Roots.Table paths,
            // "PlateauProps/- Redwood Clearcut Variant/...", including the leading "- ".
            GiantlessRoots = new[] { "- Redwood Clearcut Variant" };
            // Eight unit vectors, 45° apart and counterclockwise from (1, 0). Index 2 is (0, 1)
            // and index 4 is (−1, 0), and each diagonal uses 0.70710677, which is cos 45°.
            Octants = new[] { new Vector2(1f, 0f), new Vector2(0.70710677f, 0.70710677f), new Vector2(0f, 1f), new Vector2(-0.70710677f, 0.70710677f),
                new Vector2(-1f, 0f), new Vector2(-0.70710677f, -0.70710677f), new Vector2(0f, -1f), new Vector2(0.70710677f, -0.70710677f) };
            // Empty at start; maps an int key to one GiantJob.
            GiantJobs = new Dictionary<int, GiantJob>();
            // Empty at start; keyed by int like GiantJobs, with one GiantTally per key.
            GiantTallies = new Dictionary<int, GiantTally>();
            // An empty list of ChainInstance objects; it keeps insertion order and may hold
            // duplicates.
            GiantPlaces = new List<ChainInstance>();
            // Starts at −1 rather than 0. No element count can be negative, so this value stays
            // distinguishable from a count of zero.
            _giantCount = -1;

            // Five paths, each of which also appears in GloomFields: GloomFiresPath,
            // VenusFlyTraps, Early Worm and both SwampLuggage entries.
            GloomRunFields = new[] { GloomFiresPath, "Swamp_Segment/Props/VenusFlyTraps",
                "Swamp_Segment/Props/Early Worm", "Swamp_Segment/Props/SwampLuggageHigh", "Swamp_Segment/Props/SwampLuggageLow" };
            // Nine paths: four Citadel path constants first, then five literals under
            // "Swamp_Segment/". The two Rock_Lil entries differ only by the " (1)" suffix.
            GloomBackParts = new[] { CitadelSegmentPath, CitadelTemplePath, CitadelReverbPath, CitadelMarkerPath,
                "Swamp_Segment/Ramp Out", "Swamp_Segment/Rock_Lil.002", "Swamp_Segment/Rock_Lil.002 (1)",
                "Swamp_Segment/BG Rocks", "Swamp_Segment/Props/Temple Outer Wall" };
            // Two fence paths, with the unsuffixed one at index 0.
            GloomFenceSides = new[] { "Swamp_Segment/Side Fence", "Swamp_Segment/Side Fence (1)" };
            // Twenty-six paths, nearly all under "Swamp_Segment/". The list includes
            // GloomLinkVines and GloomFiresPath as constants. It also contains the Towers, Big
            // Rocks and Temple Chunks paths, which combine a GloomLinkGroups entry with a
            // GloomLinkFamilies name.
            GloomFields = new[] { "Swamp_Segment/Foundation (1)", "Swamp_Segment/basalt",
                "Swamp_Segment/basalt fire decoys", "Swamp_Segment/Rocks/Small Rocks", "Swamp_Segment/Rocks/Towers", "Swamp_Segment/Rocks/Big Rocks",
                "Swamp_Segment/Props/Cattails", "Swamp_Segment/Props/Lilypads", "Swamp_Segment/Props/Reeds",
                "Swamp_Segment/Props/MangroveHuge", "Swamp_Segment/Props/Mangrove", "Swamp_Segment/Props/SignPosts",
                "Swamp_Segment/Props/Frozen Scouts", "Swamp_Segment/Props/LilypadWithFrog", "Swamp_Segment/Props/Cattails glizzy",
                "Swamp_Segment/Props/Temple Chunks", "Swamp_Segment/Props/Early Worm",
                "Swamp_Segment/Props/Fences", GloomLinkVines,
                "Swamp_Segment/Props/SwampLuggageHigh", "Swamp_Segment/Props/SwampLuggageLow",
                GloomFiresPath, "Swamp_Segment/Props/VenusLeaves", "Swamp_Segment/Props/VenusFlyTraps",
                "Swamp_Segment/Side Rocks L", "Swamp_Segment/Side Rocks R" };
            // Four names; the first is the NadirWreckLine constant that AlpineRootTops also uses.
            GloomSleepKeep = new[] { NadirWreckLine, "DebugPlane", "GloomParticles", "GloomAmbience" };
            // Maps each SwampMeshGen to one GloomFloorJob and starts empty.
            GloomFloors = new Dictionary<SwampMeshGen, GloomFloorJob>();
            // A per-Material flag map that starts empty; each Material key stores one bool.
            GloomUvTiles = new Dictionary<Material, bool>();

            // A TreeMesh made with its parameterless constructor. As a separate instance, it is
            // unequal by reference to every other TreeMesh object.
            KilnReadableMark = new TreeMesh();
            // A 2D point with components 3.1 and 2051.
            KilnAxis = new Vector2(3.1f, 2051f);
            // A point with x of 0, y of 884.69 and z of 2047.
            KilnConePivot = new Vector3(0f, 884.69f, 2047f);

            // Both paths are MesaTable keys with the Split role.
            MesaStanding = new[] { "Desert_Segment/Wall/Rocks/Pillars", "Desert_Segment/Wall/Rocks/Bridges" };
            // Thirty-seven interleaved (first, second) pairs in one flat float array, so it has 74
            // entries and pair i sits at indices 2i and 2i + 1. The first value climbs from 459.99
            // to a peak of 842.06 and then falls back to 763.55. The second falls from 1276.66 to
            // 1153.35 and then rises to 1297.53. The last two pairs share that 1297.53.
            MesaProfile = new[] { 459.99f, 1276.66f, 468.45f, 1276.65f, 480.05f, 1276.18f, 486.86f, 1275.52f,
                493.97f, 1274.45f, 501.52f, 1272.99f, 519.09f, 1269.01f, 579.92f, 1254.78f, 614.71f, 1246.64f, 627.07f, 1243.71f, 639.29f, 1240.62f,
                651.24f, 1237.19f, 662.79f, 1233.27f, 673.85f, 1228.72f, 684.51f, 1223.68f, 694.9f, 1218.3f, 705.17f, 1212.74f, 736.9f, 1195.52f,
                762.16f, 1181.7f, 789.39f, 1166.86f, 801.65f, 1160.39f, 813.7f, 1155.28f, 824.48f, 1153.35f, 832.89f, 1156.45f, 838.19f, 1165.8f,
                840.91f, 1180.3f, 841.92f, 1198.22f, 842.06f, 1217.85f, 841.94f, 1237.57f, 841.06f, 1256.03f, 838.69f, 1272.01f, 834.08f, 1284.25f,
                826.76f, 1291.93f, 817.48f, 1295.87f, 807.23f, 1297.33f, 797.05f, 1297.53f, 763.55f, 1297.53f };
            // Maps each Mesa path to one or more MesaRow entries, each holding a role and two
            // bounds. Most keys have one row from MesaOne. LuggageSpawner_Inside and ShroomSpawner
            // each hold three explicit rows, with offsets 0, −229.8 and 229.8 and their own
            // bounds. The Statue row has equal bounds of 796.09. Each CacusHell and DynamiteHell
            // entry repeats the numbers of the same-named parent entry exactly; for example, both
            // Cactus keys use 557.86 to 836.04.
            MesaTable = new Dictionary<string, MesaRow[]> {
                { "Desert_Segment/Wall/Rocks/Edge", MesaOne(MesaRole.Top, 735.36f, 821.15f) },
                { "Desert_Segment/Wall/Props/Light", MesaOne(MesaRole.Top, 838f, 1050f) },
                { "Desert_Segment/Wall/Props/Light (1)", MesaOne(MesaRole.Top, 838f, 1050f) },
                { "Desert_Segment/Wall/Props/Light (2)", MesaOne(MesaRole.Top, 838f, 1050f) },
                { "Desert_Segment/ScoutStatueSpawner_Mesa", MesaOne(MesaRole.Statue, 796.09f, 796.09f) },
                { "Desert_Segment/Wall/Rocks/Big_Overhang", MesaOne(MesaRole.Split, 645.93f, 772.37f) },
                { "Desert_Segment/Wall/Rocks/Pillars", MesaOne(MesaRole.Split, 506.09f, 693.23f) },
                { "Desert_Segment/Wall/Rocks/Bridges", MesaOne(MesaRole.Split, 610.76f, 755.22f) },
                { "Desert_Segment/Wall/Rocks/Shape", MesaOne(MesaRole.Stack, 586.02f, 800.85f) },
                { "Desert_Segment/Wall/Rocks/Mineshafts", MesaOne(MesaRole.Stack, 607.27f, 807.36f) },
                { "Desert_Segment/Wall/Rocks/Tunnels", MesaOne(MesaRole.Stack, 604.39f, 812.38f) },
                { "Desert_Segment/Wall/Rocks/SmallRocks", MesaOne(MesaRole.Stack, 583.93f, 806.35f) },
                { "Desert_Segment/Wall/Props/Cactus", MesaOne(MesaRole.Stack, 557.86f, 836.04f) },
                { "Desert_Segment/Wall/Props/Cactus_Balls", MesaOne(MesaRole.Stack, 551.74f, 834.12f) },
                { "Desert_Segment/Wall/Props/Cactus_Big", MesaOne(MesaRole.Stack, 559.24f, 839.27f) },
                { "Desert_Segment/Wall/Props/Cactus_Big_Dry", MesaOne(MesaRole.Stack, 597.47f, 842.51f) },
                { "Desert_Segment/Wall/Props/CacusHell/Cactus", MesaOne(MesaRole.Stack, 557.86f, 836.04f) },
                { "Desert_Segment/Wall/Props/CacusHell/Cactus_Big", MesaOne(MesaRole.Stack, 559.24f, 839.27f) },
                { "Desert_Segment/Wall/Props/CacusHell/Cactus_Big_Dry", MesaOne(MesaRole.Stack, 597.47f, 842.51f) },
                { "Desert_Segment/Wall/Props/ShittyPiton", MesaOne(MesaRole.Stack, 547.1f, 837.7f) },
                { "Desert_Segment/Wall/Props/ScorpionsHell", MesaOne(MesaRole.Stack, 586f, 846f) },
                { "Desert_Segment/Wall/Props/LuggageSpawner_Outside", MesaOne(MesaRole.Stack, 548.86f, 819.7f) },
                { "Desert_Segment/Wall/Props/LuggageSpawner_Inside", new[] {
                        new MesaRow(MesaRole.Stack, 0f, 541.94f, 818.78f),
                        new MesaRow(MesaRole.Stack, -229.8f, 533.35f, 748.08f),
                        new MesaRow(MesaRole.Stack, 229.8f, 547.98f, 786.51f) } },
                { "Desert_Segment/Wall/Props/Dynamite", MesaOne(MesaRole.Stack, 548.47f, 787.28f) },
                { "Desert_Segment/Wall/Props/Dynamite_Outside", MesaOne(MesaRole.Stack, 550.26f, 799.18f) },
                { "Desert_Segment/Wall/Props/DynamiteHell/Dynamite", MesaOne(MesaRole.Stack, 548.47f, 787.28f) },
                { "Desert_Segment/Wall/Props/DynamiteHell/Dynamite_Outside", MesaOne(MesaRole.Stack, 550.26f, 799.18f) },
                { "Desert_Segment/Wall/Props/Scorpions", MesaOne(MesaRole.Stack, 552.03f, 800.59f) },
                { "Desert_Segment/Wall/Props/ShroomSpawner", new[] {
                        new MesaRow(MesaRole.Stack, 0f, 545.29f, 800.72f),
                        new MesaRow(MesaRole.Stack, -229.8f, 522.94f, 788.02f),
                        new MesaRow(MesaRole.Stack, 229.8f, 539.58f, 814.53f) } } };

            // Three paths under "Default/", and each of them has a group prefix.
            NadirLineGroups = new[] { "Default/Base Rocks", "Default/Trees", "Default/Props" };
            // Eight relative paths, three under "Trees/" and five under "Props/".
            NadirContent = new[] { "Trees/Berry Bush", "Trees/Palms", "Trees/mushrooms", "Props/Backpacks", "Props/Capybaras", "Props/Chess Pieces", "Props/Hands", "Props/Scout statues" };
            // One bare name followed by two "Default/" paths.
            NadirTops = new[] { "Nadir Peak", "Default/Basalt final", "Default/Rock Tower" };

            // Alternates signs while moving outward from the middle: 0, then +1, −1, +2, −2.
            RestPostTurns = new[] { 0, 1, -1, 2, -2 };
            // Three depth values: 0.72, a named constant, and 0.6.
            RestPostDepths = new[] { 0.72f, TongueSlope, 0.6f };
            // An opaque warm colour in RGBA: full red, 0.85 green, 0.35 blue and alpha 1.
            RestGlowTint = new Color(1f, 0.85f, 0.35f, 1f);
            // Two full scene paths that end in the same "Flag_planted_seagull" object under
            // different parents.
            RestFlagPaths = new[] { "Biome_4/Gloom/Temple_Segment/Peak/Flag_planted_seagull", "Biome_4/Caldera/Volcano/Volcano_Segment/Peak_Kiln Variant/Flag_planted_seagull" };
            // Starts empty; maps an int key to an int array, and each array may have any length.
            RestRefused = new Dictionary<int, int[]>();
            // cos of 0° to 90° in 15° steps, seven values. Index 2 is cos 30° = 0.8660254, index 4
            // is cos 60° = 0.5, and index 6 is exactly 0.
            RestCos = new[] { 1f, 0.9659258f, 0.8660254f, 0.7071068f, 0.5f, 0.258819f, 0f };
            // Six fractions that start at 0 and end at 1, with one named constant in slot 2.
            RestRings = new[] { 0f, 0.3f, RestStatueSink, 0.75f, 0.9f, 1f };
            // Another opaque warm RGBA colour, slightly deeper than RestGlowTint: green 0.82 and
            // blue 0.25 against 0.85 and 0.35.
            RestBeamTint = new Color(1f, 0.82f, 0.25f, 1f);
            // Six values rising from 0 through 3, 12, 30 and 60, with the RestBeamHeight constant
            // last.
            RestBeamRings = new[] { 0f, 3f, 12f, 30f, 60f, RestBeamHeight };
            // An empty, ordered list of RestDecorPlan objects.
            RestBuilt = new List<RestDecorPlan>();
            // Empty at start; each int key maps to one RestOasisPose.
            RestOasisPoses = new Dictionary<int, RestOasisPose>();
            // Empty at start; each int key maps to one RestSpringPose.
            RestSpringPoses = new Dictionary<int, RestSpringPose>();
            // Maps a 64-bit key to a Material and starts empty.
            RestCanopyLooks = new Dictionary<long, Material>();
            // Eight shader property names, each written with the leading underscore Unity uses.
            // Material property lookups in Unity match these strings exactly, including case.
            RestLeafColours = new[] { "_BaseColor", "_TopColor", "_TopColorSecondary", "_BottomColor", "_Color", "_Color2", "_Color3", "_Tint" };
            // An empty set of strings; adding the same string twice keeps one copy.
            RestLeafLogged = new HashSet<string>();
            // Each entry pairs a ChainInstance with a second pair of Transform and RestSite. A
            // List keeps the order of insertion and allows the same instance more than once, which
            // a dictionary keyed by ChainInstance would not.
            RestPending = new List<KeyValuePair<ChainInstance, KeyValuePair<Transform, RestSite>>>();
            // Maps a string to a PropSpawner. It uses the default string comparer, which compares
            // ordinally and is case-sensitive.
            NamedRevives = new Dictionary<string, PropSpawner>();

            // The one group path is the parent of every CalderaLinkFamilies name. For example,
            // "Volcano/Caldera_Segment/Rocks" plus "/Pillars" gives a CalderaFields path.
            CalderaLinkGroups = new[] { "Volcano/Caldera_Segment/Rocks" };
            // Five family names, each the last segment of a CalderaFields path under the Rocks
            // group.
            CalderaLinkFamilies = new[] { "Pillars", "Platforms", "Tall", "UltraTall", "Bridges" };
            // Two parent paths. Towers and Big Rocks sit under the first, and Temple Chunks under
            // the second.
            GloomLinkGroups = new[] { "Swamp_Segment/Rocks", "Swamp_Segment/Props" };
            // Four family names. "Walls" does not appear among the GloomFields paths.
            GloomLinkFamilies = new[] { "Towers", "Big Rocks", "Temple Chunks", "Walls" };
            // Both names also appear in CalderaLinkFamilies.
            CalderaStepFamilies = new[] { "Pillars", "Tall" };
            // All three names also appear in GloomLinkFamilies; Temple Chunks is the only one left
            // out.
            GloomStepFamilies = new[] { "Big Rocks", "Walls", "Towers" };
            // Headings in degrees that fan outward from 0 by alternating sign: ±30, ±60, then a
            // constant slot, −90, ±135 and finally 180.
            RestStepHeadings = new[] { 0f, 30f, -30f, 60f, -60f, RestBeamHeight, -90f, 135f, -135f, 180f };
            // Five evenly spaced values from 1 down to −1 in steps of 0.5.
            RestLinkInsets = new[] { 1f, 0.5f, 0f, -0.5f, -1f };

            // Four values: 0, 10, a named constant, and 30.
            TonguePush = new[] { 0f, 10f, NudgeRise, 30f };
            // Five grades. The first float falls 26, 21, 17, 17, 17 and the second falls 6, 4, 3,
            // 2, 1.5. The int is 3, 3, 1, 0, 0, and the flag is true only for the first three.
            TongueGrades = new[] { new TongueGrade(26f, 6f, 3, true), new TongueGrade(21f, 4f, 3, true),
                new TongueGrade(17f, 3f, 1, true), new TongueGrade(17f, 2f, 0, false), new TongueGrade(17f, 1.5f, 0, false) };
            // Eleven positions from −1 to 1, with the negative half given as literals. It pairs by
            // index with TongueTopDrop, so both arrays must keep the same length.
            TongueTopQ = new[] { -1f, -0.96f, -0.86f, -0.58f, -0.29f, 0f, 0.29f, ShoreStatueShare, TongueFlat, ShelfFiveFrom, 1f };
            // Eleven drops, one per TongueTopQ slot. The drop is 1.2 at both ends, 0.45 one slot
            // in from each end, and 0 across the seven middle slots.
            TongueTopDrop = new[] { 1.2f, 0.45f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.45f, 1.2f };
            // Unit vectors at 0°, +30° and −30° from (1, 0). 0.8660254 is cos 30°, and ±0.5 is sin
            // ±30°.
            TongueViewDirs = new[] { new Vector2(1f, 0f), new Vector2(0.8660254f, 0.5f), new Vector2(0.8660254f, -0.5f) };
            // Eleven offsets: 0, then ±8, ±16, ±24, then ±36 and ±48. The step widens from 8 to 12
            // after 24.
            TongueTryX = new[] { 0f, 8f, -8f, 16f, -16f, 24f, -24f, 36f, -36f, 48f, -48f };
            // Seventeen offsets that alternate sign and grow in steps of 8 up to ±64, with one
            // slot given by a named constant.
            TongueTryY = new[] { 0f, 8f, -8f, 16f, -16f, 24f, -24f, RestGlowRadius, -32f, 40f, -40f, 48f, -48f, 56f, -56f, 64f, -64f };
            // Thirteen offsets: 0, then ± pairs in steps of 12 up to ±72.
            TongueFarX = new[] { 0f, 12f, -12f, 24f, -24f, 36f, -36f, 48f, -48f, 60f, -60f, 72f, -72f };
            // Filled by FarSteps with the two arguments 16 and 256.
            TongueFarY = FarSteps(16f, 256f);
            // Five names, each the last segment of a MesaTable key under
            // "Desert_Segment/Wall/Rocks/". In that table, four of them have the Stack role and
            // Big_Overhang has Split.
            TongueShellRocks = new[] { "Shape", "Mineshafts", "Tunnels", "SmallRocks", "Big_Overhang" };
            // Three group names. WallRocks is the form used in the Roots and Shore paths,
            // Rocks_Wall the form in the Tropics paths, and Rocks is the bare form.
            TongueWallRockGroups = new[] { "WallRocks", "Rocks_Wall", "Rocks" };
            // Nine names that are matched as written, with suffixes such as " (1)" included. For
            // example, Foundation occurs after WallRocks/ in both the Roots and Shore tables.
            TongueWallRockSizes = new[] { "Foundation", "Medium", "Small", "Small_Inner", "Small (1)", "Bassalt (1)", "Big (1)", "Cold", "Caves" };
            // Empty at start; each int key maps to one RestTongue.
            TongueBuilt = new Dictionary<int, RestTongue>();
            // Empty at start; each int key maps to an array of Bounds.
            TongueAreas = new Dictionary<int, Bounds[]>();

            // The seven paths are exactly the Foot rows in Roots.Table whose first value is not
            // 1f: six literals below 1 plus LuggageSpawner Platforms, which uses a named constant.
            // Two paths keep a trailing space after "redwoods", and that space is part of the
            // name.
            RootsPlateauOnly = new[] { "PlateauProps/- Cave Mania Variant/Caves (3)", "PlateauProps/- Redwood Clearcut Variant/Spore Shroom Trees (1)",
                "PlateauProps/- Redwood Clearcut Variant/Stumps", "PlateauProps/- Redwoods Default Variant/redwoods ",
                "PlateauProps/- redwoods deep woods Variant/redwoods", "PlateauProps/LuggageSpawner Platforms", "WallProps/Mush Trees (spores)" };
            // The one path is a Body row in Roots.Table. Its first and second values there are
            // 0.11 and 0.113.
            RootsWallBody = new[] { "WallProps/redwoods (1)" };

            // Describes the Roots region: segment, wall, camp and statue paths, a main zone plus
            // two more, two canopy paths, scalar settings, and a SpawnerRow table. ContourLength
            // 390.5 over 182 ContourPoints averages about 2.15 per point. RootsGiantKey is the
            // only Big row in the table. The rows whose last value is float.NaN (Bridges,
            // LuggageSpawner, ErikSpawner, Pillars) are all Foot rows with values 1, 0, 1, 1. Any
            // <, > or == test against NaN is false, so those rows must be checked with
            // float.IsNaN.
            Roots = new ForestLayout
            {
                Kind = ChainKind.Roots,
                Segment = "Roots Segment",
                Wall = "Roots Segment/Wall (1)/WallBottom",
                Camp = "Roots_Campfire",
                CampWall = "Roots_Campfire/WallTop",
                Statue = "Roots Segment/ScoutStatueSpawner_Roots",
                Zone = "WindStorm",
                MoreZones = new[] { "RainStorm", "Roots Segment/SporesParticles" },
                Canopy = new[] { "PlateauProps/- Deep Water variant/TreePlatformBridges (1)", "PlateauProps/Vines" },
                Cut = 346f,
                StatueShare = 0.63f,
                StatueMedian = 435f,
                ContourPoints = 182,
                ContourLength = 390.5f,
                RemapFoot = true,
                Table = new[] {
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/Caves (1)", ForestRole.Foot, 1f, 0f, 0f, 1f, 263f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/Caves (2)", ForestRole.Body, 0.8f, 0.125f, 0.2f, 1f, 325f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/Caves (3)", ForestRole.Foot, 0.75f, 0.013f, 0f, 1f, 344f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/ExploShrooms (1)", ForestRole.Body, 0.6f, 0.362f, 0.12f, 1f, 327f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/Spore Shroom Trees", ForestRole.Body, 0.62f, 0.2f, 0.12f, 1f, 326f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/SporeShrooms (1)", ForestRole.Body, 0.64f, 2.6f, 0.13f, 1f, 318f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/TreePlatformBridges", ForestRole.Foot, 1f, 0f, 0f, 1f, 265f),
                    new SpawnerRow("PlateauProps/- Cave Mania Variant/redwoods ", ForestRole.Body, 0.88f, 0.02f, 0.72f, 1f, 327f),
                    new SpawnerRow("PlateauProps/- Deep Water variant/- redwoods", ForestRole.Body, 0.77f, 0.163f, 0.26f, 1f, 311f),
                    new SpawnerRow("PlateauProps/- Deep Water variant/Bridges (1)", ForestRole.Foot, 1f, 0f, 0f, 1f, 292f),
                    new SpawnerRow("PlateauProps/- Deep Water variant/Spore Shroom Trees (1)", ForestRole.Body, 0.93f, 0.15f, TrunkKeep, 1f, 292f),
                    new SpawnerRow("PlateauProps/- Deep Water variant/TreePlatformBridges (1)", ForestRole.Body, RestOasisCapyLeast, 0.125f, 0f, 1f, 321f),
                    new SpawnerRow("PlateauProps/- Deep Water variant/Waterfalls", ForestRole.Body, 0.62f, 0.087f, 0f, 1f, 341f),
                    new SpawnerRow("PlateauProps/- Redwood Clearcut Variant/Mush Trees (1)", ForestRole.Foot, 1f, 0f, 0.51f, 1f, 266f),
                    new SpawnerRow("PlateauProps/- Redwood Clearcut Variant/Spiders (1)", ForestRole.Body, 0.34f, 0.062f, 0f, 1f, 368f),
                    new SpawnerRow("PlateauProps/- Redwood Clearcut Variant/Spore Shroom Trees (1)", ForestRole.Foot, 0.93f, TrunkKeep, TrunkKeep, 1f, 292f),
                    new SpawnerRow("PlateauProps/- Redwood Clearcut Variant/Stumps", ForestRole.Foot, 0.77f, 0.652f, 0.26f, 1f, 311f),
                    new SpawnerRow("PlateauProps/- Redwoods Default Variant/TreePlatformBridges", ForestRole.Foot, 1f, 0f, 0f, 1f, 277f),
                    new SpawnerRow("PlateauProps/- Redwoods Default Variant/redwoods ", ForestRole.Foot, 0.77f, 0.196f, 0.26f, 1f, 311f),
                    new SpawnerRow("PlateauProps/- redwoods deep woods Variant/TreePlatformBridges (2)", ForestRole.Foot, 1f, 0f, 0f, 1f, 277f),
                    new SpawnerRow("PlateauProps/- redwoods deep woods Variant/redwoods", ForestRole.Foot, 0.87f, 0.45f, 0.5f, 1f, 316f),
                    new SpawnerRow("PlateauProps/Bridges", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("PlateauProps/Connecting Vines", ForestRole.Foot, 1f, 0f, 0.28f, 1f, 261f),
                    new SpawnerRow("PlateauProps/ExploShrooms", ForestRole.Body, 0.57f, 0.229f, AlpineColourJitter, 1f, 340f),
                    new SpawnerRow("PlateauProps/Ferns (1)", ForestRole.Body, MesaStatueShare, 0.888f, 0.3f, 1f, 297f),
                    new SpawnerRow("PlateauProps/Funky Mushrooms", ForestRole.Body, ShelfThreeFrom, 0.646f, 0.26f, 1f, CalderaSoundPitch),
                    new SpawnerRow("PlateauProps/LuggageSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("PlateauProps/LuggageSpawner Platforms", ForestRole.Foot, RestStatueSink, 0.017f, 0f, 1f, 346f),
                    new SpawnerRow("PlateauProps/Mush Trees", ForestRole.Foot, 1f, 0f, 0.51f, 1f, 266f),
                    new SpawnerRow("PlateauProps/Mush Trees (spores) (1)", ForestRole.Foot, 1f, 0.004f, 0.14f, 1f, 265f),
                    new SpawnerRow("PlateauProps/PoisonShrooms", ForestRole.Body, 0.57f, 0.229f, AlpineColourJitter, 1f, 340f),
                    new SpawnerRow("PlateauProps/SporeShrooms", ForestRole.Body, 0.69f, 0.508f, 0.13f, 1f, 326f),
                    new SpawnerRow("PlateauProps/Thorns", ForestRole.Body, ShelfThreeFrom, 0.069f, 0.26f, 1f, CalderaSoundPitch),
                    new SpawnerRow("PlateauProps/Vines", ForestRole.Body, RestOasisCapyLeast, 0.233f, 0.12f, 1f, 318f),
                    new SpawnerRow("PlateauProps/Zombie Spawners", ForestRole.Body, 0.57f, 0.05f, 0.25f, 1f, 370.2f),
                    new SpawnerRow("PlateauProps/base Stumps", ForestRole.Foot, 1f, 0.017f, 0.52f, 1f, 299f),
                    new SpawnerRow("PlateauProps/moss patches", ForestRole.Body, RestOasisCapyLeast, 0.388f, 0.12f, 1f, 318f),
                    new SpawnerRow("PlateauRocks/Connecting rocks", ForestRole.Foot, 1f, 0f, 0.68f, 1f, 239f),
                    new SpawnerRow("PlateauRocks/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("PlateauRocks/Rings", ForestRole.Foot, 1f, 0f, 0.8f, 1f, 243f),
                    new SpawnerRow("PlateauRocks/Rocks (1)", ForestRole.Foot, 1f, 0f, 0.54f, 1f, 264f),
                    new SpawnerRow("PlateauRocks/Small Rocks", ForestRole.Body, 0.75f, 0.979f, 0.29f, 1f, 318f),
                    new SpawnerRow("ShelfShrooms", ForestRole.Body, 0.68f, 0.071f, 0.2f, 1f, 328f),
                    new SpawnerRow("WallProps/Beetles", ForestRole.Body, 0.24f, 0.042f, 0f, 1f, 414f),
                    new SpawnerRow("WallProps/ExploShrooms (1)", ForestRole.Body, 0.34f, 0.475f, 0f, 1f, 383f),
                    new SpawnerRow("WallProps/Ferns", ForestRole.Body, 0.38f, 3.775f, HullTeeReach, 0.98f, 373f),
                    new SpawnerRow("WallProps/Funky Mushrooms (1)", ForestRole.Body, 0.26f, 0.804f, 0f, 1f, 402f),
                    new SpawnerRow("WallProps/LuggageSpawner", ForestRole.Body, 0.28f, 0.092f, 0f, 1f, 389f),
                    new SpawnerRow("WallProps/Mush Trees (1)", ForestRole.Body, 0.23f, 0.25f, 0f, 1f, 408f),
                    new SpawnerRow("WallProps/Mush Trees (spores)", ForestRole.Foot, 0.14f, 0.004f, 0f, 1f, 425f),
                    new SpawnerRow("WallProps/Spiders", ForestRole.Body, 0.34f, 0.062f, 0f, 1f, 368f),
                    new SpawnerRow("WallProps/Spore Shrooms", ForestRole.Body, 0.32f, 0.421f, HullTeeReach, 1f, 392f),
                    new SpawnerRow("WallProps/Vines (1)", ForestRole.Body, 0.16f, 0.221f, 0f, 1f, 392f),
                    new SpawnerRow("WallProps/redwoods (1)", ForestRole.Body, 0.11f, 0.113f, 0f, 1f, 403f),
                    new SpawnerRow("WallRocks/Base Rocks", ForestRole.Foot, 1f, 0.004f, 0.54f, 1f, 264f),
                    new SpawnerRow(RootsGiantKey, ForestRole.Big, 1f, 0f, 0.33f, 1f, 239f),
                    new SpawnerRow("WallRocks/Caves", ForestRole.Body, 0.57f, TrunkKeep, 0.02f, 1f, 332f),
                    new SpawnerRow("WallRocks/Foundation", ForestRole.Body, RestSpringRimOver, 0.156f, 0f, 1f, 314.4f),
                    new SpawnerRow("WallRocks/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("WallRocks/Rings small", ForestRole.Body, 0.5f, 0.108f, 0.17f, 1f, 373f),
                    new SpawnerRow("WallRocks/Roots", ForestRole.Body, 0.5f, 0.069f, 0.08f, 1f, 359.9f),
                    new SpawnerRow("WallRocks/Shelf Shrooms", ForestRole.Body, 0.28f, 0.079f, 0f, CitadelDamageCosWide, 396f),
                    new SpawnerRow("WallRocks/Small", ForestRole.Body, 0.54f, 0.142f, TrunkKeep, 1f, 351f),
                    new SpawnerRow("WallRocks/Small (1)", ForestRole.Body, 0.45f, 0.288f, HullTeeReach, 1f, 361f),
                    new SpawnerRow("Waterfalls/Waterfalls", ForestRole.Body, 0.25f, 0.012f, 0f, 1f, 394f) }
            };

            // A point with x 17.5, y 2.5 and z −377.
            ShoreCrashSite = new Vector3(17.5f, 2.5f, -377f);
            // Shore spawner rows; the first field matches the first segment of every path except
            // "(common)". Foot rows all start with 1. Every Top row is a Small_End row with 0 in
            // the first and third floats and 30 as its int. The numeric last values run from 46 to
            // 77 for Foot rows, 100 to 183 for Body rows and 225 to 231 for Top rows. The groups
            // do not list identical paths; JellyHell, for example, has no BassaltClusters row.
            ShoreRows = new[] {
                new ShoreRow("(common)", "ScoutStatueSpawner_Beach", ShoreClass.Statue, 0.6f, 0.007f, 1, 0f, 1f, 165f),
                new ShoreRow("BlackSand", "BlackSand/PlateauProps/Bushes", ShoreClass.Foot, 1f, 0f, 60, 0.94f, 1f, 66f),
                new ShoreRow("BlackSand", "BlackSand/PlateauProps/Driftwood", ShoreClass.Foot, 1f, 0f, 50, CitadelDamageCosWide, 1f, 49f),
                new ShoreRow("BlackSand", "BlackSand/PlateauProps/LuggageSpawner", ShoreClass.Foot, 1f, 0f, 4, CitadelDamageCosWide, 1f, 50f),
                new ShoreRow("BlackSand", "BlackSand/PlateauProps/Urchins (1)", ShoreClass.Foot, 1f, 0.004f, 30, 0.91f, 1f, TongueOpenUp),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Bridges", ShoreClass.Body, 0.71f, 0.055f, 15, 0.06f, 1f, 122f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Bushes", ShoreClass.Body, 0.72f, 0.348f, 100, 0.16f, 1f, 125f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Jellies", ShoreClass.Body, 0.62f, 0.082f, 25, 0.19f, 1f, 167f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/LuggageSpawner", ShoreClass.Body, ShoreStatueShare, 0.054f, 15, 0.17f, 1f, 173f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Mushroom", ShoreClass.Body, 0.63f, 0.143f, 50, 0.2f, 1f, 156f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Ropes", ShoreClass.Body, 0.75f, 0.079f, AlpineFlankColumns, 0f, 1f, 137f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Trees", ShoreClass.Body, 0.68f, 0.161f, 50, 0.18f, 1f, 132f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Urchins", ShoreClass.Body, 0.68f, 0.386f, 150, 0.21f, 1f, 138f),
                new ShoreRow("BlackSand", "BlackSand/WallProps/Vines", ShoreClass.Body, 0.77f, 0.195f, 70, 0.23f, 1f, 117f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Bassalt (1)", ShoreClass.Body, 0.93f, 1.116f, 600, 0.57f, 1f, 105f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/BassaltClusters (1)", ShoreClass.Foot, 1f, 0f, TerrainLayer, 0.93f, 1f, 49f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Foundation", ShoreClass.Body, 0.88f, 0.157f, ShelfTries, 0.19f, 1f, 111f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Medium", ShoreClass.Body, 0.83f, 0.223f, 45, TrunkKeep, 1f, 110f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Medium_Foot", ShoreClass.Foot, 1f, 0.005f, 45, 0.65f, 1f, 66f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Rings", ShoreClass.Body, 0.82f, 0.025f, 8, 0.27f, 1f, 104f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Small", ShoreClass.Body, 0.61f, 0.688f, 150, 0.02f, 1f, 146f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Small_End", ShoreClass.Top, 0f, 0.014f, 30, 0f, 1f, 227f),
                new ShoreRow("BlackSand", "BlackSand/WallRocks/Small_Inner", ShoreClass.Body, 0.73f, 0.411f, 100, 0.13f, 1f, 127f),
                new ShoreRow("BlueBeach", "BlueBeach/PlateauProps/Bushes", ShoreClass.Foot, 1f, 0f, 60, 0.94f, 1f, 59f),
                new ShoreRow("BlueBeach", "BlueBeach/PlateauProps/LuggageSpawner", ShoreClass.Foot, 1f, 0f, 4, 0.9f, 1f, 52f),
                new ShoreRow("BlueBeach", "BlueBeach/PlateauRocks/Snake (2)", ShoreClass.Foot, 1f, 0f, 5, CitadelDamageCosWide, 1f, 46f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Bridges", ShoreClass.Body, 0.75f, 0.064f, 15, 0f, 0.99f, 119f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Bushes", ShoreClass.Body, 0.67f, 0.447f, 100, 0.14f, 1f, 141f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Jellies", ShoreClass.Body, 0.6f, 0.042f, 10, 0.21f, 1f, 170f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/LuggageSpawner", ShoreClass.Body, 0.77f, 0.033f, AlpineFlankColumns, 0.4f, 1f, 144f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Mushroom", ShoreClass.Body, 0.66f, 0.161f, 50, 0.2f, 0.99f, 147f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Ropes", ShoreClass.Body, 0.75f, 0.078f, AlpineFlankColumns, 0f, 1f, 142f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Trees", ShoreClass.Body, 0.69f, 0.167f, 50, 0.15f, 0.99f, 131f),
                new ShoreRow("BlueBeach", "BlueBeach/WallProps/Urchins", ShoreClass.Body, 0.65f, 0.167f, 50, 0.23f, 0.99f, 153f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Bassalt (1)", ShoreClass.Body, 0.68f, 0.833f, 300, 0.3f, 1f, 154f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/BassaltClusters (1)", ShoreClass.Foot, 1f, 0f, TerrainLayer, ShelfFiveFrom, 1f, 60f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Foundation", ShoreClass.Body, 0.91f, 0.153f, ShelfTries, 0.22f, 1f, 115f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Medium", ShoreClass.Body, TongueFlat, 0.222f, 45, TrunkKeep, 1f, CitadelColumnHall),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Medium_Foot", ShoreClass.Foot, 1f, 0f, 45, 0.91f, 1f, 52f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Rings", ShoreClass.Body, 0.72f, 0.025f, 5, 0.12f, 1f, 133f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Small", ShoreClass.Body, 0.69f, 0.881f, GiantFrom, 0.17f, 1f, 145f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Small_End", ShoreClass.Top, 0f, 0.011f, 30, 0f, 1f, 226f),
                new ShoreRow("BlueBeach", "BlueBeach/WallRocks/Small_Inner", ShoreClass.Body, 0.75f, 0.795f, GiantFrom, 0.15f, 1f, 128f),
                new ShoreRow("Default", "Default/PlateauProps/Bushes", ShoreClass.Foot, 1f, 0.004f, 60, 0.94f, 1f, 50f),
                new ShoreRow("Default", "Default/PlateauProps/Driftwood", ShoreClass.Foot, 1f, 0f, 50, 0.94f, 1f, 53f),
                new ShoreRow("Default", "Default/PlateauProps/LuggageSpawner_Beach", ShoreClass.Foot, 1f, 0f, 4, CitadelDamageCosWide, 1f, 46f),
                new ShoreRow("Default", "Default/WallProps/Bridges", ShoreClass.Body, 0.62f, 0.06f, 15, 0.02f, 1f, 137f),
                new ShoreRow("Default", "Default/WallProps/Bushes", ShoreClass.Body, 0.72f, 0.376f, 100, 0.17f, 1f, 132f),
                new ShoreRow("Default", "Default/WallProps/Jellies", ShoreClass.Body, 0.64f, 0.079f, 25, 0.26f, 1f, 165f),
                new ShoreRow("Default", "Default/WallProps/LuggageSpawner", ShoreClass.Body, 0.77f, 0.031f, AlpineFlankColumns, 0.3f, 1f, 118f),
                new ShoreRow("Default", "Default/WallProps/Mushroom", ShoreClass.Body, 0.63f, 0.147f, 50, 0.24f, 0.99f, 165f),
                new ShoreRow("Default", "Default/WallProps/Ropes", ShoreClass.Body, 0.71f, 0.077f, AlpineFlankColumns, 0f, 1f, 140f),
                new ShoreRow("Default", "Default/WallProps/Trees", ShoreClass.Body, 0.67f, 0.175f, 50, 0.21f, 1f, 153f),
                new ShoreRow("Default", "Default/WallProps/Urchins", ShoreClass.Body, 0.64f, 0.144f, 50, 0.21f, 1f, 156f),
                new ShoreRow("Default", "Default/WallRocks/Bassalt (1)", ShoreClass.Body, RestClumpInside, 0.661f, 300, 0.62f, 1f, 118f),
                new ShoreRow("Default", "Default/WallRocks/BassaltClusters (1)", ShoreClass.Foot, 1f, 0f, TerrainLayer, 0.94f, 1f, 51f),
                new ShoreRow("Default", "Default/WallRocks/Foundation", ShoreClass.Body, 0.82f, 0.203f, ShelfTries, 0.2f, 1f, 133f),
                new ShoreRow("Default", "Default/WallRocks/Medium", ShoreClass.Body, MesaStatueShare, 0.21f, 45, 0.15f, 1f, 124f),
                new ShoreRow("Default", "Default/WallRocks/Medium_Foot", ShoreClass.Foot, 1f, 0.004f, 45, 0.68f, 1f, 68f),
                new ShoreRow("Default", "Default/WallRocks/Rings", ShoreClass.Body, TongueFlat, 0.029f, 8, 0.18f, 1f, 100f),
                new ShoreRow("Default", "Default/WallRocks/Small", ShoreClass.Body, 0.59f, 0.783f, 150, 0.03f, 1f, 154f),
                new ShoreRow("Default", "Default/WallRocks/Small_End", ShoreClass.Top, 0f, 0.018f, 30, 0f, 1f, 226f),
                new ShoreRow("Default", "Default/WallRocks/Small_Inner", ShoreClass.Body, 0.74f, 0.394f, 100, 0.16f, 1f, 131f),
                new ShoreRow("JellyHell", "JellyHell/PlateauProps/Bushes", ShoreClass.Foot, 1f, 0f, 60, RestSpringRimOver, 1f, 52f),
                new ShoreRow("JellyHell", "JellyHell/PlateauProps/Driftwood", ShoreClass.Foot, 1f, 0f, 50, CitadelDamageCosWide, 1f, 53f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Bridges", ShoreClass.Body, 0.62f, 0.08f, 15, 0.02f, 1f, 152f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Bushes", ShoreClass.Body, 0.69f, 0.364f, 100, 0.19f, 1f, 140f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Jellies", ShoreClass.Body, 0.63f, 0.523f, GiantFrom, 0.24f, 0.99f, 161f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/LuggageSpawner", ShoreClass.Body, 0.65f, 0.019f, AlpineFlankColumns, 0.34f, CitadelDamageCosWide, 183f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Mushroom", ShoreClass.Body, 0.65f, 0.128f, 50, 0.23f, 0.99f, 151f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Ropes", ShoreClass.Body, 0.61f, 0.075f, AlpineFlankColumns, 0f, 1f, 151f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Trees", ShoreClass.Body, 0.72f, 0.12f, 50, 0.24f, 0.99f, 135f),
                new ShoreRow("JellyHell", "JellyHell/WallProps/Urchins", ShoreClass.Body, 0.63f, 0.139f, 50, 0.2f, 0.99f, 159f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Bassalt (1)", ShoreClass.Body, 0.93f, 0.569f, 300, 0.6f, 1f, 105f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Foundation", ShoreClass.Body, 0.85f, 0.178f, ShelfTries, 0.19f, 1f, 123f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Medium", ShoreClass.Body, MesaStatueShare, 0.191f, 45, 0.15f, 1f, 122f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Medium_Foot", ShoreClass.Foot, 1f, 0.006f, 45, 0.65f, 1f, KilnRimInner),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Rings", ShoreClass.Body, 0.83f, 0.031f, 8, 0.14f, 1f, 105f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Small", ShoreClass.Body, 0.63f, 0.72f, 150, 0.03f, 1f, 143f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Small_End", ShoreClass.Top, 0f, 0.014f, 30, 0f, 1f, 227f),
                new ShoreRow("JellyHell", "JellyHell/WallRocks/Small_Inner", ShoreClass.Body, 0.74f, 0.406f, 100, 0.15f, 1f, 129f),
                new ShoreRow("RedBeach", "RedBeach/PlateauProps/Bushes", ShoreClass.Foot, 1f, 0f, 60, RestSpringRimOver, 1f, 60f),
                new ShoreRow("RedBeach", "RedBeach/PlateauProps/Driftwood", ShoreClass.Foot, 1f, 0f, 50, RestSpringRimOver, 1f, 52f),
                new ShoreRow("RedBeach", "RedBeach/PlateauProps/LuggageSpawner", ShoreClass.Foot, 1f, 0f, 4, CitadelDamageCosWide, 1f, 47f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Bridges", ShoreClass.Body, 0.57f, 0.091f, 15, 0.03f, 1f, 164f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Bushes", ShoreClass.Body, 0.75f, 0.346f, 100, 0.13f, 1f, 121f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Jellies", ShoreClass.Body, 0.67f, 0.061f, 25, 0.26f, 0.99f, 148f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/LuggageSpawner", ShoreClass.Body, 0.67f, 0.039f, AlpineFlankColumns, 0.32f, 0.99f, 169f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Mushroom", ShoreClass.Body, 0.69f, 0.152f, 50, 0.22f, 1f, 142f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Ropes", ShoreClass.Body, 0.62f, 0.091f, AlpineFlankColumns, 0f, 1f, 146f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Trees", ShoreClass.Body, RestOasisCapyLeast, 0.157f, 50, 0.17f, 0.99f, 135f),
                new ShoreRow("RedBeach", "RedBeach/WallProps/Urchins", ShoreClass.Body, 0.68f, 0.136f, 50, 0.25f, 1f, 148f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Bassalt (1)", ShoreClass.Body, 0.68f, 0.782f, 300, 0.31f, 1f, 159f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/BassaltClusters (1)", ShoreClass.Foot, 1f, 0f, TerrainLayer, 0.93f, 1f, 53f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Foundation", ShoreClass.Body, 0.87f, 0.164f, ShelfTries, 0.24f, 1f, 111f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Medium", ShoreClass.Body, 0.88f, 0.209f, 45, 0.15f, 1f, 123f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Medium_Foot", ShoreClass.Foot, 1f, 0.002f, 45, 0.64f, 1f, 72f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Rings", ShoreClass.Body, 0.83f, 0.021f, 7, 0.25f, 1f, 109f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Small", ShoreClass.Body, 0.62f, 0.627f, 150, 0.03f, 1f, 142f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Small_End", ShoreClass.Top, 0f, 0.025f, 30, 0f, 0.99f, 225f),
                new ShoreRow("RedBeach", "RedBeach/WallRocks/Small_Inner", ShoreClass.Body, 0.71f, 0.409f, 100, 0.17f, 1f, 137f),
                new ShoreRow("SnakeBeach", "SnakeBeach/PlateauProps/Bushes", ShoreClass.Foot, 1f, 0.009f, 60, 0.79f, 1f, 67f),
                new ShoreRow("SnakeBeach", "SnakeBeach/PlateauProps/Driftwood", ShoreClass.Foot, 1f, 0.002f, 50, ShelfFiveFrom, 1f, 77f),
                new ShoreRow("SnakeBeach", "SnakeBeach/PlateauProps/LuggageSpawner", ShoreClass.Foot, 1f, 0f, 4, 0.62f, 1f, 55f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Bridges", ShoreClass.Body, RestStatueSink, 0.066f, 15, 0.02f, 0.99f, 166f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Bushes", ShoreClass.Body, 0.63f, 0.423f, 100, 0.09f, 0.99f, 148f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Jellies", ShoreClass.Body, 0.6f, 0.078f, 25, 0.12f, RestSpringRimOver, 153f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/LuggageSpawner", ShoreClass.Body, 0.59f, 0.034f, AlpineFlankColumns, 0.17f, RestSpringRimOver, 155f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Mushroom", ShoreClass.Body, 0.59f, 0.17f, 50, 0.12f, CitadelDamageCosWide, 161f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Ropes", ShoreClass.Body, 0.52f, 0.095f, AlpineFlankColumns, 0f, 1f, 167f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Trees", ShoreClass.Body, 0.59f, 0.208f, 50, 0.12f, ShelfFiveFrom, 162f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallProps/Urchins", ShoreClass.Body, 0.57f, 0.161f, 50, 0.15f, CitadelDamageCosWide, 167f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Bassalt (1)", ShoreClass.Body, 0.91f, 0.873f, 300, 0.53f, 1f, 129f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/BassaltClusters (1)", ShoreClass.Foot, 1f, 0f, TerrainLayer, 0.91f, 1f, 59f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Foundation", ShoreClass.Body, TongueSlope, 0.183f, ShelfTries, 0.19f, 1f, 125f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Medium", ShoreClass.Body, 0.79f, 0.234f, 45, 0.13f, 1f, 131f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Medium_Foot", ShoreClass.Foot, 1f, 0.005f, 45, 0.69f, 1f, 72f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Small", ShoreClass.Body, 0.6f, 0.464f, 100, 0.03f, 1f, 156f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Small (1)", ShoreClass.Body, 0.62f, 0.297f, 70, 0.08f, 1f, 154f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Small_End", ShoreClass.Top, 0f, 0.011f, 30, 0f, 1f, 231f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Small_Inner", ShoreClass.Body, 0.73f, 0.391f, 100, 0.16f, 1f, 130f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Snake", ShoreClass.Body, 0.62f, 0.016f, 4, 0.19f, 1f, 144f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Snake (1)", ShoreClass.Body, 0.75f, 0.014f, 4, 0.06f, 1f, 141f),
                new ShoreRow("SnakeBeach", "SnakeBeach/WallRocks/Snake (2)", ShoreClass.Body, 0.87f, 0.014f, 6, 0.36f, 1f, 109f) };

            // Empty at start; each int key maps to one StairLedges.
            Ledges = new Dictionary<int, StairLedges>();
            // Maps each string to an int with the default ordinal, case-sensitive comparer, and
            // starts empty.
            Families = new Dictionary<string, int>();
            // An int-to-int map that starts empty.
            TilesMade = new Dictionary<int, int>();
            // Maps each Transform to one 2D vector, with at most one entry per key.
            Leans = new Dictionary<Transform, Vector2>();
            // Three entries. Each has a name, the same int 2, two floats and a long. GiantTree1 is
            // the only entry with a negative first float, −2.5.
            TrunkKinds = new[] { new TrunkKind("Trunk Big.001", 2, 2f, 18f, 1628L), new TrunkKind("trunk.003", 2, 2f, NudgeRise, 359L),
                new TrunkKind("GiantTree1", 2, -2.5f, 7f, 3701L) };
            // The single name also occurs as the last segment of the "Props_Wall/BigTree" rows in
            // Tropics.Table.
            TropicsTrees = new[] { "BigTree" };
            // One name, "Big Redwood", which is spelled with capitals and a space.
            RootsGrowTrees = new[] { "Big Redwood" };
            // "redwoods (1)" comes before "redwoods", and both also end paths in Roots.Table, such
            // as "WallProps/redwoods (1)".
            RootsLowTrees = new[] { "redwoods (1)", "redwoods" };
            // StringComparer.Ordinal compares strings code unit by code unit, with case and
            // culture ignored in the sense that "Tree" and "tree" are different keys. This is the
            // same equality the default string comparer gives, stated here explicitly.
            DiskTrees = new Dictionary<string, TreeMesh>(StringComparer.Ordinal);
            // Uses the same ordinal comparer as DiskTrees, so the same string maps to the same
            // entry in both.
            DiskFailed = new Dictionary<string, int>(StringComparer.Ordinal);
            FormatBytes = new[] { 4, 2, 1, 1, 2, 2, 1, 1, 2, 2, 4, 4 };

            // Describes the Tropics region with a single Zone and RemapFoot set to false.
            // ContourLength 375 over 206 ContourPoints averages about 1.82 per point. The table
            // repeats many rows across its Bombs, Default, Ivy, Lava, Pillars, SkyJungle and
            // Thorny groups; BigTree, for example, carries 0.33, 0.037, 0, 1, 393 in five of them.
            // Ivy paths use "Props_Plat" where the other groups use "Pops_Plat", and each path is
            // kept as written. Every Foot row has 1 as its first value. Only SkyJungle marks some
            // Pops_Plat rows as Body.
            Tropics = new ForestLayout
            {
                Kind = ChainKind.Tropics,
                Segment = "Jungle_Segment",
                Wall = "Jungle_Segment/Wall/WallBottom",
                Camp = "Jungle_Campfire",
                CampWall = "Jungle_Campfire/WallTop",
                Statue = "Jungle_Segment/ScoutStatueSpawner_Tropics",
                Zone = "RainStorm",
                Cut = 379f,
                StatueShare = 0.51f,
                StatueMedian = 390f,
                ContourPoints = 206,
                ContourLength = 375f,
                RemapFoot = false,
                Table = new[] {
                    new SpawnerRow("Bombs/Pops_Plat/Bushes", ForestRole.Foot, 1f, 0.05f, 0.75f, 1f, 247f),
                    new SpawnerRow("Bombs/Pops_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0.013f, 0.57f, 1f, 274f),
                    new SpawnerRow("Bombs/Pops_Plat/Palms", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Bombs/Pops_Plat/Thorns", ForestRole.Foot, 1f, 0f, RestOasisCapyLeast, 1f, 245f),
                    new SpawnerRow("Bombs/Pops_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.91f, 1f, 254f),
                    new SpawnerRow("Bombs/Pops_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0.013f, 0.24f, 1f, TropicsSpan),
                    new SpawnerRow("Bombs/Pops_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Bombs/Pops_Plat/Vines", ForestRole.Foot, 1f, 0f, 0.48f, 1f, ShoreSliceHigh),
                    new SpawnerRow("Bombs/Props_Wall/Behive", ForestRole.Body, 0.4f, 0.025f, 0f, 1f, 407f),
                    new SpawnerRow("Bombs/Props_Wall/BigTree", ForestRole.Body, 0.33f, 0.037f, 0f, 1f, 393f),
                    new SpawnerRow("Bombs/Props_Wall/Bushes", ForestRole.Body, 0.41f, 0.525f, 0.04f, 1f, 397f),
                    new SpawnerRow("Bombs/Props_Wall/ClusterBerries", ForestRole.Body, 0.26f, 0.188f, 0f, 1f, 418f),
                    new SpawnerRow("Bombs/Props_Wall/ExploShrooms", ForestRole.Body, 0.52f, 3.55f, 0.06f, 1f, 382f),
                    new SpawnerRow("Bombs/Props_Wall/Ivy", ForestRole.Body, 0.51f, 2.55f, HullTeeReach, 1f, 371f),
                    new SpawnerRow("Bombs/Props_Wall/LuggageSpawner", ForestRole.Body, 0.45f, TrunkKeep, TrunkKeep, 1f, 411f),
                    new SpawnerRow("Bombs/Props_Wall/Monsteras", ForestRole.Body, 0.14f, 1.262f, 0.03f, 0.93f, 434f),
                    new SpawnerRow("Bombs/Props_Wall/Mushrooms", ForestRole.Body, 0.12f, 0.175f, 0.06f, 1f, 454f),
                    new SpawnerRow("Bombs/Props_Wall/PoisonShrooms", ForestRole.Body, 0.52f, 0.425f, 0.02f, 1f, 377f),
                    new SpawnerRow("Bombs/Props_Wall/Thorns", ForestRole.Body, 0.27f, 0.113f, AlpineColourJitter, 1f, 400f),
                    new SpawnerRow("Bombs/Props_Wall/Trees", ForestRole.Body, 0.5f, 0.975f, 0.05f, CitadelDamageCosWide, 379f),
                    new SpawnerRow("Bombs/Props_Wall/Vines", ForestRole.Body, 0.63f, 0.125f, 0.02f, 1f, 335f),
                    new SpawnerRow("Bombs/Props_Wall/Weed", ForestRole.Body, 0.43f, 3.938f, 0.06f, 1f, 408f),
                    new SpawnerRow("Bombs/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Bombs/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Bombs/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Bombs/Rocks_Wall/Foundation", ForestRole.Body, 0.91f, 0.138f, 0.23f, 1f, 330f),
                    new SpawnerRow("Bombs/Rocks_Wall/Medium", ForestRole.Body, 0.68f, 0.087f, 0.28f, 1f, 378f),
                    new SpawnerRow("Bombs/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Bombs/Rocks_Wall/Small", ForestRole.Body, 0.54f, 0.887f, 0.19f, 1f, 397f),
                    new SpawnerRow("Bombs/Rocks_Wall/Small_Inner", ForestRole.Body, 0.62f, 0.438f, 0.26f, 1f, 383f),
                    new SpawnerRow("Bombs/Rocks_Wall/Waterfalls (2)", ForestRole.Foot, 1f, 0.013f, 0f, 1f, 347f),
                    new SpawnerRow("Default/Pops_Plat/Bushes", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Default/Pops_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0f, 0f, 1f, 275f),
                    new SpawnerRow("Default/Pops_Plat/Palms", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Default/Pops_Plat/Thorns", ForestRole.Foot, 1f, 0f, 0.8f, 1f, 259f),
                    new SpawnerRow("Default/Pops_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.93f, 1f, 268f),
                    new SpawnerRow("Default/Pops_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0f, 0.36f, 1f, 263f),
                    new SpawnerRow("Default/Pops_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Default/Pops_Plat/Vines", ForestRole.Foot, 1f, 0f, 0.6f, 1f, 245f),
                    new SpawnerRow("Default/Props_Wall/Behive", ForestRole.Body, 0.67f, 0f, 0f, 1f, 303f),
                    new SpawnerRow("Default/Props_Wall/BigTree", ForestRole.Body, 0.33f, 0.037f, 0f, 1f, 393f),
                    new SpawnerRow("Default/Props_Wall/Bushes", ForestRole.Body, 0.53f, 0.275f, 0.18f, 0.99f, 392f),
                    new SpawnerRow("Default/Props_Wall/ClusterBerries", ForestRole.Body, 0.9f, TrunkKeep, 0.02f, 1f, 274f),
                    new SpawnerRow("Default/Props_Wall/ExploShrooms", ForestRole.Body, 0.35f, 0.125f, 0f, 1f, 463f),
                    new SpawnerRow("Default/Props_Wall/Ivy", ForestRole.Body, 0.38f, 0.75f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Default/Props_Wall/LuggageSpawner", ForestRole.Body, 0.45f, 0.05f, 0.05f, 1f, 403f),
                    new SpawnerRow("Default/Props_Wall/Monsteras", ForestRole.Body, 0.46f, 1.038f, HullTeeReach, RestSpringRimOver, 392f),
                    new SpawnerRow("Default/Props_Wall/Mushrooms", ForestRole.Body, RestOasisCapyLeast, 0.087f, 0.12f, 1f, 328f),
                    new SpawnerRow("Default/Props_Wall/PoisonShrooms", ForestRole.Body, 0.56f, 0.25f, 0.05f, 0.98f, 359f),
                    new SpawnerRow("Default/Props_Wall/Thorns", ForestRole.Body, 0.87f, 0.075f, 0.23f, 1f, 322f),
                    new SpawnerRow("Default/Props_Wall/Trees", ForestRole.Body, 0.45f, 0.438f, HullTeeReach, RestSpringRimOver, 390f),
                    new SpawnerRow("Default/Props_Wall/Vines", ForestRole.Body, RestStatueSink, 0.225f, 0f, 1f, 377f),
                    new SpawnerRow("Default/Props_Wall/Weed", ForestRole.Body, 0.51f, 2.6f, 0.21f, CitadelDamageCosWide, 391f),
                    new SpawnerRow("Default/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Default/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Default/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Default/Rocks_Wall/Foundation", ForestRole.Body, 0.63f, 0.113f, 0.23f, 1f, 375f),
                    new SpawnerRow("Default/Rocks_Wall/Medium", ForestRole.Body, 0.6f, 0.062f, 0.24f, 1f, 397f),
                    new SpawnerRow("Default/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Default/Rocks_Wall/Small", ForestRole.Body, 0.6f, 0.575f, 0.18f, 0.98f, 356f),
                    new SpawnerRow("Default/Rocks_Wall/Small_Inner", ForestRole.Body, 0.61f, 0.562f, 0.15f, 1f, 370f),
                    new SpawnerRow("Default/Rocks_Wall/Waterfalls", ForestRole.Body, 0.5f, 0.013f, 0f, 1f, 413f),
                    new SpawnerRow("Ivy/Props_Plat/Bushes", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Ivy/Props_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0f, 0f, 1f, 275f),
                    new SpawnerRow("Ivy/Props_Plat/Palms", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Ivy/Props_Plat/Thorns", ForestRole.Foot, 1f, 0f, 0.8f, 1f, 259f),
                    new SpawnerRow("Ivy/Props_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.93f, 1f, 268f),
                    new SpawnerRow("Ivy/Props_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0f, 0.36f, 1f, 263f),
                    new SpawnerRow("Ivy/Props_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Ivy/Props_Plat/Vines", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Ivy/Props_Wall/Behive", ForestRole.Body, 0.67f, 0f, 0f, 1f, 303f),
                    new SpawnerRow("Ivy/Props_Wall/BigTree", ForestRole.Body, 0.33f, 0.037f, 0f, 1f, 393f),
                    new SpawnerRow("Ivy/Props_Wall/Bushes", ForestRole.Body, 0.53f, 0.275f, 0.18f, 0.99f, 392f),
                    new SpawnerRow("Ivy/Props_Wall/ClusterBerries", ForestRole.Body, 0.9f, TrunkKeep, 0.02f, 1f, 274f),
                    new SpawnerRow("Ivy/Props_Wall/Ivy", ForestRole.Body, 0.38f, 1.5f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Ivy/Props_Wall/Ivy Spread", ForestRole.Body, 0.38f, 0.9f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Ivy/Props_Wall/Ivy_Big", ForestRole.Body, 0.38f, 0.45f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Ivy/Props_Wall/Ivy_Big_Wall", ForestRole.Body, 0.38f, 0.45f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Ivy/Props_Wall/Ivy_Wall", ForestRole.Body, 0.38f, 1.5f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Ivy/Props_Wall/LuggageSpawner", ForestRole.Body, 0.45f, 0.05f, 0.05f, 1f, 403f),
                    new SpawnerRow("Ivy/Props_Wall/Mushrooms", ForestRole.Body, RestOasisCapyLeast, 0.087f, 0.12f, 1f, 328f),
                    new SpawnerRow("Ivy/Props_Wall/PoisonShrooms", ForestRole.Body, 0.56f, 0.25f, 0.05f, 0.98f, 359f),
                    new SpawnerRow("Ivy/Props_Wall/Thorns", ForestRole.Body, 0.87f, 0.125f, 0.23f, 1f, 322f),
                    new SpawnerRow("Ivy/Props_Wall/Trees", ForestRole.Body, 0.45f, 0.438f, HullTeeReach, RestSpringRimOver, 390f),
                    new SpawnerRow("Ivy/Props_Wall/Vines", ForestRole.Body, RestStatueSink, 0.225f, 0f, 1f, 377f),
                    new SpawnerRow("Ivy/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Ivy/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Ivy/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Ivy/Rocks_Wall/Foundation", ForestRole.Body, 0.63f, 0.113f, 0.23f, 1f, 375f),
                    new SpawnerRow("Ivy/Rocks_Wall/Medium", ForestRole.Body, 0.6f, 0.062f, 0.24f, 1f, 397f),
                    new SpawnerRow("Ivy/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Ivy/Rocks_Wall/Small", ForestRole.Body, 0.6f, 0.575f, 0.18f, 0.98f, 356f),
                    new SpawnerRow("Ivy/Rocks_Wall/Small_Inner", ForestRole.Body, 0.61f, 0.562f, 0.15f, 1f, 370f),
                    new SpawnerRow("Ivy/Rocks_Wall/Waterfalls (2)", ForestRole.Foot, 1f, 0.013f, 0f, 1f, 347f),
                    new SpawnerRow("Lava/LavaRivers", ForestRole.Body, 0.5f, 0f, 0f, 1f, 530f),
                    new SpawnerRow("Lava/Pops_Plat/Bushes", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Lava/Pops_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0f, 0f, 1f, 275f),
                    new SpawnerRow("Lava/Pops_Plat/Palms", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Lava/Pops_Plat/Thorns", ForestRole.Foot, 1f, 0f, 0.8f, 1f, 259f),
                    new SpawnerRow("Lava/Pops_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.93f, 1f, 268f),
                    new SpawnerRow("Lava/Pops_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0f, 0.36f, 1f, 263f),
                    new SpawnerRow("Lava/Pops_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Lava/Pops_Plat/Vines", ForestRole.Foot, 1f, 0f, 0.6f, 1f, 245f),
                    new SpawnerRow("Lava/Props_Wall/Behive", ForestRole.Body, 0.67f, 0f, 0f, 1f, 303f),
                    new SpawnerRow("Lava/Props_Wall/BigTree", ForestRole.Body, 0.33f, 0.037f, 0f, 1f, 393f),
                    new SpawnerRow("Lava/Props_Wall/Bushes", ForestRole.Body, 0.53f, 0.275f, 0.18f, 0.99f, 392f),
                    new SpawnerRow("Lava/Props_Wall/ClusterBerries", ForestRole.Body, 0.9f, TrunkKeep, 0.02f, 1f, 274f),
                    new SpawnerRow("Lava/Props_Wall/ExploShrooms", ForestRole.Body, 0.35f, 0.125f, 0f, 1f, 463f),
                    new SpawnerRow("Lava/Props_Wall/Ivy", ForestRole.Body, 0.38f, 0.75f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Lava/Props_Wall/LuggageSpawner", ForestRole.Body, 0.45f, 0.05f, 0.05f, 1f, 403f),
                    new SpawnerRow("Lava/Props_Wall/Monsteras", ForestRole.Body, 0.46f, 1.038f, HullTeeReach, RestSpringRimOver, 392f),
                    new SpawnerRow("Lava/Props_Wall/Mushrooms", ForestRole.Body, RestOasisCapyLeast, 0.087f, 0.12f, 1f, 328f),
                    new SpawnerRow("Lava/Props_Wall/PoisonShrooms", ForestRole.Body, 0.56f, 0.25f, 0.05f, 0.98f, 359f),
                    new SpawnerRow("Lava/Props_Wall/Thorns", ForestRole.Body, 0.87f, 0.075f, 0.23f, 1f, 322f),
                    new SpawnerRow("Lava/Props_Wall/Trees", ForestRole.Body, 0.45f, 0.438f, HullTeeReach, RestSpringRimOver, 390f),
                    new SpawnerRow("Lava/Props_Wall/Vines", ForestRole.Body, RestStatueSink, 0.225f, 0f, 1f, 377f),
                    new SpawnerRow("Lava/Props_Wall/Weed", ForestRole.Body, 0.51f, 2.6f, 0.21f, CitadelDamageCosWide, 391f),
                    new SpawnerRow("Lava/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Lava/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Lava/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Lava/Rocks_Wall/Foundation", ForestRole.Body, 0.63f, 0.113f, 0.23f, 1f, 375f),
                    new SpawnerRow("Lava/Rocks_Wall/Medium", ForestRole.Body, 0.6f, 0.062f, 0.24f, 1f, 397f),
                    new SpawnerRow("Lava/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Lava/Rocks_Wall/Small", ForestRole.Body, 0.6f, 0.575f, 0.18f, 0.98f, 356f),
                    new SpawnerRow("Lava/Rocks_Wall/Small_Inner", ForestRole.Body, 0.61f, 0.562f, 0.15f, 1f, 370f),
                    new SpawnerRow("Lava/Rocks_Wall/Waterfalls (1)", ForestRole.Body, 0.5f, 0.013f, 0f, 1f, 413f),
                    new SpawnerRow("Pillars/Pops_Plat/Bushes", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Pillars/Pops_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Pops_Plat/Palms", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Pops_Plat/Thorns", ForestRole.Foot, 1f, 0f, 0.8f, 1f, 259f),
                    new SpawnerRow("Pillars/Pops_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.93f, 1f, 268f),
                    new SpawnerRow("Pillars/Pops_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0f, 0.36f, 1f, 263f),
                    new SpawnerRow("Pillars/Pops_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Pops_Plat/Vines", ForestRole.Foot, 1f, 0f, 0.6f, 1f, 245f),
                    new SpawnerRow("Pillars/Props_Wall/Behive", ForestRole.Body, 0.67f, 0f, 0f, 1f, 303f),
                    new SpawnerRow("Pillars/Props_Wall/BigTree", ForestRole.Body, 0.33f, 0.037f, 0f, 1f, 393f),
                    new SpawnerRow("Pillars/Props_Wall/Bushes", ForestRole.Body, 0.53f, 0.275f, 0.18f, 0.99f, 392f),
                    new SpawnerRow("Pillars/Props_Wall/ClusterBerries", ForestRole.Body, 0.9f, TrunkKeep, 0.02f, 1f, 274f),
                    new SpawnerRow("Pillars/Props_Wall/ExploShrooms", ForestRole.Body, 0.35f, 0.125f, 0f, 1f, 463f),
                    new SpawnerRow("Pillars/Props_Wall/Ivy", ForestRole.Body, 0.38f, 0.75f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Pillars/Props_Wall/Light", ForestRole.Body, 0.25f, 0.037f, 0f, 1f, 460f),
                    new SpawnerRow("Pillars/Props_Wall/Light (1)", ForestRole.Body, 0.67f, 0.062f, 0.08f, 1f, KilnStep),
                    new SpawnerRow("Pillars/Props_Wall/Light (2)", ForestRole.Body, 0.42f, 0.05f, 0.08f, 1f, 411f),
                    new SpawnerRow("Pillars/Props_Wall/LuggageSpawner", ForestRole.Body, 0.61f, 0.079f, 0.17f, 1f, 370.4f),
                    new SpawnerRow("Pillars/Props_Wall/Monsteras", ForestRole.Body, 0.46f, 1.038f, HullTeeReach, RestSpringRimOver, 392f),
                    new SpawnerRow("Pillars/Props_Wall/Mushrooms", ForestRole.Body, RestOasisCapyLeast, 0.087f, 0.12f, 1f, 328f),
                    new SpawnerRow("Pillars/Props_Wall/NiceThorns", ForestRole.Body, 0.87f, 0.05f, 0.23f, 1f, 322f),
                    new SpawnerRow("Pillars/Props_Wall/PoisonShrooms", ForestRole.Body, 0.56f, 0.25f, 0.05f, 0.98f, 359f),
                    new SpawnerRow("Pillars/Props_Wall/Thorns", ForestRole.Body, 0.53f, 0.067f, 0f, 1f, 359f),
                    new SpawnerRow("Pillars/Props_Wall/Trees", ForestRole.Body, 0.45f, 0.438f, HullTeeReach, RestSpringRimOver, 390f),
                    new SpawnerRow("Pillars/Props_Wall/Vines", ForestRole.Body, RestStatueSink, 0.225f, 0f, 1f, 377f),
                    new SpawnerRow("Pillars/Props_Wall/Weed", ForestRole.Body, 0.51f, 2.6f, 0.21f, CitadelDamageCosWide, 391f),
                    new SpawnerRow("Pillars/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Rocks_Wall/Foundation", ForestRole.Body, 0.63f, 0.113f, 0.23f, 1f, 375f),
                    new SpawnerRow("Pillars/Rocks_Wall/Medium", ForestRole.Body, 0.6f, 0.062f, 0.24f, 1f, 397f),
                    new SpawnerRow("Pillars/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Pillars/Rocks_Wall/Small", ForestRole.Body, 0.6f, 0.575f, 0.18f, 0.98f, 356f),
                    new SpawnerRow("Pillars/Rocks_Wall/Small_Inner", ForestRole.Body, 0.61f, 0.562f, 0.15f, 1f, 370f),
                    new SpawnerRow("Pillars/Rocks_Wall/Spires", ForestRole.Foot, 1f, 0f, MesaStatueShare, 1f, 248.7f),
                    new SpawnerRow("Pillars/Rocks_Wall/Waterfalls (1)", ForestRole.Body, 0.5f, 0.013f, 0f, 1f, 413f),
                    new SpawnerRow("SkyJungle/Pops_Plat/Bushes", ForestRole.Body, TongueFlat, 0.2f, 0.64f, 1f, 359f),
                    new SpawnerRow("SkyJungle/Pops_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0f, 0.57f, 1f, 281f),
                    new SpawnerRow("SkyJungle/Pops_Plat/Palms", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("SkyJungle/Pops_Plat/Thorns", ForestRole.Body, 0.87f, 0.025f, 0.33f, 1f, 300f),
                    new SpawnerRow("SkyJungle/Pops_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.83f, 1f, 256f),
                    new SpawnerRow("SkyJungle/Pops_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0f, 0.2f, 1f, 266f),
                    new SpawnerRow("SkyJungle/Pops_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("SkyJungle/Pops_Plat/Vines", ForestRole.Body, 0.93f, 0.138f, 0.23f, 1f, 261f),
                    new SpawnerRow("SkyJungle/Props_Wall/Behive", ForestRole.Body, 0.4f, 0.062f, 0f, 1f, 393f),
                    new SpawnerRow("SkyJungle/Props_Wall/Bushes", ForestRole.Body, 0.48f, 0.287f, 0.09f, 0.93f, 398f),
                    new SpawnerRow("SkyJungle/Props_Wall/ClusterBerries", ForestRole.Body, ShoreStatueShare, 0.15f, 0.04f, 1f, 374f),
                    new SpawnerRow("SkyJungle/Props_Wall/ExploShrooms", ForestRole.Body, 0.34f, 0.263f, 0f, 0.99f, 460f),
                    new SpawnerRow("SkyJungle/Props_Wall/Ivy", ForestRole.Body, 0.29f, 1.625f, 0.03f, 0.91f, 422f),
                    new SpawnerRow("SkyJungle/Props_Wall/Light", ForestRole.Body, 0.25f, 0.037f, 0f, 1f, 460f),
                    new SpawnerRow("SkyJungle/Props_Wall/Light (1)", ForestRole.Body, 0.67f, 0.062f, 0.08f, 1f, KilnStep),
                    new SpawnerRow("SkyJungle/Props_Wall/Light (2)", ForestRole.Body, 0.42f, 0.05f, 0.08f, 1f, 411f),
                    new SpawnerRow("SkyJungle/Props_Wall/LuggageSpawner", ForestRole.Body, 0.33f, 0.05f, 0f, 0.9f, 469f),
                    new SpawnerRow("SkyJungle/Props_Wall/Monsteras", ForestRole.Body, 0.41f, 0.625f, 0f, ShelfFiveFrom, 410f),
                    new SpawnerRow("SkyJungle/Props_Wall/Mushrooms", ForestRole.Body, 0.6f, 0.15f, 0.02f, 0.98f, 359f),
                    new SpawnerRow("SkyJungle/Props_Wall/PoisonShrooms", ForestRole.Body, 0.44f, 0.35f, 0f, 0.93f, 385f),
                    new SpawnerRow("SkyJungle/Props_Wall/Thorns", ForestRole.Body, 0.53f, 0.05f, 0f, 1f, 359f),
                    new SpawnerRow("SkyJungle/Props_Wall/Trees", ForestRole.Body, 0.42f, 0.838f, HullTeeReach, 0.91f, 390f),
                    new SpawnerRow("SkyJungle/Props_Wall/Vines", ForestRole.Body, 0.62f, 0.138f, 0.02f, 0.98f, GloomPlaceholderHalf),
                    new SpawnerRow("SkyJungle/Props_Wall/Weed", ForestRole.Body, RestStatueSink, GloomRestAbove, 0.13f, 0.94f, 374f),
                    new SpawnerRow("SkyJungle/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("SkyJungle/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("SkyJungle/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("SkyJungle/Rocks_Wall/FlyingFoundation", ForestRole.Body, 0.5f, 0.025f, 0f, 1f, 401f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/FlyingFoundation (1)", ForestRole.Foot, 1f, 0f, 0.5f, 1f, ShoreSquashHigh),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Foundation", ForestRole.Body, 0.66f, TrunkKeep, 0.23f, 1f, 372f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/LavaRivers (1)", ForestRole.Body, 0.5f, 0f, 0f, 1f, 530f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Medium", ForestRole.Body, 0.67f, 0.013f, 0.13f, 1f, 324f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Medium (1)", ForestRole.Body, 0.8f, 0.037f, 0.33f, 1f, 341f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Small", ForestRole.Body, 0.54f, 0.388f, 0.14f, 0.99f, 411f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Small (1)", ForestRole.Body, 0.64f, 0.463f, 0.18f, 0.99f, 371f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/SmallFlyers", ForestRole.Body, 0.54f, 0.113f, 0.12f, 0.94f, 376f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Small_Inner", ForestRole.Body, 0.62f, 0.438f, 0.21f, 1f, 368f),
                    new SpawnerRow("SkyJungle/Rocks_Wall/Waterfalls (2)", ForestRole.Foot, 1f, 0.013f, 0f, 1f, 347f),
                    new SpawnerRow("Small", ForestRole.Foot, 1f, 0f, ShelfThreeFrom, 1f, 241f),
                    new SpawnerRow("Thorny/Pops_Plat/Bushes", ForestRole.Foot, 1f, 0f, 0.88f, 1f, ShoreSquashHigh),
                    new SpawnerRow("Thorny/Pops_Plat/LuggageSpawner", ForestRole.Foot, 1f, 0f, 0f, 1f, 275f),
                    new SpawnerRow("Thorny/Pops_Plat/Palms", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Thorny/Pops_Plat/Thorns", ForestRole.Foot, 1f, 0f, 0.8f, 1f, 259f),
                    new SpawnerRow("Thorny/Pops_Plat/Trees", ForestRole.Foot, 1f, 0f, 0.93f, 1f, 268f),
                    new SpawnerRow("Thorny/Pops_Plat/Trees_RockOnly", ForestRole.Foot, 1f, 0f, 0.36f, 1f, 263f),
                    new SpawnerRow("Thorny/Pops_Plat/Trees_Tall", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Thorny/Pops_Plat/Vines", ForestRole.Foot, 1f, 0f, 0.6f, 1f, 245f),
                    new SpawnerRow("Thorny/Props_Wall/Behive", ForestRole.Body, 0.67f, 0f, 0f, 1f, 303f),
                    new SpawnerRow("Thorny/Props_Wall/BigThorns", ForestRole.Body, 0.87f, 0.037f, 0.23f, 1f, 322f),
                    new SpawnerRow("Thorny/Props_Wall/Bushes", ForestRole.Body, 0.53f, 0.275f, 0.18f, 0.99f, 392f),
                    new SpawnerRow("Thorny/Props_Wall/ClusterBerries", ForestRole.Body, 0.9f, TrunkKeep, 0.02f, 1f, 274f),
                    new SpawnerRow("Thorny/Props_Wall/ExploShrooms", ForestRole.Body, 0.35f, 0.125f, 0f, 1f, 463f),
                    new SpawnerRow("Thorny/Props_Wall/Ivy", ForestRole.Body, 0.38f, 0.75f, 0.06f, RestSpringRimOver, 413f),
                    new SpawnerRow("Thorny/Props_Wall/LuggageSpawner", ForestRole.Body, 0.45f, 0.05f, 0.05f, 1f, 403f),
                    new SpawnerRow("Thorny/Props_Wall/Monsteras", ForestRole.Body, 0.46f, 1.038f, HullTeeReach, RestSpringRimOver, 392f),
                    new SpawnerRow("Thorny/Props_Wall/Mushrooms", ForestRole.Body, RestOasisCapyLeast, 0.087f, 0.12f, 1f, 328f),
                    new SpawnerRow("Thorny/Props_Wall/NiceThorns", ForestRole.Body, 0.87f, 0.037f, 0.23f, 1f, 322f),
                    new SpawnerRow("Thorny/Props_Wall/PoisonShrooms", ForestRole.Body, 0.56f, 0.25f, 0.05f, 0.98f, 359f),
                    new SpawnerRow("Thorny/Props_Wall/Thorns", ForestRole.Body, 0.87f, 0.088f, 0.23f, 1f, 322f),
                    new SpawnerRow("Thorny/Props_Wall/Trees", ForestRole.Body, 0.45f, 0.438f, HullTeeReach, RestSpringRimOver, 390f),
                    new SpawnerRow("Thorny/Props_Wall/Vines", ForestRole.Body, RestStatueSink, 0.225f, 0f, 1f, 377f),
                    new SpawnerRow("Thorny/Props_Wall/Weed", ForestRole.Body, 0.51f, 2.6f, 0.21f, CitadelDamageCosWide, 391f),
                    new SpawnerRow("Thorny/Rocks_Plat/ErikSpawner", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Thorny/Rocks_Plat/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Thorny/Rocks_Plat/Rocks", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Thorny/Rocks_Wall/Foundation", ForestRole.Body, 0.63f, 0.113f, 0.23f, 1f, 375f),
                    new SpawnerRow("Thorny/Rocks_Wall/Medium", ForestRole.Body, 0.64f, 0.065f, 0.28f, 1f, 377.3f),
                    new SpawnerRow("Thorny/Rocks_Wall/Pillars", ForestRole.Foot, 1f, 0f, 1f, 1f, float.NaN),
                    new SpawnerRow("Thorny/Rocks_Wall/Small", ForestRole.Body, 0.62f, 0.743f, 0.27f, 1f, 384.8f),
                    new SpawnerRow("Thorny/Rocks_Wall/Small_Inner", ForestRole.Body, 0.62f, 0.444f, 0.2f, 1f, 372.5f),
                    new SpawnerRow("Thorny/Rocks_Wall/Waterfalls (2)", ForestRole.Foot, 1f, 0.013f, 0f, 1f, 347f) }
            };
        }
    }
}
