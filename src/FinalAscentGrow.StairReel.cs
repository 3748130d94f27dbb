/*
 * Builds a stepped rock profile and everything hung on it, then plans how gaps are split into
 * bands and tiles. StairPlanOf turns one growth entry into per-flight height, depth and lean
 * ledgers plus optional breaks. StairPathOf rounds that plan's corners into a 2D profile with
 * arc-length stations, and StairCore sweeps the profile along a bottom line into a RibbonGrid that
 * Stairs meshes under a parent. LedgesOf indexes the grid's flat quads per flight into 4 by 4
 * cells, and Posed mirrors that index for a descending place. KeepLedges stores one ledger per
 * place.Index in the shared Ledges table, and DressLedges takes it out once to fill each ledge
 * with decor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Returns null when the row has no stair shape, the percent is 100 or less, the growth
        /// table lacks this percent, or the height or run is not positive. All draws come from
        /// StairUnit over the salt, so equal inputs give an equal plan.
        /// </summary>
        internal static StairPlan StairPlanOf(ChainKind kind, int percent, uint salt)
        {
            PlanRow row = PlanOf(kind);
            StairShape shape = row.Stairs;
            Vector3 dims;
            if (shape == null || percent <= 100
                || row.Growth == null
                || !row.Growth.TryGetValue(percent, out dims)
                || !(dims.y > 0f)
                || !(dims.z > 0f))
            {
                return null;
            }

            // One flight per started pitch of height, with at least one; e.g. a height of 250 with
            // a pitch of 100 gives ceil(2.5) = 3 flights.
            int n = Mathf.Max(1, Mathf.CeilToInt(dims.y / shape.Pitch));
            // Bound, Back and Leans have n + 1 slots: index 0 stays 0 as the base, and index i
            // holds the value at the top of flight i.
            StairPlan plan = new StairPlan
            {
                Steps = n,
                Height = dims.y,
                Run = dims.z,
                Rise = shape.Rise,
                Round = shape.Round,
                Shape = shape,
                Bound = new float[n + 1],
                Back = new float[n + 1],
                Leans = new float[n + 1],
            };

            // The height and run ledgers grow flight by flight from jittered shares, rounded to
            // sixteenths; the ledge shares are pulled toward the mean until the shortest one
            // reaches the shape's minimum.
            float[] pitchJitter = new float[n + 1];
            float pitchTotal = 0f;
            for (int i = 1; i <= n; i++)
            {
                // Maps the unit draw u to 1 + PitchJitter·(2u − 1), so a draw of 0.5 leaves the
                // flight at exactly its share.
                pitchJitter[i] = 1f + shape.PitchJitter * (2f * StairUnit(salt ^ StairPitchSalt, i, n) - 1f);
                pitchTotal += pitchJitter[i];
            }
            float bound = 0f;
            for (int i = 1; i <= n; i++)
            {
                bound += pitchJitter[i];
                // Bounds are cumulative jitter shares scaled to the full height; the last is set
                // to the height itself so rounding cannot leave a gap. E.g. two flights with
                // factors 0.9 and 1.1 over 250 put bound 1 at 250·0.9/2 = 112.5.
                plan.Bound[i] = i == n ? dims.y : Round16(dims.y * bound / pitchTotal);
                // The lean of a flight is LeanShare of that flight's own height, rounded to
                // sixteenths.
                plan.Leans[i] = Round16(shape.LeanShare * (plan.Bound[i] - plan.Bound[i - 1]));
            }
            // The run left for flat ledges is the total run minus every flight's lean.
            float uprightRun = dims.z;
            for (int i = 1; i <= n; i++)
            {
                uprightRun -= plan.Leans[i];
            }
            // mean is the ledge depth each flight would get with no jitter.
            float mean = uprightRun / n;
            float[] jitter = new float[n + 1];
            float total = 0f;
            for (int i = 1; i <= n; i++)
            {
                jitter[i] = 1f + shape.LedgeJitter * (2f * StairUnit(salt ^ StairLedgeSalt, i, n) - 1f);
                total += jitter[i];
            }
            float least = float.MaxValue;
            for (int i = 1; i <= n; i++)
            {
                // Rescaling by n / total makes the ledges add up to the upright run exactly, since
                // the factors sum to total.
                jitter[i] = mean * jitter[i] * n / total;
                least = Mathf.Min(least, jitter[i]);
            }
            // blend pulls every ledge toward the mean until the smallest equals LedgeMin: e.g.
            // mean 10, least 4, LedgeMin 6 gives (10 − 6)/(10 − 4) ≈ 0.667, and 10 + (4 −
            // 10)·0.667 = 6. When the mean is itself at or below LedgeMin, the clamp gives 0 and
            // all ledges equal the mean.
            float blend = least < shape.LedgeMin && mean > least
                ? Mathf.Clamp01((mean - shape.LedgeMin) / (mean - least))
                : 1f;
            for (int i = 1; i <= n; i++)
            {
                float ledge = mean + (jitter[i] - mean) * blend;
                // Back is the cumulative depth of each flight line; the last is pinned to the full
                // run so rounding cannot leave a remainder.
                plan.Back[i] = i == n ? dims.z : Round16(plan.Back[i - 1] + plan.Leans[i] + ledge);
            }
            // Breaks: every interior flight line gets one or two, each with its own position,
            // width, ramp and signed depth.
            if (shape.Break > 0f && n > 1)
            {
                plan.Breaks = new float[n + 1][];
                uint breakSalt = salt ^ StairBreakSalt;
                for (int i = 1; i < n; i++)
                {
                    // A draw under one half gives one break on this line, otherwise two.
                    int twin = StairUnit(breakSalt, i, 0) < 0.5f ? 0 : 1;
                    // Each break takes four values: position along the line as a fraction,
                    // half-width, ramp and signed depth.
                    float[] seg = new float[4 * (1 + twin)];
                    for (int j = 0; j <= twin; j++)
                    {
                        // On a twin, the first lands in the lower half of the line, the second
                        // in the upper half.
                        float lo = twin == 0 ? 0.12f : (j == 0 ? 0.12f : 0.5f);
                        float hi = twin == 0 ? 0.88f : (j == 0 ? 0.5f : 0.88f);
                        float side = StairUnit(breakSalt, i, 10 + j) < 0.5f ? -1f : 1f;
                        // The position falls in lo..hi, so breaks stay at least 12% away from
                        // either end of the line.
                        seg[4 * j] = lo + (hi - lo) * StairUnit(breakSalt, i, TerrainLayer + j);
                        // Half of a width drawn between BreakWidthMin and BreakWidthMax.
                        seg[4 * j + 1] = 0.5f * (shape.BreakWidthMin
                            + (shape.BreakWidthMax - shape.BreakWidthMin)
                            * StairUnit(breakSalt, i, 30 + j));
                        seg[4 * j + 2] = shape.BreakRampMin
                            + (shape.BreakRampMax - shape.BreakRampMin)
                            * StairUnit(breakSalt, i, ShelfTries + j);
                        // Depth is Break scaled by a factor in 0.8 to 1.2, with its sign taken
                        // from the side draw above.
                        seg[4 * j + 3] = side * shape.Break * (0.8f + 0.4f * StairUnit(breakSalt, i, 50 + j));
                    }
                    plan.Breaks[i] = seg;
                }
                if (kind == ChainKind.Alpine && HasRest(kind, percent))
                {
                    // On Alpine routes with a rest, the flight line nearest 700 below the rest
                    // middle keeps no break.
                    plan.Breaks[StairLedgeNear(plan, RestMidY(kind, dims.y) - 700f)] = null;
                }
            }
            return plan;
        }

        /// <summary>The inner flight line whose bound lies nearest the given rise; ties keep the
        /// lower one, and with two flights or fewer it is line 1.</summary>
        internal static int StairLedgeNear(StairPlan plan, float rise)
        {
            int nearest = 1;
            for (int i = 2; i < plan.Steps; i++)
            {
                if (Mathf.Abs(plan.Bound[i] - rise) < Mathf.Abs(plan.Bound[nearest] - rise))
                {
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>The reel's profile: the plan's corners joined by rounded arcs, with the
        /// arc length of every crest and foot recorded along the way.</summary>
        internal static StairPath StairPathOf(StairPlan plan)
        {
            // Crest[f] and Foot[f] will hold the arc length at which flight f's rounded top and
            // bottom corners pass their middle; Foot[0] stays 0 as the start of the path.
            StairPath path = new StairPath
            {
                Crest = new float[plan.Steps + 1],
                Foot = new float[plan.Steps + 1],
            };
            // The plan has 2·Steps + 1 corners; the first and last are kept as they are and every
            // one between them is rounded.
            int lastCorner = 2 * plan.Steps;
            Add(path, plan.Corner(0));
            for (int i = 1; i < lastCorner; i++)
            {
                Vector2 prev = plan.Corner(i - 1);
                Vector2 elbow = plan.Corner(i);
                Vector2 next = plan.Corner(i + 1);
                float before = (elbow - prev).magnitude;
                float after = (next - elbow).magnitude;
                // The cut back from the elbow is Round, limited to 45% of each adjoining edge so
                // two arcs on one short edge cannot overlap. E.g. Round 3 with edges 4 and 10
                // gives min(3, 1.8, 4.5) = 1.8.
                float cut = Mathf.Min(plan.Round, Mathf.Min(0.45f * before, 0.45f * after));
                // The 0.0001 floor keeps a zero-length edge from dividing by zero.
                Vector2 from = elbow + (prev - elbow) * (cut / Mathf.Max(before, 0.0001f));
                Vector2 onto = elbow + (next - elbow) * (cut / Mathf.Max(after, 0.0001f));
                Add(path, from);
                const int CornerSteps = 8;
                for (int i2 = 1; i2 <= CornerSteps; i2++)
                {
                    float t = i2 / (float)CornerSteps;
                    float inv = 1f - t;
                    // Quadratic Bézier sample from the cut point on the incoming edge, pulled
                    // toward the elbow, to the cut point on the outgoing edge.
                    Add(path, from * (inv * inv) + elbow * (2f * inv * t) + onto * (t * t));
                    // Crest/foot stations line up with the arc's halfway points.
                    if (i2 == CornerSteps / 2)
                    {
                        // Odd corners are crests and even ones feet of flight (i + 1)/2: corner 1
                        // is crest 1, corner 2 foot 1, corner 3 crest 2.
                        int step = (i + 1) / 2;
                        if ((i & 1) == 1)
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
            // The end of the path is the foot of the last flight.
            Add(path, plan.Corner(lastCorner));
            path.Foot[plan.Steps] = path.Length;
            int n = path.P.Count;
            for (int i = 0; i < n; i++)
            {
                // Tangents are central differences over neighbouring points, one-sided at either
                // end, with +x as the fallback when the two points coincide.
                Vector2 d = path.P[Mathf.Min(i + 1, n - 1)] - path.P[Mathf.Max(i - 1, 0)];
                path.T.Add(d.sqrMagnitude > 0f ? d.normalized : new Vector2(1f, 0f));
            }
            return path;
        }

        /// <summary>
        /// Appends a point and its running arc length; a point within 0.0001 of the last one is
        /// dropped, which keeps S strictly increasing for the binary search in StairAt.
        /// </summary>
        private static void Add(StairPath path, Vector2 p)
        {
            if (path.P.Count > 0)
            {
                float d = (p - path.P[path.P.Count - 1]).magnitude;
                if (d < 0.0001f)
                {
                    return;
                }
                path.S.Add(path.S[path.S.Count - 1] + d);
            }
            else
            {
                path.S.Add(0f);
            }
            path.P.Add(p);
        }

        /// <summary>
        /// Binary search for the segment lo..hi with S[lo] ≤ s, then linear blending of position
        /// and tangent; u is clamped, so an s beyond either end returns that end point.
        /// </summary>
        internal static Vector2 StairAt(StairPath path, float s, out Vector2 tangent)
        {
            int n = path.P.Count;
            int lo = 0;
            int hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (path.S[mid] <= s)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            float span = path.S[hi] - path.S[lo];
            float u = span > 0f ? Mathf.Clamp01((s - path.S[lo]) / span) : 0f;
            Vector2 t = Vector2.LerpUnclamped(path.T[lo], path.T[hi], u);
            // Falls back to T[lo] when the two blended tangents cancel out.
            tangent = t.sqrMagnitude > 0f ? t.normalized : path.T[lo];
            return Vector2.LerpUnclamped(path.P[lo], path.P[hi], u);
        }

        /// <summary>With no ledge row: one shared row spacing over the whole path. With one:
        /// each flight takes the plain row spacing, and each crest-to-foot stretch the finer
        /// of the two.</summary>
        internal static float[] StairRows(StairPath path, int steps, float row, float ledgeRow)
        {
            // Returns row stations as arc lengths from 0 to the path length, with both ends always
            // included.
            float length = path.Length;
            if (!(ledgeRow > 0f))
            {
                // At least two rows; e.g. length 250 with row 30 gives ceil(8.33) = 9 rows and 10
                // stations.
                int count = Mathf.Max(2, Mathf.CeilToInt(length / row));
                float[] rows = new float[count + 1];
                for (int i = 0; i <= count; i++)
                {
                    rows[i] = i == count ? length : length * i / count;
                }
                return rows;
            }
            // The stations start at 0, and each flight then appends its riser stretch from the
            // previous foot to its crest and its ledge stretch from the crest to its foot, in that
            // order, so the list stays ascending.
            List<float> at = new List<float> {0f};
            float fine = Mathf.Min(row, ledgeRow);
            for (int f = 1; f <= steps; f++)
            {
                StairSpan(at, path.Foot[f - 1], path.Crest[f], row);
                StairSpan(at, path.Crest[f], f == steps ? length : path.Foot[f], fine);
            }
            return at.ToArray();
        }

        /// <summary>Splits (a, b] into even steps no longer than h.</summary>
        private static void StairSpan(List<float> at, float a, float b, float h)
        {
            // An empty or reversed interval adds nothing.
            if (!(b > a))
            {
                return;
            }
            // E.g. a = 10, b = 25, h = 6 gives ceil(2.5) = 3 steps, adding 15, 20 and 25.
            int split = Mathf.Max(1, Mathf.CeilToInt((b - a) / h));
            for (int i = 1; i <= split; i++)
            {
                at.Add(i == split ? b : (a + (b - a) * i / split));
            }
        }

        /// <summary>The reel's ribbon grid: the stair profile swept along the bottom line,
        /// with crest and tilt noise, drift, relief and seracs applied between the ends.</summary>
        internal static RibbonGrid StairCore(List<CutPoint> line,
            StairPlan plan,
            RibbonStyle style,
            uint salt)
        {
            // Returns null when there is no usable plan or the bottom line has fewer than two
            // points.
            if (plan == null || plan.Steps < 1 || !(plan.Height > 0f)
                || line == null || line.Count < 2)
            {
                return null;
            }
            style = style ?? new RibbonStyle();
            StairShape s = plan.Shape ?? new StairShape();
            StairPath path = StairPathOf(plan);
            float length = path.Length;
            int m = line.Count;
            // dense[j] is the horizontal distance walked along the bottom line up to point j,
            // measured in x and z only.
            float[] dense = new float[m];
            for (int j = 1; j < m; j++)
            {
                float dx = line[j].P.x - line[j - 1].P.x;
                float dz = line[j].P.z - line[j - 1].P.z;
                dense[j] = dense[j - 1] + Mathf.Sqrt(dx * dx + dz * dz);
            }
            float spread = dense[m - 1];
            // Columns are spaced about style.Column apart along that distance, with at least one.
            int columns = Mathf.Max(1, Mathf.CeilToInt(spread / style.Column));
            float[] rowAt = StairRows(path, plan.Steps, style.Row, style.LedgeRow);
            int rows = rowAt.Length - 1;
            // The top row is the bottom line raised by the plan height and moved by the plan run
            // in z.
            Vector3 topShift = new Vector3(0f, plan.Height, plan.Run);
            RibbonGrid grid = new RibbonGrid
            {
                Bottom = line,
                DenseS = dense,
                Rise = plan.Height,
                TopShift = topShift,
                S = new float[columns + 1],
                Rows = rows,
                P = new Vector3[columns + 1, rows + 1],
                N = new Vector3[columns + 1, rows + 1],
                Face = new Vector3[columns + 1, rows + 1],
                RowS = rowAt,
                Out = new Vector3[columns + 1],
                Col = new Color[columns + 1],
                Uv = new Vector2[columns + 1],
            };
            // The reel's own profile and tangent at every row station.
            Vector2[] prof = new Vector2[rows + 1];
            Vector2[] tilt = new Vector2[rows + 1];
            for (int j = 0; j <= rows; j++)
            {
                prof[j] = StairAt(path, grid.RowS[j], out tilt[j]);
            }
            uint crestSalt = salt ^ StairCrestSalt;
            uint tiltSalt = salt ^ StairTiltSalt;
            for (int col = 0; col <= columns; col++)
            {
                // The last column is set to the full spread so rounding cannot leave it short of
                // the line's end.
                float s2 = col == columns ? spread : spread * col / columns;
                grid.S[col] = s2;
                Vector3 tangent;
                CutPoint center = DenseAt(line, dense, s2, out tangent);
                grid.Col[col] = center.C;
                grid.Uv[col] = center.U;
                // Horizontal perpendicular to the line's tangent, turned to point toward −z; when
                // it lies flat in z, its x sign is made to agree with the cut point's normal.
                Vector3 outFlat = new Vector3(-tangent.z, 0f, tangent.x);
                if (outFlat.z > 0f || (outFlat.z == 0f && outFlat.x * center.N.x < 0f))
                {
                    outFlat = -outFlat;
                }
                // Vector3.back stands in when the tangent has no horizontal part.
                grid.Out[col] = outFlat.sqrMagnitude > 1e-8f ? outFlat.normalized : Vector3.back;
                for (int j = 0; j <= rows; j++)
                {
                    float row = grid.RowS[j];
                    // Offset direction for this cell, built from the profile tangent with its rise
                    // component laid along Out and its depth component along up; lift is applied
                    // along it and normals are turned to agree with it.
                    grid.Face[col, j] = grid.Out[col] * tilt[j].x + Vector3.up * tilt[j].y;
                    Vector3 rp;
                    // The first and last rows are pinned to the bottom line and its shifted copy
                    // and get no noise; only rows between them are perturbed.
                    if (j == 0)
                    {
                        rp = center.P;
                    }
                    else if (j == rows)
                    {
                        rp = new Vector3(center.P.x, center.P.y + topShift.y,
                            center.P.z + topShift.z);
                    }
                    else
                    {
                        // height is the arc distance to the nearer end of the profile; edge eases
                        // over style.Ramp and foot over 24, so both depend on how far the row is
                        // from either end.
                        float height = Mathf.Min(row, length - row);
                        float edge = FinalAscentExitLip.Smooth(height / style.Ramp);
                        float foot = FinalAscentExitLip.Smooth(height / 24f);
                        // Crest noise moves the point in z and tilt noise moves it in y, each in
                        // ±Crest or ±Tilt scaled by foot.
                        float crest = (FinalAscentSummitScree.Noise(s2 / StairCrestWave,
                            row / 110f, crestSalt) * 2f - 1f) * s.Crest * foot;
                        float stilt = (FinalAscentSummitScree.Noise(s2 / 36f,
                            row / 110f + 17.3f, tiltSalt) * 2f - 1f) * s.Tilt * foot;
                        float earthUp = plan.JogAt(prof[j].x, s2, spread);
                        // With drift on, the point is taken from a wandered spot along the bottom
                        // line instead of the column centre; the drifted tangent is not used.
                        CutPoint bound = style.Drift > 0f
                            ? DenseAt(line, dense, Wander(style, s2, row, spread, edge, salt), out Vector3 driftTangent)
                            : center;
                        float roughen = Relief(style, s2, row, salt);
                        // Relief lift is Amplitude times a factor from 0.5 to 1 that grows with
                        // |tilt.x|, times edge and the relief value.
                        float lift = style.Amplitude * (0.5f + 0.5f * Mathf.Abs(tilt[j].x))
                            * edge * roughen;
                        if (style.Serac > 0f)
                        {
                            // Serac relief is weighted by tilt.x squared.
                            lift += SeracAt(style, s2, prof[j].x, plan.Height, salt) * edge
                                * (tilt[j].x * tilt[j].x);
                        }
                        // Profile x adds to height and profile y to depth, on top of the noise,
                        // the jog and the lift along Face.
                        rp = new Vector3(bound.P.x, bound.P.y + prof[j].x + stilt + earthUp,
                            bound.P.z + prof[j].y + crest)
                            + grid.Face[col, j] * lift;
                        rp = FinalAscentExitLip.Snap(rp);
                    }
                    grid.P[col, j] = rp;
                }
            }
            for (int col = 0; col <= columns; col++)
            {
                for (int j = 0; j <= rows; j++)
                {
                    // Normals come from central differences across columns and rows, one-sided at
                    // the edges; the cross product is flipped to agree with Face, and Face stands
                    // in when it is zero.
                    Vector3 du = grid.P[Mathf.Min(col + 1, columns), j]
                        - grid.P[Mathf.Max(col - 1, 0), j];
                    Vector3 dv = grid.P[col, Mathf.Min(j + 1, rows)]
                        - grid.P[col, Mathf.Max(j - 1, 0)];
                    Vector3 nrm = Vector3.Cross(dv, du);
                    if (Vector3.Dot(nrm, grid.Face[col, j]) < 0f)
                    {
                        nrm = -nrm;
                    }
                    grid.N[col, j] = nrm.sqrMagnitude > 0f ? nrm.normalized : grid.Face[col, j];
                }
            }
            // Colour is only filled when colour drift or jitter is on; otherwise it is left unset.
            if (style.ColourDrift > 0f || style.ColourJitter > 0f)
            {
                GreenRange(line, out float low, out float high);
                grid.Colour = new Color[columns + 1, rows + 1];
                for (int col = 0; col <= columns; col++)
                {
                    for (int j = 0; j <= rows; j++)
                    {
                        float up = FinalAscentExitLip.Smooth(
                            Mathf.Min(grid.RowS[j], length - grid.RowS[j]) / style.Ramp);
                        grid.Colour[col, j] = RibbonColour(line, dense, grid.S[col],
                            grid.P[col, j], up, style, low, high);
                    }
                }
            }
            // The path is kept on the grid because LedgesOf reads its crest and foot stations.
            grid.Path = path;
            return grid;
        }

        /// <summary>The reel's print: the ribbon's print plus every ledger entry and the
        /// break values.</summary>
        internal static uint StairPrintOf(RibbonGrid g, StairPlan plan)
        {
            // Ledger floats go in as they are, while break values are quantized to 1/4096 and
            // added as integers before the whole token list is hashed by Print.
            List<object> tokens = new List<object>
            {
                PrintOf(g), plan.Steps, plan.Run, plan.Rise, plan.Round,
            };
            for (int i = 1; i <= plan.Steps; i++)
            {
                tokens.Add(plan.Bound[i]);
                tokens.Add(plan.Back[i]);
                tokens.Add(plan.Leans[i]);
                if (plan.Breaks != null && i < plan.Steps && plan.Breaks[i] != null)
                {
                    foreach (float value in plan.Breaks[i])
                    {
                        tokens.Add(Mathf.RoundToInt(value * 4096f));
                    }
                }
            }
            return Print(tokens.ToArray());
        }

        /// <summary>
        /// Packs the 4 by 4 cell of x and z into one key: the x cell in the high 32 bits, the z
        /// cell in the low 32 as uint, so a negative z cannot spill into the x half.
        /// </summary>
        private static long LedgeKey(float x, float z)
        {
            return ((long)Mathf.FloorToInt(x / 4f) << 32)
                ^ (uint)Mathf.FloorToInt(z / 4f);
        }

        /// <summary>The ledge tops per flight: every upward-facing quad between a crest and
        /// its foot is listed in each 4 m cell its bounds touch, and the flight's bounding
        /// box and usable stretch are recorded.</summary>
        internal static StairLedges LedgesOf(RibbonGrid g, StairPlan plan,
            Vector3 rootAtHook)
        {
            StairPath path = g.Path;
            StairLedges ledges = new StairLedges
            {
                Plan = plan,
                Grid = g,
                RootAtHook = rootAtHook,
                Length = g.S[g.S.Length - 1],
                From = new float[plan.Steps + 1],
                To = new float[plan.Steps + 1],
                Box = new Rect[plan.Steps + 1],
            };
            // Cells[0] is a null placeholder so that Cells[f] belongs to flight f.
            ledges.Cells.Add(null);
            int columns = g.S.Length - 1;
            for (int f = 1; f <= plan.Steps; f++)
            {
                float crest = path.Crest[f];
                float foot = path.Foot[f];
                // The usable stretch starts half a Round plus 2 past the crest and ends half a
                // Round plus 3 before the foot.
                ledges.From[f] = crest + 0.5f * plan.Round + 2f;
                ledges.To[f] = foot - 0.5f * plan.Round - 3f;
                Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
                float minX = float.MaxValue, maxX = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                // Quad rows run from 1 to Rows − 2, so the quads touching the first and last rows
                // are never listed.
                for (int j = 1; j + 1 < g.Rows; j++)
                {
                    // Only quads lying wholly between this flight's crest and foot are considered.
                    if (g.RowS[j] < crest || g.RowS[j + 1] > foot)
                    {
                        continue;
                    }
                    for (int col = 0; col < columns; col++)
                    {
                        Vector3 p00 = g.P[col, j];
                        Vector3 p10 = g.P[col + 1, j];
                        Vector3 p11 = g.P[col + 1, j + 1];
                        Vector3 p01 = g.P[col, j + 1];
                        // Both triangles of the quad must pass Up, or the quad is skipped.
                        if (!Up(p00, p10, p11) || !Up(p00, p11, p01))
                        {
                            continue;
                        }
                        int x0 = Mathf.FloorToInt(Mathf.Min(Mathf.Min(p00.x, p10.x),
                            Mathf.Min(p11.x, p01.x)) / 4f);
                        int x1 = Mathf.FloorToInt(Mathf.Max(Mathf.Max(p00.x, p10.x),
                            Mathf.Max(p11.x, p01.x)) / 4f);
                        int z0 = Mathf.FloorToInt(Mathf.Min(Mathf.Min(p00.z, p10.z),
                            Mathf.Min(p11.z, p01.z)) / 4f);
                        int z1 = Mathf.FloorToInt(Mathf.Max(Mathf.Max(p00.z, p10.z),
                            Mathf.Max(p11.z, p01.z)) / 4f);
                        for (int cx = x0; cx <= x1; cx++)
                        {
                            for (int cz = z0; cz <= z1; cz++)
                            {
                                long key = ((long)cx << 32) ^ (uint)cz;
                                if (!cells.TryGetValue(key, out List<int> list))
                                {
                                    list = new List<int>();
                                    cells[key] = list;
                                }
                                // The quad id packs the column above the row by AlpineFlankColumns
                                // bits.
                                list.Add((col << AlpineFlankColumns) | j);
                            }
                        }
                        // The flight box grows by each listed quad, and Faces counts two triangles
                        // per quad.
                        minX = Mathf.Min(minX, Mathf.Min(p00.x, p01.x));
                        maxX = Mathf.Max(maxX, Mathf.Max(p10.x, p11.x));
                        minZ = Mathf.Min(minZ, Mathf.Min(Mathf.Min(p00.z, p10.z),
                            Mathf.Min(p11.z, p01.z)));
                        maxZ = Mathf.Max(maxZ, Mathf.Max(Mathf.Max(p00.z, p10.z),
                            Mathf.Max(p11.z, p01.z)));
                        ledges.Faces += 2;
                    }
                }
                ledges.Cells.Add(cells);
                // A flight with no listed quad gets an empty Rect.
                ledges.Box[f] = maxX > minX
                    ? Rect.MinMaxRect(minX, minZ, maxX, maxZ)
                    : new Rect();
            }
            return ledges;
        }

        /// <summary>The ledger of a descending place, turned a half turn about its root as it
        /// stands now: the hook's ledges seen from the turned reel.</summary>
        internal static StairLedges Posed(StairLedges ledges, Vector3 rootNow)
        {
            RibbonGrid grid = ledges.Grid;
            // columns and rows count grid points here, one more than quads in each direction.
            int columns = grid.P.GetLength(0);
            int rows = grid.P.GetLength(1);
            float length = grid.S[grid.S.Length - 1];
            Vector3[,] points = new Vector3[columns, rows];
            float[] s = new float[grid.S.Length];
            for (int col = 0; col < columns; col++)
            {
                // Columns are reversed and their stations measured from the far end, so the turned
                // grid still runs in ascending S.
                int mirrored = columns - 1 - col;
                s[mirrored] = length - grid.S[col];
                for (int row = 0; row < rows; row++)
                {
                    points[mirrored, row] = rootNow + FinalAscentChain.Turn(grid.P[col, row] - ledges.RootAtHook);
                }
            }

            // Rebuilding the ledger on the turned points with rootNow as its root is what makes
            // the later shift in DressLedges zero.
            StairLedges posed = LedgesOf(new RibbonGrid() { S = s, Rows = grid.Rows, P = points, RowS = grid.RowS, Path = grid.Path }, ledges.Plan, rootNow);
            // Only quads whose mirror was listed at the hook survive.
            KeepHookQuads(posed, ledges, columns);
            foreach (Vector3 keep in ledges.Keep)
            {
                // Keep entries carry x and z in their first two components; they are turned about
                // the root at hook height, and the third component is carried through unchanged.
                Vector3 turned = rootNow + FinalAscentChain.Turn(new Vector3(keep.x, ledges.RootAtHook.y, keep.y) - ledges.RootAtHook);
                posed.Keep.Add(new Vector3(turned.x, turned.z, keep.z));
            }
            return posed;
        }

        /// <summary>Keeps only the quads of the turned grid whose mirror was a ledge quad at the
        /// hook, and shrinks the boxes to them.</summary>
        private static void KeepHookQuads(StairLedges world, StairLedges hook, int cols)
        {
            Vector3[,] points = world.Grid.P;
            // Works flight by flight over the flights both ledgers have.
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
                    // dropped gathers quads across cells, so a quad listed in several cells is
                    // removed from each of them.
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

                // When nothing was dropped, the face count and box from LedgesOf stand.
                if (dropped.Count == 0)
                {
                    continue;
                }
                // dropped is a set, so each quad lowers Faces by its two triangles once.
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
                // A flight left with no kept quad gets an empty box.
                world.Box[step] = xMax > xMin ? Rect.MinMaxRect(xMin, zMin, xMax, zMax) : new Rect(0f, 0f, 0f, 0f);
            }
        }

        private static bool Up(Vector3 a, Vector3 b, Vector3 c)
        {
            // True when the vertical part of the triangle normal exceeds half its length, i.e. the
            // face is tilted less than 60° from level; the absolute value lets a downward-facing
            // triangle pass too.
            Vector3 n = Vector3.Cross(b - a, c - a);
            return Mathf.Abs(n.y) > 0.5f * n.magnitude;
        }

        /// <summary>The reel as whole: each ribbon piece in its own object under the parent.
        /// Returns the pieces, and gives out the grid, the print and the triangle count.</summary>
        internal static List<GameObject> Stairs(Contour bottom,
            StairPlan plan,
            Transform parent,
            RibbonStyle style,
            uint salt,
            out RibbonGrid grid,
            out uint print,
            out int triangles)
        {
            // The out values are set first, so an early return gives zero print and triangles and
            // leaves grid as StairCore returned it, possibly null.
            List<GameObject> built = new List<GameObject>();
            print = 0u;
            triangles = 0;
            grid = StairCore(bottom?.Main, plan, style, salt);
            if (grid == null || parent == null)
            {
                return built;
            }
            print = StairPrintOf(grid, plan);
            // Meshes are moved into the parent's local space before they are built.
            Matrix4x4 toLocal = parent.worldToLocalMatrix;
            foreach (KeyValuePair<string, GrowMesh> kind in RibbonPieces(grid))
            {
                GrowMesh mesh = Transformed(kind.Value, toLocal);
                Mesh asset = ToMesh(mesh, WallName("Ribbon", kind.Key), out _);
                // A piece that yields no mesh is skipped and its triangles are not counted.
                if (asset == null)
                {
                    continue;
                }
                triangles += mesh.Triangles;
                built.Add(Lay(WallName("Ribbon", kind.Key), asset, parent, style));
            }
            return built;
        }

        /// <summary>Keeps a grown reel's ledge ledger until the ledges are dressed.</summary>
        internal static void KeepLedges(ChainInstance place, StairLedges ledges)
        {
            // A later call for the same place.Index replaces the earlier ledger.
            if (place != null && ledges != null)
            {
                Ledges[place.Index] = ledges;
            }
        }

        /// <summary>Dresses the kept ledges of this instance once, under the stair decor
        /// holder.</summary>
        internal static int DressLedges(ChainInstance place, Transform under)
        {
            StairLedges ledges;
            if (place == null || place.Root == null || under == null
                || !Ledges.TryGetValue(place.Index, out ledges))
            {
                return 0;
            }
            // A second call must not dress the reel twice.
            Ledges.Remove(place.Index);
            // The three-argument overload does the dressing with the stair holder and fill names.
            return DressLedges(place, under, ledges,
                "TFA_StairDecor", "stair ledge ");
        }

        /// <summary>Fills every ledge of the ledger with decor under its own holder and fill
        /// names. A ledge with an empty box or a stretch under 1 m is skipped.</summary>
        internal static int DressLedges(ChainInstance place, Transform under,
            StairLedges ledges, string holderName, string fillName)
        {
            if (place == null || place.Root == null || under == null || ledges == null)
            {
                return 0;
            }
            // The holder is created before any ledge is checked, so a ledger with no usable ledge
            // still leaves an empty holder.
            GameObject holder = new GameObject(holderName);
            holder.transform.SetParent(under, false);
            holder.transform.SetAsLastSibling();
            if (place.Down)
            {
                // A descending place swaps in the turned ledger.
                ledges = Posed(ledges, place.Root.transform.position);
            }
            // Shift carries the ledger's positions from where the root stood when they were
            // recorded to where it stands now; after Posed it is zero.
            Vector3 shift = place.Root.transform.position - ledges.RootAtHook;
            int dressed = 0;
            for (int step = 1; step <= ledges.Plan.Steps; step++)
            {
                // Copied into a local so each lambda captures its own flight and not the loop
                // variable.
                int ledge = step;
                Rect box = ledges.Box[ledge];
                if (box.width <= 0f || ledges.To[ledge] - ledges.From[ledge] < 1f)
                {
                    continue;
                }
                GameObject piece = new GameObject("Ledge "
                    + ledge.ToString(CultureInfo.InvariantCulture));
                piece.transform.SetParent(holder.transform, false);
                FinalAscentLipDecor.FillSurface surface = new FinalAscentLipDecor.FillSurface
                {
                    Name = fillName + ledge.ToString(CultureInfo.InvariantCulture),
                    Place = place,
                    From = place,
                    Shift = shift,
                    XMin = box.xMin,
                    XMax = box.xMax,
                    ZMin = box.yMin,
                    ZMax = box.yMax,
                    Height = (x, z) => ledges.Height(ledge, x, z),
                    Free = (x, z, radius) => ledges.Free(ledge, x, z, radius),
                    Holder = piece.transform,
                };
                FinalAscentLipDecor.Fill(surface);
                dressed++;
            }
            return dressed;
        }

        /// <summary>Rounds to the nearest sixteenth.</summary>
        internal static float Round16(float value)
        {
            // E.g. 1.03 becomes 16.48·, rounded to 16, giving 1.0.
            return Mathf.Round(value * 16f) / 16f;
        }

        /// <summary>The band split of one gap, or null for no gap. Without bounds the gap is
        /// cut into even bands of at most 100 m; with bounds, at the given levels. Each band
        /// gets a shift rounded to sixteenths (measured against `source` when it is set) and
        /// a share of the count at the rate rho.</summary>
        internal static WindowSplit WindowPlan(float cut, float dH, float below, float rho, int count,
            float source = float.NaN, float[] bounds = null)
        {
            // A gap with no positive height gives null.
            if (!(dH > 0f))
            {
                return null;
            }
            // With bounds, one band per interval between them; otherwise as many bands as started
            // 100 m of gap, e.g. 250 gives 3 bands of 83.33.
            int n = (bounds != null && bounds.Length > 1)
                ? bounds.Length - 1
                : Mathf.CeilToInt(dH / 100f);
            float natural = dH / n;
            WindowSplit plan = new WindowSplit
            {
                Original = Mathf.RoundToInt(count * below),
                Top = Mathf.RoundToInt(count * (1f - below)),
                Pitch = natural,
            };
            // Band counts are differences of rounded cumulative totals, so they add up to the
            // rounded total. E.g. 3 bands of 83.33 at rho 0.1 give 8, 17 − 8 = 9 and 25 − 17 = 8,
            // summing to 25.
            float narrower = rho * natural;
            float prev = cut;
            for (int i = 1; i <= n; i++)
            {
                float bottom = prev;
                // The last band ends at the gap's top exactly.
                float top = (i == n) ? cut + dH
                    : (bounds != null) ? cut + bounds[i] : cut + i * natural;
                float edge = (bounds != null)
                    ? 0.5f * (bounds[i - 1] + (i == n ? dH : bounds[i]))
                    : (i - 0.5f) * natural;
                // Without source the shift is the band middle measured from the cut; with source
                // it is the band's absolute middle minus source.
                float shift = float.IsNaN(source)
                    ? Round16(edge)
                    : Round16((prev + top) * 0.5f - source);
                int riding = (bounds != null)
                    ? Mathf.RoundToInt(rho * (top - cut)) - Mathf.RoundToInt(rho * (prev - cut))
                    : Mathf.RoundToInt(narrower * i) - Mathf.RoundToInt(narrower * (i - 1));
                plan.Bands.Add(new BandTile
                {
                    Index = i,
                    Shift = shift,
                    Min = prev,
                    Max = top,
                    Count = riding,
                });
                prev = top;
            }
            return plan;
        }


        /// <summary>Stacks whole laps of the pitch over the gap, each with the full count;
        /// the top lap takes its share of the count.</summary>
        internal static List<LineTile> StackPlan(float pitch, float delta, int count)
        {
            List<LineTile> bands = new List<LineTile>();
            if (!(delta > 0f) || !(pitch > 0f))
            {
                return bands;
            }
            // laps counts started pitches and lap is what is left for the top one. E.g. delta 230
            // with pitch 100 gives laps 3 and lap 30.
            int laps = Mathf.CeilToInt(delta / pitch);
            float lap = delta - (laps - 1) * pitch;
            // A top lap under a quarter pitch merges into the lap below it.
            bool combined = laps > 1 && lap < 0.25f * pitch;
            int last = combined ? laps - 2 : laps - 1;
            // Whole laps i take shift i·pitch and the full count.
            for (int i = 1; i <= last; i++)
            {
                bands.Add(new LineTile
                {
                    Index = i,
                    Shift = Round16(i * pitch),
                    Share = 1f,
                    Count = count,
                });
            }
            if (combined)
            {
                float share = (pitch + lap) / pitch;
                bands.Add(new LineTile
                {
                    Index = laps - 1,
                    Shift = Round16((laps - 1) * pitch + lap * 0.5f),
                    Share = share,
                    Count = Mathf.RoundToInt(count * share),
                });
            }
            else
            {
                // Unmerged top lap: in the 230 example it gets index 3, share 0.3 and shift 200 +
                // 65 = 265.
                float share = lap / pitch;
                bands.Add(new LineTile
                {
                    Index = laps,
                    Shift = Round16((laps - 1) * pitch + (pitch + lap) * 0.5f),
                    Share = share,
                    Count = Mathf.RoundToInt(count * share),
                });
            }
            return bands;
        }

        /// <summary>A single tile for a span shortened by the cut: shifted down by half the
        /// cut, with the remaining share of the count.</summary>
        internal static LineTile FieldShrinkPlan(float a, float b, float cut, int count)
        {
            float span = b - a;
            // share is the part of the span left after the cut; a span that is not positive keeps
            // the full share. E.g. span 40 with cut 10 gives share 0.75 and shift −5.
            float share = span > 0f ? Mathf.Clamp01((span - cut) / span) : 1f;
            return new LineTile
            {
                Index = 0,
                Shift = Round16(-cut * 0.5f),
                Share = share,
                Count = Mathf.RoundToInt(count * share),
            };
        }

        /// <summary>Fills the gap with copies of the span a..b, as many as it takes so none is
        /// longer than the span, meeting without overlap; counts are split so they add up.</summary>
        internal static List<LineTile> FieldPlan(float a, float b, float delta, int count)
        {
            List<LineTile> tiles = new List<LineTile>();
            float span = b - a;
            if (!(delta > 0f) || !(span > 0f))
            {
                return tiles;
            }
            // n copies of pitch delta/n fill the gap, so no pitch exceeds the span; e.g. span 40
            // over delta 80 gives 2 copies of pitch 40 and share 1.
            int n = Mathf.CeilToInt(delta / span);
            float pitch = delta / n;
            float share = pitch / span;
            float middle = (a + b) * 0.5f;
            for (int i = 1; i <= n; i++)
            {
                tiles.Add(new LineTile
                {
                    Index = i,
                    Shift = Round16(b - middle + (i - 0.5f) * pitch),
                    Share = share,
                    Count = Mathf.RoundToInt(count * share * i)
                        - Mathf.RoundToInt(count * share * (i - 1)),
                });
            }
            return tiles;
        }

        /// <summary>Clears the grow engines' state.</summary>
        internal static void ResetEngines()
        {
            // Clearing Ledges also drops any ledger kept but not yet dressed.
            Families.Clear();
            TilesMade.Clear();
            Leans.Clear();
            Colliders.Clear();
            _grownPlan = null;
            Grown.Clear();
            TilesOf.Clear();
            OriginalOf.Clear();
            CalderaTiles.Clear();
            GloomFloors.Clear();
            Ledges.Clear();
            AlpineLedgesMore.Clear();
            RestReset();
            FinalAscentTowerStackerPatch.ForgetGrown();
        }

        /// <summary>Tiles built for this instance (table keys are place.Index).</summary>
        internal static int TileCountOf(ChainInstance place)
        {
            // Zero for a null place or one with no recorded tiles.
            return place != null && TilesMade.TryGetValue(place.Index, out int count) ? count : 0;
        }

        /// <summary>The lean and base height recorded for a spawner, if any.</summary>
        internal static bool LeanOf(Transform spawner, out float lean, out float baseY)
        {
            // The stored Vector2 holds the lean in x and the base height in y; without an entry
            // both outs are 0 and the result is false.
            if (Leans.Count == 0 || spawner == null || !Leans.TryGetValue(spawner, out Vector2 value))
            {
                lean = 0f;
                baseY = 0f;
                return false;
            }
            lean = value.x;
            baseY = value.y;
            return true;
        }

        internal static bool AnyLean
        {
            get { return Leans.Count > 0; }
        }

        /// <summary>
        /// Created on first use and kept inactive, so objects parented under it stay inactive in
        /// the hierarchy; a destroyed cradle compares equal to null in Unity and is made again.
        /// </summary>
        private static Transform Cradle()
        {
            if (_cradle == null)
            {
                _cradle = new GameObject("FA_GrowCradle");
                _cradle.SetActive(false);
            }
            return _cradle.transform;
        }
    }
}
