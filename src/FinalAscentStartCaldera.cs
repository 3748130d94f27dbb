/*
 * Builds the Caldera start style: static placement tables (relief, scatter layers, landmarks, rock
 * name lists) returned through the FinalAscentStartStyle overrides, plus terrain shaping for
 * plateau plots. Terrain is the height hook. It plans two or three stepped terrace blocks per plot
 * once, caches them in a weak table keyed by the plot, sums their heights and subtracts lava
 * grooves. Features then places rocks at the step feet, and Dress adds crest pillars, logs the
 * layout and dresses the lava courses. The courses are laid on the first Terrain sample and, when
 * enabled, get a mesh ribbon with a damage zone, end rocks and a light, all folded into the plot's
 * print.
 */
namespace TrueFinalAscent;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

internal sealed class FinalAscentStartCaldera : FinalAscentStartStyle {
    private const string LogTag = "[FinalAscent]";

    // Own the digit so settled maps keep theirs.
    private const uint Stream = 30208u;
    /// <summary>
    /// Each salt keys its own p.Roll sequence, so terrace, foot rock and crest draws stay
    /// independent of one another for the same plot seed.
    /// </summary>
    private const uint SaltGate = 30209u;
    private const uint SaltGrove = 30210u;
    private const uint SaltTerrace = 30211u;
    private const uint SaltFoot = 30212u;
    private const uint SaltCrest = 30213u;

    private const string Volcano = "M_Rock_Volcano";

    // Terraces: grid cell, clearances to the plot's edges and the path
    // lane, spacing between blocks and the step pitch.
    private const float Cell = 4f;
    /// <summary>
    /// Terrace clearances in metres: EdgeSide from the plot's left and right edges, EdgeBack from
    /// Z0, EdgeRamp from Zf, EdgeLane from the path lane, and EdgeKeep beyond each keep-out disc
    /// radius.
    /// </summary>
    private const float EdgeSide = 44f;
    private const float EdgeBack = 40f;
    private const float EdgeRamp = 28f;
    private const float EdgeBed = 30f;
    private const float EdgeLane = 26f;
    private const float EdgeKeep = 4f;
    private const float Between = 12f;
    /// <summary>
    /// Tries caps the candidate draws in Plan. MinPitch and MaxPitch bound a step's depth and are
    /// kept to multiples of Cell.
    /// </summary>
    private const int Tries = 96;
    private const float MinPitch = 12f;
    private const float MaxPitch = 20f;

    // Rocks at the foot of the terrace steps.
    private const int FootMin = 8;
    private const int FootMost = 14;
    private const float FootFlat = 0.75f;

    // Tall pillars along the back crest.
    private const float CrestInset = 44f;
    private const int CrestMin = 3;
    private const int CrestMost = 5;
    private const float CrestSink = 2.5f;
    private const float CrestDisc = 0.4f;
    private const float CrestShift = 6f;
    private const int CrestTries = 4;

    /// <summary>
    /// Relief shape returned by the Relief override for every plot of this style.
    /// </summary>
    private static readonly StartRelief Rises = new() { Hill = 5f, Rough = 2.2f, Mounds = 32, MoundMax = 30f, RiseMin = 0.2f, RiseMax = 0.38f, RockMul = 2f };

    // Volcano rock children of the level, by name.
    private static readonly string[] Pillars = { "LavaPillar", "LavaPillar2" };
    private static readonly string[] GatePillar = { "LavaPillar_Tall" };
    private static readonly string[] Towers = { "LavaPillar_Plartform" };
    private static readonly string[] Cobble = { "Rock_Round.010" };
    private static readonly string[] Boulder = { "Rock_Lil.002" };
    private static readonly string[] Arch = { "rock_Ring" };
    private static readonly string[] Foot = { "Rock_Hold2" };

    private static readonly string[] LipSet = { "Rock_Round.010", "Rock_Lil.002" };
    private static readonly string[] GateSet = { "Rock_Lil.002", "Rock_Round.010" };
    private static readonly string[] CrestSet = { "Rock_Lil.002", "Rock_Round.010", "LavaPillar" };
    private static readonly string[] ScreeSet = { "Rock_Round.010", "Rock_Lil.002" };
    private static readonly string[] StepSet = { "Rock_Hold2", "Rock_Round.010" };

    /// <summary>
    /// Gate landmark: a mirrored pair of tall pillars (Pair) placed DxMin..DxMax to either side and
    /// ZMin..ZMax along, at scale 0.17..0.22.
    /// </summary>
    private static readonly StartLandmark Pylons = new() {
        Names = GatePillar, ScaleMin = 0.17f, ScaleMax = 0.22f, DxMin = 11f, DxMax = 13.5f, ZMin = -18f, ZMax = -10f,
        Pair = true, Footprint = 6f, Pedestal = 6f, Salt = SaltGate
    };

    /// <summary>
    /// Side grove landmark: one group of three upright pillars with five to seven boulders around
    /// them, each layer solid and in the volcano material.
    /// </summary>
    private static readonly StartLandmark Heap = new() {
        Footprint = 8f, Pedestal = 6f, Salt = SaltGrove,
        Parts = new[] {
            new StartLayer { Names = Pillars, GroupMin = 3, GroupMax = 3, GroupReach = 10f,
                ScaleMin = 0.06f, ScaleMax = 0.10f, SinkMin = 0.03f, SinkMax = 0.08f, Upright = true,
                Shadow = true, Solid = true, Material = Volcano, Kind = "rock" },
            new StartLayer { Names = Boulder, GroupMin = 5, GroupMax = 7, GroupReach = 4.5f,
                ScaleMin = 0.10f, ScaleMax = 0.22f, SinkMin = 0.30f, SinkMax = 0.45f, TiltMax = 12f,
                Solid = true, Material = Volcano, Kind = "rock" }
        }
    };

    private static readonly StartClimb Practice = new() {
        Rocks = Boulder, Material = Volcano, TopMin = 6f, TopMax = 9f
    };

    /// <summary>
    /// Scatter layers returned by Layers. Each carries its own salt so adding or reordering one
    /// layer does not reshuffle the others' rolls. The helpers below fix the shared scale, sink and
    /// tilt settings for each kind.
    /// </summary>
    private static readonly StartLayer[] Stack = new[] {
        new StartLayer { Names = Arch, Zone = StartZone.Field, Most = 1,
            ScaleMin = 0.08f, ScaleMax = 0.12f, SinkMin = 0.40f, SinkMax = 0.50f,
            Shadow = true, Solid = true, Material = Volcano, Kind = "rock", Salt = 30240u },
        PillarLine(StartZone.Back, 30f, 2, 30241u),
        PillarLine(StartZone.Berm, 30f, 1, 30242u),
        PillarGroup(StartZone.Berm, 2, 30243u),
        PillarGroup(StartZone.Berm, 3, 30244u),
        PillarGroup(StartZone.Back, 4, 30245u),
        PillarGroup(StartZone.Field, 3, 30254u),
        PillarGroup(StartZone.Ring, 2, 30255u),
        new StartLayer { Names = GatePillar, Zone = StartZone.Berm, Most = 4,
            ScaleMin = 0.12f, ScaleMax = 0.18f, SinkMin = 0.04f, SinkMax = 0.10f, Upright = true,
            Shadow = true, Solid = true, Material = Volcano, Kind = "tall", Salt = 30256u },
        new StartLayer { Names = Towers, Zone = StartZone.Field, Most = 2,
            ScaleMin = 0.06f, ScaleMax = 0.09f, Upright = true,
            Shadow = true, Solid = true, Material = Volcano, Kind = "rock", Salt = 30257u },
        BoulderField(Cobble, StartZone.Ring, 12f, 0.06f, 0.15f, 30246u),
        BoulderField(Cobble, StartZone.Front, 12f, 0.06f, 0.15f, 30247u),
        BoulderField(Boulder, StartZone.Field, 20f, 0.12f, 0.30f, 30248u),
        BoulderField(Boulder, StartZone.Berm, 15f, 0.15f, 0.35f, 30258u),
        BoulderField(Foot, StartZone.Ring, 8f, 0.20f, 0.40f, 30259u),
        CobbleField(StartZone.Bed, 80f, 30249u),
        CobbleField(StartZone.Ring, 80f, 30250u),
        CobbleField(StartZone.Front, 80f, 30251u),
        CobbleField(StartZone.Field, 40f, 30252u),
        CobbleField(StartZone.PathEdge, 30f, 30253u)
    };

