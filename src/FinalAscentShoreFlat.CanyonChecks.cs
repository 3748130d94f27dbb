/*
 * Distance, ray and border tests over a canyon built as triangle pieces on a 4-unit hole grid,
 * plus self-tests that measure what was built. CanyonTriGap gives the exact gap from a point to
 * one triangle. CanyonRay casts a vertical ray through triangles bucketed by cell, and CanyonRim
 * tells whether a segment lies on a hole/field border. CanyonFarSelfTest reports through the check
 * callback. CanyonLedgeShapes, CanyonFacets and CanyonFloorMatch return their figures through out
 * values and a bool for the caller to judge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using static TrueFinalAscent.FinalAscentBuilder;
using static TrueFinalAscent.FinalAscentCall;
using static TrueFinalAscent.FinalAscentShore;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        // Distance from p to the triangle a-b-c, in 3-d.
        private static float CanyonTriGap(Vector3 pf, Vector3 af, Vector3 bf, Vector3 cf)
        {
            // Works in double so the dot products stay accurate on thin triangles. The branches
            // test, in order, the regions nearest vertex A, vertex B, edge AB, vertex C, edge AC,
            // edge BC and the face, and return the distance to that closest feature.
            double Len(double dx, double dy, double dz) => Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double px = pf.x, py = pf.y, pz = pf.z;
            double ax = af.x, ay = af.y, az = af.z;
            double bx = bf.x, by = bf.y, bz = bf.z;
            double cx = cf.x, cy = cf.y, cz = cf.z;
            double abx = bx - ax, aby = by - ay, abz = bz - az;
            double acx = cx - ax, acy = cy - ay, acz = cz - az;
            double apx = px - ax, apy = py - ay, apz = pz - az;
            // d1 and d2 project AP onto AB and AC; both non-positive puts A nearest. Example:
            // a=(0,0,0), b=(1,0,0), c=(0,1,0), p=(-1,-1,0) gives d1=d2=-1 and a result of √2.
            double d1 = abx * apx + aby * apy + abz * apz, d2 = acx * apx + acy * apy + acz * apz;
            if (d1 <= 0d && d2 <= 0d)
                return (float)Len(apx, apy, apz);
            double bpx = px - bx, bpy = py - by, bpz = pz - bz;
            double d3 = abx * bpx + aby * bpy + abz * bpz, d4 = acx * bpx + acy * bpy + acz * bpz;
            // P lies past B along AB and no further along AC than along AB, so B is nearest.
            if (d3 >= 0d && d4 <= d3)
                return (float)Len(bpx, bpy, bpz);
            // vc is proportional to the barycentric weight of C; when it is non-positive and P
            // projects between A and B, the nearest point is on edge AB.
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0d && d1 >= 0d && d3 <= 0d)
            {
                // tab lies in [0,1] because d1≥0 and d3≤0; d1=1, d3=-1 gives 0.5, the midpoint of
                // AB.
                double tab = d1 / (d1 - d3);
                return (float)Len(apx - abx * tab, apy - aby * tab, apz - abz * tab);
            }
            double cpx = px - cx, cpy = py - cy, cpz = pz - cz;
            double d5 = abx * cpx + aby * cpy + abz * cpz, d6 = acx * cpx + acy * cpy + acz * cpz;
            // Same vertex test as for B, now for C.
            if (d6 >= 0d && d5 <= d6)
                return (float)Len(cpx, cpy, cpz);
            double vb = d5 * d2 - d1 * d6;
            // vb is proportional to B's weight; non-positive means the nearest point lies on edge
            // AC, at parameter tac.
            if (vb <= 0d && d2 >= 0d && d6 <= 0d)
            {
                double tac = d2 / (d2 - d6);
                return (float)Len(apx - acx * tac, apy - acy * tac, apz - acz * tac);
            }
            double va = d3 * d6 - d5 * d4;
            // va is proportional to A's weight; the nearest point is on edge BC at parameter tbc,
            // measured from B.
            if (va <= 0d && d4 - d3 >= 0d && d5 - d6 >= 0d)
            {
                double tbc = (d4 - d3) / (d4 - d3 + (d5 - d6));
                return (float)Len(bpx - (cx - bx) * tbc, bpy - (cy - by) * tbc, bpz - (cz - bz) * tbc);
            }
            // Inside the face, va, vb and vc are proportional to the barycentric weights. Their
            // sum nears zero only for zero-area triangles, which yield NaN instead of a distance.
            double denom = va + vb + vc;
            if (Math.Abs(denom) < 1e-18)
                return float.NaN;
            // v and w weight B and C; the nearest point is A + AB·v + AC·w, and the gap is the
            // length of AP minus that offset.
            double v = vb / denom, w = vc / denom;
            return (float)Len(apx - abx * v - acx * w, apy - aby * v - acy * w, apz - abz * v - acz * w);
        }

        /// <summary>
        /// The first piece surface seen along the vertical ray at
        /// (x, z): up, the smallest height above the ray's; down,
        /// the largest height below.
        /// </summary>
        private static float CanyonRay(CanyonPiece[] pieces,
            Dictionary<long, List<Vector2Int>> grid, float x, float y, float z, bool up)
        {
            // NaN means no hit; it is also returned when the (x, z) cell has no bucket.
            float best = float.NaN;
            // Buckets are 4-unit cells. Each entry pairs a piece index (x) with the position of a
            // triangle's first index in that piece's T list (y). Example: x=-1 falls in cell -1,
            // not 0.
            if (!grid.TryGetValue(CellKey(Mathf.FloorToInt(x / 4f),
                Mathf.FloorToInt(z / 4f)), out List<Vector2Int> list))
                return best;
            foreach (Vector2Int ab in list)
            {
                List<Vector3> V = pieces[ab.x].V;
                List<int> T = pieces[ab.x].T;
                Vector3 pa = V[T[ab.y]], pb = V[T[ab.y + 1]], pc = V[T[ab.y + 2]];
                // den is twice the triangle's signed area projected on x-z. It is near zero for
                // triangles seen edge-on from above, such as vertical walls, which the ray cannot
                // hit.
                float den = (pb.z - pc.z) * (pa.x - pc.x) + (pc.x - pb.x) * (pa.z - pc.z);
                if (Mathf.Abs(den) < 1e-9f)
                    continue;
                float w1 = ((pb.z - pc.z) * (x - pc.x) + (pc.x - pb.x) * (z - pc.z)) / den;
                float w2 = ((pc.z - pa.z) * (x - pc.x) + (pa.x - pc.x) * (z - pc.z)) / den;
                float w3 = 1f - w1 - w2;
                // The small tolerance lets a ray falling exactly on an edge shared by two
                // triangles still hit one of them.
                if (w1 < -1e-5f || w2 < -1e-5f || w3 < -1e-5f)
                    continue;
                float t = w1 * pa.y + w2 * pb.y + w3 * pc.y;
                // Up keeps the lowest surface strictly above y, and down keeps the highest
                // strictly below, so a surface exactly at y is skipped.
                if (up ? t > y && (float.IsNaN(best) || t < best) : t < y && (float.IsNaN(best) || t > best))
                    best = t;
            }
            return best;
        }

        /// <summary>
        /// Whether the segment a-b lies on the border between hole
        /// and field cells: a single point tests the four cells
        /// around a grid corner, an edge along a grid line tests the
        /// two cells on either side of it.
        /// </summary>
        private static bool CanyonRim(FinalAscentExitLip.Field f, bool[,] hole, Vector3 a, Vector3 b)
        {
            // Cells outside the field count as not hole, so a hole cell at the field's edge
            // borders the outside.
            bool At(int q, int r) => q >= 0 && r >= 0 && q < f.Shape.Nx && r < f.Shape.Nz && hole[q, r];
            float cell = 4f;
            Vector3 mid = 0.5f * (a + b);
            // Midpoint in cell units from the field origin; whole values fall on grid lines.
            float ju = (mid.x - f.Shape.X0) / cell, jv = (mid.z - f.Shape.Z0) / cell;
            if ((a - b).sqrMagnitude < 1e-6f)
            {
                // A point snaps to the nearest grid corner (ju=2.98 gives i=3), which touches
                // cells i-1..i by j-1..j. It is on the rim if those four cells are not all alike.
                int i = Mathf.FloorToInt(ju + 0.5f), j = Mathf.FloorToInt(jv + 0.5f);
                bool at = At(i - 1, j - 1);
                return at != At(i, j - 1) || at != At(i - 1, j) || at != At(i, j);
            }
            // A segment of constant x on a vertical grid line compares the cells left and right of
            // that line in the row holding its midpoint.
            if (Mathf.Abs(ju - Mathf.Round(ju)) < CanyonWeld && Mathf.Abs(a.x - b.x) < CanyonWeld)
            {
                int ic = Mathf.RoundToInt(ju), j = Mathf.FloorToInt(jv);
                return At(ic - 1, j) != At(ic, j);
            }
            if (Mathf.Abs(jv - Mathf.Round(jv)) < CanyonWeld && Mathf.Abs(a.z - b.z) < CanyonWeld)
            {
                int i = Mathf.FloorToInt(ju), jr = Mathf.RoundToInt(jv);
                return At(i, jr - 1) != At(i, jr);
            }
            // Diagonal segments and segments off the grid lines are never rim.
            return false;
        }

        /// <summary>
        /// Checks the far meshes: one per tile that has holes, open
        /// edges only along the coarse column lines, rebuilt the same
        /// each time and at most 45 % of the detail triangles; and
        /// every detail box in the LOD group of each tile it overlaps.
        /// </summary>
        private static void CanyonFarSelfTest(Action<string, bool, string> check, string tag,
            FinalAscentShoreFlat.Layout lay, FinalAscentExitLip.Field f, bool[,] hole,
            List<FinalAscentShoreFlat.CanyonRegion> regions, FinalAscentShoreFlat.CanyonPiece[] pieces, int detail)
        {
            // True when value sits on an 8-unit lattice from origin, within CanyonWeld: every
            // second 4-unit cell line. Example: value -192, origin -200 gives exactly 1.
            bool OnLine(float value, float origin) => Mathf.Abs((value - origin)
                / 8f - Mathf.Round((value - origin) / 8f)) < CanyonWeld;
            CultureInfo cul0 = CultureInfo.InvariantCulture;
            // group holds one LOD group index per region.
            int[] group = CanyonLodGroups(regions);
            bool boxOverlap = true, idOk = true;
            int triAll = 0, missing = 0, offLines = 0, overTwo = 0, tiles = 0, examined = 0;
            string note = null;
            for (int ri = 0; ri < regions.Count; ri++)
            {
                FinalAscentShoreFlat.CanyonRegion r = regions[ri];
                // Box regions get no far piece. Every non-box region whose rectangle overlaps
                // theirs (strict test, so shared edges do not count) must share their group.
                if (r.Box)
                {
                    for (int oi = 0; oi < regions.Count; oi++)
                    {
                        FinalAscentShoreFlat.CanyonRegion o = regions[oi];
                        if (!o.Box && r.Min.x < o.Max.x && r.Max.x > o.Min.x && r.Min.z < o.Max.z && r.Max.z > o.Min.z)
                            boxOverlap &= group[oi] == group[ri];
                    }
                    continue;
                }
                tiles++;
                FinalAscentShoreFlat.CanyonPiece fp = CanyonPieceOf(lay, f, hole, CanyonFarRegionOf(r));
                triAll += fp.Triangles;
                bool any = false;
                // Samples cell centres, 2 units into each 4-unit cell, and stops at the first hole
                // found.
                for (float sx = r.Min.x + 2f; sx < r.Max.x && !any; sx += 4f)
                    for (float sz = r.Min.z + 2f; sz < r.Max.z && !any; sz += 4f)
                        any = HoleAt(f, hole, sx, sz);
                // A tile with holes but no far triangles counts as missing; note keeps only the
                // first problem text.
                if (any && fp.Triangles == 0)
                {
                    missing++;
                    note = note ?? string.Format(cul0, "tile {0}_{1} without a far twin", r.Tx, r.Tz);
                }
                // Counts faces per edge. The key puts the smaller index in the high half, so both
                // windings map to the same key. A count of 2 is a shared edge, more than 2 is
                // over-shared and 1 is open.
                Dictionary<long, int> edges = new Dictionary<long, int>();
                for (int t = 0; t < fp.T.Count; t += 3)
                    for (int e = 0; e < 3; e++)
                    {
                        int v0 = fp.T[t + e], v1 = fp.T[t + (e + 1) % 3];
                        long key = v0 < v1 ? ((long)v0 << 32) | (uint)v1 : ((long)v1 << 32) | (uint)v0;
                        edges.TryGetValue(key, out int seen);
                        edges[key] = seen + 1;
                    }
                foreach (KeyValuePair<long, int> kv in edges)
                {
                    if (kv.Value == 2)
                        continue;
                    if (kv.Value > 2)
                    {
                        overTwo++;
                        continue;
                    }
                    Vector3 p0 = fp.V[(int)(kv.Key >> 32)], p1 = fp.V[(int)(uint)kv.Key];
                    // An open edge passes only if it runs at constant x on the lattice from -200,
                    // or at constant z on the lattice from FrontZ.
                    if (!(Mathf.Abs(p0.x - p1.x) < CanyonWeld && OnLine(p0.x, -200f))
                        && !(Mathf.Abs(p0.z - p1.z) < CanyonWeld && OnLine(p0.z, FrontZ)))
                    {
                        offLines++;
                        note = note ?? string.Format(cul0, "far twin open edge off the column lines at {0}",
                            Fmt(0.5f * (p0 + p1)));
                    }
                }
                // Rebuilds the first three non-empty tiles and checks that vertex positions match
                // exactly and that the index counts are equal; index values themselves are not
                // compared.
                if (examined < 3 && fp.Triangles > 0)
                {
                    FinalAscentShoreFlat.CanyonPiece again = CanyonPieceOf(lay, f, hole, CanyonFarRegionOf(r));
                    idOk &= again.V.Count == fp.V.Count && again.T.Count == fp.T.Count;
                    for (int i = 0; idOk && i < again.V.Count; i++)
                        idOk &= again.V[i] == fp.V[i];
                    examined++;
                }
            }
            // Up to 16 over-shared edges are tolerated. triAll must be above zero, so a layout
            // with no far triangles at all fails.
            check(tag + "far twins: one per tile with holes, open only along coarse column lines, repeatable, "
                + "at most 45 % of the detail",
                missing == 0 && offLines == 0 && overTwo <= 16 && idOk && triAll > 0 && triAll <= 0.45f * detail,
                (note != null ? note + "; " : "")
                + string.Format(cul0, "{0} tiles, {1} far triangles for {2} detail ({3:0.0} %), {4} missing, {5} open, {6} over two",
                    tiles, triAll, detail, 100f * triAll / Mathf.Max(1, detail), missing, offLines, overTwo));
            // Reported group count is the highest group index plus one.
            int groups = 0;
            foreach (int gi in group)
                groups = Mathf.Max(groups, gi + 1);
            check(tag + "LOD groups: every detail box switches with each tile it overlaps", boxOverlap,
                string.Format(cul0, "{0} groups for {1} regions", (object)groups, regions.Count));
        }

        /// <summary>
        /// For every ledge, measures rim straightness, rim spread, end taper, underside and ceiling
        /// spread, and keeps the worst value over all ledges. got receives the text, and the result
        /// is true only if all five limits hold. No ledges leave the starting values, which pass.
        /// </summary>
        private static bool CanyonLedgeShapes(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CanyonProbe probe,
            out string got)
        {
            CultureInfo cul = CultureInfo.InvariantCulture;
            float worstRun = 0f, worstSpread = float.MaxValue, worstTaper = float.MaxValue,
                worstUnder = float.MaxValue, worstTop = float.MaxValue;
            foreach (FinalAscentShoreFlat.CanyonLedge L in c.Ledges)
            {
                // Samples probe density at ledge coordinate (x, pr) on the ledge's wall face,
                // pushed y along the face direction ft.
                float Rho(float x, float pr, float y)
                {
                    CanyonFaceAt(c, L.Wall, x, pr, out Vector3 fp, out Vector3 ft);
                    Vector3 p = fp + ft * y;
                    return CanyonRho(probe, p.x, p.y, p.z);
                }
                float RimAt(float x, float y)
                {
                    float t = 0f;
                    while (t < L.Reach + 6f && Rho(x, y, t) > 0f) t += 0.05f;
                    return t;
                }
                float EndAt(float y, int side)
                {
                    // Starts 0.5 beyond one end and steps inward while the ledge density is not
                    // positive, stopping 0.5 from the middle; returns how far that end is set in
                    // at height y.
                    float x = side < 0 ? L.X0 - 0.5f : L.X1 + 0.5f, step = side < 0 ? 0.05f : -0.05f;
                    while (Mathf.Abs(x - 0.5f * (L.X0 + L.X1)) > 0.5f
                        && CanyonLedgeRho(c, L, x, 0.5f, y) <= 0f)
                        x += step;
                    return side < 0 ? x - L.X0 : L.X1 - x;
                }
                List<float> outs = new List<float>();
                // Rim profile every 0.5 units along the ledge, half a unit below its top.
                for (float x = L.X0 + 0.5f; x <= L.X1 - 0.5f; x += 0.5f)
                    outs.Add(RimAt(x, L.Top - 0.5f));
                float hollowRun = 0f, longest = 0f, lo = float.MaxValue, hi = float.MinValue;
                for (int i = 1; i + 1 < outs.Count; i++)
                {
                    // A near-zero second difference marks a straight stretch. hollowRun grows 0.5
                    // for each straight sample and resets on a bend; longest adds 1. Example:
                    // three straight samples in a row give 1.5, then 2.5.
                    hollowRun = Mathf.Abs(outs[i - 1] - 2f * outs[i] + outs[i + 1]) < JellySwirlMin
                        ? hollowRun + 0.5f : 0f;
                    longest = Mathf.Max(longest, hollowRun + 1f);
                    lo = Mathf.Min(lo, outs[i]);
                    hi = Mathf.Max(hi, outs[i]);
                }
                worstRun = Mathf.Max(worstRun, longest);
                // The first and last samples are skipped. With fewer than three samples, lo and hi
                // are never set, hi-lo goes negative and the spread limit fails.
                worstSpread = Mathf.Min(worstSpread, hi - lo);
                float taper = float.MaxValue;
                for (int side = -1; side <= 1; side += 2)
                    taper = Mathf.Min(taper, EndAt(5.5f, side) - EndAt(1f, side));
                worstTaper = Mathf.Min(worstTaper, taper);
                float under = float.MaxValue, at = float.MinValue,
                    top = float.MaxValue, atTop = float.MinValue;
                // Only the inner part, 4 units in from each end, is sampled.
                for (float x = L.X0 + 4f; x <= L.X1 - 4f; x += 0.5f)
                {
                    float u = 0.5f;
                    while (u < 20f && CanyonLedgeRho(c, L, x, u, 1f) > 0f) u += 0.05f;
                    under = Mathf.Min(under, u);
                    at = Mathf.Max(at, u);
                    // Ceiling height is measured only when the ledge top plus its porch and 1
                    // stays below the lip.
                    if (L.Top + CanyonPorchHighest(L) + 1f < c.LipY)
                    {
                        float h = L.Top + 0.5f;
                        while (h < L.Top + 20f && Rho(x, h, -0.5f) <= 0f) h += 0.05f;
                        top = Mathf.Min(top, h - L.Top);
                        atTop = Mathf.Max(atTop, h - L.Top);
                    }
                }
                worstUnder = Mathf.Min(worstUnder, at - under);
                // atTop ≥ top holds only once a ceiling sample was taken; otherwise worstTop keeps
                // its value.
                if (atTop >= top)
                    worstTop = Mathf.Min(worstTop, atTop - top);
            }
            got = string.Format(cul, "longest straight rim {0:0.#} u, least rim spread {1:0.##}, "
                + "least end taper {2:0.##}, least underside spread {3:0.##}, least ceiling spread {4:0.##}",
                worstRun, worstSpread, worstTaper, worstUnder, worstTop);
            return worstRun <= 6f && worstSpread >= 1.0f && worstTaper >= 0.6f
                && worstUnder >= 1.5f && worstTop >= 0.8f;
        }

        /// <summary>
        /// Groups adjacent steep rock triangles in a band of the wall whose normals differ by about
        /// four degrees or less (dot above 0.99756) into facets, with union-find per piece. Returns
        /// the largest facet area with one of its vertices and its normal, the count of facets
        /// above 24, and the mean facet area over all pieces.
        /// </summary>
        private static void CanyonFacets(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CanyonProbe probe,
            FinalAscentShoreFlat.CanyonPiece[] pieces, out float most, out int over, out float mean,
            out Vector3 at, out Vector3 atN)
        {
            at = atN = Vector3.zero;
            most = 0f;
            over = 0;
            double sum = 0d;
            int facets = 0;
            foreach (FinalAscentShoreFlat.CanyonPiece pc in pieces)
            {
                List<Vector3> V = pc.Rock.V;
                List<int> T = pc.Rock.T;
                int n = T.Count / 3;
                int[] parent = new int[n];
                // Union-find root with path halving.
                int Root(int q)
                {
                    while (parent[q] != q) q = parent[q] = parent[parent[q]];
                    return q;
                }
                float[] area = new float[n];
                Vector3[] nm = new Vector3[n];
                bool[] level = new bool[n];
                for (int t = 0; t < n; t++)
                {
                    parent[t] = t;
                    Vector3 pa = V[T[3 * t]], pb = V[T[3 * t + 1]], pc2 = V[T[3 * t + 2]];
                    Vector3 cr = Vector3.Cross(pb - pa, pc2 - pa);
                    area[t] = 0.5f * cr.magnitude;
                    // Degenerate triangles get a zero normal, whose dot product is 0, so they
                    // never merge.
                    nm[t] = cr.sqrMagnitude > 1e-12f ? cr.normalized : Vector3.zero;
                    Vector3 m = (pa + pb + pc2) / 3f;
                    // Steep triangles only (normal y below 0.7), at least 6 below the lip and 18
                    // above the floor bottom, within SideFogEnd in x, where calm is full and
                    // CanyonD is negative.
                    level[t] = Mathf.Abs(nm[t].y) < 0.7f && m.y < c.LipY - 6f
                        && m.y > c.FloorBottom + 16f + 2f
                        && Mathf.Abs(m.x) <= SideFogEnd
                        && CanyonCalmAt(probe, CanyonWallOf(c, m.z), m.x, m.y) >= 0.999f
                        && CanyonD(c, m.x, m.z) < 0f;
                }
                // Maps each edge to the first level triangle using it. A later triangle on that
                // edge merges with that first one if the normals agree.
                Dictionary<long, int> first = new Dictionary<long, int>();
                for (int t = 0; t < n; t++)
                {
                    if (!level[t])
                        continue;
                    for (int e = 0; e < 3; e++)
                    {
                        int a = T[3 * t + e], b = T[3 * t + (e + 1) % 3];
                        long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                        if (first.TryGetValue(key, out int u))
                        {
                            if (Vector3.Dot(nm[t], nm[u]) > 0.99756f)
                            {
                                int ra = Root(t), rb = Root(u);
                                // The higher root goes under the lower, so every root is the
                                // smallest index in its set.
                                parent[Mathf.Max(ra, rb)] = Mathf.Min(ra, rb);
                            }
                        }
                        else
                            first[key] = t;
                    }
                }
                Dictionary<int, float> sums = new Dictionary<int, float>();
                Dictionary<int, Vector3> where = new Dictionary<int, Vector3>(), norm = new Dictionary<int, Vector3>();
                for (int t = 0; t < n; t++)
                {
                    if (!level[t])
                        continue;
                    int r = Root(t);
                    sums.TryGetValue(r, out float s0);
                    sums[r] = s0 + area[t];
                    where[r] = V[T[3 * t]];
                    norm[r] = nm[t];
                }
                foreach (KeyValuePair<int, float> kv in sums)
                {
                    if (kv.Value > most)
                    {
                        most = kv.Value;
                        at = where[kv.Key];
                        atN = norm[kv.Key];
                    }
                    // A single unmerged triangle also counts as one facet.
                    over += kv.Value > 24f ? 1 : 0;
                    sum += kv.Value;
                    facets++;
                }
            }
            // Mean is 0 when no triangle is level.
            mean = facets > 0 ? (float)(sum / facets) : 0f;
        }

        /// <summary>
        /// Compares CanyonFloorAt with the surface actually drawn, on a grid of open floor points,
        /// and at item anchors. Returns the 99th percentile and worst floor gap, the point count,
        /// the largest item gap, and text naming the worst spots.
        /// </summary>
        private static void CanyonFloorMatch(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CanyonProbe probe,
            FinalAscentExitLip.Field f, bool[,] hole, FinalAscentShoreFlat.CanyonPiece[] pieces,
            Dictionary<long, List<Vector2Int>> grid, out float p99, out float worst, out float items,
            out string itemAt, out int count)
        {
            float Drawn(float x, float z, float y)
            {
                // Outside holes the drawn height is the field; inside, a ray cast down from 3
                // above y finds the highest piece surface below.
                return !HoleAt(f, hole, x, z) ? FieldAt(f, x, z) : CanyonRay(pieces, grid, x, y + 3f, z, false);
            }
            // Skips points within R0+3 of a spire or pillar foot and points less than 6 from the
            // wall after lean. It keeps only columns where the rock test 1.5 above the floor gives
            // under < -2.5.
            bool Plain(float x, float z)
            {
                foreach (FinalAscentShoreFlat.CanyonSpire s in c.Spires)
                    if (Near(x, z, s.Foot.x, s.Foot.z, s.R0 + 3f))
                        return false;
                foreach (FinalAscentShoreFlat.CanyonPillar pl in c.Pillars)
                    if (Near(x, z, pl.Foot.x, pl.Foot.z, pl.R0 + 3f))
                        return false;
                if (-CanyonD(c, x, z) - CanyonLeanAt(c, x) < 6f)
                    return false;
                FinalAscentShoreFlat.CanyonCol cc = CanyonColumn(probe, x, z);
                float under;
                CanyonRock(probe, ref cc, cc.Floor + 1.5f, out under);
                return under < -2.5f;
            }
            List<float> gap = new List<float>();
            itemAt = "";
            float wc = 0f;
            // Grid steps CaveBulbMax in x and CaveTubeMax in z, 4 in from the near and far ends.
            for (float gx = -CanyonShowHalf; gx <= CanyonShowHalf; gx += CaveBulbMax)
                for (float gz = c.Zn + 4f; gz <= c.Zf - 4f; gz += CaveTubeMax)
                {
                    if (!Plain(gx, gz))
                        continue;
                    float fl = CanyonFloorAt(c, gx, gz), dr = Drawn(gx, gz, fl);
                    // A missing surface counts as 99 so it lands at the top of the sorted gaps.
                    float gp = float.IsNaN(dr) ? 99f : Mathf.Abs(dr - fl);
                    // Only gaps above 0.5 are named, and the largest wins.
                    if (gp > wc && gp > 0.5f)
                    {
                        wc = gp;
                        itemAt = string.Format(CultureInfo.InvariantCulture, "floor {0:0.##} off at {1} ({2}) / ",
                            gp, Fmt(new Vector3(gx, fl, gz)), HoleAt(f, hole, gx, gz) ? "hole" : "field");
                    }
                    gap.Add(gp);
                }
            gap.Sort();
            count = gap.Count;
            // Index is floor(0.99·count), clamped; 250 points give index 247.
            p99 = count > 0 ? gap[Mathf.Min(count - 1, Mathf.FloorToInt(0.99f * count))] : 0f;
            worst = count > 0 ? gap[count - 1] : 0f;
            items = 0f;
            // Item anchors are hot springs, bubbles, the whale's mid point and the hull, each
            // checked at its own height.
            List<KeyValuePair<string, Vector3>> called = new List<KeyValuePair<string, Vector3>>();
            foreach (FinalAscentShoreFlat.CanyonSlot s in c.Slots)
                if (s.Kind == FinalAscentShoreFlat.CanyonSlotKind.HotSpring || s.Kind == FinalAscentShoreFlat.CanyonSlotKind.Bubble)
                    called.Add(new KeyValuePair<string, Vector3>(s.Kind.ToString(), s.At));
            if (c.Whale != null)
                called.Add(new KeyValuePair<string, Vector3>("Whale", c.Whale.Mid));
            if (c.Hull != null)
                called.Add(new KeyValuePair<string, Vector3>("Hull", c.Hull.At));
            string where = "";
            foreach (KeyValuePair<string, Vector3> it in called)
            {
                float dr = Drawn(it.Value.x, it.Value.z, it.Value.y);
                float gp = float.IsNaN(dr) ? 99f : Mathf.Abs(dr - it.Value.y);
                // items starts at 0, so a location is named only for a positive gap.
                if (gp > items)
                {
                    items = gp;
                    where = it.Key + " at " + Fmt(it.Value);
                }
            }
            // itemAt ends as the worst floor text, then the worst item; either part may be empty.
            itemAt += where;
        }
    }
}
