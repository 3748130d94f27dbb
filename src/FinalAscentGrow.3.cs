/*
 * Grows the pieces of a stretched level. It lifts the top of an Alpine storm box and reports the
 * added height for avalanche sources near a stretched camp. It also splits a mesh along a
 * horizontal plane, welds the cut segments into plan contours, and raises a ribbon grid from a
 * contour that is emitted as mesh patches plus zips. ClipCore adds two cut points per crossing
 * triangle, which is the pair layout ChainCore welds. ChainCore's chains are the lines that
 * RibbonCore lifts, and RibbonPieces then turns that grid into meshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    // ============================================================ alpine storm zone
    // A wind chill zone is an axis-aligned box the game never moves, so its top is lifted with the stretch
    // while its foot and x/z stay where they are.
    internal static void AlpineStretchStorm(ChainInstance place, Transform root, float dH)
    {
        // A missing child or a child without a WindChillZone makes the method log a warning and
        // return, so nothing is changed.
        Transform storm = root.Find(AlpineStormPath);
        WindChillZone zone = storm != null ? storm.GetComponent<WindChillZone>() : null;
        if (zone == null)
        {
            Plugin.Log.LogWarning(Tag + " Grow Alpine slot " + (place.Index + 1) + ": '" + AlpineStormPath +
                "' not found - storm left as it is (PEAK update?).");
            return;
        }

        // The measured offsets in metres above the iteration's root, read before the stretch.
        float foot = storm.position.y - root.position.y - zone.windZoneBounds.extents.y;
        float top = storm.position.y - root.position.y + zone.windZoneBounds.extents.y;
        // The rise depends on the top alone, and Round16 rounds it. The self test shows that boxes
        // lower than the rim get zero.
        float rise = Round16(AlpineStormRise(top, dH));
        // A zero rise leaves the zone untouched and skips the log.
        if (rise == 0f) return;

        // The children are snapshotted before the stretch.
        List<Transform> kids = new List<Transform>();
        foreach (Transform k in storm) kids.Add(k);
        // The stretch runs along world up by rise, so only the top moves. The log reports that the
        // range foot-top becomes foot-(top+rise).
        StretchZone(storm, Vector3.up, rise, kids.ToArray());
        // The invariant culture keeps the decimal point fixed. Argument {1} (the foot) appears on
        // both sides because the foot does not change, and the slot number is shown 1-based.
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            Tag + " Grow Alpine slot {0}: storm y {1:0.0}-{2:0.0} -> {1:0.0}-{3:0.0} (foot and x/z kept, " +
            "top follows the rim).", place.Index + 1, foot, top, top + rise));
    }

    // ============================================================ avalanche depth
    // A source near the camp of a stretched Alpine iteration gets that iteration's added height.
    internal static float AvalancheDepth(Vector3 source)
    {
        // Outside a chain build, no source gets extra depth.
        if (!FinalAscentBuilder.ChainBuild) return 0f;
        foreach (ChainInstance place in FinalAscentChain.Instances)
        {
            // The negated form !(y > 0) also skips a NaN growth, along with non-Alpine kinds,
            // unstretched iterations and missing roots.
            if (place.Kind != ChainKind.Alpine || !(place.Grow.y > 0f) || place.Root == null) continue;

            // Within 200 m of the camp in plan and in height.
            Vector3 m = source - (place.Root.transform.position + AlpineCampAt + Back(place));
            // The test region is a cylinder of radius 200 m and half height 200 m, and the first
            // matching instance wins. For example, a source 150 m east and 180 m above the camp
            // gives 22500 ≤ 40000 and 180 ≤ 200, so it gets that Grow.y.
            if (m.x * m.x + m.z * m.z <= 200f * 200f && Mathf.Abs(m.y) <= 200f) return place.Grow.y;
        }
        return 0f;
    }

    // Self test: the storm top follows the rim at every size and the foot and lower boxes stay put.
    internal static List<string> AlpineStormSelfTest()
    {
        List<string> lines = new List<string>();
        bool ok = true;
        string sizes = "";
        // A size missing from the Alpine plan's Growth table is skipped and leaves ok unchanged.
        foreach (int n in new int[] { 50, GiantFrom, 300, RestFrom, 500 })
        {
            Vector3 full;
            if (!PlanOf(ChainKind.Alpine).Growth.TryGetValue(n, out full)) continue;
            // A box topping out at 787 must rise by the full growth of that size, within 0.001.
            float rise = AlpineStormRise(787f, full.y);
            ok &= Mathf.Abs(rise - full.y) < 0.001f;
            // Each size checked adds " A*n top" to the summary, for example " A*50 " followed by
            // the new top.
            sizes += string.Format(CultureInfo.InvariantCulture, " A*{0} {1:0.0}", n, 787f + rise);
        }

        // Lower boxes and an unstretched level are untouched; a shrunk rim stays inside the band.
        ok &= AlpineStormRise(650f, 400f) == 0f && AlpineStormRise(MesaBandLow, -198.5f) == 0f &&
              AlpineStormRise(787f, 0f) == 0f;
        // A shrunk box topping at 700 must land strictly above AlpineBandLow and below 555.01.
        float lowTop = AlpineStormRise(700f, -198.5f) + 700f;
        ok &= lowTop > AlpineBandLow && lowTop < 555.01f;
        // The "ok   " prefix is padded to the width of "FAIL " so the result lines line up.
        lines.Add((ok ? "ok   " : "FAIL ") + "Alpine storm: top follows the rim at every size, foot and " +
            "lower boxes stay ->" + sizes);
        return lines;
    }

    // ============================================================ pure clip core
    // Split one closed untransformed part by the horizontal plane (world coords under toWorld).
    internal static bool ClipCore(GrowMesh src, Matrix4x4 toWorld, float planeY,
        out GrowMesh low, out GrowMesh high, List<CutPoint> cuts)
    {
        // Both outputs start as null, so a false return leaves them null.
        low = null;
        high = null;
        int n = src.V.Length;
        Vector3[] w = new Vector3[n];
        bool[] up = new bool[n];
        bool anyUp = false, anyLow = false;
        for (int i = 0; i < n; i++)
        {
            // A vertex exactly on the plane counts as low, because only y strictly greater than
            // planeY is up.
            w[i] = toWorld.MultiplyPoint3x4(src.V[i]);
            up[i] = w[i].y > planeY;
        }

        // Only vertices used by some index decide the split, so a stray unreferenced vertex above
        // the plane cannot force a cut.
        foreach (int[] s in src.Sub)
            for (int i = 0; i < s.Length; i++)
            {
                if (up[s[i]]) anyUp = true;
                else anyLow = true;
            }

        // A part lying entirely on one side, or one with no indices, is reported as not split.
        if (!anyUp || !anyLow) return false;

        Piece lo = new Piece(src, n), hi = new Piece(src, n);
        // The cache is shared across all submeshes, so an edge used by triangles in different
        // submeshes is cut only once.
        Dictionary<long, Cut> cache = new Dictionary<long, Cut>();
        foreach (int[] s in src.Sub)
        {
            // Both pieces open a submesh for every source submesh, so their submesh lists stay
            // parallel even when one side gets no triangles.
            lo.BeginSub();
            hi.BeginSub();
            // Trailing indices that do not make a whole triangle are ignored.
            for (int t = 0; t + 2 < s.Length; t += 3)
            {
                int a = s[t], b = s[t + 1], c = s[t + 2];
                // u counts the vertices above the plane. A u of 0 or 3 copies the triangle whole
                // to one side.
                int u = (up[a] ? 1 : 0) + (up[b] ? 1 : 0) + (up[c] ? 1 : 0);
                if (u == 0) { lo.Tri(a, b, c); continue; }
                if (u == 3) { hi.Tri(a, b, c); continue; }

                // Exactly one vertex decides the side: rotate so it leads, winding kept.
                bool oneUp = u == 1;
                int p0 = a, p1 = b, p2 = c;
                // The rotation is cyclic. For example, if b is the only vertex above the plane,
                // then (b, c, a) puts it first while keeping the winding. When u is 2, the lone
                // vertex is the single low one.
                if (up[b] == oneUp && up[a] != oneUp) { p0 = b; p1 = c; p2 = a; }
                else if (up[c] == oneUp && up[a] != oneUp) { p0 = c; p1 = a; p2 = b; }
                // Both cut edges leave the lone vertex, so each cut lies between p0 and one of the
                // other two vertices.
                Cut ab = CutOf(src, w, p0, p1, planeY, cache), ac = CutOf(src, w, p0, p2, planeY, cache);
                // The lone vertex's side receives one triangle, and the other side receives a
                // quad.
                Piece pz = oneUp ? hi : lo, pn = oneUp ? lo : hi;
                int za = pz.Vertex(p0), z1 = pz.Cut(ab), z2 = pz.Cut(ac);
                pz.Raw(za, z1, z2);
                int x1 = pn.Cut(ab), y1 = pn.Vertex(p1), y2 = pn.Vertex(p2), x2 = pn.Cut(ac);
                // The quad x1, y1, y2, x2 is split along its x1-y2 diagonal, keeping the source
                // winding.
                pn.Raw(x1, y1, y2);
                pn.Raw(x1, y2, x2);
                // Each crossing triangle adds exactly two points, ab and then ac, so the list
                // grows in segment pairs.
                if (cuts != null)
                {
                    cuts.Add(ab.Point(toWorld));
                    cuts.Add(ac.Point(toWorld));
                }
            }
        }

        low = lo.Done();
        high = hi.Done();
        return true;
    }

    // The two faces of a crossing edge share one cut, so no crack; keyed on the index pair.
    // The lower endpoint in world order leads, so the cut is the same whichever face asks first.
    private static Cut CutOf(GrowMesh src, Vector3[] w, int i, int j, float planeY, Dictionary<long, Cut> cache)
    {
        // The smaller index goes in the high 32 bits, so (i, j) and (j, i) give the same key. The
        // (uint) cast stops j from sign-extending into the high half.
        long key = i < j ? ((long)i << 32) | (uint)j : ((long)j << 32) | (uint)i;
        Cut hit;
        if (cache.TryGetValue(key, out hit)) return hit;

        int lo = i, hi = j;
        // Before orders by y first, so a is always the endpoint on or below the plane. That makes
        // b.y − a.y positive and f fall in [0, 1). For example, a.y = 10, b.y = 30 and planeY = 15
        // give f = 0.25.
        if (Before(w[j], w[i])) { lo = j; hi = i; }
        Vector3 a = w[lo], b = w[hi];
        float f = (planeY - a.y) / (b.y - a.y);
        Cut c = new Cut {
            Key = key,
            World = new Vector3(a.x + f * (b.x - a.x), planeY, a.z + f * (b.z - a.z)),
            V = Vector3.LerpUnclamped(src.V[lo], src.V[hi], f)
        };
        if (src.N != null)
        {
            // Only a degenerate lerp falls back.
            Vector3 nm = Vector3.LerpUnclamped(src.N[lo], src.N[hi], f);
            c.N = nm.sqrMagnitude > 0f ? nm.normalized : src.N[lo];
        }

        if (src.T != null)
        {
            Vector3 t3 = Vector3.LerpUnclamped((Vector3)src.T[lo], (Vector3)src.T[hi], f);
            t3 = t3.sqrMagnitude > 0f ? t3.normalized : (Vector3)src.T[lo];
            // The handedness w is copied from the lower endpoint, because interpolating a sign
            // would make no sense.
            c.T = new Vector4(t3.x, t3.y, t3.z, src.T[lo].w);
        }

        // The colour and UV channels are filled only when the source has them, leaving the
        // defaults otherwise.
        if (src.C != null) c.C = Color.LerpUnclamped(src.C[lo], src.C[hi], f);
        if (src.U != null) c.U = Vector2.LerpUnclamped(src.U[lo], src.U[hi], f);
        cache[key] = c;
        return c;
    }

    private static bool Before(Vector3 a, Vector3 b)
    {
        // Points are compared lexicographically by y, x and z. Identical points compare false both
        // ways.
        if (a.y != b.y) return a.y < b.y;
        if (a.x != b.x) return a.x < b.x;
        return a.z < b.z;
    }

    // ============================================================ chain assembly
    // Segments weld end to end where their endpoints lie within tol in plan.
    internal static Contour ChainCore(List<CutPoint> pairs, float planeY, float tol)
    {
        // A trailing unpaired point is dropped by the division.
        Contour c = new Contour { Plane = planeY, Segments = pairs.Count / 2 };
        int segs = pairs.Count / 2;
        Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        for (int i = 0; i < segs * 2; i++)
        {
            // Endpoint e belongs to segment e/2, and its partner is e^1.
            long k = CellOf(pairs[i].P, tol);
            List<int> l;
            if (!cells.TryGetValue(k, out l)) { l = new List<int>(); cells[k] = l; }
            l.Add(i);
        }

        bool[] used = new bool[segs];
        List<KeyValuePair<float, List<CutPoint>>> lines = new List<KeyValuePair<float, List<CutPoint>>>();
        for (int seed = 0; seed < segs; seed++)
        {
            if (used[seed]) continue;
            used[seed] = true;
            List<CutPoint> line = new List<CutPoint> { pairs[2 * seed], pairs[2 * seed + 1] };
            // The first pass grows the line from its tail and the second from its head. A closed
            // loop stops when it returns to the seed, because the seed is already marked used.
            for (int ends = 0; ends < 2; ends++)
            {
                for (;;)
                {
                    CutPoint open = ends == 0 ? line[line.Count - 1] : line[0];
                    // Match returns the lowest-indexed unused endpoint within tol. Only its
                    // partner is added, because the matched point duplicates the open end.
                    int m = Match(open.P, pairs, cells, used, tol);
                    if (m < 0) break;
                    used[m / 2] = true;
                    CutPoint other = pairs[m ^ 1];
                    if (ends == 0) line.Add(other);
                    else line.Insert(0, other);
                }
            }

            lines.Add(new KeyValuePair<float, List<CutPoint>>(LengthOf(line), line));
        }

        // Longest chain is the main cut; ties keep the order they were found in.
        List<int> order = new List<int>();
        for (int i = 0; i < lines.Count; i++) order.Add(i);
        // List.Sort is not stable, so the index tiebreak keeps equal lengths in the order they
        // were found.
        order.Sort((a, b) =>
        {
            int d = lines[b].Key.CompareTo(lines[a].Key);
            return d != 0 ? d : a.CompareTo(b);
        });
        foreach (int i in order) c.Lines.Add(lines[i].Value);
        return c;
    }

    private static long CellOf(Vector3 p, float tol)
    {
        // The plan is bucketed into cells of size tol. For example, tol 0.5 and point (1.2, y,
        // −0.3) give gx 2 and gz −1, stored as (2 << 32) ^ 0xFFFFFFFF.
        long gx = (long)Math.Floor(p.x / tol), gz = (long)Math.Floor(p.z / tol);
        return (gx << 32) ^ (gz & 0xFFFFFFFFL);
    }

    private static int Match(Vector3 p, List<CutPoint> pairs, Dictionary<long, List<int>> cells,
        bool[] used, float tol)
    {
        long gx = (long)Math.Floor(p.x / tol), gz = (long)Math.Floor(p.z / tol);
        int best = -1;
        // A point within tol in plan lies at most one cell away on each axis, so the 3 by 3 block
        // around p is enough.
        for (long dx = -1; dx <= 1; dx++)
            for (long dz = -1; dz <= 1; dz++)
            {
                List<int> hit;
                // The key is built exactly as CellOf builds it, so lookups hit the same buckets.
                if (!cells.TryGetValue(((gx + dx) << 32) ^ ((gz + dz) & 0xFFFFFFFFL), out hit)) continue;
                foreach (int e in hit)
                {
                    if (used[e / 2]) continue;
                    // Keeping the lowest index makes the result independent of the order in which
                    // cells and lists are visited.
                    if (best >= 0 && e >= best) continue;
                    Vector3 q = pairs[e].P;
                    float qx = q.x - p.x, qz = q.z - p.z;
                    // Only plan distance is tested, so endpoints at different heights still weld.
                    if (qx * qx + qz * qz <= tol * tol) best = e;
                }
            }

        return best;
    }

    internal static float LengthOf(List<CutPoint> line)
    {
        float len = 0f;
        // A null list or one with fewer than two points has length 0. The length is measured in
        // plan, ignoring y.
        for (int i = 0; i + 1 < (line?.Count ?? 0); i++)
        {
            float dx = line[i + 1].P.x - line[i].P.x, dz = line[i + 1].P.z - line[i].P.z;
            len += Mathf.Sqrt(dx * dx + dz * dz);
        }

        return len;
    }

    // Print of a contour: counts, then the main cut's plan points.
    internal static uint PrintOf(Contour c)
    {
        // Only counts and the main cut's plan x and z are packed, so a change in height alone
        // leaves the print unchanged. A null main packs the counts only.
        List<object> pack = new List<object> { c.Lines.Count, c.Segments };
        List<CutPoint> main = c.Main;
        if (main != null)
        {
            pack.Add(main.Count);
            foreach (CutPoint m in main)
            {
                pack.Add(m.P.x);
                pack.Add(m.P.z);
            }
        }

        return Print(pack.ToArray());
    }

    internal static RibbonGrid RibbonCore(List<CutPoint> line, float dH, RibbonStyle style, uint salt)
    {
        // The !(dH > 0) form also rejects NaN. A null line or one with fewer than two points gives
        // no grid.
        if (!(dH > 0f) || line == null || line.Count < 2) return null;
        style = style ?? new RibbonStyle();

        int count = line.Count;
        float[] s = new float[count];
        // s holds the cumulative plan distance, starting at 0.
        for (int i = 1; i < count; i++)
        {
            float dx = line[i].P.x - line[i - 1].P.x, dz = line[i].P.z - line[i - 1].P.z;
            s[i] = s[i - 1] + Mathf.Sqrt(dx * dx + dz * dz);
        }

        float length = s[count - 1];
        // There is at least one column, and at least two rows so the grid has an inner row. For
        // example, length 95 with Column 10 gives 10 columns, and dH 60 with Row 8 gives 8 rows of
        // 7.5.
        int cols = Mathf.Max(1, Mathf.CeilToInt(length / style.Column));
        int rows = Mathf.Max(2, Mathf.CeilToInt(dH / style.Row));
        float rowH = dH / rows;
        RibbonGrid grid = new RibbonGrid {
            Bottom = line, DenseS = s, Rise = dH,
            S = new float[cols + 1], Rows = rows,
            P = new Vector3[cols + 1, rows + 1], N = new Vector3[cols + 1, rows + 1],
            Out = new Vector3[cols + 1], Col = new Color[cols + 1], Uv = new Vector2[cols + 1]
        };
        for (int i = 0; i <= cols; i++)
        {
            // The last column takes the exact length, so rounding never stops it short of the
            // line's end.
            float at = i == cols ? length : length * i / cols;
            grid.S[i] = at;
            Vector3 tg;
            CutPoint c = DenseAt(line, s, at, out tg);
            grid.Col[i] = c.C;
            grid.Uv[i] = c.U;

            // The outward lean: the seam's own stored normal where there is one, otherwise
            // perpendicular to the local plan tangent.
            Vector3 o = new Vector3(c.N.x, 0f, c.N.z);
            // (−tg.z, tg.x) is the plan tangent turned a quarter turn. A zero tangent falls back
            // to forward.
            if (o.sqrMagnitude < 1e-8f) o = new Vector3(-tg.z, 0f, tg.x);
            grid.Out[i] = o.sqrMagnitude > 0f ? o.normalized : Vector3.forward;
            for (int j = 0; j <= rows; j++)
            {
                float v = j == rows ? dH : j * rowH;
                Vector3 pos = new Vector3(c.P.x, c.P.y + v, c.P.z);
                // Rows 0 and rows stay exactly on the seam and on seam + dH, which is where the
                // zips attach.
                if (j > 0 && j < rows)
                {
                    // The ramp grows with distance from the nearer of foot and top, measured
                    // against style.Ramp, so displacement fades near both edges.
                    float ramp = FinalAscentExitLip.Smooth(Mathf.Min(v, dH - v) / style.Ramp);
                    if (style.Drift > 0f)
                    {
                        // The plan point wanders along the line itself.
                        CutPoint wc = DenseAt(line, s, Wander(style, at, v, length, ramp, salt),
                            out Vector3 wtg);
                        // The wandered point keeps its own y plus v, so the height follows the
                        // seam at the shifted spot.
                        pos = new Vector3(wc.P.x, wc.P.y + v, wc.P.z);
                    }

                    float radial = Relief(style, at, v, salt);
                    float drift = style.Amplitude * ramp * radial;
                    if (style.Serac > 0f) drift += SeracAt(style, at, v, dH, salt) * ramp;
                    // The drift moves along the column's horizontal outward direction only.
                    pos += grid.Out[i] * drift;

                    // Snap after the radial drift.
                    pos = FinalAscentExitLip.Snap(pos);
                }

                grid.P[i, j] = pos;
            }
        }

        // Normals need the finished neighbour positions, so they are worked out in a second pass.
        for (int i = 0; i <= cols; i++)
            for (int j = 0; j <= rows; j++)
            {
                // An owned horizontal direction gets a uniform shading direction per column.
                if (style.Horizontal)
                {
                    grid.N[i, j] = grid.Out[i];
                    continue;
                }

                // The code uses central differences, falling back to the node itself at the grid
                // borders.
                Vector3 along = grid.P[Mathf.Min(i + 1, cols), j] - grid.P[Mathf.Max(i - 1, 0), j];
                Vector3 cr = Vector3.Cross(grid.P[i, Mathf.Min(j + 1, rows)] -
                    grid.P[i, Mathf.Max(j - 1, 0)], along);
                // The normal is flipped to face outward, whatever the order of the cross product.
                if (Vector3.Dot(cr, grid.Out[i]) < 0f) cr = -cr;
                grid.N[i, j] = cr.sqrMagnitude > 0f ? cr.normalized : grid.Out[i];
            }

        // Without drift or jitter, Colour stays null and the meshes use the per-column Col.
        if (style.ColourDrift > 0f || style.ColourJitter > 0f)
        {
            float gLow, gHigh;
            GreenRange(line, out gLow, out gHigh);
            grid.Colour = new Color[cols + 1, rows + 1];
            for (int i = 0; i <= cols; i++)
                for (int j = 0; j <= rows; j++)
                {
                    float v = j == rows ? dH : j * rowH;
                    // This is the same envelope as the position ramp, so colour noise also fades
                    // at the foot and the top.
                    float env = FinalAscentExitLip.Smooth(Mathf.Min(v, dH - v) / style.Ramp);
                    grid.Colour[i, j] = RibbonColour(line, s, grid.S[i], grid.P[i, j], env, style, gLow, gHigh);
                }
        }

        return grid;
    }

    // The green channel's range along the line (1 to 1 for an empty line).
    internal static void GreenRange(List<CutPoint> line, out float low, out float high)
    {
        low = float.MaxValue;
        high = float.MinValue;
        foreach (CutPoint p in line)
        {
            low = Mathf.Min(low, p.C.g);
            high = Mathf.Max(high, p.C.g);
        }

        // An empty line leaves low above high, which is how the empty case is detected.
        if (low > high) low = high = 1f;
    }

    // The line's colour read at a noise-shifted distance, its green jittered inside the line's own range.
    internal static Color RibbonColour(List<CutPoint> line, float[] dense, float s, Vector3 world, float env,
        RibbonStyle style, float gLow, float gHigh)
    {
        uint seed = style.ColourSeed ^ ColourSalt;
        // A missing ColourWave defaults to 40.
        float wave = style.ColourWave > 0f ? style.ColourWave : 40f;
        float shift = (WorldNoise(world, wave, seed) * 2f - 1f) * style.ColourDrift * env;
        Vector3 tg;
        // The shifted distance is clamped so the colour is always read from within the line.
        Color col = DenseAt(line, dense, Mathf.Clamp(s + shift, 0f, dense[dense.Length - 1]), out tg).C;
        float jitter = (WorldNoise(world, wave * 0.4f, seed ^ 11103u) * 2f - 1f) * style.ColourJitter * env;
        // Clamping the jittered green to the line's own range means no green appears beyond what
        // the seam already has.
        col.g = Mathf.Clamp(col.g + jitter, gLow, gHigh);
        return col;
    }

    internal static float WorldNoise(Vector3 p, float wave, uint seed)
    {
        // Two 2D samples are taken, one in x-y and one in z-y, with height scaled by RestPondDip.
        // The second is offset by 0.5 and reseeded, and the two are averaged.
        float a = FinalAscentSummitScree.Noise(p.x / wave, p.y / (wave * RestPondDip), seed);
        float b = FinalAscentSummitScree.Noise(p.z / wave + 0.5f, p.y / (wave * RestPondDip) + 0.5f,
            seed ^ 5369127u);
        return (a + b) * 0.5f;
    }

    // A distance along the line shifted by noise, kept on the line.
    internal static float Wander(RibbonStyle style, float s, float v, float length, float env, uint salt)
    {
        float shift = (FinalAscentSummitScree.Noise(s / style.DriftWave, v / style.DriftRise, salt ^ WanderSalt) *
            2f - 1f) * style.Drift;
        return Mathf.Clamp(s + shift * env, 0f, length);
    }

    // Signed relief noise in -1..1, plus an optional finer octave.
    internal static float Relief(RibbonStyle style, float s, float v, uint salt)
    {
        // A missing WaveRise falls back to Wave.
        float rise = style.WaveRise > 0f ? style.WaveRise : style.Wave;
        float r = FinalAscentSummitScree.Noise(s / style.Wave, v / rise, salt) * 2f - 1f;
        if (style.Octave > 0f)
        {
            // The finer octave uses 0.37 of both scales and its own salt.
            float wave2 = style.Wave * 0.37f, rise2 = rise * 0.37f;
            r += style.Octave * (FinalAscentSummitScree.Noise(s / wave2, v / rise2, salt ^ OctaveSalt) * 2f - 1f);
        }

        return r;
    }

    // Stepped ledges: each step rises over SeracRise to its lip and falls back over SeracTop above it;
    // steps within 40 m of the foot or the top are skipped.
    internal static float SeracAt(RibbonStyle style, float s, float v, float rise, uint salt)
    {
        // A missing step height or pitch, or a NaN in either, gives no ledges.
        if (!(style.Serac > 0f) || !(style.SeracPitch > 0f)) return 0f;
        uint seed = (style.SeracSeed != 0u ? style.SeracSeed : salt) ^ SeracSalt;
        float sum = 0f;
        // Only three steps near v can reach it. For example, v 100, SeracTop 20 and pitch 30 give
        // first = floor(80/30 − 1) = 1, so steps 1 to 3 are tried.
        int first = Mathf.Max(0, Mathf.FloorToInt((v - style.SeracTop) / style.SeracPitch - 1f));
        for (int k = first; k <= first + 2; k++)
        {
            // A step's centre sits mid-pitch, shifted by 0.3 × pitch × (StairUnit − 0.5).
            float centre = style.SeracPitch * (k + 0.5f + 0.3f * (StairUnit(seed, k, 0) - 0.5f));
            if (centre < 40f || centre > rise - 40f) continue;
            // The lip wanders by up to ±7 × the noise offset along the line, so ledges are not
            // level.
            float lip = centre + 7f * (FinalAscentSummitScree.Noise(s / 70f, k * 1.7f + 5f, seed) * 2f - 1f);
            float height = style.Serac *
                (CoralMute + 0.65f * FinalAscentSummitScree.Noise(s / ShelterLean, k * 3.1f, seed ^ 119u));
            // The profile rises from lip − SeracRise up to the lip, then falls back over SeracTop
            // above it.
            if (v >= lip - style.SeracRise && v <= lip)
                sum += height * FinalAscentExitLip.Smooth((v - lip + style.SeracRise) / style.SeracRise);
            else if (v > lip && v < lip + style.SeracTop)
                sum += height * (1f - FinalAscentExitLip.Smooth((v - lip) / style.SeracTop));
        }

        return sum;
    }

    // The line interpolated at distance s along it, with the local segment as the tangent.
    private static CutPoint DenseAt(List<CutPoint> line, float[] dense, float s, out Vector3 tangent)
    {
        int count = line.Count;
        int k = 0;
        while (k < count - 2 && dense[k + 1] < s) k++;
        CutPoint a = line[k], b = line[k + 1];
        float span = dense[k + 1] - dense[k];
        // A zero-length segment returns its start point.
        float f = span > 0f ? Mathf.Clamp01((s - dense[k]) / span) : 0f;
        tangent = b.P - a.P;
        // A distance at or beyond either end returns that stored point unchanged. The tangent is
        // left unnormalised.
        if (f <= 0f) return a;
        if (f >= 1f) return b;
        Vector3 nm = Vector3.LerpUnclamped(a.N, b.N, f);
        return new CutPoint {
            P = Vector3.LerpUnclamped(a.P, b.P, f), N = nm.sqrMagnitude > 0f ? nm.normalized : a.N,
            C = Color.LerpUnclamped(a.C, b.C, f), U = Vector2.LerpUnclamped(a.U, b.U, f)
        };
    }

    // The grid as named pieces: patches of up to 32 by 32 cells over the inner rows of each section,
    // plus two zips per section closing the rim and the high edge.
    internal static List<KeyValuePair<string, GrowMesh>> RibbonPieces(RibbonGrid g)
    {
        List<KeyValuePair<string, GrowMesh>> pieces = new List<KeyValuePair<string, GrowMesh>>();
        // The grid has S.Length − 1 columns and Rows rows.
        int cols = g.S.Length - 1, rows = g.Rows;
        const int cellsC = 32, cellsR = 32;
        int section = 0;
        // Sections cover 32 columns each, with the last one possibly narrower. For example, 70
        // columns give sections 0–32, 32–64 and 64–70, which share their border columns.
        for (int c0 = 0; c0 < cols; c0 += cellsC, section++)
        {
            int c1c = Mathf.Min(c0 + cellsC, cols);
            int band = 0;
            // Patches cover rows 1 to rows − 1, and the zips cover the two outer bands. With rows
            // = 2 there are no patches, only zips.
            for (int r0 = 1; r0 < rows - 1; r0 += cellsR, band++)
            {
                int r1 = Mathf.Min(r0 + cellsR, rows - 1);
                // A patch is named "band,section", while the zips are named "z0,section" and
                // "z1,section".
                pieces.Add(new KeyValuePair<string, GrowMesh>(Label(band, section),
                    GridPatch(g, c0, c1c, r0, r1)));
            }

            // Zips: the rim and the high edge of the section.
            pieces.Add(new KeyValuePair<string, GrowMesh>("z0," + section, Zip(g, c0, c1c, false)));
            pieces.Add(new KeyValuePair<string, GrowMesh>("z1," + section, Zip(g, c0, c1c, true)));
        }

        return pieces;
    }

    private static string Label(int r, int c)
    {
        return r.ToString(CultureInfo.InvariantCulture) + "," + c.ToString(CultureInfo.InvariantCulture);
    }

    private static GrowMesh GridPatch(RibbonGrid g, int c0, int c1, int r0, int r1)
    {
        // Vertices are stored column-major, with (i, j) at (i − c0) × rows + (j − r0).
        int rows = r1 - r0 + 1, cols = c1 - c0 + 1;
        GrowMesh m = new GrowMesh {
            V = new Vector3[cols * rows], N = new Vector3[cols * rows],
            C = new Color[cols * rows], U = new Vector2[cols * rows]
        };
        for (int i = c0; i <= c1; i++)
            for (int j = r0; j <= r1; j++)
            {
                int idx = (i - c0) * rows + (j - r0);
                m.V[idx] = g.P[i, j];
                m.N[idx] = g.N[i, j];
                m.C[idx] = g.Colour != null ? g.Colour[i, j] : g.Col[i];
                m.U[idx] = g.Uv[i];
            }

        List<int> tris = new List<int>();
        for (int i = c0; i < c1; i++)
            for (int j = r0; j < r1; j++)
            {
                // a and d are one column, and b and c are the next. The two triangles a-b-c and
                // a-c-d cover the cell.
                int a = (i - c0) * rows + (j - r0), b = a + rows, c = b + 1, d = a + 1;
                // A per-cell Face, when present, overrides the column's Out for winding.
                Vector3 outw = g.Face != null ? g.Face[i, j] : g.Out[i];
                Facing(m.V, tris, a, b, c, outw);
                Facing(m.V, tris, a, c, d, outw);
            }

        m.Sub.Add(tris.ToArray());
        return m;
    }

    // Zip between the seam along the plan (lifted to the top for top=true) and the grid's first or
    // last inner row of the section.
    private static GrowMesh Zip(RibbonGrid g, int c0, int c1, bool top)
    {
        // The rim zip is not lifted. The top zip uses TopShift when it is set, and otherwise
        // straight up by Rise.
        Vector3 lift = !top ? Vector3.zero : g.TopShift != Vector3.zero ? g.TopShift : new Vector3(0f, g.Rise, 0f);
        List<CutPoint> pts = SeamRange(g, g.S[c0], g.S[c1], lift, out List<float> at);
        // These are the rows where the patches stop, so the zip closes the gap to the seam.
        int row = top ? g.Rows - 1 : 1;
        List<Vector3> v = new List<Vector3>(), vn = new List<Vector3>();
        List<Color> cs = new List<Color>();
        List<Vector2> u = new List<Vector2>();
        foreach (CutPoint cp in pts)
        {
            v.Add(cp.P);
            vn.Add(cp.N);
            cs.Add(cp.C);
            u.Add(cp.U);
        }

        int pN = v.Count;
        for (int i = c0; i <= c1; i++)
        {
            v.Add(g.P[i, row]);
            vn.Add(g.N[i, row]);
            cs.Add(g.Colour != null ? g.Colour[i, row] : g.Col[i]);
            u.Add(g.Uv[i]);
        }

        List<int> tris = new List<int>();
        // The seam polyline and the grid row are merged by distance along the line, one triangle
        // per step. That gives (pts − 1) + (c1 − c0) triangles in all.
        int pi = 0, ri = 0, pin = pts.Count - 1, rin = c1 - c0;
        while (pi < pin || ri < rin)
        {
            int rc = c0 + Mathf.Min(ri, rin);
            Vector3 outw = g.Face != null ? g.Face[rc, row] : g.Out[rc];
            // The seam advances while its next point's distance does not pass the next grid
            // column, and the grid advances otherwise.
            if (ri >= rin || (pi < pin && at[pi + 1] <= g.S[c0 + ri + 1]))
            {
                Facing(v, tris, pi, pi + 1, pN + ri, outw);
                pi++;
            }
            else
            {
                Facing(v, tris, pi, pN + ri + 1, pN + ri, outw);
                ri++;
            }
        }

        return new GrowMesh { V = v.ToArray(), N = vn.ToArray(), C = cs.ToArray(), U = u.ToArray(),
            Sub = { tris.ToArray() } };
    }

    // The seam points of a column range: the section ends are interpolated, the bottom points between
    // them are kept, and all of them are moved by lift
    private static List<CutPoint> SeamRange(RibbonGrid g, float s0, float s1, Vector3 lift, out List<float> at)
    {
        List<CutPoint> pts = new List<CutPoint>();
        at = new List<float>();
        Vector3 tg;
        pts.Add(DenseAt(g.Bottom, g.DenseS, s0, out tg));
        at.Add(s0);
        // Seam points strictly inside (s0, s1) are kept, so the interpolated ends are never
        // duplicated.
        for (int m = 0; m < g.Bottom.Count; m++)
            if (g.DenseS[m] > s0 && g.DenseS[m] < s1)
            {
                pts.Add(g.Bottom[m]);
                at.Add(g.DenseS[m]);
            }

        pts.Add(DenseAt(g.Bottom, g.DenseS, s1, out tg));
        at.Add(s1);
        if (lift != Vector3.zero)
            for (int m = 0; m < pts.Count; m++)
            {
                CutPoint p = pts[m];
                p.P = new Vector3(lift.x != 0f ? p.P.x + lift.x : p.P.x, p.P.y + lift.y,
                    lift.z != 0f ? p.P.z + lift.z : p.P.z);
                pts[m] = p;
            }

        return pts;
    }

    // Winding chosen so the face points along outward
    private static void Facing(IList<Vector3> v, List<int> tris, int a, int b, int c, Vector3 outward)
    {
        Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
        tris.Add(a);
        // If the face normal points against outward, b and c are swapped. A degenerate triangle
        // keeps its given order.
        if (Vector3.Dot(n, outward) >= 0f) { tris.Add(b); tris.Add(c); }
        else { tris.Add(c); tris.Add(b); }
    }
}
