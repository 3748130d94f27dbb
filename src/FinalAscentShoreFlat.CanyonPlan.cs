/*
 * Plans a canyon and turns it into mesh pieces. CanyonPlan places the route ledges, rope groups
 * and other features, and collects a footprint mark for each so that later placements can keep
 * their distance from earlier ones. Once the rocks exist, CanyonRopeFeet drops floor ropes and
 * angler slots onto the ground. CanyonRegionsOf divides the hole area into 40-unit tiles plus
 * finer detail boxes, and CanyonLodGroups links boxes with the tiles they overlap. CanyonPieceOf
 * marches one region into a piece, and CanyonSplit cuts its triangles into sand and banded rock
 * parts by stratum value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Returns an empty list when the layout has no canyon or no cell is marked in hole. Otherwise
    /// it lists the flagged 40x40 tiles first, in x-major then z order, followed by one Box region
    /// per merged detail box. Each region's Index is its position in the returned list.
    /// </summary>
    internal static System.Collections.Generic.List<FinalAscentShoreFlat.CanyonRegion> CanyonRegionsOf(FinalAscentShoreFlat.Layout lay, FinalAscentExitLip.Field f, bool[,] hole) {
        System.Collections.Generic.List<FinalAscentShoreFlat.CanyonRegion> list = new System.Collections.Generic.List<FinalAscentShoreFlat.CanyonRegion>();
        FinalAscentShoreFlat.Canyon canyon = lay.Canyon;
        if (canyon == null) {
            return list;
        }
        // The highest of the four corner heights over all hole cells sets the top of every region.
        // Cell (i, j) reads corners i..i+1 and j..j+1, so Corner must be at least (Nx+1) by
        // (Nz+1).
        float num = float.MinValue;
        for (int i = 0; i < f.Shape.Nx; i++) {
            for (int j = 0; j < f.Shape.Nz; j++) {
                if (hole[i, j]) {
                    num = Mathf.Max(num, Mathf.Max(Mathf.Max(f.Corner[i, j], f.Corner[i + 1, j]), Mathf.Max(f.Corner[i + 1, j + 1], f.Corner[i, j + 1])));
                }
            }
        }
        // Still at the sentinel value, so no cell was a hole.
        if (num == float.MinValue) {
            return list;
        }
        // All regions share this vertical span. It runs from 6 below FloorLow to 4 above the
        // highest hole corner, both passed through GridDown/GridUp with spacing 16.
        float num2 = FinalAscentShoreFlat.GridDown(canyon.FloorLow - 6f, 0f, 16f);
        float num3 = FinalAscentShoreFlat.GridUp(num + 4f, 0f, 16f);
        List<Bounds> list2 = new List<Bounds>();
        // Each detail box is widened onto a 4-unit lattice anchored at x = -200 and z = FrontZ.
        // Its y range is also clamped into the shared span.
        foreach (Bounds p in canyon.Detail) {
            Vector3 b = new Vector3(FinalAscentShoreFlat.GridDown(p.min.x, -200f, 4f), Mathf.Max(num2, FinalAscentShoreFlat.GridDown(p.min.y, 0f, 4f)), FinalAscentShoreFlat.GridDown(p.min.z, FinalAscentShoreFlat.FrontZ, 4f));
            Vector3 b2 = new Vector3(FinalAscentShoreFlat.GridUp(p.max.x, -200f, 4f), Mathf.Min(num3, FinalAscentShoreFlat.GridUp(p.max.y, 0f, 4f)), FinalAscentShoreFlat.GridUp(p.max.z, FinalAscentShoreFlat.FrontZ, 4f));
            Bounds bounds2;
            bounds2 = default(Bounds);
            bounds2.SetMinMax(b, b2);
            list2.Add(bounds2);
        }
        {
            // Repeats full pair scans until no pair overlaps. After each merge it restarts,
            // because the grown box may now overlap boxes that were already checked. Every merged
            // pair is combined into the lower index.
            bool changed = true;
            while (changed) {
                changed = false;
                for (int l = 0; l < list2.Count && !changed; l++) {
                    for (int m = l + 1; m < list2.Count && !changed; m++) {
                        Bounds value = list2[l];
                        Bounds other = list2[m];
                        // The comparisons are strict, so boxes that only share a face or edge stay
                        // separate.
                        if (value.min.x < other.max.x && other.min.x < value.max.x && value.min.y < other.max.y && other.min.y < value.max.y && value.min.z < other.max.z && other.min.z < value.max.z) {
                            value.Encapsulate(other);
                            list2[l] = value;
                            list2.RemoveAt(m);
                            changed = true;
                        }
                    }
                }
            }
            // Tile indices come from the field's extent on a 40-unit grid anchored at x = -200 and
            // z = FrontZ. Cells are 4 units wide, and PuffPoint is taken off the far edge before
            // flooring.
            int num4 = Mathf.FloorToInt((f.Shape.Z0 - FinalAscentShoreFlat.FrontZ) / 40f);
            int num5 = Mathf.FloorToInt((f.Shape.Z0 + f.Shape.Nz * 4f - FinalAscentShoreFlat.FrontZ - FinalAscentShoreFlat.PuffPoint) / 40f);
            int num6 = Mathf.FloorToInt((f.Shape.X0 + 200f) / 40f);
            int num7 = Mathf.FloorToInt((f.Shape.X0 + f.Shape.Nx * 4f + 200f - FinalAscentShoreFlat.PuffPoint) / 40f);
            bool[,] array = new bool[num7 - num6 + 1, num5 - num4 + 1];
            for (int n = num6; n <= num7; n++) {
                for (int num8 = num4; num8 <= num5; num8++) {
                    float num9 = -200f + (float)n * 40f;
                    float num11 = FinalAscentShoreFlat.FrontZ + (float)num8 * 40f;
                    bool flag = false;
                    Bounds bounds2;
                    // Samples the tile at the centres of its 4-unit cells, ten per axis. For
                    // example, the tile starting at x = -120 is probed at x = -118, -114, … -82.
                    // The scan stops at the first hole found.
                    for (float num12 = num9 + 2f; num12 < num9 + 40f && !flag; num12 += 4f) {
                        for (float num13 = num11 + 2f; num13 < num11 + 40f && !flag; num13 += 4f) {
                            flag = FinalAscentShoreFlat.HoleAt(f, hole, num12, num13);
                        }
                    }
                    bounds2 = default(Bounds);
                    bounds2.SetMinMax(new Vector3(num9, num2, num11), new Vector3(num9 + 40f, num3, num11 + 40f));
                    // A tile with no hole sample is still flagged if its full-height box touches
                    // any cave box.
                    foreach (FinalAscentShoreFlat.CanyonCave c in canyon.Caves) {
                        flag |= bounds2.Intersects(FinalAscentShoreFlat.CaveBox(c));
                    }
                    array[n - num6, num8 - num4] = flag;
                }
            }
            for (int num14 = num6; num14 <= num7; num14++) {
                for (int num15 = num4; num15 <= num5; num15++) {
                    if (array[num14 - num6, num15 - num4]) {
                        float num16 = -200f + (float)num14 * 40f;
                        float num17 = FinalAscentShoreFlat.FrontZ + (float)num15 * 40f;
                        // Tile regions march at 4-unit steps in all three axes.
                        FinalAscentShoreFlat.CanyonRegion value2 = new FinalAscentShoreFlat.CanyonRegion {
                            Index = list.Count,
                            Tx = num14,
                            Tz = num15,
                            Min = new Vector3(num16, num2, num17),
                            Max = new Vector3(num16 + 40f, num3, num17 + 40f),
                            Step = 4f,
                            StepY = 4f
                        };
                        // Skip receives every merged detail box that overlaps the tile in x and z.
                        // Height is ignored here.
                        foreach (Bounds bounds3 in list2) {
                            if (bounds3.min.x < value2.Max.x && bounds3.max.x > value2.Min.x && bounds3.min.z < value2.Max.z && bounds3.max.z > value2.Min.z) {
                                value2.Skip.Add(bounds3);
                            }
                        }
                        list.Add(value2);
                    }
                }
            }
            // Merged detail boxes are appended after all tiles. They get tile coordinates of -1
            // and a finer 2-unit step.
            foreach (Bounds bounds4 in list2) {
                list.Add(new FinalAscentShoreFlat.CanyonRegion {
                    Index = list.Count,
                    Box = true,
                    Tx = -1,
                    Tz = -1,
                    Min = bounds4.min,
                    Max = bounds4.max,
                    Step = 2f,
                    StepY = 2f
                });
            }
            return list;
        }
    }
    /// <summary>
    /// Makes a coarse copy of a tile. It is padded 8 units on each side in x and z, e.g. 40 wide
    /// becomes 56, with the same y span, and it steps 8 across and 16 up.
    /// </summary>
    internal static FinalAscentShoreFlat.CanyonRegion CanyonFarRegionOf(FinalAscentShoreFlat.CanyonRegion tile) {
        Vector3 b = new Vector3(8f, 0f, 8f);
        return new FinalAscentShoreFlat.CanyonRegion {
            Index = tile.Index,
            Far = true,
            Tx = tile.Tx,
            Tz = tile.Tz,
            Min = tile.Min - b,
            Max = tile.Max + b,
            Step = 8f,
            StepY = 16f
        };
    }
    /// <summary>
    /// Returns a group number per region. Each Box region is joined with every non-box region it
    /// overlaps in x and z, and joins are transitive. Numbers start at 0 and follow each group's
    /// first region index. For example, tiles 0 and 1 plus a box over both all get group 0. A
    /// region that touches nothing gets a group of its own.
    /// </summary>
    internal static int[] CanyonLodGroups(System.Collections.Generic.List<FinalAscentShoreFlat.CanyonRegion> regions) {
        int num = regions.Count;
        int[] array = new int[num];
        // Union-find lookup with path halving. Each visited entry is pointed at its grandparent on
        // the way to the root.
        int Root(int i) {
            while (array[i] != i) {
                array[i] = array[array[i]];
                i = array[i];
            }
            return i;
        }
        for (int num2 = 0; num2 < num; num2++) {
            array[num2] = num2;
        }
        for (int num3 = 0; num3 < num; num3++) {
            if (!regions[num3].Box) {
                continue;
            }
            FinalAscentShoreFlat.CanyonRegion canyonRegion = regions[num3];
            for (int num4 = 0; num4 < num; num4++) {
                FinalAscentShoreFlat.CanyonRegion canyonRegion2 = regions[num4];
                if (!canyonRegion2.Box && canyonRegion.Min.x < canyonRegion2.Max.x && canyonRegion.Max.x > canyonRegion2.Min.x && canyonRegion.Min.z < canyonRegion2.Max.z && canyonRegion.Max.z > canyonRegion2.Min.z) {
                    int num5 = Root(num3);
                    int num6 = Root(num4);
                    // The larger root is attached under the smaller one, so every root is the
                    // lowest index in its set.
                    array[Math.Max(num5, num6)] = Math.Min(num5, num6);
                }
            }
        }
        // Renumbers the roots densely in order of first appearance.
        int[] array2 = new int[num];
        Dictionary<int, int> dictionary = new Dictionary<int, int>();
        for (int num7 = 0; num7 < num; num7++) {
            int key = Root(num7);
            if (!dictionary.TryGetValue(key, out var value)) {
                dictionary[key] = value = dictionary.Count;
            }
            array2[num7] = value;
        }
        return array2;
    }
    internal static FinalAscentShoreFlat.CanyonPiece CanyonPieceOf(FinalAscentShoreFlat.Layout lay, FinalAscentExitLip.Field f, bool[,] hole, FinalAscentShoreFlat.CanyonRegion r) {
        Bounds bounds;
        bounds = default(Bounds);
        // Pads the region by at least 5 units, and by Step + 1 when Step is larger. So steps 2 and
        // 4 give 5 and step 8 gives 9, which lets the probe see beyond the region's edges.
        float num = Mathf.Max(r.Step, 4f) + 1f;
        bounds.SetMinMax(r.Min - Vector3.one * num, r.Max + Vector3.one * num);
        // The march must run Sample, then March, then Finish, which writes the results into the
        // new piece.
        FinalAscentShoreFlat.CanyonMarch n = new FinalAscentShoreFlat.CanyonMarch(FinalAscentShoreFlat.CanyonProbeOf(lay, f, hole, bounds), r);
        n.Sample();
        n.March();
        FinalAscentShoreFlat.CanyonPiece r2 = new FinalAscentShoreFlat.CanyonPiece {
            Region = r
        };
        n.Finish(r2);
        return r2;
    }
    /// <summary>
    /// Rebuilds holes and the whole region list on every call, then marches only the matching tile.
    /// Returns null when that tile was not flagged. Box regions are never matched.
    /// </summary>
    internal static FinalAscentShoreFlat.CanyonPiece CanyonTileOf(FinalAscentShoreFlat.Layout lay, FinalAscentExitLip.Field f, int tx, int tz) {
        bool[,] holes = FinalAscentShoreFlat.CanyonHoles(lay, f);
        System.Collections.Generic.List<FinalAscentShoreFlat.CanyonRegion> list = FinalAscentShoreFlat.CanyonRegionsOf(lay, f, holes);
        foreach (FinalAscentShoreFlat.CanyonRegion r in list) {
            if (!r.Box && r.Tx == tx && r.Tz == tz) {
                return FinalAscentShoreFlat.CanyonPieceOf(lay, f, holes, r);
            }
        }
        return null;
    }
    /// <summary>
    /// For each triangle, at cut level 0, the output side becomes sand and the list side becomes
    /// rock. When strata is set, the rock is sliced at each whole stratum value it spans, and every
    /// slice gets the band of the layer below its cut.
    /// </summary>
    private static void CanyonSplit(FinalAscentShoreFlat.Canyon c, System.Collections.Generic.List<int> tris, FinalAscentShoreFlat.CutPoint[] at, FinalAscentShoreFlat.CanyonPiece piece, bool strata) {
        // Cut points are cached here across triangles. Each part has its own map from point Id to
        // local vertex, so a point on the sand/rock border gets a vertex in both parts.
        Dictionary<(long, long, int), FinalAscentShoreFlat.CutPoint> dictionary = new Dictionary<(long, long, int), FinalAscentShoreFlat.CutPoint>();
        Dictionary<long, int> dictionary2 = new Dictionary<long, int>();
        Dictionary<long, int> dictionary3 = new Dictionary<long, int>();
        // The counter for new cut point ids starts at at.Length.
        long id = at.Length;
        List<FinalAscentShoreFlat.CutPoint> list = new List<FinalAscentShoreFlat.CutPoint>();
        List<FinalAscentShoreFlat.CutPoint> output = new List<FinalAscentShoreFlat.CutPoint>();
        List<FinalAscentShoreFlat.CutPoint> list2 = new List<FinalAscentShoreFlat.CutPoint>();
        List<FinalAscentShoreFlat.CutPoint> list3 = new List<FinalAscentShoreFlat.CutPoint>();
        for (int i = 0; i < tris.Count; i += 3) {
            // The list is rebuilt for each triangle from three entries of tris. tris is read in
            // triples, so a trailing partial triple is skipped.
            FinalAscentShoreFlat.Cut(new List<FinalAscentShoreFlat.CutPoint> { at[tris[i]], at[tris[i + 1]], at[tris[i + 2]] }, 0f, true, int.MinValue, dictionary, ref id, list, output);
            if (output.Count >= 3) {
                FinalAscentShoreFlat.CanyonEmit(c, piece.Sand, dictionary2, output, sand: true, 0);
            }
            if (list.Count < 3) {
                continue;
            }
            list2.Clear();
            list2.AddRange(list);
            float num = float.MaxValue;
            float num2 = float.MinValue;
            foreach (FinalAscentShoreFlat.CutPoint item in list2) {
                num = Mathf.Min(num, item.S);
                num2 = Mathf.Max(num2, item.S);
            }
            // Cuts at every integer strictly above the floor of the minimum S, up to the floor of
            // the maximum. For S from 1.3 to 3.7, cuts fall at 2 and 3: the piece below 2 takes
            // band k=1, the piece from 2 to 3 takes k=2, and the remainder is handled below. The
            // loop stops early once the remainder has fewer than three points.
            for (int num3 = Mathf.FloorToInt(num) + 1; strata && num3 <= Mathf.FloorToInt(num2) && list2.Count >= 3; num3++) {
                FinalAscentShoreFlat.Cut(list2, num3, false, num3, dictionary, ref id, list3, output);
                if (list3.Count >= 3) {
                    FinalAscentShoreFlat.CanyonEmit(c, piece.Rock, dictionary3, list3, sand: false, FinalAscentShoreFlat.CanyonBand(c, num3 - 1));
                }
                list2.Clear();
                list2.AddRange(output);
            }
            if (list2.Count >= 3) {
                float num4 = float.MaxValue;
                foreach (FinalAscentShoreFlat.CutPoint item2 in list2) {
                    num4 = Mathf.Min(num4, item2.S);
                }
                // The remainder's minimum S sits at the last cut level, give or take rounding. The
                // small nudge keeps a value like 2.99999 in layer 3 instead of 2. Without strata,
                // the whole rock polygon takes the band of its lowest S.
                FinalAscentShoreFlat.CanyonEmit(c, piece.Rock, dictionary3, list2, sand: false, FinalAscentShoreFlat.CanyonBand(c, Mathf.FloorToInt(num4 + 0.0001f)));
            }
        }
    }
    /// <summary>
    /// The stratum value is height divided by 16, so layer boundaries fall every 16 units of y. The
    /// two noise terms depend only on x + z, so they shift the layers by the same amount along
    /// every line of constant x + z.
    /// </summary>
    internal static float CanyonStratumAt(FinalAscentShoreFlat.Canyon c, Vector3 p) {
        float num = p.x + p.z;
        float num2 = 5f * FinalAscentExitLip.Signed(num / 57f, 0.3f, c.Seed ^ 22449u) + 2.5f * FinalAscentExitLip.Signed(num / 23f, 1.9f, c.Seed ^ 22450u);
        return (p.y + num2) / 16f;
    }
    /// <summary>
    /// Maps a layer index to a band from 0 to 3 using a roll seeded by the canyon seed and k. The
    /// same layer always gets the same band. Rolls below 0.5 give 0, below 0.72 give 1, below
    /// WreckTo give 2, and anything else gives 3.
    /// </summary>
    private static int CanyonBand(FinalAscentShoreFlat.Canyon c, int k) {
        float num = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(c.Seed ^ 1405u, (uint)k, 0u), 1);
        if (!(num < 0.5f)) {
            if (!(num < 0.72f)) {
                if (!(num < FinalAscentShoreFlat.WreckTo)) {
                    return 3;
                }
                return 2;
            }
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// Blends a depth term with layered noise. The depth term is 0 at LipY, rising as p falls
    /// toward FloorBottom, and it scales the result down by up to 32 percent. The noise uses a
    /// jittered y/16, much like CanyonStratumAt. CanyonLocal stores the result in the red channel
    /// of each rock vertex colour.
    /// </summary>
    internal static float CanyonShade(FinalAscentShoreFlat.Canyon c, Vector3 p) {
        float x = FinalAscentExitLip.Smooth((c.LipY - p.y) / (c.LipY - c.FloorBottom));
        float num = (p.y + 3f * FinalAscentExitLip.Signed(p.x / 14f, p.z / 14f, c.Seed ^ 1457u)) / 16f;
        float num2 = FinalAscentShoreFlat.WreckTo + FinalAscentShoreFlat.DamBowMax * FinalAscentSummitScree.Noise(num, 0.5f, c.Seed ^ 1458u);
        return 0.5f * (1f + -0.32f * x) * num2;
    }
    /// <summary>
    /// Fan-triangulates the polygon around its first point. Rock parts get one Band entry for each
    /// triangle added here.
    /// </summary>
    private static void CanyonEmit(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CavePart part, System.Collections.Generic.Dictionary<long, int> map, System.Collections.Generic.List<FinalAscentShoreFlat.CutPoint> poly, bool sand, int band) {
        int num = CanyonLocal(c, part, map, poly[0], sand);
        for (int num2 = 1; num2 + 1 < poly.Count; num2++) {
            int num3 = CanyonLocal(c, part, map, poly[num2], sand);
            int num4 = CanyonLocal(c, part, map, poly[num2 + 1], sand);
            // Skips triangles where two corners resolved to the same local vertex, since those
            // have zero area.
            if (num != num3 && num3 != num4 && num != num4) {
                part.T.Add(num);
                part.T.Add(num3);
                part.T.Add(num4);
                if (!sand) {
                    part.Band.Add(band);
                }
            }
        }
    }
    /// <summary>
    /// Returns the part's vertex for this cut point, adding the vertex the first time the point's
    /// Id is seen. That way shared points are welded within a part.
    /// </summary>
    private static int CanyonLocal(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CavePart part, System.Collections.Generic.Dictionary<long, int> map, FinalAscentShoreFlat.CutPoint one, bool sand) {
        if (map.TryGetValue(one.Id, out var value)) {
            return value;
        }
        value = part.V.Count;
        map[one.Id] = value;
        part.V.Add(one.P);
        part.N.Add(one.N);
        // Sand is mapped straight down from above, one texture repeat every 10 units in x and z.
        // Rock uses WallUv, and only rock vertices get a colour.
        part.U.Add(sand ? new Vector2(one.P.x, one.P.z) * 0.1f : FinalAscentShoreFlat.WallUv(one.P, one.N));
        if (!sand) {
            part.C.Add(new Color(FinalAscentShoreFlat.CanyonShade(c, one.P), 1f, 1f, 1f));
        }
        return value;
    }
    /// <summary>
    /// Finds the gap between two marks along the wall (U) and in depth (D). Each axis is 0 where
    /// the intervals overlap, and depth is weighted by JellyHellTimes. For example, U ranges 0..10
    /// and 14..20 with overlapping depths give 4.
    /// </summary>
    private static float MarkGap(FinalAscentShoreFlat.CanyonMark a, FinalAscentShoreFlat.CanyonMark b) {
        float num = Mathf.Max(0f, Mathf.Max(a.U0, b.U0) - Mathf.Min(a.U1, b.U1));
        float num2 = Mathf.Max(0f, Mathf.Max(a.D0, b.D0) - Mathf.Min(a.D1, b.D1));
        return Mathf.Sqrt(num * num + FinalAscentShoreFlat.JellyHellTimes * num2 * num2);
    }
    /// <summary>
    /// Depth and y mirror each other around 0.5, and YOf reverses this with Round16 applied.
    /// </summary>
    private static float DepthOf(float y) {
        return 0.5f - y;
    }
    private static float YOf(float depth) {
        return FinalAscentGrow.Round16(0.5f - depth);
    }
    /// <summary>
    /// Rounds to the nearest multiple of 4, so 5.9 gives 4 and 6.1 gives 8.
    /// </summary>
    private static float OnGrid(float y) {
        return Mathf.Round(y / 4f) * 4f;
    }
    private static Vector3 R16v(Vector3 v) {
        return new Vector3(FinalAscentGrow.Round16(v.x), FinalAscentGrow.Round16(v.y), FinalAscentGrow.Round16(v.z));
    }
    /// <summary>
    /// Calls must stay in this order. The marks list grows with each placement and is passed to
    /// later placers. Rope feet come after boulders, spires, bulges and juts, because the ground
    /// probe reads those lists.
    /// </summary>
    private static void CanyonPlan(FinalAscentShoreFlat.Canyon c) {
        List<FinalAscentShoreFlat.CanyonMark> marks = new List<FinalAscentShoreFlat.CanyonMark>();
        uint num = c.Seed;
        c.RouteA = FinalAscentGrow.Round16(Mathf.Lerp(-50f, 50f, FinalAscentSummitScree.Roll(num, 11)));
        // Until a better spot is found, route B sits 30 units from route A on the side toward 0.
        // For example, A = 20 gives B = -10. Up to 64 seeded rolls are tried for a spot at least
        // 30 away, and the fallback is kept if none qualifies.
        c.RouteB = ((c.RouteA >= 0f) ? (c.RouteA - 30f) : (c.RouteA + 30f));
        for (int num2 = 0; num2 < 64; num2++) {
            float num3 = FinalAscentGrow.Round16(Mathf.Lerp(-50f, 50f, FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(num, 176u, (uint)num2), 1)));
            if (Mathf.Abs(num3 - c.RouteA) >= 30f) {
                c.RouteB = num3;
                break;
            }
        }
        // Each wall gets one route, stepped toward a randomly chosen side. The wreck and the arch
        // then go on opposite walls.
        FinalAscentShoreFlat.CanyonRoute(c, 0, c.RouteA, (FinalAscentSummitScree.Roll(num, 12) < 0.5f) ? (-1) : 1, marks);
        FinalAscentShoreFlat.CanyonRoute(c, 1, c.RouteB, (FinalAscentSummitScree.Roll(num, 13) < 0.5f) ? (-1) : 1, marks);
        int num4 = ((FinalAscentSummitScree.Roll(num, 14) < 0.5f) ? 0 : 1);
        FinalAscentShoreFlat.CanyonWreckOf(c, num4, marks);
        FinalAscentShoreFlat.CanyonArchOf(c, 1 - num4, marks);
        for (int num5 = 0; num5 < 2; num5++) {
            FinalAscentShoreFlat.CanyonCaveOf(c, 0, num5, marks);
            FinalAscentShoreFlat.CanyonCaveOf(c, 1, num5, marks);
        }
        FinalAscentShoreFlat.CanyonHoopOf(c, num4, marks);
        FinalAscentShoreFlat.CanyonChainOf(c, marks);
        FinalAscentShoreFlat.CanyonLuggage(c);
        FinalAscentShoreFlat.CanyonBells(c, marks);
        // Calls CanyonBladder for every combination of 2, 3 and 2 indices, 12 calls in all.
        for (int num6 = 0; num6 < 2; num6++) {
            for (int num7 = 0; num7 < 3; num7++) {
                for (int num8 = 0; num8 < 2; num8++) {
                    FinalAscentShoreFlat.CanyonBladder(c, num6, num7, num8, marks);
                }
            }
        }
        FinalAscentShoreFlat.CanyonFloorItems(c);
        FinalAscentShoreFlat.CanyonCalmZones(c);
        FinalAscentShoreFlat.CanyonBoulders(c);
        FinalAscentShoreFlat.CanyonSpires(c);
        FinalAscentShoreFlat.CanyonBulges(c);
        FinalAscentShoreFlat.CanyonJutsPlan(c);
        FinalAscentShoreFlat.CanyonRopeFeet(c);
        FinalAscentShoreFlat.CanyonDetailBoxes(c);
        FinalAscentShoreFlat.CanyonChainPath(c);
    }
    /// <summary>
    /// Ground finds the rock surface under a point using a probe that holds copies of the canyon's
    /// obstacle lists. It is applied to ropes that start from the floor and to angler slots. Rope
    /// slots are then moved onto their middle rope's corrected foot.
    /// </summary>
    private static void CanyonRopeFeet(FinalAscentShoreFlat.Canyon c) {
        FinalAscentShoreFlat.CanyonProbe probe = new FinalAscentShoreFlat.CanyonProbe {
            C = c,
            Lay = c.Lay
        };
        // Returns the highest height near guess where CanyonRock reports solid rock.
        float Ground(float x, float z, float guess) {
            FinalAscentShoreFlat.CanyonCol col = new FinalAscentShoreFlat.CanyonCol {
                X = x,
                Z = z,
                D = FinalAscentShoreFlat.CanyonD(c, x, z),
                Wall = FinalAscentShoreFlat.CanyonWallOf(c, z),
                Lean = FinalAscentShoreFlat.CanyonLeanAt(c, x),
                Top = c.LipY,
                Floor = FinalAscentShoreFlat.CanyonFloorAt(c, x, z),
                M = 1f
            };
            float num = guess + 12f;
            float num2 = guess - 6f;
            float rock;
            // Scans downward in half-unit steps, from 12 above the guess to 6 below it, to bracket
            // the first solid height. If none is found, the bracket stays as the full 18-unit
            // range.
            for (float num3 = num; num3 >= num2; num3 -= 0.5f) {
                if (FinalAscentShoreFlat.CanyonRock(probe, ref col, num3, out rock) > 0f) {
                    num = num3 + 0.5f;
                    num2 = num3;
                    break;
                }
            }
            // Sixteen halvings shrink a half-unit bracket to about 0.5/65536. The returned value
            // is the solid side.
            for (int i = 0; i < 16; i++) {
                float num4 = 0.5f * (num + num2);
                if (FinalAscentShoreFlat.CanyonRock(probe, ref col, num4, out rock) > 0f) {
                    num2 = num4;
                } else {
                    num = num4;
                }
            }
            return FinalAscentGrow.Round16(num2);
        }
        probe.Boulders.AddRange(c.Boulders);
        probe.Spires.AddRange(c.Spires);
        probe.Bulges.AddRange(c.Bulges);
        probe.Ledges.AddRange(c.Ledges);
        probe.Juts.AddRange(c.Juts);
        probe.Calm.AddRange(c.Calm);
        for (int i = 0; i < c.Ropes.Count; i++) {
            FinalAscentShoreFlat.CanyonRope value = c.Ropes[i];
            // Only ropes with no source ledge are moved to the ground, which here means the group
            // that runs up from the floor.
            if (value.FromLedge < 0) {
                value.Foot = new Vector3(value.Foot.x, Ground(value.Foot.x, value.Foot.z, value.Foot.y), value.Foot.z);
                c.Ropes[i] = value;
            }
        }
        for (int j = 0; j < c.Slots.Count; j++) {
            FinalAscentShoreFlat.CanyonSlot value2 = c.Slots[j];
            if (value2.Kind == FinalAscentShoreFlat.CanyonSlotKind.Rope) {
                int num2 = Mathf.RoundToInt(value2.Size);
                // Ref is the first rope of the group and Size is its rope count, so this picks the
                // middle rope, the same one RopeGroup used.
                value2.At = FinalAscentShoreFlat.R16v(c.Ropes[value2.Ref + num2 / 2].Foot);
                c.Slots[j] = value2;
            } else if (value2.Kind == FinalAscentShoreFlat.CanyonSlotKind.Angler) {
                value2.At = new Vector3(value2.At.x, Ground(value2.At.x, value2.At.z, value2.At.y), value2.At.z);
                c.Slots[j] = value2;
            }
        }
    }
    /// <summary>
    /// Reports whether any angler slot on the same wall, higher than over, lies within keep of (x,
    /// z) according to Near.
    /// </summary>
    private static bool AnglerNear(FinalAscentShoreFlat.Canyon c, int wall, float x, float z, float keep, float over) {
        foreach (FinalAscentShoreFlat.CanyonSlot slot in c.Slots) {
            FinalAscentShoreFlat.CanyonSlot s = slot;
            if (s.Kind == FinalAscentShoreFlat.CanyonSlotKind.Angler && s.Wall == wall && s.At.y > over && FinalAscentShoreFlat.Near(x, z, s.At.x, s.At.z, keep)) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Same idea for hot-spring slots, but on any wall.
    /// </summary>
    private static bool SpringNear(FinalAscentShoreFlat.Canyon c, float x, float z, float keep) {
        foreach (FinalAscentShoreFlat.CanyonSlot slot in c.Slots) {
            FinalAscentShoreFlat.CanyonSlot s = slot;
            if (s.Kind == FinalAscentShoreFlat.CanyonSlotKind.HotSpring && FinalAscentShoreFlat.Near(x, z, s.At.x, s.At.z, keep)) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// At is rounded, but Out is stored as given. The seed mixes in the slot kind and the current
    /// slot count, so it depends on the order slots are added.
    /// </summary>
    private static void AddSlot(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.CanyonSlotKind kind, int wall, int tier, Vector3 at, Vector3 output, float size, int index) {
        FinalAscentShoreFlat.Canyon canyon = c;
        canyon.Slots.Add(new FinalAscentShoreFlat.CanyonSlot {
            Kind = kind,
            Wall = wall,
            Tier = tier,
            At = FinalAscentShoreFlat.R16v(at),
            Out = output,
            Size = size,
            Ref = index,
            Seed = FinalAscentSummitScree.Mix(c.Seed, 20743u + (uint)kind, (uint)c.Slots.Count)
        });
    }
    /// <summary>
    /// Builds three ledges on one wall, each with its own width, reach, thickness and snapped
    /// height from seeded rolls. Ledge 1 is centred near centre. Ledges 2 and 0 are offset 8 to 10
    /// units toward side, one from each end of ledge 1. Four rope groups then chain the floor to
    /// ledge 2, ledge 2 to 1, ledge 1 to 0, and ledge 0 to the lip.
    /// </summary>
    private static void CanyonRoute(FinalAscentShoreFlat.Canyon c, int wall, float centre, int side, System.Collections.Generic.List<FinalAscentShoreFlat.CanyonMark> marks) {
        uint num = FinalAscentSummitScree.Mix(c.Seed, 8199u, (uint)wall);
        float[] array = new float[3];
        float[] array2 = new float[3];
        float[] array3 = new float[3];
        float[] array4 = new float[3];
        for (int i = 0; i < 3; i++) {
            array[i] = FinalAscentGrow.Round16(Mathf.Lerp(16f, 22f, FinalAscentSummitScree.Roll(num, 1 + i)));
            array2[i] = FinalAscentGrow.Round16(Mathf.Lerp(FinalAscentShoreFlat.CanyonReachMin, 9f, FinalAscentSummitScree.Roll(num, 4 + i)));
            array3[i] = FinalAscentGrow.Round16(Mathf.Lerp(4.5f, 6f, FinalAscentSummitScree.Roll(num, 7 + i)));
            // Each tier's height is its CanyonRouteDepth entry plus or minus up to 4 in depth,
            // converted to y and snapped to the 4-unit grid.
            array4[i] = FinalAscentShoreFlat.OnGrid(FinalAscentShoreFlat.YOf(FinalAscentShoreFlat.CanyonRouteDepth[i] + 4f * (2f * FinalAscentSummitScree.Roll(num, 10 + i) - 1f)));
        }
        float num2 = Mathf.Lerp(8f, 10f, FinalAscentSummitScree.Roll(num, 13));
        float num3 = Mathf.Lerp(8f, 10f, FinalAscentSummitScree.Roll(num, 14));
        float num4 = centre + 3f * (2f * FinalAscentSummitScree.Roll(num, 15) - 1f);
        float[] array5 = new float[3];
        float[] array6 = new float[3];
        array5[1] = num4 - 0.5f * array[1];
        array6[1] = num4 + 0.5f * array[1];
        if (side > 0) {
            array6[2] = array6[1] + num2;
            array5[2] = array6[2] - array[2];
            array5[0] = array5[1] + num3;
            array6[0] = array5[0] + array[0];
        } else {
            array5[2] = array5[1] - num2;
            array6[2] = array5[2] + array[2];
            array6[0] = array6[1] - num3;
            array5[0] = array6[0] - array[0];
        }
        float num5 = Mathf.Min(Mathf.Min(array5[0], array5[1]), array5[2]);
        float num6 = Mathf.Max(Mathf.Max(array6[0], array6[1]), array6[2]);
        // Reserves room on the trailing side for the floor rope group, which starts beyond ledge
        // 2.
        float num7 = 7.7999997f;
        if (side > 0) {
            num5 -= num7;
        } else {
            num6 += num7;
        }
        // Shifts the whole set so its span fits within plus or minus CanyonShowHalf. An overrun on
        // the low side is corrected first, and then the high side is not checked.
        float num8 = ((num5 < -FinalAscentShoreFlat.CanyonShowHalf) ? (-FinalAscentShoreFlat.CanyonShowHalf - num5) : ((!(num6 > FinalAscentShoreFlat.CanyonShowHalf)) ? 0f : (FinalAscentShoreFlat.CanyonShowHalf - num6)));
        int count = c.Ledges.Count;
        for (int k = 0; k < 3; k++) {
            float num9 = FinalAscentGrow.Round16(array5[k] + num8);
            float num10 = FinalAscentGrow.Round16(array6[k] + num8);
            // The face point at the ledge's middle and top height, together with the outward
            // direction, gives Mid, which lies half the reach out from the face.
            FinalAscentShoreFlat.CanyonFaceAt(c, wall, 0.5f * (num9 + num10), array4[k], out var surface, out var near);
            c.Ledges.Add(new FinalAscentShoreFlat.CanyonLedge {
                Wall = wall,
                X0 = num9,
                X1 = num10,
                Top = array4[k],
                Reach = array2[k],
                Thick = array3[k],
                Porch = 8f,
                PorchIn = 2f,
                Mid = FinalAscentShoreFlat.R16v(surface + near * (0.5f * array2[k])),
                Out = near,
                Tier = k,
                Route = true
            });
            // The mark covers the ledge's width and runs from its top down through its thickness
            // in depth.
            marks.Add(new FinalAscentShoreFlat.CanyonMark {
                Wall = wall,
                U0 = num9,
                U1 = num10,
                D0 = FinalAscentShoreFlat.DepthOf(array4[k]),
                D1 = FinalAscentShoreFlat.DepthOf(array4[k]) + array3[k],
                Kind = FinalAscentShoreFlat.CanyonSlotKind.RouteLedge
            });
            FinalAscentShoreFlat.AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.RouteLedge, wall, k, c.Ledges[count + k].Mid, near, num10 - num9, count + k);
        }
        FinalAscentShoreFlat.CanyonLedge canyonLedge = c.Ledges[count];
        FinalAscentShoreFlat.CanyonLedge canyonLedge2 = c.Ledges[count + 1];
        FinalAscentShoreFlat.CanyonLedge canyonLedge3 = c.Ledges[count + 2];
        float num11 = side;
        float u = ((side > 0) ? canyonLedge3.X0 : canyonLedge3.X1);
        // Groups 0 to 2 start 1.6 units past a ledge end and step one rope spacing per rope. Every
        // rope reaches 1.2 above the top of the ledge it climbs to.
        FinalAscentShoreFlat.RopeGroup(c, wall, 0, u - num11 * 1.6f, 0f - num11, 3, float.NaN, canyonLedge3.Top + 1.2f, -1, count + 2, marks);
        float u2 = ((side > 0) ? canyonLedge2.X1 : canyonLedge2.X0);
        FinalAscentShoreFlat.RopeGroup(c, wall, 1, u2 + num11 * 1.6f, num11, 3, canyonLedge3.Top, canyonLedge2.Top + 1.2f, count + 2, count + 1, marks);
        float u3 = ((side > 0) ? canyonLedge.X0 : canyonLedge.X1);
        FinalAscentShoreFlat.RopeGroup(c, wall, 2, u3 - num11 * 1.6f, 0f - num11, 3, canyonLedge2.Top, canyonLedge.Top + 1.2f, count + 1, count, marks);
        float u4 = ((side > 0) ? canyonLedge.X1 : canyonLedge.X0);
        // The last group has two ropes set 2.6 inside ledge 0's end. They reach 1 above the lip.
        FinalAscentShoreFlat.RopeGroup(c, wall, 3, u4 - num11 * 2.6000001f, 0f - num11, 2, canyonLedge.Top, c.LipY + 1f, count, -1, marks);
    }
    /// <summary>
    /// Adds count ropes spaced 2.6 units apart along the wall, in the direction of step's sign. For
    /// example, u = 10 with step -1 gives 10, 7.4 and 4.8. A NaN footY means the ropes stand on the
    /// canyon floor. The group gets one mark and one slot.
    /// </summary>
    private static void RopeGroup(FinalAscentShoreFlat.Canyon c, int wall, int group, float u, float step, int count, float footY, float topY, int from, int to, System.Collections.Generic.List<FinalAscentShoreFlat.CanyonMark> marks) {
        int count2 = c.Ropes.Count;
        float num = float.MaxValue;
        float num2 = float.MinValue;
        float num3 = float.MaxValue;
        for (int i = 0; i < count; i++) {
            float u2 = FinalAscentGrow.Round16(u + step * (float)i * 2.6f);
            // Floor ropes take their face point halfway between FloorBottom + 16 and the top.
            // Other ropes use the midpoint of their foot and top heights.
            float y = (float.IsNaN(footY) ? (0.5f * (c.FloorBottom + 16f + topY)) : (0.5f * (footY + topY)));
            FinalAscentShoreFlat.CanyonFaceAt(c, wall, u2, y, out var surface, out var near);
            Vector3 vector = surface + near * 2.2f;
            float num4 = (float.IsNaN(footY) ? FinalAscentShoreFlat.CanyonFloorAt(c, vector.x, vector.z) : footY);
            c.Ropes.Add(new FinalAscentShoreFlat.CanyonRope {
                Wall = wall,
                Foot = FinalAscentShoreFlat.R16v(new Vector3(vector.x, num4, vector.z)),
                TopY = FinalAscentGrow.Round16(topY),
                Out = near,
                FromLedge = from,
                ToLedge = to,
                Radius = 0.45f,
                Group = group,
                Seed = FinalAscentSummitScree.Mix(c.Seed, 28821u, (uint)c.Ropes.Count)
            });
            num = Mathf.Min(num, u2);
            num2 = Mathf.Max(num2, u2);
            num3 = Mathf.Min(num3, num4);
        }
        // The mark spans the ropes along the wall and runs from the top down to the lowest foot.
        marks.Add(new FinalAscentShoreFlat.CanyonMark {
            Wall = wall,
            U0 = num,
            U1 = num2,
            D0 = FinalAscentShoreFlat.DepthOf(topY),
            D1 = FinalAscentShoreFlat.DepthOf(num3),
            Kind = FinalAscentShoreFlat.CanyonSlotKind.Rope
        });
        FinalAscentShoreFlat.CanyonRope canyonRope = c.Ropes[count2 + count / 2];
        // The slot sits at the middle rope, index count/2, so 1 for both 3 and 2 ropes. Groups 0,
        // 1 and 2 map to tiers 2, 1 and 0, and group 3 also maps to 0. Size holds the rope count,
        // and Ref holds the first rope index.
        FinalAscentShoreFlat.AddSlot(c, FinalAscentShoreFlat.CanyonSlotKind.Rope, wall, (group >= 3) ? 0 : (2 - group), canyonRope.Foot, canyonRope.Out, count, count2);
    }
    /// <summary>
    /// For each relax level in turn, the method tries candidates and keeps the one farthest from
    /// existing marks on the same wall. It returns that candidate's index and stores it in best.
    /// Relaxed grows by the number of levels that had to be passed over. When no level yields a
    /// candidate, it returns -1 and leaves best at its default.
    /// </summary>
    private static int BestCandidate(FinalAscentShoreFlat.Canyon c, int wall, System.Collections.Generic.List<FinalAscentShoreFlat.CanyonMark> marks, Func<int, float, FinalAscentShoreFlat.CanyonMark?> make, out FinalAscentShoreFlat.CanyonMark best) {
        best = default(FinalAscentShoreFlat.CanyonMark);
        for (int i = 0; i < CanyonRelax.Length; i++) {
            float num = -1f;
            int num2 = -1;
            // At least 24 tries are made. If none of them is valid yet, trying continues up to
            // CanyonCandidatesMore.
            for (int j = 0; j < CanyonCandidatesMore && (j < 24 || num2 < 0); j++) {
                FinalAscentShoreFlat.CanyonMark? canyonMark = make(j, CanyonRelax[i]);
                if (!canyonMark.HasValue) {
                    continue;
                }
                float num3 = float.MaxValue;
                foreach (FinalAscentShoreFlat.CanyonMark mark in marks) {
                    if (mark.Wall == wall) {
                        num3 = Mathf.Min(num3, FinalAscentShoreFlat.MarkGap(canyonMark.Value, mark));
                    }
                }
                // When the wall has no marks, every gap is MaxValue. The strict comparison then
                // keeps the first valid candidate.
                if (num3 > num) {
                    num = num3;
                    num2 = j;
                    best = canyonMark.Value;
                }
            }
            if (num2 >= 0) {
                c.Relaxed += i;
                return num2;
            }
        }
        c.Relaxed += CanyonRelax.Length;
        return -1;
    }
    /// <summary>
    /// Returns the smallest gap from one to marks of the listed kinds on its wall, or MaxValue when
    /// there are none.
    /// </summary>
    private static float GapTo(FinalAscentShoreFlat.CanyonMark one, System.Collections.Generic.List<FinalAscentShoreFlat.CanyonMark> marks, params FinalAscentShoreFlat.CanyonSlotKind[] kinds) {
        float num = float.MaxValue;
        foreach (FinalAscentShoreFlat.CanyonMark mark in marks) {
            if (mark.Wall == one.Wall && Array.IndexOf(kinds, mark.Kind) >= 0) {
                num = Mathf.Min(num, FinalAscentShoreFlat.MarkGap(one, mark));
            }
        }
        return num;
    }
}
