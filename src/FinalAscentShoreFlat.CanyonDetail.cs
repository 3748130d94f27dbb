/*
 * Lays out the rock dressing of a canyon from its seed and reports on how its landmarks are
 * spaced. Each wall first gets a list of calm rectangles around ledges, ropes, the arch, caves,
 * hulls, anglers and kelp, and the boulder, spire and bulge scatterers test against that list with
 * CalmHit, so CanyonCalmZones must fill c.Calm before they run. Every random draw comes from
 * FinalAscentSummitScree.Mix and Roll on c.Seed with a fixed salt per pass, so the same seed
 * always gives the same rocks. World-space detail boxes around the carved features, a spacing
 * summary string and the entry points for the canyon self-tests and test layouts finish the file.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Appends one calm rectangle per feature to c.Calm, in wall x and height, with a margin of
        /// 2 to 4 units; Soft is set per kind, and cave zones are flagged with Cave instead.
        /// </summary>
        private static void CanyonCalmZones(Canyon c)
        {
            foreach (CanyonLedge l in c.Ledges)
            {
                c.Calm.Add(new CanyonCalm
                {
                    Wall = l.Wall,
                    X0 = l.X0 - 4f,
                    X1 = l.X1 + 4f,
                    Y0 = l.Top - 3f,
                    Y1 = l.Top + CanyonPorchHighest(l) + 3f,
                    Soft = 2.5f
                }); // the ledge and its porch
            }
            foreach (CanyonSlot s in c.Slots)
            {
                // Anglers keep a fixed reach of 10 and hulls their size plus 8, so a hull of size
                // 6 reaches 14; other kinds get 0 and add no zone here.
                float reach = s.Kind == CanyonSlotKind.Angler ? 10f
                    : s.Kind == CanyonSlotKind.Hull ? s.Size + 8f : 0f;
                // Only slots near enough count: a size 6 hull needs -CanyonD minus the lean at its
                // x to be under 44.
                if (reach > 0f && -CanyonD(c, s.At.x, s.At.z) - CanyonLeanAt(c, s.At.x) < 30f + reach)
                {
                    c.Calm.Add(new CanyonCalm
                    {
                        Wall = CanyonWallOf(c, s.At.z),
                        X0 = s.At.x - reach,
                        X1 = s.At.x + reach,
                        Y0 = c.FloorLow - 4f,
                        Y1 = s.At.y + 10f,
                        Soft = 2f
                    }); // a hull's carve needs its seabed level
                }
            }
            // Consecutive ropes on the same wall and group share one zone; the run must be
            // adjacent in the list, and i jumps to j so each rope is read once.
            for (int i = 0; i < c.Ropes.Count;)
            {
                int j = i;
                // The zone's top comes from the run's first rope, while x and the low foot widen
                // over the whole run.
                float x0 = c.Ropes[i].Foot.x, x1 = x0, low = c.Ropes[i].Foot.y, top = c.Ropes[i].TopY;
                while (j < c.Ropes.Count && c.Ropes[j].Wall == c.Ropes[i].Wall
                    && c.Ropes[j].Group == c.Ropes[i].Group)
                {
                    x0 = Mathf.Min(x0, c.Ropes[j].Foot.x);
                    x1 = Mathf.Max(x1, c.Ropes[j].Foot.x);
                    low = Mathf.Min(low, c.Ropes[j].Foot.y);
                    j++;
                }
                c.Calm.Add(new CanyonCalm
                {
                    Wall = c.Ropes[i].Wall,
                    X0 = x0 - 3f,
                    X1 = x1 + 3f,
                    Y0 = low - 2f,
                    Y1 = top + 2f,
                    Soft = 2f
                });
                i = j;
            }
            if (c.Arch != null)
            {
                // The arch's height band spans Major plus Minor each way from its centre, but its
                // x band only Minor plus 4.
                float off = c.Arch.Major + c.Arch.Minor;
                c.Calm.Add(new CanyonCalm
                {
                    Wall = c.Arch.Wall,
                    X0 = c.Arch.Centre.x - c.Arch.Minor - 4f,
                    X1 = c.Arch.Centre.x + c.Arch.Minor + 4f,
                    Y0 = c.Arch.Centre.y - off - 3f,
                    Y1 = c.Arch.Centre.y + off + 3f,
                    Soft = 1.5f
                }); // the arch itself
            }
            foreach (CanyonCave v in c.Caves)
            {
                // A cave's zone covers both its mouth, padded by tunnel radius plus 4, and its
                // whole min to max box plus 2.
                float reach = v.TunnelR + 4f;
                c.Calm.Add(new CanyonCalm
                {
                    Wall = v.Wall,
                    X0 = Mathf.Min(v.Mouth.x - reach, v.Min.x - 2f),
                    X1 = Mathf.Max(v.Mouth.x + reach, v.Max.x + 2f),
                    Y0 = Mathf.Min(v.Mouth.y - reach, v.Min.y - 2f),
                    Y1 = Mathf.Max(v.Mouth.y + reach, v.Max.y + 2f),
                    Cave = true
                });
            }
            CanyonLandmarkCalm(c);
            foreach (CanyonSlot s in c.Slots)
            {
                if (s.Kind == CanyonSlotKind.BladderKelp)
                {
                    c.Calm.Add(new CanyonCalm
                    {
                        Wall = s.Wall,
                        X0 = s.At.x - 4f,
                        X1 = s.At.x + 4f,
                        Y0 = s.At.y - 8f,
                        Y1 = s.At.y + 8f,
                        Soft = 1.5f
                    });
                } // a kelp clump standing on its seabed patch
            }
        }

        /// <summary>
        /// True when the padded rectangle overlaps any calm zone on the same wall; a zone that only
        /// touches an edge does not count, since the tests are strict.
        /// </summary>
        private static bool CalmHit(Canyon c, int wall, float x0, float x1, float y0, float y1, float pad = 0f)
        {
            foreach (CanyonCalm z in c.Calm)
            {
                if (z.Wall == wall && x1 + pad > z.X0 && x0 - pad < z.X1
                    && y1 + pad > z.Y0 && y0 - pad < z.Y1)
                {
                    return true;
                }
            }
            return false;
        }

        private static void CanyonBoulders(Canyon c)
        {
            // Each wall spreads at most 18 boulders over stands = kept + 6 bins across x, with up
            // to 10 tries per bin; i / 10 is the bin index.
            for (int wall = 0; wall < 2; wall++)
            {
                uint seed = FinalAscentSummitScree.Mix(c.Seed, 45085u, (uint)wall);
                int kept = 13 + Mathf.Min(5, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 6f));
                // The first height is drawn between CanyonBoulderTop and 44, and each kept boulder
                // then steps up or down from the last.
                float prev = Mathf.Lerp(CanyonBoulderTop, 44f, FinalAscentSummitScree.Roll(seed, 2));
                int need = kept, stands = kept + 6;
                for (int i = 0; i < stands * 10 && need > 0; i++)
                {
                    uint st = FinalAscentSummitScree.Mix(seed, 16u, (uint)i);
                    // A try sits in the middle 70 percent of its bin: with 19 bins, bin 0 and a
                    // roll of 0.5 give t = 0.5 / 19 and s ≈ -142.1.
                    float s = Mathf.Lerp(-150f, 150f, (i / 10 + 0.15f + 0.7f * FinalAscentSummitScree.Roll(st, 1)) / stands);
                    float yr = Mathf.Lerp(8f, 18f, FinalAscentSummitScree.Roll(st, 2))
                        * (FinalAscentSummitScree.Roll(st, 3) < 0.5f ? -1f : 1f);
                    float wy = prev + yr;
                    // A step that leaves the range is mirrored, so from 100 a step of +10 gives 90
                    // instead of 110; the clamp still catches a mirrored step that also falls out.
                    if (wy < CanyonBoulderTop || wy > 104f)
                    {
                        wy = prev - yr;
                    }
                    wy = Mathf.Clamp(wy, CanyonBoulderTop, 104f);
                    Vector3 rr = new Vector3(Mathf.Lerp(7f, 16f, FinalAscentSummitScree.Roll(st, 4)),
                        Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(st, 5)), 0f);
                    float sink = Mathf.Lerp(2f, 8f, FinalAscentSummitScree.Roll(st, 6));
                    // Depth is kept at least 2 beyond the sink so the part pressed into the face
                    // never takes the whole boulder.
                    rr.z = Mathf.Max(sink + 2f, Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(st, 7)));
                    // The centre sits one half-height below YOf(wy), so the boulder's top lands on
                    // that height.
                    float cy = YOf(wy) - rr.y;
                    if (!CalmHit(c, wall, s - rr.x, s + rr.x, cy - rr.y, cy + rr.y, 3f))
                    {
                        CanyonFaceAt(c, wall, s, cy, out Vector3 pos, out Vector3 outv);
                        // The spring test only applies when the boulder's bottom is below
                        // FloorHigh + 4.
                        if (!AnglerNear(c, wall, pos.x, pos.z, rr.x + 14f, cy - rr.y - 10f)
                            && !(cy - rr.y < c.FloorHigh + 4f && SpringNear(c, pos.x, pos.z, rr.x + 14f)))
                        {
                            // The centre is pushed back along the face direction by sink so the
                            // boulder beds into the rock.
                            c.Boulders.Add(new CanyonBoulder { Wall = wall, C = R16v(pos - outv * sink), R = rr, Seed = st });
                            prev = wy;
                            need--;
                            // After a success the loop jumps to the last try of this bin, so the
                            // i++ starts the next bin and no bin holds two boulders.
                            i = (i / 10 + 1) * 10 - 1;
                        }
                    }
                }
            }
            // slabs between the walls
            for (int side = 0; side < 2; side++)
            {
                uint seed = FinalAscentSummitScree.Mix(c.Seed, 45280u, (uint)side);
                int slab = 4 + Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 3f));
                // Side 0 builds slabs on the negative x end of the canyon, side 1 on the positive
                // end.
                float sd = side == 0 ? -1f : 1f;
                for (int i = 0; i < slab; i++)
                {
                    uint st = FinalAscentSummitScree.Mix(seed, 16u, (uint)i);
                    // Four to six slabs per side are spread along z from Zn + 30 to Zf - 30, each
                    // in the middle 60 percent of its share.
                    float wz = Mathf.Lerp(c.Zn + 30f, c.Zf - 30f, (i + 0.2f + 0.6f * FinalAscentSummitScree.Roll(st, 1)) / slab);
                    float wy = Mathf.Lerp(32f, 100f, FinalAscentSummitScree.Roll(st, 2));
                    Vector3 rr = new Vector3(Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(st, 4)),
                        Mathf.Lerp(6f, 12f, FinalAscentSummitScree.Roll(st, 5)),
                        Mathf.Lerp(7f, 16f, FinalAscentSummitScree.Roll(st, 3)));
                    // The sink is capped at rr.x - 2, so a slab with rr.x = 6 sinks between 2 and
                    // 4 and still stands 4 proud.
                    float sink = Mathf.Lerp(2f, Mathf.Min(8f, rr.x - 2f), FinalAscentSummitScree.Roll(st, 6));
                    float cy = YOf(wy) - rr.y;
                    float dist = CanyonFaceD(c, sd * c.XEnd, cy);
                    // The slab is set past XEnd by the face distance there plus its sink, mirrored
                    // by sd.
                    float x = sd * (c.XEnd + dist + sink);
                    c.Boulders.Add(new CanyonBoulder
                    {
                        Wall = wz < c.Zc ? 0 : 1,
                        C = R16v(new Vector3(x, cy, wz)),
                        R = rr,
                        Seed = st
                    });
                }
            }
        }

        private static void CanyonSpires(Canyon c)
        {
            // Spires use the same binned tries as boulders: at most 10 per wall, 10 tries per bin,
            // the middle 80 percent of each bin.
            for (int wall = 0; wall < 2; wall++)
            {
                uint seed = FinalAscentSummitScree.Mix(c.Seed, 22807u, (uint)wall);
                int kept = 6 + Mathf.Min(4, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 5f));
                int need = kept, stands = kept + 6;
                for (int i = 0; i < stands * 10 && need > 0; i++)
                {
                    uint st = FinalAscentSummitScree.Mix(seed, 16u, (uint)i);
                    float x = Mathf.Lerp(-146f, 146f, (i / 10 + 0.1f + 0.8f * FinalAscentSummitScree.Roll(st, 1)) / stands);
                    float r = Mathf.Lerp(2.5f, 5f, FinalAscentSummitScree.Roll(st, 2));
                    float h = Mathf.Lerp(12f, 35f, FinalAscentSummitScree.Roll(st, 3));
                    float sink = Mathf.Lerp(2f, 8f, FinalAscentSummitScree.Roll(st, 4));
                    // The foot is set in from the leaning wall by the sink before the floor is
                    // sampled.
                    float edge = CanyonWallZ(c, wall, x, -CanyonLeanAt(c, x) - sink);
                    float floor0 = CanyonFloorAt(c, x, edge);
                    float lowest = floor0;
                    // The floor is sampled at the centre and eight headings around the rim,
                    // keeping the lowest so the foot is buried on a slope.
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 dv = Heading(k / 8f);
                        lowest = Mathf.Min(lowest, CanyonFloorAt(c, x + r * dv.x, edge + r * dv.z));
                    }
                    if (!CalmHit(c, wall, x - r, x + r, lowest - 3f, floor0 + h, 3f)
                        && !AnglerNear(c, wall, x, edge, r + 4f, float.NegativeInfinity)
                        && !SpringNear(c, x, edge, r + 6f))
                    {
                        c.Spires.Add(new CanyonSpire
                        {
                            Wall = wall,
                            Foot = R16v(new Vector3(x, lowest - 3f, edge)),
                            Height = FinalAscentGrow.Round16(h + 3f + floor0 - lowest),
                            R0 = FinalAscentGrow.Round16(r),
                            R1 = FinalAscentGrow.Round16(r * 0.45f)
                        });
                        need--;
                        i = (i / 10 + 1) * 10 - 1;
                    }
                }
            }
        }

        private static void CanyonBulges(Canyon c)
        {
            for (int wall = 0; wall < 2; wall++)
            {
                uint seed = FinalAscentSummitScree.Mix(c.Seed, 45078u, (uint)wall);
                int kept = 3 + Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 3f));
                int need = kept;
                // Bulges draw x uniformly with no bins, up to 16 tries per wanted bulge, so two
                // bulges can land close together and a wall may end with fewer than wanted.
                for (int i = 0; i < kept * 16 && need > 0; i++)
                {
                    uint st = FinalAscentSummitScree.Mix(seed, 16u, (uint)i);
                    float x = Mathf.Lerp(-146f, 146f, FinalAscentSummitScree.Roll(st, 1));
                    float wy = Mathf.Lerp(36f, 84f, FinalAscentSummitScree.Roll(st, 2));
                    float r = Mathf.Lerp(10f, 18f, FinalAscentSummitScree.Roll(st, 3));
                    float cy = YOf(wy);
                    if (!CalmHit(c, wall, x - r, x + r, cy - r, cy + r, 2f))
                    {
                        CanyonFaceAt(c, wall, x, cy, out Vector3 pos, out _);
                        c.Bulges.Add(new CanyonBulge
                        {
                            Wall = wall,
                            C = R16v(pos),
                            R = FinalAscentGrow.Round16(r),
                            Out = FinalAscentGrow.Round16(Mathf.Lerp(4f, 8f, FinalAscentSummitScree.Roll(st, 4)))
                        });
                        need--;
                    }
                }
            }
        }

        /// <summary>
        /// Builds world-space boxes around carved features and appends them to c.Detail.
        /// </summary>
        private static void CanyonDetailBoxes(Canyon c)
        {
            foreach (CanyonLedge l in c.Ledges)
            {
                float y0 = l.Top - CanyonLedgeDeepest(l) - 4f, y1 = l.Top + CanyonPorchHighest(l) + 4f;
                // The inner depth goes behind the face by twice the porch's inset plus 5, while
                // the outer depth reaches past the ledge by 6.5.
                float inner = -2f * l.PorchIn - 5f;
                // The face can curve, so four face-relative corners are mapped to world space and
                // the box grows to hold them all.
                Vector3 c1 = LedgeCorner(c, l, l.X0 - 4f, y0, inner);
                Vector3 c2 = LedgeCorner(c, l, l.X1 + 4f, y1, l.Reach + 2.5f + 4f);
                Vector3 c3 = LedgeCorner(c, l, l.X0 - 4f, y1, l.Reach + 2.5f + 4f);
                Vector3 c4 = LedgeCorner(c, l, l.X1 + 4f, y0, inner);
                Bounds bnd = new Bounds(c1, Vector3.zero);
                bnd.Encapsulate(c2);
                bnd.Encapsulate(c3);
                bnd.Encapsulate(c4);
                c.Detail.Add(bnd);
            }
            foreach (CanyonJut j in c.Juts)
            {
                if (j.Seat)
                {
                    c.Detail.Add(CanyonJutDetail(j));
                }
            }
            foreach (CanyonRope r in c.Ropes)
            {
                // Only ropes with a negative FromLedge get a box of their own.
                if (r.FromLedge < 0)
                {
                    // The box runs from 4 below to 8 above the foot, then grows to a point 4 back
                    // against the rope's Out and 8 up.
                    Bounds bnd = new Bounds(r.Foot + Vector3.up * 2f, new Vector3(8f, 12f, 8f));
                    bnd.Encapsulate(r.Foot - r.Out * 4f + Vector3.up * 8f);
                    c.Detail.Add(bnd);
                }
            }
            foreach (CanyonCave v in c.Caves)
            {
                Bounds bnd = new Bounds(0.5f * (v.Min + v.Max), v.Max - v.Min);
                // Bounds.Expand adds 8 to the size, so the cave box grows by 4 on every side.
                bnd.Expand(8f);
                c.Detail.Add(bnd);
            }
            if (c.Arch != null)
            {
                float off = c.Arch.Major + c.Arch.Minor + 4f;
                Vector3 p = c.Arch.Centre;
                Bounds bnd = new Bounds(p, new Vector3(2f * (c.Arch.Minor + 4f), 2f * off, 2f * off));
                // The arch box is stretched against the arch's Out by Major plus 6 to reach into
                // the wall behind it.
                bnd.Encapsulate(p - c.Arch.Out * (c.Arch.Major + 6f));
                c.Detail.Add(bnd);
            }
            if (c.Hoop != null)
            {
                c.Detail.Add(HoopDetailBox(c.Hoop));
            }
        }

        /// <summary>
        /// Counts a slot as a wall landmark when it is on a wall, below tier 3 and of one of the
        /// listed kinds.
        /// </summary>
        internal static bool CanyonWallMark(CanyonSlot one) => one.Wall >= 0 && one.Tier < 3 && (
            one.Kind == CanyonSlotKind.Ruin || one.Kind == CanyonSlotKind.Wreck
            || one.Kind == CanyonSlotKind.Arch || one.Kind == CanyonSlotKind.Cave
            || one.Kind == CanyonSlotKind.BladderKelp || one.Kind == CanyonSlotKind.Hoop
            || one.Kind == CanyonSlotKind.Bell || one.Kind == CanyonSlotKind.Chain);

        /// <summary>
        /// Builds a one-line report: the smallest gap between wall landmarks on each wall, the
        /// smallest x-z gap between tier-3 slots, and how many of the six wall thirds hold a
        /// landmark; a gap with no pair stays float.MaxValue.
        /// </summary>
        internal static string CanyonSpacing(Canyon c)
        {
            float[] wall = { float.MaxValue, float.MaxValue };
            float floor = float.MaxValue;
            bool[,] cover = new bool[2, 3];
            for (int i = 0; i < c.Slots.Count; i++)
            {
                CanyonSlot one = c.Slots[i];
                if (CanyonWallMark(one))
                {
                    // The x range -CanyonShowHalf to CanyonShowHalf is cut into thirds: x = 0
                    // gives 1.5 and falls in the middle third, and the clamp puts anything outside
                    // into an end third.
                    cover[one.Wall, Mathf.Clamp(Mathf.FloorToInt((one.At.x + CanyonShowHalf) / (2f * CanyonShowHalf) * 3f), 0, 2)] = true;
                }
                for (int j = i + 1; j < c.Slots.Count; j++)
                {
                    CanyonSlot two = c.Slots[j];
                    if (CanyonWallMark(one) && CanyonWallMark(two) && one.Wall == two.Wall)
                    {
                        float dx = one.At.x - two.At.x, dy = one.At.y - two.At.y;
                        // Vertical offsets are scaled by JellyHellTimes before the distance, so
                        // depth weighs differently from x.
                        wall[one.Wall] = Mathf.Min(wall[one.Wall], Mathf.Sqrt(dx * dx + JellyHellTimes * dy * dy));
                    }
                    if (one.Tier == 3 && two.Tier == 3)
                    {
                        floor = Mathf.Min(floor, Vector2.Distance(new Vector2(one.At.x, one.At.z), new Vector2(two.At.x, two.At.z)));
                    }
                }
            }
            int thirds = 0;
            foreach (bool hit in cover)
            {
                thirds += hit ? 1 : 0;
            }
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "least wall gap near {0:0.#} / far {1:0.#} (x and 1.5x depth), least floor gap {2:0.#}, wall thirds covered {3}/6", wall[0], wall[1], floor, thirds);
        }

        /// <summary>
        /// Returns the face point at (x, y) moved along the face direction; a negative offset lands
        /// behind the face.
        /// </summary>
        private static Vector3 LedgeCorner(Canyon c, CanyonLedge l, float x, float y, float outFromFace)
        {
            CanyonFaceAt(c, l.Wall, x, y, out Vector3 at, out Vector3 dir);
            return at + dir * outFromFace;
        }

        /// <summary>
        /// Runs each canyon self-test in turn with the same check callback.
        /// </summary>
        internal static void CanyonSelfTest(Action<string, bool, string> check)
        {
            CanyonShapeSelfTest(check);
            CanyonSlotSelfTest(check);
            CanyonJutsSelfTest(check);
            CanyonKeepSelfTest(check);
            CanyonMeshSelfTest(check);
            CanyonLookSelfTest(check);
            CanyonPlaySelfTest(check);
            CanyonOxySelfTest(check);
        }

        private static Layout CanyonTestLayout(int percent, uint seed)
        {
            // Extra length scales FlatWhole by the percent above 100: 100 gives 0, 200 gives one
            // FlatWhole, rounded by Round16.
            float extra = FinalAscentGrow.Round16((percent / 100f - 1f) * FinalAscentGrow.FlatWhole);
            return LayoutOf(percent, extra, seed, percent >= 400);
        }

        /// <summary>
        /// Builds a layout with only the canyon and creeks, setting Shift and BasinEnd directly
        /// rather than through LayoutOf.
        /// </summary>
        private static Layout CanyonOnlyLayout(int percent, uint seed)
        {
            float extra = FinalAscentGrow.Round16((percent / 100f - 1f) * FinalAscentGrow.FlatWhole);
            Layout layout = new Layout { Percent = percent, Shift = FinalAscentGrow.Round16(BaseShift + extra), Seed = seed };
            layout.BasinEnd = -104f + layout.Shift;
            layout.Canyon = CanyonOf(layout);
            CreeksOf(layout);
            return layout;
        }

        /// <summary>
        /// Gives each percent and index a fixed seed: percent 100 and k 0 give 13261356.
        /// </summary>
        private static uint CanyonTestSeed(int percent, int k) => (uint)(13248256 + percent * 131 + k * 7919);
    }
}
