/*
 * Supplies the Alpine start as shared static data: drift relief, rock and plant name lists, an
 * Onsen landmark with a pine-ring fallback, one glow, one frozen pond, a practice climb and an
 * ordered stack of placement layers. The overrides hand these same instances to the base style, so
 * no scene objects are built here. Band and Scatter run only while the Stack initializer runs, and
 * give row-based and density-based layers consistent defaults. Dress runs against a plot's holder
 * afterwards, counting placed children by name prefix and writing one summary log line.
 */
using System;
using UnityEngine;

namespace TrueFinalAscent;

// FinalAscentStartAlpine: the Alpine look for the start. An ice-pine camp with a
// frozen pond, a practice climb and the Onsen as its landmark.
internal sealed class FinalAscentStartAlpine : FinalAscentStartStyle
{
    /// <summary>
    /// Prefix for the single summary line that Dress writes.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Base for the Salt of every layer in Stack. Each layer adds its own offset (1 to 19 and 32 to
    /// 34), and no two offsets repeat, so every layer gets a distinct value; a new layer should
    /// take an unused offset.
    /// </summary>
    private const uint Stream = 29696u;
    /// <summary>
    /// Material name shared by the ice rocks, the pond, the climb and RockMaterial, so changing it
    /// here changes all of them at once.
    /// </summary>
    private const string Ice = "M_Rock_ice";

    /// <summary>
    /// Relief returns this one instance; Mounds is a count of 30, and RiseMin and RiseMax bound a
    /// span from 0.14 to 0.30.
    /// </summary>
    private static readonly StartRelief Drifts = new StartRelief
    {
        Hill = 6f, Rough = 2f, Mounds = 30, MoundMax = 38f, RiseMin = 0.14f, RiseMax = 0.30f,
        RockMul = 1.10f,
    };
    private static readonly string[] Ridge = { "Snow_Segment/StartRamp" };
    private static readonly string[] Green = { "Ice_DeadShrub*", "Ice_Horsetail", "Ice_Pine*" };
    /// <summary>
    /// Pines, Shrubs, Cover and Campfire must stay declared above Stack. Static fields initialize
    /// in text order, so moving them below Stack would pass null name arrays into Band and Scatter.
    /// </summary>
    private static readonly string[] Pines = { "Ice_Pine 1", "Ice_Pine 2", "Ice_Pine 3" };
    private static readonly string[] Shrubs = { "Ice_DeadShrub 2", "Ice_DeadShrub 3" };
    private static readonly string[] Cover = { "Ice_DeadShrub 1", "Ice_Horsetail" };
    private static readonly string[] Campfire = { "Ice_Pine 1", "Ice_Pine 2", "Ice_DeadShrub 3" };

