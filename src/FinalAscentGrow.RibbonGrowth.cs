/*
 * Grows terrain pieces upward. It stretches the Alpine storm box to a grown rim, reports how far a
 * grown Alpine lifted the ground near a point, and cuts a mesh at a horizontal plane. ClipCore
 * splits a mesh into low and high pieces and can append two crossing points for every triangle it
 * splits; ChainCore reads such a list as consecutive pairs and links the pairs into lines.
 * RibbonCore raises a noisy vertical grid of height dH from one line, and RibbonPieces turns that
 * grid into mesh patches plus seams that stitch it back to the line. Stations are distances along
 * the line measured in x and z only; RibbonCore builds them and DenseAt and SeamRange read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Stretches the Alpine storm box upward so its top follows the grown rim;
        /// its foot and x/z stay where they are.
        /// </summary>
        internal static void AlpineStretchStorm(ChainInstance place, Transform root, float dH)
        {
            // The box is looked up by path under root; if the path or its WindChillZone is
            // missing, the method logs a warning and returns without changing anything.
            Transform outer = root.Find(AlpineStormPath);
            WindChillZone storm = outer != null ? outer.GetComponent<WindChillZone>() : null;
            if (storm == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Alpine slot {place.Index + 1}: '{AlpineStormPath}' not found - storm left as it is (PEAK update?).");
                return;
            }
            // Foot and top are heights relative to root: the box centre plus or minus its
            // half-height. Example: box centre y 900, root y 100, extents.y 50 gives 750 and 850.
            float lowY = outer.position.y - root.position.y - storm.windZoneBounds.extents.y;
            float highY = outer.position.y - root.position.y + storm.windZoneBounds.extents.y;

            // A stretch of zero, for example when dH is 0, returns without touching the box or
            // writing the log line.
            float stretch = Round16(AlpineStormRise(highY, dH));
            if (stretch == 0f)
            {
                return;
            }

            // Snapshot the children before stretching.
            List<Transform> boxes = new List<Transform>();
            foreach (Transform box in outer)
            {
                boxes.Add(box);
            }
            StretchZone(outer, Vector3.up, stretch, boxes.ToArray());
            // Format item 2 appears on both sides of the arrow because the foot stays at lowY
            // while only the top moves to highY + stretch.
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Grow Alpine slot {1}: storm y {2:0.0}-{3:0.0} -> {2:0.0}-{4:0.0} (foot and x/z kept, top follows the rim).",
                Tag, place.Index + 1, lowY, highY, highY + stretch));
        }

        /// <summary>How far a grown Alpine lifted the ground near this point; 0 elsewhere
        /// or outside a chain build.</summary>
        internal static float AvalancheDepth(Vector3 source)
        {
            if (!FinalAscentBuilder.ChainBuild)
            {
                return 0f;
            }
            // The first Alpine instance that matches wins, so if two camps overlapped only the
            // earlier instance's lift would be returned.
            foreach (ChainInstance place in FinalAscentChain.Instances)
            {
                // Only Alpines that actually grew upward and still have a root are checked.
                if (place.Kind != ChainKind.Alpine || place.Grow.y <= 0f || place.Root == null)
                {
                    continue;
                }
                // The offset is measured from the camp point, which is the root position shifted
                // by AlpineCampAt and by Back(place).
                Vector3 at = source - (place.Root.transform.position + AlpineCampAt + Back(place));
                // The test region is a cylinder of radius 200 around the camp with a half-height
                // of 200. Example: an offset of (150, 0, 150) gives 45000 against 40000, so the
                // point is outside.
                if (at.x * at.x + at.z * at.z <= 200f * 200f && Mathf.Abs(at.y) <= 200f)
                {
                    return place.Grow.y;
                }
            }
            return 0f;
        }

        /// <summary>Offline check of the storm stretch at each planned Alpine size.</summary>
        internal static List<string> AlpineStormSelfTest()
        {
            List<string> results = new List<string>();
            bool all = true;
            string trail = "";
            // A fixed rim height is used for every size, so each check depends only on the planned
            // rise.
            const float rim = 787f;
            foreach (int size in new[] { 50, GiantFrom, 300, RestFrom, 500 })
            {
                // Sizes that have no planned growth entry are skipped and leave no mark in the
                // trail.
                if (!PlanOf(ChainKind.Alpine).Growth.TryGetValue(size, out Vector3 rise))
                {
                    continue;
                }
                float grow = AlpineStormRise(rim, rise.y);
                // At every planned size the stretch must equal the planned vertical rise to within
                // 1e-3.
                all &= Mathf.Abs(grow - rise.y) < 1e-3f;
                trail += string.Format(CultureInfo.InvariantCulture, " A*{0} {1:0.0}", size, rim + grow);
            }
            // These three inputs must produce no stretch at all.
            all &= AlpineStormRise(650f, 400f) == 0f
                && AlpineStormRise(MesaBandLow, -198.5f) == 0f
                && AlpineStormRise(rim, 0f) == 0f;
            // A sinking case must leave the top strictly between AlpineBandLow and 555.01.
            float sunk = AlpineStormRise(700f, -198.5f) + 700f;
            all &= sunk > AlpineBandLow && sunk < 555.01f;
            // One result line is produced: "ok" or "FAIL", followed by the resulting top height at
            // each checked size.
            results.Add((all ? "ok   " : "FAIL ") + "Alpine storm: top follows the rim at every size, foot and lower boxes stay ->" + trail);
            return results;
        }

        /// <summary>
        /// A fingerprint of a contour: its line and segment counts and the main line's points.
        /// </summary>
        internal static uint PrintOf(Contour contour)
        {
            // Only x and z of the main line's points go into the fingerprint. Two contours that
            // differ only in height or in their other lines' points print the same when their
            // counts match.
            List<object> parts = new List<object> { contour.Lines.Count, contour.Segments };
            // A contour with no main line is printed from its counts alone.
            if (contour.Main != null)
            {
                parts.Add(contour.Main.Count);
                foreach (CutPoint cut in contour.Main)
                {
                    parts.Add(cut.P.x);
                    parts.Add(cut.P.z);
                }
            }
            return Print(parts.ToArray());
        }



        // ---------------------------------------------------------------- cutting

        internal static bool ClipCore(GrowMesh src, Matrix4x4 toWorld, float planeY, out GrowMesh low, out GrowMesh high, List<CutPoint> cuts)
        {
            // Both outputs stay null whenever the method returns false.
            low = null;
            high = null;
            int count = src.V.Length;
            Vector3[] world = new Vector3[count];
            bool[] above = new bool[count];
            bool needLow = false;
            bool needHigh = false;
            for (int i = 0; i < count; i++)
            {
                // Each vertex is moved to world space once and shared by every triangle. The test
                // is strictly greater, so a vertex lying exactly on the plane counts as low.
                world[i] = toWorld.MultiplyPoint3x4(src.V[i]);
                above[i] = world[i].y > planeY;
            }
            // Sides are decided only from vertices that some submesh actually uses, so
            // unreferenced vertices cannot force a cut.
            foreach (int[] sub in src.Sub)
            {
                foreach (int i in sub)
                {
                    if (above[i])
                    {
                        needHigh = true;
                    }
                    else
                    {
                        needLow = true;
                    }
                }
            }
            // When every used vertex is on one side there is nothing to cut; the method returns
            // false and builds no pieces.
            if (!needLow || !needHigh)
            {
                return false;
            }

            Piece pieceLow = new Piece(src, count);
            Piece pieceHigh = new Piece(src, count);
            // This cache lives for a single call and is shared through CutOf, so an edge crossed
            // by two triangles yields one Cut object that both pieces use.
            Dictionary<long, Cut> cutCache = new Dictionary<long, Cut>();

            foreach (int[] sub in src.Sub)
            {
                pieceLow.BeginSub();
                pieceHigh.BeginSub();
                // Triangles are read as index triples; any trailing one or two indices in a
                // submesh are ignored.
                for (int t = 0; t + 2 < sub.Length; t += 3)
                {
                    int ia = sub[t];
                    int ib = sub[t + 1];
                    int ic = sub[t + 2];
                    // The result is the number of corners above the plane: 0 sends the triangle
                    // whole to the low piece and 3 sends it whole to the high piece.
                    int loneCount = (above[ia] ? 1 : 0) + (above[ib] ? 1 : 0) + (above[ic] ? 1 : 0);
                    if (loneCount == 0)
                    {
                        pieceLow.Tri(ia, ib, ic);
                        continue;
                    }
                    if (loneCount == 3)
                    {
                        pieceHigh.Tri(ia, ib, ic);
                        continue;
                    }

                    // One corner alone on a side - cut across it, apex kept in its own piece.
                    bool loneIsHigh = loneCount == 1;
                    // With one corner above, that corner is the lone one and goes high; with two
                    // above, the single low corner is lone. The rotations (ib, ic, ia) and (ic,
                    // ia, ib) keep the triangle's winding. Example: above = F, T, F gives apex ib,
                    // left ic, right ia.
                    int apex = ia;
                    int left = ib;
                    int right = ic;
                    if (above[ib] == loneIsHigh && above[ia] != loneIsHigh)
                    {
                        apex = ib;
                        left = ic;
                        right = ia;
                    }
                    else if (above[ic] == loneIsHigh && above[ia] != loneIsHigh)
                    {
                        apex = ic;
                        left = ia;
                        right = ib;
                    }
                    // The plane crosses both edges that leave the apex, and only those.
                    Cut onLeft = CutOf(src, world, apex, left, planeY, cutCache);
                    Cut onRight = CutOf(src, world, apex, right, planeY, cutCache);

                    // The apex side keeps a single triangle made of apex, left cut and right cut.
                    // The other side gets the quad left cut, left, right, right cut, split into
                    // two triangles. Both follow the apex, left, right order, so winding is
                    // preserved.
                    Piece keep = loneIsHigh ? pieceHigh : pieceLow;
                    Piece rest = loneIsHigh ? pieceLow : pieceHigh;
                    int keepApex = keep.Vertex(apex);
                    int keepLeft = keep.Cut(onLeft);
                    int keepRight = keep.Cut(onRight);
                    keep.Raw(keepApex, keepLeft, keepRight);

                    int restLeft = rest.Cut(onLeft);
                    int restOuterLeft = rest.Vertex(left);
                    int restOuterRight = rest.Vertex(right);
                    int restRight = rest.Cut(onRight);
                    rest.Raw(restLeft, restOuterLeft, restOuterRight);
                    rest.Raw(restLeft, restOuterRight, restRight);
                    // Two points are appended per split triangle, left cut then right cut, so the
                    // list reads as segments. A crossing on an edge shared by two split triangles
                    // shows up in both of their pairs, which is how ChainCore links them.
                    if (cuts != null)
                    {
                        cuts.Add(onLeft.Point(toWorld));
                        cuts.Add(onRight.Point(toWorld));
                    }
                }
            }
            low = pieceLow.Done();
            high = pieceHigh.Done();
            return true;
        }



        /// <summary>One cut per edge, no matter how many triangles share it, so both
        /// pieces get the same point.</summary>
        private static Cut CutOf(GrowMesh src, Vector3[] world, int i, int j, float planeY, Dictionary<long, Cut> cache)
        {
            // The key packs the smaller index into the high 32 bits, so edge (i, j) and edge (j,
            // i) share one entry.
            long key = i < j ? ((long)i << 32) | (uint)j : ((long)j << 32) | (uint)i;
            if (cache.TryGetValue(key, out Cut hit))
            {
                return hit;
            }
            // Always from the low end: the same crossing, to the bit, whichever way round.
            int low = i;
            int high = j;
            // Before gives a fixed order by y, then x, then z, so the interpolation always starts
            // from the same end no matter which triangle asks first.
            if (Before(world[j], world[i]))
            {
                low = j;
                high = i;
            }
            Vector3 a = world[low];
            Vector3 b = world[high];
            // Here a.y <= b.y and one end is strictly above planeY while the other is not, so b.y
            // > a.y and u falls in 0..1. Example: a.y 10, b.y 30, plane 15 gives u = 0.25.
            float u = (planeY - a.y) / (b.y - a.y);
            Cut made = new Cut
            {
                Key = key,
                World = new Vector3(a.x + u * (b.x - a.x), planeY, a.z + u * (b.z - a.z)),
                V = Vector3.LerpUnclamped(src.V[low], src.V[high], u)
            };
            if (src.N != null)
            {
                Vector3 n = Vector3.LerpUnclamped(src.N[low], src.N[high], u);
                // If the blended normal cancels to zero, the low end's normal is used instead.
                made.N = n.sqrMagnitude > 0f ? n.normalized : src.N[low];
            }
            if (src.T != null)
            {
                Vector3 d = Vector3.LerpUnclamped(src.T[low], src.T[high], u);
                d = d.sqrMagnitude > 0f ? d.normalized : (Vector3)src.T[low];
                // The blended tangent direction is normalised, but w, its handedness sign, is
                // copied from the low end rather than blended.
                made.T = new Vector4(d.x, d.y, d.z, src.T[low].w);
            }
            if (src.C != null)
            {
                made.C = Color.LerpUnclamped(src.C[low], src.C[high], u);
            }
            if (src.U != null)
            {
                made.U = Vector2.LerpUnclamped(src.U[low], src.U[high], u);
            }
            cache[key] = made;
            return made;
        }

        /// <summary>
        /// Two identical points compare false both ways, and in that case CutOf keeps i as the low
        /// end.
        /// </summary>
        private static bool Before(Vector3 a, Vector3 b)
        {
            if (a.y != b.y)
            {
                return a.y < b.y;
            }
            if (a.x != b.x)
            {
                return a.x < b.x;
            }
            return a.z < b.z;
        }



        // ---------------------------------------------------------------- lines

        /// <summary>
        /// Links the cut pairs into lines by their shared endpoints, found through a grid of
        /// tol-sized cells, and lists the lines longest first.
        /// </summary>
        internal static Contour ChainCore(List<CutPoint> pairs, float planeY, float tol)
        {
            // Segments counts complete pairs; an odd trailing point is ignored.
            Contour contour = new Contour { Plane = planeY, Segments = pairs.Count / 2 };
            int count = pairs.Count / 2;
            Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
            // Every endpoint is bucketed into a tol-sized x/z cell so Match only needs to scan
            // nearby cells.
            for (int i = 0; i < count * 2; i++)
            {
                long key = CellOf(pairs[i].P, tol);
                if (!cells.TryGetValue(key, out List<int> list))
                {
                    list = new List<int>();
                    cells[key] = list;
                }
                list.Add(i);
            }
            // used is indexed by segment; endpoint index e belongs to segment e / 2.
            bool[] used = new bool[count];
            // Each line with its length, for the longest-first order below.
            List<KeyValuePair<float, List<CutPoint>>> lines = new List<KeyValuePair<float, List<CutPoint>>>();
            for (int start = 0; start < count; start++)
            {
                if (used[start])
                {
                    continue;
                }
                // Each segment not yet claimed starts a new line seeded with its two endpoints.
                used[start] = true;
                List<CutPoint> line = new List<CutPoint> { pairs[2 * start], pairs[2 * start + 1] };
                // Pass 0 extends the line from its tail and pass 1 from its head. A closed loop
                // ends on its own, because its starting segment is already marked used.
                for (int dir = 0; dir < 2; dir++)
                {
                    while (true)
                    {
                        CutPoint tip = dir == 0 ? line[line.Count - 1] : line[0];
                        int next = Match(tip.P, pairs, cells, used, tol);
                        if (next < 0)
                        {
                            break;
                        }
                        // The matched endpoint's partner, found by flipping the lowest bit,
                        // becomes the new tip. Example: next = 7 belongs to segment 3, and its
                        // partner is endpoint 6.
                        used[next / 2] = true;
                        CutPoint other = pairs[next ^ 1];
                        if (dir == 0)
                        {
                            line.Add(other);
                        }
                        else
                        {
                            line.Insert(0, other);
                        }
                    }
                }
                lines.Add(new KeyValuePair<float, List<CutPoint>>(LengthOf(line), line));
            }
            List<int> order = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                order.Add(i);
            }
            // Lines are sorted longest first; equal lengths keep the order they were built in, so
            // the result does not depend on the sort algorithm.
            order.Sort((x, y) => { int c = lines[y].Key.CompareTo(lines[x].Key); return c != 0 ? c : x.CompareTo(y); });
            foreach (int i in order)
            {
                contour.Lines.Add(lines[i].Value);
            }
            return contour;
        }

        private static long CellOf(Vector3 p, float tol)
        {
            // Floor keeps negative coordinates in the correct cell, so -0.5 / 1 maps to cell -1,
            // not 0. cx is shifted into the high 32 bits and cz is masked into the low 32 bits.
            long cx = (long)Math.Floor(p.x / tol);
            long cz = (long)Math.Floor(p.z / tol);
            return (cx << 32) ^ (cz & 0xffffffffL);
        }

        private static int Match(Vector3 p, List<CutPoint> pairs, Dictionary<long, List<int>> cells, bool[] used, float tol)
        {
            // This key formula must stay identical to CellOf, or matches will be looked up in the
            // wrong buckets.
            long cx = (long)Math.Floor(p.x / tol);
            long cz = (long)Math.Floor(p.z / tol);
            int best = -1;
            // Cells are exactly tol wide, so any point within tol of p lies in p's cell or one of
            // its eight neighbours.
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dz = -1; dz <= 1; dz++)
                {
                    if (!cells.TryGetValue(((cx + dx) << 32) ^ ((cz + dz) & 0xffffffffL), out List<int> list))
                    {
                        continue;
                    }
                    foreach (int i in list)
                    {
                        if (used[i / 2])
                        {
                            continue;
                        }
                        // Only a lower endpoint index can replace the current best, so the match
                        // does not depend on cell or dictionary order.
                        if (best >= 0 && i >= best)
                        {
                            continue;
                        }
                        Vector3 q = pairs[i].P;
                        float ex = q.x - p.x;
                        float ez = q.z - p.z;
                        // Distance is measured in x and z only; height differences between
                        // endpoints are ignored.
                        if (ex * ex + ez * ez <= tol * tol)
                        {
                            best = i;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Produces a "row,column" label with invariant digits.
        /// </summary>
        private static string Label(int r, int c)
        {
            return r.ToString(CultureInfo.InvariantCulture) + "," + c.ToString(CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- ribbon growth

        internal static RibbonGrid RibbonCore(List<CutPoint> line, float dH, RibbonStyle style, uint salt)
        {
            // Writing the test as !(dH > 0f) also rejects a NaN rise. A null line, or one with
            // fewer than two points, also gives null.
            if (!(dH > 0f) || line == null || line.Count < 2)
            {
                return null;
            }
            style = style ?? new RibbonStyle();
            int n = line.Count;
            // dense[i] is the station of point i, the running x/z length. Example: points at
            // (0,0), (3,4) and (3,10) give 0, 5 and 11.
            float[] dense = new float[n];
            for (int i = 1; i < n; i++)
            {
                float dx = line[i].P.x - line[i - 1].P.x;
                float dz = line[i].P.z - line[i - 1].P.z;
                dense[i] = dense[i - 1] + Mathf.Sqrt(dx * dx + dz * dz);
            }
            float length = dense[n - 1];
            // Columns are at least Column apart, with at least one column span. Rows have at least
            // two spans, so there is always an interior row. Example: length 11 with Column 4
            // gives 3 column spans and 4 columns.
            int cols = Mathf.Max(1, Mathf.CeilToInt(length / style.Column));
            int rows = Mathf.Max(2, Mathf.CeilToInt(dH / style.Row));

            // 'Up' is +Y and a column's 'out' is the cut normal flattened to horizontal, or the
            // tangent's perpendicular where that vanishes.
            RibbonGrid grid = new RibbonGrid
            {
                Bottom = line,
                DenseS = dense,
                Rise = dH,
                S = new float[cols + 1],
                Rows = rows,
                P = new Vector3[cols + 1, rows + 1],
                N = new Vector3[cols + 1, rows + 1],
                Out = new Vector3[cols + 1],
                Col = new Color[cols + 1],
                Uv = new Vector2[cols + 1]
            };
            for (int c = 0; c <= cols; c++)
            {
                // The last column is pinned to the exact length so rounding cannot leave it short
                // of the line's end.
                float s = c == cols ? length : length * c / cols;
                grid.S[c] = s;
                CutPoint at = DenseAt(line, dense, s, out Vector3 tangent);
                grid.Col[c] = at.C;
                grid.Uv[c] = at.U;
                Vector3 outward = new Vector3(at.N.x, 0f, at.N.z);
                if (outward.sqrMagnitude < 1e-8f)
                {
                    // The fallback direction is the tangent turned 90 degrees in the horizontal
                    // plane; a zero tangent falls through to Vector3.forward below.
                    outward = new Vector3(-tangent.z, 0f, tangent.x);
                }
                grid.Out[c] = outward.sqrMagnitude > 0f ? outward.normalized : Vector3.forward;
                for (int r = 0; r <= rows; r++)
                {
                    // Heights are spread evenly, and the top row is pinned to exactly dH.
                    float v = r == rows ? dH : r * (dH / rows);
                    Vector3 p = new Vector3(at.P.x, at.P.y + v, at.P.z);
                    // The foot and top rows stay exactly on the line and on the line raised by dH;
                    // only interior rows are displaced. This is what lets Zip stitch them to the
                    // unshifted line.
                    if (r > 0 && r < rows)
                    {
                        // The argument is the distance to the nearer of foot and top, measured in
                        // Ramp units, so the displacement shrinks toward both ends.
                        float env = FinalAscentExitLip.Smooth(Mathf.Min(v, dH - v) / style.Ramp);
                        if (style.Drift > 0f)
                        {
                            // The point is resampled at a station that wanders along the line,
                            // its height kept.
                            CutPoint drifted = DenseAt(line, dense, Wander(style, s, v, length, env, salt), out Vector3 at2);
                            p = new Vector3(drifted.P.x, drifted.P.y + v, drifted.P.z);
                        }
                        // Relief is sampled at the column's own station even when the point itself
                        // was drifted.
                        float relief = Relief(style, s, v, salt);
                        float shift = style.Amplitude * env * relief;
                        if (style.Serac > 0f)
                        {
                            // Ice ledges add on top of the relief.
                            shift += SeracAt(style, s, v, dH, salt) * env;
                        }
                        // The push is horizontal, along the column's outward direction.
                        p += grid.Out[c] * shift;
                        p = FinalAscentExitLip.Snap(p);
                    }
                    grid.P[c, r] = p;
                }
            }
            // With Horizontal set, every point in a column shares that column's flat outward
            // normal.
            if (style.Horizontal)
            {
                for (int c = 0; c <= cols; c++)
                {
                    for (int r = 0; r <= rows; r++)
                    {
                        grid.N[c, r] = grid.Out[c];
                    }
                }
            }
            else
            {
                for (int c = 0; c <= cols; c++)
                {
                    for (int r = 0; r <= rows; r++)
                    {
                        // Neighbours are central differences, clamped to one-sided differences at
                        // the grid edges.
                        Vector3 du = grid.P[Mathf.Min(c + 1, cols), r] - grid.P[Mathf.Max(c - 1, 0), r];
                        Vector3 dv = grid.P[c, Mathf.Min(r + 1, rows)] - grid.P[c, Mathf.Max(r - 1, 0)];
                        Vector3 nv = Vector3.Cross(dv, du);
                        // The cross product is flipped when needed so the normal always points to
                        // the column's outward side; a zero result falls back to the outward
                        // direction.
                        if (Vector3.Dot(nv, grid.Out[c]) < 0f)
                        {
                            nv = -nv;
                        }
                        grid.N[c, r] = nv.sqrMagnitude > 0f ? nv.normalized : grid.Out[c];
                    }
                }
            }
            // A per-point colour grid is built only when colour drift or jitter is on; otherwise
            // GridPatch and Zip use each column's line colour.
            if (style.ColourDrift > 0f || style.ColourJitter > 0f)
            {
                GreenRange(line, out float gLow, out float gHigh);
                grid.Colour = new Color[cols + 1, rows + 1];
                for (int c = 0; c <= cols; c++)
                {
                    for (int r = 0; r <= rows; r++)
                    {
                        float v = r == rows ? dH : r * (dH / rows);
                        float env = FinalAscentExitLip.Smooth(Mathf.Min(v, dH - v) / style.Ramp);
                        grid.Colour[c, r] = RibbonColour(line, dense, grid.S[c], grid.P[c, r], env, style, gLow, gHigh);
                    }
                }
            }
            return grid;
        }

        internal static void GreenRange(List<CutPoint> line, out float low, out float high)
        {
            // An empty line leaves low above high, and both are then reset to 1.
            low = float.MaxValue;
            high = float.MinValue;
            foreach (CutPoint q in line)
            {
                low = Mathf.Min(low, q.C.g);
                high = Mathf.Max(high, q.C.g);
            }
            if (low > high)
            {
                low = high = 1f;
            }
        }

        internal static float LengthOf(List<CutPoint> line)
        {
            float length = 0f;
            // A null line, or one with fewer than two points, has length 0. Height is ignored,
            // matching the stations built in RibbonCore.
            for (int i = 0; line != null && i + 1 < line.Count; i++)
            {
                float dx = line[i + 1].P.x - line[i].P.x;
                float dz = line[i + 1].P.z - line[i].P.z;
                length += Mathf.Sqrt(dx * dx + dz * dz);
            }
            return length;
        }

        /// <summary>
        /// The colour at a ribbon point: the line's colour at a station drifted by world noise,
        /// with green jittered within the line's own range.
        /// </summary>
        internal static Color RibbonColour(List<CutPoint> line, float[] dense, float s, Vector3 world, float env, RibbonStyle style, float gLow, float gHigh)
        {
            uint colourSalt = style.ColourSeed ^ ColourSalt;
            // A wave of 0 or less falls back to 40.
            float wave = style.ColourWave > 0f ? style.ColourWave : 40f;
            // Signed and scaled by the same ramp that scales the relief, so it fades out
            // at the foot and the top.
            float drift = (WorldNoise(world, wave, colourSalt) * 2f - 1f) * style.ColourDrift * env;
            // The drifted station is clamped to the line, so colour is always taken from a real
            // point on it.
            Color roll = DenseAt(line, dense, Mathf.Clamp(s + drift, 0f, dense[dense.Length - 1]), out Vector3 where).C;

            // Fine signed noise on the same ramp, clamped to the line's green range.
            float fine = (WorldNoise(world, wave * 0.4f, colourSalt ^ 11103u) * 2f - 1f) * style.ColourJitter * env;
            // Green can never leave the range of greens that already exist on the line.
            roll.g = Mathf.Clamp(roll.g + fine, gLow, gHigh);

            return roll;
        }

        /// <summary>World-space noise in 0..1: the average of two samples, one over x and one over z, both against height.</summary>
        internal static float WorldNoise(Vector3 p, float wave, uint seed)
        {
            // Height is scaled by wave times RestPondDip. The second sample is offset by 0.5 and
            // uses another seed so the two patterns do not line up.
            float a = FinalAscentSummitScree.Noise(p.x / wave, p.y / (wave * RestPondDip), seed);
            float b = FinalAscentSummitScree.Noise(p.z / wave + 0.5f, p.y / (wave * RestPondDip) + 0.5f, seed ^ 5369127u);
            return (a + b) * 0.5f;
        }

        /// <summary>A station moved by signed noise, clamped to the line.</summary>
        internal static float Wander(RibbonStyle style, float s, float v, float length, float env, uint salt)
        {
            // The noise is mapped to signed and scaled by Drift, then scaled by the same ramp as
            // the relief and clamped to 0..length.
            float d = (FinalAscentSummitScree.Noise(s / style.DriftWave, v / style.DriftRise, salt ^ WanderSalt) * 2f - 1f) * style.Drift;
            return Mathf.Clamp(s + d * env, 0f, length);
        }

        internal static float Relief(RibbonStyle style, float s, float v, uint salt)
        {
            // A WaveRise of 0 or less means vertical features use the same scale as along the
            // line.
            float rise = style.WaveRise > 0f ? style.WaveRise : style.Wave;
            float r = FinalAscentSummitScree.Noise(s / style.Wave, v / rise, salt) * 2f - 1f;
            if (style.Octave > 0f)
            {
                // The optional second octave uses 0.37 of both scales and a different seed,
                // weighted by Octave.
                float wave = style.Wave * 0.37f;
                float wr = rise * 0.37f;
                r += style.Octave * (FinalAscentSummitScree.Noise(s / wave, v / wr, salt ^ OctaveSalt) * 2f - 1f);
            }
            return r;
        }



        /// <summary>
        /// How far ice ledges push the face out at station s and height v: up to three ledges
        /// near v, each ramping up below its crest and falling off above it.
        /// </summary>
        internal static float SeracAt(RibbonStyle style, float s, float v, float rise, uint salt)
        {
            // Both tests are written with ! so that NaN settings also turn ledges off.
            if (!(style.Serac > 0f) || !(style.SeracPitch > 0f))
            {
                return 0f;
            }
            // A nonzero SeracSeed pins the ledge pattern regardless of the salt passed in.
            uint key = (style.SeracSeed != 0u ? style.SeracSeed : salt) ^ SeracSalt;
            float depth = 0f;
            // Only three consecutive ledge indices near v are tried. Example: v 100, SeracTop 10,
            // pitch 30 gives (90 / 30 - 1) = 2, so ledges 2, 3 and 4 are tried.
            int first = Mathf.Max(0, Mathf.FloorToInt((v - style.SeracTop) / style.SeracPitch - 1f));
            for (int i = first; i <= first + 2; i++)
            {
                // Ledge i sits near pitch times (i + 0.5), nudged by a per-index random amount.
                float ledge = style.SeracPitch * (i + 0.5f + 0.3f * (StairUnit(key, i, 0) - 0.5f));
                if (ledge < 40f || ledge > rise - 40f)
                {
                    // No ledges within 40 m of either end.
                    continue;
                }

                // The crest wanders up to 7 m either way along the line.
                float ride = ledge + 7f * (FinalAscentSummitScree.Noise(s / KilnRimInner, i * 1.7f + 5f, key) * 2f - 1f);
                // Each ledge's breadth varies along the line.
                float breadth = style.Serac * (0.35f + 0.65f * FinalAscentSummitScree.Noise(s / 55f, i * 3.1f, key ^ 119u));
                // Below the crest, depth rises over SeracRise; above it, depth falls away over
                // SeracTop. Nearby ledges add together.
                if (v >= ride - style.SeracRise && v <= ride)
                {
                    depth += breadth * FinalAscentExitLip.Smooth((v - ride + style.SeracRise) / style.SeracRise);
                }
                else if (v > ride && v < ride + style.SeracTop)
                {
                    depth += breadth * (1f - FinalAscentExitLip.Smooth((v - ride) / style.SeracTop));
                }
            }
            return depth;
        }

        private static CutPoint DenseAt(List<CutPoint> line, float[] dense, float s, out Vector3 tangent)
        {
            // The segment holding s.
            int n = line.Count;
            int i = 0;
            // This is a linear scan. i stops at n - 2, so i + 1 is always valid; stations past the
            // end land on the last segment and clamp to its end point.
            while (i < n - 2 && dense[i + 1] < s)
            {
                i++;
            }
            CutPoint a = line[i];
            CutPoint b = line[i + 1];
            float span = dense[i + 1] - dense[i];
            // A zero-length segment returns its first point.
            float u = span > 0f ? Mathf.Clamp01((s - dense[i]) / span) : 0f;
            // The tangent is the raw segment vector and is not normalised.
            tangent = b.P - a.P;
            // At exact segment ends the stored point is returned unchanged, normal included.
            if (u <= 0f)
            {
                return a;
            }
            if (u >= 1f)
            {
                return b;
            }
            Vector3 n2 = Vector3.LerpUnclamped(a.N, b.N, u);
            return new CutPoint
            {
                P = Vector3.LerpUnclamped(a.P, b.P, u),
                N = n2.sqrMagnitude > 0f ? n2.normalized : a.N,
                C = Color.LerpUnclamped(a.C, b.C, u),
                U = Vector2.LerpUnclamped(a.U, b.U, u)
            };
        }


        /// <summary>
        /// Splits the grid into patches of up to 32 columns by 32 rows, rows 1 to Rows-1 only,
        /// plus a seam at the foot and one at the top of each column window.
        /// </summary>
        internal static List<KeyValuePair<string, GrowMesh>> RibbonPieces(RibbonGrid g)
        {
            List<KeyValuePair<string, GrowMesh>> found = new List<KeyValuePair<string, GrowMesh>>();
            // Column windows and row windows each start 32 apart and reuse their boundary column
            // or row, so neighbouring patches meet. Example: 70 column spans give windows 0-32,
            // 32-64 and 64-70.
            int cols = g.S.Length - 1;
            int rows = g.Rows;
            int c0 = 0;
            int rb = 0;
            while (c0 < cols)
            {
                int c1 = Mathf.Min(c0 + 32, cols);
                int r0 = 1;
                int rc = 0;
                // With only two row spans, r0 = 1 is not below rows - 1, so no patch is made and
                // the seams alone cover the ribbon.
                while (r0 < rows - 1)
                {
                    int r1 = Mathf.Min(r0 + 32, rows - 1);
                    // The label is the row-window index, then the column-window index.
                    found.Add(new KeyValuePair<string, GrowMesh>(Label(rc, rb), GridPatch(g, c0, c1, r0, r1)));
                    r0 += 32;
                    rc++;
                }

                // The foot and top seams of this column window.
                found.Add(new KeyValuePair<string, GrowMesh>("z0," + rb.ToString(CultureInfo.InvariantCulture), Zip(g, c0, c1, false)));
                found.Add(new KeyValuePair<string, GrowMesh>("z1," + rb.ToString(CultureInfo.InvariantCulture), Zip(g, c0, c1, true)));
                c0 += 32;
                rb++;
            }
            return found;
        }

        private static GrowMesh GridPatch(RibbonGrid g, int c0, int c1, int r0, int r1)
        {
            // Vertices are stored column-major: index = (c - c0) * rows + (r - r0).
            int rows = r1 - r0 + 1;
            int cols = c1 - c0 + 1;
            GrowMesh piece = new GrowMesh
            {
                V = new Vector3[cols * rows],
                N = new Vector3[cols * rows],
                C = new Color[cols * rows],
                U = new Vector2[cols * rows]
            };
            for (int c = c0; c <= c1; c++)
            {
                for (int r = r0; r <= r1; r++)
                {
                    int v = (c - c0) * rows + (r - r0);
                    piece.V[v] = g.P[c, r];
                    piece.N[v] = g.N[c, r];
                    // UVs come from the column's point on the line; colour does too unless a
                    // per-point colour grid exists.
                    piece.C[v] = g.Colour != null ? g.Colour[c, r] : g.Col[c];
                    piece.U[v] = g.Uv[c];
                }
            }
            List<int> tris = new List<int>();

            // Two triangles per cell, wound to face outward.
            for (int c = c0; c < c1; c++)
            {
                for (int r = r0; r < r1; r++)
                {
                    int a = (c - c0) * rows + (r - r0);
                    // b is the same row in the next column, so a, b, b+1, a+1 go round one cell.
                    int b = a + rows;
                    // A Face grid, when present, overrides the column direction used to orient
                    // triangles.
                    Vector3 outward = g.Face != null ? g.Face[c, r] : g.Out[c];
                    Facing(piece.V, tris, a, b, b + 1, outward);
                    Facing(piece.V, tris, a, b + 1, a + 1, outward);
                }
            }
            piece.Sub.Add(tris.ToArray());
            return piece;
        }

        /// <summary>
        /// Stitches the grid's first row (or the row under the top) of a column window to the
        /// line itself, at the foot or lifted to the top, walking both by station.
        /// </summary>
        private static GrowMesh Zip(RibbonGrid g, int c0, int c1, bool top)
        {
            // The top seam is the line shifted by TopShift, or straight up by the rise.
            Vector3 lift = top
                ? (g.TopShift != Vector3.zero ? g.TopShift : new Vector3(0f, g.Rise, 0f))
                : Vector3.zero;

            // The seam runs along the line itself, every line point inside the window included, so
            // it matches the line exactly.
            List<CutPoint> path = SeamRange(g, g.S[c0], g.S[c1], lift, out List<float> at);
            // Row 1 sits next to the foot and row Rows - 1 next to the top; these are the rows
            // that patches start from and end at.
            int r = top ? g.Rows - 1 : 1;
            List<Vector3> vs = new List<Vector3>();
            List<Vector3> ns = new List<Vector3>();
            List<Color> cs = new List<Color>();
            List<Vector2> us = new List<Vector2>();
            foreach (CutPoint p in path)
            {
                vs.Add(p.P);
                ns.Add(p.N); cs.Add(p.C); us.Add(p.U);
            }

            // Path vertices take indices 0..n-1, and grid row vertex k takes index n + k.
            int n = vs.Count;
            for (int c = c0; c <= c1; c++)
            {
                vs.Add(g.P[c, r]);
                ns.Add(g.N[c, r]);
                cs.Add(g.Colour != null ? g.Colour[c, r] : g.Col[c]);
                us.Add(g.Uv[c]);
            }
            List<int> tris = new List<int>();
            int i = 0;
            int k = 0;
            int endI = n - 1;
            int endK = c1 - c0;
            // This merges the two rows like a zipper: each step emits one triangle and advances
            // whichever side's next station comes first, favouring the path on ties. The result is
            // (n - 1) + (c1 - c0) triangles.
            while (i < endI || k < endK)
            {
                // The column is clamped so the last steps, taken after all grid points are used,
                // still read a valid outward direction.
                int col = c0 + Mathf.Min(k, endK);
                Vector3 outward = g.Face != null ? g.Face[col, r] : g.Out[col];
                if (k >= endK || (i < endI && at[i + 1] <= g.S[c0 + k + 1]))
                {
                    Facing(vs, tris, i, i + 1, n + k, outward);
                    i++;
                }
                else
                {
                    Facing(vs, tris, i, n + k + 1, n + k, outward);
                    k++;
                }
            }
            return new GrowMesh { V = vs.ToArray(), N = ns.ToArray(), C = cs.ToArray(), U = us.ToArray(), Sub = { tris.ToArray() } };
        }

        /// <summary>
        /// The line between stations s0 and s1: both ends resampled, every line point between
        /// them kept, all shifted by lift. Returns each point's station in at.
        /// </summary>
        private static List<CutPoint> SeamRange(RibbonGrid g, float s0, float s1, Vector3 lift, out List<float> at)
        {
            List<CutPoint> path = new List<CutPoint>();
            at = new List<float>();
            CutPoint p = DenseAt(g.Bottom, g.DenseS, s0, out Vector3 tangent);
            path.Add(p);
            at.Add(s0);
            for (int i = 0; i < g.Bottom.Count; i++)
            {
                // Only line points strictly inside the window are kept; the two ends come from
                // resampling instead.
                if (g.DenseS[i] <= s0 || g.DenseS[i] >= s1)
                {
                    continue;
                }
                path.Add(g.Bottom[i]);
                at.Add(g.DenseS[i]);
            }
            path.Add(DenseAt(g.Bottom, g.DenseS, s1, out tangent));
            at.Add(s1);
            // A zero lift leaves the points exactly as DenseAt and the line gave them.
            if (lift != Vector3.zero)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    CutPoint q = path[i];
                    q.P = new Vector3(
                        lift.x != 0f ? q.P.x + lift.x : q.P.x,
                        q.P.y + lift.y,
                        lift.z != 0f ? q.P.z + lift.z : q.P.z);
                    path[i] = q;
                }
            }
            return path;
        }

        private static void Facing(IList<Vector3> v, List<int> tris, int a, int b, int c, Vector3 outward)
        {
            // The triangle's normal is taken in the order given, and that order is kept when the
            // normal faces outward (zero included); otherwise b and c are swapped.
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            tris.Add(a);
            if (Vector3.Dot(n, outward) >= 0f)
            {
                tris.Add(b);
                tris.Add(c);
            }
            else
            {
                tris.Add(c);
                tris.Add(b);
            }
        }
    }
}