    /// <summary>
    /// Rows of pillars at the given spacing along a zone. They are solid and cast shadows.
    /// </summary>
    private static StartLayer PillarLine(StartZone zone, float spacing, int rows, uint salt) {
        return new StartLayer { Names = Pillars, Zone = zone, Spacing = spacing, Rows = rows,
            ScaleMin = 0.10f, ScaleMax = 0.18f, SinkMin = 0.04f, SinkMax = 0.10f,
            Shadow = true, Solid = true, Material = Volcano, Kind = "tall", Salt = salt };
    }

    /// <summary>
    /// Up to the given number of clusters, each of two to four pillars within 18 m of one another.
    /// </summary>
    private static StartLayer PillarGroup(StartZone zone, int groups, uint salt) {
        return new StartLayer { Names = Pillars, Zone = zone, Most = groups,
            GroupMin = 2, GroupMax = 4, GroupReach = 18f,
            ScaleMin = 0.12f, ScaleMax = 0.20f, SinkMin = 0.04f, SinkMax = 0.10f,
            Shadow = true, Solid = true, Material = Volcano, Kind = "tall", Salt = salt };
    }

    /// <summary>
    /// Density per hectare with a caller-chosen scale range. Rocks are sunk 30..45 % of their
    /// height and tilted up to 8 degrees.
    /// </summary>
    private static StartLayer BoulderField(string[] names, StartZone zone, float perHa, float low, float high, uint salt) {
        return new StartLayer { Names = names, Zone = zone, PerHa = perHa,
            ScaleMin = low, ScaleMax = high, SinkMin = 0.30f, SinkMax = 0.45f, TiltMax = 8f,
            Shadow = true, Solid = true, Material = Volcano, Kind = "rock", Salt = salt };
    }

    /// <summary>
    /// Small non-solid cobbles kind "cover" with no shadows, sunk 30..50 %, so they dress the
    /// ground without blocking.
    /// </summary>
    private static StartLayer CobbleField(StartZone zone, float perHa, uint salt) {
        return new StartLayer { Names = Cobble, Zone = zone, PerHa = perHa,
            ScaleMin = 0.03f, ScaleMax = 0.08f, SinkMin = 0.30f, SinkMax = 0.50f, TiltMax = 12f,
            Solid = false, Material = Volcano, Kind = "cover", Salt = salt };
    }

    /// <summary>
    /// Outside beds returned only for the Kiln chain kind. Every other kind gets null.
    /// </summary>
    private static readonly string[] KilnBeds = {
        "Caldera_Segment/Ambience/Volcano Ambience (2)"
    };

    private readonly ChainKind _kind;

    /// <summary>
    /// The chain kind picks whether OutsideBeds and SoftJoin apply. The placement tables themselves
    /// are the same for every kind.
    /// </summary>
    internal FinalAscentStartCaldera(ChainKind kind) { _kind = kind; }

    internal override ChainKind Kind => _kind;
    internal override string[] OutsideBeds => _kind == ChainKind.Kiln ? KilnBeds : null;
    internal override StartRelief Relief => Rises;
    internal override StartSides Sides => StartSides.Rock;
    internal override StartLayer[] Layers => Stack;
    internal override StartLandmark Landmark => Pylons;
    internal override StartLandmark SideGrove => Heap;
    internal override StartClimb Climb => Practice;
    internal override string[] LipRocks => LipSet;
    internal override string[] GateRocks => GateSet;
    internal override string[] BackRocks => CrestSet;
    internal override string[] ScreeRocks => ScreeSet;
    internal override string[] StepStones => StepSet;
    internal override string RockMaterial => Volcano;
    internal override bool SoftJoin => _kind == ChainKind.Kiln;

    // Lava rills, drawn only on plateau plots.
    private const uint SaltRill = 30224u;
    private const uint SaltRillRock = 30225u;

    // --- Lava courses through the plateau ------------------------------
    //
    // Each course is a groove cut into the terrain with a ribbon of lava
    // mesh laid in it, a damage zone on the ribbon, a rock at each end and
    // one baked lava light above its middle.
    private const float RillDepth = 2f;
    private const float RillFlat = 2.4f;
    private const float RillWall = 3.6f;
    private const float RillReach = 6f;

    // Corridor the course may run on.
    private const float RillBandNear = 30f;
    private const float RillBandFar = 42f;
    private const float RillBack = 46f;
    private const float RillRamp = 24f;
    private const float RillFront = 8f;

    // Nearest approach to any keep-out disc, to another course and the
    // highest mound the course may cross.
    private const float RillKeep = 25f;
    private const float RillApart = 20f;
    private const float RillMound = 5f;
    private const int RillTries = 40;
    private const float RillStraight = 0.5f;
    private const float RillLength = 24f;
    private const float RillWidthMin = 1.5f;
    private const float RillWidthMax = 2.5f;

    // Keep-out reserved along the course and past each end.
    private const float RillDisc = 8f;
    private const float RillDiscStep = 6f;
    private const float RillDiscEnd = 5f;

    // Mesh: sample spacing along, floor lift above the heightfield,
    // terrain-hugging skirt below it; end rock size and burial.
    private const float RillStep = 2f;
    private const float RillRise = 0.25f;
    private const float RillSkirt = 0.1f;
    private const float RillRockMin = 4f, RillRockMax = 8f, RillRockSet = 0.35f;
    private const float RillSinkMin = 0.35f, RillSinkMax = 0.5f;
    private const float RillLightUp = 4f;

    // Lava taken from the biome's river prefab: its stream material, its
    // damage zone and its baked light.
    private const string RillRiver = "LavaRiver Variant_NoLight";
    private const string RillStream = "M_LavaStream";
    private const string RillFallback = "M_Lava";
    private const string RillRock = "RockFinal";
    private const string RillBand = "FA_StartLavaRill";
    private const string RillLight = "FA_StartLavaLight";
    private const string RillNoBake = "DoNotBake";
    private const float RillInjury = 0.2f;
    private const float RillHot = 0.5f;
    private const float RillKnock = 1000f;
    /// <summary>
    /// While this is false, CourseOf returns null, so Terrain cuts no grooves and DressRills only
    /// logs that rills are off.
    /// </summary>
    private static readonly bool RillsOn = false;

    // Tint of the lamp under each course.
    private static readonly Color RillTint = new(1f, 0.253f, 0f, 1f);
    // Use the biome's plain lava material instead of the stream's.
    private static readonly bool RillPlain = false;

    /// <summary>
    /// Cached layer index, resolved on first use: the "Map" layer when it exists, otherwise the
    /// fixed index 21.
    /// </summary>
    private static int _rillLayer = -1;

    private static int RillLayer {
        get {
            if (_rillLayer < 0) {
                int map = LayerMask.NameToLayer("Map");
                _rillLayer = map >= 0 ? map : 21;
            }
            return _rillLayer;
        }
    }

    /// <summary>
    /// One stepped block. Xl..Xr is its x extent and ZFoot its low front edge. End is its total
    /// depth back toward smaller z, Width the depth of each step, Rise the height passed to the
    /// terrace profile, and Steps is 2 or 3.
    /// </summary>
    private sealed class Block {
        internal float Xl, Xr, ZFoot, Width, Rise, End;
        internal int Steps;
    }

    /// <summary>
    /// Per-plot terrace plan. Rocks holds the foot rock count from Features so Dress can report it.
    /// It stays 0 if Features has not run.
    /// </summary>
    private sealed class Terraces {
        internal readonly List<Block> Blocks = new();
        internal int Rocks;
    }

    /// <summary>
    /// Keyed weakly by plot, so a plan lives only as long as its plot and is computed once per
    /// plot.
    /// </summary>
    private static readonly ConditionalWeakTable<FinalAscentStartPlot, Terraces> Plans = new();

    /// <summary>
    /// One lava course. Vertex is the polyline in plot x,z (Vector2.y holds z). Probe holds points
    /// at no more than RillStep spacing. The Min/Max box is the vertex box padded by RillReach for
    /// quick rejection in Rills.
    /// </summary>
    private sealed class Rill {
        internal Vector2[] Vertex;
        internal Vector2[] Probe;
        internal float Width, Length;
        internal float MinX, MaxX, MinZ, MaxZ;
    }

    /// <summary>
    /// Near is the smallest clearance reported by Fits over the kept rills. Tries counts candidate
    /// draws, for the log.
    /// </summary>
    private sealed class Course {
        internal readonly List<Rill> Rills = new();
        internal float Near = float.MaxValue;
        internal int Tries;
    }

    private static readonly ConditionalWeakTable<FinalAscentStartPlot, Course> Courses = new();