    // the fallback landmark when the Onsen cannot be placed: a ring of pines with ice boulders
    private static readonly StartLandmark PineRing = new StartLandmark
    {
        Names = new[] { "Ice_Pine 1", "Ice_Pine 2" }, ScaleMin = 2.0f, ScaleMax = 3.0f, Pow = 2,
        Parts = new[]
        {
            new StartLayer
            {
                // GroupMin equals GroupMax, so this group always has six pines, while the rock
                // layer below varies from six to eight.
                Names = new[] { "Ice_Pine 1", "Ice_Pine 2" }, GroupMin = 6, GroupMax = 6, GroupReach = 15f,
                ScaleMin = 2.0f, ScaleMax = 3.0f, Pow = 2, SinkMax = 0.03f,
                Upright = true, Shadow = true, Solid = true, Kind = "tall",
            },
            new StartLayer
            {
                Names = new[] { "Bl_Rock39" }, GroupMin = 6, GroupMax = 8, GroupReach = 18f,
                HeightMin = 2.5f, HeightMax = 5f, SinkMin = 0.25f, SinkMax = 0.40f,
                TiltMax = 10f, Shadow = true, Solid = true, Material = Ice, Kind = "rock",
            },
        },
    };
    /// <summary>
    /// Returned as SideGrove. Unlike PineRing it sets no top-level Names or scale, only two layers:
    /// four to six pines within 12 and three to four shrubs within 7.
    /// </summary>
    private static readonly StartLandmark PineGrove = new StartLandmark
    {
        Parts = new[]
        {
            new StartLayer
            {
                Names = new[] { "Ice_Pine 1", "Ice_Pine 2" }, GroupMin = 4, GroupMax = 6, GroupReach = 12f,
                ScaleMin = 2.0f, ScaleMax = 3.0f, Pow = 2, SinkMax = 0.03f,
                Upright = true, Shadow = true, Solid = true, Kind = "tall",
            },
            new StartLayer
            {
                Names = new[] { "Ice_DeadShrub 1", "Ice_DeadShrub 2" }, GroupMin = 3, GroupMax = 4, GroupReach = 7f,
                ScaleMin = 1f, ScaleMax = 1.5f, Pow = 2,
                Upright = true, Shadow = true, Solid = true, Kind = "plant",
            },
        },
    };
    // the landmark is the Onsen; its heat, spawner and particles stay active
    private static readonly StartLandmark OnsenMark = new StartLandmark
    {
        Names = new[] { "Onsen" }, ScaleMin = 0.30f, ScaleMax = 0.30f,
        Footprint = 11f, Pedestal = 8f,
        Keep = StartKeep.Heat | StartKeep.Spawner | StartKeep.Particles,
        Twin = "onsen", Fallback = PineRing,
    };
    // one warm amber glow at the landmark
    private static readonly StartGlow[] Warm =
    {
        new StartGlow
        {
            Tint = new Color(1.00f, 0.90f, 0.25f, 1f), Intensity = 3f, Range = 15f,
            At = "landmark", Offset = new Vector3(0f, 1.5f, 0f),
        },
    };
    /// <summary>
    /// Min and Max are both 1, and RMin and RMax span 7 to 10. The pond reuses the Ice material and
    /// its rim is one layer of at most 16 horsetails.
    /// </summary>
    private static readonly StartPond Frozen = new StartPond
    {
        Min = 1, Max = 1, RMin = 7f, RMax = 10f, Depth = 0.30f, Material = Ice, Ice = true,
        Rim = new[] { new StartLayer
        {
            // Solid is false here, matching how Scatter treats the "cover" kind.
            Names = new[] { "Ice_Horsetail" }, Most = 16, ScaleMin = 1f, ScaleMax = 1.5f,
            Pow = 2, Solid = false, Kind = "cover",
        } },
    };
    private static readonly StartClimb Practice = new StartClimb
    {
        Rocks = new[] { "Bl_Rock39" }, Material = Ice, TopMin = 6f, TopMax = 9f,
    };

    private static readonly string[] Lip = { "Bl_Rock39" };
    private static readonly string[] Crest = { "Rock_Round2", "Bl_Rock39" };
    private static readonly string[] Scree = { "Bl_Rock39", "Rock_Round11" };
    private static readonly string[] Steps = { "Rock_Round11", "Rock_Round12", "Rock_Round2", "Bl_Rock39" };

