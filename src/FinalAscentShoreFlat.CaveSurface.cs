/*
 * Builds one cave's closed surface by marching tetrahedra over a unit grid of the cave's density
 * field, then splits that surface into textured floor and banded wall parts. CaveSurfaceOf sizes
 * the grid from the cave, its hole cells and its rocks, and marks hole columns and far blocks. It
 * samples each node once, lazily adding a hole value where a cube lies in a hole column, and hands
 * every cube that crosses zero to the Marcher as six tetrahedra. Split then recuts every triangle
 * by sand value and stratum level through Cut, Emit and Local, which share cut points through edge
 * keys so neighbouring pieces weld. CaveMeshSelfTest builds caves for three sizes and reports
 * closure, clearance, rock, glow and strata checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{

internal static partial class FinalAscentShoreFlat
{
    // Marches the cave's field on a unit grid into one surface. Columns over a hole cell use the hole field (floor, wall and rim rocks); blocks far from every tube and room are solid.
    internal static CaveSurface CaveSurfaceOf(Cave cave, FinalAscentExitLip.Field field)
    {
        var surface = new CaveSurface();
        // Holes must be filled first, because both the grid's top and the hole columns below read
        // it.
        CaveHoles(cave, field, surface.Holes);
        // Margin around the door's 20-unit square; the same value is also used below as the width
        // that turns a column centre into a hole cell index.
        var pad = 4f;
        var padX0 = cave.X - 10f - pad;
        var padX1 = cave.X + 10f + pad;
        var padZ0 = cave.Z - 10f - pad;
        var padZ1 = cave.Z + 10f + pad;
        var top = cave.Max.y;
        foreach (var cell in surface.Holes)
        {
            // Cell keys hold X in the high 32 bits and Z in the low 32, as CellKey packs them; for
            // example key (3 << 32) | 5 is cell (3, 5).
            var cellX = (int)(cell >> 32);
            var cellZ = (int)(uint)cell;
            // The grid top is raised 1.5 above the highest corner of every hole cell, and then
            // above every rock, so nothing they add is cut off.
            top = Mathf.Max(top, Mathf.Max(Mathf.Max(field.Corner[cellX, cellZ], field.Corner[cellX + 1, cellZ]), Mathf.Max(field.Corner[cellX + 1, cellZ + 1], field.Corner[cellX, cellZ + 1])) + 1.5f);
        }
        foreach (var rock in cave.Rocks) top = Mathf.Max(top, rock.C.y + rock.RV + 1.5f);
        // One extra unit on each side keeps the surface's sign changes inside a cube rather than
        // on the grid edge.
        var gx0 = Mathf.FloorToInt(Mathf.Min(cave.Min.x, padX0)) - 1;
        var gx1 = Mathf.CeilToInt(Mathf.Max(cave.Max.x, padX1)) + 1;
        var gz0 = Mathf.FloorToInt(Mathf.Min(cave.Min.z, padZ0)) - 1;
        var gz1 = Mathf.CeilToInt(Mathf.Max(cave.Max.z, padZ1)) + 1;
        var gy0 = Mathf.FloorToInt(cave.Min.y) - 1;
        var gy1 = Mathf.CeilToInt(top) + 1;
        // Node counts per axis; cubes are one fewer, so gx0 = -15 and gx1 = 15 give 31 nodes and
        // 30 cubes.
        var nx = gx1 - gx0 + 1;
        var ny = gy1 - gy0 + 1;
        var nz = gz1 - gz0 + 1;
        // Wall and Hole hold one value per node, indexed x + nx * (y + ny * z), and are shared by
        // the up to eight cubes around each node.
        var marcher = new Marcher { S = surface, C = cave, F = field, Wall = new float[nx * ny * nz], Hole = new float[nx * ny * nz] };
        // One flag per cube column, taken at the column's centre.
        var holeColumn = new bool[(nx - 1) * (nz - 1)];
        for (var z = 0; z + 1 < nz; z++)
            for (var x = 0; x + 1 < nx; x++)
            {
                var px = gx0 + x + 0.5f;
                var pz = gz0 + z + 0.5f;
                // Offsets from the field's origin divided by 4 give the hole cell that holds this
                // column centre.
                var cellX = Mathf.FloorToInt((px - field.Shape.X0) / pad);
                var cellZ = Mathf.FloorToInt((pz - field.Shape.Z0) / pad);
                holeColumn[x + (nx - 1) * z] = surface.Holes.Contains(CellKey(cellX, cellZ));
            }
        var far = CaveFarBlocks(cave, gx0, gy0, gz0, nx, ny, nz, out var blocksX, out var blocksY);
        for (var z = 0; z < nz; z++)
            for (var x = 0; x < nx; x++)
            {
                // A node is near a hole if any of the up to four cube columns touching it is a
                // hole column; k's bits pick an offset of 0 or -1 in x and z, so k = 3 checks
                // column (x - 1, z - 1).
                var nearHole = false;
                for (var k = 0; k < 4 && !nearHole; k++)
                {
                    var hx = x - (k & 1);
                    var hz = z - (k >> 1);
                    nearHole = hx >= 0 && hz >= 0 && hx < nx - 1 && hz < nz - 1 && holeColumn[hx + (nx - 1) * hz];
                }
                for (var y = 0; y < ny; y++)
                {
                    var index = x + nx * (y + ny * z);
                    // Far nodes skip CaveField and take 1, the solid sign; nodes beside a hole are
                    // always sampled, because HoleRho blends with their real wall value.
                    var isFar = !nearHole && far[x / 4 + blocksX * (y / 4 + blocksY * (z / 4))];
                    // NoZero keeps every node off exactly zero, so each edge is firmly on one
                    // side.
                    marcher.Wall[index] = isFar ? 1f : NoZero(CaveField(cave, gx0 + x, gy0 + y, gz0 + z));
                    // NaN marks a hole value that has not been computed yet.
                    marcher.Hole[index] = float.NaN;
                }
            }
        for (var z = 0; z + 1 < nz; z++)
            for (var y = 0; y + 1 < ny; y++)
                for (var x = 0; x + 1 < nx; x++)
                {
                    // The cube's column decides which of the two fields its corners use.
                    marcher.InHole = holeColumn[x + (nx - 1) * z];
                    var inside = 0;
                    for (var corner = 0; corner < 8; corner++)
                    {
                        // Corner bits give the offsets: bit 0 is x, bit 1 is y, bit 2 is z, so
                        // corner 6 is (0, 1, 1).
                        var dx = corner & 1;
                        var dy = corner >> 1 & 1;
                        var dz = corner >> 2 & 1;
                        var index = x + dx + nx * (y + dy + ny * (z + dz));
                        marcher.Idx[corner] = index;
                        marcher.Pos[corner] = new Vector3(gx0 + x + dx, gy0 + y + dy, gz0 + z + dz);
                        var value = marcher.Wall[index];
                        if (marcher.InHole)
                        {
                            if (float.IsNaN(marcher.Hole[index]))
                                marcher.Hole[index] = NoZero(HoleRho(cave, field, marcher.Pos[corner].x, marcher.Pos[corner].y, marcher.Pos[corner].z, value));
                            value = marcher.Hole[index];
                        }
                        marcher.Val[corner] = value;
                        inside += value > 0f ? 1 : 0;
                    }
                    // A cube with all corners on one side holds no surface.
                    if (inside == 0 || inside == 8) continue;
                    // The cube is split into the six tetrahedra listed in Tets, each marched on
                    // its own.
                    for (var t = 0; t < 6; t++) marcher.Tetra(Tets[t, 0], Tets[t, 1], Tets[t, 2], Tets[t, 3]);
                }
        // Split runs only after the whole triangle set exists, since it recuts every triangle in
        // S.T.
        Split(cave, surface);
        return surface;
    }

    // Four-cell blocks too far from every tube and room to hold any of the surface.
    private static bool[] CaveFarBlocks(Cave cave, int gx0, int gy0, int gz0, int nx, int ny, int nz, out int bx, out int by)
    {
        // Rounded-up division; 31 nodes give 8 blocks of four.
        bx = (nx + 3) / 4;
        by = (ny + 3) / 4;
        var bz = (nz + 3) / 4;
        var far = new bool[bx * by * bz];
        // The margin grows by 0.4 for each tube and room, on top of a fixed 2.78; three tubes and
        // two rooms give about 4.78.
        var spread = (cave.Tubes.Count + cave.ShapeList.Length) * 1.6f * 0.25f + 0.3f + 0.7f + 1.7320508f + 0.05f;
        // Equals 1.5 times the square root of three: the distance from a block's centre to its
        // farthest node, since nodes sit at offsets 0 to 3.
        var halfDiagonal = 2.598076f;
        for (var z = 0; z < bz; z++)
            for (var y = 0; y < by; y++)
                for (var x = 0; x < bx; x++)
                {
                    var centre = new Vector3(gx0 + x * 4 + 1.5f, gy0 + y * 4 + 1.5f, gz0 + z * 4 + 1.5f);
                    var clear = true;
                    for (var k = 0; k < cave.Tubes.Count && clear; k++)
                    {
                        var tube = cave.Tubes[k];
                        // A block is clear of a tube only if even its nearest node lies beyond
                        // 1.25 times the margin plus 1.2 times the tube's larger radius.
                        clear = PointSegment(centre, tube.A, tube.B) - halfDiagonal > 1.25f * (spread + Mathf.Max(tube.RA, tube.RB) * 1.2f);
                    }
                    for (var k = 0; k < cave.ShapeList.Length && clear; k++)
                    {
                        var room = cave.ShapeList[k];
                        // A room's larger radius is scaled by 1 plus the margin over its smaller
                        // radius; for RH 4, RV 2 and a margin of 4.78 the block must be over 13.56
                        // away.
                        clear = (centre - room.C).magnitude - halfDiagonal > Mathf.Max(room.RH, room.RV) * (1f + spread / Mathf.Min(room.RH, room.RV));
                    }
                    // A block is far only if no tube or room stops the tests; the first failure
                    // ends both loops.
                    far[x + bx * (y + by * z)] = clear;
                }
        return far;
    }

    /// <summary>
    /// The floor value merged through SoftMin with the wall value, width 1; a rock value replaces
    /// it only where it passes CaveRockCut and also exceeds the floor.
    /// </summary>
    private static float HoleRho(Cave cave, FinalAscentExitLip.Field field, float x, float y, float z, float wall)
    {
        var floor = SoftMin(FloorRho(cave, field, x, y, z), wall, 1f);
        var rock = CaveRockRho(cave, x, y, z);
        return rock > CaveRockCut && rock > floor ? rock : floor;
    }

    /// <summary>
    /// Exact zero becomes a tiny positive value, so a zero counts as inside.
    /// </summary>
    private static float NoZero(float v)
    {
        return v != 0f ? v : 1e-05f;
    }

    /// <summary>
    /// Central differences 0.2 to each side; the gradient is negated so the normal points toward
    /// falling field values, and a vanishing gradient falls back to up.
    /// </summary>
    private static Vector3 WallNormal(Cave cave, Vector3 p)
    {
        var gx = CaveField(cave, p.x + 0.2f, p.y, p.z) - CaveField(cave, p.x - 0.2f, p.y, p.z);
        var gy = CaveField(cave, p.x, p.y + 0.2f, p.z) - CaveField(cave, p.x, p.y - 0.2f, p.z);
        var gz = CaveField(cave, p.x, p.y, p.z + 0.2f) - CaveField(cave, p.x, p.y, p.z - 0.2f);
        var gradient = new Vector3(gx, gy, gz);
        return gradient.sqrMagnitude > 1e-12f ? -gradient.normalized : Vector3.up;
    }

    /// <summary>
    /// Same differences over the rock field alone.
    /// </summary>
    private static Vector3 RockNormal(Cave cave, Vector3 p)
    {
        var gx = CaveRockRho(cave, p.x + 0.2f, p.y, p.z) - CaveRockRho(cave, p.x - 0.2f, p.y, p.z);
        var gy = CaveRockRho(cave, p.x, p.y + 0.2f, p.z) - CaveRockRho(cave, p.x, p.y - 0.2f, p.z);
        var gz = CaveRockRho(cave, p.x, p.y, p.z + 0.2f) - CaveRockRho(cave, p.x, p.y, p.z - 0.2f);
        var gradient = new Vector3(gx, gy, gz);
        return gradient.sqrMagnitude > 1e-12f ? -gradient.normalized : Vector3.up;
    }

    // The field's normal, bent near the door to follow the funnel and blended back to the field's own at its edge.
    private static Vector3 FloorNormal(Cave cave, FinalAscentExitLip.Field field, Vector3 p)
    {
        var plain = FieldNormal(field, p.x, p.z);
        var dx = p.x - cave.X;
        var dz = p.z - cave.Z;
        var distance = Mathf.Sqrt(dx * dx + dz * dz);
        // Beyond this radius the field's own normal is returned unchanged.
        var reach = 6.71f;
        if (distance >= reach) return plain;
        // Height slopes with the funnel subtracted, over a 0.4 span, build the normal (-dh/dx, 1,
        // -dh/dz).
        var slopeX = FieldAt(field, p.x + 0.2f, p.z) - CaveFunnel(cave, p.x + 0.2f, p.z) - (FieldAt(field, p.x - 0.2f, p.z) - CaveFunnel(cave, p.x - 0.2f, p.z));
        var slopeZ = FieldAt(field, p.x, p.z + 0.2f) - CaveFunnel(cave, p.x, p.z + 0.2f) - (FieldAt(field, p.x, p.z - 0.2f) - CaveFunnel(cave, p.x, p.z - 0.2f));
        var normal = new Vector3(-slopeX / 0.4f, 1f, -slopeZ / 0.4f);
        // The blend weight is Smooth(distance / reach), from distance 0 up to reach, where the
        // early return already gives the plain normal.
        normal = Vector3.Lerp(normal.normalized, plain, FinalAscentExitLip.Smooth(distance / reach));
        return normal.normalized;
    }

    // A triangle wound to face along its vertex normals; degenerate ones are dropped.
    private static void Tri(CaveSurface s, int a, int b, int c)
    {
        // Only repeated indices are dropped; distinct but collinear vertices still make a
        // triangle.
        if (a == b || b == c || a == c) return;
        var face = Vector3.Cross(s.V[b] - s.V[a], s.V[c] - s.V[a]);
        var normal = s.N[a] + s.N[b] + s.N[c];
        s.T.Add(a);
        // Keeps the order when the geometric face agrees with the summed vertex normals, otherwise
        // swaps b and c.
        if (Vector3.Dot(face, normal) >= 0f)
        {
            s.T.Add(b);
            s.T.Add(c);
            return;
        }
        s.T.Add(c);
        s.T.Add(b);
    }

    // Splits every triangle at the sand value's zero into floor and wall, and the wall at every stratum level into bands.
    private static void Split(Cave cave, CaveSurface s)
    {
        // Original vertices keep their index as Id; new cut points take Ids from s.V.Count upward,
        // so the two never collide.
        var points = new CutPoint[s.V.Count];
        for (var k = 0; k < s.V.Count; k++)
            points[k] = new CutPoint { Id = k, P = s.V[k], N = s.N[k], F = SandValue(cave, s, k), S = StratumLevel(cave, s.V[k]) };
        // Keyed by an edge's two Ids and a tag, int.MinValue for the sand cut and the level for a
        // stratum cut, so triangles sharing an edge reuse one point while different levels on that
        // edge get distinct points.
        var cuts = new Dictionary<(long, long, int), CutPoint>();
        // Floor and wall keep separate maps because each part has its own vertex list.
        var floorMap = new Dictionary<long, int>();
        var wallMap = new Dictionary<long, int>();
        long next = s.V.Count;
        var below = new List<CutPoint>();
        var above = new List<CutPoint>();
        var rest = new List<CutPoint>();
        var band = new List<CutPoint>();
        for (var t = 0; t < s.T.Count; t += 3)
        {
            // Cut at sand value 0: the part at or above zero is floor, the rest is wall.
            Cut(new List<CutPoint> { points[s.T[t]], points[s.T[t + 1]], points[s.T[t + 2]] }, 0f, true, int.MinValue, cuts, ref next, below, above);
            if (above.Count >= 3) Emit(cave, s.Floor, floorMap, above, true, 0);
            if (below.Count < 3) continue;
            rest.Clear();
            rest.AddRange(below);
            var low = float.MaxValue;
            var high = float.MinValue;
            foreach (var point in rest)
            {
                low = Mathf.Min(low, point.S);
                high = Mathf.Max(high, point.S);
            }
            // Slices at each whole stratum level strictly above the lowest value; for values 1.3
            // to 3.7 the cuts fall at 2 and 3, giving bands 1 and 2, and the rest takes the band
            // from its mean.
            for (var level = Mathf.FloorToInt(low) + 1; level <= Mathf.FloorToInt(high) && rest.Count >= 3; level++)
            {
                Cut(rest, level, false, level, cuts, ref next, band, above);
                if (band.Count >= 3) Emit(cave, s.Wall, wallMap, band, false, StratumBand(cave, level - 1));
                rest.Clear();
                // The part above this level becomes the polygon for the next cut.
                rest.AddRange(above);
            }
            if (rest.Count >= 3)
            {
                var sum = 0f;
                foreach (var point in rest) sum += point.S;
                Emit(cave, s.Wall, wallMap, rest, false, StratumBand(cave, Mathf.FloorToInt(sum / rest.Count)));
            }
        }
    }

    // Positive where the surface is sand floor: a flat enough shelf, or low and level enough; rim rocks are never sand.
    private static float SandValue(Cave cave, CaveSurface s, int i)
    {
        // Rim rock vertices are always wall.
        if (s.R[i]) return -1f;
        var p = s.V[i];
        var n = s.N[i];
        // Positive only where W exceeds 0.5 and either the normal's y is above 0.78 or the point
        // lies below y = 3.
        var shelf = Mathf.Min(s.W[i] - 0.5f, -Mathf.Min(0.78f - n.y, p.y - 0.5f - 2.5f));
        // Well below the ground, the slope threshold is 0.65, shifted by a seeded term on a
        // 1.7-unit lattice; elsewhere it is 0.45.
        var slope = p.y < cave.Ground - 2.5f ? n.y - 0.65f - 0.12f * FinalAscentExitLip.Signed(p.x / 1.7f, p.z / 1.7f, cave.Seed ^ 3053u) : n.y - 0.45f;
        var value = Mathf.Max(shelf, slope);
        // Exact zero becomes a tiny negative value, so such a vertex is wall.
        return value != 0f ? value : -1e-05f;
    }

    // Cuts a polygon at a level of its sand or stratum value; cut points are shared between neighbours through the edge key.
    private static void Cut(List<CutPoint> poly, float level, bool sand, int tag, Dictionary<(long, long, int), CutPoint> cuts, ref long next, List<CutPoint> below, List<CutPoint> above)
    {
        below.Clear();
        above.Clear();
        for (var i = 0; i < poly.Count; i++)
        {
            var one = poly[i];
            var two = poly[(i + 1) % poly.Count];
            var oneValue = sand ? one.F : one.S;
            var twoValue = sand ? two.F : two.S;
            // A value equal to the level counts as above.
            var oneAbove = oneValue >= level;
            var twoAbove = twoValue >= level;
            (oneAbove ? above : below).Add(one);
            if (oneAbove == twoAbove) continue;
            // Ordering the ends by Id makes both triangles that share an edge compute the same key
            // and the same interpolation.
            var low = one.Id < two.Id ? one : two;
            var high = one.Id < two.Id ? two : one;
            var lowValue = sand ? low.F : low.S;
            var highValue = sand ? high.F : high.S;
            // An end lying exactly on the level is already in above, so it is also added to below
            // instead of making a new point.
            if (lowValue == level || highValue == level)
            {
                below.Add(lowValue == level ? low : high);
            }
            else
            {
                var key = (low.Id, high.Id, tag);
                if (!cuts.TryGetValue(key, out var point))
                {
                    // Fraction along the edge; values -0.2 and 0.6 at level 0 give 0.25.
                    var along = (level - lowValue) / (highValue - lowValue);
                    point = new CutPoint
                    {
                        Id = next++,
                        P = low.P + (high.P - low.P) * along,
                        N = (low.N + (high.N - low.N) * along).normalized,
                        F = sand ? 0f : low.F + (high.F - low.F) * along,
                        S = sand ? low.S + (high.S - low.S) * along : level
                    };
                    cuts[key] = point;
                }
                // The cut point goes into both halves, so each stays a closed, ordered polygon.
                below.Add(point);
                above.Add(point);
            }
        }
    }

    private static void Emit(Cave cave, CavePart part, Dictionary<long, int> map, List<CutPoint> poly, bool floor, int band)
    {
        // Fan from the first point; triangles that collapse after welding are skipped.
        var first = Local(cave, part, map, poly[0], floor);
        for (var i = 1; i + 1 < poly.Count; i++)
        {
            var second = Local(cave, part, map, poly[i], floor);
            var third = Local(cave, part, map, poly[i + 1], floor);
            if (first == second || second == third || first == third) continue;
            part.T.Add(first);
            part.T.Add(second);
            part.T.Add(third);
            // One band per wall triangle, which keeps Band.Count * 3 equal to T.Count.
            if (!floor) part.Band.Add(band);
        }
    }

    private static int Local(Cave cave, CavePart part, Dictionary<long, int> map, CutPoint one, bool floor)
    {
        // Welds by CutPoint Id, so shared cut points become one vertex in each part.
        if (map.TryGetValue(one.Id, out var index)) return index;
        index = part.V.Count;
        map[one.Id] = index;
        part.V.Add(one.P);
        part.N.Add(one.N);
        // Floor UVs are x and z at 0.1 scale; walls are projected by WallUv and coloured with
        // CaveShade in red.
        part.U.Add(floor ? new Vector2(one.P.x, one.P.z) * 0.1f : WallUv(one.P, one.N));
        if (!floor) part.C.Add(new Color(CaveShade(cave, one.P), 1f, 1f, 1f));
        return index;
    }

    // Planar UVs along the normal's dominant axis.
    private static Vector2 WallUv(Vector3 p, Vector3 n)
    {
        var ax = Mathf.Abs(n.x);
        var ay = Mathf.Abs(n.y);
        var az = Mathf.Abs(n.z);
        // Ties favour the y axis, then x.
        if (ay >= ax && ay >= az) return new Vector2(p.x, p.z) * 0.1f;
        if (ax >= az) return new Vector2(p.z, p.y) * 0.1f;
        return new Vector2(p.x, p.y) * 0.1f;
    }

    private static void CaveMeshSelfTest(Action<string, bool, string> check)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var closedOk = true;
        var meetOk = true;
        var clearOk = true;
        var roomOk = true;
        var groundOk = true;
        var rockOk = true;
        var shadeOk = true;
        var glowOk = true;
        var boreOk = true;
        var worst = float.MaxValue;
        var shadeLow = float.MaxValue;
        var shadeMax = 0f;
        var boreMin = float.MaxValue;
        string boreWho = null;
        int triangles = 0, caves = 0, rockTris = 0, sandTris = 0, spots = 0, halos = 0, shafts = 0;
        var bands = new int[4];
        string firstBad = null;
        // Three sizes, each with its own seed; sizes from 400 on set the layout's last flag.
        foreach (int percent in new[] { CanyonFromPercent, 200, 500 })
        {
            var flest = FinalAscentGrow.Round16((percent / 100f - 1f) * FinalAscentGrow.FlatWhole);
            var plan = LayoutOf(percent, flest, (uint)(0xCA7E5E + percent), percent >= 400);
            foreach (var cave in plan.Caves)
            {
                var pad = 4f;
                // The sampled field covers the cave plus 16 units, snapped to 4-unit columns from
                // x = -200 and rows from FrontZ, matching the hole cell width used in
                // CaveSurfaceOf.
                var col0 = Mathf.FloorToInt((cave.Min.x - 16f + 200f) / pad);
                var col1 = Mathf.CeilToInt((cave.Max.x + 16f + 200f) / pad);
                var row0 = Mathf.FloorToInt((Mathf.Min(cave.Min.z, cave.Z - 10f) - 16f - FrontZ) / pad);
                var row1 = Mathf.CeilToInt((cave.Max.z + 16f - FrontZ) / pad);
                var field = FinalAscentExitLip.Sample(new FinalAscentExitLip.Profile { X0 = -200f + col0 * pad, Z0 = FrontZ + row0 * pad, Nx = col1 - col0, Nz = row1 - row0, Height = (x, z) => Height(plan, x, z), Inside = (x, z) => true });
                var mesh = CaveSurfaceOf(cave, field);
                caves++;
                triangles += mesh.T.Count / 3;
                groundOk &= mesh.Floor.T.Count > 0 && mesh.Wall.T.Count > 0;
                var rocks = 0;
                // A triangle counts as rock if any of its corners is a rock vertex.
                for (var t = 0; t < mesh.T.Count; t += 3) rocks += mesh.R[mesh.T[t]] || mesh.R[mesh.T[t + 1]] || mesh.R[mesh.T[t + 2]] ? 1 : 0;
                rockTris += rocks;
                // The rim rocks: four to six, each within reach of the door, and every rock vertex near it.
                var ringOk = cave.Rocks.Count >= 4 && cave.Rocks.Count <= 6;
                foreach (var k in cave.Rocks) ringOk &= Near(k.C.x, k.C.z, cave.X, cave.Z, CaveRockReach - Mathf.Max(k.RA, k.RS) + PuffPoint);
                for (var v = 0; v < mesh.V.Count; v++) ringOk &= !mesh.R[v] || Near(mesh.V[v].x, mesh.V[v].z, cave.X, cave.Z, 6.8f);
                rockOk &= rocks > 0 & ringOk;
                // Walls need one colour per vertex and one band per triangle.
                shadeOk &= mesh.Wall.C.Count == mesh.Wall.V.Count && mesh.Wall.Band.Count * 3 == mesh.Wall.T.Count;
                foreach (var c in mesh.Wall.C)
                {
                    shadeLow = Mathf.Min(shadeLow, c.r);
                    shadeMax = Mathf.Max(shadeMax, c.r);
                }
                foreach (var t in mesh.Wall.Band) bands[Mathf.Clamp(t, 0, 3)]++;
                // Sand beds: floor triangles well below the standing level.
                for (var t = 0; t < mesh.Floor.T.Count; t += 3) sandTris += mesh.Floor.V[mesh.Floor.T[t]].y < cave.Ground - 2.5f - 1f ? 1 : 0;
                // The glow: the same twice, spots and shafts in number, every vertex inside the cave.
                var glow = CaveGlowOf(cave, mesh);
                var again = CaveGlowOf(cave, mesh);
                spots += glow.SpotCount;
                halos += glow.Halos;
                shafts += glow.ShaftCount;
                // Building the glow twice must give identical vertices and colours.
                var deterministic = glow.V.Count == again.V.Count && glow.Spots.Count == again.Spots.Count;
                for (var i = 0; deterministic && i < glow.V.Count; i++) deterministic = glow.V[i] == again.V[i] && glow.C[i] == again.C[i];
                var ok = glow.SpotCount >= GlowLeast && glow.SpotCount <= 420 && glow.ShaftCount == 3 && glow.C.Count == glow.V.Count;
                foreach (var v in glow.V) ok &= v.x > cave.Min.x - 3 && v.x < cave.Max.x + 3 && v.z > Mathf.Min(cave.Min.z, cave.Z - 10f) - 3 && v.z < cave.Max.z + 3 && v.y < cave.Ground + 1.5f;
                glowOk &= deterministic & ok;
                // Closed: every edge shared by two triangles, except single edges on the hole rim, which lie on the field.
                var edges = new Dictionary<long, int>();
                for (var t = 0; t < mesh.T.Count; t += 3)
                    for (var i = 0; i < 3; i++)
                    {
                        var a = mesh.T[t + i];
                        var b = mesh.T[t + (i + 1) % 3];
                        // Undirected edge key: the smaller index goes in the high 32 bits.
                        var key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                        edges.TryGetValue(key, out var seen);
                        edges[key] = seen + 1;
                    }
                foreach (var edge in edges)
                {
                    if (edge.Value == 2) continue;
                    var one = mesh.V[(int)(edge.Key >> 32)];
                    var two = mesh.V[(int)(uint)edge.Key];
                    // An edge used once is allowed only on the hole rim; both of its ends must
                    // then sit within 0.002 of the field.
                    var rims = edge.Value == 1 && HoleRim(mesh, field, one, two);
                    if (firstBad == null && !rims) firstBad = string.Format(inv, "open edge x{0} from {1:0.###},{2:0.###},{3:0.###} to {4:0.###},{5:0.###},{6:0.###}", edge.Value, one.x, one.y, one.z, two.x, two.y, two.z);
                    closedOk &= rims;
                    if (rims) meetOk &= Mathf.Abs(one.y - FieldAt(field, one.x, one.z)) < 0.002f && Mathf.Abs(two.y - FieldAt(field, two.x, two.z)) < 0.002f;
                }
                // Clearance along every tube's centre line below the ground.
                var parts = new Dictionary<long, List<Vector3>>();
                var all = new List<Vector3>(mesh.Wall.V); all.AddRange(mesh.Floor.V);
                foreach (var q in all)
                {
                    // Vertices are bucketed into 3-unit sectors for Nearest.
                    var sector = CellKey(Mathf.FloorToInt(q.x / 3f), Mathf.FloorToInt(q.z / 3f));
                    if (!parts.TryGetValue(sector, out var list)) parts[sector] = list = new List<Vector3>();
                    list.Add(q);
                }
                foreach (var tube in cave.Tubes)
                    for (var k = 1; k < 10; k++)
                    {
                        var p = Vector3.Lerp(tube.A, tube.B, k / 10f);
                        // Nine interior points per tube are tested, only those at least 1 below
                        // the ground.
                        if (p.y > cave.Ground - 1f) continue;
                        var gap = Nearest(parts, p);
                        worst = Mathf.Min(worst, gap);
                        clearOk &= gap >= CaveNarrowest;
                    }
                var bore = BoreSweep(cave, mesh, field, out var where0);
                if (bore < boreMin)
                {
                    boreMin = bore;
                    boreWho = string.Format(inv, "p{0} cave at {1:0.#},{2:0}: {3:0.00} u at {4:0.##},{5:0.##},{6:0.##}", percent, cave.X, cave.Z, bore, where0.x, where0.y, where0.z);
                }
                boreOk &= bore >= 0.85f;
                // A floor under each room.
                foreach (var room in cave.Rooms)
                {
                    // Flat rooms are probed at the cave's first bag between Floor ± 0.5, other
                    // rooms just below their centre; JellyHellTimes is compared with the squared
                    // horizontal distance.
                    var where = room.Flat ? cave.Bags[0] : room.C;
                    var top = room.Flat ? room.Floor + 0.5f : room.C.y - 0.5f * room.RV;
                    var low = room.Flat ? room.Floor - 0.5f : room.C.y - room.RV - 1.5f;
                    var n = 0;
                    foreach (var q in all)
                    {
                        var dx = q.x - where.x;
                        var dz = q.z - where.z;
                        n += dx * dx + dz * dz < JellyHellTimes && q.y < top && q.y > low ? 1 : 0;
                    }
                    roomOk &= n > 0;
                }
            }
        }
        // Every check passes its label, its verdict and a detail line, the first open edge taking
        // the place of the counts when there is one.
        check("flat caves mesh: closed but for the hole rim, rim on the field's surface", closedOk & meetOk & groundOk && caves > 0, firstBad ?? string.Format(inv, "{0} meshes, {1} triangles", caves, triangles));
        check("flat caves mesh: every passage at least 60 % of its nominal size clear, a floor under each room and luggage spot", clearOk & roomOk, string.Format(inv, "tightest {0:0.00} u from a centreline", worst));
        check("flat caves mesh: swept bore along every way clear of every cave triangle and the floor field", boreOk && caves > 0, string.Format(inv, "bore {0:0.0} u, least {1}", 0.85f, boreWho ?? "-"));
        check("flat caves mesh: rim rocks shaped and in reach, sand beds, rock shade and strata complete", rockOk & shadeOk && sandTris > 0, string.Format(inv, "{5}{6}{0} rock triangles, {1} bed triangles, shade {2:0.00}..{3:0.00}, strata {4}", rockTris, sandTris, shadeLow, shadeMax, string.Join("/", Array.ConvertAll(bands, n => n.ToString(inv))), rockOk ? "" : "rims failed ", shadeOk ? "" : "looks failed "));
        check("flat caves glow: repeats, spots in band, shafts, all inside the cave", glowOk, string.Format(inv, "{0} spots, {1} halos, {2} shafts", spots, halos, shafts));
    }
}
}
