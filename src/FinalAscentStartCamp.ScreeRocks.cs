/*
 * Shapes the start camp's scree, builds it into one mesh with a collider, and scatters rocks over
 * it. The height form's scree lips are lowered first. LayScreeHang then turns a list of ScreeRun
 * grids, with their shoulders, flanks and fans, into shared vertex and triangle lists, and hangs
 * curtains from their open edges. Rock placement fills the run grids first and hands the remaining
 * budget to the shoulder pass; both share one taken list and a combined cap of 64 rocks.
 * ReserveScree adds bounding circles of the same surfaces to the field's KeepOut list, and
 * ClearOfHangPlans reads that list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    /// <summary>
    /// For each column whose top row is scree and not a dive, drops that corner by 0.5 and the
    /// corner one row below by 0.125. Columns with no top (j &lt; 0) or a NaN corner are skipped.
    /// The lower corner is also skipped when it is NaN or when j is 0.
    /// </summary>
    static void RoundScreeLips(Field f, Form m, EdgePlan plan)
    {
        for (int l = 0; l <= f.Nx; l++)
        {
            int j = plan.Top[l];
            if (!plan.Scree[l] || plan.Dive[l] || j < 0 || float.IsNaN(m.Corner[l, j])) continue;
            m.Corner[l, j] -= 0.5f;
            if (j > 0 && !float.IsNaN(m.Corner[l, j - 1])) m.Corner[l, j - 1] -= 0.5f / 4f;
        }
    }

    /// <summary>
    /// Returns false when a circle of radius r at (px, pz) overlaps a keep-out spot, comparing
    /// squared distance with the squared sum of radii. Without a natural hang, every spot goes
    /// through ClearOfPlans. With one, only spots at or before f.Zf or marked Rock are checked, so
    /// rock spots from ReserveScree are always checked.
    /// </summary>
    static bool ClearOfHangPlans(Field f, float px, float pz, float r)
    {
        if (!NaturalHang(f)) return ClearOfPlans(f.KeepOut, f.KeepOut.Count, px, pz, r);
        foreach (Spot s in f.KeepOut)
        {
            float x = s.X - px, z = s.Z - pz, reach = s.R + r;
            if (s.Z <= f.Zf || s.Rock) { if (x * x + z * z < reach * reach) return false; }
        }
        return true;
    }

    /// <summary>
    /// Builds the fan that fills the step where neighbouring columns j and r have different top
    /// rows; equal tops give null. The column with the lower top is the tip. The edge runs along
    /// the other (rim) column, from the tip's top row to the rim's top: tops 3 and 5 give rows 3, 4
    /// and 5, so three edge points. Tip is stored relative to l, and a NaN corner on the rim makes
    /// the whole fan null.
    /// </summary>
    static Fan FanOf(Field f, Form m, EdgePlan plan, int l, int j, int r)
    {
        if (plan.Top[j] == plan.Top[r]) return null;
        int tip = plan.Top[j] < plan.Top[r] ? j : r;
        int rim = tip == j ? r : j, steps = plan.Top[rim] - plan.Top[tip] + 1;
        Fan s = new() { Tip = tip - l, Edge = new Vector3[steps], Up = new Vector3[steps] };
        for (int c = 0; c < steps; c++)
        {
            int row = plan.Top[tip] + c;
            if (float.IsNaN(m.Corner[rim, row])) return null;
            Vector3 p = Point(f, m, rim, row);
            // Normals come from the height slopes across and along the rim point, so the fan
            // shades like the form around it.
            float hu = Slope(f, m, rim - 1, row, rim + 1, row, p.y), hv = Slope(f, m, rim, row - 1, rim, row + 1, p.y);
            s.Edge[c] = p;
            s.Up[c] = new Vector3(-hu, 1f, -hv).normalized;
        }
        return s;
    }

    /// <summary>
    /// Caps a column's wander at 1.2, scaled down by how sharply its reach differs from the
    /// neighbours'. For example, reaches[i] 2 with a same-row neighbour at 2.5 gives toward 0.5 and
    /// a result of min(1.2, WanderSafe × 4). With no difference, the full 1.2 is returned.
    /// </summary>
    static float WanderOf(float[] reaches, float[] tops, int[] rows, int i)
    {
        float toward = 0f;
        for (int j = i - 1; j <= i + 1; j += 2)
        {
            if (j < 0 || j >= reaches.Length) continue;
            float reach = reaches[j] - reaches[i], top = tops[j] - tops[i];
            // A neighbour in the same row contributes its reach difference; a neighbour in another
            // row contributes the larger of the top difference and the top-plus-reach difference.
            toward = Mathf.Max(toward, rows[j] == rows[i] ? Mathf.Abs(reach) : Mathf.Max(Mathf.Abs(top), Mathf.Abs(top + reach)));
        }
        return toward <= 0f ? 1.2f : Mathf.Min(1.2f, WanderSafe * reaches[i] / toward);
    }

    static int LayScreeHang(List<ScreeRun> runs, Transform ground, Material look, StartPrint print)
    {
        List<Vector3> verts = new();
        List<Vector3> normals = new();
        List<Vector2> uvs = new();
        List<int> tris = new();
        int shoulders = 0;
        foreach (ScreeRun run in runs)
        {
            // Grid vertices are laid column by column, so P[a, j] lands at first + a·(rows + 1) +
            // j. The quad, shoulder and fan index math below depends on this layout.
            int width = run.P.GetLength(0), rows = run.Rows, first = verts.Count;
            for (int a = 0; a < width; a++) for (int j = 0; j <= rows; j++)
            {
                Vector3 p = run.P[a, j];
                // Normals use central differences in both grid directions, one-sided at the
                // borders, and are flipped to point up. A near-zero cross product falls back to
                // straight up.
                Vector3 ground_ = run.P[a, Mathf.Min(j + 1, rows)] - run.P[a, Mathf.Max(j - 1, 0)];
                Vector3 along = run.P[Mathf.Min(a + 1, width - 1), j] - run.P[Mathf.Max(a - 1, 0), j];
                Vector3 raw = Vector3.Cross(ground_, along);
                raw = raw.y < 0f ? -raw : raw;
                verts.Add(p); normals.Add(raw.sqrMagnitude > 1e-8f ? raw.normalized : Vector3.up);
                // UVs are a planar x/z projection at 0.1 per unit, shared by every part of the
                // mesh so the texture lines up across seams.
                uvs.Add(new Vector2(p.x, p.z) * 0.1f);
                if (print is not null) { print.At('g', p.y); print.At('g', p.z); }
            }
            for (int a = 0; a + 1 < width; a++) for (int j = 0; j < rows; j++)
            {
                int ne = first + a * (rows + 1) + j, se = ne + rows + 1;
                Vector3 p = run.P[a, j], q = run.P[a + 1, j + 1];
                // A non-negative Side product for P[a, j+1] and P[a+1, j] against the line P[a,
                // j]–P[a+1, j+1] splits the quad along the P[a, j+1]–P[a+1, j] diagonal. Any other
                // result splits it along P[a, j]–P[a+1, j+1].
                bool natural = Side(p, q, run.P[a, j + 1].x, run.P[a, j + 1].z) * Side(p, q, run.P[a + 1, j].x, run.P[a + 1, j].z) >= 0f;
                tris.Add(ne); tris.Add(ne + 1); tris.Add(natural ? se : se + 1);
                tris.Add(natural ? ne + 1 : ne); tris.Add(se + 1); tris.Add(se);
            }
            foreach (Shoulder s in new[] { run.Left, run.Right })
            {
                if (s is null) continue;
                // Shoulder triangle indices up to rows point into run column Outer, and higher
                // ones point into the edge points appended here. With rows 4, index 3 is P[Outer,
                // 3] and index 6 is the second edge point.
                int at = first + s.Outer * (rows + 1), rim = verts.Count;
                for (int c = 0; c < s.Edge.Length; c++)
                {
                    verts.Add(s.Edge[c]); normals.Add(s.Up[c]); uvs.Add(new Vector2(s.Edge[c].x, s.Edge[c].z) * 0.1f);
                    if (print is not null) { print.At('g', s.Edge[c].y); print.At('g', s.Edge[c].z); }
                }
                foreach (int i in s.Tris) tris.Add(i <= rows ? at + i : rim + i - rows - 1);
                if (s.Flank is not null) LayFlank(s, verts, normals, uvs, tris, print);
                shoulders++;
            }
            foreach (Fan s in run.Fans)
            {
                // Each fan triangle joins row 0 of the tip column to two consecutive edge points.
                // Near-degenerate triangles are skipped, and the sign of the cross product's y
                // decides the winding.
                int at = first + s.Tip * (rows + 1), rim = verts.Count;
                for (int c = 0; c < s.Edge.Length; c++)
                {
                    verts.Add(s.Edge[c]); normals.Add(s.Up[c]); uvs.Add(new Vector2(s.Edge[c].x, s.Edge[c].z) * 0.1f);
                    if (print is not null) { print.At('g', s.Edge[c].y); print.At('g', s.Edge[c].z); }
                }
                Vector3 tip = run.P[s.Tip, 0];
                for (int c = 0; c + 1 < s.Edge.Length; c++)
                {
                    Vector3 raw = Vector3.Cross(s.Edge[c] - tip, s.Edge[c + 1] - tip);
                    if (raw.sqrMagnitude <= 1e-8f) continue;
                    tris.Add(at); tris.Add(raw.y < 0f ? rim + c + 1 : rim + c); tris.Add(raw.y < 0f ? rim + c : rim + c + 1);
                }
            }
        }
        // Everything added after this point is curtain geometry, so sheet counts only the surface
        // vertices, which are returned and printed.
        int sheet = verts.Count;
        foreach (ScreeRun run in runs)
        {
            int width = run.P.GetLength(0), rows = run.Rows;
            // Curtains hang 6 units below the lower end of each segment along the last row.
            for (int a = 0; a + 1 < width; a++)
                ScreeCurtain(verts, normals, uvs, tris, run.P[a, rows], run.P[a + 1, rows], Mathf.Min(run.P[a, rows].y, run.P[a + 1, rows].y) - 6f);
            for (int j = 0; j < rows; j++)
            {
                // Side curtains appear only where no shoulder covers that side, and each drops to
                // 6 below that column's last-row point.
                if (run.Left is null) ScreeCurtain(verts, normals, uvs, tris, run.P[0, j], run.P[0, j + 1], run.P[0, rows].y - 6f);
                if (run.Right is null) ScreeCurtain(verts, normals, uvs, tris, run.P[width - 1, j], run.P[width - 1, j + 1], run.P[width - 1, rows].y - 6f);
            }
            foreach (Shoulder s in new[] { run.Left, run.Right })
            {
                if (s is null) continue;
                if (s.Flank is null)
                {
                    // A shoulder without a flank gets one curtain from the run's outer last-row
                    // corner to the shoulder's last edge point.
                    Vector3 a = run.P[s.Outer, rows], b = s.Edge[s.Edge.Length - 1];
                    ScreeCurtain(verts, normals, uvs, tris, a, b, Mathf.Min(a.y, b.y) - 6f);
                }
                else FlankCurtains(s, verts, normals, uvs, tris);
            }
        }
        if (print is not null) { print.Add('g', sheet); print.Add('g', shoulders); }
        // The mesh and its object are built only when there are triangles and a material, but the
        // vertex count is returned either way.
        if (tris.Count == 0 || look == null) return sheet;
        Mesh mesh = new() { name = "FA_StartCamp Scree" };
        mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
        // UploadMeshData(false) keeps the data readable on the CPU, and the same mesh feeds both
        // renderer and collider.
        mesh.SetTriangles(tris, 0); mesh.RecalculateTangents(); mesh.RecalculateBounds(); mesh.UploadMeshData(false);
        GameObject go = new(mesh.name) { layer = TerrainLayer };
        go.transform.SetParent(ground, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = look;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return sheet;
    }

    /// <summary>
    /// Lowers a and b to floor, never raising them, and adds the panel twice with the corner order
    /// reversed so it faces both ways.
    /// </summary>
    static void ScreeCurtain(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris, Vector3 a, Vector3 b, float floor)
    {
        Vector3 aK = new(a.x, Mathf.Min(floor, a.y), a.z), bK = new(b.x, Mathf.Min(floor, b.y), b.z);
        Panel(verts, normals, uv, tris, a, b, bK, aK); Panel(verts, normals, uv, tris, b, a, aK, bK);
    }

    static void LayFlank(Shoulder s, List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris, StartPrint print)
    {
        Vector3[,] sheet = s.Flank;
        // Flank vertices are row-major, so sheet[a, j] sits at first + a·M + j.
        int F = sheet.GetLength(0), M = sheet.GetLength(1), first = verts.Count;
        for (int a = 0; a < F; a++) for (int j = 0; j < M; j++)
        {
            Vector3 p = sheet[a, j];
            Vector3 up;
            // Along row 0, the first normal copies the shoulder's last Up and the next ones come
            // from FlankUp, so the seam shades smoothly. Rows past the end of FlankUp get computed
            // normals.
            if (j == 0 && a == 0) up = s.Up[s.Up.Length - 1];
            else if (j == 0 && a - 1 < s.FlankUp.Length) up = s.FlankUp[a - 1];
            else
            {
                Vector3 along = sheet[Mathf.Min(a + 1, F - 1), j] - sheet[Mathf.Max(a - 1, 0), j];
                Vector3 across = sheet[a, Mathf.Min(j + 1, M - 1)] - sheet[a, Mathf.Max(j - 1, 0)];
                up = Vector3.Cross(along, across);
                up = up.y < 0f ? -up : up;
                up = up.sqrMagnitude > 1e-8f ? up.normalized : Vector3.up;
            }
            verts.Add(p); normals.Add(up); uv.Add(new Vector2(p.x, p.z) * 0.1f);
            if (print is not null) { print.At('g', p.y); print.At('g', p.z); }
        }
        for (int a = 0; a + 1 < F; a++) for (int j = 0; j + 1 < M; j++)
        {
            int nw = first + a * M + j, se = nw + M + 1;
            // Each quad becomes triangles (nw, nw+1, se) and (nw, se, se−1), and UpTriangle
            // orients both.
            UpTriangle(verts, tris, nw, nw + 1, se); UpTriangle(verts, tris, nw, se, se - 1);
        }
    }

    /// <summary>
    /// Drops near-degenerate triangles and swaps b and c when the cross product points down, so
    /// every kept face points up.
    /// </summary>
    static void UpTriangle(List<Vector3> verts, List<int> tris, int a, int b, int c)
    {
        Vector3 raw = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
        if (raw.sqrMagnitude <= 1e-8f) return;
        tris.Add(a); tris.Add(raw.y < 0f ? c : b); tris.Add(raw.y < 0f ? b : c);
    }

    /// <summary>
    /// Hangs curtains under the flank's last row, its last column, and the single row-0 segment
    /// between columns F−2 and F−1, so F must be at least 2.
    /// </summary>
    static void FlankCurtains(Shoulder s, List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris)
    {
        Vector3[,] sheet = s.Flank;
        int F = sheet.GetLength(0), M = sheet.GetLength(1);
        for (int a = 0; a + 1 < F; a++) ScreeCurtain(verts, normals, uv, tris, sheet[a, M - 1], sheet[a + 1, M - 1], Mathf.Min(sheet[a, M - 1].y, sheet[a + 1, M - 1].y) - 6f);
        for (int j = 0; j + 1 < M; j++) ScreeCurtain(verts, normals, uv, tris, sheet[F - 1, j], sheet[F - 1, j + 1], Mathf.Min(sheet[F - 1, j].y, sheet[F - 1, j + 1].y) - 6f);
        ScreeCurtain(verts, normals, uv, tris, sheet[F - 2, 0], sheet[F - 1, 0], Mathf.Min(sheet[F - 2, 0].y, sheet[F - 1, 0].y) - 6f);
    }

    /// <summary>
    /// Returns 0 without a plot, a "FA_StartScatter" sibling of ground, looks, spans or any wanted
    /// rocks. For example, area 500 with a natural hang gives floor(500 / 70) = 7 rocks.
    /// </summary>
    static int PlaceScreeRocks(Field f, List<ScreeRun> runs, Transform ground, float area)
    {
        PlateauPlot plot = f.Plot;
        Transform scatter = ground.parent != null ? ground.parent.Find("FA_StartScatter") : null;
        if (plot == null || scatter == null) return 0;
        var looks = ScreeLooks(plot.Place, f.Style);
        List<Vector2Int> spans = new();
        for (int a = 0; a < runs.Count; a++) for (int j = 0; j + 1 < runs[a].P.GetLength(0); j++) spans.Add(new Vector2Int(a, j));
        bool natural = NaturalHang(f);
        int want = Mathf.Min(64, Mathf.FloorToInt(area / (natural ? 70f : ScreeArea)));
        if (looks.Count == 0 || spans.Count == 0 || want == 0) return 0;
        // RockTiltMax of 8 or more forces a 24° lean; below that, lean equals RockTiltMax. clear
        // shrinks from ScreeTan by up to ScreeLeanTan as lean nears 24.
        float lean = f.Style.RockTiltMax >= 8f ? 24f : f.Style.RockTiltMax;
        float clear = ScreeTan - ScreeLeanTan * lean / 24f;
        List<Vector3> taken = new();
        // Put parents into plot.Group, so it points at the scatter node until the shoulder rocks
        // are done.
        Transform held = plot.Group; plot.Group = scatter;
        int placed = 0;
        // Each attempt mixes n into the plot seed, so placement repeats for a given seed. Up to
        // four tries per wanted rock absorb rejections.
        for (int n = 0; n < want * 4 && placed < want; n++)
        {
            uint seed = FinalAscentSummitScree.Mix(plot.Seed, ScreeSalt, (uint)n);
            Vector2Int c = spans[Mathf.Min(spans.Count - 1, (int)(FinalAscentSummitScree.Roll(seed, 0) * spans.Count))];
            // For rolls in 0..1, v stays between 0.08 and 0.95, and r uses roll 3 squared, so
            // sizes lean toward 0.7 and reach about 1.8.
            float v = 0.08f + 0.87f * FinalAscentSummitScree.Roll(seed, 2), u = FinalAscentSummitScree.Roll(seed, 1);
            ScreeRun run = runs[c.x];
            Vector3 p = run.At(c.y, u, v);
            float r = 0.7f + 1.0999999f * FinalAscentSummitScree.Roll(seed, 3) * FinalAscentSummitScree.Roll(seed, 3);
            var look = FinalAscentSummitScree.Pick(looks, seed, true, true);
            if (look is null || look.Radius <= 0f || p.x - r < f.WallL || p.x + r > f.WallR || ScreeCrowded(taken, p, r) || !ClearOfHangPlans(f, p.x, p.z, r)) continue;
            // On a dive span, the rock is skipped when its top (p.y + r) sits below the lower lava
            // level. If one side's level is NaN, the other side's is used.
            float lift = clear; bool wet = run.Dive[c.y] || run.Dive[c.y + 1];
            if (wet)
            {
                float a = run.Lava[c.y], b = run.Lava[c.y + 1];
                float side = float.IsNaN(a) ? b : float.IsNaN(b) ? a : Mathf.Min(a, b);
                if (!float.IsNaN(side) && p.y + r < side) continue;
            }
            if (wet | natural)
            {
                // Wet or natural runs sink by the local outward slope, measured 0.05 further along
                // v, minus the lean's share, instead of the fixed clear.
                Vector3 o = run.At(c.y, u, Mathf.Min(1f, v + 0.05f));
                float outward = (p.y - o.y) / Mathf.Max(0.01f, o.z - p.z);
                lift = Mathf.Max(0f, outward - ScreeLeanTan * lean / 24f);
            }
            // grow scales the look to radius r. The base drops by lift·r, plus 35% of the scaled
            // height, plus the scaled Low offset.
            float grow = r / look.Radius, baseY = p.y - lift * r - 0.35f * look.Tall * grow - look.Low * grow;
            // The tilt axis runs mostly along x with z jittered by ±0.25, and tilt varies lean by
            // up to half of RockTiltMax either way.
            Vector3 axis = new(1f, 0f, (FinalAscentSummitScree.Roll(seed, 5) - 0.5f) * 0.5f);
            float tilt = lean + (FinalAscentSummitScree.Roll(seed, 6) - 0.5f) * f.Style.RockTiltMax;
            // taken packs (x, z, radius) into a Vector3, and ScreeCrowded reads it back in that
            // order.
            if (plot.Put(look.Source, "FA_StartScreeRock", new Vector3(p.x, baseY, p.z), FinalAscentSummitScree.Roll(seed, 4) * 360f, tilt, axis, grow, default(StartKeep), true, false, f.Style.RockMaterial, "rock", 'r') != null) { taken.Add(new Vector3(p.x, p.z, r)); placed++; }
        }
        // Shoulder rocks get only the budget left under 64.
        placed += PlaceShoulderRocks(f, runs, looks, taken, lean, 64 - placed);
        plot.Group = held;
        return placed;
    }

    /// <summary>
    /// Collects shoulder and flank triangles with a running total of their x/z area, so a roll
    /// times the total lands on a triangle in proportion to its area.
    /// </summary>
    static int PlaceShoulderRocks(Field f, List<ScreeRun> runs, List<FinalAscentSummitScree.Look> looks, List<Vector3> taken, float lean, int most)
    {
        PlateauPlot plot = f.Plot;
        List<Vector3> faces = new();
        List<float> running = new();
        float total = 0f;
        foreach (ScreeRun run in runs)
        {
            foreach (Shoulder s in new[] { run.Left, run.Right })
            {
                for (int i = 0; s is not null && i + 2 < s.Tris.Count; i += 3)
                {
                    Vector3 a = run.Corner(s, s.Tris[i]), b = run.Corner(s, s.Tris[i + 1]), c = run.Corner(s, s.Tris[i + 2]);
                    total += 0.5f * Mathf.Abs((b.x - a.x) * (c.z - a.z) - (b.z - a.z) * (c.x - a.x));
                    faces.Add(a); faces.Add(b); faces.Add(c); running.Add(total);
                }
                for (int a = 0; s is not null && s.Flank is not null && a + 1 < s.Flank.GetLength(0); a++) for (int j = 0; j + 1 < s.Flank.GetLength(1); j++)
                {
                    Vector3 p = s.Flank[a, j], q = s.Flank[a + 1, j + 1];
                    foreach (Vector3 o in new[] { s.Flank[a, j + 1], s.Flank[a + 1, j] })
                    {
                        // Flank quads split along p–q, and their corners are ordered so each
                        // normal's y is non-negative.
                        bool nw = Vector3.Cross(o - p, q - p).y >= 0f;
                        total += 0.5f * Mathf.Abs((o.x - p.x) * (q.z - p.z) - (o.z - p.z) * (q.x - p.x));
                        faces.Add(p); faces.Add(nw ? o : q); faces.Add(nw ? q : o); running.Add(total);
                    }
                }
            }
        }
        int want = Mathf.Min(most, Mathf.FloorToInt(total / ShoulderArea));
        int placed = 0;
        for (int n = 0; n < want * 4 && placed < want; n++)
        {
            uint seed = FinalAscentSummitScree.Mix(plot.Seed, ShoulderSalt, (uint)n);
            float pick = FinalAscentSummitScree.Roll(seed, 0) * total;
            int i = 0;
            while (i + 1 < running.Count && running[i] < pick) i++;
            Vector3 a = faces[3 * i], b = faces[(3 * i) + 1], c = faces[(3 * i) + 2];
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            // Faces whose unit normal has y under 0.6, steeper than about 53°, are skipped.
            if (normal.y < 0.6f) continue;
            // Taking the square root of one roll and pairing it with a second roll spreads points
            // evenly over the triangle.
            float root = Mathf.Sqrt(FinalAscentSummitScree.Roll(seed, 1)), u = FinalAscentSummitScree.Roll(seed, 2);
            Vector3 at = a + (b - a) * (root * (1f - u)) + (c - a) * (root * u);
            var look = FinalAscentSummitScree.Pick(looks, seed, true, true);
            float r = 0.7f + 1.0999999f * FinalAscentSummitScree.Roll(seed, 3) * FinalAscentSummitScree.Roll(seed, 3);
            if (look is null || look.Radius <= 0f || at.x - r < f.WallL || at.x + r > f.WallR || ScreeCrowded(taken, at, r) || !ClearOfHangPlans(f, at.x, at.z, r)) continue;
            float grow = r / look.Radius;
            // slope is the tangent of the face's incline. tilt reaches the full lean at 45°, and
            // the rock sinks by however much slope exceeds the tilt's share.
            float slope = Mathf.Sqrt((normal.x * normal.x) + (normal.z * normal.z)) / normal.y;
            float tilt = lean * Mathf.Clamp01(slope);
            float sink = Mathf.Max(0f, slope - ScreeLeanTan * tilt / 24f);
            float baseY = at.y - sink * r - 0.35f * look.Tall * grow - look.Low * grow;
            // The axis is horizontal and perpendicular to the normal's horizontal part, so tilting
            // about it leans the rock along the fall line.
            Vector3 axis = new(normal.z, 0f, -normal.x);
            if (plot.Put(look.Source, "FA_StartScreeRock", new Vector3(at.x, baseY, at.z), FinalAscentSummitScree.Roll(seed, 4) * 360f, tilt + (FinalAscentSummitScree.Roll(seed, 6) - 0.5f) * f.Style.RockTiltMax, axis, grow, default(StartKeep), true, false, f.Style.RockMaterial, "rock", 'r') != null)
            { taken.Add(new Vector3(at.x, at.z, r)); placed++; }
        }
        return placed;
    }

    /// <summary>
    /// Uses the style's named scree rocks, preferring those no taller than 1.5× their radius. A
    /// null style, no names, or no matches fall back to LipLooks.
    /// </summary>
    static List<FinalAscentSummitScree.Look> ScreeLooks(ChainInstance place, FinalAscentStartStyle style)
    {
        string[] names = style?.ScreeRocks;
        var named = names != null ? FinalAscentStartPool.Named(place, names) : new List<FinalAscentSummitScree.Look>();
        if (named.Count == 0) return LipLooks(place, style);
        List<FinalAscentSummitScree.Look> slabs = new();
        foreach (var look in named) if (look.Tall <= 1.5f * look.Radius) slabs.Add(look);
        return slabs.Count > 0 ? slabs : named;
    }

    /// <summary>
    /// A spot is crowded when its x/z distance to any placed rock is under both radii plus 0.6; for
    /// example, radii 1 and 1.2 need 2.8 apart.
    /// </summary>
    static bool ScreeCrowded(List<Vector3> taken, Vector3 at, float r)
    {
        foreach (Vector3 p in taken)
        {
            float dx = p.x - at.x, dy = p.y - at.z, reach = p.z + r + 0.6f;
            if (dx * dx + dy * dy < reach * reach) return true;
        }
        return false;
    }

    /// <summary>
    /// Adds a hard rock keep-out circle for each shoulder triangle, flank quad, fan triangle and
    /// run quad, sized to reach the farthest corner in x/z.
    /// </summary>
    static void ReserveScree(Field f, List<ScreeRun> runs)
    {
        foreach (ScreeRun run in runs)
        {
            foreach (Shoulder s in new[] { run.Left, run.Right })
            {
                for (int i = 0; s is not null && i + 2 < s.Tris.Count; i += 3)
                {
                    Vector3 a = run.Corner(s, s.Tris[i]), b = run.Corner(s, s.Tris[i + 1]), c = run.Corner(s, s.Tris[i + 2]);
                    float cx = (a.x + b.x + c.x) / 3f, cz = (a.z + b.z + c.z) / 3f, r = 0f;
                    foreach (Vector3 q in new[] { a, b, c }) r = Mathf.Max(r, (q.x - cx) * (q.x - cx) + (q.z - cz) * (q.z - cz));
                    f.KeepOut.Add(new Spot { X = cx, Z = cz, R = Mathf.Sqrt(r), Rock = true, Hard = true });
                }
                for (int a = 0; s is not null && s.Flank is not null && a + 1 < s.Flank.GetLength(0); a++) for (int j = 0; j + 1 < s.Flank.GetLength(1); j++)
                {
                    Vector3 p = s.Flank[a, j], q = s.Flank[a + 1, j + 1];
                    // Flank quads are centred on the midpoint of their p–q diagonal, while run
                    // quads below use the mean of all four corners.
                    float cx = (p.x + q.x) * 0.5f, cz = (p.z + q.z) * 0.5f, r = 0f;
                    foreach (Vector3 o in new[] { p, s.Flank[a, j + 1], q, s.Flank[a + 1, j] }) r = Mathf.Max(r, (o.x - cx) * (o.x - cx) + (o.z - cz) * (o.z - cz));
                    f.KeepOut.Add(new Spot { X = cx, Z = cz, R = Mathf.Sqrt(r), Rock = true, Hard = true });
                }
            }
            foreach (Fan s in run.Fans)
            {
                Vector3 tip = run.P[s.Tip, 0];
                for (int c = 0; c + 1 < s.Edge.Length; c++)
                {
                    Vector3 a = s.Edge[c], b = s.Edge[c + 1];
                    float cx = (tip.x + a.x + b.x) / 3f, cz = (tip.z + a.z + b.z) / 3f, r = 0f;
                    foreach (Vector3 q in new[] { tip, a, b }) r = Mathf.Max(r, (q.x - cx) * (q.x - cx) + (q.z - cz) * (q.z - cz));
                    f.KeepOut.Add(new Spot { X = cx, Z = cz, R = Mathf.Sqrt(r), Rock = true, Hard = true });
                }
            }
            for (int a = 0; a + 1 < run.P.GetLength(0); a++) for (int j = 0; j < run.Rows; j++)
            {
                Vector3 p = run.P[a, j], q = run.P[a + 1, j], o = run.P[a + 1, j + 1], n = run.P[a, j + 1];
                float cx = (p.x + q.x + o.x + n.x) * 0.25f, cz = (p.z + q.z + o.z + n.z) * 0.25f, r = 0f;
                foreach (Vector3 c in new[] { p, q, o, n }) r = Mathf.Max(r, (c.x - cx) * (c.x - cx) + (c.z - cz) * (c.z - cz));
                f.KeepOut.Add(new Spot { X = cx, Z = cz, R = Mathf.Sqrt(r), Rock = true, Hard = true });
            }
        }
    }
}
