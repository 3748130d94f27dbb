/*
 * Builds the swamp-style start clearing for one chain kind and adds its own dressing on top of the
 * shared plot. The read-only overrides give the base style static tables for layers, ponds,
 * landmarks and the climb. The Citadel kind swaps the ridges, the ambience beds and the ponds.
 * Dress works on one FinalAscentStartPlot in a fixed order: it measures the fence templates, turns
 * the scout toward the nearest luggage past the front, then places signposts, path fences, wall
 * posts and one large bare mangrove. Each placement reads ground, free space and seeded rolls from
 * the plot and reserves the ground it takes, so later steps avoid earlier pieces. A Tally collects
 * the counts for one summary log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Gloom's start clearing dressing: aims the scout at the nearest luggage beyond the front,
    /// sets signposts beside the path, fences along it, wall posts at the sides and one
    /// silhouette tree on a wall.
    /// </summary>
    internal sealed class FinalAscentStartGloom : FinalAscentStartStyle
    {
        /// <summary>
        /// Prefix written before every log message from this class.
        /// </summary>
        const string Tag = "[FinalAscent]";
        /// <summary>
        /// Salts passed to p.Roll and to the layer tables, one per placement step, so each step
        /// draws its rolls under its own key.
        /// </summary>
        const uint SaltScout = 30721;
        const uint SaltRuin = 30722;
        const uint SaltPond = 30723;
        const uint SaltGiant = 30724;
        const uint SaltFence = 30725;
        const uint SaltPost = 30726;
        const uint SaltSign = 30727;
        const uint SaltTrees = 30736;
        const uint SaltCover = 30752;
        const uint SaltLandmarkSide = 23809;
        const string SwampRock = "M_SwampRock_Swampy_2";
        const string BasaltRock = "M_SwampRock_Swampy_1";
        const string ScoutName = "Frozen Scout Point";
        /// <summary>
        /// Inset from p.Left and p.Right that the wall posts and the silhouette tree keep clear of.
        /// </summary>
        const float WallEdge = 14f;
        const string LuggagePath = "Swamp_Segment/Props/";
        /// <summary>
        /// Path fences start FenceFrom past the anchor and stop FenceBeyond past the front line
        /// p.Zf or after FenceMost panels. Consecutive panels are 8 to 12 m apart, unless
        /// FenceStride times the panel's half length is larger. FenceClear is the smallest gap kept
        /// between a panel and the path line, and FenceNudge is how far each retry moves the panel
        /// outward.
        /// </summary>
        const float FenceFrom = 30f;
        const float FenceBeyond = 66f;
        const int FenceMost = 24;
        const float FenceStepMin = 8f;
        const float FenceStepMax = 12f;
        const float FenceStride = 1.3f;
        const float FenceSideSpread = 1f;
        const float FenceNudge = 1.5f;
        const float FenceClear = 5.5f;
        /// <summary>
        /// SetPanel tests PanelReach (0.8) of a template's footprint on a grid about PanelGap
        /// apart. Each grid point needs a free disc of PanelDisc, the ground spread must stay
        /// within PanelSpread, and the panel is seated PanelSeat above the lowest point. Panels
        /// drops templates buried less than PanelBuriedMin or standing less than PanelAboveMin.
        /// </summary>
        const float PanelReach = 0.8f;
        const float PanelGap = 4f;
        const float PanelDisc = 1.5f;
        const float PanelSpread = 4.5f;
        const float PanelSeat = 0.3f;
        const float PanelBuriedMin = 2.5f;
        const float PanelAboveMin = 3f;
        const float PanelFlat = 0.4f;
        /// <summary>
        /// Each wall gets 6 to 10 posts, spread from 8 m past Z0 + 36 up to 24 m before the front.
        /// Each post sits 6 to 20 m inside the wall inset and is turned by a lean of up to ±0.25.
        /// </summary>
        const int PostMin = 6;
        const int PostMax = 10;
        const float PostFromBack = 8f;
        const float PostFrontGap = 24f;
        const float PostOffMin = 6f;
        const float PostOffSpan = 14f;
        const float PostSlant = 0.5f;
        const float SignHead = 27f;
        const float SignHeadSpread = 3f;
        const float SignSide = 2.5f;
        const float SignStep = 35f;
        const float SignStepSpread = 3f;
        const int SignMost = 3;
        const float SignDisc = 1f;
        const float SignStoneGap = 1.8f;
        const float Seat = 0.15f;
        /// <summary>
        /// The silhouette tree is scaled 0.55 and set 16 m inside the wall inset. It is tried in a
        /// 22 m window that starts 52 m behind the front, needs a free 10 m disc and is sunk 1 m.
        /// </summary>
        const float GiantScale = 0.55f;
        const float GiantInset = 16f;
        const float GiantBack = 52f;
        const float GiantSpan = 22f;
        const float GiantDisc = 10f;
        const float GiantSink = 1f;
        const float TreeSinkMin = 0.005f;
        const float TreeSinkMax = 0.018f;
        const float TreeFoot = 0.15f;
        const float TreeCanopy = 0.2f;
        const float PondHullGap = 28f;
        /// <summary>
        /// Reed scale range, the foot fraction and the largest drop under the foot used by
        /// ReedLevelAt, and the sink range of reeds placed by the layers below.
        /// </summary>
        const float ReedMin = 0.68f;
        const float ReedMax = 1.27f;
        const float ReedRimMax = 0.85f;
        const float ReedFoot = 0.75f;
        const float ReedSinkMin = 0.1f;
        const float ReedSinkMax = 0.16f;
        const float ReedLevel = 0.8f;
        internal const float ReedScatterSinkMin = 0.7f;
        internal const float ReedScatterSinkMax = 1f;
        /// <summary>
        /// Low rolling ground for the clearing, with 26 mounds rising 0.12 to 0.28.
        /// </summary>
        private static readonly StartRelief Hummocks = new StartRelief
        {
            Hill = 4f, Rough = 1.4f, Mounds = 26, MoundMax = 32f,
            RiseMin = 0.12f, RiseMax = 0.28f, RockMul = 1f
        };
        static readonly string[] Ridge = { "Swamp_Segment/RockFinalSmall", "Swamp_Segment/Ramp In" };
        static readonly string[] Green = { "Cattail Bunch", "VenusLeaves" };
        static readonly string[] Beds = { "SleepyFog/GloomAmbience" };
        static readonly string[] Mangrove = { "MangroveTreeBare" };
        static readonly string[] Leafy = { "MangroveTree" };
        static readonly string[] Basalt = { "Basalt Column Fixed Variant" };
        static readonly string[] Reeds = { "Reed bundle" };
        static readonly string[] Small = { "RockFinalSmall" };
        static readonly string[] Crest = { "RockFinalSmall", "Rock_Round.016" };
        static readonly string[] Scree = { "Rock_Lil.002" };
        static readonly string[] Fences = { "Fence Short Wavy", "Fence Double" };
        static readonly string[] Holders = { "SwampLuggageHigh", "SwampLuggageLow" };
        static readonly string[] Flat = { "VenusLeaves" };
        /// <summary>
        /// Order matters: row j of CoverDensity belongs to CoverZones[j]. The zone index also sets
        /// the cover and reed salts in MakeLayers.
        /// </summary>
        static readonly StartZone[] CoverZones =
        {
            StartZone.Bed, StartZone.Ring, StartZone.Front, StartZone.Field, StartZone.PathEdge,
            StartZone.Berm, StartZone.Back
        };
        /// <summary>
        /// One row per zone and one column per CoverNames entry. MakeLayers multiplies each value
        /// by GiantDisc (10), so for example VenusLeaves on the path edge gets 4 × 10 = 40 per
        /// hectare.
        /// </summary>
        static readonly float[][] CoverDensity =
        {
            new[] { 4f, 3f }, new[] { 4f, 2.5f }, new[] { 4f, 2.5f }, new[] { 2f, 1.2f }, new[] { 3f, 4f },
            new[] { 2f, 1.2f }, new[] { 2f, 1.2f }
        };
        static readonly string[][] CoverNames = { new[] { "Cattail Bunch" }, new[] { "VenusLeaves" } };
        static readonly float[] CoverScaleMin = { 1f, ReedFoot };
        static readonly float[] CoverScaleMax = { 1.5f, 1.2f };
        /// <summary>
        /// Paired by index with ReedDensity. Each zone's salt is taken from its position in
        /// CoverZones.
        /// </summary>
        static readonly StartZone[] ReedZones =
        {
            StartZone.Ring, StartZone.Front, StartZone.Field, StartZone.Berm, StartZone.Back
        };
        static readonly float[] ReedDensity = { 1.5f, 1.5f, 0.8f, 0.8f, 0.8f };
        /// <summary>
        /// Static initializers run in source order, so this line must stay below every array that
        /// MakeLayers reads; placed above them, it would read nulls.
        /// </summary>
        static readonly StartLayer[] Set = MakeLayers();
        /// <summary>
        /// The scout landmark. Its name is also how AimScout finds the placed copy to turn it.
        /// </summary>
        static readonly StartLandmark Scout = new StartLandmark
        {
            Names = new[] { ScoutName }, DxMin = 5f, DxMax = 8f, ZMin = -6f, ZMax = -3f,
            Footprint = 2.5f, Pedestal = 3f, Salt = SaltScout
        };
        /// <summary>
        /// The ruin side grove: one large floor chunk, plus clusters of floor chunks and wall
        /// chunks around it, kept at least PondHullGap to the side.
        /// </summary>
        static readonly StartLandmark Ruin = new StartLandmark
        {
            Names = new[] { "Temple Floor Chunk" }, ScaleMin = 2f, ScaleMax = 2.5f, DxMin = PondHullGap, DxMax = 42f,
            Footprint = 8f, Pedestal = 6f,
            Parts = new[]
            {
                new StartLayer
                {
                    Names = new[] { "Temple Floor Chunk" }, GroupMin = 2, GroupMax = 3, GroupReach = 11f,
                    ScaleMin = 1f, ScaleMax = 2f, SinkMin = 0.6f, SinkMax = 0.8f, TiltMax = 6f,
                    Shadow = true, Solid = true, Kind = "rock"
                },
                new StartLayer
                {
                    Names = new[] { "TempleWall Chunk" }, GroupMin = 1, GroupMax = 2, GroupReach = FenceStepMax,
                    ScaleMin = 1f, ScaleMax = 2f, SinkMin = 0.12f, SinkMax = 0.25f, TiltMax = 14f,
                    Shadow = true, Solid = true, Kind = "rock"
                }
            },
            Salt = SaltRuin
        };
        static readonly string[] CitadelBeds = { "CitadelAmbience" };

        readonly ChainKind _kind;
        /// <summary>
        /// Results of SetPanel. Steep means the ground under the footprint varied too much, so the
        /// caller may retry with another orientation.
        /// </summary>
        const int Stood = 0, Blocked = 1, Steep = 2;

        /// <summary>
        /// Both pond sets share the size range, the water material and the rim dressing. Only the
        /// gap kept from the hull differs: 0 for ordinary starts and PondHullGap (28) for the
        /// Citadel foreland.
        /// </summary>
        static StartPond MakePools(float hullGap) =>
            new StartPond
            {
                Min = 2, Max = 3, RMin = 6f, RMax = GiantDisc, Depth = 1.1f,
                Material = "M_Water_swamp", ZoneFrom = "WaterHazard_Swamp",
                Rim = new[]
            {
                new StartLayer
                {
                    Names = new[] { "lilypad" }, Most = 3, ScaleMin = PanelSeat, ScaleMax = 0.8f, Solid = true,
                    Kind = "plant"
                },
                new StartLayer
                {
                    Names = Reeds, Most = 2, ScaleMin = ReedMin, ScaleMax = ReedRimMax, OnPivot = true, Kind = "cover"
                },
                new StartLayer
                {
                    Names = new[] { "Cattail Bunch" }, Most = 6, ScaleMin = 1f, ScaleMax = 1.5f, Kind = "cover"
                }
            },
                Salt = SaltPond, HullGap = hullGap
            };

        static readonly StartPond Pools = MakePools(0f);
        static readonly StartPond ForelandPools = MakePools(PondHullGap);

        internal FinalAscentStartGloom(ChainKind kind) => _kind = kind;
        internal override ChainKind Kind => _kind;
        internal override StartRelief Relief => Hummocks;
        /// <summary>
        /// The Citadel kind has no ridge rocks, uses its own ambience bed and keeps its pools 28 m
        /// from the hull.
        /// </summary>
        internal override string[] Ridges => _kind == ChainKind.Citadel ? null : Ridge;
        internal override string[] Plants => Green;
        internal override string[] OutsideBeds => _kind == ChainKind.Citadel ? CitadelBeds : Beds;
        internal override StartLayer[] Layers => Set;
        internal override StartLandmark Landmark => Scout;
        internal override StartLandmark SideGrove => Ruin;
        internal override StartPond Ponds => _kind == ChainKind.Citadel ? ForelandPools : Pools;
        /// <summary>
        /// The practice climb is built from small scree rocks with a top 6 to 9 m high.
        /// </summary>
        static readonly StartClimb Practice = new StartClimb
            { Rocks = Scree, Material = SwampRock, TopMin = 6f, TopMax = 9f };
        internal override StartClimb Climb => Practice;
        internal override string[] LipRocks => Small;
        internal override string[] GateRocks => Small;
        internal override string[] BackRocks => Crest;
        internal override string[] ScreeRocks => Scree;
        internal override string[] StepStones => Scree;
        internal override string[] FlatCover => Flat;
        internal override string RockMaterial => SwampRock;

        /// <summary>True where the ground a reed's foot reaches on all four sides lies no more than
        /// ReedLevel below the ground at its centre.</summary>
        internal static bool ReedLevelAt(System.Func<float, float, float> height, float x, float z, float r)
        {
            // The foot reaches ReedFoot × r from the centre, and each of the four side samples may
            // lie at most ReedLevel below the centre. Example: r = 2 and a centre height of 10
            // give samples 1.5 m out, each of which must be at least 9.2.
            float off = ReedFoot * r, anchor = height(x, z) - ReedLevel;
            return height(x + off, z) >= anchor && height(x - off, z) >= anchor &&
                   height(x, z + off) >= anchor && height(x, z - off) >= anchor;
        }

        /// <summary>
        /// A spaced row layer of tall, shadowed, solid trees standing on their pivot. All Skyline
        /// layers share the same sink and foot values and differ only in zone, spacing, rows, count
        /// and scale.
        /// </summary>
        static StartLayer Skyline(string[] names, StartZone zone, float spacing, int rows, int most,
            float low, float high, uint salt) =>
            new StartLayer
            {
                Names = names, Zone = zone, Spacing = spacing, Rows = rows,
                Most = most, ScaleMin = low, ScaleMax = high, SinkMin = TreeSinkMin, SinkMax = TreeSinkMax,
                OnPivot = true, Foot = TreeFoot, Shadow = true, Solid = true,
                Kind = "tall", Salt = salt
            };

        /// <summary>
        /// Tall tree groups of 1 or 2 within 16 m of each other, with groups kept 30 m apart and a
        /// canopy and crown set for shading.
        /// </summary>
        static StartLayer Trees(string[] names, StartZone zone, int groups, float low, float high, uint salt) =>
            new StartLayer
            {
                Names = names, Zone = zone, Most = groups, GroupMin = 1, GroupMax = 2,
                GroupReach = GiantInset, GroupGap = FenceFrom,
                ScaleMin = low, ScaleMax = high, SinkMin = TreeSinkMin, SinkMax = TreeSinkMax,
                OnPivot = true, Foot = TreeFoot, Shadow = true, Solid = true, Canopy = TreeCanopy, Crown = 0.35f,
                Kind = "tall", Salt = salt
            };

        static StartLayer[] MakeLayers()
        {
            // Each tree and basalt layer uses its own SaltTrees offset from 1 to 11, so no two of
            // them share a salt.
            var layers = new List<StartLayer>
            {
                Skyline(Mangrove, StartZone.Back, 40f, 1, 5, PanelSeat, 0.45f, SaltTrees + 1),
                Skyline(Mangrove, StartZone.Berm, 34f, 2, 8, PanelSeat, 0.45f, SaltTrees + 2),
                Skyline(Leafy, StartZone.Back, 50f, 1, 4, 0.15f, 0.25f, SaltTrees + 6),
                Skyline(Leafy, StartZone.Berm, 40f, 1, 6, 0.15f, 0.25f, SaltTrees + 7),
                Trees(Mangrove, StartZone.Field, 3, 0.28f, 0.4f, SaltTrees + 8),
                Trees(Leafy, StartZone.Field, 2, 0.15f, 0.22f, SaltTrees + 9),
                Trees(Mangrove, StartZone.Ring, 2, 0.25f, 0.35f, SaltTrees + 10),
                Trees(Leafy, StartZone.Ring, 2, 0.15f, 0.2f, SaltTrees + 11),
                new StartLayer
                {
                    Names = Basalt, Zone = StartZone.Berm, PerHa = 25f, Most = PostMax,
                    ScaleMin = PanelSeat, ScaleMax = 0.8f, SinkMin = ReedSinkMin, SinkMax = 0.25f,
                    Shadow = true, Solid = true, Material = BasaltRock, Kind = "rock", Salt = SaltTrees + 3
                },
                new StartLayer
                {
                    Names = Basalt, Zone = StartZone.Field, Most = PostMax,
                    ScaleMin = PanelSeat, ScaleMax = 0.8f, SinkMin = ReedSinkMin, SinkMax = 0.25f,
                    Shadow = true, Solid = true, Material = BasaltRock, Kind = "rock", Salt = SaltTrees + 4
                },
                new StartLayer
                {
                    Names = Reeds, Zone = StartZone.Field, Most = 4, GroupMin = 1, GroupMax = 2,
                    GroupReach = GiantInset, ScaleMin = ReedMin, ScaleMax = ReedMax,
                    SinkMin = ReedSinkMin, SinkMax = ReedSinkMax, OnPivot = true, Foot = ReedFoot,
                    Level = ReedLevel, Kind = "plant", Salt = SaltTrees + 5
                }
            };
            // One reed layer per reed zone. Its salt is SaltCover + 16 + the zone's index in
            // CoverZones, so Ring through Back get offsets 17, 18, 19, 21 and 22. These stay clear
            // of the cover layers' 0 to 14.
            for (int i = 0; i < ReedZones.Length; i++)
                layers.Add(new StartLayer
                {
                    Names = Reeds, Zone = ReedZones[i], PerHa = ReedDensity[i] * GiantDisc,
                    ScaleMin = ReedMin, ScaleMax = ReedMax, SinkMin = ReedSinkMin, SinkMax = ReedSinkMax,
                    OnPivot = true, Foot = ReedFoot, Level = ReedLevel, Kind = "plant",
                    Salt = SaltCover + (uint)(16 + System.Array.IndexOf(CoverZones, ReedZones[i]))
                });
            // One cover layer per plant and zone. The salt offset i × 8 + j gives 0 to 6 for
            // cattails and 8 to 14 for leaves.
            for (int i = 0; i < CoverNames.Length; i++)
                for (int j = 0; j < CoverZones.Length; j++)
                    layers.Add(new StartLayer
                    {
                        Names = CoverNames[i], Zone = CoverZones[j], PerHa = CoverDensity[j][i] * GiantDisc,
                        ScaleMin = CoverScaleMin[i], ScaleMax = CoverScaleMax[i],
                        Kind = "cover", Salt = SaltCover + (uint)(i * 8 + j)
                    });
            return layers.ToArray();
        }

        /// <summary>
        /// Runs after the shared start has been built. Later steps depend on what earlier ones
        /// reserved: fences avoid the signposts, posts avoid the fences, and the giant avoids all
        /// of them.
        /// </summary>
        internal override void Dress(FinalAscentStartPlot p)
        {
            // Does nothing for a place with a ModId, or when the plot has no place or no group to
            // hold pieces.
            if (p == null || p.Place == null || p.Place.ModId != null || p.Group == null) return;
            try
            {
                var panels = Panels(p);
                var tally = new Tally();
                AimScout(p);
                PlaceSigns(p, tally);
                // Only templates that are thin across their length are used along the path. The
                // wall posts cycle through every measured template.
                PlaceFences(p, panels.FindAll(one => one.Flat), tally);
                PlacePosts(p, panels, tally);
                PlaceGiant(p);
                // Folds the final piece count into the plot's print, so a different layout gives a
                // different value.
                Fold(p, p.Group.childCount);
                Plugin.Log.LogInfo(Tag + " " + FenceLine(panels, tally));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Start Gloom dress failed (" + e.Message + ") - the pieces placed so far stay.");
            }
        }

        /// <summary>
        /// Adds a value to the plot's print under the 'x' key, if the plot has a print.
        /// </summary>
        static void Fold(FinalAscentStartPlot p, int value)
        {
            if (p.Print != null) p.Print.Add('x', value);
        }

        /// <summary>
        /// Formats with one decimal and the invariant culture, so log text does not change with the
        /// system locale.
        /// </summary>
        static string One(float value) => value.ToString("F1", CultureInfo.InvariantCulture);

        /// <summary>
        /// Measures the first pool copy of each fence name. Names with no copy are skipped without
        /// a message, and templates that do not stand upright are skipped with a warning.
        /// </summary>
        static List<Panel> Panels(FinalAscentStartPlot p)
        {
            var panels = new List<Panel>();
            foreach (var name in Fences)
            {
                var hits = FinalAscentStartPool.Named(p.Place, new[] { name });
                if (hits.Count == 0) continue;
                var look = hits[0];
                float scale = FinalAscentStartPool.NaturalScale(look);
                Bounds box = FinalAscentStartPool.BoxOf(look);
                // Low is the pivot-to-bottom offset, so below is how deep the pivot sits above the
                // foot once scaled. above is the scaled height from the pivot to the top.
                float below = -look.Low * scale, above = (look.Low + look.Tall) * scale;
                if (below < PanelBuriedMin || above < PanelAboveMin || box.size.x < 1f)
                {
                    Plugin.Log.LogWarning(Tag + " Start fences: '" + name + "' not upright (pivot " +
                        One(below) + " m above its foot, top " + One(above) + " m, " +
                        One(box.size.x * scale) + " m long) - skipped.");
                    continue;
                }
                // Extents are stored scaled and relative to the pivot. Flat means the depth is at
                // most 0.4 of the length: a 10 m panel counts as flat up to 4 m deep.
                panels.Add(new Panel
                {
                    Look = look, Scale = scale,
                    XMin = box.min.x * scale, XMax = box.max.x * scale,
                    ZMin = box.min.z * scale, ZMax = box.max.z * scale,
                    Above = above, Below = below, Flat = box.size.z <= PanelFlat * box.size.x
                });
            }
            return panels;
        }

        /// <summary>
        /// Builds the summary line: per template its measurements and how many were placed, then
        /// the counts gathered in the tally.
        /// </summary>
        static string FenceLine(List<Panel> panels, Tally tally)
        {
            if (panels.Count == 0)
            {
                return "Start fences: no fence template in the pool; " + tally.Posts +
                    " wall posts, " + tally.Signs + " signposts.";
            }
            var spans = new List<string>();
            foreach (var one in panels)
                spans.Add(one.Look.Name + " " + One(one.Above) + " m above pivot (" + One(one.Below) +
                    " m below, " + One(one.XMax - one.XMin) + " x " +
                    One(one.ZMax - one.ZMin) + " m, z " + One(one.ZMin) + ".." + One(one.ZMax) +
                    (one.Flat ? "" : ", posts only") + ", " + one.Placed + " placed)");
            return "Start fences: " + string.Join(", ", spans) + "; " + tally.Path +
                " along the path (" + tally.Dam + " on the dam, " + tally.Across + " across the slope), " +
                tally.Posts + " wall posts (" + tally.Turned + " along the wall), " +
                tally.Signs + " signposts, " + tally.Skipped + " skipped.";
        }

        /// <summary>
        /// Uses the laid mesh height where the plot has laid ground, and the fill height elsewhere.
        /// Callers treat NaN as having no ground.
        /// </summary>
        static float GroundAt(FinalAscentStartPlot p, float x, float z) =>
            p.Laid(x, z) ? p.MeshHeight(x, z, out _) : p.FillHeight(x, z);

        /// <summary>
        /// Returns the compass angle in degrees from +z toward +x, in the range -180 to 180, using
        /// a polynomial arctangent on the smaller-over-larger ratio. Example: (1, 1) gives r = 1
        /// and about 45.0; (0, -1) gives 180; (-1, 0) gives -90.
        /// </summary>
        static float Heading(float dx, float dz)
        {
            float ax = Mathf.Abs(dx), az = Mathf.Abs(dz);
            // A zero-length direction has no heading and returns 0.
            if (ax + az < 0.0001f) return 0f;
            bool swap = ax > az;
            float r = swap ? az / ax : ax / az;
            float r2 = r * r;
            float deg = r * (57.2881f + r2 * (-18.924767f + r2 * (10.321319f + r2 * (-4.877762f + r2 * 1.193763f))));
            deg = swap ? 90f - deg : deg;
            // Mirrors the angle for a negative dz, then negates it for a negative dx, so the sign
            // of x decides the sign of the result.
            deg = dz < 0f ? 180f - deg : deg;
            return dx < 0f ? -deg : deg;
        }

        /// <summary>
        /// Finds the placed scout by its plain name, then looks at every child of the luggage
        /// mounts under the layout root and picks the nearest one past the front. If the scout is
        /// absent nothing happens; if no luggage qualifies the scout faces +z.
        /// </summary>
        static void AimScout(FinalAscentStartPlot p)
        {
            var group = p.Holder != null ? p.Holder.Find("FA_StartLandmarks") : null;
            UnityEngine.Transform scout = null;
            for (int i = 0; group != null && i < group.childCount; i++)
                if (FinalAscentStartPool.Plain(group.GetChild(i).name) == ScoutName)
                {
                    scout = group.GetChild(i);
                    break;
                }
            if (scout == null) return;
            Vector3 at = scout.position;
            var layout = p.Place.Root != null ? p.Place.Root.transform : null;
            Transform turn = null;
            string luggagePath = null;
            float best = float.MaxValue;
            int beyond = 0;
            foreach (var name in Holders)
            foreach (var mount in layout != null ? FinalAscentStartCamp.PathsUnder(layout, LuggagePath + name) : new List<Transform>())
                for (int i = 0; i < mount.childCount; i++)
                {
                    var anchor = mount.GetChild(i);
                    // Only luggage beyond the front line p.Zf counts, both for aiming and for the
                    // count that is logged.
                    if (anchor.position.z <= p.Zf) continue;
                    beyond++;
                    float dx = anchor.position.x - at.x, dz = anchor.position.z - at.z;
                    float dd = dx * dx + dz * dz;
                    string child = name + "/" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Ties in squared distance go to the smaller mount name plus child index under
                    // ordinal comparison, so the choice does not depend on the order the mounts
                    // are found in.
                    if (dd < best || dd == best && string.CompareOrdinal(child, luggagePath) < 0)
                    {
                        best = dd; turn = anchor; luggagePath = child;
                    }
                }
            // Rounding to a quarter degree keeps the heading, and the value folded as heading × 4,
            // a whole number.
            float heading = turn != null
                ? Mathf.Round(Heading(turn.position.x - at.x, turn.position.z - at.z) * 4f) / 4f
                : 0f;
            var pool = FinalAscentStartPool.Find(p.Place, ScoutName);
            var turnOf = pool != null ? FinalAscentStartPool.TurnOf(pool.Source) : UnityEngine.Quaternion.identity;
            // The yaw is applied on top of the template's own turn, so the model's base
            // orientation is kept.
            scout.rotation = Quaternion.Euler(0f, heading, 0f) * turnOf;
            Fold(p, Mathf.RoundToInt(heading * 4f));
            Fold(p, beyond);
            Plugin.Log.LogInfo(turn != null
                ? Tag + " Start scout: aims " + One(heading) + " deg at '" +
                  FinalAscentStartPool.Plain(turn.name) + "' (" + luggagePath + "), " +
                  One(Mathf.Sqrt(best)) + " m, " + beyond + " luggage beyond the front."
                : Tag + " Start scout: no luggage beyond the front - faces +z.");
        }

        /// <summary>
        /// Places up to three signposts on alternating sides of the path, 2.5 m off its line. Each
        /// next one is 35 ± 3 m further along.
        /// </summary>
        static void PlaceSigns(FinalAscentStartPlot p, Tally tally)
        {
            var hits = FinalAscentStartPool.Named(p.Place, new[] { "Signpost" });
            if (hits.Count == 0) return;
            var look = hits[0];
            float scale = FinalAscentStartPool.NaturalScale(look);
            var stones = PathStones(p);
            // Positions tried, in order, before that signpost is given up: the planned spot, then
            // 2 m and 4 m either way along the path.
            float[] steps = { 0f, 2f, -2f, 4f, -4f };
            // The first side is chosen by a roll, and each later signpost takes the opposite side.
            int side = p.Roll(SaltSign, 0, 0) < 0.5f ? -1 : 1;
            float along = p.Anchor.z + SignHead + 3f * p.Roll(SaltSign, 0, 1);
            for (int i = 0; i < 3; i++)
            {
                bool placed = false;
                for (int s = 0; s < steps.Length && !placed; s++)
                {
                    float here = along + steps[s];
                    float x = p.PathX(here) + side * 2.5f;
                    float z = here;
                    float ground = GroundAt(p, x, z);
                    // Spots with no ground, or within 1.8 m of a stepping stone or gate rock, are
                    // skipped.
                    if (float.IsNaN(ground) || Near(stones, x, z, SignStoneGap)) continue;
                    // The yaw is 180° ± 25°.
                    float yaw = 180f + (p.Roll(SaltSign, i + 1, 2) - 0.5f) * 50f;
                    // The foot is seated 0.15 m below the ground by taking away the scaled pivot
                    // offset.
                    bool put = p.Put(look.Source, "FA_StartSignpost",
                        new Vector3(x, ground - 0.15f - look.Low * scale, z), yaw, 0f, Vector3.zero, scale,
                        StartKeep.Any, true, false, null, "dress", 'x') != null;
                    if (put)
                    {
                        // Reserves a 1 m disc so the fences and posts placed later keep away from
                        // the signpost.
                        p.Reserve(x, z, 1f, true, "gloom signpost");
                        tally.Signs++;
                        placed = true;
                    }
                }
                side = -side;
                along += SignStep + 3f * (p.Roll(SaltSign, i + 1, 3) * 2f - 1f);
            }
        }

        /// <summary>
        /// Collects the ground positions of stepping stones and gate rocks already placed in the
        /// scatter group, matched by name prefix.
        /// </summary>
        static List<Vector2> PathStones(FinalAscentStartPlot p)
        {
            var stones = new List<Vector2>();
            var group = p.Holder != null ? p.Holder.Find("FA_StartScatter") : null;
            for (int i = 0; group != null && i < group.childCount; i++)
            {
                var child = group.GetChild(i);
                if (child.name.StartsWith("FA_StartStepStone", System.StringComparison.Ordinal) ||
                    child.name.StartsWith("FA_StartGateRock", System.StringComparison.Ordinal))
                    stones.Add(new Vector2(child.position.x, child.position.z));
            }
            return stones;
        }

        /// <summary>
        /// True when any spot lies strictly within gap of (x, z). Distances are compared squared.
        /// </summary>
        static bool Near(List<Vector2> spots, float x, float z, float gap)
        {
            foreach (var s in spots)
                if ((s.x - x) * (s.x - x) + (s.y - z) * (s.y - z) < gap * gap) return true;
            return false;
        }

        /// <summary>
        /// Walks along the path from the start line, alternating sides, and tries one panel per
        /// step, cycling through the flat templates.
        /// </summary>
        static void PlaceFences(FinalAscentStartPlot p, List<Panel> panels, Tally tally)
        {
            if (panels.Count == 0) return;
            int side = p.Roll(SaltFence, 0, 0) < 0.5f ? -1 : 1;
            // The first panel's centre sits 30 m past the anchor plus 0.8 of its half length.
            float rim = p.Anchor.z + FenceFrom + 0.8f * panels[0].Half;
            float end = p.Zf + FenceBeyond;
            for (int i = 0; i < FenceMost && rim <= end; i++)
            {
                var one = panels[i % panels.Count];
                // The step is a random 8 to 12 m, but never less than 1.3 half lengths. Example: a
                // half length of 10 gives at least 13 m, whatever the roll.
                float step = Mathf.Max(FenceStepMin + (FenceStepMax - FenceStepMin) * p.Roll(SaltFence, i + 1, 0),
                    FenceStride * one.Half);
                int result = PathFence(p, one, side, rim, i);
                tally.Path += result > 0 ? 1 : 0;
                tally.Across += (result == 2) ? 1 : 0;
                // Panels past 8 m before the front line are counted as on the dam, in addition to
                // the path count.
                tally.Dam += (result > 0 && rim > p.Zf - 8f) ? 1 : 0;
                tally.Skipped += (result == 0) ? 1 : 0;
                side = -side;
                rim += step;
            }
        }

        // Returns 0 when nothing stood, 1 for a panel along the path, 2 for one turned across the slope.
        static int PathFence(FinalAscentStartPlot p, Panel panel, int side, float zRim, int index)
        {
            // Takes the chord of the path across 0.8 of the panel's length to get a unit direction
            // (ux, uz) along the path. The panel centre is then pushed sideways along the
            // perpendicular by offset.
            float half = PanelReach * panel.Half;
            float x0 = p.PathX(zRim - half), x1 = p.PathX(zRim + half);
            float mid = 0.5f * (x0 + x1);
            float len = Mathf.Sqrt((x1 - x0) * (x1 - x0) + 4f * half * half);
            float ux = (x1 - x0) / len;
            float uz = 2f * half / len;
            // Flips the panel so that its deeper side, in the footprint's z extent, faces away
            // from the path.
            bool flip = side > 0 ? panel.ZMax > -panel.ZMin : -panel.ZMin > panel.ZMax;
            // The offset covers the footprint's shallower side, which faces the path after the
            // flip, plus the 5.5 m clearance and up to 1 m of jitter.
            float offset = Mathf.Max(0f, Mathf.Min(panel.ZMax, -panel.ZMin)) + FenceClear +
                FenceSideSpread * p.Roll(SaltFence, index + 1, 1);
            bool landed = false;
            // Up to three tries, each 1.5 m further out. A try is placed only if every footprint
            // corner sample stays 5.5 m from the path. Blocked tries move on, and a steep result
            // ends the loop.
            for (int tries = 0; tries < 3 && !landed; tries++)
            {
                var pose = new Pose(mid + side * offset * uz, zRim - side * offset * ux,
                    flip ? -ux : ux, flip ? -uz : uz);
                if (PathGap(p, panel, pose, side) >= FenceClear)
                {
                    int result = SetPanel(p, panel, pose, "FA_StartFence");
                    if (result == Stood) return 1;
                    landed = result == Steep;
                }
                offset += FenceNudge;
            }
            // Only a steep result leads to the crosswise attempt. Blocked or too-close tries give
            // 0.
            if (!landed) return 0;
            float lowerUp = side > 0 ? -panel.XMin : panel.XMax;
            // The crosswise pose runs the span along +x, starting with its near end 7 m (5.5 +
            // 1.5) past the path line, where a sloping bank may be flatter.
            Pose turn = new Pose(p.PathX(zRim) + side * (Mathf.Max(0f, lowerUp) + FenceClear + FenceNudge), zRim, 1f, 0f);
            if (PathGap(p, panel, turn, side) < FenceClear) return 0;
            return SetPanel(p, panel, turn, "FA_StartFence") == Stood ? 2 : 0;
        }

        /// <summary>
        /// Samples nine points along the span at both the near and far edge and returns the
        /// smallest signed distance from the path line on the given side. The result is negative if
        /// any sample crosses the path.
        /// </summary>
        static float PathGap(FinalAscentStartPlot p, Panel panel, Pose pose, int side)
        {
            float gap = float.MaxValue;
            for (int i = 0; i <= 8; i++)
            {
                float s = panel.XMin + (panel.XMax - panel.XMin) * i / 8f;
                for (int j = 0; j < 2; j++)
                {
                    var at = pose.At(s, j == 0 ? panel.ZMin : panel.ZMax);
                    gap = Mathf.Min(gap, side * (at.x - p.PathX(at.y)));
                }
            }
            return gap;
        }

        /// <summary>
        /// Tests a grid over the footprint before placing. Any sample with no ground or without a
        /// free 1.5 m disc blocks the panel, and ground varying by more than 4.5 m makes it steep.
        /// </summary>
        static int SetPanel(FinalAscentStartPlot p, Panel panel, Pose pose, string name)
        {
            float a = PanelReach * panel.XMin, b = PanelReach * panel.XMax;
            // At least three columns, about 4 m apart. Example: a 10 m panel spans 8 m once
            // reduced, giving ceil(8 / 4) + 1 = 3 columns; a 20 m panel gives 5.
            int cols = Mathf.Max(3, Mathf.CeilToInt((b - a) / PanelGap) + 1);
            var rows = new[] { PanelReach * panel.ZMin, 0f, PanelReach * panel.ZMax };
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var w in rows)
                for (int i = 0; i < cols; i++)
                {
                    var at = pose.At(a + (b - a) * i / (cols - 1), w);
                    float g = GroundAt(p, at.x, at.y);
                    if (float.IsNaN(g) || !p.IsFree(at.x, at.y, PanelDisc, true)) return Blocked;
                    lo = Mathf.Min(lo, g);
                    hi = Mathf.Max(hi, g);
                }
            if (hi - lo > PanelSpread) return Steep;
            // Subtracting 90° turns the model's local +x, which is where its length lies, onto the
            // span direction.
            float yaw = Mathf.Round((Heading(pose.Ux, pose.Uz) - 90f) * 4f) / 4f;
            // Seats the panel on the lowest sampled ground so that no end floats. The higher
            // ground is then covered by the buried depth.
            var seat = new Vector3(pose.X, lo + PanelSeat, pose.Z);
            var one = p.Put(panel.Look.Source, name, seat, yaw, 0f, Vector3.zero, panel.Scale,
                StartKeep.Any, true, false, null, "dress", 'x');
            if (one == null) return Blocked;
            // Removes child colliders whose name starts with "Injury" from the placed copy,
            // keeping any collider on the root itself.
            foreach (var c in one.GetComponentsInChildren<UnityEngine.Collider>(true))
                if (c != null && c.transform != one.transform &&
                    FinalAscentStartPool.Plain(c.name).StartsWith("Injury", System.StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(c);
            // Reserves every sampled point so later panels, posts and the giant stay clear of this
            // one.
            foreach (var w in rows)
                for (int i = 0; i < cols; i++)
                {
                    var at = pose.At(a + (b - a) * i / (cols - 1), w);
                    p.Reserve(at.x, at.y, PanelDisc, true, "gloom fence");
                }
            panel.Placed++;
            return Stood;
        }

        /// <summary>
        /// For each wall it spreads the posts evenly in z between the start line and the front,
        /// near that wall, with one index cycling through all templates across both walls.
        /// </summary>
        static void PlacePosts(FinalAscentStartPlot p, List<Panel> panels, Tally tally)
        {
            if (panels.Count == 0) return;
            int i = 0;
            for (int side = 0; side < 2; side++)
            {
                int s = side == 0 ? -1 : 1;
                // Each wall gets 6 to 10 posts. The Min caps the count at 10 in case a roll
                // reaches 1.
                int most = PostMin + Mathf.Min(PostMax - PostMin,
                    (int)(p.Roll(SaltPost, side, 0) * (PostMax - PostMin + 1)));
                // The posts start 8 m past Z0 + 36.
                float zf = p.Z0 + 36f + PostFromBack;
                for (int k = 0; k < most; k++)
                {
                    // The index sets the roll key: the right wall's keys start at 65, so the two
                    // walls never share a key while a wall has fewer than 64 posts.
                    int at = side * 64 + k + 1;
                    float g = PostOffMin + PostOffSpan * p.Roll(SaltPost, at, 1);
                    float cx = s < 0 ? p.Left + WallEdge + g : p.Right - WallEdge - g;
                    float tz = p.FrontAt(cx) - PostFrontGap;
                    // Each post takes its own slot of the span, with jitter of up to 0.3 of a
                    // slot. Example: zf = 44, tz = 104 and six posts give 10 m slots, so the first
                    // post lands between z 46 and 52.
                    float cz = zf + (tz - zf) * ((k + 0.5f + (p.Roll(SaltPost, at, 2) - 0.5f) * 0.6f) / most);
                    float lean = (p.Roll(SaltPost, at, 3) - 0.5f) * PostSlant;
                    // Normalises the direction (1, lean), so the panel's span runs mostly across,
                    // along x, tilted by the lean.
                    float inv = 1f / Mathf.Sqrt(1f + lean * lean);
                    var panel = panels[i % panels.Count];
                    // If the front is too close for any span, the post is counted as skipped
                    // without being tried.
                    int result = tz > zf ? SetPanel(p, panel, new Pose(cx, cz, inv, lean * inv), "FA_StartPost") : Blocked;
                    // Only a steep result is retried, with the span turned along the wall, along
                    // z. These count as turned.
                    bool turned = result == Steep && SetPanel(p, panel, new Pose(cx, cz, -lean * inv, inv), "FA_StartPost") == Stood;
                    bool posted = result == Stood || turned;
                    tally.Posts += posted ? 1 : 0;
                    tally.Turned += turned ? 1 : 0;
                    tally.Skipped += posted ? 0 : 1;
                    i++;
                }
            }
        }

        /// <summary>
        /// Places one large bare mangrove near a randomly chosen wall, as the first of four spots
        /// behind the front that has ground and a free 10 m disc.
        /// </summary>
        static void PlaceGiant(FinalAscentStartPlot p)
        {
            var hits = FinalAscentStartPool.Named(p.Place, Mangrove);
            // A first template with almost no height is treated as missing.
            if (hits.Count == 0 || hits[0].Tall < 0.01f)
            {
                Plugin.Log.LogWarning(Tag + " Start silhouette: no '" + Mangrove[0] + "' template in the pool - none.");
                return;
            }
            var look = hits[0];
            float scale = GiantScale;
            int side = p.Roll(SaltLandmarkSide, 0, 0) < 0.5f ? -1 : 1;
            float off = side < 0
                ? p.Left + WallEdge + GiantInset
                : p.Right - WallEdge - GiantInset;
            int noGround = 0, taken = 0;
            for (int k = 0; k < 4; k++)
            {
                // Each try moves 10 m further toward the front. Example: k = 0 falls between Zf −
                // 52 and Zf − 30, and k = 3 between Zf − 22 and Zf.
                float z = p.Zf - GiantBack + GiantSpan * p.Roll(SaltGiant, k, 0) + k * GiantDisc;
                float ground = GroundAt(p, off, z);
                if (float.IsNaN(ground)) { noGround++; continue; }
                if (!p.IsFree(off, z, GiantDisc, true)) { taken++; continue; }
                // On laid ground the tree is set on the lowest point within a small radius of its
                // base, so the trunk does not hang over a dip.
                float floor = p.Laid(off, z)
                    ? Mathf.Min(ground, p.Lowest(off, z, Seat * look.Radius * scale))
                    : ground;
                // A refused copy ends the attempt at once, without trying the remaining spots.
                if (p.Put(look.Source, "FA_StartGiant", new Vector3(off, floor - GiantSink, z),
                        p.Roll(SaltGiant, k, 1) * 360f, 0f, Vector3.zero, scale,
                        StartKeep.Any, true, true, null, "dress", 'x') == null)
                {
                    Plugin.Log.LogWarning(Tag + " Start silhouette: " + look.Name + " refused by the copy budget.");
                    return;
                }
                p.Reserve(off, z, GiantDisc, true, "gloom giant");
                Plugin.Log.LogInfo(Tag + " Start silhouette: " + look.Name + " " +
                    One((look.Low + look.Tall) * scale) + " m above its pivot on the " +
                    (side < 0 ? "left" : "right") + " wall at x " + One(off) + " z " + One(z) + ".");
                return;
            }
            Plugin.Log.LogWarning(Tag + " Start silhouette: not placed on the " + (side < 0 ? "left" : "right") +
                " wall at x " + One(off) + " (4 tries: " + noGround + " without ground, " + taken + " taken).");
        }

        /// <summary>
        /// Scaled measurements of one fence template, shared by the fences and the posts, plus the
        /// number of copies placed from it.
        /// </summary>
        private sealed class Panel
        {
            internal FinalAscentSummitScree.Look Look;
            internal float Scale;
            internal float XMin, XMax, ZMin, ZMax;
            internal float Above, Below;
            internal bool Flat;
            internal int Placed;
            /// <summary>
            /// Half the scaled length, the distance from the centre of the span to either end.
            /// </summary>
            internal float Half => 0.5f * (XMax - XMin);
        }

        /// <summary>
        /// A ground position with a unit direction (Ux, Uz) along the panel's length.
        /// </summary>
        struct Pose
        {
            internal float X, Z, Ux, Uz;
            internal Pose(float x, float z, float ux, float uz) { X = x; Z = z; Ux = ux; Uz = uz; }
            // +s is along the span, +w across it.
            internal Vector2 At(float s, float w) => new Vector2(X + Ux * s - Uz * w, Z + Uz * s + Ux * w);
        }

        /// <summary>
        /// Counts summed across the steps for the summary log line.
        /// </summary>
        sealed class Tally { internal int Path, Dam, Across, Posts, Turned, Signs, Skipped; }
    }
}
