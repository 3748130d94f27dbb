/*
 * Closes the open end of a wall ribbon with three generated pieces, and also places extra spawner
 * tiles beside the wall ends. AlpineEndCore orders the cut line so the closed end comes last and
 * finds its back and outward directions. It stacks the ribbon's end column under climb rows that
 * reach a rim, then derives the flank from that stack, the lid from the flank and the shell from
 * the flank's outer column. AlpineEndPieces runs this for one job, turns flank and shell into
 * coloured grids, colours the lid from the flank's top row, lays the meshes under the job's Bot
 * transform and records counts in the job log. AlpineShoulders places spawner tiles either side of
 * the plane that AlpineMirrorOf finds, and AlpineFlankSelfTest checks the pieces on synthetic
 * walls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

// this file holds FinalAscentGrow's Alpine-end piece core. It closes, tints and
// lays out a wall end's pieces:
// - the flank sheet, from the wall's last column up to the lifted rim;
// - the shell sheet, from the flank's outer column back along the cut line;
// - the lid over the flank's top row.
// It also holds the shoulder tiles that carry the wall's spawners past each
// end, and the self test that checks the pieces.
internal static partial class FinalAscentGrow
{
    // one wall end: the flank climbs from the ribbon's end column to the rim,
    // the lid closes its top row, the shell takes over its last column
    internal static AlpineEnd AlpineEndCore(List<CutPoint> line, Vector3[] upper, IList<Vector3> tris, IList<Vector3> above, float mirrorX, uint salt, StairPlan stairs = null)
    {
        // Fewer than two cut points or two upper points give no end; AlpineEndPieces logs a
        // warning for null and the self test reports a failure.
        if (line == null || line.Count < 2 || upper == null || upper.Length < 2)
        {
            return null;
        }
        // Everything below measures from the ordered line's last point, so the order
        // AlpineShoulderLast returns decides which end is closed.
        List<CutPoint> ordered = AlpineShoulderLast(line, mirrorX);
        float[] dense = AlpineArcs(ordered);
        // The last entry of the arc table serves as the full length of the ordered line.
        float length = dense[dense.Length - 1];
        Vector3 end = ordered[ordered.Count - 1].P;
        Vector3 back = AlpineBackAt(ordered, dense, length);
        // A zero back vector leaves no direction to build along, so the end is dropped.
        if (back == Vector3.zero)
        {
            return null;
        }
        // Rotates back a quarter turn in the XZ plane, mapping (x, z) to (-z, x): back (1, 0, 0)
        // gives outward (0, 0, 1).
        Vector3 outward = new Vector3(-back.z, 0f, back.x);
        CutPoint before = DenseAt(ordered, dense, Mathf.Max(0f, length - 16f), out _);
        // Compares outward with the line's travel over its last 16 m, or from its start if it is
        // shorter. With before at z 0, end at z 10 and outward (0, 0, -1), the product is -10 and
        // outward flips to point past the end.
        if ((end.x - before.P.x) * outward.x + (end.z - before.P.z) * outward.z < 0f)
        {
            outward = -outward;
        }
        // A null triangle list becomes an empty one, so AlpineEndRows always gets a list; only its
        // ribbon rows are kept.
        AlpineEndRows(tris ?? new List<Vector3>(), upper, outward, out _, out Vector3[] ribbon);
        Vector3 top = upper[upper.Length - 1];
        // Passes a ceiling 129.1875 above the ribbon top. In the self test the top is near 1180,
        // so the ceiling is near 1309: geometry up to 1300 gives rim 1300, while geometry up to
        // 1340 gives the ceiling.
        Vector3[] climb = AlpineEndAbove(above ?? new List<Vector3>(), top, outward, 129.1875f + top.y, out float rim);
        // Start holds the ribbon rows first, then the climb rows, so RibbonTop indexes the last
        // ribbon row.
        Vector3[] start = new Vector3[ribbon.Length + climb.Length];
        ribbon.CopyTo(start, 0);
        climb.CopyTo(start, ribbon.Length);
        float[] rows = new float[start.Length];
        for (int row = 0; row < start.Length; row++)
        {
            rows[row] = start[row].y;
        }
        AlpineEnd result = new AlpineEnd { End = end, Out = outward, Back = back, Rows = rows, Start = start, RibbonTop = ribbon.Length - 1, Rim = rim };
        // The flank must exist before the lid and the shell, because both are built from its
        // points.
        result.Flank = AlpineFlankCore(start, outward, back, salt, out result.FlankFace);
        result.Lid = AlpineLidCore(result.Flank);
        // The shell starts on the flank's outer column; the self test requires Shell[0, row] to
        // equal Flank[lastColumn, row].
        int lastColumn = result.Flank.GetLength(0) - 1;
        Vector3[] outer = new Vector3[start.Length];
        for (int row = 0; row < outer.Length; row++)
        {
            outer[row] = result.Flank[lastColumn, row];
        }
        result.Shell = AlpineShellCore(ordered, dense, outer, end, mirrorX, top.y, salt, out result.ShellFace, out result.ShellS, out result.Crossed, stairs);
        return result;
    }

    // a shoulder tile is 60 m wide: its count is the wall spawner's, scaled
    // down to that width
    internal static int AlpineShoulderCount(int count, float width)
    {
        // A zero, negative or NaN width fails this test and yields no tiles.
        if (!(width > 0f))
        {
            return 0;
        }
        // Widths under 60 keep the full count. A count of 100 at width 298 gives 100 × 60 / 298 ≈
        // 20.1, rounded to 20; a count of 50 at width 250 gives 12.
        return Mathf.RoundToInt(count * Mathf.Min(1f, 60f / width));
    }

    internal static bool AlpineShoulderOf(string parent, string name)
    {
        // Exact, case-sensitive matches: only these three child names under a parent named "Rocks"
        // qualify.
        return parent == "Rocks" && (name == "Big (1)" || name == "Small" || name == "Cold");
    }

    /// <summary>
    /// Fingerprints an end from its row count, ribbon top, rim, shell width, crossed flag and every
    /// flank and shell point in array order. It returns 0 for null, and the self test treats a 0
    /// print as a failure.
    /// </summary>
    internal static uint AlpinePrintOf(AlpineEnd e)
    {
        if (e == null)
        {
            return 0u;
        }
        List<object> parts = new List<object> { e.Rows.Length, e.RibbonTop, e.Rim, e.Shell.GetLength(0), e.Crossed };
        foreach (Vector3 point in e.Flank)
        {
            parts.Add(point);
        }
        foreach (Vector3 point in e.Shell)
        {
            parts.Add(point);
        }
        return Print(parts.ToArray());
    }

    // the mirror plane: the midpoint of the widest pair of the first two
    // wall ends
    private static float AlpineMirrorOf(List<AlpineEndJob> jobs, Transform segment)
    {
        // Collects the x of the first and last cut point of each job that has at least two points.
        List<float> ends = [];
        foreach (AlpineEndJob job in jobs)
        {
            if (job.Line != null && job.Line.Count >= 2)
            {
                ends.Add(job.Line[0].P.x);
                ends.Add(job.Line[job.Line.Count - 1].P.x);
            }
        }
        // With fewer than two usable lines there is no pair to compare, so the segment's own x is
        // used.
        if (ends.Count < 4)
        {
            return segment.position.x;
        }
        float widest = -1f;
        float mirror = segment.position.x;
        // Only the first two collected lines take part: each end of the first is paired with each
        // end of the second. For ends 10, 200 and -150, -10, the gaps are 160, 20, 350 and 210, so
        // the mirror is (200 - 150) / 2 = 25. The strict comparison keeps the first pair on a tie.
        for (int left = 0; left < 2; left++)
        {
            for (int right = 2; right < 4; right++)
            {
                if (Mathf.Abs(ends[left] - ends[right]) > widest)
                {
                    widest = Mathf.Abs(ends[left] - ends[right]);
                    mirror = (ends[left] + ends[right]) * 0.5f;
                }
            }
        }
        return mirror;
    }

    private static void AlpineEndPieces(ChainInstance place, AlpineEndJob job, float mirrorX)
    {
        // Any exception is logged as an error and the ribbon end stays open.
        try
        {
            RibbonGrid grid = job.Grid;
            if (grid == null || job.Line == null)
            {
                return;
            }
            int lastColumn = grid.S.Length - 1;
            // Takes the grid's last column when the line's last point lies at least as far from
            // the mirror as its first point, so a tie picks the last column.
            bool farEnd = Mathf.Abs(job.Line[job.Line.Count - 1].P.x - mirrorX) >= Mathf.Abs(job.Line[0].P.x - mirrorX);
            int column = farEnd ? lastColumn : 0;
            // Copies that column's Rows + 1 points, from bottom to top, as the ribbon's upper
            // edge.
            Vector3[] upper = new Vector3[grid.Rows + 1];
            for (int row = 0; row <= grid.Rows; row++)
            {
                upper[row] = grid.P[column, row];
            }
            // The salt mixes the place with "flank " and the wall's side, so each side gets its
            // own repeatable salt.
            AlpineEnd end = AlpineEndCore(job.Line, upper, job.Tris, job.Above, mirrorX, SaltOf(place, "flank " + job.Log.Side), job.Stairs);
            if (end == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Grow Alpine: wall " + job.Log.Side + " has no shoulder end - no flank.");
                return;
            }
            // Rebuilds the same ordered line and arc table that AlpineEndCore used, for the colour
            // and UV lookups.
            List<CutPoint> ordered = AlpineShoulderLast(job.Line, mirrorX);
            float[] dense = AlpineArcs(ordered);
            float length = dense[dense.Length - 1];
            GreenRange(ordered, out float greenLow, out float greenHigh);
            RibbonStyle style = job.Style;
            Vector2 endUv = ordered[ordered.Count - 1].U;
            // Flank rows from below to RibbonTop line up with grid rows 0 to Rows. With RibbonTop
            // 63 and Rows 60, below is 3, and flank row 3 takes grid row 0's colour.
            int below = end.RibbonTop - grid.Rows;
            // the flank's first column keeps the ribbon's own colours where it
            // runs along the ribbon
            RibbonGrid flank = AlpineSheet(end.Flank,
                (i, j) => end.FlankFace[i, j],
                i => endUv,
                (i, j) => i == 0 && j >= below && j <= end.RibbonTop && grid.Colour != null
                    ? grid.Colour[column, j - below]
                    : RibbonColour(ordered, dense, length, end.Flank[i, j], 1f, style, greenLow, greenHigh));
            // Every shell column has one face and takes its UV and colour from its own arc
            // position ShellS, so the shell's colour follows the cut line.
            RibbonGrid shell = AlpineSheet(end.Shell,
                (i, j) => end.ShellFace[i],
                i => DenseAt(ordered, dense, end.ShellS[i], out _).U,
                (i, j) => RibbonColour(ordered, dense, end.ShellS[i], end.Shell[i, j], 1f, style, greenLow, greenHigh));
            int flankColumns = end.Flank.GetLength(0) - 1;
            int topRow = end.Flank.GetLength(1) - 1;
            // Lid vertex 0 takes the colour of the middle flank column's top row (integer halving:
            // 8 columns gives column 4), and vertex p takes flank column p - 1. The lid may
            // therefore have at most two more vertices than the flank's last column index.
            end.Lid.C = new Color[end.Lid.V.Length];
            end.Lid.U = new Vector2[end.Lid.V.Length];
            for (int p = 0; p < end.Lid.V.Length; p++)
            {
                end.Lid.C[p] = flank.Colour[p == 0 ? flankColumns / 2 : p - 1, topRow];
                end.Lid.U[p] = endUv;
            }
            List<GameObject> made = [];
            int triangles = 0;
            triangles += AlpineLaySheet(flank, "Flank", job.Bot, style, made);
            triangles += AlpineLaySheet(shell, "Shell", job.Bot, style, made);
            // The lid is moved into Bot's local space like the sheets; a null mesh is neither laid
            // nor counted.
            Mesh lid = ToMesh(Transformed(end.Lid, job.Bot.worldToLocalMatrix), WallName("Lid", "0"), out _);
            if (lid != null)
            {
                triangles += end.Lid.Triangles;
                made.Add(Lay(WallName("Lid", "0"), lid, job.Bot, style));
            }
            AlpineFace(job.Bot, made);
            // Records this end in the job log; Colliders grows by one for each piece laid.
            job.Log.EndRows = end.Rows.Length;
            job.Log.EndRim = end.Rim;
            job.Log.EndShell = end.Shell.GetLength(0);
            job.Log.EndTriangles = triangles;
            job.Log.EndCrossed = end.Crossed;
            job.Log.EndPrint = AlpinePrintOf(end);
            job.Log.Colliders += made.Count;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"{Tag} Grow Alpine: wall {job.Log?.Side} end pieces failed - ribbon end left open: {ex}");
        }
    }

    /// <summary>
    /// Wraps a point grid as a RibbonGrid. Rows is the last row index, and S is a zeroed array with
    /// one entry per column. Face and colour are evaluated for every cell, while Out and Col keep
    /// each column's row-0 values. The shell's face callback ignores the row, so its faces are
    /// constant down each column.
    /// </summary>
    private static RibbonGrid AlpineSheet(Vector3[,] p, Func<int, int, Vector3> face, Func<int, Vector2> uv, Func<int, int, Color> colour)
    {
        int lastColumn = p.GetLength(0) - 1;
        int lastRow = p.GetLength(1) - 1;
        RibbonGrid sheet = new RibbonGrid
        {
            S = new float[lastColumn + 1],
            Rows = lastRow,
            P = p,
            N = AlpineNormals(p, face),
            Out = new Vector3[lastColumn + 1],
            Col = new Color[lastColumn + 1],
            Uv = new Vector2[lastColumn + 1],
            Face = new Vector3[lastColumn + 1, lastRow + 1],
            Colour = new Color[lastColumn + 1, lastRow + 1]
        };
        for (int column = 0; column <= lastColumn; column++)
        {
            sheet.Uv[column] = uv(column);
            sheet.Out[column] = face(column, 0);
            for (int row = 0; row <= lastRow; row++)
            {
                sheet.Face[column, row] = face(column, row);
                sheet.Colour[column, row] = colour(column, row);
            }
            sheet.Col[column] = sheet.Colour[column, 0];
        }
        return sheet;
    }

    // lays a sheet out in patches of at most 32 x 32 cells, one collider each
    private static int AlpineLaySheet(RibbonGrid g, string what, Transform parent, RibbonStyle style, List<GameObject> made)
    {
        // Counts are cells, not points. Patches share their edge points: 70 columns split into
        // 0–32, 32–64 and 64–70, with the same split over rows.
        int columns = g.P.GetLength(0) - 1;
        int rows = g.Rows;
        int triangles = 0;
        Matrix4x4 toLocal = parent.worldToLocalMatrix;
        for (int from = 0, block = 0; from < columns; from += 32, block++)
        {
            int to = Mathf.Min(from + 32, columns);
            for (int low = 0, band = 0; low < rows; low += 32, band++)
            {
                int high = Mathf.Min(low + 32, rows);
                // Each patch is cut from the grid and moved into the parent's local space before
                // becoming a mesh; only non-null meshes add triangles and a laid object.
                GrowMesh patch = Transformed(GridPatch(g, from, to, low, high), toLocal);
                string name = WallName(what, Label(band, block));
                Mesh mesh = ToMesh(patch, name, out _);
                if (mesh != null)
                {
                    triangles += patch.Triangles;
                    made.Add(Lay(name, mesh, parent, style));
                }
            }
        }
        return triangles;
    }

    // one 60 m tile each side of the mirror plane, 170 out, per stack row of
    // the wall's spawner
    private static int AlpineShoulders(ChainInstance place, PropSpawner spawner, float pitch, float dH, float mirrorX, StairPlan stairs)
    {
        // Only spawners whose right axis lies close to world x (|x| of at least 0.9) and whose
        // area has a positive width get shoulders.
        if (Mathf.Abs(spawner.transform.right.x) < 0.9f || !(spawner.area.x > 0f))
        {
            return 0;
        }
        int made = 0;
        try
        {
            foreach (LineTile tile in StackPlan(pitch, dH, spawner.nrOfSpawns))
            {
                int count = AlpineShoulderCount(tile.Count, spawner.area.x);
                // The z is worked out for every stack row, even rows whose count rounds to zero
                // and get no tile.
                float z = AlpineStackRun(stairs, AlpineTileRise(spawner, tile.Share, float.NaN) + tile.Shift - 700f);
                if (count > 0)
                {
                    foreach (int side in new[] { 1, -1 })
                    {
                        // Invariant culture keeps the index digits the same in every locale, so
                        // tile names stay stable.
                        string name = (side > 0 ? "sR" : "sL") + tile.Index.ToString(CultureInfo.InvariantCulture);
                        PropSpawner shoulder = MakeTile(place, spawner, name).GetComponent<PropSpawner>();
                        // Converts the world target, 170 to each side of the mirror plane, into an
                        // offset from the spawner, rounded by Round16.
                        float x = Round16(mirrorX + side * 170f - spawner.transform.position.x);
                        Move(place, shoulder.transform, new Vector3(x, tile.Shift, z), true);
                        // Width is fixed at 60, matching the scaling in AlpineShoulderCount; depth
                        // is the spawner's depth times this row's share.
                        shoulder.area = new Vector2(60f, spawner.area.y * tile.Share);
                        SetCount(shoulder, count);
                        Noise(shoulder, tile.Index, 0f, 0f);
                        made++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On failure, the tiles already made stay in place and their number is returned.
            Plugin.Log.LogError($"{Tag} Grow Alpine: shoulder tiles of '{spawner.name}' failed after {made}: {ex}");
        }
        return made;
    }

    internal static List<string> AlpineFlankSelfTest()
    {
        List<string> results = [];
        float[,] xz = AlpineTestXz;
        // Five builds: built and again must fingerprint the same; mirrored flips x; capped lets
        // the above geometry reach 1340 so the ceiling applies; bare has rim 0, so there are no
        // above triangles and no climb rows.
        AlpineEnd built = AlpineTestEnd(xz, 1f, 1300f, out List<CutPoint> line, out Vector3[] upper);
        AlpineEnd again = AlpineTestEnd(xz, 1f, 1300f, out _, out _);
        AlpineEnd mirrored = AlpineTestEnd(xz, -1f, 1300f, out _, out _);
        AlpineEnd capped = AlpineTestEnd(xz, 1f, 1340f, out _, out _);
        AlpineEnd bare = AlpineTestEnd(xz, 1f, 0f, out _, out _);
        if (built == null || mirrored == null || again == null || capped == null || bare == null)
        {
            results.Add("FAIL Alpine flank: no wall end built");
            return results;
        }
        int lastColumn = built.Flank.GetLength(0) - 1;
        int lastRow = built.Flank.GetLength(1) - 1;
        int lastShell = built.Shell.GetLength(0) - 1;
        Vector3 top = upper[upper.Length - 1];

        bool IsFinite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);
        bool deterministic = AlpinePrintOf(built) == AlpinePrintOf(again) && AlpinePrintOf(built) != 0u;
        bool finite = true;
        foreach (Vector3 point in built.Flank)
        {
            finite &= IsFinite(point);
        }
        foreach (Vector3 point in built.Shell)
        {
            finite &= IsFinite(point);
        }
        results.Add((deterministic & finite ? "ok   " : "FAIL ") + string.Format("Alpine flank: deterministic and finite ({0}x{1} flank, {2} shell columns)", lastColumn + 1, lastRow + 1, lastShell + 1));

        // The number of flank rows under the ribbon's first row; these come from the test
        // triangles below the cut.
        int below = built.RibbonTop - (upper.Length - 1);
        bool starts = built.Rows[0] < 600f && built.Rows[built.RibbonTop] == top.y;
        for (int row = 0; row <= lastRow; row++)
        {
            starts &= built.Flank[0, row] == built.Start[row] && built.Shell[0, row] == built.Flank[lastColumn, row];
            starts &= row < below || row > built.RibbonTop || built.Flank[0, row] == upper[row - below];
        }
        for (int row = 1; row < below; row++)
        {
            // Those lower rows must start near x 190.4, the outer corner of AlpineTestTris.
            starts &= Mathf.Abs(built.Start[row].x - 190.4f) < 0.2f;
        }
        results.Add((starts ? "ok   " : "FAIL ") + string.Format("Alpine flank: starts on the wall end ({0} rows below the cut from the sections, ribbon column above) and hands its last column to the shell", below));

        float endX = upper[0].x;
        float endZ = upper[0].z;
        // The top flank row sits 4 below the rim and the lid sits on the rim. Without climb
        // geometry, the ribbon top is the last row and the rim is 4 above it.
        bool climbs = built.Rim == 1300f && capped.Rim == 129.1875f + top.y
                      && built.Lid.V[0].y == built.Rim && capped.Lid.V[0].y == capped.Rim
                      && built.Rows[lastRow] == built.Rim - 4f
                      && bare.RibbonTop == bare.Rows.Length - 1 && bare.Rim == bare.Rows[bare.RibbonTop] + 4f;
        int climbRows = lastRow - built.RibbonTop;
        climbs &= climbRows >= 10;
        // Climb rows must rise strictly, by at most 8 each, and column 0 must follow the test
        // face's recede within half a metre.
        for (int row = built.RibbonTop + 1; row <= lastRow; row++)
        {
            float level = built.Rows[row];
            climbs &= level > built.Rows[row - 1] && level - built.Rows[row - 1] <= 8.001f;
            climbs &= Mathf.Abs(built.Flank[0, row].x - endX) <= 0.0625f && Mathf.Abs(built.Flank[0, row].z - (endZ + AlpineTestRecede(level))) <= 0.5f;
        }
        // Finds the largest height of any flank, shell or lid point above its rim across three
        // builds; more than 0.001 fails.
        float over = float.MinValue;
        foreach (AlpineEnd end in new[] { built, mirrored, capped })
        {
            float highest = float.MinValue;
            foreach (Vector3 point in end.Flank)
            {
                highest = Mathf.Max(highest, point.y);
            }
            foreach (Vector3 point in end.Shell)
            {
                highest = Mathf.Max(highest, point.y);
            }
            foreach (Vector3 point in end.Lid.V)
            {
                highest = Mathf.Max(highest, point.y);
            }
            over = Mathf.Max(over, highest - end.Rim);
        }
        climbs &= over <= 0.001f;
        results.Add((climbs ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine flank: climbs the lifted end in {0} rows to the rim (crown {1:0.00}, capped {2:0.00}), never above it (max over {3:0.00})", climbRows, built.Rim, capped.Rim, over));

        // The shell's outer top must sit 50 above the ribbon top, and every shell column must rise
        // strictly row by row.
        bool rises = Mathf.Abs(built.Shell[lastShell, lastRow].y - (top.y + 50f)) <= 0.0625f;
        for (int column = 0; column <= lastShell; column++)
        {
            for (int row = 1; row <= lastRow; row++)
            {
                rises &= built.Shell[column, row].y > built.Shell[column, row - 1].y;
            }
        }
        results.Add((rises ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine shell: rises with the flank at the wall end, keeps its crown {0:0.0} under rim and camp away from it, rows never fold", built.Shell[lastShell, lastRow].y));

        // Both builds use a mirror at x 0, so each shell's last column must land exactly on x 0 at
        // matching heights, with z within 1/16.
        bool meets = built.Crossed && mirrored.Crossed && mirrored.Shell.GetLength(0) == lastShell + 1;
        for (int row = 0; meets && row <= lastRow; row++)
        {
            Vector3 left = built.Shell[lastShell, row];
            Vector3 right = mirrored.Shell[lastShell, row];
            meets &= left.x == 0f && right.x == 0f && left.y == right.y && Mathf.Abs(left.z - right.z) <= 0.0625f;
        }
        results.Add((meets ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine shell: both walls end on the mirror plane at the same row (z {0:0.0}, top {1:0.0})", built.Shell[lastShell, 0].z, built.Shell[lastShell, lastRow].y));

        // the flank's reach past the wall end, row by row: it must stay out,
        // vary, and turn back and forth at least twice
        float nearest = float.MaxValue;
        float farthest = float.MinValue;
        int turns = 0;
        float previous = 0f;
        float trend = 0f;
        bool facesOut = true;
        // A turn counts only when a row's reach changes by more than 0.05 against the last such
        // change; rows 0 and 1 cannot count because previous starts at 0. Faces of inner columns
        // must point away from a point 18 m back inside the wall.
        for (int row = 0; row <= lastRow; row++)
        {
            float reach = float.MinValue;
            Vector3 inside = built.Start[row] + built.Back * 18f;
            for (int column = 0; column <= lastColumn; column++)
            {
                Vector3 offset = built.Flank[column, row] - built.Start[row];
                reach = Mathf.Max(reach, offset.x * built.Out.x + offset.z * built.Out.z);
                Vector3 fromInside = built.Flank[column, row] - inside;
                facesOut &= column == 0 || column == lastColumn || fromInside.x * built.FlankFace[column, row].x + fromInside.z * built.FlankFace[column, row].z > 0f;
            }
            nearest = Mathf.Min(nearest, reach);
            farthest = Mathf.Max(farthest, reach);
            float step = reach - previous;
            if (row > 1 && step * trend < 0f && Mathf.Abs(step) > 0.05f)
            {
                turns++;
            }
            if (row > 0 && Mathf.Abs(step) > 0.05f)
            {
                trend = step;
            }
            previous = reach;
        }
        bool wanders = nearest >= 7f && farthest - nearest >= 10f && turns >= 2 && facesOut;
        results.Add((wanders ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine flank: silhouette wanders outside the wall end (reach {0:0.0}..{1:0.0}, {2} turns), faces out of the curl", nearest, farthest, turns));

        // The lid must have one triangle per flank cell across the top row, and each triangle's
        // cross product must have a non-negative y.
        bool lidUp = built.Lid.Triangles == lastColumn;
        int[] lidTris = built.Lid.Sub[0];
        for (int t = 0; t + 2 < lidTris.Length; t += 3)
        {
            lidUp &= Vector3.Cross(built.Lid.V[lidTris[t + 1]] - built.Lid.V[lidTris[t]], built.Lid.V[lidTris[t + 2]] - built.Lid.V[lidTris[t]]).y >= 0f;
        }
        results.Add((lidUp ? "ok   " : "FAIL ") + "Alpine flank: lid closes the top row facing up");

        float[] dense = AlpineArcs(line);
        GreenRange(line, out float greenLow, out float greenHigh);
        RibbonStyle style = new RibbonStyle { ColourDrift = 30f, ColourJitter = 0.08f, ColourSeed = 7u };
        // A weight of 0 must return the cut colour exactly. With weight 1, all 40 rows must stay
        // within the green range and at least 10 must differ from the cut's green by more than
        // 0.01.
        bool colours = RibbonColour(line, dense, 50f, new Vector3(1f, 2f, 3f), 0f, style, greenLow, greenHigh) == DenseAt(line, dense, 50f, out _).C;
        int varied = 0;
        for (int row = 0; row < 40; row++)
        {
            Color colour = RibbonColour(line, dense, 120f, new Vector3(150f, 700f + row * 13f, 1005f), 1f, style, greenLow, greenHigh);
            colours &= colour.g >= greenLow - 1e-06f && colour.g <= greenHigh + 1e-06f;
            varied += Mathf.Abs(colour.g - DenseAt(line, dense, 120f, out _).C.g) > 0.01f ? 1 : 0;
        }
        colours &= varied >= 10 && AlpineShoulderCount(100, 298f) == 20 && AlpineShoulderCount(50, 250f) == 12;
        results.Add((colours ? "ok   " : "FAIL ") + string.Format("Alpine colour field: cut colour at the seams, green varies inside the wall's range ({0}/40 rows); shoulder counts", varied));
        return results;
    }

    // the test wall's face leans back above 1245
    private static float AlpineTestRecede(float y)
    {
        // Zero up to 1245, then quadratic: at y 1300 the recede is 0.016 × 55² = 48.4.
        return y < 1245f ? 0f : 0.016f * (y - 1245f) * (y - 1245f);
    }

    /// <summary>
    /// Builds a test cut line at height 700 with x multiplied by sign. Each normal comes from a
    /// central difference and is flipped to have non-positive z. Green steps through 0.75 to 0.95:
    /// for i = 1, 7 % 5 is 2, giving 0.85.
    /// </summary>
    internal static List<CutPoint> AlpineTestLine(float[,] xz, float sign)
    {
        List<CutPoint> line = [];
        int count = xz.GetLength(0);
        for (int i = 0; i < count; i++)
        {
            int before = Mathf.Max(0, i - 1);
            int after = Mathf.Min(count - 1, i + 1);
            float dx = (xz[after, 0] - xz[before, 0]) * sign;
            Vector3 normal = new Vector3(xz[after, 1] - xz[before, 1], 0f, -dx).normalized;
            if (normal.z > 0f)
            {
                normal = -normal;
            }
            float green = 0.75f + 0.2f * (i * 7 % 5) / 4f;
            line.Add(new CutPoint
            {
                P = new Vector3(xz[i, 0] * sign, 700f, xz[i, 1]),
                N = normal,
                C = new Color(0.5f, green, 0.4f, 1f),
                U = new Vector2(i * 0.1f, 0f)
            });
        }
        return line;
    }

    /// <summary>
    /// Two triangles from 424 up to the line end; the corner at 190.4 × sign is what the starts
    /// check looks for.
    /// </summary>
    internal static List<Vector3> AlpineTestTris(Vector3 end, float sign)
    {
        List<Vector3> tris = [];
        Vector3 low = new Vector3(170f * sign, 424f, 990f);
        Vector3 lowOut = new Vector3(190.4f * sign, 424f, 988f);
        Vector3 high = new Vector3(170f * sign, 700f, 999f);
        tris.AddRange(new[] { low, lowOut, end, low, end, high });
        return tris;
    }

    /// <summary>
    /// Stacks 8 m rows of two 20 m strips inward from the end, each receding like the test face.
    /// The last row is clamped to rim, and a rim of 0 or less gives nothing. From 1172 to 1300 this
    /// makes 16 rows.
    /// </summary>
    internal static List<Vector3> AlpineTestAbove(Vector3 end, float sign, float from, float rim, Vector3 shift)
    {
        List<Vector3> tris = [];
        for (float y = from; rim > 0f && y < rim; y += 8f)
        {
            float next = Mathf.Min(y + 8f, rim);
            for (int strip = 0; strip < 2; strip++)
            {
                float outerX = end.x - sign * 20f * strip;
                float innerX = end.x - sign * 20f * (strip + 1);
                Vector3 outerLow = new Vector3(outerX, y, end.z + AlpineTestRecede(y));
                Vector3 outerHigh = new Vector3(outerX, next, end.z + AlpineTestRecede(next));
                Vector3 innerLow = new Vector3(innerX, y, end.z + AlpineTestRecede(y));
                Vector3 innerHigh = new Vector3(innerX, next, end.z + AlpineTestRecede(next));
                if (shift != Vector3.zero)
                {
                    outerLow += shift;
                    outerHigh += shift;
                    innerLow += shift;
                    innerHigh += shift;
                }
                tris.AddRange(new[] { outerLow, innerLow, innerHigh, outerLow, innerHigh, outerHigh });
            }
        }
        return tris;
    }

    /// <summary>
    /// The upper column has 60 rows, 8 apart from 700. Inner rows are nudged in z by noise while
    /// the two end rows are not. After snapping, row 0 is forced back onto the line's end point.
    /// </summary>
    private static AlpineEnd AlpineTestEnd(float[,] xz, float sign, float rim, out List<CutPoint> line, out Vector3[] upper)
    {
        line = AlpineTestLine(xz, sign);
        Vector3 end = line[line.Count - 1].P;
        int rows = 60;
        upper = new Vector3[rows + 1];
        for (int row = 0; row <= rows; row++)
        {
            float wobble = row == 0 || row == rows ? 0f : 3f * (FinalAscentSummitScree.Noise(row * 0.3f, 1f, 5u) * 2f - 1f);
            upper[row] = FinalAscentExitLip.Snap(new Vector3(end.x, 700f + row * 8f, end.z - wobble));
        }
        if (upper[0] != end)
        {
            upper[0] = end;
        }
        // The mirror plane is x 0 and the salt is fixed at 99, so repeated builds match.
        return AlpineEndCore(line, upper, AlpineTestTris(end, sign), AlpineTestAbove(end, sign, 1172f, rim, Vector3.zero), 0f, 99u, null);
    }

    // a raised storm lifts everything above 700; a lowered one drops the
    // band's top fully and squeezes the band down to its low edge
    internal static float AlpineStormRise(float top, float dH)
    {
        if (dH > 0f)
        {
            return top > 700f ? dH : 0f;
        }
        if (dH < 0f)
        {
            if (top > AlpineBandHigh)
            {
                return dH;
            }
            if (top > AlpineBandLow)
            {
                float span = AlpineBandHigh + dH - AlpineBandLow;
                return AlpineBandLow + (top - AlpineBandLow) * span / (AlpineBandHigh - AlpineBandLow) - top;
            }
        }
        return 0f;
    }
}