    /// <summary>
    /// An ordered list of 22 layers returned by Layers. The explicit entries set group or
    /// fixed-count fields, while Band and Scatter build the repeated shapes. Only the last three
    /// fill layers set a nonzero Fade, from 0.5 to 0.8.
    /// </summary>
    private static readonly StartLayer[] Stack =
    {
        new StartLayer
        {
            // The two Rock_Plat layers differ only in zone, count (8 against 2), scale range and
            // salt.
            Names = new[] { "Rock_Plat" }, Zone = StartZone.Field, Most = 8,
            ScaleMin = 0.10f, ScaleMax = 0.20f,
            SinkMin = 0.40f, SinkMax = 0.60f, TiltMax = 15f,
            Shadow = true, Solid = true, Material = Ice, Kind = "rock",
            Salt = Stream + 1,
        },
        new StartLayer
        {
            Names = new[] { "Rock_Plat" }, Zone = StartZone.Ring, Most = 2,
            ScaleMin = 0.08f, ScaleMax = 0.14f,
            SinkMin = 0.40f, SinkMax = 0.60f, TiltMax = 15f,
            Shadow = true, Solid = true, Material = Ice, Kind = "rock",
            Salt = Stream + 19,
        },
        Band(new[] { "Ice_DeadTree" }, StartZone.Back, 48f, 2, 5, 1.0f, 2.0f, Stream + 2),
        Band(new[] { "Ice_DeadTree" }, StartZone.Berm, 48f, 3, 7, 1.0f, 2.0f, Stream + 3),
        // the pine rail behind the camp
        Band(Pines, StartZone.Back, 7.5f, 2, 44, 2.0f, 3.0f, Stream + 4),
        Band(Pines, StartZone.Berm, 7.5f, 3, 64, 2.0f, 3.0f, Stream + 5),
        // pine groups on the open field, at most three
        new StartLayer
        {
            Names = new[] { "Ice_Pine 1", "Ice_Pine 2" }, Zone = StartZone.Field, Most = 3,
            GroupMin = 3, GroupMax = 5, GroupReach = 12f,
            ScaleMin = 2.0f, ScaleMax = 3.0f, Pow = 2, SinkMax = 0.03f, Upright = true,
            Crown = 0.4f, Shadow = true, Solid = true, Kind = "tall",
            Salt = Stream + 6,
        },
        new StartLayer
        {
            Names = Campfire, Zone = StartZone.Ring, Most = 2,
            GroupMin = 2, GroupMax = 4, GroupReach = 7f, ScaleMin = 1f, ScaleMax = 1f,
            Shadow = true, Solid = true, Kind = "plant",
            Salt = Stream + 16,
        },
        // rocks and shrubs beside the bed
        new StartLayer
        {
            Names = new[] { "Bl_Rock39" }, Zone = StartZone.Bed, Most = 3,
            HeightMin = 1.5f, HeightMax = 3.5f, SinkMin = 0.30f, SinkMax = 0.45f,
            TiltMax = 10f, Shadow = true, Solid = true, Material = Ice, Kind = "rock",
            Salt = Stream + 17,
        },
        new StartLayer
        {
            Names = Shrubs, Zone = StartZone.Bed, Most = 4, ScaleMin = 1f, ScaleMax = 1.5f,
            Pow = 2, Shadow = true, Solid = true, Kind = "plant",
            Salt = Stream + 18,
        },
        // plants and cover around the camp's edge
        Scatter(Shrubs, StartZone.Ring, 40f, "plant", Stream + 7, 0f),
        Scatter(Shrubs, StartZone.Front, 40f, "plant", Stream + 8),
        Scatter(Shrubs, StartZone.Field, 20f, "plant", Stream + 9),
        Scatter(Cover, StartZone.Ring, 80f, "cover", Stream + 10),
        Scatter(Cover, StartZone.Front, 80f, "cover", Stream + 11),
        Scatter(Cover, StartZone.Field, 40f, "cover", Stream + 12),
        Scatter(Cover, StartZone.PathEdge, 100f, "cover", Stream + 13),
        Scatter(Cover, StartZone.Berm, 40f, "cover", Stream + 14),
        Scatter(Cover, StartZone.Back, 40f, "cover", Stream + 15),
        // the fill: pine groups, shrubs and cover that fade out
        new StartLayer
        {
            Names = new[] { "Ice_Pine 1", "Ice_Pine 2" }, Zone = StartZone.Fill, Most = 4,
            GroupMin = 3, GroupMax = 5, GroupReach = 12f, ScaleMin = 2f, ScaleMax = 3f,
            Pow = 2, SinkMax = 0.03f, Upright = true, Crown = 0.4f, Shadow = true, Solid = true,
            Kind = "tall", Salt = Stream + 32, Fade = 0.8f,
        },
        Scatter(Shrubs, StartZone.Fill, 30f, "plant",
            Stream + 33, 0.6f),
        Scatter(Cover, StartZone.Fill, 50f, "cover",
            Stream + 34, 0.5f),
    };

    /// <summary>
    /// Builds a row layer in which spacing, rows and the count cap vary, but every band is tall,
    /// shadowed and solid, with Pow 2 and SinkMax 0.03. For example, the back pine rail is 2 rows
    /// at 7.5 spacing, capped at 44 pieces and scaled 2 to 3.
    /// </summary>
    private static StartLayer Band(string[] names, StartZone zone, float spacing, int rows, int most, float low, float high, uint salt)
    {
        return new StartLayer { Names = names, Zone = zone, Spacing = spacing, Rows = rows, Most = most,
            ScaleMin = low, ScaleMax = high, Pow = 2, SinkMax = 0.03f,
            Shadow = true, Solid = true, Kind = "tall", Salt = salt };
    }