    /// <summary>
    /// Lava sources read from the river prefab. The *From strings only name where each came from,
    /// for logging.
    /// </summary>
    private sealed class Origin {
        internal Material Flow;
        internal string FlowFrom;
        internal CollisionModifier Hurt;
        internal string HurtFrom;
        internal BakedVolumeLight Lamp;
    }

    /// <summary>
    /// Ribbon mesh under construction, in the same coordinates MeshHeight is sampled in. Span is
    /// the centreline length in metres, and First, Last and Mid are centre floor vertices.
    /// </summary>
    private sealed class Ribbon {
        internal readonly List<Vector3> Verts = new();
        internal readonly List<Vector2> Uv = new();
        internal readonly List<int> Tris = new();
        internal float Span;
        internal Vector3 First, Last, Mid;
    }

    private struct Cut {
        internal Vector2 At;   // point on the centreline
        internal Vector2 Dir;  // unit tangent
        internal Vector2 Side; // unit left, mitre-scaled at the joints
        internal float Along;  // metres from the upper rim
    }

    /// <summary>
    /// The height offset of the plateau: terrace heights are summed, then the deepest groove is
    /// subtracted. PlanOf runs before Rills, so the terrace plan is made before any course adds its
    /// keep-out discs to the field.
    /// </summary>
    internal override float Terrain(FinalAscentStartPlot p, float x, float z) {
        float h = 0f;
        Terraces plan = PlanOf(p);
        if (plan != null)
            for (int i = 0; i < plan.Blocks.Count; i++)
                h += HeightOf(plan.Blocks[i], x, z);
        Rills(p, x, z, ref h);
        return h;
    }

    // Plateau plots only; planned once and cached.
    private static Terraces PlanOf(FinalAscentStartPlot p) {
        if (!(p is FinalAscentStartCamp.PlateauPlot plot) ||
            plot.F.Mounds == null || plot.Place == null || plot.Place.ModId != null)
            return null;
        if (!Plans.TryGetValue(p, out Terraces plan)) {
            try { plan = Plan(plot); } catch (Exception e) {
                plan = new Terraces();
                Plugin.Log.LogWarning(LogTag + " Start terraces: planning failed (" + e.Message + ") - none.");
            }
            Plans.Add(p, plan);
        }
        return plan;
    }

    // Two or three stepped blocks, alternating sides of the path lane,
    // snapped to the cell grid.
    private static Terraces Plan(FinalAscentStartCamp.PlateauPlot plot) {
        Terraces plan = new Terraces();
        FinalAscentStartCamp.Field f = plot.F;
        float laneMin = Mathf.Min((float)f.Cx, f.PathEnd);
        float laneMax = Mathf.Max((float)f.Cx, f.PathEnd);
        // The allowed z band for blocks: zBack has an extra Cell so snapping ZFoot down to the
        // grid still leaves the block top at least EdgeBack from Z0.
        float zFront = plot.Zf - EdgeRamp;
        float zBack = plot.Z0 + EdgeBack + Cell;
        // sense picks which side of the lane the first block favours. side then flips with each
        // try and with each accepted block.
        int sense = plot.Roll(SaltTerrace, 0, 0) < 0.5f ? -1 : 1;
        int want = plot.Roll(SaltTerrace, 0, 1) < 0.5f ? 2 : 3;
        for (int t = 1; t <= Tries && plan.Blocks.Count < want; t++) {
            Block b = Dimensions(plot, t, zFront - zBack);
            if (b == null) continue;
            // Block width across x is 24..40 m in steps of Cell: 4 × (6 + floor(roll × 5)).
            float across = Cell * (6f + Mathf.Floor(plot.Roll(SaltTerrace, t, 4) * 5f));
            int side = ((t + plan.Blocks.Count) & 1) == 0 ? sense : -sense;
            // lo and hi bound the left edge Xl. Each lo carries one extra Cell because Xl is then
            // snapped down to the grid by up to a Cell. Example, right side: laneMax 100 gives lo
            // 130, and a snap back to 126 still clears the lane by EdgeLane.
            float lo = side < 0 ? plot.Left + EdgeSide + Cell : laneMax + EdgeLane + Cell;
            float hi = side < 0 ? laneMin - EdgeLane - across : plot.Right - EdgeSide - across;
            // The foot must lie at least End beyond zBack so the block top stays inside the band.
            // When the lane side or the depth has no room, the try is skipped.
            float zLo = zBack + b.End;
            if (hi < lo || zFront < zLo) continue;
            // Both coordinates are snapped down to Cell multiples measured from the plot's Left
            // and Z0 origins.
            b.Xl = plot.Left + Cell * Mathf.Floor((lo + (hi - lo) * plot.Roll(SaltTerrace, t, 5) - plot.Left) / Cell);
            b.Xr = b.Xl + across;
            b.ZFoot = plot.Z0 + Cell * Mathf.Floor((zLo + (zFront - zLo) * plot.Roll(SaltTerrace, t, 6) - plot.Z0) / Cell);
            if (Free(plot, f, plan, b))
                plan.Blocks.Add(b);
        }
        return plan;
    }

    /// <summary>
    /// Picks the step count, a top of 8 or 12 m and the step pitch, so that steps × pitch + top +
    /// Cell fits in depth. Returns null when no pitch of at least MinPitch fits. Example: depth
    /// 100, 3 steps, top 8 gives floor(88 / 3 / 4) × 4 = 28, capped at 20, so pitch is 12, 16 or
    /// 20. With pitch 16, End = 48 + 8 + 4 = 60.
    /// </summary>
    private static Block Dimensions(FinalAscentStartPlot plot, int t, float depth) {
        int steps = plot.Roll(SaltTerrace, t, 0) < 0.5f ? 2 : 3;
        float top = 8f + Cell * Mathf.Floor(plot.Roll(SaltTerrace, t, 3) * 2f);
        float most = Mathf.Min(MaxPitch, Cell * Mathf.Floor((depth - top - Cell) / steps / Cell));
        // Three steps that do not fit fall back to two before giving up. Example: depth 50, top 12
        // gives 8 m for three steps but 16 m for two.
        if (most < MinPitch && steps == 3) {
            steps = 2;
            most = Mathf.Min(MaxPitch, Cell * Mathf.Floor((depth - top - Cell) / steps / Cell));
        }
        if (most < MinPitch) return null;
        Block b = new Block { Steps = steps };
        // Pitch is drawn on the Cell grid from MinPitch up to most inclusive: with most 20 the
        // choices are 12, 16 or 20.
        b.Width = MinPitch + Cell * Mathf.Floor(plot.Roll(SaltTerrace, t, 1) * ((most - MinPitch) / Cell + 1f));
        b.End = steps * b.Width + top + Cell;
        // Rise is 3..4.5 for three steps and 3..5 for two.
        b.Rise = 3f + (steps == 3 ? 1.5f : 2f) * plot.Roll(SaltTerrace, t, 2);
        return b;
    }

    // Clear of the anchor, the path lane, every keep-out disc and the
    // blocks already planned.
    private static bool Free(FinalAscentStartCamp.PlateauPlot plot, FinalAscentStartCamp.Field f, Terraces plan, Block b) {
        float zTop = b.ZFoot - b.End;
        if (Gap(plot.Anchor.x, plot.Anchor.z, b.Xl, b.Xr, zTop, b.ZFoot) < 30f) return false;
        // The path is sampled every Cell over the block's depth. The 0.01 tolerance keeps the foot
        // row in despite float accumulation.
        for (float z = zTop; z <= b.ZFoot + 0.01f; z += Cell) {
            float px = plot.PathX(z);
            if (px > b.Xl - EdgeLane && px < b.Xr + EdgeLane) return false;
        }
        for (int i = 0; i < f.KeepOut.Count; i++) {
            FinalAscentStartCamp.Spot s = f.KeepOut[i];
            if (Gap(s.X, s.Z, b.Xl, b.Xr, zTop, b.ZFoot) < s.R + EdgeKeep) return false;
        }
        for (int i = 0; i < plan.Blocks.Count; i++) {
            Block o = plan.Blocks[i];
            // dx and dz are the axis gaps between the two rectangles, zero where they overlap, so
            // the distance is the rectangle-to-rectangle gap.
            float dx = Mathf.Max(Mathf.Max(o.Xl - b.Xr, b.Xl - o.Xr), 0f);
            float dz = Mathf.Max(Mathf.Max(o.ZFoot - o.End - b.ZFoot, zTop - o.ZFoot), 0f);
            if (Mathf.Sqrt(dx * dx + dz * dz) < Between) return false;
        }
        return true;
    }

