/*
 * Declares the fixed lookup tables and caches that the rest of this partial class draws on: unit
 * direction rings, weighted kind lists with per-kind count, size and depth ranges, colour
 * palettes, hierarchy path lists, and dictionaries keyed by an int that pair a Layout (or a
 * ChainInstance) with results built for it. Most tables are parallel arrays matched by index, so a
 * value added or removed in one must be added or removed at the same position in each of its
 * siblings. Two fields, BoreDirs and ShoreDirs, are filled by method calls while the static fields
 * are initialized, and the Ahead map holds Tasks, so Layouts can be produced off the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Eight unit directions at 45° steps, starting at +X and turning toward +Z, read together
        /// with CornerZ at the same index; 0.70710677f is cos 45°, so index 1 gives (0.70710677,
        /// 0.70710677) and index 2 gives (0, 1).
        /// </summary>
        private static readonly float[] CornerX =
        {
            1f, 0.70710677f, 0f, -0.70710677f, -1f, -0.70710677f, 0f, 0.70710677f
        };

        /// <summary>
        /// The Z half of the CornerX ring; for every index, CornerX² + CornerZ² is 1 to float
        /// precision.
        /// </summary>
        private static readonly float[] CornerZ =
        {
            0f, 0.70710677f, 1f, 0.70710677f, 0f, -0.70710677f, -1f, -0.70710677f
        };

        /// <summary>
        /// Eight fish kinds; the first five weights add up to exactly 1.0 (0.30 + 0.20 + 0.20 +
        /// 0.10 + 0.20), while the last three carry zero weight, a count fixed at Least = Most = 1
        /// and no Spread. In every row Least ≤ Most and DepthLow &lt; DepthHigh, and DepthLow and
        /// DepthHigh stay between 0.15 and 0.85.
        /// </summary>
        internal static readonly FishKind[] FishKinds = new FishKind[8]
        {
            new FishKind { Look = FinalAscentSeaLife.Kind.Sardine, Weight = 0.30f, Least = 16, Most = 28, Spread = 1.9f, Speed = 2.0f, Body = 0.10f, Half = 0.05f, DepthLow = 0.45f, DepthHigh = 0.85f },
            new FishKind { Look = FinalAscentSeaLife.Kind.BlueTang, Weight = 0.20f, Least = 6, Most = 11, Spread = 1.6f, Speed = 1.5f, Body = 0.32f, Half = 0.05f, DepthLow = 0.30f, DepthHigh = 0.70f },
            new FishKind { Look = FinalAscentSeaLife.Kind.YellowTang, Weight = 0.20f, Least = 6, Most = 11, Spread = 1.5f, Speed = 1.4f, Body = 0.34f, Half = 0.04f, DepthLow = 0.30f, DepthHigh = 0.70f },
            new FishKind { Look = FinalAscentSeaLife.Kind.Clown, Weight = 0.10f, Least = 2, Most = 4, Spread = 0.6f, Speed = 0.9f, Body = 0.12f, Half = 0.04f, DepthLow = 0.15f, DepthHigh = 0.45f },
            new FishKind { Look = FinalAscentSeaLife.Kind.Parrot, Weight = 0.20f, Least = 3, Most = 6, Spread = 1.5f, Speed = 1.1f, Body = 0.30f, Half = 0.09f, DepthLow = 0.15f, DepthHigh = 0.55f },
            new FishKind { Look = FinalAscentSeaLife.Kind.Manta, Weight = 0.00f, Least = 1, Most = 1, Spread = 0f, Speed = 1.3f, Body = 0.25f, Half = 1.45f, DepthLow = 0.30f, DepthHigh = 0.60f },
            new FishKind { Look = FinalAscentSeaLife.Kind.Turtle, Weight = 0.00f, Least = 1, Most = 1, Spread = 0f, Speed = 0.9f, Body = 0.45f, Half = 0.80f, DepthLow = 0.25f, DepthHigh = 0.65f },
            new FishKind { Look = FinalAscentSeaLife.Kind.Puffer, Weight = 0.00f, Least = 1, Most = 1, Spread = 0f, Speed = 0.55f, Body = 0.16f, Half = 0.09f, DepthLow = 0.15f, DepthHigh = 0.55f }
        };

        /// <summary>
        /// Maps an int key to the Layout an entry was built from together with its fish schools, so
        /// each stored list carries the Layout it belongs to.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, List<FishSchool>>> FishKept = new Dictionary<int, KeyValuePair<Layout, List<FishSchool>>>();

        /// <summary>
        /// One shared empty list; since every holder of it sees the same instance, anything
        /// returned as Empty must never be added to.
        /// </summary>
        private static readonly List<FishSchool> Empty = new List<FishSchool>();

        // the shore's blue-ring clusters, per generation
        private static readonly Dictionary<int, KeyValuePair<Layout, List<BlueCluster>>> BlueKept = new Dictionary<int, KeyValuePair<Layout, List<BlueCluster>>>();

        /// <summary>
        /// Keyed like BlueKept but kept as a separate map with one bool per key, so an entry in one
        /// map does not by itself imply an entry in the other.
        /// </summary>
        private static readonly Dictionary<int, bool> BlueKeptHell = new Dictionary<int, bool>();

        /// <summary>
        /// Shared empty cluster list; as with Empty, adding to it would change what every later
        /// reader gets.
        /// </summary>
        private static readonly List<BlueCluster> NoBlues = new List<BlueCluster>();

        /// <summary>
        /// Six rates matched by index with the six minimums in DeepLeast; the fifth slot is zero in
        /// both tables, and the sixth has both the highest rate (3) and a minimum of 2.
        /// </summary>
        private static readonly float[] DeepRate = { 1.5f, 2f, 1.2f, 0.5f, 0f, 3f };
        private static readonly int[] DeepLeast = { 1, 2, 1, 1, 0, 2 };
        /// <summary>
        /// Four ascending whole-number sizes.
        /// </summary>
        private static readonly int[] DeepTestSizes = { 50, 100, 300, 500 };
        /// <summary>
        /// Because Layouts can be produced on Tasks (see Ahead), and Dictionary does not support
        /// concurrent writers, any access to this map from more than one thread has to go through
        /// GrowthProtoLock.
        /// </summary>
        private static readonly Dictionary<int, GrowthProto> GrowthProtos = new Dictionary<int, GrowthProto>();
        private static readonly object GrowthProtoLock = new object();

        /// <summary>
        /// Point lists keyed by int; under the same rule as GrowthProtos, access from several
        /// threads must be serialized on BoulderLock.
        /// </summary>
        private static readonly Dictionary<int, List<Vector3>> BoulderShapes = new Dictionary<int, List<Vector3>>();
        private static readonly object BoulderLock = new object();

        /// <summary>
        /// Six factors, none above 1.0; slots 0, 1 and 3 leave a value unchanged, and slot 5 cuts
        /// it the most, to 0.6.
        /// </summary>
        private static readonly float[] CanyonJutSmall = { 1.0f, 1.0f, 0.7f, 1.0f, 0.7f, 0.6f };
        /// <summary>
        /// Three low–high pairs; each row falls inside the same-index span of
        /// CanyonTierFrom/CanyonTierTo, e.g. row 1 (54–80) lies within 50–84.
        /// </summary>
        private static readonly float[,] CanyonBellDepth = { { 34f, 46f }, { 54f, 80f }, { 90f, 104f } };
        /// <summary>
        /// Both canyon colours are fully opaque (alpha 1) and internal, so other types in the
        /// assembly read them directly.
        /// </summary>
        internal static readonly Color CanyonAbyss = new Color(0.03f, 0.12f, 0.28f, 1f);
        internal static readonly Color CanyonIndigo = new Color(0.22f, 0.24f, 0.62f, 1f);

        /// <summary>
        /// Six named entries, each holding three Vector3 values; in every row the second vector is
        /// below the first component by component, and the third is roughly a hundred times
        /// smaller. JellyHell is the only row whose third vector has its largest component in Y
        /// rather than X.
        /// </summary>
        internal static readonly LookHue[] LookHues =
        {
            new LookHue("Shore", new Vector3(0.47f, 0.88f, 0.90f), new Vector3(0.27f, 0.66f, 0.76f), new Vector3(0.018f, 0.005f, 0.0035f)),
            new LookHue("BlackSand", new Vector3(0.38f, 0.76f, 0.76f), new Vector3(0.18f, 0.50f, 0.56f), new Vector3(0.020f, 0.007f, 0.006f)),
            new LookHue("BlueBeach", new Vector3(0.48f, 0.85f, 0.98f), new Vector3(0.24f, 0.58f, 0.84f), new Vector3(0.020f, 0.006f, 0.002f)),
            new LookHue("JellyHell", new Vector3(0.88f, 0.81f, 0.85f), new Vector3(0.66f, 0.59f, 0.64f), new Vector3(0.0072f, 0.0097f, 0.0082f)),
            new LookHue("RedBeach", new Vector3(0.62f, 0.90f, 0.86f), new Vector3(0.34f, 0.66f, 0.68f), new Vector3(0.014f, 0.006f, 0.005f)),
            new LookHue("SnakeBeach", new Vector3(0.50f, 0.90f, 0.76f), new Vector3(0.24f, 0.66f, 0.58f), new Vector3(0.020f, 0.005f, 0.007f))
        };

        /// <summary>
        /// Five ascending values whose gaps widen at each step: 8, 13, 20, then 35.
        /// </summary>
        private static readonly float[] LookViews = { 4f, 12f, 25f, 45f, 80f };

        /// <summary>
        /// Both angler points lie on the x = 0 centre plane; the mouth sits lower (y −0.02) and
        /// further along +Z (0.44) than the stalk at (0, 0.20, 0.26).
        /// </summary>
        internal static readonly Vector3 AnglerMouthAt = new Vector3(0f, -0.02f, 0.44f);

        internal static readonly Vector3 AnglerStalkAt = new Vector3(0f, 0.20f, 0.26f);

        /// <summary>
        /// Three factors falling by a quarter at each step, from 1.0 to 0.5, one per entry of the
        /// three-slot canyon tables.
        /// </summary>
        private static readonly float[] CanyonRelax = { 1.0f, 0.75f, 0.5f };
        /// <summary>
        /// Three non-overlapping depth spans, 26–46, 50–84 and 88–118, read with CanyonTierTo at
        /// the same index; the gaps 46–50 and 84–88 belong to no span.
        /// </summary>
        internal static readonly float[] CanyonTierFrom = { 26f, 50f, 88f };
        internal static readonly float[] CanyonTierTo = { 46f, 84f, 118f };
        /// <summary>
        /// One value per span, each inside its own span: 34 in 26–46, 66 in 50–84 and 100 in
        /// 88–118.
        /// </summary>
        private static readonly float[] CanyonRouteDepth = { 34f, 66f, 100f };
        /// <summary>
        /// Both rows are the same 54–100 range, which starts inside the second span (50–84) and
        /// ends inside the third (88–118).
        /// </summary>
        private static readonly float[,] CanyonCaveDepth = { { 54f, 100f }, { 54f, 100f } };

        // the cave's gallery sizes - vertex counts
        private static readonly int[] CanyonTestSizes = { 50, 100, 150, 200, 300, 400, 500 };

        /// <summary>
        /// Six glow colours; the three-argument Color constructor sets alpha to 1, so each entry is
        /// opaque.
        /// </summary>
        private static readonly Color[] GlowTints =
        {
            new Color(0.15f, 0.95f, 0.75f),
            new Color(0.20f, 0.65f, 1.00f),
            new Color(0.55f, 0.30f, 1.00f),
            new Color(0.60f, 1.00f, 0.25f),
            new Color(1.00f, 0.72f, 0.28f),
            new Color(0.75f, 1.00f, 0.92f)
        };

        // mouth rim ring directions, east first counter-clockwise
        private static readonly float[] RimCos =
        {
            1f, 0.70710677f, 0f, -0.70710677f, -1f, -0.70710677f, 0f, 0.70710677f
        };

        /// <summary>
        /// Holds the same eight values as CornerZ, just as RimCos matches CornerX, but as separate
        /// arrays, so a change to one ring does not reach the other.
        /// </summary>
        private static readonly float[] RimSin =
        {
            0f, 0.70710677f, 1f, 0.70710677f, 0f, -0.70710677f, -1f, -0.70710677f
        };

        // a ring prism's eight corners cut into six tetrahedra
        private static readonly int[,] Tets =
        {
            { 0, 1, 3, 7 }, { 0, 1, 5, 7 }, { 0, 2, 3, 7 },
            { 0, 2, 6, 7 }, { 0, 4, 5, 7 }, { 0, 4, 6, 7 }
        };

        /// <summary>
        /// Filled by BoreDirsOf during static initialization. Within one part, C# runs field
        /// initializers in textual order, and the order across parts of a partial class is not
        /// defined, so BoreDirsOf must not rely on static fields declared below it or in other
        /// files.
        /// </summary>
        private static readonly Vector3[] BoreDirs = BoreDirsOf();

        /// <summary>
        /// Point arrays keyed by int, each paired with the Layout it came from, in the same shape
        /// as Spots and SpringKept.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, Vector3[]>> CaveKept = new Dictionary<int, KeyValuePair<Layout, Vector3[]>>();

        /// <summary>
        /// Eight weights matched by index with TuftKinds; they sum to exactly 100, so if they are
        /// read as shares, Bush gets 20% and Staghorn 4%.
        /// </summary>
        private static readonly int[] TuftWeights = { 20, 18, 7, 16, 4, 14, 14, 7 };

        /// <summary>
        /// Every entry must stay at the index of its weight in TuftWeights; reordering one array
        /// without the other changes each kind's share.
        /// </summary>
        private static readonly CoralKind[] TuftKinds =
        {
            CoralKind.Bush, CoralKind.Finger, CoralKind.Brain,
            CoralKind.Tube, CoralKind.Staghorn, CoralKind.Fan, CoralKind.Soft, CoralKind.Whip
        };

        /// <summary>
        /// Two weights summing to 100, for Bush (55) and Finger (45) in LitterKinds.
        /// </summary>
        private static readonly int[] LitterWeights = { 55, 45 };

        private static readonly CoralKind[] LitterKinds = { CoralKind.Bush, CoralKind.Finger };

        /// <summary>
        /// Eleven minimums matched by index with CoralWishMax, CoralTiltMost and CoralHueRing; slot
        /// 4 is 0 in both size tables.
        /// </summary>
        private static readonly float[] CoralWishMin = { 0.8f, 0.45f, 0.9f, 0.45f, 0f, 0.6f, 0.5f, 0.35f, 0.7f, 0.3f, 0.3f };  // anemones and stars: small (guess)

        /// <summary>
        /// Every maximum is at least its CoralWishMin partner, e.g. slot 2 spans 0.9–1.7.
        /// </summary>
        private static readonly float[] CoralWishMax = { 1.5f, 0.8f, 1.7f, 0.9f, 0f, 1.2f, 1.1f, 0.7f, 1.3f, 0.6f, 0.5f };

        /// <summary>
        /// Whole-number ceilings from 0 to 10, read at the same index as the coral size tables.
        /// </summary>
        private static readonly int[] CoralTiltMost = { 10, 8, 6, 4, 5, 6, 10, 8, 6, 0, 0 };  // anemones and stars lie flat (guess)

        /// <summary>
        /// Four rows of seven weights, each of which sums to exactly 100; row three puts 42 on its
        /// third slot, while row four is the most even, at 12–22.
        /// </summary>
        private static readonly int[][] CoralThemeWeights =
        {
            new[] { 32, 20, 18, 5, 10, 10, 5 },
            new[] { 5, 10, 15, 28, 15, 18, 9 },
            new[] { 12, 8, 42, 8, 5, 10, 15 },
            new[] { 16, 12, 22, 12, 12, 13, 13 }
        };

        /// <summary>
        /// Eleven distinct values covering 0–9 and 11; since none repeats, no two coral slots map
        /// to the same entry.
        /// </summary>
        private static readonly int[] CoralHueRing = { 6, 0, 1, 2, 9, 3, 11, 7, 8, 4, 5 };

        /// <summary>
        /// Six distinct values.
        /// </summary>
        private static readonly int[] CoralStony = { 9, 11, 3, 1, 7, 10 };

        // index order: the clutter's bands - starfish, crabs, fish schools, jellyfish, urchins,
        // snails, hermit crabs, trumpets
        private static readonly int[] CritterLeast = { 3, 1, 1, 1, 3, 1, 1, 1 };

        /// <summary>
        /// Each maximum is at least its CritterLeast partner at the same index; band 5 is fixed at
        /// exactly one, and its spread and gap are 0.
        /// </summary>
        private static readonly int[] CritterMost = { 7, 3, 3, 4, 8, 1, 2, 4 };

        /// <summary>
        /// Per-band spread, read with CritterGap; every non-zero gap is smaller than its band's
        /// spread, e.g. 0.07 against 0.35 for band 4.
        /// </summary>
        private static readonly float[] CritterSpread = { 1.1f, 0.8f, 0.5f, 1.2f, 0.35f, 0f, 1.6f, 1f };

        private static readonly float[] CritterGap = { 0.30f, 0.30f, 0.15f, 0.30f, 0.07f, 0f, 0.9f, 0.4f };

        /// <summary>
        /// Lower size factors, with CritterSizeMax at the same index holding the upper ones; every
        /// minimum is below its maximum, and band 5 runs from 1.0 to 1.2.
        /// </summary>
        private static readonly float[] CritterSizeMin = { 0.8f, 0.85f, 0.8f, 0.8f, 0.8f, 1f, 0.8f, 0.9f };

        private static readonly float[] CritterSizeMax = { 1.25f, 1.3f, 1.3f, 1.2f, 1.3f, 1.2f, 1.2f, 1.3f };

        /// <summary>
        /// Four opaque crab colours, alpha set to 1 by the three-argument constructor.
        /// </summary>
        private static readonly Color[] CrabTints =
        {
            new Color(0.9f, 0.22f, 0.12f), new Color(0.98f, 0.5f, 0.16f),
            new Color(0.78f, 0.66f, 0.48f), new Color(0.62f, 0.2f, 0.28f)
        };

        /// <summary>
        /// Five shell colours, the first being pure white (1, 1, 1, 1).
        /// </summary>
        private static readonly Color[] SnailTints =
        {
            Color.white, new Color(1f, 0.8f, 0.62f), new Color(0.98f, 0.76f, 0.92f),
            new Color(0.78f, 0.88f, 1f), new Color(1f, 0.95f, 0.55f)
        };

        /// <summary>
        /// Three near-white colours, so picks from this palette differ only slightly.
        /// </summary>
        private static readonly Color[] HermitTints =
        {
            Color.white, new Color(1f, 0.9f, 0.82f), new Color(0.92f, 0.95f, 1f)
        };

        /// <summary>
        /// Six saturated colours, each of them opaque.
        /// </summary>
        private static readonly Color[] DusterTints =
        {
            new Color(1f, 0.25f, 0.2f), new Color(0.68f, 0.32f, 0.95f), new Color(1f, 0.55f, 0.15f),
            new Color(1f, 0.86f, 0.25f), new Color(1f, 0.72f, 0.82f), new Color(0.35f, 0.58f, 1f)
        };

        /// <summary>
        /// Three opaque glow colours, internal so other types can read them.
        /// </summary>
        internal static readonly Color[] CucumberGlows =
            { new Color(0.2f, 1f, 0.85f), new Color(0.66f, 0.38f, 1f), new Color(0.72f, 1f, 0.30f) };

        /// <summary>
        /// Three muted, close-set colours whose components all lie between 0.42 and 0.62.
        /// </summary>
        internal static readonly Color[] OctopusCamo =
            { new Color(0.56f, 0.50f, 0.42f), new Color(0.62f, 0.56f, 0.46f), new Color(0.50f, 0.48f, 0.44f) };

        /// <summary>
        /// Three near-white tints led by pure white.
        /// </summary>
        private static readonly Color[] RayTints =
        {
            Color.white, new Color(0.92f, 0.88f, 0.82f), new Color(1f, 0.95f, 0.9f)
        };

        /// <summary>
        /// Five colours running from pale yellow through orange and red to brown and near-white.
        /// </summary>
        private static readonly Color[] HorseTints =
        {
            new Color(1f, 0.92f, 0.5f), new Color(1f, 0.62f, 0.32f), new Color(0.9f, 0.38f, 0.3f),
            new Color(0.72f, 0.58f, 0.42f), new Color(1f, 1f, 0.92f)
        };

        /// <summary>
        /// Critter groups keyed by int, each list paired with the Layout it was built for.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, List<CritterGroup>>> CritterKept = new Dictionary<int, KeyValuePair<Layout, List<CritterGroup>>>();

        /// <summary>
        /// A two-level map: an entry needs both the ulong and the uint key, and a miss on the outer
        /// key means there is no inner dictionary to add to until one is created.
        /// </summary>
        private static readonly Dictionary<ulong, Dictionary<uint, List<CritterGroup>>> CaveCritterStore = new Dictionary<ulong, Dictionary<uint, List<CritterGroup>>>();

        /// <summary>
        /// Shared empty group list; it must never be added to, as every reader gets the same
        /// instance.
        /// </summary>
        private static readonly List<CritterGroup> NoCritters = new List<CritterGroup>();

        /// <summary>
        /// A single static list reused across calls, so its contents stay valid only until the next
        /// time it is filled.
        /// </summary>
        private static readonly List<int> _places = new List<int>();

        /// <summary>
        /// −1 cannot equal any list count, since counts are never negative, so the first comparison
        /// against a real count always differs.
        /// </summary>
        private static int _placesCount = -1;

        /// <summary>
        /// Dolphin plans keyed by int, each list paired with the Layout it was built from.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, List<DolphinPlan>>> DolphinKept = new Dictionary<int, KeyValuePair<Layout, List<DolphinPlan>>>();

        /// <summary>
        /// Shared empty plan list that must not be added to.
        /// </summary>
        private static readonly List<DolphinPlan> NoDolphins = new List<DolphinPlan>();

        /// <summary>
        /// Ten names matched by index with JungleWeight, JungleSizeMin and JungleSizeMax; the last
        /// slot is null, so a pick that lands on it yields no name, and any lookup by that name has
        /// to handle null.
        /// </summary>
        internal static readonly string[] JungleNames =
        {
            "Jungle_Aleo", "Jungle_Monstera", "Jungle_Monstera_Thick", "Jungle_Tiny",
            "Jungle_Bush", "Jungle_Weed_Small", "Jungle_Weed_Big",
            "Jungle_PalmTree_Thin", "Jungle_PalmTree_Crook", null
        };

        /// <summary>
        /// The weights sum to 18.85, so if they are read as proportions the null slot's 1.5 gives
        /// about an 8% share, while the two palm entries (0.5 and 0.35) are the rarest.
        /// </summary>
        internal static readonly float[] JungleWeight = { 3f, 2f, 2f, 3f, 1.5f, 3f, 2f, 0.5f, 0.35f, 1.5f };

        /// <summary>
        /// Lower size bounds; every slot is below its JungleSizeMax partner, and the two palm slots
        /// run far larger than the rest (3.5–5.5 and 3–4.5).
        /// </summary>
        internal static readonly float[] JungleSizeMin = { 0.5f, 0.8f, 0.8f, 0.35f, 0.9f, 0.4f, 0.6f, 3.5f, 3f, 0.3f };

        internal static readonly float[] JungleSizeMax = { 0.9f, 1.4f, 1.3f, 0.7f, 1.5f, 0.7f, 1f, 5.5f, 4.5f, 0.5f };

        /// <summary>
        /// Eel groups keyed by int, each list paired with its Layout.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, List<EelGroup>>> EelKept = new Dictionary<int, KeyValuePair<Layout, List<EelGroup>>>();

        /// <summary>
        /// Shared empty eel list that must not be added to.
        /// </summary>
        private static readonly List<EelGroup> NoEels = new List<EelGroup>();

        /// <summary>
        /// Seventeen slash-separated hierarchy paths, compared character for character, so case and
        /// spacing ("front half" against "Back Half") must stay exactly as written; "Wings.003" has
        /// no parent prefix.
        /// </summary>
        internal static readonly string[] WreckParts =
        {
            "front half", "Back Half",
            "Back Half/Wings.001", "Back Half/Tail.001", "Back Half/ground.001", "Back Half/Wings.002",
            "Wings.003",
            "Back Half/Frame.001", "Back Half/Frame.002", "Back Half/Frame.003", "Back Half/Frame.004",
            "Back Half/Frame.005", "Back Half/Frame.006", "front half/Door", "front half/Door.001",
            "front half/Frame.007", "front half/Frame.008"
        };

        // the remembered combined layouts, by generation
        private static readonly Dictionary<int, KeyValuePair<ChainInstance, Layout>> Kept = new Dictionary<int, KeyValuePair<ChainInstance, Layout>>();

        /// <summary>
        /// Holds Tasks that may still be running: reading Result blocks until the Layout is ready,
        /// and a faulted Task throws an AggregateException at that point rather than here.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<ChainInstance, Task<Layout>>> Ahead = new Dictionary<int, KeyValuePair<ChainInstance, Task<Layout>>>();

        /// <summary>
        /// Point arrays keyed by int, each paired with the Layout they were taken from.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, Vector3[]>> Spots = new Dictionary<int, KeyValuePair<Layout, Vector3[]>>();

        /// <summary>
        /// Jellyfish swarms keyed by int, each list paired with its Layout, and kept apart from
        /// JellyKeptHell.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, List<JellySwarm>>> JellyKept = new Dictionary<int, KeyValuePair<Layout, List<JellySwarm>>>();

        /// <summary>
        /// One bool per key, stored in its own map beside JellyKept in the same way that
        /// BlueKeptHell sits beside BlueKept.
        /// </summary>
        private static readonly Dictionary<int, bool> JellyKeptHell = new Dictionary<int, bool>();

        /// <summary>
        /// Shared empty swarm list that must not be added to.
        /// </summary>
        private static readonly List<JellySwarm> NoJellies = new List<JellySwarm>();

        /// <summary>
        /// Four areas, each about 1.6 times the one before (16 → 26 → 42 → 68).
        /// </summary>
        private static readonly float[] KelpAreaOfTier = { 16f, 26f, 42f, 68f };

        // blade counts per clump, growing with the tier
        internal static readonly int[] KelpClumpBlades = { 3, 4, 5, 5, 6, 7 };

        /// <summary>
        /// Ten hierarchy paths; five Frame paths and "Wings.003" also appear in WreckParts, and the
        /// " (1)" suffixes are part of the names.
        /// </summary>
        internal static readonly string[] DebrisParts =
        {
            "Back Half/Frame.002 (1)", "Back Half/Wings.004", "Back Half/Wings.002 (1)", "front half/ground",
            "Back Half/Frame.004", "Back Half/Frame.005", "Back Half/Frame.006", "Back Half/Frame.001",
            "Back Half/Frame.003", "Wings.003"
        };

        /// <summary>
        /// Point arrays keyed by int, each paired with the Layout it belongs to.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, Vector3[]>> SpringKept = new Dictionary<int, KeyValuePair<Layout, Vector3[]>>();

        /// <summary>
        /// A flat array of signed 16-bit values; every entry fits well within short's −32768..32767
        /// range, and the positions of entries must be kept exactly as listed.
        /// </summary>
        private static readonly short[] GroundTable =
        {
            -142, -116, -89, -72, -56, -40, -24, -12, -2, 4, 13, 23, 33, 39, 43, 48, 52, 59, 66, 73, 80, 82, 80, 80, 83, 85, 86, 90, 92, 95, 99, 99,
            95, 91, 85, 78, 69, 54, 37, 14, -7, -27, -48, -69, -88, -110, -132, -139, -113, -87, -69, -53, -37, -21, -9, 2, 9, 18, 28, 38, 42, 45, 49, 53,
            60, 68, 75, 81, 82, 79, 80, 83, 87, 88, 93, 96, 99, 105, 107, 103, 100, 96, 87, 77, 65, 46, 23, 0, -21, -42, -63, -82, -100, -123, -136, -111,
            -85, -66, -50, -33, -17, -5, 6, 15, 25, 34, 44, 46, 49, 52, 54, 62, 70, 77, 81, 82, 79, 81, 84, 88, 91, 96, 101, 104, 110, 115, 110, 107,
            104, 97, 86, 75, 55, 31, 7, -15, -36, -57, -76, -94, -117, -130, -106, -81, -62, -45, -29, -13, 2, 15, 25, 34, 43, 50, 52, 55, 58, 62, 65, 72,
            77, 82, 81, 80, 82, 86, 89, 93, 99, 104, 108, 114, 120, 118, 116, 111, 105, 97, 86, 65, 41, 17, -8, -29, -51, -70, -88, -113, -124, -100, -73, -54,
            -39, -23, -3, 13, 25, 34, 43, 51, 58, 59, 62, 66, 69, 73, 77, 78, 82, 81, 82, 84, 88, 91, 95, 101, 106, 114, 120, 127, 127, 124, 119, 113,
            106, 96, 77, 52, 26, 2, -22, -44, -64, -85, -110, -118, -93, -66, -46, -31, -12, 8, 26, 37, 46, 55, 63, 69, 68, 72, 76, 80, 84, 83, 81, 83,
            82, 83, 86, 90, 93, 97, 103, 111, 121, 128, 133, 135, 131, 126, 121, 114, 103, 87, 61, 35, 12, -12, -36, -60, -83, -108, -111, -85, -59, -39,
            -23, -4, 19, 38, 51, 61, 68, 76, 80, 79, 82, 86, 92, 98, 93, 87, 84, 84, 85, 88, 92, 95, 99, 107, 118, 128, 136, 139, 142, 139, 134, 128,
            121, 110, 92, 70, 44, 21, -3, -27, -57, -80, -105, -103, -78, -52, -31, -15, 5, 27, 49, 65, 76, 82, 88, 89, 90, 92, 100, 106, 112, 106, 95, 89,
            88, 87, 90, 95, 99, 103, 111, 123, 135, 143, 145, 147, 145, 141, 136, 129, 116, 97, 76, 53, 30, 7, -22, -52, -77, -103, -95, -70, -45, -23, -7, 13,
            36, 53, 73, 84, 90, 95, 98, 100, 102, 108, 116, 124, 115, 102, 95, 93, 92, 94, 98, 102, 107, 114, 126, 138, 147, 150, 151, 149, 146, 142, 135, 122,
            102, 82, 61, 38, 14, -16, -47, -74, -100, -87, -63, -39, -16, 2, 22, 42, 57, 77, 92, 97, 103, 108, 110, 112, 115, 123, 130, 123, 110, 100, 98, 96,
            98, 102, 106, 111, 118, 129, 140, 150, 155, 155, 153, 151, 148, 141, 128, 107, 87, 66, 45, 21, -10, -42, -71, -98, -83, -55, -32, -9, 11, 30, 46, 62,
            80, 94, 103, 109, 115, 117, 119, 119, 126, 131, 128, 116, 106, 104, 102, 102, 106, 110, 115, 123, 132, 142, 153, 158, 158, 157, 155, 153, 145, 133, 113, 92,
            71, 51, 28, -2, -35, -67, -94, -80, -53, -30, -6, 16, 34, 50, 66, 83, 96, 106, 115, 121, 124, 125, 126, 128, 130, 129, 119, 110, 108, 107, 106, 110,
            114, 119, 126, 134, 145, 155, 160, 161, 159, 158, 154, 146, 133, 115, 96, 76, 56, 34, 5, -27, -60, -91, -76, -52, -29, -5, 18, 38, 54, 70, 87, 98,
            108, 118, 126, 130, 130, 130, 128, 129, 128, 120, 114, 111, 109, 109, 112, 116, 122, 128, 137, 147, 158, 162, 164, 162, 161, 154, 145, 133, 115, 98, 79, 59,
            38, 12, -19, -56, -89, -75, -52, -29, -5, 18, 40, 57, 73, 90, 100, 110, 120, 129, 132, 132, 131, 129, 128, 127, 120, 116, 114, 112, 111, 115, 119, 124,
            131, 140, 150, 160, 164, 166, 165, 161, 152, 143, 133, 115, 97, 80, 62, 39, 14, -14, -52, -87, -74, -52, -29, -6, 18, 41, 58, 73, 88, 100, 111, 121,
            130, 133, 135, 133, 131, 129, 127, 121, 119, 117, 114, 113, 117, 122, 127, 134, 143, 153, 163, 166, 168, 168, 160, 151, 142, 132, 115, 97, 78, 60, 37, 12,
            -15, -47, -85, -74, -52, -30, -8, 16, 40, 56, 71, 86, 100, 111, 121, 129, 133, 135, 134, 132, 131, 128, 123, 121, 119, 117, 116, 120, 125, 129, 137, 147,
            156, 165, 167, 169, 168, 159, 150, 140, 130, 111, 93, 75, 57, 35, 9, -17, -48, -81, -75, -53, -30, -11, 13, 36, 52, 68, 83, 97, 111, 121, 127, 133,
            135, 135, 134, 132, 129, 125, 123, 121, 119, 118, 123, 128, 132, 140, 150, 157, 164, 166, 167, 165, 157, 148, 139, 125, 106, 88, 69, 51, 28, 3, -23, -50,
            -81, -77, -54, -31, -12, 10, 32, 48, 64, 80, 95, 108, 119, 126, 132, 135, 135, 135, 133, 130, 128, 125, 123, 120, 120, 125, 129, 134, 141, 149, 157, 163,
            164, 165, 161, 154, 146, 134, 120, 101, 82, 63, 45, 21, -3, -28, -52, -79, -80, -55, -33, -14, 7, 28, 44, 60, 76, 91, 104, 115, 122, 129, 132, 133,
            133, 131, 128, 128, 126, 122, 118, 119, 123, 128, 132, 138, 146, 153, 157, 160, 161, 155, 148, 141, 129, 114, 94, 75, 57, 38, 14, -8, -32, -54, -77, -83,
            -57, -34, -15, 4, 23, 39, 55, 70, 85, 100, 110, 118, 125, 128, 130, 130, 129, 126, 128, 127, 121, 115, 118, 122, 126, 131, 135, 143, 147, 151, 155, 154,
            147, 140, 133, 121, 105, 86, 67, 51, 32, 8, -13, -36, -55, -75, -87, -62, -37, -18, 2, 19, 34, 49, 64, 79, 94, 104, 112, 120, 124, 125, 127, 125,
            123, 125, 126, 120, 113, 115, 119, 124, 128, 133, 137, 141, 145, 149, 146, 139, 132, 124, 112, 95, 78, 59, 44, 26, 3, -18, -40, -56, -77, -91, -67, -41,
            -21, -2, 12, 25, 40, 55, 70, 85, 96, 104, 112, 116, 117, 119, 119, 118, 120, 121, 115, 109, 110, 114, 119, 123, 126, 130, 134, 138, 139, 137, 130, 123,
            114, 101, 85, 68, 52, 37, 19, -2, -22, -42, -58, -78, -95, -71, -46, -24, -7, 7, 20, 32, 47, 62, 76, 88, 96, 104, 108, 110, 112, 112, 113, 115,
            116, 110, 104, 105, 109, 113, 117, 120, 124, 127, 128, 130, 128, 121, 112, 103, 90, 74, 58, 43, 28, 13, -6, -27, -44, -60, -79, -99, -75, -50, -27, -13,
            0, 13, 26, 38, 53, 67, 79, 87, 95, 100, 102, 104, 106, 107, 109, 110, 105, 100, 99, 103, 106, 109, 112, 115, 116, 117, 119, 118, 109, 100, 91, 79,
            63, 47, 33, 19, 5, -15, -32, -47, -62, -78, -105, -80, -56, -34, -21, -8, 5, 17, 30, 43, 56, 68, 76, 84, 91, 93, 95, 96, 99, 100, 101, 96,
            91, 91, 94, 97, 100, 103, 104, 104, 106, 108, 107, 98, 89, 80, 67, 53, 36, 24, 9, -5, -23, -38, -51, -67, -83, -111, -86, -63, -43, -29, -16, -3,
            8, 21, 32, 45, 57, 65, 73, 81, 83, 85, 87, 89, 91, 92, 87, 83, 83, 85, 88, 92, 93, 94, 93, 95, 96, 94, 87, 78, 68, 56, 42, 26, 13, 0,
            -14, -30, -43, -57, -72, -88, -117, -92, -71, -51, -37, -24, -11, -1, 12, 23, 34, 47, 55, 63, 70, 74, 76, 77, 79, 82, 83, 79, 75, 74, 77, 80,
            82, 82, 83, 82, 83, 84, 82, 75, 66, 57, 44, 31, 15, 3, -10, -24, -36, -49, -63, -76, -92, -122, -100, -78, -59, -45, -32, -19, -10, 4, 14, 23,
            35, 44, 52, 60, 64, 66, 67, 69, 71, 72, 69, 66, 65, 68, 70, 71, 71, 72, 70, 71, 73, 70, 63, 55, 45, 32, 19, 4, -8, -20, -33, -45, -58, -71,
            -83, -96, -130, -108, -86, -67, -53, -39, -26, -18, -5, 5, 12, 24, 33, 41, 49, 53, 54, 55, 58, 60, 60, 58, 55, 54, 57, 59, 60, 60, 61, 59,
            59, 61, 58, 51, 43, 34, 21, 8, -6, -18, -29, -43, -55, -67, -80, -92, -105, -139, -116, -94, -76, -61, -47, -34, -25, -14, -4, 2, 13, 22, 30, 36,
            41, 43, 44, 46, 49, 49, 47, 44, 43, 46, 48, 49, 49, 49, 47, 47, 48, 46, 39, 31, 22, 9, -4, -17, -28, -39, -53, -64, -76, -89, -102, -115,
            -148, -125, -102, -84, -69, -55, -42, -33, -23, -13, -7, 2, 11, 19, 24, 30, 31, 32, 35, 37, 37, 35, 33, 32, 35, 36, 38, 38, 38, 35, 35, 36,
            33, 26, 19, 10, -3, -16, -29, -39, -50, -62, -74, -86, -98, -111, -124, -157, -133, -112, -92, -77, -63, -50, -41, -32, -22, -15, -9, 1, 6, 12, 18, 20,
            21, 24, 26, 25, 23, 22, 21, 23, 25, 26, 27, 27, 24, 22, 24, 19, 13, 6, -2, -15, -28, -42, -51, -61, -72, -83, -95, -108, -120, -133, -166, -143,
            -121, -101, -84, -71, -58, -49, -40, -31, -24, -18, -11, -6, 0, 5, 7, 8, 11, 14, 13, 11, 10, 10, 12, 14, 15, 16, 15, 12, 10, 11, 6, 0,
            -7, -14, -28, -41, -54, -64, -73, -83, -94, -106, -118, -131, -144, -177, -152, -131, -110, -93, -79, -66, -57, -48, -40, -34, -28, -23, -18, -12, -8, -8,
            -7, -1, 1, 1, -1, -2, -1, 1, 2, 4, 5, 3, 0, -3, -1, -8, -14, -20, -27, -40, -53, -67, -76, -85, -95, -106, -118, -133, -145, -158, -189, -162,
            -140, -120, -101, -87, -74, -65, -56, -50, -44, -38, -36, -30, -25, -21, -22, -21, -14, -11, -11, -13, -14, -12, -11, -9, -8, -7, -8, -11, -14, -15, -21, -27,
            -33, -40, -53, -66, -80, -89, -98, -107, -118, -131, -146, -160, -172, -200, -173, -150, -130, -109, -95, -82, -73, -65, -60, -54, -48, -48, -43, -37, -35, -36,
            -35, -27, -24, -23, -25, -25, -23, -23, -21, -20, -18, -20, -23, -26, -28, -35, -41, -46, -53, -65, -79, -92, -101, -110, -119, -130, -145, -160, -174, -187,
            -211, -184, -160, -139, -119, -103, -90, -81, -74, -70, -64, -59, -59, -55, -49, -48, -50, -49, -41, -37, -36, -37, -36, -36, -35, -33, -31, -30, -31, -35,
            -38, -42, -48, -54, -60, -65, -78, -91, -105, -114, -123, -132, -143, -158, -174, -188, -202, -223, -195, -169, -149, -129, -111, -98, -90, -83, -80, -75, -69, -70,
            -67, -62, -62, -64, -63, -55, -50, -49, -49, -48, -48, -48, -44, -43, -42, -43, -46, -49, -55, -62, -68, -73, -79, -91, -104, -118, -127, -136, -145, -157,
            -173, -188, -203, -216, -234, -207, -181, -161, -141, -122, -108, -99, -92, -89, -85, -80, -81, -80, -76, -76, -78, -77, -69, -62, -62, -61, -61, -60, -60, -56,
            -55, -53, -54, -57, -61, -68, -75, -81, -87, -92, -105, -119, -132, -142, -151, -160, -173, -188, -203, -220, -235, -247, -220, -194, -172, -152, -133, -119, -108, -102,
            -99, -95, -91, -92, -92, -89, -90, -92, -91, -83, -75, -74, -73, -73, -72, -72, -68, -66, -65, -66, -69, -72, -80, -89, -95, -100, -106, -120, -133, -146,
            -157, -166, -175, -189, -204, -219, -237, -254, -261, -233, -207, -184, -164, -143, -129, -117, -111, -108, -105, -102, -103, -104, -103, -103, -106, -105, -97, -89,
            -87, -85, -85, -85, -84, -81, -78, -77, -77, -80, -84, -92, -103, -108, -114, -120, -134, -148, -161, -172, -181, -191, -205, -220, -236, -254, -273, -275, -246, -220,
            -195, -175, -154, -140, -126, -121, -118, -115, -113, -114, -116, -116, -117, -120, -118, -111, -103, -99, -98, -97, -97, -97, -93, -90, -88, -88, -92, -96, -105, -118,
            -122, -128, -134, -148, -162, -175, -186, -195, -206, -221, -236, -252, -271, -291, -289, -260, -232, -207, -187, -164, -151, -137, -131, -128, -125, -124, -126, -128,
            -129, -131, -134, -132, -125, -117, -112, -110, -110, -109, -109, -106, -101, -100, -100, -103, -109, -119, -132, -137, -142, -148, -161, -177, -189, -201, -210, -222,
            -237, -252, -269, -289, -309, -303, -274, -246, -219, -198, -177, -162, -148, -141, -139, -136, -136, -138, -141, -143, -144, -147, -146, -139, -132, -127, -122, -122,
            -122, -121, -118, -114, -112, -111, -115, -121, -133, -146, -152, -156, -162, -175, -191, -203, -215, -225, -238, -252, -269, -286, -306, -326
        };

        // the circle's directions: east first, counter-clockwise. float roots 2^-0.5 are not
        // exactly what sqrt(0.5f) gives, and the parity spots must match the make bit for bit.
        private static readonly float[] DirX =
        {
            1f, 0.9238795f, 0.70710677f, 0.38268343f, 0f, -0.38268343f, -0.70710677f, -0.9238795f,
            -1f, -0.9238795f, -0.70710677f, -0.38268343f, 0f, 0.38268343f, 0.70710677f, 0.9238795f
        };

        /// <summary>
        /// Pairs with DirX by index at 22.5° steps; each DirZ entry equals the DirX entry four
        /// slots earlier, so index 4 gives (0, 1) and index 2 gives (0.70710677, 0.70710677).
        /// </summary>
        private static readonly float[] DirZ =
        {
            0f, 0.38268343f, 0.70710677f, 0.9238795f, 1f, 0.9238795f, 0.70710677f, 0.38268343f,
            0f, -0.38268343f, -0.70710677f, -0.9238795f, -1f, -0.9238795f, -0.70710677f, -0.38268343f
        };

        /// <summary>
        /// DirX and DirZ are declared above it in this part, so they are already set when
        /// MakeShoreDirs runs; static fields from other parts come with no such ordering.
        /// </summary>
        private static readonly Vector2[] ShoreDirs = MakeShoreDirs();

        /// <summary>
        /// Four opaque squid colours, from pale orange to near-white.
        /// </summary>
        private static readonly Color[] SquidTints = new Color[]
        {
            new Color(1f, 0.62f, 0.5f), new Color(1f, 0.78f, 0.74f), new Color(0.95f, 0.82f, 0.62f), new Color(0.96f, 0.94f, 0.95f)
        };

        /// <summary>
        /// Squid lists keyed by int, each paired with the Layout they were built for.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Layout, List<Squid>>> SquidKept = new Dictionary<int, KeyValuePair<Layout, List<Squid>>>();

        /// <summary>
        /// Shared empty squid list; like the other empty lists, it must never be added to.
        /// </summary>
        private static readonly List<Squid> NoSquids = new List<Squid>();
    }
}