    /// <summary>
    /// Builds a density layer from perHa, with scale 1 to 1.5 and Pow 2. Fade defaults to 0, so
    /// only the fill calls pass one, and the Ring shrub call passes 0 explicitly, which changes
    /// nothing.
    /// </summary>
    private static StartLayer Scatter(string[] names, StartZone zone, float perHa, string kind, uint salt, float fade = 0f)
    {
        // Only the exact string "cover" counts as natural, so cover layers get Shadow and Solid
        // false while "plant" layers get both. For example, the PathEdge cover at 100 per ha is
        // neither shadowed nor solid.
        bool natural = kind == "cover";
        return new StartLayer { Names = names, Zone = zone, PerHa = perHa, ScaleMin = 1f, ScaleMax = 1.5f, Pow = 2,
            Shadow = !natural, Solid = !natural, Kind = kind, Salt = salt, Fade = fade };
    }

    /// <summary>
    /// Each override returns a shared static instance rather than a new one, so a caller that edits
    /// the returned object or array changes it for every later read.
    /// </summary>
    internal override ChainKind Kind { get { return ChainKind.Alpine; } }
    internal override StartRelief Relief { get { return Drifts; } }
    internal override string[] Ridges { get { return Ridge; } }
    internal override string[] Plants { get { return Green; } }
    internal override StartSides Sides { get { return StartSides.Plates; } }
    internal override StartLayer[] Layers { get { return Stack; } }
    internal override StartLandmark Landmark { get { return OnsenMark; } }
    internal override StartLandmark SideGrove { get { return PineGrove; } }
    internal override StartGlow[] Glows { get { return Warm; } }
    internal override StartPond Ponds { get { return Frozen; } }
    internal override StartClimb Climb { get { return Practice; } }
    internal override string[] LipRocks { get { return Lip; } }
    /// <summary>
    /// GateRocks and LipRocks return the same Lip array instance.
    /// </summary>
    internal override string[] GateRocks { get { return Lip; } }
    internal override string[] BackRocks { get { return Crest; } }
    internal override string[] ScreeRocks { get { return Scree; } }
    internal override string[] StepStones { get { return Steps; } }
    internal override string RockMaterial { get { return Ice; } }
    internal override float RockMax { get { return 5f; } }
    internal override float FillRocks { get { return 0.50f; } }

    // logs what the Alpine start placed
    internal override void Dress(FinalAscentStartPlot p)
    {
        // Holder may be null; both lookups then stay null and Count reports 0 for each, so the log
        // line is still written.
        Transform layers = p.Holder != null ? p.Holder.Find("FA_StartLayers") : null;
        Transform marks = p.Holder != null ? p.Holder.Find("FA_StartLandmarks") : null;
        // Any direct child of the landmark group whose name starts with Onsen counts as the Onsen.
        // Otherwise the label comes from FinalAscentStartCamp.LandmarkFallback, and a false value
        // prints none.
        string mark = Count(marks, "Onsen") > 0 ? "Onsen"
            : (FinalAscentStartCamp.LandmarkFallback ? "pine grove (doubles rule)" : "none");
        // Counts use name prefixes, so FA_StartLayer_Ice_Pine matches every pine variant. The
        // budget figures are read as they stand when Dress is called.
        Plugin.Log.LogInfo(Tag + " Start style Alpine: "
            + Count(layers, "FA_StartLayer_Ice_Pine") + " pines, "
            + Count(layers, "FA_StartLayer_Ice_DeadTree") + " dead trees, "
            + Count(layers, "FA_StartLayer_Ice_DeadShrub") + " shrubs, "
            + Count(layers, "FA_StartLayer_Ice_Horsetail") + " horsetail, " + Count(layers, "FA_StartRock") + " ice slabs, landmark " + mark
            + " (" + FinalAscentStartBudget.Bucket("landmarks") + " pieces), "
            + FinalAscentStartBudget.Glows + " glow mark(s), no bed ground cover.");
    }

    /// <summary>
    /// Counts the direct children of group whose names start with prefix, using ordinal,
    /// case-sensitive matching. Grandchildren are not searched, and a null group yields 0 because
    /// the loop condition checks it before each step.
    /// </summary>
    private static int Count(Transform group, string prefix)
    {
        int found = 0;
        for (int i = 0; group != null && i < group.childCount; i++)
            found += group.GetChild(i).name.StartsWith(prefix, StringComparison.Ordinal) ? 1 : 0;
        return found;
    }
}