    /// <summary>
    /// Distance from a point to the axis-aligned rectangle l..r by low..high. It is 0 when the
    /// point is inside.
    /// </summary>
    private static float Gap(float px, float pz, float l, float r, float low, float high) {
        float dx = Mathf.Max(Mathf.Max(l - px, px - r), 0f);
        float dz = Mathf.Max(Mathf.Max(low - pz, pz - high), 0f);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// into is the distance back from the foot, toward smaller z. Outside the block's open
    /// rectangle the height is 0. Inside, the terrace profile is multiplied by Smooth of the
    /// distance from each side edge and from the back edge in cells, so the block blends into the
    /// ground round its rim.
    /// </summary>
    private static float HeightOf(Block b, float x, float z) {
        float into = b.ZFoot - z;
        if (into <= 0f || into >= b.End || x <= b.Xl || x >= b.Xr) return 0f;
        float sides = FinalAscentSummitScree.Smooth((x - b.Xl) / Cell) * FinalAscentSummitScree.Smooth((b.Xr - x) / Cell);
        float back = 1f - FinalAscentSummitScree.Smooth((into - (b.End - Cell)) / Cell);
        return FinalAscentStartRelief.Terrace(into, b.Width, b.Steps, b.Rise, Cell) * sides * back;
    }

    /// <summary>
    /// Foot rocks are placed here, before Dress. A failure keeps the pieces already placed, and the
    /// count stays at its previous value.
    /// </summary>
    internal override void Features(FinalAscentStartPlot p) {
        Terraces plan = PlanOf(p);
        try {
            if (plan != null)
                plan.Rocks = FootRocks(p, plan);
        } catch (Exception e) {
            Plugin.Log.LogWarning(LogTag + " Start terraces: foot rocks failed (" + e.Message + ") - the pieces placed so far stay.");
        }
    }

    /// <summary>
    /// The crest pillar failure is logged but does not stop the summary log or the rills. Block
    /// extents are logged as x and as z from top to foot.
    /// </summary>
    internal override void Dress(FinalAscentStartPlot p) {
        Terraces plan = PlanOf(p);
        int rocks = plan != null ? plan.Rocks : 0;
        int crest = 0;
        try {
            crest = CrestPillars(p);
        } catch (Exception e) {
            Plugin.Log.LogWarning(LogTag + " Start Caldera dress failed (" + e.Message + ") - the pieces placed so far stay.");
        }
        List<string> blocks = new List<string>();
        for (int i = 0; plan != null && i < plan.Blocks.Count; i++) {
            Block b = plan.Blocks[i];
            blocks.Add(string.Format(CultureInfo.InvariantCulture, "x {0:F0}..{1:F0} z {2:F0}..{3:F0}, {4} steps of {5:F1} m",
                b.Xl, b.Xr, b.ZFoot - b.End, b.ZFoot, b.Steps, b.Rise));
        }
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0} Start terraces: {1} ({2}), {3} foot rocks, {4} crest pillars.",
            LogTag, blocks.Count, blocks.Count > 0 ? string.Join(" / ", blocks) : "none", rocks, crest));
        DressRills(p);
    }

    // Rocks at the foot of each step, shared round the blocks.
    private static int FootRocks(FinalAscentStartPlot p, Terraces plan) {
        List<FinalAscentSummitScree.Look> looks = plan.Blocks.Count > 0 ? FinalAscentStartPool.Named(p.Place, Foot) : null;
        if (looks == null || looks.Count == 0) return 0;
        // want is FootMin..FootMost inclusive: 8 + floor(roll × 7).
        int want = FootMin + (int)(p.Roll(SaltFoot, 0, 0) * (FootMost - FootMin + 1));
        int placed = 0;
        for (int n = 0; n < want; n++) {
            int t = n + 1;
            Block b = plan.Blocks[n % plan.Blocks.Count];
            int step = n / plan.Blocks.Count % b.Steps;
            FinalAscentSummitScree.Look look = FinalAscentStartPool.Pick(looks, p.Seed ^ SaltFoot, t);
            float scale = 0.1f + 0.2f * p.Roll(SaltFoot, t, 0);
            float radius = look.Radius * scale;
            // x is drawn inside the block with Cell + EdgeKeep kept from each side edge, clear of
            // the faded rim.
            float x = b.Xl + Cell + EdgeKeep + (b.Xr - b.Xl - 2f * Cell - 2f * EdgeKeep) * p.Roll(SaltFoot, t, 1);
            // z lies 2..4 m in front of the line one Cell short of that step's back edge. For step
            // 0 with a 16 m pitch that is 10..8 m behind the foot.
            float z = b.ZFoot - ((step + 1) * b.Width - Cell) + 2f + 2f * p.Roll(SaltFoot, t, 2);
            if (!p.Laid(x, z) || !p.IsFree(x, z, radius, true)) continue;
            float ground = p.MeshHeight(x, z, out Vector3 normal);
            if (normal.y < FootFlat) continue;
            // The ground is taken as the lower of the mesh height and the lowest point within 0.6
            // of the radius, so the rock does not float on a slope.
            ground = Mathf.Min(ground, p.Lowest(x, z, 0.6f * radius));
            float bury = 0.35f + 0.15f * p.Roll(SaltFoot, t, 3);
            // The rock is sunk by 35..50 % of its scaled height, and its scaled Low offset is
            // removed so that depth is measured from its base.
            float y = ground - bury * look.Tall * scale - look.Low * scale;
            if (p.Put(look.Source, "FA_StartTerraceRock", new Vector3(x, y, z),
                    p.Roll(SaltFoot, t, 4) * 360f, 0f, Vector3.up, scale,
                    StartKeep.None, true, radius >= 1.2f, Volcano, "rock", 'x') != null) {
                // The disc is reserved only after Put succeeds, so later placements avoid the
                // rock.
                p.Reserve(x, z, radius, true, "terrace rock");
                placed++;
            }
        }
        return placed;
    }

    // Tall pillars sunk along the back crest, each shifted sideways until
    // one spot is free.
    private static int CrestPillars(FinalAscentStartPlot p) {
        FinalAscentSummitScree.Look look = FinalAscentStartPool.Find(p.Place, GatePillar[0]);
        // With no "LavaPillar_Tall" in the pool, nothing is placed and 0 is returned.
        if (look == null) return 0;
        int want = CrestMin + (int)(p.Roll(SaltCrest, 0, 0) * (CrestMost - CrestMin + 1));
        float lo = p.Left + CrestInset;
        float hi = p.Right - CrestInset;
        int placed = 0;
        for (int n = 0; n < want; n++) {
            int t = n + 1;
            float x0 = lo + (hi - lo) * (n + 0.2f + 0.6f * p.Roll(SaltCrest, t, 0)) / want;
            float z = p.Z0 + 2f + 5f * p.Roll(SaltCrest, t, 1);
            float scale = 0.3f + 0.1f * p.Roll(SaltCrest, t, 2);
            float radius = CrestDisc * look.Radius * scale;
            for (int k = 0; k < CrestTries; k++) {
                // Offsets tried in order: 0, +6, −6, +12 m. (k + 1) / 2 is integer division and
                // odd k go right.
                float x = x0 + CrestShift * ((k + 1) / 2) * ((k & 1) == 1 ? 1f : -1f);
                if (x < lo || x > hi || !p.Laid(x, z) || !p.IsFree(x, z, radius, false)) continue;
                // Sunk CrestSink below the lower of the mesh height and the lowest ground within
                // the radius.
                float y = Mathf.Min(p.MeshHeight(x, z, out _), p.Lowest(x, z, radius)) - CrestSink - look.Low * scale;
                if (p.Put(look.Source, "FA_StartCrestPillar", new Vector3(x, y, z),
                        p.Roll(SaltCrest, t, 3) * 360f, 0f, Vector3.up, scale,
                        StartKeep.None, true, true, Volcano, "tall", 'x') != null) {
                    p.Reserve(x, z, radius, true, "crest pillar");
                    placed++;
                }
                // Only the first spot that passes the checks is used. If Put then fails, no other
                // shift is tried.
                break;
            }
        }
        return placed;
    }

    /// <summary>
    /// Uses CourseOf without make, so it only dresses a course that Terrain sampling has already
    /// laid for this plot.
    /// </summary>
    private static void DressRills(FinalAscentStartPlot p) {
        if (!RillsOn) {
            Plugin.Log.LogInfo(LogTag + " Start lava rills: off on the start plateau.");
            return;
        }
        Course course = CourseOf(p, false);
        if (course == null) return;
        try {
            DressCourse(p, course);
        } catch (Exception e) {
            Plugin.Log.LogWarning(LogTag + " Start lava rills failed (" + e.Message + ") - the pieces placed so far stay.");
        }
    }

    // The deepest course cut wins where courses meet.
    private static void Rills(FinalAscentStartPlot p, float x, float z, ref float h) {
        Course course = CourseOf(p, true);
        if (course == null) return;

        float g = 0f;
        for (int i = 0; i < course.Rills.Count; i++) {
            Rill r = course.Rills[i];
            if (x < r.MinX || x > r.MaxX || z < r.MinZ || z > r.MaxZ) continue;
            float d = RillDistance(r.Vertex, x, z);
            if (d >= RillReach) continue;
            g = Mathf.Max(g, RillDepth *
                (1f - FinalAscentSummitScree.Smooth((d - RillFlat) / RillWall)));
        }

        h -= g;
    }

    /// <summary>
    /// Takes the smallest Capsule value, with radius 0, over each pair of consecutive vertices.
    /// With a single vertex the loop does not run and float.MaxValue is returned.
    /// </summary>
    private static float RillDistance(Vector2[] line, float x, float z) {
        float d = float.MaxValue;
        for (int i = 0; i + 1 < line.Length; i++)
            d = Mathf.Min(d, FinalAscentStartRelief.Capsule(x, z,
                line[i].x, line[i].y, line[i + 1].x, line[i + 1].y, 0f));
        return d;
    }

    // Plateau plots only; planned once and cached.
    private static Course CourseOf(FinalAscentStartPlot p, bool make) {
        if (!RillsOn || !(p is FinalAscentStartCamp.PlateauPlot plot) ||
            plot.F.Mounds == null || plot.Place == null || plot.Place.ModId != null)
            return null;
        if (!Courses.TryGetValue(p, out Course course) && make) {
            try { course = LayCourse(plot); } catch (Exception e) {
                course = new Course();
                Plugin.Log.LogWarning(LogTag + " Start lava rills: planning failed (" + e.Message + ") - none.");
            }
            Courses.Add(p, course);
        }
        return course;
    }

    // One course on each side of the plot, the side first taken by roll;
    // of the candidates that fit, the one over the lowest mounds is kept.
    private static Course LayCourse(FinalAscentStartCamp.PlateauPlot plot) {
        Course course = new Course();
        FinalAscentStartCamp.Field f = plot.F;

        // Rows jMin..jMax and column offsets sides..far form a corridor. With Cell 4: jMin =
        // ceil(44 / 4) = 11, sides = ceil(28 / 4) = 7, far = floor(40 / 4) = 10. So the left side
        // uses columns 7..10 and the right side Nx−11..Nx−8.
        float zMax = f.Zf - f.Run - RillRamp;
        int jMin = Mathf.CeilToInt((RillBack - Cell * 0.5f) / Cell);
        int jMax = Mathf.FloorToInt((zMax - RillFront - f.Z0) / Cell - 0.5f);
        int sides = Mathf.CeilToInt((RillBandNear - Cell * 0.5f) / Cell);
        int far = Mathf.FloorToInt((RillBandFar - Cell * 0.5f) / Cell);

        int sense = plot.Roll(SaltRill, 0, 0) < 0.5f ? -1 : 1;
        for (int s = 0; s < 2; s++) {
            int side = s == 0 ? sense : -sense;
            int iLo = side < 0 ? sides : f.Nx - 1 - far;
            int iHi = side < 0 ? far : f.Nx - 1 - sides;
            // A side is skipped when its columns fall outside the grid or the corridor has no
            // rows.
            if (iLo < 0 || iHi >= f.Nx || jMax < jMin) continue;

            Rill best = null;
            float bestPeak = 0f, bestNear = 0f;
            // The first tier draws 2..4 pieces. When none of its 40 draws fits, the second tier
            // draws two pieces.
            int trie = 2 + (int)(plot.Roll(SaltRill, 0, 1 + s) * 3f);
            // Retry with two pieces when windings crowd the mounds.
            for (int tier = 0; tier < 2 && best == null; tier++) {
                for (int t = 1; t <= RillTries; t++) {
                    // The draw index (s × 2 + tier) × RillTries + t gives each side, tier and try
                    // its own roll sequence.
                    Rill c = Draw(plot, (s * 2 + tier) * RillTries + t,
                        tier == 0 ? trie : 2, iLo, iHi, jMin, jMax);
                    if (c == null || !Fits(plot, c, course, out float cNear, out float cPeak)) continue;
                    // Among fitting candidates, the one crossing the lowest mound peak is kept.
                    // Ties keep the earlier draw.
                    if (best == null || cPeak < bestPeak) {
                        best = c;
                        bestNear = cNear;
                        bestPeak = cPeak;
                    }
                }
                course.Tries += RillTries;
            }
            if (best != null) {
                course.Rills.Add(best);
                course.Near = Mathf.Min(course.Near, bestNear);
            }
        }

        // Discs are added only after both sides are chosen. The second side's Fits therefore
        // checks the first course through RillApart, not through its discs.
        foreach (Rill r in course.Rills)
            Reserve(f, r);
        return course;
    }

    // One walk close to its drawn winding count: legs step between the
    // corridor's columns, diagonals move as many rows as columns so
    // neighbouring pieces always share a corner, straight pieces run
    // three to five rows.
    private static Rill Draw(FinalAscentStartCamp.PlateauPlot plot, int t, int pieces,
        int iLo, int iHi, int jLo, int jHi) {
        FinalAscentStartCamp.Field f = plot.F;
        int[] di = new int[pieces], dj = new int[pieces];
        int i0 = iLo + (int)(plot.Roll(SaltRill, t, 1) * (iHi - iLo + 1));
        int i = i0, prev = 0, acc = 0;
        for (int k = 0; k < pieces; k++) {
            float rStraight = plot.Roll(SaltRill, t, 10 + k);
            float rWid = plot.Roll(SaltRill, t, 20 + k);
            float rSign = plot.Roll(SaltRill, t, 30 + k);
            int sign = rSign < 0.5f ? -1 : 1, wid = 1 + (int)(rWid * 2f);
            if (rStraight >= RillStraight && sign != -prev) {
                if (i + sign * wid < iLo || i + sign * wid > iHi) sign = -sign;
                if (sign != -prev && i + sign * wid >= iLo && i + sign * wid <= iHi) {
                    di[k] = sign * wid;
                    dj[k] = wid;
                }
            }
            // rWid drives both the diagonal width and the straight length: rWid 0.6 gives wid 2 or
            // a straight of 4 rows.
            if (dj[k] == 0) dj[k] = 3 + (int)(rWid * 3f);
            prev = di[k] != 0 ? Math.Sign(di[k]) : 0;
            i += di[k];
            acc += dj[k];
        }
        // Never more rows than the corridor holds; straights are
        // shortened, down to two rows.
        for (int k = 0; acc > jHi - jLo + 1 && k < pieces; k++) {
            while (di[k] == 0 && dj[k] > 2 && acc > jHi - jLo + 1) {
                dj[k]--;
                acc--;
            }
        }
        int slack = jHi - jLo + 1 - acc;
        if (slack < 0) return null;

        // The start row is placed randomly within the leftover rows, so the walk always ends
        // inside jHi.
        int j = jLo + Mathf.Min(slack, (int)(plot.Roll(SaltRill, t, 2) * (slack + 1)));
        Rill r = new Rill { Vertex = new Vector2[pieces + 1], Width = RillWidthMin + (RillWidthMax - RillWidthMin)
            * plot.Roll(SaltRill, t, 3) };
        int ci = i0, cj = j;
        r.Vertex[0] = new Vector2(f.X(ci), f.Z(cj));
        for (int k = 0; k < pieces; k++) {
            ci += di[k];
            cj += dj[k];
            r.Vertex[k + 1] = new Vector2(f.X(ci), f.Z(cj));
            r.Length += (r.Vertex[k + 1] - r.Vertex[k]).magnitude;
        }
        // The bounding box is padded by RillReach, the furthest the groove reaches, so Rills can
        // skip points outside it.
        r.MinX = r.MinZ = float.MaxValue;
        r.MaxX = r.MaxZ = float.MinValue;
        foreach (Vector2 v in r.Vertex) {
            r.MinX = Mathf.Min(r.MinX, v.x - RillReach);
            r.MaxX = Mathf.Max(r.MaxX, v.x + RillReach);
            r.MinZ = Mathf.Min(r.MinZ, v.y - RillReach);
            r.MaxZ = Mathf.Max(r.MaxZ, v.y + RillReach);
        }
        // Courses shorter than RillLength along the polyline are rejected.
        if (r.Length < RillLength) return null;
        r.Probe = Probes(r.Vertex);
        return r;
    }

    // Points along every piece at the mesh step.
    private static Vector2[] Probes(Vector2[] line) {
        List<Vector2> probes = new List<Vector2>();
        for (int i = 0; i + 1 < line.Length; i++) {
            float metres = (line[i + 1] - line[i]).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(metres / RillStep));
            for (int k = 0; k <= steps; k++)
                probes.Add(Vector2.Lerp(line[i], line[i + 1], (float)k / steps));
        }
        return probes.ToArray();
    }

    // Clear of the anchor, every keep-out disc, the mounds and the other
    // courses; reports the nearest clearance and the highest mound.
    private static bool Fits(FinalAscentStartCamp.PlateauPlot plot, Rill rill,
        Course course, out float clear, out float peak) {
        FinalAscentStartCamp.Field f = plot.F;
        clear = float.MaxValue;
        peak = 0f;
        foreach (Vector2 at in rill.Probe) {
            float dx = at.x - plot.Anchor.x, dz = at.y - plot.Anchor.z;
            clear = Mathf.Min(clear, Mathf.Sqrt(dx * dx + dz * dz) - 30f);
            foreach (FinalAscentStartCamp.Spot s in f.KeepOut) {
                dx = at.x - s.X;
                dz = at.y - s.Z;
                clear = Mathf.Min(clear, Mathf.Sqrt(dx * dx + dz * dz) - s.R);
            }
            if (clear < RillKeep) return false;
        }

        for (int s = 0; s + 1 < rill.Vertex.Length; s++) {
            Vector2 d = (rill.Vertex[s + 1] - rill.Vertex[s]).normalized;
            Vector2 side = new Vector2(-d.y, d.x) * RillReach;
            int steps = Mathf.Max(1, Mathf.CeilToInt((rill.Vertex[s + 1] - rill.Vertex[s]).magnitude / RillStep));
            for (int k = 0; k <= steps; k++) {
                Vector2 at = Vector2.Lerp(rill.Vertex[s], rill.Vertex[s + 1], (float)k / steps);
                peak = Mathf.Max(peak, Mathf.Max(MoundAt(f.Mounds, at.x, at.y),
                    Mathf.Max(MoundAt(f.Mounds, at.x + side.x, at.y + side.y),
                              MoundAt(f.Mounds, at.x - side.x, at.y - side.y))));
            }
        }
        if (peak > RillMound) return false;

        foreach (Rill o in course.Rills)
            foreach (Vector2 a in rill.Probe)
                foreach (Vector2 b in o.Probe)
                    if ((a - b).sqrMagnitude < RillApart * RillApart) return false;
        return true;
    }

    /// <summary>
    /// Each mound is x,z centre, radius and height in the Vector4's x, y, z and w. The result is
    /// the highest single mound at the point, eased by Smooth from full height at the centre to the
    /// rim. Mounds are not summed.
    /// </summary>
    private static float MoundAt(Vector4[] mounds, float x, float z) {
        float h = 0f;
        foreach (Vector4 m in mounds) {
            float dx = x - m.x, dz = z - m.y, sq = dx * dx + dz * dz;
            if (sq < m.z * m.z)
                h = Mathf.Max(h, m.w * (1f - FinalAscentSummitScree.Smooth(Mathf.Sqrt(sq) / m.z)));
        }
        return h;
    }

    // Keep-out discs along the course and past both ends.
    private static void Reserve(FinalAscentStartCamp.Field f, Rill rill) {
        Vector2[] v = rill.Vertex;
        for (int i = 0; i + 1 < v.Length; i++) {
            int parts = Mathf.Max(1, Mathf.CeilToInt((v[i + 1] - v[i]).magnitude / RillDiscStep));
            for (int k = 0; k <= parts; k++) {
                Vector2 q = Vector2.Lerp(v[i], v[i + 1], (float)k / parts);
                f.KeepOut.Add(new FinalAscentStartCamp.Spot { X = q.x, Z = q.y, R = RillDisc, Rock = false, Hard = true });
            }
        }

        // Past each end on the outward tangent.
        Vector2 head = (v[0] - v[1]).normalized * RillDiscEnd + v[0];
        Vector2 nose = (v[v.Length - 1] - v[v.Length - 2]).normalized * RillDiscEnd + v[v.Length - 1];
        f.KeepOut.Add(new FinalAscentStartCamp.Spot { X = head.x, Z = head.y, R = RillDisc, Rock = false, Hard = true });
        f.KeepOut.Add(new FinalAscentStartCamp.Spot { X = nose.x, Z = nose.y, R = RillDisc, Rock = false, Hard = true });
    }

    /// <summary>
    /// The print gets 0 for no course, −1 for no stream material, or the rill count followed by
    /// each ribbon's fold, so prints differ by outcome. A rill that throws is removed, but its
    /// groove stays because the terrain cut comes from Terrain, not from the mesh.
    /// </summary>
    private static void DressCourse(FinalAscentStartPlot p, Course course) {
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (course.Rills.Count == 0) {
            Fold(p, 0);
            Plugin.Log.LogInfo(string.Format(
                "{0} Start lava rills: none (no room {1:F0} m clear of fan, path, kit and mounds in {2} drawn).",
                LogTag, RillKeep, course.Tries));
            return;
        }

        Origin src = ReadOrigin(p);
        if (src.Flow == null) {
            Fold(p, -1);
            Plugin.Log.LogWarning(LogTag + " Start lava rills: no stream material '" + RillStream + "' - the grooves stay empty.");
            return;
        }
        FinalAscentSummitScree.Look rock = FinalAscentStartPool.Find(p.Place, RillRock);
        if (rock == null)
            Plugin.Log.LogWarning(LogTag + " Start lava rills: template 'RockFinal' is not in the pool - no end rocks.");

        int done = 0, segs = 0, rocks = 0, lamps = 0;
        float total = 0f, ampSum = 0f, pitSum = 0f, thick = 0f;
        Fold(p, course.Rills.Count);
        for (int ri = 0; ri < course.Rills.Count; ri++) {
            Rill rill = course.Rills[ri];
            GameObject at = null;
            try {
                // Start from the high end.
                Vector2[] vv = rill.Vertex;
                // The walk is reversed when its last vertex sits more than FlatLift above the
                // first, so vv[0] is the high end.
                if (p.MeshHeight(vv[vv.Length - 1].x, vv[vv.Length - 1].y, out _) >
                    p.MeshHeight(vv[0].x, vv[0].y, out _) + FlatLift)
                    vv = Reversed(vv);

                // A closed budget skips this rill's mesh, rocks and lamp. The groove and keep-out
                // discs remain.
                if (!FinalAscentStartBudget.Allow("rill")) {
                    Plugin.Log.LogWarning(string.Format("{0} Start lava rill {1}: budget closed - groove left empty.", LogTag, ri + 1));
                    continue;
                }
                Ribbon ribbon = Build(p, Cuts(vv), rill.Width * 0.5f);
                at = Assemble(p, ribbon, src);
                FinalAscentStartBudget.Count("rill", at, null);
                FoldRibbon(p, vv, rill.Width, ribbon, at);
                done++;
                segs += vv.Length - 1;
                total += rill.Length;
                thick = Mathf.Max(thick, ribbon.Span);

                // The end rocks sit past the ribbon's end vertices along
                // the end tangents.
                Vector2 headOut = (vv[vv.Length - 1] - vv[vv.Length - 2]).normalized;
                Vector2 noseOut = (vv[1] - vv[0]).normalized;
                // End rock indices ri × 2 and ri × 2 + 1 keep each rock's rolls distinct across
                // rills.
                rocks += EndRock(p, rock, ri * 2, vv[0], -noseOut, "FA_StartRillSource");
                rocks += EndRock(p, rock, ri * 2 + 1, vv[vv.Length - 1], headOut, "FA_StartRillEnd");

                // The lamp hangs RillLightUp metres above the ribbon's middle centre vertex.
                if (Lamp(p, src, ribbon.Mid + Vector3.up * RillLightUp, out float amp, out float reach)) {
                    lamps++;
                    ampSum = amp;
                    pitSum = reach;
                }
                Plugin.Log.LogInfo(string.Format(inv,
                    "{0} Start lava rill {1}: {2} pieces, {3:F0} m, {4:F1} m wide, x {5:F0}..{6:F0} z {7:F0}..{8:F0}, flows from y {9:F1} to y {10:F1}.",
                    LogTag, ri + 1, vv.Length - 1, rill.Length, rill.Width,
                    rill.MinX + RillReach, rill.MaxX - RillReach,
                    rill.MinZ + RillReach, rill.MaxZ - RillReach,
                    ribbon.First.y, ribbon.Last.y));
            } catch (Exception e) {
                // A band built before the failure is destroyed so no half-dressed ribbon is left.
                // Any rocks or lamp already placed stay.
                if (at != null) UnityEngine.Object.DestroyImmediate(at);
                Plugin.Log.LogWarning(string.Format("{0} Start lava rill {1} failed ({2}) - removed, the groove stays.",
                    LogTag, ri + 1, e.Message));
            }
        }

        CollisionModifier hurt = src.Hurt;
        // When the prefab has no damage zone, the fallback values that Harm uses are reported
        // instead.
        string injury = hurt != null
            ? string.Format(inv, "injury {0:0.##}, hot {1:0.##}, knockback {2:0.##}", hurt.damage, HotOf(hurt), hurt.knockback)
            : string.Format(inv, "injury {0:0.##}, hot {1:0.##}, knockback {2:0.##}", RillInjury, RillHot, RillKnock);
        Plugin.Log.LogInfo(string.Format(inv,
            "{0} Start lava rills: {1} ({2} segments, {3:F0} m), material '{4}' from {5} (uv span u 0..1 across, v 0..{6:F0} m along), CollisionModifier from {7} ({8}), {9} end rocks, {10} lava lights ({11:0.##}, r {12:0.##}), nearest keep-out disc {13:F0} m.",
            LogTag, done, segs, total, src.Flow.name, src.FlowFrom, thick, src.HurtFrom, injury, rocks, lamps, ampSum, pitSum, course.Near));
    }

    // The river prefab's stream material, damage zone and baked light;
    // the constants when the pool has no such prefab.
    private static Origin ReadOrigin(FinalAscentStartPlot p) {
        Origin o = new Origin { FlowFrom = "constants", HurtFrom = "constants" };
        GameObject source = FinalAscentStartPool.Prefab(p.Place, RillRiver);
        if (source == null) {
            Plugin.Log.LogWarning(LogTag + " Start lava rills: prefab '" + RillRiver + "' is not in the pool.");
            return o;
        }
        // Takes the first renderer, inactive ones included, whose shared material is named exactly
        // "M_LavaStream".
        foreach (MeshRenderer r in source.GetComponentsInChildren<MeshRenderer>(true)) {
            if (r.sharedMaterial == null || r.sharedMaterial.name != RillStream) continue;
            o.Flow = r.sharedMaterial;
            o.FlowFrom = "prefab '" + RillRiver + "/" + r.name + "'";
            break;
        }
        // When RillPlain is set, the stream material is replaced by the biome's material named
        // "M_Lava".
        if (RillPlain) {
            o.Flow = p.MaterialNamed(RillFallback);
            o.FlowFrom = "the biome's renderers";
        }
        o.Hurt = source.GetComponentInChildren<CollisionModifier>(true);
        if (o.Hurt != null)
            o.HurtFrom = "prefab '" + RillRiver + "/" + o.Hurt.name + "'";

        // The light template is the first BakedVolumeLight under a direct "BakedLights" child.
        // Without that child Lamp uses its own defaults.
        Transform lights = source.transform.Find("BakedLights");
        o.Lamp = lights != null ? lights.GetComponentInChildren<BakedVolumeLight>(true) : null;
        return o;
    }

    /// <summary>
    /// Returns a new array in reverse order and leaves the cached rill's vertices untouched.
    /// </summary>
    private static Vector2[] Reversed(Vector2[] line) {
        Vector2[] r = new Vector2[line.Length];
        for (int i = 0; i < line.Length; i++) r[i] = line[line.Length - 1 - i];
        return r;
    }

    /// <summary>
    /// Samples the centreline every RillStep or less, with one cut per vertex. Interior samples
    /// take their piece's direction. Each inner joint takes the bisector of the two pieces, and the
    /// last vertex keeps the final piece's direction. Along is the running distance from vertex 0
    /// and later becomes the v texture coordinate.
    /// </summary>
    private static List<Cut> Cuts(Vector2[] line) {
        List<Cut> cuts = new List<Cut>();
        float along = 0f;
        Vector2 dir = (line[1] - line[0]).normalized;
        cuts.Add(new Cut { At = line[0], Dir = dir, Side = LeftOf(dir), Along = 0f });
        for (int s = 0; s + 1 < line.Length; s++) {
            Vector2 a = line[s], b = line[s + 1];
            float metres = (b - a).magnitude;
            dir = (b - a) / metres;
            int steps = Mathf.Max(1, Mathf.CeilToInt(metres / RillStep));
            for (int k = 1; k < steps; k++)
                cuts.Add(new Cut { At = Vector2.Lerp(a, b, (float)k / steps),
                                   Dir = dir, Side = LeftOf(dir), Along = along + metres * k / steps });
            along += metres;
            // Joint corners sit on the bisector, the side mitre-scaled so
            // the ribbon keeps its width through the turn.
            Vector2 bisect = dir, side = LeftOf(dir);
            if (s + 2 < line.Length) {
                bisect = (dir + (line[s + 2] - b).normalized).normalized;
                // Dividing by the cosine between the bisector's and the piece's normals keeps the
                // ribbon's width at the turn. The 0.5 floor caps the stretch at double. Example: a
                // 45-degree turn gives cos 22.5° ≈ 0.92, so the side grows to about 1.08.
                side = LeftOf(bisect) / Mathf.Max(0.5f, Vector2.Dot(LeftOf(bisect), LeftOf(dir)));
            }
            cuts.Add(new Cut { At = b, Dir = bisect, Side = side, Along = along });
        }
        return cuts;
    }

    private static Vector2 LeftOf(Vector2 dir) { return new Vector2(-dir.y, dir.x); }

    // Five vertices per cut: three across the lifted floor and a skirt
    // down to the ground on each side; the two ends are closed.
    private static Ribbon Build(FinalAscentStartPlot p, List<Cut> cuts, float half) {
        Ribbon r = new Ribbon();
        List<Vector3> v = r.Verts;
        List<Vector2> uv = r.Uv;
        List<int> tri = r.Tris;

        for (int s = 0; s < cuts.Count; s++) {
            Cut c = cuts[s];
            Vector2 l = c.At + c.Side * half, m = c.At - c.Side * half;
            float dl = p.MeshHeight(l.x, l.y, out _), dc = p.MeshHeight(c.At.x, c.At.y, out _),
                dr = p.MeshHeight(m.x, m.y, out _);
            float f = Mathf.Max(dl, Mathf.Max(dc, dr)) + RillRise;
            v.Add(new Vector3(l.x, f, l.y));
            v.Add(new Vector3(c.At.x, f, c.At.y));
            v.Add(new Vector3(m.x, f, m.y));
            v.Add(new Vector3(l.x, dl - RillSkirt, l.y));
            v.Add(new Vector3(m.x, dr - RillSkirt, m.y));
            uv.Add(new Vector2(0f, c.Along));
            uv.Add(new Vector2(0.5f, c.Along));
            uv.Add(new Vector2(1f, c.Along));
            uv.Add(new Vector2(0f, c.Along));
            uv.Add(new Vector2(1f, c.Along));
        }

        // Between each pair of cuts: two upward floor quads, a left wall from skirt to floor
        // facing Side, and a right wall facing −Side.
        for (int s = 0; s + 1 < cuts.Count; s++) {
            int a = s * 5, b = a + 5;
            Vector3 left = new Vector3(cuts[s].Side.x, 0f, cuts[s].Side.y);
            Quad(tri, v, a, a + 1, b + 1, b, Vector3.up);
            Quad(tri, v, a + 1, a + 2, b + 2, b + 1, Vector3.up);
            Quad(tri, v, a + 3, a, b, b + 3, left);
            Quad(tri, v, a + 2, a + 4, b + 4, b + 2, -left);
        }
        int last = (cuts.Count - 1) * 5;
        // The end caps close the first and last cut, facing back along the first direction and
        // forward along the last.
        Quad(tri, v, 3, 0, 2, 4, new Vector3(-cuts[0].Dir.x, 0f, -cuts[0].Dir.y));
        Quad(tri, v, last + 3, last, last + 2, last + 4, new Vector3(cuts[cuts.Count - 1].Dir.x, 0f, cuts[cuts.Count - 1].Dir.y));

        r.Span = cuts[cuts.Count - 1].Along;
        r.First = v[1];
        r.Last = v[last + 1];
        // Mid is the centre vertex of cut Count / 2, integer division, which sits at the middle
        // cut rather than at half the length.
        r.Mid = v[(cuts.Count / 2) * 5 + 1];
        return r;
    }

    /// <summary>
    /// Split into triangles a-b-c and a-c-d, each wound by Face.
    /// </summary>
    private static void Quad(List<int> tris, List<Vector3> verts, int a, int b, int c, int d, Vector3 outward) {
        Face(tris, verts, a, b, c, outward);
        Face(tris, verts, a, c, d, outward);
    }

    /// <summary>
    /// Swaps the last two indices when Cross(b − a, c − a) points against outward, so every
    /// triangle's winding agrees with the side it is meant to face.
    /// </summary>
    private static void Face(List<int> tris, List<Vector3> verts, int a, int b, int c, Vector3 outward) {
        if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), outward) < 0f) {
            int swap = b;
            b = c;
            c = swap;
        }
        tris.Add(a);
        tris.Add(b);
        tris.Add(c);
    }

    // Child of the plot's group with a MeshRenderer and a MeshCollider on
    // the same mesh, plus the damage zone.
    private static GameObject Assemble(FinalAscentStartPlot p, Ribbon ribbon, Origin src) {
        GameObject band = new GameObject(RillBand) { layer = RillLayer };
        try {
            band.transform.SetParent(p.Group, false);
            // Unity throws UnityException when a tag is not defined. The ribbon is then kept
            // untagged.
            try { band.tag = RillNoBake; } catch (UnityException) {
                Plugin.Log.LogWarning(LogTag + " Start lava rills: tag '" + RillNoBake + "' unknown - the ribbon stays in the light bake.");
            }

            Matrix4x4 to = band.transform.worldToLocalMatrix;
            Vector3[] local = ribbon.Verts.ToArray();
            for (int i = 0; i < local.Length; i++) local[i] = to.MultiplyPoint3x4(local[i]);
            Mesh mesh = new Mesh { name = RillBand };
            mesh.vertices = local;
            mesh.SetUVs(0, ribbon.Uv);
            mesh.SetTriangles(ribbon.Tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // false keeps the mesh's CPU copy readable after upload.
            mesh.UploadMeshData(false);

            band.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = band.AddComponent<MeshRenderer>();
            mr.sharedMaterial = src.Flow;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            band.AddComponent<MeshCollider>().sharedMesh = mesh;
            Harm(band, src.Hurt);
            return band;
        } catch (Exception) {
            UnityEngine.Object.DestroyImmediate(band);
            throw;
        }
    }

    // A copy of the prefab's damage zone, or injury with knockback and a
    // dose of heat when there is none.
    private static void Harm(GameObject target, CollisionModifier source) {
        CollisionModifier m = target.AddComponent<CollisionModifier>();
        m.additionalMods = new List<CollisionMod>();
        if (source == null) {
            m.applyEffects = true;
            m.statusType = CharacterAfflictions.STATUSTYPE.Injury;
            m.damage = RillInjury;
            m.cooldown = 1f;
            m.knockback = RillKnock;
            m.ragdolledKnockback = 100f;
            m.standable = true;
            m.staminaBackOnBounce = 0f;
            m.additionalMods.Add(new CollisionMod {
                statusType = CharacterAfflictions.STATUSTYPE.Hot, amount = RillHot, knockback = 0f
            });
            return;
        }
        m.applyEffects = source.applyEffects;
        m.applyPetrify = source.applyPetrify;
        m.statusType = source.statusType;
        m.damage = source.damage;
        m.cooldown = source.cooldown;
        m.knockback = source.knockback;
        m.knockbackOnlyWhenStanding = source.knockbackOnlyWhenStanding;
        m.ragdolledKnockback = source.ragdolledKnockback;
        m.knockbackTowardsFwdVector = source.knockbackTowardsFwdVector;
        foreach (CollisionMod a in source.additionalMods)
            m.additionalMods.Add(new CollisionMod { statusType = a.statusType, amount = a.amount, knockback = a.knockback });
        m.useBounceCoroutine = source.useBounceCoroutine;
        m.standable = source.standable;
        m.superBouncePow = source.superBouncePow;
        m.sinceGroundedOffset = source.sinceGroundedOffset;
        m.bounceDotMinimum = source.bounceDotMinimum;
        m.staminaBackOnBounce = source.staminaBackOnBounce;
        m.bounceSFX = source.bounceSFX;
        m.preventFallDamageIfKnockback = source.preventFallDamageIfKnockback;
    }

    /// <summary>
    /// Sums every Hot entry in the additional mods, for the summary log. It is 0 when there are
    /// none.
    /// </summary>
    private static float HotOf(CollisionModifier source) {
        float h = 0f;
        foreach (CollisionMod a in source.additionalMods)
            if (a.statusType == CharacterAfflictions.STATUSTYPE.Hot) h += a.amount;
        return h;
    }

    // Scaled to 4-8 m tall, set out past the end and sunk into the
    // lowest ground under it.
    private static int EndRock(FinalAscentStartPlot p, FinalAscentSummitScree.Look look, int t,
        Vector2 end, Vector2 outward, string name) {
        if (look == null || look.Tall < 1f || look.Radius < RillSkirt) return 0;
        float fit = (RillRockMin + (RillRockMax - RillRockMin) * p.Roll(SaltRillRock, t, 0)) / look.Tall;
        float radius = look.Radius * fit;

        Vector2 at = end + outward * (RillRockSet * radius);
        float peak = Mathf.Min(p.MeshHeight(at.x, at.y, out _),
            p.Lowest(at.x, at.y, 0.6f * radius));
        float bury = RillSinkMin + (RillSinkMax - RillSinkMin) * p.Roll(SaltRillRock, t, 1);
        float top = peak - bury * look.Tall * fit - look.Low * fit;

        return p.Put(look.Source, name, new Vector3(at.x, top, at.y),
            p.Roll(SaltRillRock, t, 2) * 360f, 0f, Vector3.up, fit,
            StartKeep.None, true, radius >= 3f, Volcano, "rill", 'x') != null ? 1 : 0;
    }

    // One baked point light, from the prefab's own when it has one, else
    // intensity 3, radius 25; glow budget shared with the shoreline.
    private static bool Lamp(FinalAscentStartPlot p, Origin src, Vector3 at,
        out float intensity, out float radius) {
        intensity = 0f;
        radius = 0f;
        if (!FinalAscentStartBudget.TakeGlow()) return false;

        GameObject go = new GameObject(RillLight);
        go.transform.SetParent(p.Group, false);
        go.transform.position = at;
        BakedVolumeLight light = go.AddComponent<BakedVolumeLight>();
        BakedVolumeLight s = src.Lamp;
        light.mode = s != null ? s.mode : BakedVolumeLight.LightModes.Point;
        light.color = s != null ? s.color : RillTint;
        light.intensity = s != null ? s.intensity : 3f;
        light.radius = s != null ? s.radius : RillKeep;
        if (s != null) {
            light.falloff = s.falloff;
            light.coneFalloff = s.coneFalloff;
            light.coneSize = s.coneSize;
        }
        intensity = light.intensity;
        radius = light.radius;

        // Position, colour x255, intensity and radius x16.
        p.Print.At('l', at.x);
        p.Print.At('l', at.y);
        p.Print.At('l', at.z);
        p.Print.Add('l', Mathf.RoundToInt(light.color.r * 255f));
        p.Print.Add('l', Mathf.RoundToInt(light.color.g * 255f));
        p.Print.Add('l', Mathf.RoundToInt(light.color.b * 255f));
        p.Print.Add('l', Mathf.RoundToInt(light.intensity * 16f));
        p.Print.Add('l', Mathf.RoundToInt(light.radius * 16f));
        return true;
    }

    /// <summary>
    /// Does nothing when the plot has no print.
    /// </summary>
    private static void Fold(FinalAscentStartPlot p, int value) {
        if (p.Print != null) p.Print.Add('x', value);
    }

    // x: vertex count and positions, width, end heights, mesh vertex
    // count and the band's flags.
    private static void FoldRibbon(FinalAscentStartPlot p, Vector2[] line, float width,
        Ribbon ribbon, GameObject band) {
        if (p.Print == null) return;
        Fold(p, line.Length);
        foreach (Vector2 v in line) {
            p.Print.At('x', v.x);
            p.Print.At('x', v.y);
        }
        // Width goes in as a 1/64 m integer, so a 1.5 m ribbon adds 96.
        p.Print.Add('x', Mathf.RoundToInt(width * 64f));
        p.Print.At('x', ribbon.First.y);
        p.Print.At('x', ribbon.Last.y);
        p.Print.Add('x', ribbon.Verts.Count);
        p.Print.Add('x', FinalAscentStartCamp.StartPrint.Flags(band));
    }
}
