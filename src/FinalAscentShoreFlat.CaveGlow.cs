/*
 * Builds a canyon mesh at two sizes and checks it, makes the glow decals and light shafts for a
 * cave, and samples a coarse height field. CanyonMeshSelfTest lays out a canyon, builds the field
 * and the hole mask, splits the build into regions and meshes them in parallel. It then reports
 * budget, repeatability, edge closure, ledge, rope, slot, cave, facet and floor results through
 * the check callback. CaveGlowOf picks wall vertices with hash rolls and appends spot and halo
 * discs, then ShaftsOf appends shafts, all into the shared V, C, Spots and Shafts lists of one
 * CaveGlow. FieldAt, FieldCell and FieldNormal share one 4 u grid and one diagonal split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Diagnostics;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Each result goes to check as a label, a pass flag and a detail string that may be null.
        /// All checks run once for CanyonFromPercent and once for 500.
        /// </summary>
        private static void CanyonMeshSelfTest(Action<string, bool, string> check)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (int p in new[] { FinalAscentShoreFlat.CanyonFromPercent, 500 })
            {
                string tag = "canyon mesh p" + p.ToString(inv) + ": ";
                Stopwatch sw = Stopwatch.StartNew();
                // The seed is offset by p, so each size gets its own layout while reruns of the
                // same size repeat exactly.
                Layout layout = CanyonTestLayout(p, 0xCA2700u + (uint)p);
                Canyon cy = layout.Canyon;
                FinalAscentExitLip.Field field = CanyonTestField(layout);
                bool[,] holes = CanyonHoles(layout, field);
                List<CanyonRegion> regions = CanyonRegionsOf(layout, field, holes);
                CanyonPiece[] pieces = new CanyonPiece[regions.Count];
                // The layout, field, holes and regions are built before this mark, so total times
                // only the parallel meshing.
                long made = sw.ElapsedMilliseconds;
                // Each iteration writes only its own slot of pieces, so the parallel loop shares
                // no written state.
                Parallel.For(0, regions.Count, i => { pieces[i] = CanyonPieceOf(layout, field, holes, regions[i]); });
                long total = sw.ElapsedMilliseconds - made;
                // The larger size gets 230000 triangles and every other size 165000. Rock and sand
                // triangles are counted apart but judged together.
                int budget = p >= 500 ? 230000 : 165000, tris = 0, sand = 0, boxes = 0;
                foreach (CanyonPiece pc in pieces) { tris += pc.Rock.T.Count / 3; sand += pc.Sand.T.Count / 3; boxes += pc.Region.Box ? 1 : 0; }
                check(tag + "triangle budget", tris + sand <= budget,
                    string.Format(inv, "{0} regions ({1} detail boxes), {2} rock + {3} sand triangles (budget {4}), {5} ms",
                        regions.Count, boxes, tris, sand, budget, total));

                // Determinism: a region meshed again must give the same walls.
                bool twice = true;
                // At p >= 500 only the first 12 regions are meshed again, which keeps the test
                // time bounded. Smaller builds repeat every region.
                for (int i = 0; i < Mathf.Min(regions.Count, p >= 500 ? 12 : regions.Count); i++)
                {
                    CanyonPiece b = CanyonPieceOf(layout, field, holes, regions[i]);
                    // Equal counts of combined vertices, indices and rock vertices come first, and
                    // then every vertex position is compared in order.
                    twice &= b.V.Count == pieces[i].V.Count && b.T.Count == pieces[i].T.Count && b.Rock.V.Count == pieces[i].Rock.V.Count;
                    for (int v = 0; twice && v < b.V.Count; v++) twice &= b.V[v] == pieces[i].V[v];
                }
                check(tag + "identical twice", twice, null);
                CanyonFarSelfTest(check, tag, layout, field, holes, regions, pieces, tris + sand);

                // Closure over the whole build: every edge is shared by at most two triangles;
                // edges met once lie on the field rim, on a tile or box wall, or inside a skipped
                // slab, and those seam edges must meet a neighbour piece within 0.002.
                Dictionary<long, List<Vector2Int>> tg = CanyonTriGrid(pieces);
                int open = 0, rimOff = 0, gap = 0, welded = 0, rims = 0, triple = 0;
                float worst = 0f;
                string msg = null;
                for (int ri = 0; ri < pieces.Length; ri++)
                {
                    CanyonPiece pc = pieces[ri];
                    CanyonRegion rg = pc.Region;
                    // Edges are counted per piece, so an edge shared with a neighbouring piece is
                    // met only once here and is then judged as a seam.
                    Dictionary<long, int> count = new Dictionary<long, int>();
                    for (int t = 0; t < pc.T.Count; t += 3)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            int a = pc.T[t + k], b = pc.T[t + (k + 1) % 3];
                            // The smaller index goes in the high 32 bits, so (7,3) and (3,7) both
                            // give (3 << 32) | 7 and the winding does not matter. Edges are keyed
                            // by index, not position.
                            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                            int left; count.TryGetValue(key, out left); count[key] = left + 1;
                        }
                    }
                    foreach (KeyValuePair<long, int> kv in count)
                    {
                        // An edge used by exactly two triangles is an interior edge and needs no
                        // check.
                        if (kv.Value == 2) continue;
                        Vector3 va = pc.V[(int)(kv.Key >> 32)], vb = pc.V[(int)(uint)kv.Key];
                        // msg ?? keeps only the first failure found, across all regions and all
                        // kinds of failure.
                        if (kv.Value > 2) { triple++; msg = msg ?? string.Format(inv, "edge shared {0}x in region {1} ({2}) at {3}", kv.Value, ri, rg.Box ? "box" : "tile", FinalAscentBuilder.Fmt(0.5f * (va + vb))); }
                        else if (CanyonRim(field, holes, va, vb))
                        {
                            rims++;
                            // Both ends of a rim edge must lie within CanyonWeld of the field
                            // height. The message reports only the first end's offset.
                            if (Mathf.Abs(va.y - FieldAt(field, va.x, va.z)) > CanyonWeld || Mathf.Abs(vb.y - FieldAt(field, vb.x, vb.z)) > CanyonWeld)
                            { rimOff++; msg = msg ?? string.Format(inv, "rim edge off the field by {0:0.###} at {1}", Mathf.Abs(va.y - FieldAt(field, va.x, va.z)), FinalAscentBuilder.Fmt(va)); }
                        }
                        else
                        {
                            // Both ends must sit on the same x or z face of the region's bounds,
                            // each within CanyonWeld.
                            bool tileEdge = Mathf.Abs(va.x - rg.Min.x) < CanyonWeld && Mathf.Abs(vb.x - rg.Min.x) < CanyonWeld
                                         || Mathf.Abs(va.x - rg.Max.x) < CanyonWeld && Mathf.Abs(vb.x - rg.Max.x) < CanyonWeld
                                         || Mathf.Abs(va.z - rg.Min.z) < CanyonWeld && Mathf.Abs(vb.z - rg.Min.z) < CanyonWeld
                                         || Mathf.Abs(va.z - rg.Max.z) < CanyonWeld && Mathf.Abs(vb.z - rg.Max.z) < CanyonWeld;
                            // Only box regions also have y faces, so only they may leave seams at
                            // their floor or ceiling.
                            bool boxEdge = rg.Box && ((Mathf.Abs(va.y - rg.Min.y) < CanyonWeld && Mathf.Abs(vb.y - rg.Min.y) < CanyonWeld)
                                         || (Mathf.Abs(va.y - rg.Max.y) < CanyonWeld && Mathf.Abs(vb.y - rg.Max.y) < CanyonWeld));
                            foreach (Bounds slab in rg.Skip)
                            {
                                // Each skipped slab is grown by CanyonWeld on every side. An edge
                                // with both ends inside any slab counts as a seam.
                                bool In(Vector3 w) { return w.x >= slab.min.x - CanyonWeld && w.x <= slab.max.x + CanyonWeld && w.y >= slab.min.y - CanyonWeld && w.y <= slab.max.y + CanyonWeld && w.z >= slab.min.z - CanyonWeld && w.z <= slab.max.z + CanyonWeld; }
                                boxEdge |= In(va) && In(vb);
                            }
                            if (!tileEdge && !boxEdge) { open++; msg = msg ?? string.Format(inv, "open edge in region {0} ({1}) at {2}", ri, rg.Box ? "box" : "tile", FinalAscentBuilder.Fmt(0.5f * (va + vb))); }
                            else
                            {
                                welded++;
                                Vector3 mid = 0.5f * (va + vb);
                                // The distance to the other pieces, excluding this one, is taken
                                // at the midpoint and both ends. The largest of the three must
                                // stay within 0.002.
                                float e = Mathf.Max(CanyonNearest(pieces, tg, mid, 1, ri), Mathf.Max(CanyonNearest(pieces, tg, va, 1, ri), CanyonNearest(pieces, tg, vb, 1, ri)));
                                worst = Mathf.Max(worst, e);
                                if (e > 0.002f) { gap++; msg = msg ?? string.Format(inv, "seam gap {0:0.####} in region {1} ({2}) at {3}", e, ri, rg.Box ? "box" : "tile", FinalAscentBuilder.Fmt(mid)); }
                            }
                        }
                    }
                }
                // rims > 0 is also required, so a build that yields no rim edges fails even with
                // no other fault.
                check(tag + "closed: rims on the field, tile and box seams matched, no edge shared by more than two",
                    open == 0 && rimOff == 0 && gap == 0 && triple == 0 && rims > 0,
                    (msg != null ? msg + "; " : "") + string.Format(inv, "{0} rim edges, {1} seam edges (worst {2:0.#####}), {3} open inside, {4} rim off, {5} seams off, {6} edges over two", rims, welded, worst, open, rimOff, gap, triple));

                // The ledges, meshed: tops level within 0.05 and clear space above to the
                // porch height; then every rope line 1.2 u clear of the rock.
                bool flat = true, clear = true;
                float worstTop = 0f, least = float.MaxValue;
                string worstAt = "", leastAt = "";
                // Samples run every 1.5 u from 4 u inside each end. They go out at depths 0.25, 1,
                // 1.75, 2.5, 3.25 and 4. The limit 4.01 keeps 4 in range despite float build-up.
                foreach (CanyonLedge l in cy.Ledges)
                    for (float x = l.X0 + 4f; x <= l.X1 - 4f; x += 1.5f)
                        for (float v = 0.25f; v <= 4.01f; v += 0.75f)
                        {
                            Vector3 rim, outw; CanyonFaceAt(cy, l.Wall, x, l.Top, out rim, out outw);
                            Vector3 a = rim + outw * v;
                            // The ray starts 1.5 u above the ledge top. A miss, shown as NaN,
                            // scores a deviation of 99 and so fails flatness.
                            float down = CanyonRay(pieces, tg, a.x, l.Top + 1.5f, a.z, false), dev = float.IsNaN(down) ? 99f : Mathf.Abs(down - l.Top);
                            // The location is recorded only for samples that break 0.05 and beat
                            // the worst so far.
                            if (dev > worstTop && dev > 0.05f) worstAt = string.Format(inv, "T{0} w{1} x {2:0.#} v {3:0.##} q {4} down {5}", l.Tier, l.Wall, x, v, FinalAscentBuilder.Fmt(a), down);
                            worstTop = Mathf.Max(worstTop, dev); flat &= dev <= 0.05f;
                            // The upward ray starts 0.05 u above the top. A miss means open sky,
                            // scored as 99 u of clearance, which passes.
                            float up = CanyonRay(pieces, tg, a.x, l.Top + 0.05f, a.z, true), overhead = float.IsNaN(up) ? 99f : up - l.Top;
                            if (overhead < least) leastAt = string.Format(inv, "T{0} w{1} x {2:0.#} v {3:0.##} q {4} up {5}", l.Tier, l.Wall, x, v, FinalAscentBuilder.Fmt(a), up);
                            least = Mathf.Min(least, overhead);
                            // Clearance must reach the ledge's own Porch height, less 0.05.
                            clear &= overhead >= l.Porch - 0.05f;
                        }
                check(tag + "ledge tops flat (+-0.05) 4 u deep from 4 u inside the ends, clear over them to the porch height (8 u, wreck 12 u)", flat && clear,
                    string.Format(inv, "worst top {0:0.###}, least clearance {1:0.##} [{2}] [{3}]", worstTop, least, worstAt, leastAt));

                float leastRope = float.MaxValue; string leastRopeAt = "";
                foreach (CanyonRope r in cy.Ropes)
                    for (float y = r.Foot.y + 3f; y <= r.TopY - 0.2f; y += 1f)
                    {
                        float d = CanyonNearest(pieces, tg, new Vector3(r.Foot.x, y, r.Foot.z), 1, -1);
                        if (d < leastRope) { leastRope = d; leastRopeAt = string.Format(inv, "group {0} wall {1} foot {2} top {3:0.##} at y {4:0.##}", r.Group, r.Wall, FinalAscentBuilder.Fmt(r.Foot), r.TopY, y); }
                    }
                check(tag + "every rope line 1.2 u clear of the rock", leastRope >= 1.2f, string.Format(inv, "least {0:0.##} ({1})", leastRope, leastRopeAt));

                float leastLoad = 0f; string leastLoadWhat = "";
                foreach (CanyonSlot s in cy.Slots)
                {
                    // Bladder kelp is expected 0.4 u off the rock and the other kinds to touch it.
                    // off is the distance from that target.
                    float want = s.Kind == CanyonSlotKind.BladderKelp ? 0.4f : 0f;
                    // Slot kinds other than these four are not checked.
                    if (s.Kind != CanyonSlotKind.BladderKelp && s.Kind != CanyonSlotKind.Luggage && s.Kind != CanyonSlotKind.Wreck && s.Kind != CanyonSlotKind.Angler) continue;
                    float off = Mathf.Abs(CanyonNearest(pieces, tg, s.At, 2, -1) - want); if (off > leastLoad) { leastLoad = off; leastLoadWhat = s.Kind + " at " + FinalAscentBuilder.Fmt(s.At); }
                }
                check(tag + "bladder kelp, luggage, wreck and anglers sit on the meshed rock (within 0.6)", leastLoad <= 0.6f, string.Format(inv, "worst {0:0.##} ({1})", leastLoad, leastLoadWhat));

                // Caves and arch: the chambers under enough rock and open, the
                // arch's bore unplugged.
                CanyonProbe probe = CanyonProbeOf(layout, field, holes, null);
                bool caves = true, archOpen = true;
                foreach (CanyonCave cv in cy.Caves)
                {
                    // The field above the chamber's top, centre y plus ChamberRV, must be at least
                    // 5 u.
                    caves &= FieldAt(field, cv.Chamber.x, cv.Chamber.z) - (cv.Chamber.y + cv.ChamberRV) >= 5f;
                    caves &= CanyonRho(probe, cv.Chamber.x, cv.Chamber.y, cv.Chamber.z) < 0f && CanyonRho(probe, cv.Bag.x, cv.Bag.y + 0.5f, cv.Bag.z) < 0f;
                    foreach (Vector3 q in cv.Path) caves &= CanyonRho(probe, q.x, q.y, q.z) < 0f;
                }
                if (cy.Arch != null)
                {
                    // The test circle has radius 0.8 rT with rT = Major - Minor - 1. For example,
                    // Major 6 and Minor 2 give rT 3 and a radius of 2.4 u.
                    float rT = cy.Arch.Major - cy.Arch.Minor - 1f;
                    for (int a = 0; a < 8; a++)
                    {
                        float an = a * 45f * Mathf.Deg2Rad;
                        // Eight points at 45° steps lie in the plane spanned by world up and
                        // Arch.Out, centred on Arch.Centre.
                        Vector3 q = cy.Arch.Centre + new Vector3(0f, 0.8f * rT * Mathf.Sin(an), 0f) + cy.Arch.Out * (0.8f * rT * Mathf.Cos(an));
                        // Only points more than 1 u on the inner side of the wall face are
                        // required to be open. The rest are skipped.
                        if (CanyonD(cy, q.x, q.z) - CanyonFaceD(cy, q.x, q.y) < -1f) archOpen &= CanyonRho(probe, q.x, q.y, q.z) < 0f;
                    }
                }
                check(tag + "cave chambers under 5 u rock and open inside, the arch's opening clear", caves && archOpen, null);

                // Ledges: not rectangular: the rim straight at most 6 u and waving ~1 u,
                // ends notably shorter, underside and porch ceiling uneven.
                string ledgeShape;
                check(tag + "ledges not rectangular (rim straight at most 6 u and waving 1 u, ends 0.6 shorter 5.5 u out than at the face, underside 1.5 u and porch ceiling 0.8 u uneven)",
                    CanyonLedgeShapes(cy, probe, out ledgeShape), ledgeShape);

                // Faceting: no patch of wall reads as one big plane: none over 150 u2,
                // at most 40 over 24 u2.
                float worstFlat, meanFlat;
                int patchFlat;
                Vector3 patchAt, patchNormal;
                CanyonFacets(cy, probe, pieces, out worstFlat, out patchFlat, out meanFlat, out patchAt, out patchNormal);
                check(tag + "walls without large planar facets (outside calm zones, inside the side fog: no near-coplanar patch over " + 150f.ToString(inv) + " u2, at most " + 40.ToString(inv) + " over 24 u2)",
                    worstFlat <= 150f && patchFlat <= 40, string.Format(inv, "largest {0:0.#} u2 (at {1} facing {4}), {2} patches over 24 u2, mean patch {3:0.##} u2", worstFlat, FinalAscentBuilder.Fmt(patchAt), patchFlat, meanFlat, FinalAscentBuilder.Fmt(patchNormal)));
                CanyonJutMeshTest(check, tag, cy, pieces, tg);

                // The mesh and the field on one surface, and floor items on the ground.
                float driftP99, driftMax, itemWorst;
                string worstDriftAt;
                int driftSamples;
                CanyonFloorMatch(cy, probe, field, holes, pieces, tg, out driftP99, out driftMax, out itemWorst, out worstDriftAt, out driftSamples);
                check(tag + "floor mesh and field follow CanyonFloorAt (99 % within 0.35, all within 1), floor items on the ground (within 0.25)", driftP99 <= 0.35f && driftMax <= 1f && itemWorst <= 0.25f,
                    string.Format(inv, "{0} samples: 99 % {1:0.###}, worst {2:0.###}; items worst {3:0.###} ({4})", driftSamples, driftP99, driftMax, itemWorst, worstDriftAt));

                // This check always passes and only carries the summary and spacing numbers.
                check(tag + "numbers", true, string.Format(inv, "{0}; {1}", CanyonSummary(layout), CanyonSpacing(cy)));
            }
        }

        internal static FinalAscentShoreFlat.CaveGlow CaveGlowOf(FinalAscentShoreFlat.Cave c, FinalAscentShoreFlat.CaveSurface s)
        {
            FinalAscentShoreFlat.CaveGlow g = new FinalAscentShoreFlat.CaveGlow();
            FinalAscentShoreFlat.CaveRoom r = c.Chamber;
            // Wall points within RH + 2 of the chamber centre count as inside the chamber.
            float inner = r.RH + 2f;
            List<int> chosen = new List<int>();
            for (int v = 0; v < s.Wall.V.Count; v++)
            {
                UnityEngine.Vector3 p = s.Wall.V[v];
                // Points higher than 2.5 u below the cave's ground are skipped, and so are faces
                // pointing mostly upward (normal y > 0.6).
                if (p.y > c.Ground - 2.5f || s.Wall.N[v].y > 0.6f) continue;
                bool inside = (p - r.C).sqrMagnitude < inner * inner;
                // The first roll is per 2.5 u colony cell, so whole cells glow or stay dark. It
                // passes 80 % of cells inside the chamber and 38 % elsewhere.
                if (FinalAscentSummitScree.Roll(ColonyOf(c, p), 1) >= (inside ? 0.8f : 0.38f)) continue;
                // A second per-point roll then keeps about 30 % of the points in live colonies.
                if (FinalAscentSummitScree.Roll(PointKey(c, p), 2) >= 0.3f) continue;
                chosen.Add(v);
            }
            // Stride is the ceiling of count / 420, which caps the spots near 420. For example,
            // 1000 chosen points give stride 3 and 334 spots.
            int stride = chosen.Count > 420 ? (chosen.Count + 420 - 1) / 420 : 1;
            // This holds the colonies that already have a halo, so only the first visited spot of
            // each colony gets one.
            HashSet<uint> small = new HashSet<uint>();
            for (int k = 0; k < chosen.Count; k += stride)
            {
                UnityEngine.Vector3 p = s.Wall.V[chosen[k]];
                UnityEngine.Vector3 n = s.Wall.N[chosen[k]].normalized;
                uint col = ColonyOf(c, p), pk = PointKey(c, p);
                bool inside = (p - r.C).sqrMagnitude < inner * inner;
                UnityEngine.Color tint = FinalAscentShoreFlat.GlowTints[TintOf(FinalAscentSummitScree.Roll(col, 3), inside)];
                float small_r = UnityEngine.Mathf.Lerp(0.1f, 0.3f, FinalAscentSummitScree.Roll(pk, 4));
                // One spot in ten is drawn 1.6 times larger.
                small_r *= FinalAscentSummitScree.Roll(pk, 5) < 0.1f ? 1.6f : 1f;
                Spot(g, p, n, small_r, tint, UnityEngine.Mathf.Lerp(0.5f, 0.95f, FinalAscentSummitScree.Roll(pk, 6)), false);
                g.SpotCount++;
                if (small.Add(col))
                {
                    // The halo's strength is 0.07–0.12, raised 1.4 times inside the chamber. Its
                    // radius is 1.1–1.6 u, set in the next call.
                    float big_r = UnityEngine.Mathf.Lerp(0.07f, 0.12f, FinalAscentSummitScree.Roll(col, 7)) * (inside ? 1.4f : 1f);
                    Spot(g, p, n, UnityEngine.Mathf.Lerp(1.1f, 1.6f, FinalAscentSummitScree.Roll(col, 8)), tint, big_r, true);
                    g.Halos++;
                }
            }
            ShaftsOf(c, g);
            return g;
        }

        private static uint ColonyOf(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 p)
        {
            // Positions fall into 2.5 u cells. Negative cell indices wrap when cast to uint but
            // stay distinct, so the key is still stable per cell.
            uint ix = (uint)UnityEngine.Mathf.FloorToInt(p.x / 2.5f);
            uint iy = (uint)UnityEngine.Mathf.FloorToInt(p.y / 2.5f);
            uint iz = (uint)UnityEngine.Mathf.FloorToInt(p.z / 2.5f);
            // The salt on the seed keeps colony keys apart from the point keys below.
            return FinalAscentSummitScree.Mix(FinalAscentSummitScree.Mix(c.Seed ^ 0x6C0u, ix, iy), iz, 1u);
        }

        private static uint PointKey(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 p)
        {
            // Rounding to a 1/Bucket grid gives points at the same position the same key,
            // whichever vertex they came from.
            uint ix = (uint)UnityEngine.Mathf.RoundToInt(p.x * Bucket);
            uint iy = (uint)UnityEngine.Mathf.RoundToInt(p.y * Bucket);
            uint iz = (uint)UnityEngine.Mathf.RoundToInt(p.z * Bucket);
            return FinalAscentSummitScree.Mix(FinalAscentSummitScree.Mix(c.Seed ^ 0x6C1u, ix, iy), iz, 2u);
        }

        private static int TintOf(float roll, bool chamber)
        {
            // Chamber spots use tint 4 for half the rolls, then tint 0 for 30 % and tint 1 for 20
            // %. Elsewhere the split is 55 % tint 0, 30 % tint 1, 7 % tint 2 and 8 % tint 3.
            if (chamber) return roll < 0.5f ? 4 : (roll < 0.8f ? 0 : 1);
            if (roll < 0.55f) return 0;
            if (roll < 0.85f) return 1;
            if (roll < 0.92f) return 2;
            return 3;
        }

        private static void Spot(FinalAscentShoreFlat.CaveGlow g, Vector3 p, Vector3 n, float r, Color tint,
                                        float strength, bool halo)
        {
            // u is perpendicular to the normal. Near-vertical normals cross with the x axis
            // instead of up, so the cross product never collapses to zero.
            Vector3 u = (Mathf.Abs(n.y) < 0.9f ? Vector3.Cross(n, Vector3.up) : Vector3.Cross(n, Vector3.right)).normalized;
            Vector3 w = Vector3.Cross(n, u);
            // The centre is lifted 0.06 u off the wall along the normal.
            Vector3 c = p + n * 0.06f;
            // Vertices follow the centre at basev, then 8 per ring. The triangle indices below
            // rely on that order.
            int basev = g.V.Count;
            g.V.Add(c);
            g.C.Add(new Color(tint.r, tint.g, tint.b, strength));
            int rings = halo ? 2 : 1;
            for (int ring = 1; ring <= rings; ring++)
            {
                // A halo has rings at r/2 and r, and a plain spot a single ring at r.
                float radius = r * ring / rings;
                // Each ring is pushed outward by radius² / 4.8, bowing the disc away from the
                // wall. For example, a radius of 1.2 gives a shift of 0.3.
                Vector3 shift = n * (radius * radius / 4.8f);
                for (int i = 0; i < 8; i++)
                {
                    g.V.Add(c + (u * RimCos[i] + w * RimSin[i]) * radius + shift);
                    // The outermost ring fades to zero alpha. An inner halo ring keeps 45 % of the
                    // strength.
                    g.C.Add(new Color(tint.r, tint.g, tint.b, ring == rings ? 0f : strength * 0.45f));
                }
            }
            for (int i = 0; i < 8; i++)
            {
                // This fans from the centre to the first ring, with (i + 1) % 8 closing the fan
                // back to vertex basev + 1.
                g.Spots.Add(basev); g.Spots.Add(basev + 1 + i); g.Spots.Add(basev + 1 + (i + 1) % 8);
            }
            if (halo)
            {
                for (int i = 0; i < 8; i++)
                {
                    int a = basev + 1 + i, b = basev + 1 + (i + 1) % 8;
                    // Each segment becomes a quad of two triangles between ring one at a, b and
                    // ring two at a + 8, b + 8.
                    g.Spots.Add(a); g.Spots.Add(a + 8); g.Spots.Add(b + 8);
                    g.Spots.Add(a); g.Spots.Add(b + 8); g.Spots.Add(b);
                }
            }
        }

        private static void ShaftsOf(FinalAscentShoreFlat.Cave c, FinalAscentShoreFlat.CaveGlow g)
        {
            // The shafts are seeded only from the cave's seed, so the same cave always gets the
            // same three shafts.
            uint s = FinalAscentSummitScree.Mix(c.Seed, 0x5AF7u, 0u);
            Color head = GlowTints[5];
            // Along the shaft, alpha rises from zero to full at 18 %, falls to 0.55 at 55 % and to
            // zero at the end.
            float[] along = { 0f, 0.18f, 0.55f, 1f };
            float[] fade = { 0f, 1f, 0.55f, 0f };
            for (int i = 0; i < 3; i++)
            {
                int oi = Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 1 + i) * 16f) & 15;
                // + binds before &, so this is (oi + 4 + Turn) & 15, which wraps the sum back into
                // 0–15.
                int di = oi + 4 + Turn(s, 10 + i) & 15;
                float dist = 0.8f * FinalAscentSummitScree.Roll(s, 20 + i);
                // A shaft starts within 0.8 u of the cave centre, 0.6 u above ground. It drops
                // 4.5–6 u while drifting 0.4–1.1 u toward direction di.
                Vector3 from = new Vector3(c.X + DirX[oi] * dist, c.Ground + 0.6f, c.Z + DirZ[oi] * dist);
                float reach = Mathf.Lerp(0.4f, 1.1f, FinalAscentSummitScree.Roll(s, 30 + i));
                Vector3 to = from + new Vector3(DirX[di] * reach, -Mathf.Lerp(4.5f, 6f, FinalAscentSummitScree.Roll(s, 40 + i)), DirZ[di] * reach);
                float r0 = Mathf.Lerp(0.7f, 1f, FinalAscentSummitScree.Roll(s, 50 + i));
                float r1 = Mathf.Lerp(1.3f, 1.8f, FinalAscentSummitScree.Roll(s, 60 + i));
                float peak = 0.14f * Mathf.Lerp(0.75f, 1.1f, FinalAscentSummitScree.Roll(s, 70 + i));
                Vector3 axis = (to - from).normalized;
                // side is horizontal and perpendicular to the drift. up is perpendicular to both
                // side and the axis, giving two crossed strips.
                Vector3 side = new Vector3(-DirZ[di], 0f, DirX[di]);
                Vector3 up = Vector3.Cross(axis, side).normalized;
                foreach (Vector3 outw in new[] { side, up })
                {
                    int ringBase = g.V.Count;
                    for (int j = 0; j < along.Length; j++)
                    {
                        Vector3 mid = Vector3.Lerp(from, to, along[j]);
                        float hw = 0.5f * Mathf.Lerp(r0, r1, along[j]);
                        for (int e = -1; e <= 1; e++)
                        {
                            // Each of the 4 stations adds three vertices at -hw, 0 and +hw across
                            // the strip. Only the centre vertex carries alpha, so edges fade out.
                            g.V.Add(mid + outw * (hw * e));
                            g.C.Add(new Color(head.r, head.g, head.b, e == 0 ? peak * fade[j] : 0f));
                        }
                    }
                    for (int j = 0; j + 1 < along.Length; j++)
                    {
                        for (int e = 0; e < 2; e++)
                        {
                            // ia is vertex e of station j, and ib is the same vertex on the next
                            // station. Two quads per segment over three segments make 12 triangles
                            // per strip.
                            int ia = ringBase + (j * 3) + e, ib = ia + 3;
                            g.Shafts.Add(ia); g.Shafts.Add(ib); g.Shafts.Add(ib + 1);
                            g.Shafts.Add(ia); g.Shafts.Add(ib + 1); g.Shafts.Add(ia + 1);
                        }
                    }
                }
                g.ShaftCount++;
            }
        }

        // The cave's field cells: every 4 u cell whose centre lies within 10 u of the cave.
        private static long CellKey(int i, int j) { return ((long)i << 32) ^ (uint)j; }
        internal static void CaveHoles(FinalAscentShoreFlat.Cave c, FinalAscentExitLip.Field f, HashSet<long> into)
        {
            // The 4 u cell size matches FieldCell. The index range is padded by one cell each side
            // before clamping to the grid.
            float g = 4f;
            int i0 = Mathf.FloorToInt((c.X - 10f - f.Shape.X0) / g) - 1, i1 = Mathf.CeilToInt((c.X + 10f - f.Shape.X0) / g) + 1;
            int j0 = Mathf.FloorToInt((c.Z - 10f - f.Shape.Z0) / g) - 1, j1 = Mathf.CeilToInt((c.Z + 10f - f.Shape.Z0) / g) + 1;
            for (int i = Mathf.Max(0, i0); i <= Mathf.Min(f.Shape.Nx - 1, i1); i++)
                for (int j = Mathf.Max(0, j0); j <= Mathf.Min(f.Shape.Nz - 1, j1); j++)
                    if (Near(f.CentreX(i), f.CentreZ(j), c.X, c.Z, 10f)) into.Add(CellKey(i, j));
        }

        internal static float FieldAt(FinalAscentExitLip.Field f, float x, float z)
        {
            int i, j; float u, v;
            FieldCell(f, x, z, out i, out j, out u, out v);
            // Corner is indexed up to i + 1 and j + 1, so it holds one more corner than cells on
            // each axis.
            float h00 = f.Corner[i, j], h10 = f.Corner[i + 1, j], h11 = f.Corner[i + 1, j + 1], h01 = f.Corner[i, j + 1];
            // Each cell splits along its u = v diagonal, with triangle (00, 10, 11) below it and
            // (00, 11, 01) above. For example, u 0.75 and v 0.25 give h00 + 0.75 (h10 - h00) +
            // 0.25 (h11 - h10).
            return v < u ? h00 + u * (h10 - h00) + v * (h11 - h10) : h00 + u * (h11 - h01) + v * (h01 - h00);
        }

        private static void FieldCell(FinalAscentExitLip.Field f, float x, float z, out int i, out int j, out float u, out float v)
        {
            float g = 4f;
            float fx = (x - f.Shape.X0) / g, fz = (z - f.Shape.Z0) / g;
            // Points outside the grid use the nearest edge cell, and u and v are clamped, so
            // heights beyond the edge stay at the edge value.
            i = Mathf.Clamp(Mathf.FloorToInt(fx), 0, f.Shape.Nx - 1);
            j = Mathf.Clamp(Mathf.FloorToInt(fz), 0, f.Shape.Nz - 1);
            u = Mathf.Clamp01(fx - i);
            v = Mathf.Clamp01(fz - j);
        }

        // Field normal at the surface, interpolated from the corner normals over the
        // same split quad that FieldAt uses.
        private static UnityEngine.Vector3 FieldNormal(FinalAscentExitLip.Field f, float x, float z)
        {
            int i, j; float u, v;
            FieldCell(f, x, z, out i, out j, out u, out v);
            UnityEngine.Vector3 n00 = CornerNormal(f, i, j), n10 = CornerNormal(f, i + 1, j), n11 = CornerNormal(f, i + 1, j + 1), n01 = CornerNormal(f, i, j + 1);
            // These are the barycentric weights of the same two triangles FieldAt uses, so shading
            // follows the same split.
            return (v < u ? n00 * (1f - u) + n10 * (u - v) + n11 * v : n00 * (1f - v) + n01 * (v - u) + n11 * u).normalized;
        }

        private static UnityEngine.Vector3 CornerNormal(FinalAscentExitLip.Field f, int cx, int cz)
        {
            float h = f.Corner[cx, cz];
            float sx = CornerSlope(f, cx - 1, cz, cx + 1, cz, h), sz = CornerSlope(f, cx, cz - 1, cx, cz + 1, h);
            // For a height field with slopes sx and sz, (-sx, 1, -sz) is the upward normal.
            return new UnityEngine.Vector3(-sx, 1f, -sz).normalized;
        }

        // Central difference where both corners exist, one-sided on the boundary edge,
        // so no corner's normal depends on a neighbour outside the shape.
        private static float CornerSlope(FinalAscentExitLip.Field f, int ax, int az, int bx, int bz, float h)
        {
            bool hasA = ax >= 0 && az >= 0 && ax <= f.Shape.Nx && az <= f.Shape.Nz, hasB = bx >= 0 && bz >= 0 && bx <= f.Shape.Nx && bz <= f.Shape.Nz;
            float a = hasA ? f.Corner[ax, az] : h, b = hasB ? f.Corner[bx, bz] : h;
            // Both neighbours present give a span of 8 u, a central difference. One present gives
            // 4 u, one-sided. With neither present the slope is 0.
            float step = (hasA ? 4f : 0f) + (hasB ? 4f : 0f);
            return step > 0f ? (b - a) / step : 0f;
        }

        private static float FloorRho(FinalAscentShoreFlat.Cave c, FinalAscentExitLip.Field f, float x, float y, float z)
        {
            // The value is positive below the field surface, once the cave's funnel depression is
            // taken off the field height.
            return FieldAt(f, x, z) - CaveFunnel(c, x, z) - y;
        }
    }
}
