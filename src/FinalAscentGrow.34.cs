/*
 * Builds a stepped rock face for one growth level and the ledges on its treads. StairPlanOf turns
 * the plan row's growth vector into seeded step heights, tread depths and break cuts. StairPathOf
 * rounds that plan's corners into a dense 2D profile and records where each crest and foot fall
 * along it. StairCore sweeps the profile along a bottom cut line into a point grid that Stairs
 * turns into meshes, and LedgesOf bins the grid's upward quads into 4-unit cells per tread. Ledges
 * are parked per chain index by KeepLedges and taken out again by DressLedges, so KeepLedges has
 * to run first; WindowPlan and StackPlan split heights into tiled bands or lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

// The stair step of the growing chains: a seeded stair plan, its rounded path, the ribbon grid laid over it,
// the flat ledges on its treads and the band and line splits of the growth windows.
internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Arrays in the plan are sized steps + 1, so index 0 stands for the base (bound and back stay
    /// 0) and index k holds the top edge of step k.
    /// </summary>
    internal static StairPlan StairPlanOf(ChainKind kind, int percent, uint salt)
    {
        PlanRow row = PlanOf(kind);
        StairShape shape = row.Stairs;
        // No plan unless the kind has a stair shape, the percent is above 100 and the growth table
        // has an entry for it with positive height and run; the negated comparisons also reject
        // NaN.
        if (shape == null || percent <= 100 || row.Growth == null || !row.Growth.TryGetValue(percent, out Vector3 growth) || !(growth.y > 0f) || !(growth.z > 0f))
        {
            return null;
        }

        // At least one step; for example a height of 250 with a pitch of 100 gives ceil(2.5) = 3
        // steps.
        int steps = Mathf.Max(1, Mathf.CeilToInt(growth.y / shape.Pitch));
        StairPlan plan = new StairPlan()
        {
            Steps = steps,
            Height = growth.y,
            Run = growth.z,
            Rise = shape.Rise,
            Round = shape.Round,
            Shape = shape,
            Bound = new float[steps + 1],
            Back = new float[steps + 1],
            Leans = new float[steps + 1],
        };

        // Seeded step heights, scaled so they add up to the whole rise.
        float[] pitches = new float[steps + 1];
        float total = 0f;
        for (int step = 1; step <= steps; step++)
        {
            // For a unit value u the factor is 1 + PitchJitter * (2u - 1), so u = 0.5 gives a step
            // of exactly average height.
            pitches[step] = 1f + shape.PitchJitter * (2f * StairUnit(salt ^ StairPitchSalt, step, steps) - 1f);
            total += pitches[step];
        }
        float sum = 0f;
        for (int step = 1; step <= steps; step++)
        {
            sum += pitches[step];
            // Bounds are cumulative shares of the height rounded to sixteenths, and the last is
            // pinned to the full height so rounding cannot leave the top short. With factors 1.1,
            // 0.9 and 1.0 and a height of 250, the bounds are 91.6875, 166.6875 and 250.
            plan.Bound[step] = step == steps ? growth.y : Round16(growth.y * sum / total);
            // Each lean is LeanShare of that step's own rise, also rounded to a sixteenth.
            plan.Leans[step] = Round16(shape.LeanShare * (plan.Bound[step] - plan.Bound[step - 1]));
        }

        // Seeded tread depths over what the leans leave of the run; the jitter is pulled in when a tread would fall below the minimum.
        float treads = growth.z;
        for (int step = 1; step <= steps; step++)
        {
            // Treads get only the run that the leans have not used.
            treads -= plan.Leans[step];
        }
        float meanTread = treads / steps;
        float[] depths = new float[steps + 1];
        total = 0f;
        for (int step = 1; step <= steps; step++)
        {
            depths[step] = 1f + shape.LedgeJitter * (2f * StairUnit(salt ^ StairLedgeSalt, step, steps) - 1f);
            total += depths[step];
        }
        float shortest = float.MaxValue;
        for (int step = 1; step <= steps; step++)
        {
            // Rescales the jittered factors so the depths add up to meanTread * steps, which is
            // exactly the tread run.
            depths[step] = meanTread * depths[step] * steps / total;
            shortest = Mathf.Min(shortest, depths[step]);
        }
        // keep shrinks every deviation from the mean by the same factor so that the shortest tread
        // lands on LedgeMin. Mean 40, shortest 30, LedgeMin 35 gives keep = 5 / 10 = 0.5, and the
        // shortest becomes 40 - 10 * 0.5 = 35. If the mean is itself below LedgeMin, the clamp
        // gives 0 and every tread equals the mean.
        float keep = shortest < shape.LedgeMin && meanTread > shortest ? Mathf.Clamp01((meanTread - shape.LedgeMin) / (meanTread - shortest)) : 1f;
        for (int step = 1; step <= steps; step++)
        {
            float tread = meanTread + (depths[step] - meanTread) * keep;
            // Back accumulates previous back + lean + tread; the last step is pinned to the full
            // run so rounding cannot drift the top edge.
            plan.Back[step] = step == steps ? growth.z : Round16(plan.Back[step - 1] + plan.Leans[step] + tread);
        }

        // One or two seeded breaks per inner step: position, half width, ramp and signed depth.
        if (shape.Break > 0f && steps > 1)
        {
            // Only steps 1 to steps - 1 get cuts, so the entry for the top step stays null, as
            // does index 0.
            plan.Breaks = new float[steps + 1][];
            uint breakSalt = salt ^ StairBreakSalt;
            for (int step = 1; step < steps; step++)
            {
                // Each cut takes four floats: position, half width, ramp and signed depth.
                int count = StairUnit(breakSalt, step, 0) < 0.5f ? 1 : 2;
                float[] cuts = new float[4 * count];
                for (int cut = 0; cut < count; cut++)
                {
                    // A lone cut ranges over 0.12 to 0.88 of the step. A pair splits that range at
                    // 0.5, so the two positions fall in separate halves and cannot swap order.
                    float from = count == 1 ? 0.12f : cut == 0 ? 0.12f : 0.5f;
                    float to = count == 1 ? 0.88f : cut == 0 ? 0.5f : 0.88f;
                    float side = StairUnit(breakSalt, step, ReefShells + cut) < 0.5f ? -1f : 1f;
                    cuts[4 * cut] = from + (to - from) * StairUnit(breakSalt, step, TerrainLayer + cut);
                    cuts[4 * cut + 1] = 0.5f * (shape.BreakWidthMin + (shape.BreakWidthMax - shape.BreakWidthMin) * StairUnit(breakSalt, step, MoleDolo + cut));
                    cuts[4 * cut + 2] = shape.BreakRampMin + (shape.BreakRampMax - shape.BreakRampMin) * StairUnit(breakSalt, step, 40 + cut);
                    // The depth is Break scaled by 0.8 plus 0.4 times a unit value, and it takes
                    // the sign picked above.
                    cuts[4 * cut + 3] = side * shape.Break * (0.8f + 0.4f * StairUnit(breakSalt, step, 50 + cut));
                }
                plan.Breaks[step] = cuts;
            }
            // For Alpine kinds with a rest, the breaks are cleared on the inner step whose bound
            // lies nearest the given height.
            if (kind == ChainKind.Alpine && HasRest(kind, percent))
            {
                plan.Breaks[StairLedgeNear(plan, RestMidY(kind, growth.y) - 700f)] = null;
            }
        }
        return plan;
    }

    /// <summary>
    /// Only inner steps 1 to Steps - 1 are searched, which matches the indices that can hold
    /// breaks. The strict comparison keeps the lower step on a tie, and a plan with one step
    /// returns 1 without looping.
    /// </summary>
    internal static int StairLedgeNear(StairPlan plan, float rise)
    {
        int nearest = 1;
        for (int step = 2; step < plan.Steps; step++)
        {
            if (Mathf.Abs(plan.Bound[step] - rise) < Mathf.Abs(plan.Bound[nearest] - rise))
            {
                nearest = step;
            }
        }
        return nearest;
    }

    /// <summary>
    /// The profile runs through corners 0 to 2 * Steps. Each inner corner is replaced by a
    /// quadratic Bézier from an entry point to an exit point, with the corner as control, sampled
    /// at eight points.
    /// </summary>
    internal static StairPath StairPathOf(StairPlan plan)
    {
        StairPath path = new StairPath() { Crest = new float[plan.Steps + 1], Foot = new float[plan.Steps + 1] };
        int corners = 2 * plan.Steps;
        Add(path, plan.Corner(0));
        for (int corner = 1; corner < corners; corner++)
        {
            Vector2 before = plan.Corner(corner - 1);
            Vector2 at = plan.Corner(corner);
            Vector2 after = plan.Corner(corner + 1);
            float inLength = (at - before).magnitude;
            float outLength = (after - at).magnitude;
            // The rounding is capped at 45% of each adjacent segment so that neighbouring arcs
            // cannot overlap. Segments of 10 and 4 with Round 3 give min(3, 4.5, 1.8) = 1.8.
            float round = Mathf.Min(plan.Round, Mathf.Min(0.45f * inLength, 0.45f * outLength));
            // The 0.0001 floor keeps a zero-length segment from dividing by zero.
            Vector2 enter = at + (before - at) * (round / Mathf.Max(inLength, 0.0001f));
            Vector2 leave = at + (after - at) * (round / Mathf.Max(outLength, 0.0001f));
            Add(path, enter);
            for (int n = 1; n <= 8; n++)
            {
                float t = n / 8f;
                float u = 1f - t;
                Add(path, enter * (u * u) + at * (2f * u * t) + leave * (t * t));
                // The middle sample of each arc marks its arc position. Odd corners are crests and
                // even corners are feet, and (corner + 1) / 2 maps corners 1 and 2 to step 1,
                // corners 3 and 4 to step 2, and so on. Foot[0] keeps its default 0, the start of
                // the path.
                if (n == 4)
                {
                    int step = (corner + 1) / 2;
                    if ((corner & 1) == 1)
                    {
                        path.Crest[step] = path.Length;
                    }
                    else
                    {
                        path.Foot[step] = path.Length;
                    }
                }
            }
        }
        Add(path, plan.Corner(corners));
        // The last foot is the end of the path, so the top tread runs to its end.
        path.Foot[plan.Steps] = path.Length;

        int count = path.P.Count;
        for (int i = 0; i < count; i++)
        {
            // Central difference, one-sided at both ends; a zero span falls back to the +x
            // direction.
            Vector2 span = path.P[Mathf.Min(i + 1, count - 1)] - path.P[Mathf.Max(i - 1, 0)];
            path.T.Add(span.sqrMagnitude > 0f ? span.normalized : new Vector2(1f, 0f));
        }
        return path;
    }

    /// <summary>
    /// Points closer than 0.0001 to the previous one are dropped. This keeps the cumulative
    /// distances strictly increasing, which the binary search in StairAt relies on.
    /// </summary>
    private static void Add(StairPath path, Vector2 p)
    {
        if (path.P.Count > 0)
        {
            float step = (p - path.P[path.P.Count - 1]).magnitude;
            if (step < 0.0001f)
            {
                return;
            }
            path.S.Add(path.S[path.S.Count - 1] + step);
        }
        else
        {
            path.S.Add(0f);
        }
        path.P.Add(p);
    }

    /// <summary>
    /// A binary search finds the pair of samples bracketing s, then interpolates linearly. Clamp01
    /// pins any s outside the path to the nearest end. With a single sample the span is 0 and that
    /// sample is returned.
    /// </summary>
    internal static Vector2 StairAt(StairPath path, float s, out Vector2 tangent)
    {
        int count = path.P.Count;
        int low = 0;
        int high = count - 1;
        while (high - low > 1)
        {
            int mid = (low + high) / 2;
            if (path.S[mid] <= s)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }
        float span = path.S[high] - path.S[low];
        float t = span > 0f ? Mathf.Clamp01((s - path.S[low]) / span) : 0f;
        Vector2 blended = Vector2.LerpUnclamped(path.T[low], path.T[high], t);
        // The blended tangent is renormalised; if opposite tangents cancel, the lower sample's
        // tangent is used.
        tangent = blended.sqrMagnitude > 0f ? blended.normalized : path.T[low];
        return Vector2.LerpUnclamped(path.P[low], path.P[high], t);
    }

    /// <summary>
    /// Returns arc positions of grid rows from 0 to the end of the path.
    /// </summary>
    internal static float[] StairRows(StairPath path, int steps, float row, float ledgeRow)
    {
        float length = path.Length;
        if (!(ledgeRow > 0f))
        {
            // Without a positive ledge spacing (NaN included), rows are even with at least two
            // intervals. A length of 250 and a row of 100 give 3 intervals: 0, 83.33, 166.67 and
            // 250.
            int count = Mathf.Max(2, Mathf.CeilToInt(length / row));
            float[] even = new float[count + 1];
            for (int i = 0; i <= count; i++)
            {
                even[i] = i == count ? length : length * i / count;
            }
            return even;
        }

        List<float> rows = new List<float>() { 0f };
        float treadRow = Mathf.Min(row, ledgeRow);
        for (int step = 1; step <= steps; step++)
        {
            // The riser runs from the previous foot to this crest at the normal spacing, and the
            // tread from the crest to the next foot at the finer of the two spacings. The last
            // tread runs to the path end.
            StairSpan(rows, path.Foot[step - 1], path.Crest[step], row);
            StairSpan(rows, path.Crest[step], step == steps ? length : path.Foot[step], treadRow);
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Appends the points after from, up to and including to, so consecutive spans never repeat
    /// their shared end. An empty or reversed span adds nothing. From 10 to 35 with a row of 10
    /// gives 3 points: 18.33, 26.67 and 35.
    /// </summary>
    private static void StairSpan(List<float> at, float from, float to, float row)
    {
        if (!(to > from))
        {
            return;
        }
        int count = Mathf.Max(1, Mathf.CeilToInt((to - from) / row));
        for (int i = 1; i <= count; i++)
        {
            at.Add(i == count ? to : from + (to - from) * i / count);
        }
    }

    /// <summary>
    /// Returns null for a missing or flat plan or a line of fewer than two points. Columns are
    /// spaced along the line and rows along the stair profile; profile x lifts a point and profile
    /// y pushes it in z.
    /// </summary>
    internal static RibbonGrid StairCore(List<CutPoint> line, StairPlan plan, RibbonStyle style, uint salt)
    {
        if (plan == null || plan.Steps < 1 || !(plan.Height > 0f) || line == null || line.Count < 2)
        {
            return null;
        }
        style = style ?? new RibbonStyle();
        StairShape shape = plan.Shape ?? new StairShape();
        StairPath path = StairPathOf(plan);
        float pathLength = path.Length;

        int count = line.Count;
        float[] dense = new float[count];
        for (int i = 1; i < count; i++)
        {
            float dx = line[i].P.x - line[i - 1].P.x;
            float dz = line[i].P.z - line[i - 1].P.z;
            // Cumulative distance along the line in the horizontal plane only; height changes do
            // not add length.
            dense[i] = dense[i - 1] + Mathf.Sqrt(dx * dx + dz * dz);
        }
        float length = dense[count - 1];
        int columns = Mathf.Max(1, Mathf.CeilToInt(length / style.Column));
        float[] rowS = StairRows(path, plan.Steps, style.Row, style.LedgeRow);
        int rows = rowS.Length - 1;
        Vector3 top = new Vector3(0f, plan.Height, plan.Run);

        RibbonGrid grid = new RibbonGrid()
        {
            Bottom = line,
            DenseS = dense,
            Rise = plan.Height,
            TopShift = top,
            S = new float[columns + 1],
            Rows = rows,
            P = new Vector3[columns + 1, rows + 1],
            N = new Vector3[columns + 1, rows + 1],
            Face = new Vector3[columns + 1, rows + 1],
            RowS = rowS,
            Out = new Vector3[columns + 1],
            Col = new Color[columns + 1],
            Uv = new Vector2[columns + 1],
        };

        Vector2[] profile = new Vector2[rows + 1];
        Vector2[] tangents = new Vector2[rows + 1];
        for (int row = 0; row <= rows; row++)
        {
            // The profile and its tangents depend only on the row, so they are sampled once and
            // shared by every column.
            profile[row] = StairAt(path, grid.RowS[row], out tangents[row]);
        }

        uint crestSalt = salt ^ StairCrestSalt;
        uint tiltSalt = salt ^ StairTiltSalt;
        for (int col = 0; col <= columns; col++)
        {
            // The last column is pinned to the exact length so float drift cannot leave it short
            // of the line's end.
            float s = col == columns ? length : length * col / columns;
            grid.S[col] = s;
            CutPoint point = DenseAt(line, dense, s, out Vector3 direction);
            grid.Col[col] = point.C;
            grid.Uv[col] = point.U;
            Vector3 outward = new Vector3(-direction.z, 0f, direction.x);
            // The perpendicular is flipped to point toward negative z. When its z is exactly zero,
            // the sign of the point's N x breaks the tie. A degenerate direction falls back to
            // Vector3.back.
            if (outward.z > 0f || outward.z == 0f && outward.x * point.N.x < 0f)
            {
                outward = -outward;
            }
            grid.Out[col] = outward.sqrMagnitude > 1e-08f ? outward.normalized : Vector3.back;

            for (int row = 0; row <= rows; row++)
            {
                float along = grid.RowS[row];
                // Face maps the profile normal into world space. On a riser the tangent lies
                // mostly along height, so Face is close to Out; on a tread it lies mostly along
                // depth, so Face is close to up.
                grid.Face[col, row] = grid.Out[col] * tangents[row].x + Vector3.up * tangents[row].y;
                Vector3 position;
                if (row == 0)
                {
                    // The bottom and top rows take no noise or snapping, so they sit exactly on
                    // the line and on the line shifted by the plan's height and run.
                    position = point.P;
                }
                else if (row == rows)
                {
                    position = new Vector3(point.P.x, point.P.y + top.y, point.P.z + top.z);
                }
                else
                {
                    // Distance along the path to its nearer end. Both ramps scale the offsets by
                    // it, so noise fades toward the bottom and top edges; the wave ramp uses a
                    // fixed 24 instead of style.Ramp.
                    float edge = Mathf.Min(along, pathLength - along);
                    float ramp = FinalAscentExitLip.Smooth(edge / style.Ramp);
                    float waveRamp = FinalAscentExitLip.Smooth(edge / 24f);
                    float crest = (FinalAscentSummitScree.Noise(s / StairCrestWave, along / 110f, crestSalt) * 2f - 1f) * shape.Crest * waveRamp;
                    float tilt = (FinalAscentSummitScree.Noise(s / 36f, along / 110f + 17.3f, tiltSalt) * 2f - 1f) * shape.Tilt * waveRamp;
                    float jog = plan.JogAt(profile[row].x, s, length);
                    // With drift on, the base point is taken from a wandered position along the
                    // line instead of the column's own point.
                    CutPoint source = style.Drift > 0f ? DenseAt(line, dense, Wander(style, s, along, length, ramp, salt), out _) : point;
                    float relief = Relief(style, s, along, salt);
                    // The push grows from half the amplitude on flat treads to the full amplitude
                    // on vertical risers.
                    float push = style.Amplitude * (0.5f + 0.5f * Mathf.Abs(tangents[row].x)) * ramp * relief;
                    if (style.Serac > 0f)
                    {
                        // Serac displacement is weighted by the squared tangent x, so it acts on
                        // risers and fades to nothing on treads.
                        push += SeracAt(style, s, profile[row].x, plan.Height, salt) * ramp * (tangents[row].x * tangents[row].x);
                    }
                    position = new Vector3(source.P.x, source.P.y + profile[row].x + tilt + jog, source.P.z + profile[row].y + crest) + grid.Face[col, row] * push;
                    position = FinalAscentExitLip.Snap(position);
                }
                grid.P[col, row] = position;
            }
        }

        for (int col = 0; col <= columns; col++)
        {
            for (int row = 0; row <= rows; row++)
            {
                Vector3 across = grid.P[Mathf.Min(col + 1, columns), row] - grid.P[Mathf.Max(col - 1, 0), row];
                // Normals come from central differences across rows and columns, one-sided at the
                // grid edges. They are flipped to agree with Face, and a zero cross product falls
                // back to Face.
                Vector3 normal = Vector3.Cross(grid.P[col, Mathf.Min(row + 1, rows)] - grid.P[col, Mathf.Max(row - 1, 0)], across);
                if (Vector3.Dot(normal, grid.Face[col, row]) < 0f)
                {
                    normal = -normal;
                }
                grid.N[col, row] = normal.sqrMagnitude > 0f ? normal.normalized : grid.Face[col, row];
            }
        }

        // Per-vertex colour is only built when drift or jitter is on; otherwise grid.Colour stays
        // unset.
        if (style.ColourDrift > 0f || style.ColourJitter > 0f)
        {
            GreenRange(line, out float greenLow, out float greenHigh);
            grid.Colour = new Color[columns + 1, rows + 1];
            for (int col = 0; col <= columns; col++)
            {
                for (int row = 0; row <= rows; row++)
                {
                    // Same end ramp as the inner rows use, recomputed from each row's arc
                    // position.
                    float ramp = FinalAscentExitLip.Smooth(Mathf.Min(grid.RowS[row], pathLength - grid.RowS[row]) / style.Ramp);
                    grid.Colour[col, row] = RibbonColour(line, dense, grid.S[col], grid.P[col, row], ramp, style, greenLow, greenHigh);
                }
            }
        }
        grid.Path = path;
        return grid;
    }

    internal static uint StairPrintOf(RibbonGrid g, StairPlan plan)
    {
        // The print combines the grid's own print with the plan's counts and per-step bounds,
        // backs and leans.
        List<object> parts = new List<object>() { PrintOf(g), plan.Steps, plan.Run, plan.Rise, plan.Round };
        for (int step = 1; step <= plan.Steps; step++)
        {
            parts.Add(plan.Bound[step]);
            parts.Add(plan.Back[step]);
            parts.Add(plan.Leans[step]);
            if (plan.Breaks != null && step < plan.Steps && plan.Breaks[step] != null)
            {
                foreach (float value in plan.Breaks[step])
                {
                    // Break values enter as integers at 1/4096 resolution; steps without breaks
                    // add nothing.
                    parts.Add(Mathf.RoundToInt(value * 4096f));
                }
            }
        }
        return Print(parts.ToArray());
    }

    private static long LedgeKey(float x, float z)
    {
        // Packs floor(x / 4) into the high 32 bits and floor(z / 4) as an unsigned low half, the
        // same key that LedgesOf builds inline. The uint cast keeps a negative z from
        // sign-extending into the high half.
        return ((long)Mathf.FloorToInt(x / 4f) << 32) ^ (uint)Mathf.FloorToInt(z / 4f);
    }

    /// <summary>
    /// Cells starts with a null entry so that Cells[step] lines up with step numbers. From and To
    /// trim half the rounding plus a margin off the crest and foot of each tread.
    /// </summary>
    internal static StairLedges LedgesOf(RibbonGrid g, StairPlan plan, Vector3 rootAtHook)
    {
        StairPath path = g.Path;
        StairLedges ledges = new StairLedges()
        {
            Plan = plan,
            Grid = g,
            RootAtHook = rootAtHook,
            Length = g.S[g.S.Length - 1],
            From = new float[plan.Steps + 1],
            To = new float[plan.Steps + 1],
            Box = new Rect[plan.Steps + 1],
        };
        ledges.Cells.Add(null);
        int columns = g.S.Length - 1;
        for (int step = 1; step <= plan.Steps; step++)
        {
            float crest = path.Crest[step];
            float foot = path.Foot[step];
            ledges.From[step] = crest + 0.5f * plan.Round + 2f;
            ledges.To[step] = foot - 0.5f * plan.Round - 3f;

            Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
            float xMin = float.MaxValue;
            float xMax = float.MinValue;
            float zMin = float.MaxValue;
            float zMax = float.MinValue;
            // Only interior rows are tested, and only quads lying entirely between this step's
            // crest and foot; edge rows and risers are skipped.
            for (int row = 1; row + 1 < g.Rows; row++)
            {
                if (g.RowS[row] < crest || g.RowS[row + 1] > foot)
                {
                    continue;
                }
                for (int col = 0; col < columns; col++)
                {
                    Vector3 p00 = g.P[col, row];
                    Vector3 p10 = g.P[col + 1, row];
                    Vector3 p11 = g.P[col + 1, row + 1];
                    Vector3 p01 = g.P[col, row + 1];
                    // A quad counts only if both of its triangles are close enough to flat.
                    if (!Up(p00, p10, p11) || !Up(p00, p11, p01))
                    {
                        continue;
                    }

                    int cellXMin = Mathf.FloorToInt(Mathf.Min(Mathf.Min(p00.x, p10.x), Mathf.Min(p11.x, p01.x)) / 4f);
                    int cellXMax = Mathf.FloorToInt(Mathf.Max(Mathf.Max(p00.x, p10.x), Mathf.Max(p11.x, p01.x)) / 4f);
                    int cellZMin = Mathf.FloorToInt(Mathf.Min(Mathf.Min(p00.z, p10.z), Mathf.Min(p11.z, p01.z)) / 4f);
                    int cellZMax = Mathf.FloorToInt(Mathf.Max(Mathf.Max(p00.z, p10.z), Mathf.Max(p11.z, p01.z)) / 4f);
                    for (int cx = cellXMin; cx <= cellXMax; cx++)
                    {
                        for (int cz = cellZMin; cz <= cellZMax; cz++)
                        {
                            long key = ((long)cx << 32) ^ (uint)cz;
                            if (!cells.TryGetValue(key, out List<int> quads))
                            {
                                quads = new List<int>();
                                cells[key] = quads;
                            }
                            // The quad is filed under every 4-unit cell its horizontal bounding
                            // box touches. Its id packs the column above bit 12 and the row below
                            // it, so unpacking relies on rows staying under 4096.
                            quads.Add((col << 12) | row);
                        }
                    }

                    xMin = Mathf.Min(xMin, Mathf.Min(p00.x, p01.x));
                    xMax = Mathf.Max(xMax, Mathf.Max(p10.x, p11.x));
                    zMin = Mathf.Min(zMin, Mathf.Min(Mathf.Min(p00.z, p10.z), Mathf.Min(p11.z, p01.z)));
                    zMax = Mathf.Max(zMax, Mathf.Max(Mathf.Max(p00.z, p10.z), Mathf.Max(p11.z, p01.z)));
                    ledges.Faces += 2;
                }
            }
            ledges.Cells.Add(cells);
            // A step with no accepted quads gets a zero-size box, which DressLedges skips.
            ledges.Box[step] = xMax > xMin ? Rect.MinMaxRect(xMin, zMin, xMax, zMax) : new Rect(0f, 0f, 0f, 0f);
        }
        return ledges;
    }

    /// <summary>
    /// Rebuilds ledges for a turned chain. Columns are reversed, with arc positions mirrored as
    /// length minus the original so they still increase. Each point is moved from the hook root
    /// through Turn and placed at the current root. LedgesOf then recomputes the cells.
    /// </summary>
    internal static StairLedges Posed(StairLedges ledges, Vector3 rootNow)
    {
        RibbonGrid grid = ledges.Grid;
        int columns = grid.P.GetLength(0);
        int rows = grid.P.GetLength(1);
        float length = grid.S[grid.S.Length - 1];
        Vector3[,] points = new Vector3[columns, rows];
        float[] s = new float[grid.S.Length];
        for (int col = 0; col < columns; col++)
        {
            int mirrored = columns - 1 - col;
            s[mirrored] = length - grid.S[col];
            for (int row = 0; row < rows; row++)
            {
                points[mirrored, row] = rootNow + FinalAscentChain.Turn(grid.P[col, row] - ledges.RootAtHook);
            }
        }

        StairLedges posed = LedgesOf(new RibbonGrid() { S = s, Rows = grid.Rows, P = points, RowS = grid.RowS, Path = grid.Path }, ledges.Plan, rootNow);
        // columns here is the point count along the grid, one more than the quad count.
        KeepHookQuads(posed, ledges, columns);
        foreach (Vector3 keep in ledges.Keep)
        {
            // Keep entries carry x and z in their x and y and an unrelated value in z; only the
            // first two are turned, and the third is copied through.
            Vector3 turned = rootNow + FinalAscentChain.Turn(new Vector3(keep.x, ledges.RootAtHook.y, keep.y) - ledges.RootAtHook);
            posed.Keep.Add(new Vector3(turned.x, turned.z, keep.z));
        }
        return posed;
    }

    // Keeps only the quads of the turned grid whose mirror was a ledge quad at the hook, and shrinks the boxes to them.
    private static void KeepHookQuads(StairLedges world, StairLedges hook, int cols)
    {
        Vector3[,] points = world.Grid.P;
        for (int step = 1; step < world.Cells.Count && step < hook.Cells.Count; step++)
        {
            HashSet<int> hookQuads = new HashSet<int>();
            if (hook.Cells[step] != null)
            {
                foreach (List<int> quads in hook.Cells[step].Values)
                {
                    hookQuads.UnionWith(quads);
                }
            }

            Dictionary<long, List<int>> cells = world.Cells[step];
            HashSet<int> dropped = new HashSet<int>();
            HashSet<int> kept = new HashSet<int>();
            List<long> empty = new List<long>();
            foreach (KeyValuePair<long, List<int>> cell in cells)
            {
                foreach (int quad in cell.Value)
                {
                    int col = quad >> 12;
                    int row = quad & 4095;
                    (hookQuads.Contains(((cols - 2 - col) << 12) | row) ? kept : dropped).Add(quad);
                }
                cell.Value.RemoveAll(dropped.Contains);
                if (cell.Value.Count == 0)
                {
                    empty.Add(cell.Key);
                }
            }
            foreach (long key in empty)
            {
                cells.Remove(key);
            }

            // Boxes are only recomputed when something was dropped; otherwise LedgesOf's box
            // stands.
            if (dropped.Count == 0)
            {
                continue;
            }
            world.Faces -= 2 * dropped.Count;
            float xMin = float.MaxValue;
            float xMax = float.MinValue;
            float zMin = float.MaxValue;
            float zMax = float.MinValue;
            foreach (int quad in kept)
            {
                int col = quad >> 12;
                int row = quad & 4095;
                foreach (Vector3 corner in new Vector3[] { points[col, row], points[col + 1, row], points[col + 1, row + 1], points[col, row + 1] })
                {
                    xMin = Mathf.Min(xMin, corner.x);
                    xMax = Mathf.Max(xMax, corner.x);
                    zMin = Mathf.Min(zMin, corner.z);
                    zMax = Mathf.Max(zMax, corner.z);
                }
            }
            world.Box[step] = xMax > xMin ? Rect.MinMaxRect(xMin, zMin, xMax, zMax) : new Rect(0f, 0f, 0f, 0f);
        }
    }

    /// <summary>
    /// A triangle counts as up when the vertical part of its normal exceeds half the normal's
    /// length, meaning it slopes less than 60 degrees from horizontal. Abs accepts either winding,
    /// and a zero-area triangle fails.
    /// </summary>
    private static bool Up(Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 normal = Vector3.Cross(b - a, c - a);
        return Mathf.Abs(normal.y) > 0.5f * normal.magnitude;
    }

    /// <summary>
    /// Returns an empty list with print and triangles at 0 when no grid can be built or there is no
    /// parent. Pieces are transformed into the parent's local space, and a piece whose mesh comes
    /// back null is skipped without adding triangles.
    /// </summary>
    internal static List<GameObject> Stairs(Contour bottom, StairPlan plan, Transform parent, RibbonStyle style, uint salt, out RibbonGrid grid, out uint print, out int triangles)
    {
        List<GameObject> pieces = new List<GameObject>();
        print = 0u;
        triangles = 0;
        grid = StairCore(bottom?.Main, plan, style, salt);
        if (grid == null || parent == null)
        {
            return pieces;
        }
        print = StairPrintOf(grid, plan);
        Matrix4x4 toLocal = parent.worldToLocalMatrix;
        foreach (KeyValuePair<string, GrowMesh> piece in RibbonPieces(grid))
        {
            GrowMesh local = Transformed(piece.Value, toLocal);
            Mesh mesh = ToMesh(local, WallName("Ribbon", piece.Key), out int[] _);
            if (mesh == null)
            {
                continue;
            }
            triangles += local.Triangles;
            pieces.Add(Lay(WallName("Ribbon", piece.Key), mesh, parent, style));
        }
        return pieces;
    }

    internal static void KeepLedges(ChainInstance place, StairLedges ledges)
    {
        if (place != null && ledges != null)
        {
            // A second call for the same index replaces the ledges stored earlier.
            Ledges[place.Index] = ledges;
        }
    }

    internal static int DressLedges(ChainInstance place, Transform under)
    {
        if (place == null || place.Root == null || under == null || !Ledges.TryGetValue(place.Index, out StairLedges ledges))
        {
            return 0;
        }
        // The entry is removed before dressing, so a repeat call for the same chain returns 0.
        Ledges.Remove(place.Index);
        return DressLedges(place, under, ledges, "TFA_StairDecor", "stair ledge ");
    }

    internal static int DressLedges(ChainInstance place, Transform under, StairLedges ledges, string holderName, string fillName)
    {
        if (place == null || place.Root == null || under == null || ledges == null)
        {
            return 0;
        }
        GameObject holder = new GameObject(holderName);
        holder.transform.SetParent(under, false);
        holder.transform.SetAsLastSibling();
        if (place.Down)
        {
            // After posing, RootAtHook equals the current root position, so the shift below
            // becomes zero.
            ledges = Posed(ledges, place.Root.transform.position);
        }
        Vector3 shift = place.Root.transform.position - ledges.RootAtHook;
        int dressed = 0;
        for (int step = 1; step <= ledges.Plan.Steps; step++)
        {
            Rect box = ledges.Box[step];
            // Steps with an empty box, or less than one unit between the trimmed From and To, are
            // skipped.
            if (box.width <= 0f || ledges.To[step] - ledges.From[step] < 1f)
            {
                continue;
            }
            // The lambdas capture this per-iteration copy rather than the loop variable, which C#
            // shares across iterations of a for loop.
            int ledge = step;
            string number = ledge.ToString(CultureInfo.InvariantCulture);
            GameObject ledgeHolder = new GameObject("Ledge " + number);
            ledgeHolder.transform.SetParent(holder.transform, false);
            FinalAscentLipDecor.Fill(new FinalAscentLipDecor.FillSurface()
            {
                Name = fillName + number,
                Place = place,
                From = place,
                Shift = shift,
                XMin = box.xMin,
                XMax = box.xMax,
                ZMin = box.yMin,
                ZMax = box.yMax,
                Height = (x, z) => ledges.Height(ledge, x, z),
                Free = (x, z, r) => ledges.Free(ledge, x, z, r),
                Holder = ledgeHolder.transform,
            });
            dressed++;
        }
        return dressed;
    }

    internal static float Round16(float value)
    {
        // Rounds to the nearest sixteenth: 91.6667 * 16 = 1466.67, which rounds to 1467, giving
        // 91.6875.
        return Mathf.Round(value * 16f) / 16f;
    }

    /// <summary>
    /// Returns null unless dH is positive. Bands come from bounds when it has at least two entries,
    /// and otherwise from ceil(dH / 100); pitch stays dH / bands even when the bounds are uneven.
    /// </summary>
    internal static WindowSplit WindowPlan(float cut, float dH, float below, float rho, int count, float source = float.NaN, float[] bounds = null)
    {
        if (!(dH > 0f))
        {
            return null;
        }
        int bands = bounds != null && bounds.Length > 1 ? bounds.Length - 1 : Mathf.CeilToInt(dH / 100f);
        float pitch = dH / bands;
        WindowSplit split = new WindowSplit()
        {
            Original = Mathf.RoundToInt(count * below),
            Top = Mathf.RoundToInt(count * (1f - below)),
            Pitch = pitch,
        };
        float perBand = rho * pitch;
        float min = cut;
        for (int band = 1; band <= bands; band++)
        {
            // The last band's top is pinned to cut + dH.
            float max = band == bands ? cut + dH : bounds != null ? cut + bounds[band] : cut + band * pitch;
            float middle = bounds != null ? (bounds[band - 1] + (band == bands ? dH : bounds[band])) * 0.5f : (band - 0.5f) * pitch;
            // The shift is the band's middle above cut, or the middle of min and max minus source
            // when a source is given.
            float shift = float.IsNaN(source) ? Round16(middle) : Round16((min + max) * 0.5f - source);
            // Tile counts are differences of rounded running totals, so they add up to round(rho *
            // dH) with no drift. For dH 250, 3 bands and rho 0.1, the running totals 8, 17 and 25
            // give counts of 8, 9 and 8.
            int tiles = bounds != null
                ? Mathf.RoundToInt(rho * (max - cut)) - Mathf.RoundToInt(rho * (min - cut))
                : Mathf.RoundToInt(perBand * band) - Mathf.RoundToInt(perBand * (band - 1));
            split.Bands.Add(new BandTile() { Index = band, Shift = shift, Min = min, Max = max, Count = tiles });
            min = max;
        }
        return split;
    }

    /// <summary>
    /// Full lines start at one pitch, not at 0. Pitch 100 and delta 310 give 4 lines with a rest of
    /// 10; that is below 25, so the plan is tiles at 100 and 200 plus a merged tile at 305 with
    /// share 1.1. Delta 350 gives tiles at 100, 200 and 300 plus a tile at 375 with share 0.5.
    /// </summary>
    internal static List<LineTile> StackPlan(float pitch, float delta, int count)
    {
        List<LineTile> tiles = new List<LineTile>();
        if (!(delta > 0f) || !(pitch > 0f))
        {
            return tiles;
        }
        // An empty list is returned for a non-positive or NaN pitch or delta.
        int lines = Mathf.CeilToInt(delta / pitch);
        float rest = delta - (lines - 1) * pitch;
        // A short last line is merged into the one before it.
        bool merge = lines > 1 && rest < 0.25f * pitch;
        int full = merge ? lines - 2 : lines - 1;
        for (int index = 1; index <= full; index++)
        {
            tiles.Add(new LineTile() { Index = index, Shift = Round16(index * pitch), Share = 1f, Count = count });
        }
        if (merge)
        {
            float share = (pitch + rest) / pitch;
            tiles.Add(new LineTile() { Index = lines - 1, Shift = Round16((lines - 1) * pitch + rest * 0.5f), Share = share, Count = Mathf.RoundToInt(count * share) });
        }
        else
        {
            float share = rest / pitch;
            tiles.Add(new LineTile() { Index = lines, Shift = Round16((lines - 1) * pitch + (pitch + rest) * 0.5f), Share = share, Count = Mathf.RoundToInt(count * share) });
        }
        return tiles;
    }
}
