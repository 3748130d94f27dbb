/*
 * Builds the closing pieces at the shoulder end of an Alpine ribbon wall: a flank sheet that
 * climbs from the wall's end column toward a rim height, a lid over the flank's top row, and a
 * shell sheet that continues from the flank's last column. AlpineEndCore computes the geometry.
 * AlpineEndPieces picks the grid column at the end farther from the mirror X, calls AlpineEndCore,
 * colours and UV-maps the sheets, lays them as meshes under the job's Bot transform and records
 * counts and a print in the job log. AlpineMirrorOf derives that mirror X, AlpineShoulders places
 * paired spawner tiles on either side of it, and AlpineFlankSelfTest checks the geometry on
 * synthetic walls.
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
        /// Returns null when the line has fewer than two points, the upper column has fewer than
        /// two entries, or the back direction is zero; otherwise fills an AlpineEnd. Flank must be
        /// built before Lid, because Lid is made from it, and before Shell, which starts on the
        /// flank's last column.
        /// </summary>
        internal static AlpineEnd AlpineEndCore(List<CutPoint> line, Vector3[] upper, IList<Vector3> tris, IList<Vector3> above, float mirrorX, uint salt, StairPlan stairs = null)
        {
            if (line == null || line.Count < 2 || upper == null || upper.Length < 2) return null;
            var shoulder = AlpineShoulderLast(line, mirrorX);
            float[] dense = AlpineArcs(shoulder);
            // The last entry of the arc array is used as the line's total length and as the far
            // end for sampling below.
            float length = dense[dense.Length - 1];
            Vector3 end = shoulder[shoulder.Count - 1].P;
            Vector3 back = AlpineBackAt(shoulder, dense, length);
            if (back == Vector3.zero) return null;
            // Rotates back a quarter turn in the XZ plane, (x, z) to (-z, x); for example back (1,
            // 0, 0) gives (0, 0, 1).
            Vector3 outward = new Vector3(-back.z, 0f, back.x);
            CutPoint inner = DenseAt(shoulder, dense, Mathf.Max(0f, length - 16f), out _);
            if ((end.x - inner.P.x) * outward.x + (end.z - inner.P.z) * outward.z < 0f) outward = -outward;

            // A null triangle list is replaced by an empty one, so the rows are still produced
            // from the upper column alone.
            AlpineEndRows(tris ?? new List<Vector3>(), upper, outward, out var rows, out var trunkEnd);
            // The start column is trunkEnd followed by sidewall, so this index is also the last
            // trunk row in start, laid and every Flank column.
            int ribbonTop = trunkEnd.Length - 1;
            Vector3 crest = upper[upper.Length - 1];
            // Requests a rim 129.1875 above the crest; the self-test expects the smaller of that
            // height and the top of the above-triangles as Rim.
            Vector3[] sidewall = AlpineEndAbove(above ?? new List<Vector3>(), crest, outward, crest.y + 129.1875f, out float rim);

            Vector3[] start = new Vector3[trunkEnd.Length + sidewall.Length];
            trunkEnd.CopyTo(start, 0);
            sidewall.CopyTo(start, trunkEnd.Length);
            // Rows keeps only the height of each start point, in the same order as start.
            float[] laid = new float[start.Length];
            for (int i = 0; i < start.Length; i++) laid[i] = start[i].y;

            var e = new AlpineEnd { End = end, Out = outward, Back = back, Rows = laid, Start = start, RibbonTop = ribbonTop, Rim = rim };
            e.Flank = AlpineFlankCore(start, outward, back, salt, out e.FlankFace);
            e.Lid = AlpineLidCore(e.Flank);
            int last = e.Flank.GetLength(0) - 1;
            var startWith = new Vector3[start.Length];
            // Copies the flank's last column so the shell's first column coincides with it point
            // for point, as the self-test checks.
            for (int i = 0; i < startWith.Length; i++) startWith[i] = e.Flank[last, i];
            e.Shell = AlpineShellCore(shoulder, dense, startWith, end, mirrorX, crest.y, salt, out e.ShellFace, out e.ShellS, out e.Crossed, stairs);
            return e;
        }

        /// <summary>
        /// Scales count by min(1, 60 / width) and rounds. For count 100 and width 298 the factor is
        /// about 0.2013, giving 20.13, which rounds to 20; widths up to 60 keep the count. Zero,
        /// negative or NaN widths all fail the positive test and yield 0.
        /// </summary>
        internal static int AlpineShoulderCount(int count, float width)
        {
            if (!(width > 0f)) return 0;
            return Mathf.RoundToInt(count * Mathf.Min(1f, 60f / width));
        }

        internal static bool AlpineShoulderOf(string parent, string name) =>
            parent == "Rocks" && (name == "Big (1)" || name == "Small" || name == "Cold");

        /// <summary>
        /// Hashes the scalar results plus every Flank and Shell vertex (each 2D array is walked row
        /// by row) so that two builds can be compared; the lid and face arrays are not part of it.
        /// A null end gives 0.
        /// </summary>
        internal static uint AlpinePrintOf(AlpineEnd e)
        {
            if (e == null) return 0u;
            var parts = new List<object> { e.Rows.Length, e.RibbonTop, e.Rim, e.Shell.GetLength(0), e.Crossed };
            foreach (Vector3 v in e.Flank) parts.Add(v);
            foreach (Vector3 v in e.Shell) parts.Add(v);
            return Print(parts.ToArray());
        }

        /// <summary>
        /// Uses the first and last X of the first two jobs whose lines have at least two points;
        /// any later jobs are ignored.
        /// </summary>
        private static float AlpineMirrorOf(List<AlpineEndJob> jobs, Transform segment)
        {
            var ends = new List<float>();
            foreach (AlpineEndJob job in jobs)
            {
                if (job.Line != null && job.Line.Count >= 2)
                {
                    ends.Add(job.Line[0].P.x);
                    ends.Add(job.Line[job.Line.Count - 1].P.x);
                }
            }
            // With fewer than two usable lines there is no pair to mirror, so the segment's own X
            // is returned.
            if (ends.Count < 4) return segment.position.x;
            float widest = -1f;
            float mirror = segment.position.x;
            // Pairs each end of the first line with each end of the second and returns the
            // midpoint of the widest pair. Ends -200, -20 and 30, 210 give gaps 230, 410, 50, 230;
            // the widest pair is -200 and 210, so the mirror is 5.
            for (int i = 0; i < 2; i++)
                for (int j = 2; j < 4; j++)
                {
                    float gap = Mathf.Abs(ends[i] - ends[j]);
                    if (gap > widest)
                    {
                        widest = gap;
                        mirror = (ends[i] + ends[j]) * 0.5f;
                    }
                }
            return mirror;
        }

        private static void AlpineEndPieces(ChainInstance place, AlpineEndJob job, float mirrorX)
        {
            try
            {
                RibbonGrid g = job.Grid;
                if (g == null || job.Line == null) return;
                int lastS = g.S.Length - 1;
                // The column taken is whichever grid end lies farther from the mirror X; on a tie
                // the last column wins.
                bool farEnd = Mathf.Abs(job.Line[job.Line.Count - 1].P.x - mirrorX) >= Mathf.Abs(job.Line[0].P.x - mirrorX);
                int column = farEnd ? lastS : 0;
                var upper = new Vector3[g.Rows + 1];
                for (int r = 0; r <= g.Rows; r++) upper[r] = g.P[column, r];
                // The salt depends on the wall side, so the two sides of a place get different
                // flank variation.
                AlpineEnd e = AlpineEndCore(job.Line, upper, job.Tris, job.Above, mirrorX, SaltOf(place, "flank " + job.Log.Side), job.Stairs);
                if (e == null)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Alpine: wall " + job.Log.Side + " has no shoulder end - no flank.");
                    return;
                }

                // Recomputes the same shoulder ordering and arcs that AlpineEndCore used, so the
                // colour and UV lookups sample the same line.
                List<CutPoint> ordered = AlpineShoulderLast(job.Line, mirrorX);
                float[] dense = AlpineArcs(ordered);
                float length = dense[dense.Length - 1];
                GreenRange(ordered, out float gLow, out float gHigh);
                RibbonStyle style = job.Style;
                Vector2 endUv = ordered[ordered.Count - 1].U;
                // Number of start rows below the ribbon column; flank rows below through RibbonTop
                // map onto grid rows 0 to g.Rows.
                int below = e.RibbonTop - g.Rows;
                // On column 0, within the ribbon span, the flank copies the grid's own colours so
                // the seam shows no colour step; every other vertex takes a colour from the line
                // field.
                RibbonGrid flank = AlpineSheet(e.Flank, (c, j) => e.FlankFace[c, j], c => endUv,
                    (c, j) => c == 0 && j >= below && j <= e.RibbonTop && g.Colour != null
                        ? g.Colour[column, j - below]
                        : RibbonColour(ordered, dense, length, e.Flank[c, j], 1f, style, gLow, gHigh));
                // Each shell column takes one face direction and the line UV at its own ShellS
                // position, so UVs run along the wall.
                RibbonGrid shell = AlpineSheet(e.Shell, (c, j) => e.ShellFace[c], c => DenseAt(ordered, dense, e.ShellS[c], out _).U,
                    (c, j) => RibbonColour(ordered, dense, e.ShellS[c], e.Shell[c, j], 1f, style, gLow, gHigh));

                int lastColumn = e.Flank.GetLength(0) - 1;
                int topRow = e.Flank.GetLength(1) - 1;
                e.Lid.C = new Color[e.Lid.V.Length];
                e.Lid.U = new Vector2[e.Lid.V.Length];
                // Lid vertex 0 takes the colour of the flank's middle column at the top row; every
                // later vertex p takes the colour of column p - 1. All lid UVs reuse the end UV.
                for (int p = 0; p < e.Lid.V.Length; p++)
                {
                    e.Lid.C[p] = flank.Colour[p == 0 ? lastColumn / 2 : p - 1, topRow];
                    e.Lid.U[p] = endUv;
                }

                var made = new List<GameObject>();
                int triangles = 0;
                triangles += AlpineLaySheet(flank, "Flank", job.Bot, style, made);
                triangles += AlpineLaySheet(shell, "Shell", job.Bot, style, made);
                Mesh lid = ToMesh(Transformed(e.Lid, job.Bot.worldToLocalMatrix), WallName("Lid", "0"), out _);
                if (lid != null)
                {
                    triangles += e.Lid.Triangles;
                    made.Add(Lay(WallName("Lid", "0"), lid, job.Bot, style));
                }
                AlpineFace(job.Bot, made);

                job.Log.EndRows = e.Rows.Length;
                job.Log.EndRim = e.Rim;
                job.Log.EndShell = e.Shell.GetLength(0);
                job.Log.EndTriangles = triangles;
                job.Log.EndCrossed = e.Crossed;
                // The print and counts are logged for comparing builds; Colliders grows by one per
                // laid object.
                job.Log.EndPrint = AlpinePrintOf(e);
                job.Log.Colliders += made.Count;
            }
            catch (Exception ex)
            {
                // Any failure is logged and the ribbon end stays without pieces; pieces laid
                // before the failure are not removed.
                Plugin.Log.LogError(string.Format("{0} Grow Alpine: wall {1} end pieces failed - ribbon end left open: {2}", Tag, job.Log?.Side, ex));
            }
        }

        /// <summary>
        /// Wraps a point grid as a RibbonGrid: dimensions come from the array, S stays all zero,
        /// and face and colour are called once per cell. Out and Col per column are copied from row
        /// 0.
        /// </summary>
        private static RibbonGrid AlpineSheet(Vector3[,] p, Func<int, int, Vector3> face, Func<int, Vector2> uv, Func<int, int, Color> colour)
        {
            int columns = p.GetLength(0) - 1;
            int rows = p.GetLength(1) - 1;
            var g = new RibbonGrid
            {
                S = new float[columns + 1],
                Rows = rows,
                P = p,
                N = AlpineNormals(p, face),
                Out = new Vector3[columns + 1],
                Col = new Color[columns + 1],
                Uv = new Vector2[columns + 1],
                Face = new Vector3[columns + 1, rows + 1],
                Colour = new Color[columns + 1, rows + 1]
            };
            for (int c = 0; c <= columns; c++)
            {
                g.Uv[c] = uv(c);
                g.Out[c] = face(c, 0);
                for (int r = 0; r <= rows; r++)
                {
                    g.Face[c, r] = face(c, r);
                    g.Colour[c, r] = colour(c, r);
                }
                g.Col[c] = g.Colour[c, 0];
            }
            return g;
        }

        /// <summary>
        /// Splits the sheet into patches of at most 32 by 32 cells, each moved into the parent's
        /// local space and laid as its own object. For 70 columns the column starts are 0, 32 and
        /// 64, ending at 32, 64 and 70. Patches whose mesh comes back null are skipped and add no
        /// triangles. A sheet with zero columns or rows lays nothing.
        /// </summary>
        private static int AlpineLaySheet(RibbonGrid g, string what, Transform parent, RibbonStyle style, List<GameObject> made)
        {
            int columns = g.P.GetLength(0) - 1;
            int rows = g.Rows;
            int triangles = 0;
            Matrix4x4 toLocal = parent.worldToLocalMatrix;
            for (int c0 = 0, ci = 0; c0 < columns; c0 += 32, ci++)
            {
                for (int r0 = 0, ri = 0; r0 < rows; r0 += 32, ri++)
                {
                    GrowMesh patch = Transformed(GridPatch(g, c0, Mathf.Min(c0 + 32, columns), r0, Mathf.Min(r0 + 32, rows)), toLocal);
                    string name = WallName(what, Label(ri, ci));
                    Mesh mesh = ToMesh(patch, name, out _);
                    if (mesh == null) continue;
                    triangles += patch.Triangles;
                    made.Add(Lay(name, mesh, parent, style));
                }
            }
            return triangles;
        }

        /// <summary>
        /// Runs only when the spawner's right axis lies mostly along world X (at least 0.9) and its
        /// area width is positive. Each planned tile yields one tile on each side of the mirror X,
        /// at plus and minus 170.
        /// </summary>
        private static int AlpineShoulders(ChainInstance place, PropSpawner spawner, float pitch, float dH, float mirrorX, StairPlan stairs)
        {
            if (Mathf.Abs(spawner.transform.right.x) < 0.9f || !(spawner.area.x > 0f)) return 0;
            int made = 0;
            try
            {
                foreach (LineTile tile in StackPlan(pitch, dH, spawner.nrOfSpawns))
                {
                    int count = AlpineShoulderCount(tile.Count, spawner.area.x);
                    // The z is computed before the zero-count check, so it is evaluated even for
                    // tiles that are skipped.
                    float z = AlpineStackRun(stairs, AlpineTileRise(spawner, tile.Share, float.NaN) + tile.Shift - 700f);
                    if (count <= 0) continue;
                    foreach (int side in new[] { 1, -1 })
                    {
                        string name = (side > 0 ? "sR" : "sL") + tile.Index.ToString(CultureInfo.InvariantCulture);
                        PropSpawner shoulder = MakeTile(place, spawner, name).GetComponent<PropSpawner>();
                        // X is relative to the spawner and rounded through Round16.
                        float x = Round16(mirrorX + side * 170f - spawner.transform.position.x);
                        Move(place, shoulder.transform, new Vector3(x, tile.Shift, z), true);
                        // The 60-unit width matches the 60 used in AlpineShoulderCount, so the
                        // scaled count fits this narrower area.
                        shoulder.area = new Vector2(60f, spawner.area.y * tile.Share);
                        SetCount(shoulder, count);
                        Noise(shoulder, tile.Index, 0f, 0f);
                        made++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Tiles made before an exception stay in place, and their count is both logged and
                // returned.
                Plugin.Log.LogError(string.Format("{0} Grow Alpine: shoulder tiles of '{1}' failed after {2}: {3}", Tag, spawner.name, made, ex));
            }
            return made;
        }

        /// <summary>
        /// Builds five synthetic ends (base, a repeat of it, a mirrored one, one with a higher cap,
        /// one with no above-triangles) and adds one line per check, prefixed "ok   " or "FAIL ".
        /// </summary>
        internal static List<string> AlpineFlankSelfTest()
        {
            var report = new List<string>();
            float[,] xz = AlpineTestXz;
            AlpineEnd end = AlpineTestEnd(xz, 1f, 1300f, out List<CutPoint> line, out Vector3[] upper);
            AlpineEnd again = AlpineTestEnd(xz, 1f, 1300f, out _, out _);
            AlpineEnd mirrored = AlpineTestEnd(xz, -1f, 1300f, out _, out _);
            AlpineEnd capped = AlpineTestEnd(xz, 1f, 1340f, out _, out _);
            AlpineEnd open = AlpineTestEnd(xz, 1f, 0f, out _, out _);
            if (end == null || mirrored == null || again == null || capped == null || open == null)
            {
                report.Add("FAIL Alpine flank: no wall end built");
                return report;
            }

            int lastColumn = end.Flank.GetLength(0) - 1;
            int topRow = end.Flank.GetLength(1) - 1;
            int lastShell = end.Shell.GetLength(0) - 1;
            // The print must match between two identical builds and must be nonzero.
            bool same = AlpinePrintOf(end) == AlpinePrintOf(again) && AlpinePrintOf(end) != 0u;
            bool finite = true;
            foreach (Vector3 v in end.Flank)
            {
                // Summing the components lets one test catch a NaN or infinity in any of them.
                float sum = v.x + v.y + v.z;
                finite &= !float.IsNaN(sum) && !float.IsInfinity(sum);
            }
            foreach (Vector3 v in end.Shell)
            {
                float sum = v.x + v.y + v.z;
                finite &= !float.IsNaN(sum) && !float.IsInfinity(sum);
            }
            report.Add((same && finite ? "ok   " : "FAIL ") + string.Format("Alpine flank: deterministic and finite ({0}x{1} flank, {2} shell columns)", lastColumn + 1, topRow + 1, lastShell + 1));

            // upper has 61 entries, so this is RibbonTop minus 60.
            int below = end.RibbonTop - (upper.Length - 1);
            bool starts = end.Rows[0] < 600f && end.Rows[end.RibbonTop] == upper[upper.Length - 1].y;
            for (int r = 0; r <= topRow; r++)
            {
                starts &= end.Flank[0, r] == end.Start[r] && end.Shell[0, r] == end.Flank[lastColumn, r];
                starts &= r < below || r > end.RibbonTop || end.Flank[0, r] == upper[r - below];
            }
            // Start rows below the ribbon come from the test triangles, whose outer vertex sits at
            // x 190.4.
            for (int r = 1; r < below; r++) starts &= Mathf.Abs(end.Start[r].x - 190.4f) < 0.2f;
            report.Add((starts ? "ok   " : "FAIL ") + string.Format("Alpine flank: starts on the wall end ({0} rows below the cut from the sections, ribbon column above) and hands its last column to the shell", below));

            float footX = upper[0].x;
            float footZ = upper[0].z;
            // The test triangles stop at 1300 and 1340. The first end should keep 1300 as its rim;
            // the second is capped at crest plus 129.1875. With no above-triangles the ribbon
            // reaches the last row, and the rim sits 4 above it.
            bool climbs = end.Rim == 1300f && capped.Rim == 129.1875f + upper[upper.Length - 1].y
                && end.Lid.V[0].y == end.Rim && capped.Lid.V[0].y == capped.Rim
                && end.Rows[topRow] == end.Rim - 4f
                && open.RibbonTop == open.Rows.Length - 1 && open.Rim == open.Rows[open.RibbonTop] + 4f;
            int climbRows = topRow - end.RibbonTop;
            climbs &= climbRows >= 10;
            for (int r = end.RibbonTop + 1; r <= topRow; r++)
            {
                float y = end.Rows[r];
                // Rows above the ribbon must rise strictly, by at most 8 each, and follow the test
                // wall's recede in z.
                climbs &= y > end.Rows[r - 1] && y - end.Rows[r - 1] <= 8.001f;
                climbs &= Mathf.Abs(end.Flank[0, r].x - footX) <= 0.0625f && Mathf.Abs(end.Flank[0, r].z - (footZ + AlpineTestRecede(y))) <= 0.5f;
            }
            float over = float.MinValue;
            foreach (AlpineEnd probe in new[] { end, mirrored, capped })
            {
                float top = float.MinValue;
                foreach (Vector3 v in probe.Flank) top = Mathf.Max(top, v.y);
                foreach (Vector3 v in probe.Shell) top = Mathf.Max(top, v.y);
                foreach (Vector3 v in probe.Lid.V) top = Mathf.Max(top, v.y);
                // Tracks how far any flank, shell or lid vertex rises above its own rim, taking
                // the worst of the three ends.
                over = Mathf.Max(over, top - probe.Rim);
            }
            climbs &= over <= 0.001f;
            report.Add((climbs ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine flank: climbs the lifted end in {0} rows to the rim (crown {1:0.00}, capped {2:0.00}), never above it (max over {3:0.00})", climbRows, end.Rim, capped.Rim, over));

            // The shell's last column must top out 50 above the crest, and no shell row may sit at
            // or below the one beneath it.
            bool shellRises = Mathf.Abs(end.Shell[lastShell, topRow].y - (upper[upper.Length - 1].y + 50f)) <= 0.0625f;
            for (int c = 0; c <= lastShell; c++)
                for (int r = 1; r <= topRow; r++)
                    shellRises &= end.Shell[c, r].y > end.Shell[c, r - 1].y;
            report.Add((shellRises ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine shell: rises with the flank at the wall end, keeps its crown {0:0.0} under rim and camp away from it, rows never fold", end.Shell[lastShell, topRow].y));

            bool meets = end.Crossed && mirrored.Crossed && mirrored.Shell.GetLength(0) == lastShell + 1;
            for (int r = 0; meets && r <= topRow; r++)
            {
                Vector3 mine = end.Shell[lastShell, r];
                Vector3 theirs = mirrored.Shell[lastShell, r];
                // With mirrorX 0, both walls' final shell columns must lie exactly on x = 0 at
                // equal heights.
                meets &= mine.x == 0f && theirs.x == 0f && mine.y == theirs.y && Mathf.Abs(mine.z - theirs.z) <= 0.0625f;
            }
            report.Add((meets ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine shell: both walls end on the mirror plane at the same row (z {0:0.0}, top {1:0.0})", end.Shell[lastShell, 0].z, end.Shell[lastShell, topRow].y));

            float minReach = float.MaxValue;
            float maxReach = float.MinValue;
            int turns = 0;
            float lastReach = 0f;
            float lastStep = 0f;
            bool facesOut = true;
            for (int r = 0; r <= topRow; r++)
            {
                float reach = float.MinValue;
                // Reference point 18 units along back from each start point; interior flank faces
                // must point away from it in XZ.
                Vector3 curl = end.Start[r] + end.Back * 18f;
                for (int c = 0; c <= lastColumn; c++)
                {
                    Vector3 offset = end.Flank[c, r] - end.Start[r];
                    // Reach is the farthest outward XZ distance of a flank row from its start
                    // point.
                    reach = Mathf.Max(reach, offset.x * end.Out.x + offset.z * end.Out.z);
                    Vector3 fromCurl = end.Flank[c, r] - curl;
                    facesOut &= c == 0 || c == lastColumn || fromCurl.x * end.FlankFace[c, r].x + fromCurl.z * end.FlankFace[c, r].z > 0f;
                }
                minReach = Mathf.Min(minReach, reach);
                maxReach = Mathf.Max(maxReach, reach);
                float step = reach - lastReach;
                // A turn is a sign change between successive steps larger than 0.05; smaller steps
                // do not replace lastStep.
                if (r > 1 && step * lastStep < 0f && Mathf.Abs(step) > 0.05f) turns++;
                if (r > 0 && Mathf.Abs(step) > 0.05f) lastStep = step;
                lastReach = reach;
            }
            bool wanders = minReach >= 7f && maxReach - minReach >= 10f && turns >= 2 && facesOut;
            report.Add((wanders ? "ok   " : "FAIL ") + string.Format(CultureInfo.InvariantCulture, "Alpine flank: silhouette wanders outside the wall end (reach {0:0.0}..{1:0.0}, {2} turns), faces out of the curl", minReach, maxReach, turns));

            // The lid must have one triangle per flank column gap, each with an upward (y ≥ 0)
            // cross-product normal.
            bool lidUp = end.Lid.Triangles == lastColumn;
            int[] tri = end.Lid.Sub[0];
            for (int t = 0; t + 2 < tri.Length; t += 3)
                lidUp &= Vector3.Cross(end.Lid.V[tri[t + 1]] - end.Lid.V[tri[t]], end.Lid.V[tri[t + 2]] - end.Lid.V[tri[t]]).y >= 0f;
            report.Add((lidUp ? "ok   " : "FAIL ") + "Alpine flank: lid closes the top row facing up");

            float[] dense = AlpineArcs(line);
            GreenRange(line, out float gLow, out float gHigh);
            var style = new RibbonStyle { ColourDrift = 30f, ColourJitter = 0.08f, ColourSeed = 7u };
            // With weight 0 the field must return the line's own colour exactly.
            bool colour = RibbonColour(line, dense, 50f, new Vector3(1f, 2f, 3f), 0f, style, gLow, gHigh) == DenseAt(line, dense, 50f, out _).C;
            int varied = 0;
            for (int r = 0; r < ShelfTries; r++)
            {
                Color c = RibbonColour(line, dense, CitadelColumnHall, new Vector3(LandmarkOver, 700f + r * GloomRestRadius, 1005f), 1f, style, gLow, gHigh);
                // Each sampled green must stay inside the wall's green range, allowing 1e-6 of
                // slack.
                colour &= c.g >= gLow - 1e-06f && c.g <= gHigh + 1e-06f;
                varied += Mathf.Abs(c.g - DenseAt(line, dense, CitadelColumnHall, out _).C.g) > HullTeeReach ? 1 : 0;
            }
            colour &= varied >= 10 && AlpineShoulderCount(100, 298f) == TerrainLayer && AlpineShoulderCount(50, TropicsSpan) == AlpineFlankColumns;
            report.Add((colour ? "ok   " : "FAIL ") + string.Format("Alpine colour field: cut colour at the seams, green varies inside the wall's range ({0}/40 rows); shoulder counts", varied));
            return report;
        }

        /// <summary>
        /// Zero below 1245, then quadratic: y 1270 gives 0.016 × 25² = 10.
        /// </summary>
        private static float AlpineTestRecede(float y) =>
            y < 1245f ? 0f : 0.016f * (y - 1245f) * (y - 1245f);

        /// <summary>
        /// Builds a test cut line at height 700 with X mirrored by sign. Each normal is (dz, 0,
        /// -dx) from neighbouring points, using one-sided differences at the ends, flipped so that
        /// z ≤ 0. Green cycles through values from 0.75 to 0.95; i = 1 gives 7 % 5 = 2, so 0.85.
        /// </summary>
        internal static List<CutPoint> AlpineTestLine(float[,] xz, float sign)
        {
            var line = new List<CutPoint>();
            int count = xz.GetLength(0);
            for (int i = 0; i < count; i++)
            {
                int prev = Mathf.Max(0, i - 1);
                int next = Mathf.Min(count - 1, i + 1);
                float dx = (xz[next, 0] - xz[prev, 0]) * sign;
                Vector3 normal = new Vector3(xz[next, 1] - xz[prev, 1], 0f, -dx).normalized;
                if (normal.z > 0f) normal = -normal;
                float green = 0.75f + 0.2f * (i * 7 % 5) / 4f;
                line.Add(new CutPoint
                {
                    P = new Vector3(xz[i, 0] * sign, 700f, xz[i, 1]),
                    N = normal,
                    C = new Color(0.5f, green, 0.4f, 1f),
                    U = new Vector2(i * TrunkKeep, 0f)
                });
            }
            return line;
        }

        internal static List<Vector3> AlpineTestTris(Vector3 end, float sign)
        {
            // Two triangles share foot and end; outer lies 20.4 beyond foot in x.
            var foot = new Vector3(170f * sign, 424f, 990f);
            var outer = new Vector3(190.4f * sign, 424f, 988f);
            var top = new Vector3(170f * sign, 700f, 999f);
            return new List<Vector3> { foot, outer, end, foot, end, top };
        }

        /// <summary>
        /// Stacks 8-unit bands from `from` up to rim, clipping the last band at rim, each two quads
        /// wide, stepping toward the mirror by NudgeRise per quad and receding in z with height. A
        /// rim of 0 or less gives an empty list.
        /// </summary>
        internal static List<Vector3> AlpineTestAbove(Vector3 end, float sign, float from, float rim, Vector3 shift)
        {
            var tris = new List<Vector3>();
            for (float y = from; rim > 0f && y < rim; y += 8f)
            {
                float y1 = Mathf.Min(y + 8f, rim);
                for (int k = 0; k < 2; k++)
                {
                    float x0 = end.x - sign * NudgeRise * k;
                    float x1 = end.x - sign * NudgeRise * (k + 1);
                    var a = new Vector3(x0, y, end.z + AlpineTestRecede(y));
                    var b = new Vector3(x0, y1, end.z + AlpineTestRecede(y1));
                    var c = new Vector3(x1, y, end.z + AlpineTestRecede(y));
                    var d = new Vector3(x1, y1, end.z + AlpineTestRecede(y1));
                    if (shift != Vector3.zero)
                    {
                        a += shift;
                        b += shift;
                        c += shift;
                        d += shift;
                    }
                    tris.AddRange(new[] { a, c, d, a, d, b });
                }
            }
            return tris;
        }

        private static AlpineEnd AlpineTestEnd(float[,] xz, float sign, float rim, out List<CutPoint> line, out Vector3[] upper)
        {
            line = AlpineTestLine(xz, sign);
            Vector3 end = line[line.Count - 1].P;
            const int rows = 60;
            upper = new Vector3[rows + 1];
            for (int r = 0; r <= rows; r++)
            {
                // Wobbles z by 3 × (2n - 1), where n is the noise sample, on interior rows only,
                // so the first and last rows stay on the line.
                float wobble = r == 0 || r == rows ? 0f : 3f * (FinalAscentSummitScree.Noise(r * 0.3f, 1f, 5u) * 2f - 1f);
                upper[r] = FinalAscentExitLip.Snap(new Vector3(end.x, 700f + r * 8f, end.z - wobble));
            }
            // Snapping may move row 0, so it is forced back onto the line's last point.
            if (upper[0] != end) upper[0] = end;
            return AlpineEndCore(line, upper, AlpineTestTris(end, sign), AlpineTestAbove(end, sign, 1172f, rim, Vector3.zero), 0f, 99u);
        }

        /// <summary>
        /// A rise only raises tops above 700. A drop applies in full above AlpineBandHigh. Between
        /// the band limits it returns the offset that remaps top linearly, giving 0 at
        /// AlpineBandLow. Zero or NaN dH, and tops at or below the band, give 0.
        /// </summary>
        internal static float AlpineStormRise(float top, float dH)
        {
            if (dH > 0f) return top > 700f ? dH : 0f;
            if (dH < 0f)
            {
                if (top > AlpineBandHigh) return dH;
                if (top > AlpineBandLow)
                {
                    float span = AlpineBandHigh + dH - AlpineBandLow;
                    return AlpineBandLow + (top - AlpineBandLow) * span / 214.5f - top;
                }
            }
            return 0f;
        }
    }
}
