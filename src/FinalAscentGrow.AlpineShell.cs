/*
 * Builds the pieces of a mirrored alpine line's end and checks them. AlpineShoulderLast orders a
 * cut line so its end farthest from the mirror plane comes last, and AlpineArcs turns it into
 * running XZ distances; AlpineBackAt and AlpineShellCore sample the line by those distances, and
 * the self-test passes the same pair through AlpineShellClearance. AlpineEndAt finds terrain
 * crossings at a given height, which AlpineEndRows and AlpineEndAbove use to seat rows of columns
 * on the ground. AlpineFlankCore sweeps a curved grid out from a start column, AlpineLidCore fans
 * a cap over a grid's top row, and AlpineShellCore sweeps a shell back along the line from its end
 * toward the mirror plane. AlpineStairSelfTest builds stair grids, ledges and a wall end from test
 * data and reports one "ok" or "FAIL" line per group of checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>The shoulder the line comes down is whichever of its ends is the farther from the mirror plane, whatever order the shape was written in.</summary>
        internal static List<CutPoint> AlpineShoulderLast(List<CutPoint> line, float mirrorX)
        {
            // Works on a copy, so the caller's list keeps its order. For example, with mirrorX 0,
            // ends at x = 30 and x = 2 are reversed so the x = 30 end is last, while ends at x =
            // -5 and x = 20 are left as they are. On a tie the order is kept. An empty line throws
            // here.
            var tilted = new List<CutPoint>(line);
            if (Mathf.Abs(tilted[0].P.x - mirrorX) > Mathf.Abs(tilted[tilted.Count - 1].P.x - mirrorX))
            {
                tilted.Reverse();
            }
            return tilted;
        }

        /// <summary>Running distance along the mirrored line, one entry per point.</summary>
        internal static float[] AlpineArcs(List<CutPoint> line)
        {
            // arcs[0] stays 0, so the first point is at distance zero. Only x and z count and
            // height is ignored: points (0,0), (3,4), (3,10) give 0, 5, 11. An empty line gives an
            // empty array.
            var arcs = new float[line.Count];
            for (var i = 1; i < line.Count; i++)
            {
                var dx = line[i].P.x - line[i - 1].P.x;
                var dz = line[i].P.z - line[i - 1].P.z;
                arcs[i] = arcs[i - 1] + Mathf.Sqrt(dx * dx + dz * dz);
            }
            return arcs;
        }

        /// <summary>
        /// The line's back at a distance along it: perpendicular to the chord from 16 m behind to 16 m ahead, turned away from the points' normals.
        /// </summary>
        internal static Vector3 AlpineBackAt(List<CutPoint> line, float[] dense, float s)
        {
            // Both window ends are clamped to the line, so near either end the chord is shorter
            // than 32 m and lopsided rather than extending past the line.
            var last = dense[dense.Length - 1];
            var a = DenseAt(line, dense, Mathf.Clamp(s - 16f, 0f, last), out _);
            var b = DenseAt(line, dense, Mathf.Clamp(s + 16f, 0f, last), out _);
            var mid = DenseAt(line, dense, Mathf.Clamp(s, 0f, last), out _);
            // Turns the horizontal chord (dx, dz) a quarter turn to (dz, -dx). For a chord along
            // +x with dx = 10 this gives (0, 0, -10).
            var chord = new Vector3(b.P.z - a.P.z, 0f, -(b.P.x - a.P.x));
            // The normals at the three samples are summed so that one odd normal does not decide
            // the side. If the chord points the same way as that sum, it is flipped so the back
            // faces away from the normals.
            var basin = a.N + b.N + mid.N;
            if (chord.x * basin.x + chord.z * basin.z > 0f)
            {
                chord = -chord;
            }
            // A zero-length chord, such as when the window collapses onto one point, gives
            // Vector3.zero instead of a NaN direction.
            return chord.sqrMagnitude > 1e-12f ? chord.normalized : Vector3.zero;
        }

        /// <summary>Where the triangles' edges cross height y within reach of the end, the crossing farthest along the outward wins.</summary>
        internal static bool AlpineEndAt(IList<Vector3> tris, float y, Vector3 end, Vector3 outward, float reach, out Vector3 p)
        {
            // If nothing qualifies, p is left at end and the method returns false, so callers can
            // keep using p either way.
            p = end;
            var best = float.MinValue;
            var found = false;
            // Triangles are read as consecutive vertex triples. Any one or two leftover vertices
            // at the end are ignored.
            for (var i = 0; i + 2 < tris.Count; i += 3)
            {
                for (var k = 0; k < 3; k++)
                {
                    var v0 = tris[i + k];
                    var v1 = tris[i + (k + 1) % 3];
                    // An edge counts only when exactly one end is strictly above y. A vertex
                    // sitting exactly at y counts as below, and the two ends then always differ in
                    // height, so the division below is never by zero.
                    if (v0.y > y != v1.y > y)
                    {
                        // Linear interpolation along the edge. For example, with v0.y = 0, v1.y =
                        // 10 and y = 4, t = 0.4.
                        var t = (y - v0.y) / (v1.y - v0.y);
                        var x = v0.x + t * (v1.x - v0.x);
                        var z = v0.z + t * (v1.z - v0.z);
                        var dx = x - end.x;
                        var dz = z - end.z;
                        // Reach is tested on horizontal distance only, because every candidate
                        // already lies at height y.
                        if (dx * dx + dz * dz <= reach * reach)
                        {
                            // Scores the crossing by its horizontal projection on outward, so the
                            // crossing pushed farthest outward wins. Edges shared by two triangles
                            // are scored twice, which does not change the result.
                            var far = dx * outward.x + dz * outward.z;
                            if (far > best)
                            {
                                best = far;
                                p = new Vector3(x, y, z);
                                found = true;
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The flank's start column: rows at most 8 m apart from half a metre over the lowest terrain within 30 m of the hike up to the hike, each on the terrain's
        /// outermost crossing where there is one, followed by the upper points.
        /// </summary>
        internal static void AlpineEndRows(IList<Vector3> tris, Vector3[] upper, Vector3 outward, out float[] rows, out Vector3[] start)
        {
            // upper[0] is taken as the hike point. Rows below it are built from the ground up to
            // its height, and upper itself is appended unchanged.
            var hike = upper[0];
            var made = hike.y;

            // Starts at the hike's own height, so the ground level found can never lie above the
            // hike.
            var gnd = made;
            for (var i = 0; i < tris.Count; i++)
            {
                var ax = tris[i].x - hike.x;
                var az = tris[i].z - hike.z;
                // 900 is 30 squared, so only vertices within 30 m horizontally of the hike count.
                // Height is not limited.
                if (ax * ax + az * az <= 900f)
                {
                    gnd = Mathf.Min(gnd, tris[i].y);
                }
            }
            gnd = Round16(gnd + 0.5f);
            var ys = new List<float>();
            var pts = new List<Vector3>();
            // If the hike stands less than 4 m over the raised ground level, no rows are added
            // below it and the result is just upper.
            if (made - gnd >= 4f)
            {
                // n = ceil(gap / 8) keeps rows at most 8 m apart. For example, a gap of 29.5 m
                // gives n = 4 and a step of 7.375 m. Rows run from j = 0 to n - 1, so the hike
                // height itself comes from upper[0] and is not repeated.
                var n = Mathf.Max(1, Mathf.CeilToInt((made - gnd) / 8f));
                var step = (made - gnd) / n;
                // Before any crossing is found, rows sit under the hike's own x and z.
                var last = new Vector3(hike.x, 0f, hike.z);

                // rows with no crossing take the position of the next row that has one
                var run = new List<int>();
                // pts starts empty here, so pts index h equals the row index j stored in run.
                for (var j = 0; j < n; j++)
                {
                    var jlo = Round16(gnd + j * step);
                    // Every row searches from the hike, not from the previous row, within 30 m
                    // horizontally.
                    if (AlpineEndAt(tris, jlo, hike, outward, 30f, out var got))
                    {
                        last = FinalAscentExitLip.Snap(got);
                        // Rows that missed are moved back onto this crossing at their own heights.
                        // Misses after the last crossing keep the last position found, or the
                        // hike's if none was found.
                        foreach (var h in run)
                        {
                            pts[h] = new Vector3(last.x, ys[h], last.z);
                        }
                        run.Clear();
                    }
                    else
                    {
                        run.Add(j);
                    }
                    ys.Add(jlo);
                    pts.Add(new Vector3(last.x, jlo, last.z));
                }
            }
            foreach (var p in upper)
            {
                ys.Add(p.y);
                pts.Add(p);
            }
            rows = ys.ToArray();
            start = pts.ToArray();
        }

        /// <summary>
        /// A column over the from point, rows at most 8 m apart up to 4 m under the highest point ahead of it (capped), each on the outermost crossing of the terrain above;
        /// rim is that highest point, or 4 m over the from point when there is no room for a column.
        /// </summary>
        internal static Vector3[] AlpineEndAbove(IList<Vector3> above, Vector3 from, Vector3 outward, float cap, out float rim)
        {
            float wall;
            int n;
            float step;
            Vector3[] col;
            Vector3 got;
            // rim defaults to 4 m over the from point and is overwritten only when a column is
            // built.
            rim = from.y + 4f;
            var high = float.MinValue;
            for (var i = 0; i < above.Count; i++)
            {
                var ax = above[i].x - from.x;
                var az = above[i].z - from.z;
                // Only points not more than 30 m behind the from point along outward count. With
                // none, high stays float.MinValue, wall becomes very low and the method returns an
                // empty column.
                if (above[i].y > high && ax * outward.x + az * outward.z >= -30f)
                {
                    high = above[i].y;
                }
            }
            // The lower of the highest point and the cap is floored to a 1/16 m step.
            wall = Mathf.Floor(Mathf.Min(high, cap) * 16f) / 16f;
            // A column needs wall to be at least 8 m over from.y: 4 m kept clear under the wall
            // plus at least 4 m of rise. Otherwise the column is empty and rim keeps its default.
            if (wall - 4f - from.y < 4f)
            {
                return new Vector3[0];
            }
            rim = wall;
            // For example, with from.y = 100 and wall = 130 the rise is 26 m, so n = 4 and step =
            // 6.5. Rows are at 106.5, 113, 119.5 and 126, and the last row is exactly wall - 4
            // rather than rounded.
            n = Mathf.Max(1, Mathf.CeilToInt(((wall - 4f) - from.y) / 8f));
            step = (wall - 4f - from.y) / n;
            col = new Vector3[n];
            var last = from;
            for (var j = 1; j <= n; j++)
            {
                var jhi = j == n ? wall - 4f : Round16(from.y + j * step);
                // Each row searches from the previous row's snapped position, so the column can
                // walk outward as it climbs. On a miss it keeps the previous x and z. The from
                // point itself is not a row.
                if (AlpineEndAt(above, jhi, last, outward, 30f, out got))
                {
                    last = FinalAscentExitLip.Snap(got);
                }
                col[j - 1] = new Vector3(last.x, jhi, last.z);
            }
            return col;
        }

        /// <summary>
        /// Returns a [column, row] grid with AlpineFlankColumns + 1 columns across and one row per
        /// start point; face receives each point's push direction. Column 0 is the start column
        /// exactly. Along t = column / AlpineFlankColumns, each row moves out along outward by the
        /// bump 3·fade·t(1-t), which is zero at both ends and 0.75·fade at the middle. It moves
        /// back by 36·(3t² - 2t³), which reaches 36 m at the last column. Noise then dents it along
        /// the curve's normal.
        /// </summary>
        internal static Vector3[,] AlpineFlankCore(Vector3[] start, Vector3 outward, Vector3 back, uint salt, out Vector3[,] face)
        {
            var n = start.Length - 1;
            var cols = AlpineFlankColumns;
            var grid = new Vector3[cols + 1, n + 1];
            face = new Vector3[cols + 1, n + 1];

            var rise = start[0].y;
            // Clamped to at least 1 m so a flat start column does not divide by zero.
            var climb = Mathf.Max(1f, start[n].y - rise);
            var salt0 = salt ^ FlankSalt;
            for (var j = 0; j <= n; j++)
            {
                var y = start[j].y;
                // The division by 0.75 cancels the bump's peak factor, so at t = 0.5 the outward
                // offset is exactly AlpineFlankFoot - 24·Smooth(...). The Smooth argument runs
                // from 0 at the bottom row to 1 at the top row.
                var fade = (AlpineFlankFoot + -24f * FinalAscentExitLip.Smooth((y - rise) / climb)) / 0.75f;
                // The argument is the row's distance below the top row over 40 m, which is 0 at
                // the top row itself.
                var hold = FinalAscentExitLip.Smooth((start[n].y - y) / 40f);
                for (var i = 0; i <= cols; i++)
                {
                    var t = (float)i / cols;
                    var st1 = t * (1f - t);
                    var cut = 3f * fade * st1;

                    // cutr is 36 times the smoothstep of t, and backr below is its derivative in t
                    // (216·t(1-t)), just as cutt is the derivative of cut.
                    var cutr = 36f * t * t * (3f - 2f * t);
                    var cutt = 3f * fade * (1f - 2f * t);
                    var backr = 216f * st1;

                    // Swaps the curve's tangent components (outward·cutt + back·backr). When
                    // outward and back are perpendicular unit vectors, this gives a direction
                    // perpendicular to the tangent in their plane. At t = 0 backr is zero, so the
                    // direction lies along back, with its sign set by fade.
                    var dir = (outward * backr) - (back * cutt);
                    // Falls back to outward when both derivatives vanish.
                    dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : outward;
                    // The two noise octaves are weighted 0.65 and 0.35, adding up to 1.
                    var wave = 0.65f * FinalAscentSummitScree.Noise(y / 110f, t * RestPondDip + 3.1f, salt0)
                        + 0.35f * FinalAscentSummitScree.Noise(y / 36.300003f, t * 2.6f + 7.7f, salt0 ^ 158u);

                    // 4·st1 is 0 at both edge columns and 1 at the middle, so the dent peaks at
                    // 22·hold·wave there and never moves the start column or the far column.
                    var dent = 4f * st1 * 22f * hold * wave;

                    var pos = i == 0 ? start[j] : start[j] + outward * cut + back * cutr + dir * dent;
                    // Each point keeps its row's exact height before snapping, so rows stay level.
                    // Column 0 is left unsnapped so it matches start exactly.
                    grid[i, j] = i == 0 ? pos : FinalAscentExitLip.Snap(new Vector3(pos.x, y, pos.z));
                    face[i, j] = dir;
                }
            }
            return grid;
        }

        internal static GrowMesh AlpineLidCore(Vector3[,] flank)
        {
            var n = flank.GetLength(0) - 1;
            var top = flank.GetLength(1) - 1;
            var mid = (flank[0, top] + flank[n, top]) * 0.5f;
            // 4 m over the top edge
            var lid = new GrowMesh { V = new Vector3[n + 2], N = new Vector3[n + 2] };
            // The apex stands over the midpoint of the top row's two end points, 4 m above column
            // 0's top point.
            lid.V[0] = FinalAscentExitLip.Snap(new Vector3(mid.x, flank[0, top].y + 4f, mid.z));
            lid.N[0] = Vector3.up;
            for (var i = 0; i <= n; i++)
            {
                lid.V[i + 1] = flank[i, top];
                lid.N[i + 1] = Vector3.up;
            }
            var tris = new List<int>();
            // A fan with one triangle per top-row span, n in all, each handed to Facing with
            // Vector3.up. Every normal is up.
            for (var i = 0; i < n; i++)
            {
                Facing(lid.V, tris, 0, i + 1, i + 2, Vector3.up);
            }
            lid.Sub.Add(tris.ToArray());
            return lid;
        }

        /// <summary>
        /// Builds the shell as an [station, row] grid. Station 0 is flankLast itself, and later
        /// stations step back along the line from its end. faces gets each station's back
        /// direction, and arcs gets each station's distance from the line's start. crossed reports
        /// whether the walk hit the mirror plane. A non-null stairs also shifts each point in z by
        /// the stair run at its height.
        /// </summary>
        internal static Vector3[,] AlpineShellCore(List<CutPoint> line, float[] dense, Vector3[] flankLast, Vector3 end, float mirrorX, float ribbonTop, uint salt, out Vector3[] faces, out float[] arcs, out bool crossed, StairPlan stairs = null)
        {
            var last = dense[dense.Length - 1];

            // The side of the mirror plane holding end is the shell's own side, and stations on or
            // past the plane stop the walk.
            var faceSide = end.x >= mirrorX ? 1f : -1f;
            var cut = new List<Vector3>();
            var rad = new List<Vector3>();
            var at = new List<float>();
            crossed = false;
            const float reach = 36f;
            var taken = 0f;
            // Stations come every 8 m back from the line's end, each placed 36 m along the local
            // back at height 0. The walk ends after the station at the line's start (next = 0), or
            // at the mirror plane.
            while (true)
            {
                var next = Mathf.Max(0f, last - taken);
                var b = AlpineBackAt(line, dense, next);
                var q = DenseAt(line, dense, next, out _);
                var pt = new Vector3(q.P.x + b.x * reach, 0f, q.P.z + b.z * reach);
                // The first station is never clipped, so even when it lies past the plane the
                // shell has at least one station.
                if (cut.Count > 0 && (pt.x - mirrorX) * faceSide <= 0f)
                {
                    // the first station past the plane takes the line's place, so the shell never crosses it
                    var before = cut[cut.Count - 1];
                    // Fraction of the way from the previous station to this one at which x meets
                    // mirrorX. For example, with before.x = 10, pt.x = -6 and mirrorX = 0, frac =
                    // 10/16 = 0.625.
                    var frac = (before.x - mirrorX) / (before.x - pt.x);
                    var meet = Vector3.LerpUnclamped(before, pt, frac);
                    var final = Vector3.LerpUnclamped(rad[rad.Count - 1], b, frac);
                    cut.Add(new Vector3(mirrorX, 0f, meet.z));
                    rad.Add(final.sqrMagnitude > 1e-12f ? final.normalized : b);
                    // at[last] is taken - 8, so the clipped station's distance is the previous one
                    // plus 8·frac.
                    at.Add(at[at.Count - 1] + (taken - at[at.Count - 1]) * frac);
                    crossed = true;
                    break;
                }
                cut.Add(pt);
                rad.Add(b);
                at.Add(taken);
                if (next <= 0f)
                {
                    break;
                }
                taken += 8f;
            }
            var n = cut.Count - 1;
            var m = flankLast.Length - 1;
            var high = flankLast[0].y;
            var lo0 = flankLast[m].y;
            // Rows are rescaled from flankLast's height span (flankLast[0] up to flankLast[m]).
            // The span is clamped to at least 1 m so a flat column does not divide by zero.
            var climb = Mathf.Max(1f, lo0 - high);

            var lip = ribbonTop + 50f;
            var head = at[n];
            var salt0 = salt ^ ShellSalt;
            var outer = new Vector3[n + 1, m + 1];
            faces = rad.ToArray();
            arcs = new float[n + 1];
            for (var j = 0; j <= n; j++)
            {
                var rim = at[j];
                // at counts back from the line's end, so the distance from the start is last minus
                // at, floored at 0 after a clipped station.
                arcs[j] = Mathf.Max(0f, last - rim);

                var fade = FinalAscentExitLip.Smooth(rim / 40f);
                // The top height moves from flankLast's top (lo0), where Smooth(rim/40) is 0,
                // toward 50 m over ribbonTop, where it is 1.
                var rate = lip + (lo0 - lip) * (1f - fade);
                var fadeIn = FinalAscentExitLip.Smooth((rim - 10f) / 30f);
                // The noise drag fades in from 10 m past the end. It also fades out over the last
                // 30 m before a clipped head station, so the station pinned to the plane is not
                // pushed off it.
                var fadeOut = crossed ? FinalAscentExitLip.Smooth((head - rim) / 30f) : 1f;
                for (var i = 0; i <= m; i++)
                {
                    if (j == 0)
                    {
                        // Station 0 copies the flank's last column, so the shell joins the flank
                        // with no gap.
                        outer[0, i] = flankLast[i];
                        continue;
                    }

                    // Maps flankLast's row heights proportionally onto high..rate, so row order
                    // and relative spacing are kept.
                    var y = high + (flankLast[i].y - high) / climb * (rate - high);

                    // min(y - high, rate - y) is 0 at the bottom and top rows, so those rows get
                    // no drag.
                    var shape = FinalAscentExitLip.Smooth(Mathf.Min(y - high, rate - y) / 16f);
                    var drag = 5f * shape * (fadeIn * fadeOut) * (FinalAscentSummitScree.Noise(rim / 26f, y / 40f, salt0) * 2f - 1f);

                    // Each row's horizontal offset of the flank column from station 0's spot is
                    // carried along and scaled by 1 - fade. Near the end the shell keeps the
                    // flank's profile, and farther back it relaxes onto the stations. The z part
                    // strips the stair run first, because the run is added back at the new height.
                    var wall = (flankLast[i].x - (end.x + faces[0].x * reach)) * (1f - fade);
                    var wallZ = (flankLast[i].z - AlpineShellRun(stairs, flankLast[i].y - end.y) - (end.z + faces[0].z * reach)) * (1f - fade);
                    var q = new Vector3(cut[j].x + wall + (faces[j].x * drag), y, cut[j].z + wallZ + (faces[j].z * drag) + AlpineShellRun(stairs, y - end.y));

                    if (crossed && j == n)
                    {
                        // The clipped head station is put exactly on the mirror plane, drag
                        // included.
                        q.x = mirrorX;
                    }
                    outer[j, i] = FinalAscentExitLip.Snap(q);
                }
            }

            return outer;
        }

        // how far back the shell runs at a height over the cut: nothing without stairs or below the cut, the run under the step at that height, the full run past the top
        internal static float AlpineShellRun(StairPlan stairs, float rise)
        {
            // No stairs, or a height at or under the cut, gives no run.
            if (stairs == null || rise <= 0f)
            {
                return 0f;
            }
            // Within the stairs' height it uses the y component of the foot of the step at that
            // rise. At or above the full height it uses the whole run.
            return rise < stairs.Height ? stairs.Foot(stairs.StepAt(rise)).y : stairs.Run;
        }

        // the normal at each grid point from its neighbours in both directions, turned to agree with the facing direction, which stands in where the grid is degenerate
        internal static Vector3[,] AlpineNormals(Vector3[,] p, Func<int, int, Vector3> facing)
        {
            var n = p.GetLength(0) - 1;
            var m = p.GetLength(1) - 1;
            var normals = new Vector3[n + 1, m + 1];
            for (var j = 0; j <= n; j++)
            {
                for (var i = 0; i <= m; i++)
                {
                    // Central differences along both grid directions, one-sided at the edges
                    // because indices are clamped. A single row or column gives a zero difference,
                    // and the result falls back to facing.
                    var along = p[Mathf.Min(j + 1, n), i] - p[Mathf.Max(j - 1, 0), i];
                    var cross = p[j, Mathf.Min(i + 1, m)] - p[j, Mathf.Max(i - 1, 0)];
                    // Only the normal's sign is fixed by facing, which is called once per point,
                    // so the winding of the two difference vectors does not matter.
                    var normal = Vector3.Cross(cross, along);
                    var outward = facing(j, i);
                    if (Vector3.Dot(normal, outward) < 0f)
                    {
                        normal = -normal;
                    }
                    normals[j, i] = normal.sqrMagnitude > 1e-12f ? normal.normalized : outward;
                }
            }
            return normals;
        }

        /// <summary>Checks the Alpine stair plans, rows, walls, ledges, shell and spawner aims.</summary>
        internal static List<string> AlpineStairSelfTest()
        {
            var lines = new List<string>();
            void Check(string what, bool ok)
            {
                // Each check adds one line starting with "ok   " or "FAIL ". The whole list is
                // returned, and failures do not throw.
                lines.Add((ok ? "ok   " : "FAIL ") + what);
            }

            var alpine = PlanOf(ChainKind.Alpine);
            // Alpine must have stairs overall but no stair plan at depths 50 and 100.
            var flights = alpine.Stairs != null && StairPlanOf(ChainKind.Alpine, 50) == null && StairPlanOf(ChainKind.Alpine, 100) == null;
            var shortest = float.MaxValue;
            var deepest = float.MinValue;
            var steepest = 0f;
            foreach (var depth in new[] { 200, 300, 400, 500 })
            {
                var g = alpine.Growth[depth];
                foreach (var seed in new[] { 0u, 19088743u, 12513025u })
                {
                    var plan = StairPlanOf(ChainKind.Alpine, depth, seed);
                    // At depths 200 to 500 each plan must have 4, 8, 12 or 16 steps, and its last
                    // foot must equal the growth entry's (y, z).
                    flights &= plan != null && plan.Steps == 4 * (depth / 100 - 1) && plan.Foot(plan.Steps) == new Vector2(g.y, g.z);
                    for (var i = 1; flights && i <= plan.Steps; i++)
                    {
                        var what = plan.Foot(i - 1);
                        var now = plan.Foot(i);
                        // Ledge depth is the rise between feet minus that step's lean. Steepness
                        // is lean over the horizontal difference between feet.
                        var ledge = now.y - what.y - plan.Leans[i];
                        shortest = Mathf.Min(shortest, ledge);
                        deepest = Mathf.Max(deepest, ledge);
                        steepest = Mathf.Max(steepest, plan.Leans[i] / (now.x - what.x));

                        // JogAt must be zero at both seams along a step's width and at both
                        // contour ends just before each foot.
                        flights &= plan.JogAt(0f, 50f * i, AlpineContourLength) == 0f
                            && plan.JogAt(g.y, 50f * i, AlpineContourLength) == 0f
                            && plan.JogAt(now.x - 1f, 0f, AlpineContourLength) == 0f
                            && plan.JogAt(now.x - 1f, AlpineContourLength, AlpineContourLength) == 0f;
                    }
                }
            }
            flights &= shortest >= 8.93f && deepest <= 22f && steepest <= AlpineColourJitter;
            Check(FormattableString.Invariant($"Alpine stairs: 4/8/12/16 steps on the growth, ledges {shortest:0.0}-{deepest:0.0} deep, lean at most {steepest:0.000} of a pitch, no jog at the seams"), flights);

            var plan2 = StairPlanOf(ChainKind.Alpine, 300, 161u);
            var path = StairPathOf(plan2);
            var s = path.Length;
            var rows = StairRows(path, plan2.Steps, 8f, 0f);
            // The plain rows must be exactly ceil(s/8) + 1 evenly spaced stops, with at least 2
            // spans and the last stop exactly s.
            var steps = Mathf.Max(2, Mathf.CeilToInt(s / 8f));
            var stepped = rows.Length == steps + 1;
            for (var i = 0; stepped && i <= steps; i++)
            {
                stepped &= rows[i] == (i == steps ? s : s * i / steps);
            }
            var ribbed = StairRows(path, plan2.Steps, 8f, 3f);
            stepped &= ribbed[0] == 0f && ribbed[ribbed.Length - 1] == s && ribbed.Length - 1 < Mathf.CeilToInt(s / 4f);
            for (var i = 1; stepped && i <= plan2.Steps; i++)
            {
                // The ribbed rows must include every step's crest and foot exactly.
                stepped &= Array.IndexOf(ribbed, path.Crest[i]) >= 0 && Array.IndexOf(ribbed, path.Foot[i]) >= 0;
            }
            for (var i = 1; stepped && i < ribbed.Length; i++)
            {
                var mid = 0.5f * (ribbed[i - 1] + ribbed[i]);
                var interior = false;
                for (var k = 1; k <= plan2.Steps; k++)
                {
                    // A span counts as interior when its midpoint lies strictly between some
                    // step's crest and foot. Such spans may be at most 3 m, others at most 8 m,
                    // each with 0.001 m tolerance.
                    interior |= mid > path.Crest[k] && mid < path.Foot[k];
                }
                stepped &= ribbed[i] > ribbed[i - 1] && ribbed[i] - ribbed[i - 1] <= (interior ? 3f : 8f) + 0.001f;
            }
            Check($"Alpine stairs: {ribbed.Length - 1} rows (uniform {steps}), corners kept, walls every {8f}, ledges every {3f}", stepped);

            // The same test line is built with sign 1 and -1, and each is ordered so its end
            // farther from x = 0 comes last.
            var inner = AlpineShoulderLast(AlpineTestLine(AlpineTestXz, 1f), 0f);
            var eastout = AlpineShoulderLast(AlpineTestLine(AlpineTestXz, -1f), 0f);

            var motif = AlpineStyleCore();
            motif.LedgeRow = 3f;
            motif.SeracSeed = 387777u;
            motif.ColourDrift = 45f;
            motif.ColourJitter = AlpineColourJitter;
            motif.ColourSeed = 786693u;
            var ascent = StairCore(inner, plan2, motif, 161u);
            var descent = StairCore(eastout, plan2, motif, 161u);
            if (ascent == null || descent == null)
            {
                Check("Alpine stairs: no grid woven", false);
                return lines;
            }
            var cols = ascent.S.Length - 1;
            var rowN = ascent.Rows;
            var arcS = AlpineArcs(inner);

            // the bottom row on the cut line and the top one a full run and rise away
            var built = descent.S.Length == cols + 1 && descent.Rows == rowN;
            for (var i = 0; built && i <= cols; i++)
            {
                var on = DenseAt(inner, arcS, ascent.S[i], out _).P;
                // Rows are compared with ==, so row 0 must sit exactly on the dense line point and
                // the top row exactly height up and run along z.
                built &= ascent.P[i, 0] == on && ascent.P[i, rowN] == new Vector3(on.x, on.y + plan2.Height, on.z + plan2.Run);
            }
            Check(FormattableString.Invariant($"Alpine stairs: row 0 on the cut line, top row on line + (0, {plan2.Height:0}, {plan2.Run:0}) exactly ({cols + 1}x{rowN + 1} grid)"), built);

            // the right wall is the left wall's mirror image
            var drift = 0f;
            for (var i = 0; i <= cols && descent.S.Length == cols + 1; i++)
            {
                for (var j = 0; j <= rowN && descent.Rows == rowN; j++)
                {
                    var o = ascent.P[i, j];
                    var mirror = descent.P[i, j];
                    // Mirror means x negated while y and z match. The largest difference over
                    // every point is measured and must stay within AlpineColourJitter.
                    drift = Mathf.Max(drift, Mathf.Max(Mathf.Abs(o.x + mirror.x), Mathf.Max(Mathf.Abs(o.y - mirror.y), Mathf.Abs(o.z - mirror.z))));
                }
            }
            Check(FormattableString.Invariant($"Alpine stairs: right and left walls are mirror images (max {drift:0.000})"), built && drift <= AlpineColourJitter);

            // every inner ledge has level faces
            var ledges = LedgesOf(ascent, plan2, Vector3.zero);
            var climbs = true;
            var faces = 0;
            // Inner ledges are steps 1 to Steps - 1. Each needs a box with positive width and at
            // least one cell.
            for (var i = 1; i < plan2.Steps; i++)
            {
                climbs &= ledges.Box[i].width > 0f && ledges.Cells[i].Count > 0;
            }
            faces = ledges.Faces;
            Check($"Alpine stairs: every inner ledge has level faces ({faces} faces)", climbs && faces > 0);

            var own = AlpineLedgesOwnSide(ledges, 0f, 1f);
            // faces was read before this call, so the check requires the call to lower
            // ledges.Faces by two per counted quad. The mirrored descent must count the same
            // number of quads.
            var riseOnly = own > 0 && ledges.Faces == faces - 2 * own && ledges.Faces > 0
                && AlpineLedgesOwnSide(LedgesOf(descent, plan2, Vector3.zero), 0f, -1f) == own;
            for (var i = 1; i < plan2.Steps; i++)
            {
                riseOnly &= ledges.Box[i].width > 0f;
                foreach (var cell in ledges.Cells[i].Values)
                {
                    foreach (var earlier in cell)
                    {
                        // Each cell entry is unpacked by shift and mask into a column and row
                        // index of a quad.
                        var q = earlier >> AlpineFlankColumns;
                        var r = earlier & 4095;
                        // The four corner x values must sum to zero or more, so every kept quad's
                        // centre is on the positive side of x = 0.
                        riseOnly &= ascent.P[q, r].x + ascent.P[q + 1, r].x + ascent.P[q + 1, r + 1].x + ascent.P[q, r + 1].x >= 0f;
                    }
                }
            }
            Check($"Alpine stairs: ledges past the mirror plane dropped ({own} quads), every inner ledge keeps its own side", riseOnly);

            var soft = AlpineStyleCore();
            soft.LedgeRow = 3f;
            soft.Serac = 0f;
            soft.SeracSeed = motif.SeracSeed;
            var flat = StairCore(inner, plan2, soft, 161u);
            var ribbonMaster = 0f;
            var backUnder = 0f;
            for (var i = 0; flat != null && i <= cols; i++)
            {
                for (var j = 0; j <= rowN; j++)
                {
                    var q = ascent.P[i, j] - flat.P[i, j];
                    var away = q.magnitude;
                    // Points whose face is steeper than CitadelDamageCosWide in y are treated as
                    // ledge points and must move at most 0.75 against the serac-free grid. At
                    // least one other point must move 1 m or more.
                    if (Mathf.Abs(ascent.Face[i, j].y) > CitadelDamageCosWide)
                    {
                        ribbonMaster = Mathf.Max(ribbonMaster, away);
                    }
                    else
                    {
                        backUnder = Mathf.Max(backUnder, away);
                    }
                }
            }
            // The colour field must exist with the ice style and be null with a default
            // RibbonStyle.
            var clean = ascent.Colour != null && StairCore(inner, plan2, new RibbonStyle(), 161u).Colour == null;
            Check(FormattableString.Invariant($"Alpine stairs: seracs bulge the walls (up to {backUnder:0.00}), ledges keep them off ({ribbonMaster:0.00}); colour field only with the ice style"), flat != null && ribbonMaster <= 0.75f && backUnder >= 1f && clean);

            var bottom = new Vector3[rowN + 1];
            for (var j = 0; j <= rowN; j++)
            {
                // The stair grid's last column is the stair column the wall end starts from.
                bottom[j] = ascent.P[cols, j];
            }
            var edge = inner[inner.Count - 1].P;
            var upperRim = AlpineTestTris(edge, 1f);

            var upperOut = AlpineTestAbove(edge, 1f, 692f, AlpineRim, new Vector3(0f, plan2.Height, plan2.Run));
            var end = AlpineEndCore(inner, bottom, upperRim, upperOut, 0f, 99u, plan2);
            // The same wall end is built with the stair plan and without it, so the clearance can
            // be compared.
            var wall = AlpineEndCore(inner, bottom, upperRim, upperOut, 0f, 99u, null);
            if (end == null || wall == null)
            {
                Check("Alpine stairs: no wall end built", false);
                return lines;
            }

            // the flank's first column ends in the stair column's rows
            var mine = end.RibbonTop - rowN;
            // The flank's column 0 must repeat the stair column's rows exactly, ending at
            // RibbonTop.
            var above = mine >= 0;
            for (var q = mine; above && q <= end.RibbonTop; q++)
            {
                above &= end.Flank[0, q] == bottom[q - mine];
            }

            var shellClearance = AlpineShellClearance(end, ascent, inner, arcS, plan2.Height);
            var wallClearance = AlpineShellClearance(wall, ascent, inner, arcS, plan2.Height);
            // With stairs the shell must stay at least 8 m behind the steps. Without the run it
            // must come in front of them, showing the run is what clears them.
            Check(FormattableString.Invariant($"Alpine stairs: flank starts on the stair column, shell keeps {shellClearance:0.0} behind the steps (without the run {wallClearance:0.0})"), above && shellClearance >= 8f && wallClearance < 0f);

            var fourSteps = StairPlanOf(ChainKind.Alpine, 500, 161u);
            var kept = AlpineStackRun(null, 300f) == 0f && AlpineShellRun(null, 300f) == 0f && AlpineStackRun(fourSteps, 0f) == 0f
                && AlpineStackRun(fourSteps, fourSteps.Height) == fourSteps.Run && AlpineShellRun(fourSteps, fourSteps.Height + 5f) == fourSteps.Run;
            var monotonic = true;
            var steppy = 0f;
            var shelled = 0f;
            // Sweeps heights in 1 m steps from 10 m under the cut to 10 m over the stairs. Both
            // runs must never drop, the tile run must stay in 0..Run, and the shell run must never
            // be smaller than the tile run.
            for (float z = -10f; z <= fourSteps.Height + 10f; z++)
            {
                var now = AlpineStackRun(fourSteps, z);
                var shaped = AlpineShellRun(fourSteps, z);
                monotonic &= now >= steppy && now >= 0f && now <= fourSteps.Run && shaped >= shelled && shaped >= now;
                steppy = now;
                shelled = shaped;
            }
            Check("Alpine stairs: tile and shell runs climb from 0 to the run, the shell's never in front of the face", kept && monotonic);

            var ridden = AlpineQuadRunOf(new Vector3(0f, 0f, 1f), 76f, out var widening);
            var sheared = AlpineQuadRunOf(new Vector3(-1f, 0f, TrunkKeep), 76f, out var pulled);
            // Quad runs and spawner aims are compared with fixed expected values, and names not in
            // the aim table must give NaN.
            var aims = ridden == new Vector3(0f, 0f, 38f) && widening == 76f && sheared == new Vector3(0f, 0f, 76f) && pulled == 0f && AlpineAimOf("WallProps", "Pine") == 645f
                && AlpineAimOf("WallProps", "DeadTree") == 645f && AlpineAimOf("WallProps", "LuggageSpawner") == 620f && AlpineAimOf("WallProps", "Bridges") == 592f
                && AlpineAimOf("", "LavaRivers") == 658f && float.IsNaN(AlpineAimOf("Rocks", "Big (1)")) && float.IsNaN(AlpineAimOf("", "LavaRivers (1)"));
            foreach (var name in new[] { "Pine", "DeadTree", "LuggageSpawner", "Bridges" })
            {
                AlpinePitchOf("WallProps", name, out var slanted);
                // Every named wall spawner must report slanted and have a real aim.
                aims &= slanted && !float.IsNaN(AlpineAimOf("WallProps", name));
            }
            Check("Alpine stairs: side quads widen and the back quad moves by the run; every slanted spawner has its aim", aims);

            return lines;
        }

        // the least distance the shell stands behind the stair grid, along the line's back, over the heights between the cut and the top of the stairs
        private static float AlpineShellClearance(AlpineEnd end, RibbonGrid grid, List<CutPoint> line, float[] dense, float height)
        {
            var least = float.MaxValue;
            var n = end.Shell.GetLength(0) - 1;
            var m = end.Shell.GetLength(1) - 1;
            // Station 0 is skipped because it is the flank column itself, not a shell station.
            for (var j = 1; j <= n; j++)
            {
                var at = end.ShellS[j];
                // Clearance is measured along the line's back at the station's distance, where
                // larger means farther back.
                var back = AlpineBackAt(line, dense, at);
                for (var i = 0; i <= m; i++)
                {
                    var v = end.Shell[j, i];
                    // Only shell points inside a height band are measured: more than 8 m over 700
                    // and more than 8 m under 700 plus the stair height.
                    if (v.y > 708f && v.y < 700f + height - 8f)
                    {
                        var front = float.MinValue;
                        for (var c = 0; c < grid.S.Length; c++)
                        {
                            // Only stair columns within 8 m of the station along the line, and
                            // stair points within 4 m of the shell point's height, form the front
                            // it is compared with.
                            if (Mathf.Abs(grid.S[c] - at) <= 8f)
                            {
                                for (var r = 0; r <= grid.Rows; r++)
                                {
                                    var p = grid.P[c, r];
                                    if (Mathf.Abs(p.y - v.y) <= 4f)
                                    {
                                        front = Mathf.Max(front, p.x * back.x + p.z * back.z);
                                    }
                                }
                            }
                        }
                        if (front > float.MinValue)
                        {
                            // Clearance is how far the shell point projects beyond the
                            // farthest-back stair point nearby. A negative value means the shell
                            // is in front of the steps.
                            least = Mathf.Min(least, v.x * back.x + v.z * back.z - front);
                        }
                    }
                }
            }
            // Stays float.MaxValue when no shell point has stair points near it.
            return least;
        }
    }
}
