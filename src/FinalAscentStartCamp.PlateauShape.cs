/*
 * Builds the start-camp plateau as a grid of corner heights and cell flags, plus sight-cone tests
 * and report lines. Shape walks each corner column, picks how it joins the surrounding own terrain
 * (FrontCells, JoinAt, JoinRaw), and fills heights case by case: apron, unjoined, snapped rim,
 * ramp behind the front, bank shelf or fringe in front. BankAt may then override a corner.
 * ShapeEdges and EaseSteps reshape the edges, cells are classified as Laid or Hidden, and
 * TrimPiers drops small detached cells. Shared state is the static _edges plan (set by ShapeEdges
 * and read later only when its Of is this Form), the _water plan, and the f.Soft height cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    /// <summary>
    /// True when the point, padded by r, lies inside a cone that starts at the anchor and runs
    /// along the sight axis to the path at Zf. The cone widens by SightTan per unit of distance
    /// along the axis.
    /// </summary>
    internal static bool InSightCone(Field f, float x, float z, float r)
    {
        if (!SightAxis(f, out float ax, out float az, out float dx, out float dz, out float length))
            return false;
        float ox = x - ax;
        float oz = z - az;
        float along = ox * dx + oz * dz;
        // Points behind the anchor or past the axis end are outside, whatever their sideways
        // offset.
        if (along <= 0f || along > length)
            return false;
        // The cross product is the signed sideways distance from the unit axis. For example, with
        // along 10, SightTan 0.5 and r 1, the half-width there is 6.
        return Mathf.Abs(ox * dz - oz * dx) < along * SightTan + r;
    }

    /// <summary>
    /// Returns a new x, with z kept, that puts the point 0.5 beyond the padded cone edge on its
    /// nearer side. Returns x unchanged when there is no usable axis, and NaN when moving along x
    /// cannot clear the cone well.
    /// </summary>
    internal static float OutOfSightCone(Field f, float x, float z, float r, uint seed, int t)
    {
        if (!SightAxis(f, out float ax, out float az, out float dx, out float dz, out _))
            return x;
        float ox = x - ax;
        float oz = z - az;
        float along = ox * dx + oz * dz;
        float across = ox * dz - oz * dx;
        // The point is pushed out on the side it already leans toward. A point exactly on the axis
        // takes a seeded coin toss, so the same seed and t always choose the same side.
        float side = across > 0f ? 1f
            : across < 0f ? -1f
            : FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, SaltSight, (uint)t), 0) < 0.5f ? -1f : 1f;
        // Both along and across are linear in x, so g = side·across − along·SightTan changes by
        // exactly rate for each unit of x moved.
        float rate = side * dz - dx * SightTan;
        // A rate that is small, or has the wrong sign for this side, would need a huge or backward
        // move, so this case gives up.
        if (side * rate < 0.3f)
            return float.NaN;
        // Solves the linear equation so that side·across equals along·SightTan + r + 0.5 at the
        // new x.
        return x + (along * SightTan + r + 0.5f - side * across) / rate;
    }

    /// <summary>
    /// Unit direction from the anchor to the path point at row Zf, plus its length. Fails for an
    /// axis shorter than 1, where normalising would be unstable.
    /// </summary>
    private static bool SightAxis(Field f, out float ax, out float az, out float dx, out float dz, out float length)
    {
        Vector3 anchor = f.Anchor;
        ax = anchor.x;
        az = anchor.z;
        dx = PathX(f, f.Zf) - ax;
        dz = f.Zf - az;
        length = Mathf.Sqrt(dx * dx + dz * dz);
        if (length < 1f)
            return false;
        dx /= length;
        dz /= length;
        return true;
    }

    /// <summary>
    /// Report line that counts standable rocks around spawn spots: one spot 8 ahead of the anchor
    /// and a forward fan of 5, 6 and 7 spots on arcs of radius 12, 16 and 20. That gives 19 counts
    /// in all.
    /// </summary>
    private static string SafetyLine(Field f, FinalAscentStartSpots taken)
    {
        Vector3 anchor = f.Anchor;
        var counts = new List<int> { taken.RocksWithin(anchor.x, anchor.z + 8f, 10f, 16f) };
        // Each ring spans −45° to +45° around +z. The ring's first and last points sit on those
        // limits, so ring 0 is spaced 22.5°, ring 1 18° and ring 2 15°.
        int[] fanPoints = { 5, 6, 7 };
        float[] fanRadii = { 12f, 16f, 20f };
        for (int ring = 0; ring < fanPoints.Length; ring++)
        {
            for (int k = 0; k < fanPoints[ring]; k++)
            {
                float angle = (-45f + 90f * k / (fanPoints[ring] - 1)) * Mathf.Deg2Rad;
                counts.Add(taken.RocksWithin(anchor.x + fanRadii[ring] * Mathf.Sin(angle), anchor.z + fanRadii[ring] * Mathf.Cos(angle), 10f, 16f));
            }
        }
        counts.Sort();
        // After sorting, counts[0] is the minimum and counts[Count/2] is the median. With 19
        // counts that is index 9.
        return string.Format("Start safety: standable rocks within {0:F0} m of each spawn: min {1}, median {2} ", 10f, counts[0], counts[counts.Count / 2])
            + string.Format("({0} nominal fan points, measured only).", counts.Count);
    }

    /// <summary>
    /// Distinct template names from the rock list and then the green list, kept in first-seen order
    /// and joined with '/'.
    /// </summary>
    private static string Names(List<FinalAscentSummitScree.Look> rocks, List<FinalAscentSummitScree.Look> green)
    {
        var names = new List<string>();
        foreach (List<FinalAscentSummitScree.Look> list in new[] { rocks, green })
        {
            foreach (FinalAscentSummitScree.Look look in list)
            {
                if (!names.Contains(look.Name))
                    names.Add(look.Name);
            }
        }
        if (names.Count <= 0)
            return "no template";
        return string.Join("/", names);
    }

    /// <summary>
    /// Builds the plateau Form for the field. Corner arrays are (Nx+1)×(Nz+1) and cell arrays
    /// Nx×Nz. NaN in Corner means no ground at that corner. The steps run in a fixed order:
    /// per-column heights, bank overrides, edge shaping, easing, cell classification, then pier
    /// trimming. Later steps read the flags and heights written by earlier ones.
    /// </summary>
    private static Form Shape(Field f, uint seed)
    {
        int nx = f.Nx;
        int nz = f.Nz;
        var form = new Form
        {
            Corner = new float[nx + 1, nz + 1],
            Deep = new bool[nx + 1, nz + 1],
            Laid = new bool[nx, nz],
            Hidden = new bool[nx, nz],
            FrontZ = new float[nx + 1],
            Snap = new int[nx + 1],
            BankEnd = new float[nx + 1]
        };
        float bankTop = f.WaterTop + 0.6f;
        int[] front = FrontCells(f);
        Vector3 anchor = f.Anchor;
        bool soft = SoftJoins(f);
        for (int x = 0; x <= nx; x++)
        {
            Join join = JoinAt(f, front, x, seed);
            bool rim = join.Rim;
            bool joined = join.Col >= 0;
            bool bank = join.Bank;
            float frontZ = join.Z;
            float joinY = join.Y;
            float slope = join.Slope;
            float px = f.CornerX(x);
            bool softColumn = soft && joined && !bank;
            // Soft columns get a ramp that grows with the height to climb, between 24 and 48.
            // Other columns ramp over 24.
            float ramp = softColumn ? SoftRamp(f, x, joinY) : 24f;
            FootJoin foot = default;
            if (f.AtFoot)
            {
                // At the foot, the ramp is kept short enough to start no closer than 16 past the
                // camp, but never under 4. A foot join then replaces it with its own ramp.
                ramp = Mathf.Clamp(frontZ - (f.CampZ + 16f), 4f, ramp);
                if (joined && !bank && !f.SeaFoot)
                {
                    foot = FootJoinAt(f, px, frontZ, joinY, seed);
                    ramp = foot.Ramp;
                }
            }
            bool apron = foot.Apron;
            // Rounds the front to the nearest row, with rows 4 apart from Z0. For example, frontZ
            // − Z0 = 37 gives floor(9.25 + 0.5) = 9. Rows outside 0..nz count as unsnapped.
            int snapRow = rim && !apron ? Mathf.FloorToInt((frontZ - f.Z0) / 4f + 0.5f) : -1;
            form.Snap[x] = snapRow >= 0 && snapRow <= nz ? snapRow : -1;
            form.FrontZ[x] = frontZ;
            // Negative infinity means the column has no bank or apron end. ShapeEdges only plans a
            // lip for such columns.
            form.BankEnd[x] = bank ? frontZ : apron ? foot.End : float.NegativeInfinity;
            form.Joined += joined ? 1 : 0;
            form.Rimmed += form.Snap[x] >= 0 ? 1 : 0;
            form.Banked += bank ? 1 : 0;
            for (int z = 0; z <= nz; z++)
            {
                float pz = f.CornerZ(z);
                float surface = Surface(f, px, pz, seed);
                float own = OwnNear(f.Own, nx, nz, x, z);
                // Non-soft joins may not sit more than 18 above or below the local surface.
                float target = softColumn ? joinY : Mathf.Clamp(joinY, surface - 18f, surface + 18f);
                // A snapped column counts rows strictly before the snap row as behind. An
                // unsnapped column compares the corner's z with the front itself.
                bool behind = form.Snap[x] >= 0 ? z < form.Snap[x] : pz <= frontZ;
                float height;
                float floorMin = float.NegativeInfinity;
                if (apron)
                {
                    height = ApronAt(f, foot, px, pz, surface, own, seed);
                    form.Deep[x, z] = !float.IsNaN(height) && !float.IsNaN(own) && own > height + 6f;
                }
                else if (!joined)
                {
                    height = pz <= f.Zf ? surface : float.NaN;
                }
                else if (z == form.Snap[x])
                {
                    height = target;
                }
                else if (behind)
                {
                    // The blend argument is 0 at frontZ − ramp and 1 at frontZ, so the ground
                    // eases from the surface up or down to the join height.
                    height = surface + (target - surface) * FinalAscentSummitScree.Smooth((pz - (frontZ - ramp)) / ramp);
                    // Near a bank front, the later lowering toward own terrain may not drop below
                    // the bank top.
                    floorMin = bank && pz > frontZ - 24f ? Mathf.Min(height, bankTop) : float.NegativeInfinity;
                }
                else if (bank)
                {
                    float low = OwnLow(f.Own, nx, nz, x, z);
                    // The shelf falls from the bank top at the column's slope per unit of distance
                    // past the front. It stops 24 past the front, or where there is no own
                    // terrain. It never sits below 0.4 under the lowest adjacent own cell.
                    float shelf = bankTop - slope * (pz - frontZ);
                    height = pz > frontZ + 24f || float.IsNaN(low) ? float.NaN : Mathf.Max(shelf, low - 0.4f);
                    form.Deep[x, z] = own > height + 6f;
                    // While the shelf is still above the own terrain, the bank end keeps moving
                    // out to 4 past this corner.
                    if (!float.IsNaN(height) && shelf > low - 0.4f)
                        form.BankEnd[x] = pz + 4f;
                }
                else if (pz <= frontZ + 12f && !float.IsNaN(own))
                {
                    // Stone and plate fields tuck under the highest adjacent own cell, other
                    // fields under the lowest. In front of the join, the ground stays 0.4 below
                    // the chosen cell.
                    float under = f.Stone || f.Plates ? own : OwnLow(f.Own, nx, nz, x, z);
                    height = Mathf.Min(target, under - 0.4f);
                    form.Deep[x, z] = !softColumn && own > target + 6f;
                }
                else
                {
                    height = float.NaN;
                }
                float dx = px - anchor.x;
                float dz = pz - anchor.z;
                // Only corners behind the front and at least 30 from the anchor (900 = 30²) react
                // to own terrain. Own more than 6 above hides the corner, except in soft columns.
                // Own a little above or slightly below pulls the height down. For example, height
                // 10 and own 9 give max(min(10, 8.6), floorMin) = 8.6.
                if (!float.IsNaN(height) && !float.IsNaN(own) && behind && dx * dx + dz * dz >= 900f)
                {
                    if (own > height + 6f)
                        form.Deep[x, z] = !softColumn;
                    else if (own > height - 3f)
                        height = Mathf.Max(Mathf.Min(height, own - 0.4f), floorMin);
                }
                // Extra water banks are applied last, so they override any case above for this
                // corner.
                BankAt(f, form, x, z, pz, surface, ref height);
                form.Corner[x, z] = height;
            }
        }
        // ShapeEdges publishes _edges, which EaseSteps and TrimPiers read. Both edge steps change
        // Corner and Deep, so cell flags can only be set after them.
        ShapeEdges(f, form, seed);
        EaseSteps(f, form);
        for (int x = 0; x < nx; x++)
        {
            for (int z = 0; z < nz; z++)
            {
                // A cell is whole only when all four corners have heights. It is Hidden when all
                // four corners are deep, and Laid otherwise. Cells counts Laid cells only.
                bool whole = !float.IsNaN(form.Corner[x, z]) && !float.IsNaN(form.Corner[x + 1, z])
                    && !float.IsNaN(form.Corner[x, z + 1]) && !float.IsNaN(form.Corner[x + 1, z + 1]);
                bool deep = form.Deep[x, z] && form.Deep[x + 1, z] && form.Deep[x, z + 1] && form.Deep[x + 1, z + 1];
                form.Laid[x, z] = whole && !deep;
                form.Hidden[x, z] = whole && deep;
                form.Cells += form.Laid[x, z] ? 1 : 0;
            }
        }
        TrimPiers(f, form);
        return form;
    }

    /// <summary>
    /// Only for plate fields that are not stone and not soft. Within 24 of Zf and beyond, it
    /// removes cells that have no own terrain and are not on the path, a scree column or a foot
    /// pad. Two kinds go: narrow piers of one or two cells, and Laid cells no longer linked to the
    /// main plateau. Corners left without a cell are then cleared.
    /// </summary>
    private static void TrimPiers(Field f, Form m)
    {
        if (!f.Plates || f.Stone || SoftJoins(f))
            return;
        EdgePlan plan = _edges != null && ReferenceEquals(_edges.Of, m) ? _edges : null;
        var cut = new List<int>();
        for (int z = 0; z < f.Nz; z++)
        {
            // Rows more than 24 before Zf are never trimmed.
            if (f.Z(z) < f.Zf - 24f)
                continue;
            int x = 0;
            while (x < f.Nx)
            {
                if (!m.Laid[x, z])
                {
                    x++;
                    continue;
                }
                int start = x;
                while (x < f.Nx && m.Laid[x, z])
                    x++;
                int end = x - 1;
                // A run touching the grid side, or flanked by a Hidden cell, is attached to
                // something. Runs of three or more cells are kept.
                bool pier = start > 0 && end < f.Nx - 1 && !m.Hidden[start - 1, z] && !m.Hidden[end + 1, z];
                if (!pier || end - start >= 2)
                    continue;
                for (int k = start; k <= end; k++)
                {
                    // Cells are stored as x·Nz + z and decoded with / and %.
                    if (float.IsNaN(f.Own[k, z]) && !OnPath(f, k) && !OnScree(plan, k) && !OnFootPad(f, k, z))
                        cut.Add(k * f.Nz + z);
                }
            }
        }
        foreach (int cell in cut)
        {
            m.Laid[cell / f.Nz, cell % f.Nz] = false;
            m.Cells--;
        }
        // The flood fill is seeded from every Laid or Hidden cell in the rows before the trim
        // band. Because this loop stops at the first row in the band, it assumes Z grows with z.
        var reached = new bool[f.Nx, f.Nz];
        var stack = new Stack<int>();
        for (int x = 0; x < f.Nx; x++)
        {
            for (int z = 0; z < f.Nz && f.Z(z) < f.Zf - 24f; z++)
            {
                if (m.Laid[x, z] || m.Hidden[x, z])
                {
                    reached[x, z] = true;
                    stack.Push(x * f.Nz + z);
                }
            }
        }
        int[] stepX = { -1, 1, 0, 0 };
        int[] stepZ = { 0, 0, -1, 1 };
        while (stack.Count > 0)
        {
            int cell = stack.Pop();
            int cx = cell / f.Nz;
            int cz = cell % f.Nz;
            for (int s = 0; s < 4; s++)
            {
                int x = cx + stepX[s];
                int z = cz + stepZ[s];
                if (x < 0 || z < 0 || x >= f.Nx || z >= f.Nz)
                    continue;
                if ((m.Laid[x, z] || m.Hidden[x, z]) && !reached[x, z])
                {
                    reached[x, z] = true;
                    stack.Push(x * f.Nz + z);
                }
            }
        }
        // Laid cells in the band that the 4-neighbour fill did not reach are cut, under the same
        // protections as piers.
        for (int x = 0; x < f.Nx; x++)
        {
            for (int z = 0; z < f.Nz; z++)
            {
                if (m.Laid[x, z] && !reached[x, z] && f.Z(z) >= f.Zf - 24f && !OnPath(f, x) && !OnScree(plan, x) && !OnFootPad(f, x, z))
                {
                    m.Laid[x, z] = false;
                    m.Cells--;
                    cut.Add(x * f.Nz + z);
                }
            }
        }
        // Each of a cut cell's four corners is cleared unless another Laid or Hidden cell still
        // uses it, or the corner lies on a scree column. Scree columns keep their heights for the
        // scree plan.
        foreach (int cell in cut)
        {
            int x = cell / f.Nz;
            int z = cell % f.Nz;
            for (int k = 0; k < 4; k++)
            {
                int cx = x + (k & 1);
                int cz = z + (k >> 1);
                if (CornerUsed(f, m, cx, cz))
                    continue;
                if (plan == null || plan.Scree == null || !plan.Scree[cx])
                {
                    m.Corner[cx, cz] = float.NaN;
                    m.Deep[cx, cz] = false;
                }
            }
        }
    }

    private static bool OnScree(EdgePlan plan, int x)
    {
        // A cell lies on scree when either of its bounding corner columns is a scree column.
        return plan != null && plan.Scree != null && (plan.Scree[x] || plan.Scree[x + 1]);
    }

    /// <summary>
    /// True if any of the up to four cells sharing this corner is Laid or Hidden.
    /// </summary>
    private static bool CornerUsed(Field f, Form m, int x, int z)
    {
        for (int cx = x - 1; cx <= x; cx++)
        {
            for (int cz = z - 1; cz <= z; cz++)
            {
                if (cx >= 0 && cz >= 0 && cx < f.Nx && cz < f.Nz && (m.Laid[cx, cz] || m.Hidden[cx, cz]))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Limits how far a plate field corner may stand above a neighbour to 2.4. Each pass has a
    /// forward sweep against the left and lower neighbours and a backward sweep against the right
    /// and upper ones. Two such passes let each limit carry along runs in both directions. Floors
    /// are computed once, before any corner moves.
    /// </summary>
    private static void EaseSteps(Field f, Form m)
    {
        if (!f.Plates || f.Stone || SoftJoins(f))
            return;
        float step = 2.4f;
        float[,] floors = EaseFloors(f, m);
        for (int pass = 0; pass < 2; pass++)
        {
            for (int x = 0; x <= f.Nx; x++)
            {
                for (int z = 0; z <= f.Nz; z++)
                {
                    EaseCorner(f, m, floors, x, z, x - 1, z, step);
                    EaseCorner(f, m, floors, x, z, x, z - 1, step);
                }
            }
            for (int x = f.Nx; x >= 0; x--)
            {
                for (int z = f.Nz; z >= 0; z--)
                {
                    EaseCorner(f, m, floors, x, z, x + 1, z, step);
                    EaseCorner(f, m, floors, x, z, x, z + 1, step);
                }
            }
        }
    }

    /// <summary>
    /// Changes only corner (x, z), and can only lower it. Corners are skipped when either height is
    /// NaN, when they lie more than 48 before Zf, or when they sit within 16 of the path end.
    /// </summary>
    private static void EaseCorner(Field f, Form m, float[,] floors, int x, int z, int nx, int nz, float step)
    {
        if (nx < 0 || nz < 0 || nx > f.Nx || nz > f.Nz
            || float.IsNaN(m.Corner[x, z]) || float.IsNaN(m.Corner[nx, nz])
            || f.CornerZ(z) < f.Zf - 48f || Mathf.Abs(f.CornerX(x) - f.PathEnd) <= 16f)
            return;
        // On a scree column with a known foot, the corner is held at least 3 above that foot.
        float screeFloor = _edges != null && ReferenceEquals(_edges.Of, m) && _edges.Scree != null && _edges.Scree[x] && !float.IsNaN(_edges.Foot[x])
            ? _edges.Foot[x] + 3f
            : float.NegativeInfinity;
        float floor = Mathf.Max(screeFloor, floors[x, z]);
        // The corner drops to neighbour + step, but not below the floor and never above its own
        // height. For example, corner 10 and neighbour 5 with no floor give 7.4. With floor 9 the
        // result is 9.
        m.Corner[x, z] = Mathf.Max(Mathf.Min(m.Corner[x, z], m.Corner[nx, nz] + step), Mathf.Min(m.Corner[x, z], floor));
    }

    /// <summary>
    /// Per-corner minimum heights for easing, negative infinity by default. They cover discs around
    /// levelled mark pads (only when the pads belong to this field), discs around ponds of the
    /// current water plan, and the camp at the foot.
    /// </summary>
    private static float[,] EaseFloors(Field f, Form m)
    {
        var floors = new float[f.Nx + 1, f.Nz + 1];
        for (int x = 0; x <= f.Nx; x++)
        {
            for (int z = 0; z <= f.Nz; z++)
                floors[x, z] = float.NegativeInfinity;
        }
        if (MarkPads.Count > 0 && ReferenceEquals(f, _markField) && f.Mounds != null)
        {
            foreach (MarkPad pad in MarkPads)
            {
                float level = pad.Flat > 0f ? MarkPadLevel(f, pad) : float.NaN;
                if (!float.IsNaN(level))
                    FloorDisc(f, m, floors, pad.X, pad.Z, pad.Flat + 2f, level);
            }
        }
        WaterPlan water = _water;
        if (water != null && ReferenceEquals(water.Of, f))
        {
            foreach (WaterPond pond in water.Ponds)
                FloorDisc(f, m, floors, pond.X, pond.Z, pond.Shelf, pond.Top);
        }
        if (f.AtFoot)
            FloorDisc(f, m, floors, f.CampX, f.CampZ, 18f, float.PositiveInfinity);
        return floors;
    }

    /// <summary>
    /// Raises floors inside the disc to the lower of the level and the corner's present height. A
    /// floor therefore never asks a corner to rise.
    /// </summary>
    private static void FloorDisc(Field f, Form m, float[,] floors, float cx, float cz, float r, float level)
    {
        for (int x = 0; x <= f.Nx; x++)
        {
            float dx = f.CornerX(x) - cx;
            for (int z = 0; z <= f.Nz; z++)
            {
                float dz = f.CornerZ(z) - cz;
                float corner = m.Corner[x, z];
                if (dx * dx + dz * dz <= r * r && !float.IsNaN(corner))
                    floors[x, z] = Mathf.Max(floors[x, z], Mathf.Min(corner, level));
            }
        }
    }

    /// <summary>
    /// Uses the cell centre X(x), not the corner X.
    /// </summary>
    private static bool OnPath(Field f, int x)
    {
        return Mathf.Abs(f.X(x) - f.PathEnd) <= 16f;
    }

    /// <summary>
    /// Reshapes a corner against an extra water bank. The bank column data is cached per Form, and
    /// this call replaces h. The rules mirror Shape: a 24-long blend behind the bank front, the
    /// same 30-from-anchor lowering toward own terrain, and a sloping shelf in front.
    /// </summary>
    private static void BankAt(Field f, Form m, int x, int z, float pz, float s, ref float h)
    {
        WaterPlan water = _water;
        if (!ExtraBanks || water == null || water.Extras.Count == 0 || !ReferenceEquals(water.Of, f) || f.Plot == null)
            return;
        // A new Form resets the column cache, the front cells and the ExtraBanked count, so no
        // stale columns from an earlier shape are reused.
        if (!ReferenceEquals(water.Shaped, m))
        {
            water.Shaped = m;
            water.Columns = new BankColumn[f.Nx + 1];
            water.Front = FrontCells(f);
            water.ExtraBanked = 0;
        }
        // Each column is built on first use and then reused for every z in that column.
        BankColumn column = water.Columns[x] ?? (water.Columns[x] = WaterBankColumn(f, m, water, x));
        if (!column.On)
            return;
        float own = OwnNear(f.Own, f.Nx, f.Nz, x, z);
        float target = Mathf.Clamp(column.Y, s - 18f, s + 18f);
        // Deep is cleared first, so only the checks below can hide a banked corner.
        m.Deep[x, z] = false;
        if (pz <= column.Z)
        {
            // The blend argument is 0 at 24 before the bank front and 1 at the front.
            h = s + (target - s) * FinalAscentSummitScree.Smooth((pz - (column.Z - 24f)) / 24f);
            float floorMin = pz > column.Z - 24f ? Mathf.Min(h, column.Y) : float.NegativeInfinity;
            float dx = f.CornerX(x) - f.Anchor.x;
            float dz = pz - f.Anchor.z;
            if (!float.IsNaN(own) && dx * dx + dz * dz >= 900f)
            {
                if (own > h + 6f)
                    m.Deep[x, z] = true;
                else if (own > h - 3f)
                    h = Mathf.Max(Mathf.Min(h, own - 0.4f), floorMin);
            }
            return;
        }
        float low = OwnLow(f.Own, f.Nx, f.Nz, x, z);
        float shelf = column.Y - column.Slope * (pz - column.Z);
        h = pz > column.Z + 24f || float.IsNaN(low) ? float.NaN : Mathf.Max(shelf, low - 0.4f);
        m.Deep[x, z] = own > h + 6f;
        if (!float.IsNaN(h) && shelf > low - 0.4f)
            m.BankEnd[x] = pz + 4f;
    }

    /// <summary>
    /// Plans the plateau's far edge for each corner column and edits the Form to match. Unjoined
    /// columns become open and get a lip at the open end row. Joined columns with no bank or apron
    /// end record where their front lies. Open runs may get a noisy cut-off. Scree and lip shaping
    /// follow, and the final helpers read the same plan.
    /// </summary>
    private static void ShapeEdges(Field f, Form m, uint seed)
    {
        int nx = f.Nx;
        int nz = f.Nz;
        int[] front = FrontCells(f);
        var plan = new EdgePlan
        {
            Of = m,
            Open = new bool[nx + 1],
            Lip = new bool[nx + 1],
            Noisy = new bool[nx + 1],
            End = new float[nx + 1],
            Row = new int[nx + 1]
        };
        // Published before any helper runs, so the helpers, EaseCorner and TrimPiers can find it
        // by matching plan.Of with this Form.
        _edges = plan;
        int endRow = OpenEndRow(f);
        bool soft = SoftJoins(f);
        for (int x = 0; x <= nx; x++)
        {
            Join join = JoinAt(f, front, x, seed);
            plan.Row[x] = -1;
            if (join.Col < 0)
            {
                plan.Open[x] = true;
                plan.Lip[x] = true;
                plan.End[x] = f.CornerZ(endRow);
                plan.Row[x] = endRow;
            }
            else if (!join.Bank && float.IsNegativeInfinity(m.BankEnd[x]))
            {
                // A column without a snapped row uses the row at or before its front, clamped to
                // the grid.
                int row = m.Snap[x] >= 0 ? m.Snap[x] : Mathf.Clamp(Mathf.FloorToInt((join.Z - f.Z0) / 4f), 0, nz);
                float y = m.Corner[x, row];
                if (!float.IsNaN(y))
                {
                    plan.End[x] = m.Snap[x] >= 0 ? m.FrontZ[x] : f.CornerZ(row);
                    plan.Row[x] = row;
                    // A lip is raised only where the formed height misses the join height by more
                    // than 2, and never for soft joins.
                    plan.Lip[x] = !soft && Mathf.Abs(y - join.Y) > 2f;
                }
            }
        }
        plan.Bridge = TopBridges(f, plan.Open);
        int noiseRow = OpenNoiseRow(f);
        // Each open run is handled once, from its first column. Single-column runs, runs starting
        // at a bridge, and a noise row outside 1..endRow−1 are left alone.
        for (int start = 0; start <= nx; start++)
        {
            if (!plan.Open[start] || (start > 0 && plan.Open[start - 1]))
                continue;
            int end = start;
            while (end < nx && plan.Open[end + 1])
                end++;
            if (end - start + 1 < 2)
                continue;
            if (plan.Bridge != null && plan.Bridge[start])
                continue;
            if (noiseRow < 1 || noiseRow >= endRow)
                continue;
            for (int x = start; x <= end; x++)
            {
                float noisyEnd = OpenNoisyEnd(f, f.CornerX(x), noiseRow, seed);
                // From here the noisy column behaves as snapped at the noise row, and every corner
                // past it is removed.
                m.Snap[x] = noiseRow;
                m.FrontZ[x] = noisyEnd;
                for (int z = noiseRow + 1; z <= nz; z++)
                {
                    m.Corner[x, z] = float.NaN;
                    m.Deep[x, z] = false;
                }
                plan.Noisy[x] = true;
                plan.End[x] = noisyEnd;
                plan.Row[x] = noiseRow;
            }
        }
        PlanScree(f, m, plan);
        if (plan.LavaRead && NaturalHang(f))
            RoundScreeLips(f, m, plan);
        for (int x = 0; x <= nx; x++)
        {
            if (!plan.Lip[x] || plan.Row[x] < 0)
                continue;
            for (int z = 0; z <= plan.Row[x]; z++)
            {
                // The lift t is 0 at 12 before the planned end and 1 at the end. A snapped row
                // uses its exact front. For example, a corner 6 before the end gets t = 0.5 and
                // rises by 3·Smooth(0.5).
                float t = ((z == m.Snap[x] ? m.FrontZ[x] : f.CornerZ(z)) - (plan.End[x] - 12f)) / 12f;
                if (t > 0f && !float.IsNaN(m.Corner[x, z]))
                    m.Corner[x, z] += 3f * FinalAscentSummitScree.Smooth(t);
            }
        }
        FillLoneColumns(f, m, plan);
        PlanFronts(f, m, plan);
        PlanLoneDives(f, m, plan);
    }

    private static int[] FrontCells(Field f)
    {
        return FrontCells(f, SoftJoins(f));
    }

    /// <summary>
    /// For each cell column, the first row from the near limit onward that has own terrain, or −1
    /// if none. With far false, rows more than the reach past Zf are ignored.
    /// </summary>
    private static int[] FrontCells(Field f, bool far)
    {
        var front = new int[f.Nx];
        float reach = FrontReachOf(f);
        // At a sea foot, the near limit also stays at least 16 past the camp.
        float near = f.SeaFoot ? Mathf.Max(f.Zf - 24f, f.CampZ + 16f) : f.Zf - 24f;
        for (int x = 0; x < f.Nx; x++)
        {
            front[x] = -1;
            for (int z = 0; z < f.Nz && front[x] < 0; z++)
            {
                float pz = f.Z(z);
                if (pz >= near && (far || pz <= f.Zf + reach) && !float.IsNaN(f.Own[x, z]))
                    front[x] = z;
            }
        }
        // For the first top-down place, short stray joins are dropped.
        if (TopFirst(f))
            DropShortJoins(front);
        return front;
    }

    /// <summary>
    /// Keeps the longest run of joined columns (the first one on ties) and clears every other run
    /// shorter than 4. For example, runs of 3, 10 and 2 columns leave only the 10-column run. A
    /// single run of 2 survives because it is the longest.
    /// </summary>
    private static void DropShortJoins(int[] front)
    {
        int count = front.Length;
        int longest = 0;
        int longestStart = -1;
        for (int start = 0; start < count; start++)
        {
            if (front[start] < 0 || (start > 0 && front[start - 1] >= 0))
                continue;
            int end = start;
            while (end + 1 < count && front[end + 1] >= 0)
                end++;
            if (end - start + 1 > longest)
            {
                longest = end - start + 1;
                longestStart = start;
            }
        }
        for (int start = 0; start < count; start++)
        {
            if (front[start] < 0 || (start > 0 && front[start - 1] >= 0))
                continue;
            int end = start;
            while (end + 1 < count && front[end + 1] >= 0)
                end++;
            if (start != longestStart && end - start + 1 < 4)
            {
                for (int x = start; x <= end; x++)
                    front[x] = -1;
            }
            // The loop skips to the run's end so each run is checked once.
            start = end;
        }
    }

    /// <summary>
    /// Soft joins keep Raw from JoinRaw but take Y from the smoothed soft heights.
    /// </summary>
    private static Join JoinAt(Field f, int[] front, int x, uint seed)
    {
        Join join = JoinRaw(f, front, x, seed);
        if (join.Col >= 0 && !join.Bank && SoftJoins(f))
            join.Y = SoftHeights(f, front, seed)[x];
        return join;
    }

    private static bool SoftJoins(Field f)
    {
        return f.Style != null && f.Style.SoftJoin && f.Plot != null && FinalAscentSolo.FirstDome(f.Plot.Place);
    }

    private static bool TopFirst(Field f)
    {
        return !f.AtFoot && f.Plot != null && f.Plot.Place != null && f.Plot.Place.Down && f.Plot.Place.Index == 0;
    }

    private static float FrontReachOf(Field f)
    {
        return TopFirst(f) ? 16f : 12f;
    }

    /// <summary>
    /// Builds soft join heights once per field and caches them in f.Soft. Each column is first
    /// capped so it cannot rise more than grade·4 per column above any raw neighbour. It is then
    /// smoothed with triangle weights 1-2-3-2-1, truncated at the ends, and finally kept no more
    /// than 1.5 above its raw height. Columns that are not soft get NaN.
    /// </summary>
    private static float[] SoftHeights(Field f, int[] front, uint seed)
    {
        if (f.Soft != null)
            return f.Soft;
        int count = f.Nx + 1;
        var raw = new float[count];
        var soft = new bool[count];
        for (int x = 0; x < count; x++)
        {
            Join join = JoinRaw(f, front, x, seed);
            soft[x] = join.Col >= 0 && !join.Bank;
            raw[x] = join.Col >= 0 ? join.Y : PlanFloor(f, x);
        }
        var capped = new float[count];
        for (int x = 0; x < count; x++)
        {
            // The smoothing argument is 0 at 12 above the plan floor and 1 at 24 above. Higher
            // joins therefore get a steeper allowed grade, up to 3.
            float rise = soft[x] ? FinalAscentSummitScree.Smooth((raw[x] - PlanFloor(f, x) - 18f + 6f) / 12f) : 0f;
            float grade = Mathf.Lerp(1f, 3f, rise);
            float y = raw[x];
            for (int k = 0; k < count; k++)
                y = Mathf.Min(y, raw[k] + grade * 4f * Mathf.Abs(x - k));
            capped[x] = y;
        }
        var heights = new float[count];
        for (int x = 0; x < count; x++)
        {
            float sum = 0f;
            float weights = 0f;
            for (int k = Mathf.Max(0, x - 2); k <= Mathf.Min(count - 1, x + 2); k++)
            {
                float weight = 3 - Mathf.Abs(x - k);
                sum += weight * capped[k];
                weights += weight;
            }
            // At x = 0 the weights are 3, 2 and 1, summing to 6, so the ends average over fewer
            // columns.
            heights[x] = soft[x] ? Mathf.Min(sum / weights, raw[x] + 1.5f) : float.NaN;
        }
        f.Soft = heights;
        return heights;
    }

    private static float PlanFloor(Field f, int x)
    {
        float side = SideOf(f, f.CornerX(x));
        return f.Floor + 16f * side * side;
    }

    /// <summary>
    /// Ramp length is 1.5 times the height gap to the plan floor, clamped to 24..48. A gap of 20
    /// gives 30, and a gap of 10 gives 24.
    /// </summary>
    private static float SoftRamp(Field f, int x, float y)
    {
        return Mathf.Clamp(Mathf.Abs(y - PlanFloor(f, x)) * 1.5f, 24f, 48f);
    }

    /// <summary>
    /// Report suffix for soft joins, empty otherwise. It gives the number of soft columns, how many
    /// reach past the window and how far, and the largest lowering, rise above the plan floor and
    /// ramp.
    /// </summary>
    private static string SoftNote(Field f)
    {
        if (!SoftJoins(f))
            return "";
        int[] front = FrontCells(f);
        int columns = 0;
        int far = 0;
        float ahead = 0f;
        float lowered = 0f;
        float rise = 0f;
        float ramp = 24f;
        for (int x = 0; x <= f.Nx; x++)
        {
            Join join = JoinAt(f, front, x, f.Plot.Seed);
            if (join.Col < 0 || join.Bank)
                continue;
            columns++;
            far += join.Far ? 1 : 0;
            ahead = join.Far ? Mathf.Max(ahead, join.Z - f.Zf) : ahead;
            lowered = Mathf.Max(lowered, join.Raw - join.Y);
            rise = Mathf.Max(rise, join.Y - PlanFloor(f, x));
            ramp = Mathf.Max(ramp, SoftRamp(f, x, join.Y));
        }
        return string.Format(", soft join on {0} columns ({1} past the window up to {2:F0} m ahead, fronts lowered up to ", columns, far, ahead)
            + string.Format("{0:F1} m, rise up to {1:F1} m, ramp up to {2:F0} m)", lowered, rise, ramp);
    }

    /// <summary>
    /// Join for corner column x, which lies between cells x−1 and x. Chooses the neighbour whose
    /// front row comes first, using higher own terrain to break a tie (left wins when equal).
    /// Unjoined columns get z = +infinity and the field floor. A far join is capped to 6 above the
    /// plan floor. A join next to water becomes a noisy bank at the bank top.
    /// </summary>
    private static Join JoinRaw(Field f, int[] front, int x, uint seed)
    {
        int left = x > 0 ? front[x - 1] : -1;
        int right = x < f.Nx ? front[x] : -1;
        int col = left >= 0 && (right < 0 || left < right || (left == right && f.Own[x - 1, left] >= f.Own[x, right]))
            ? x - 1
            : right >= 0 ? x : -1;
        bool joined = col >= 0;
        // Far joins only arise from front rows past the reach, which FrontCells yields only with
        // far true.
        bool far = joined && f.Z(front[col]) > f.Zf + FrontReachOf(f);
        // The rim edge is used when it lies no more than 8 before the front row. Its height is
        // lifted by 0.25.
        bool rim = !far && !float.IsNaN(f.EdgeZ[x]) && col >= 0 && f.EdgeZ[x] >= f.Z(front[col]) - 8f;
        float z = rim ? f.EdgeZ[x] : joined ? f.Z(front[col]) : float.PositiveInfinity;
        float y = rim ? f.EdgeY[x] + 0.25f : joined ? f.Own[col, front[col]] - 0.4f : f.Floor;
        y = far ? Mathf.Min(y, PlanFloor(f, x) + 6f) : y;
        float px = f.CornerX(x);
        float bankTop = f.WaterTop + 0.6f;
        // A bank needs water, a column within 4 of the water span, a join below the bank top, and
        // a front no more than 8 past the near water line.
        bool bank = joined && !float.IsNaN(f.WaterTop) && px >= f.WaterLeft - 4f && px <= f.WaterRight + 4f
            && y < bankTop && z <= f.WaterNear + 2f + 6f;
        float slope = 0f;
        if (bank)
        {
            z = Mathf.Max(z, f.WaterNear + 2f + 6f * FinalAscentSummitScree.Noise(px / 22f, 0.5f, seed ^ 47692u));
            y = bankTop;
            slope = 0.35f + 0.25000003f * FinalAscentSummitScree.Noise(px / 9f, 2.5f, seed ^ 47693u);
            rim = false;
        }
        // Raw equals Y here. JoinAt may later replace Y, and SoftNote reports Raw − Y as the
        // lowering.
        return new Join { Col = col, Rim = rim, Bank = bank, Z = z, Y = y, Raw = y, Slope = slope, Far = far };
    }

    /// <summary>
    /// Highest own height among the up to four cells around corner (cx, cz), ignoring NaN and
    /// off-grid cells. It is NaN when none has a value.
    /// </summary>
    private static float OwnNear(float[,] own, int nx, int nz, int cx, int cz)
    {
        float best = float.NaN;
        for (int x = cx - 1; x <= cx; x++)
        {
            for (int z = cz - 1; z <= cz; z++)
            {
                if (x >= 0 && z >= 0 && x < nx && z < nz && !float.IsNaN(own[x, z]) && (float.IsNaN(best) || own[x, z] > best))
                    best = own[x, z];
            }
        }
        return best;
    }

    /// <summary>
    /// Like OwnNear, but returns the lowest of those cells.
    /// </summary>
    private static float OwnLow(float[,] own, int nx, int nz, int cx, int cz)
    {
        float best = float.NaN;
        for (int x = cx - 1; x <= cx; x++)
        {
            for (int z = cz - 1; z <= cz; z++)
            {
                if (x >= 0 && z >= 0 && x < nx && z < nz && !float.IsNaN(own[x, z]) && (float.IsNaN(best) || own[x, z] < best))
                    best = own[x, z];
            }
        }
        return best;
    }
}
