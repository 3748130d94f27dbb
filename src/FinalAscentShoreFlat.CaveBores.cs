  /*
   * Builds and tests the carved space of one cave made of tubes, rooms (Shapes/Rooms), rim rocks,
   * pockets and bore paths. CaveField gives a field that BoreOpen reads as open below -0.1, and
   * each rock from RockOne reads as solid above -0.1, so rocks and tubes are judged by opposite
   * signs. RimTry places rim rocks and shrinks each one until RockInBore finds it clear of the
   * first bore segments and the open entry. BoreClear walks every bore with ring samples through
   * BoreOpen. Bounds must run before CaveFits and CaveKeepData, which read Min, Max and Roof, and
   * it also fills the ShapeList that CaveField reads.
   */
  using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
  internal static partial class FinalAscentShoreFlat
  {
    /// <summary>
    /// Tries to add one rock at distance `at` along direction d from the cave centre, making up to
    /// five tries (n = 0..4) and scaling RA, RS and RV by 0.85 after each rejected try. For
    /// example, ra = 2 becomes 1.7, then 1.445, and so on. It returns true once a rock is added and
    /// false with c.Rocks unchanged.
    /// </summary>
    private static bool RimTry(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c, int k, int d, float at, float ra, float rs, float rv, UnityEngine.Vector3 along)
        {
            // For k == 0 the given axis is replaced by the reverse of direction d, pointing the
            // rock back toward the cave centre.
            if (k == 0)
            {
                along = new UnityEngine.Vector3(-(DirX[d]), 0f, -(DirZ[d]));
            }

            float x = c.X + DirX[d] * at;
            float num = c.Z + DirZ[d] * at;
            // Base level is the terrain Height with the cave funnel depth taken off at the rock's
            // x, z.
            float num2 = FinalAscentShoreFlat.Height(lay, x, num) - FinalAscentShoreFlat.CaveFunnel(c, x, num);
            for (int n = 0; n <= 4; n++)
            {
                // Rocks with k == 0 sit 0.35 above the base level. Other rocks sink by 0.3·rv, and
                // since rv shrinks on each retry, those rocks rise a little with every try.
                float y = ((k != 0) ? (num2 - 0.3f * rv) : (num2 + 0.35f));
                FinalAscentShoreFlat.CaveRock r = new FinalAscentShoreFlat.CaveRock
                {
                    C = R16(new UnityEngine.Vector3(x, y, num)),
                    Along = along,
                    RA = ra,
                    RS = rs,
                    RV = rv
                };
                // c.Rocks.Count is passed as the index the rock will have once added, so the noise
                // seed that RockOne derives from the index matches what CaveRockRho later
                // computes.
                if (!RockInBore(lay, c, r, c.Rocks.Count))
                {
                    c.Rocks.Add(r);
                    return true;
                }
                ra = FinalAscentGrow.Round16(ra * 0.85f);
                rs = FinalAscentGrow.Round16(rs * 0.85f);
                rv = FinalAscentGrow.Round16(rv * 0.85f);
            }
            return false;
        }

        /// <summary>
        /// Reports whether rock r, taken as rock number i, reaches into the first bore segments or
        /// into the open part of the entry. Ring points with a rock value above -0.1 count as hits.
        /// </summary>
        private static bool RockInBore(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c, FinalAscentShoreFlat.CaveRock r, int i)
        {
            // Vertical window: samples whose height differs from the rock centre by more than RV +
            // 2.15 are skipped without evaluating the ring.
            float num = r.RV + 0.85f + 0.3f + 1f;
            // Only points 0 to 2 of the first bore are sampled, which covers its first two
            // segments at 0.5 spacing. Any hit here rejects the rock.
            using (List<UnityEngine.Vector3>.Enumerator enumerator = FinalAscentShoreFlat.BoreSamples(c.Bores[0], 0, 2).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    UnityEngine.Vector3 current = enumerator.Current;
                    if (!(UnityEngine.Mathf.Abs(current.y - r.C.y) > num))
                    {
                        using (IEnumerator<UnityEngine.Vector3> enumerator2 = FinalAscentShoreFlat.BoreRing(current).GetEnumerator())
                        {
                            while (enumerator2.MoveNext())
                            {
                                UnityEngine.Vector3 current2 = enumerator2.Current;
                                if (FinalAscentShoreFlat.RockOne(c, r, i, current2.x, current2.y, current2.z) > -0.1f)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            using (List<UnityEngine.Vector3>.Enumerator enumerator = FinalAscentShoreFlat.EntrySamples(c).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    UnityEngine.Vector3 current = enumerator.Current;
                    if (!(UnityEngine.Mathf.Abs(current.y - r.C.y) > num))
                    {
                        using (IEnumerator<UnityEngine.Vector3> enumerator2 = FinalAscentShoreFlat.BoreRing(current).GetEnumerator())
                        {
                            while (enumerator2.MoveNext())
                            {
                                UnityEngine.Vector3 current2 = enumerator2.Current;
                                // In the entry a hit only counts where BoreOpen (without rocks)
                                // finds the point open, so a rock may overlap entry points that
                                // are already solid.
                                if (FinalAscentShoreFlat.RockOne(c, r, i, current2.x, current2.y, current2.z) > -0.1f && FinalAscentShoreFlat.BoreOpen(lay, c, current2, false))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns sample points along the first tube from A to B, followed by a vertical line
        /// dropping from 3 above c.Ground to the point where the tube crosses c.Ground.
        /// </summary>
        internal static List<UnityEngine.Vector3> EntrySamples(FinalAscentShoreFlat.Cave c)
        {
            FinalAscentShoreFlat.CaveTube caveTube = c.Tubes[0];
            List<UnityEngine.Vector3> list = FinalAscentShoreFlat.BoreSamples(new UnityEngine.Vector3[]
            {
                caveTube.A,
                caveTube.B
            }, 0, 1);
            float num = caveTube.A.y - caveTube.B.y;
            // Height fraction at which the tube reaches Ground. For example, A.y = 10, B.y = 0 and
            // Ground = 4 gives t = 0.6. Clamp01 keeps the result on the tube, and a tube that does
            // not fall by more than 0.001 uses t = 0, which is A.
            float t = (num > 0.001f) ? UnityEngine.Mathf.Clamp01((caveTube.A.y - c.Ground) / num) : 0f;
            UnityEngine.Vector3 vector = UnityEngine.Vector3.Lerp(caveTube.A, caveTube.B, t);
            list.AddRange(FinalAscentShoreFlat.BoreSamples(new UnityEngine.Vector3[]
            {
                new UnityEngine.Vector3(vector.x, c.Ground + 2f + 1f, vector.z),
                vector
            }, 0, 1));
            return list;
        }

        /// <summary>
        /// Rock value at a point is the largest RockOne over all rocks. It starts at -1.8, the same
        /// value RockOne returns out of range, so with no rocks nearby (or none at all) the result
        /// is -1.8.
        /// </summary>
        internal static float CaveRockRho(FinalAscentShoreFlat.Cave c, float x, float y, float z)
        {
            float num = -1.8f;
            for (int i = 0; i < c.Rocks.Count; i++)
            {
                num = UnityEngine.Mathf.Max(num, FinalAscentShoreFlat.RockOne(c, c.Rocks[i], i, x, y, z));
            }
            return num;
        }

        /// <summary>
        /// Ellipsoid value for one rock: positive inside, about zero on the surface and negative
        /// outside, plus noise. Points outside a cylinder that is 1.5 larger than the rock in each
        /// direction return -1.8 at once.
        /// </summary>
        private static float RockOne(FinalAscentShoreFlat.Cave c, FinalAscentShoreFlat.CaveRock r, int i, float x, float y, float z)
        {
            float num = x - r.C.x;
            float num2 = y - r.C.y;
            float num3 = z - r.C.z;
            float num4 = r.RA + 1.5f;
            float num5 = r.RV + 1.5f;
            if (num * num + num3 * num3 > num4 * num4 || num2 * num2 > num5 * num5)
            {
                return -1.8f;
            }
            // Turns the horizontal offset into the rock's frame. Along.x and Along.z act as the
            // cosine and sine of the heading, and Along.y is ignored.
            float num6 = num * r.Along.x + num3 * r.Along.z;
            float num7 = num3 * r.Along.x - num * r.Along.z;
            // vector is the offset scaled to unit-ellipsoid space (RA along, RV up, RS across).
            // vector2 is that same vector divided by the radii again, and its length serves as the
            // gradient scale.
            UnityEngine.Vector3 vector = new UnityEngine.Vector3(num6 / r.RA, num2 / r.RV, num7 / r.RS);
            UnityEngine.Vector3 vector2 = new UnityEngine.Vector3(vector.x / r.RA, vector.y / r.RV, vector.z / r.RS);
            float magnitude = vector.magnitude;
            float num8 = UnityEngine.Mathf.Max(1E-06f, vector2.magnitude);
            uint seed = c.Seed ^ (uint)(2060 + i);
            float num9 = 0.6f * FinalAscentExitLip.Signed(x / 1.3f + 0.4f * y, z / 1.3f, seed) + 0.4f * FinalAscentExitLip.Signed(y / 0.9f + 0.3f * z, x / 1.1f, seed ^ 5u);
            // -m(m-1)/|g| is 0 at the centre (m = 0) and at the surface (m = 1), positive between
            // them and negative beyond. The noise term adds up to ±0.28 times the weighted Signed
            // sum and is seeded from c.Seed and the rock index i.
            return -magnitude * (magnitude - 1f) / num8 + 0.28f * num9;
        }

        /// <summary>
        /// Produces the 26 neighbour directions of a 3×3×3 cube with the centre removed, each
        /// scaled to unit length: 1 for the 6 axis steps, 1/√2 for the 12 edge steps and 1/√3 for
        /// the 8 corner steps.
        /// </summary>
        private static UnityEngine.Vector3[] BoreDirsOf()
        {
            List<UnityEngine.Vector3> list = new List<UnityEngine.Vector3>();
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    for (int k = -1; k <= 1; k++)
                    {
                        int num = i * i + j * j + k * k;
                        if (num != 0)
                        {
                            float num2 = (num == 1) ? 1f : ((num != 2) ? 0.57735026f : 0.70710677f);
                            list.Add(new UnityEngine.Vector3((float)i * num2, (float)j * num2, (float)k * num2));
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Lazily yields p, then for each entry of BoreDirs one point at 1.15 and one at 0.575,
        /// giving 1 + 2·BoreDirs.Length points.
        /// </summary>
        private static IEnumerable<UnityEngine.Vector3> BoreRing(UnityEngine.Vector3 p)
        {
            yield return p;
            float num = 1.1500001f;
            UnityEngine.Vector3[] array = BoreDirs;
            foreach (UnityEngine.Vector3 vector in array)
            {
                yield return p + vector * num;
                yield return p + vector * (0.5f * num);
            }
        }

        /// <summary>
        /// Samples the polyline path from index `from` to `to`. Each segment is split into
        /// ceil(length/step) pieces, with at least one. Segment starts are included, and the
        /// endpoint path[min(to, Length-1)] is appended once at the end. For example, a 1.2 long
        /// segment with step 0.5 gives pieces at t = 0, 1/3 and 2/3.
        /// </summary>
        internal static List<UnityEngine.Vector3> BoreSamples(UnityEngine.Vector3[] path, int from, int to, float step = 0.5f)
        {
            List<UnityEngine.Vector3> list = new List<UnityEngine.Vector3>();
            // The loop also stops at the last point of path. When from >= to, only the final
            // endpoint is returned.
            for (int i = from; i < to && i + 1 < path.Length; i++)
            {
                int num = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(UnityEngine.Vector3.Distance(path[i], path[i + 1]) / step));
                for (int j = 0; j < num; j++)
                {
                    list.Add(UnityEngine.Vector3.Lerp(path[i], path[i + 1], (float)j / (float)num));
                }
            }
            list.Add(path[UnityEngine.Mathf.Min(to, path.Length - 1)]);
            return list;
        }

        /// <summary>
        /// A pocket is a Vector4: xyz is the centre of its floor and w is its radius. It covers a
        /// vertical cylinder from y up to y + max(4, w), so w = 3 gives a height of 4 and w = 6 a
        /// height of 6.
        /// </summary>
        internal static bool InCavePocket(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 p)
        {
            foreach (UnityEngine.Vector4 vector in c.Pockets)
            {
                float num = p.x - vector.x;
                float num2 = p.z - vector.z;
                if (num * num + num2 * num2 <= vector.w * vector.w && p.y >= vector.y && p.y <= vector.y + UnityEngine.Mathf.Max(4f, vector.w))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shortest distance from p to any segment of any bore. It returns float.MaxValue when no
        /// bore has two points.
        /// </summary>
        internal static float BoreGap(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 p)
        {
            float num = float.MaxValue;
            foreach (UnityEngine.Vector3[] array in c.Bores)
            {
                for (int j = 0; j + 1 < array.Length; j++)
                {
                    num = UnityEngine.Mathf.Min(num, FinalAscentShoreFlat.PointSegment(p, array[j], array[j + 1]));
                }
            }
            return num;
        }

        /// <summary>
        /// Snaps x, z to the centre of a 4-unit grid cell with origin (-200, -24), then tests that
        /// cell centre against the cave centre with Near at 10. For example, x = -197.5 gives
        /// floor(2.5/4) = 0, so the cell centre is -198.
        /// </summary>
        private static bool HoleCellOf(FinalAscentShoreFlat.Cave c, float x, float z)
        {
            float ax = -200f + (UnityEngine.Mathf.Floor((x + 200f) / 4f) + 0.5f) * 4f;
            float bz = -24f + (UnityEngine.Mathf.Floor((z - -24f) / 4f) + 0.5f) * 4f;
            return Near(ax, bz, c.X, c.Z, 10f);
        }

        /// <summary>
        /// Tests whether point q is open. In the snapped hole cells, the ground surface (FieldMesh
        /// minus the funnel, minus q.y) is merged with the cave field through SoftMin with width 1
        /// and must fall below -0.1. Elsewhere the cave field must be below -0.1 and q must lie
        /// more than 0.1 under FieldMesh.
        /// </summary>
        private static bool BoreOpen(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 q, bool rocks)
        {
            float num = FinalAscentShoreFlat.CaveField(c, q.x, q.y, q.z);
            float num2 = FinalAscentShoreFlat.FieldMesh(lay, q.x, q.z);
            bool flag = HoleCellOf(c, q.x, q.z) ? (SoftMin(num2 - FinalAscentShoreFlat.CaveFunnel(c, q.x, q.z) - q.y, num, 1f) < -0.1f) : (num < -0.1f && num2 - q.y > 0.1f);
            if (rocks)
            {
                // With rocks set, the point must also be at least 0.1 outside every rock
                // (CaveRockRho < -0.1).
                return flag && FinalAscentShoreFlat.CaveRockRho(c, q.x, q.y, q.z) < -0.1f;
            }
            return flag;
        }

        /// <summary>
        /// Walks every bore along its full length at 0.5 spacing and tests every BoreRing point.
        /// The first closed point stops the walk, is written to blocked, and makes the method
        /// return false. On success blocked stays Vector3.zero.
        /// </summary>
        internal static bool BoreClear(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c, bool rocks, out UnityEngine.Vector3 blocked)
        {
            blocked = UnityEngine.Vector3.zero;
            foreach (UnityEngine.Vector3[] array in c.Bores)
            {
                foreach (UnityEngine.Vector3 ctr in FinalAscentShoreFlat.BoreSamples(array, 0, array.Length - 1))
                {
                    foreach (UnityEngine.Vector3 q in FinalAscentShoreFlat.BoreRing(ctr))
                    {
                        if (!FinalAscentShoreFlat.BoreOpen(lay, c, q, rocks))
                        {
                            blocked = q;
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Brightness factor for a cave surface point, the product of three terms. First, a depth
        /// term lerps 0.5 to 1 by Smooth of the distance below Ground - 0.5 over 5 units. Second, a
        /// band term 0.86 + 0.28·Noise of a height warped by Signed. Third, a 1.22 boost when the
        /// roll of a hashed 1/1.5-unit cell exceeds 0.9.
        /// </summary>
        internal static float CaveShade(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 p)
        {
            float t = FinalAscentExitLip.Smooth((c.Ground - 0.5f - p.y) / 5f);
            float num = UnityEngine.Mathf.Lerp(0.5f, 1f, t);
            float value = (p.y + 1.2f * FinalAscentExitLip.Signed(p.x / 6f, p.z / 6f, c.Seed ^ 1441u)) / 1.1f;
            float num2 = 0.86f + 0.28f * FinalAscentSummitScree.Noise(value, 0.5f, c.Seed ^ 1442u);
            // Cell hash: the x and y cell indices are folded with a 40503 multiplier and mixed
            // with the z index under its own seed, so neighbouring cells roll independently.
            uint u = FinalAscentSummitScree.Mix(c.Seed ^ 1443u, (uint)(UnityEngine.Mathf.FloorToInt(p.x * 1.5f) ^ UnityEngine.Mathf.FloorToInt(p.y * 1.5f) * 40503), (uint)UnityEngine.Mathf.FloorToInt(p.z * 1.5f));
            float y = FinalAscentSummitScree.Roll(u, 1);
            float num3 = (y > 0.9f) ? 1.22f : 1f;
            return num * num2 * num3;
        }

        /// <summary>
        /// Height warped by ±1.6 times a Signed value over an 8-unit horizontal scale, then divided
        /// by 1.4.
        /// </summary>
        internal static float StratumLevel(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 p)
        {
            return (p.y + 1.6f * FinalAscentExitLip.Signed(p.x / 8f, p.z / 8f, c.Seed ^ 1402u)) / 1.4f;
        }

        /// <summary>
        /// Maps band index k to a rock class 0..3 using the cut points 0.5, 0.72 and 0.88, so the
        /// roll range splits into widths 0.5, 0.22, 0.16 and 0.12.
        /// </summary>
        internal static int StratumBand(FinalAscentShoreFlat.Cave c, int k)
        {
            float value = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(c.Seed ^ 1403u, (uint)k, 0u), 1);
            if (value < 0.5f)
            {
                return 0;
            }
            if (value < 0.72f)
            {
                return 1;
            }
            if (value < 0.88f)
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Rounds each component through Round16, so points built from the same inputs compare
        /// equal.
        /// </summary>
        private static UnityEngine.Vector3 R16(UnityEngine.Vector3 v)
        {
            return new UnityEngine.Vector3(FinalAscentGrow.Round16(v.x), FinalAscentGrow.Round16(v.y), FinalAscentGrow.Round16(v.z));
        }

        /// <summary>
        /// Moves `from` by length along direction dir and sets the height to y. dir &amp; 15 wraps
        /// the index into 0..15, so 17 becomes 1 and -1 becomes 15.
        /// </summary>
        private static UnityEngine.Vector3 Step(UnityEngine.Vector3 from, int dir, float length, float y)
        {
            return R16(new UnityEngine.Vector3(from.x + DirX[dir & 15] * length, y, from.z + DirZ[dir & 15] * length));
        }

        private static void Tube(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 a, UnityEngine.Vector3 b, float ra, float rb, bool shaft, bool steady = false)
        {
            c.Tubes.Add(new FinalAscentShoreFlat.CaveTube
            {
                A = a,
                B = b,
                RA = ra,
                RB = rb,
                Shaft = shaft,
                Steady = steady
            });
        }

        /// <summary>
        /// Adds a round room whose radius is drawn between 3.1 and 3.7 and rounded, with the same
        /// value used for horizontal and vertical radius.
        /// </summary>
        private static void Bulb(FinalAscentShoreFlat.Cave c, UnityEngine.Vector3 at, uint roll, int k)
        {
            float num = FinalAscentGrow.Round16(UnityEngine.Mathf.Lerp(3.1f, 3.7f, FinalAscentSummitScree.Roll(roll, k)));
            c.Rooms.Add(new FinalAscentShoreFlat.CaveRoom
            {
                C = at,
                RH = num,
                RV = num
            });
        }

        /// <summary>
        /// Returns -1, 0 or 1 from the roll split into thirds. Min(2, …) keeps a roll of exactly 1
        /// from producing 2.
        /// </summary>
        private static int Turn(uint roll, int k)
        {
            return UnityEngine.Mathf.Min(2, UnityEngine.Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, k) * 3f)) - 1;
        }

        private static int Bit(uint roll, int k)
        {
            return (FinalAscentSummitScree.Roll(roll, k) < 0.5f) ? 0 : 1;
        }

        private static float Len(uint roll, int k, float min, float max)
        {
            return UnityEngine.Mathf.Lerp(min, max, FinalAscentSummitScree.Roll(roll, k));
        }

        /// <summary>
        /// Symmetric jitter in the range -amp to +amp.
        /// </summary>
        private static float Jit(uint roll, int k, float amp)
        {
            return amp * (2f * FinalAscentSummitScree.Roll(roll, k) - 1f);
        }

        /// <summary>
        /// Tube radius drawn between 2.4 and 2.9 and rounded.
        /// </summary>
        private static float TubeR(uint roll, int k)
        {
            return FinalAscentGrow.Round16(UnityEngine.Mathf.Lerp(2.4f, 2.9f, FinalAscentSummitScree.Roll(roll, k)));
        }

        /// <summary>
        /// Computes the cave's padded box and roof and caches Shapes into ShapeList. Each piece is
        /// padded by 2.1. Ordinary tubes (neither shaft nor steady) are widened by 1.25, the
        /// largest widening the CaveField noise applies. For example, RB = 2.9 gives a pad of
        /// 2.9·1.25 + 2.1 = 5.725.
        /// </summary>
        private static void Bounds(FinalAscentShoreFlat.Cave c)
        {
            c.ShapeList = new List<FinalAscentShoreFlat.CaveRoom>(c.Shapes).ToArray();
            UnityEngine.Vector3 a = new UnityEngine.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            UnityEngine.Vector3 b = -a;
            float num = float.MinValue;
            float num2 = 2.1f;
            foreach (FinalAscentShoreFlat.CaveTube caveTube in c.Tubes)
            {
                FinalAscentShoreFlat.CaveTube caveTube2 = caveTube;
                float num3 = UnityEngine.Mathf.Max(caveTube2.RA, caveTube2.RB) * (caveTube2.Shaft || caveTube2.Steady ? 1f : UnityEngine.Mathf.Max(1.2f, 1.25f)) + num2;
                a = UnityEngine.Vector3.Min(a, UnityEngine.Vector3.Min(caveTube2.A, caveTube2.B) - UnityEngine.Vector3.one * num3);
                b = UnityEngine.Vector3.Max(b, UnityEngine.Vector3.Max(caveTube2.A, caveTube2.B) + UnityEngine.Vector3.one * num3);
                // Shafts are left out of the roof, so Roof is the top of the non-shaft tubes and
                // the shapes plus 0.3. With nothing counted, Roof stays near float.MinValue.
                if (!caveTube2.Shaft)
                {
                    num = UnityEngine.Mathf.Max(num, UnityEngine.Mathf.Max(caveTube2.A.y + caveTube2.RA, caveTube2.B.y + caveTube2.RB));
                }
            }
            foreach (FinalAscentShoreFlat.CaveRoom caveRoom in c.Shapes)
            {
                FinalAscentShoreFlat.CaveRoom caveRoom2 = caveRoom;
                UnityEngine.Vector3 vector = new UnityEngine.Vector3(caveRoom2.RH, caveRoom2.RV, caveRoom2.RH) + UnityEngine.Vector3.one * num2;
                a = UnityEngine.Vector3.Min(a, caveRoom2.C - vector);
                b = UnityEngine.Vector3.Max(b, caveRoom2.C + vector);
                num = UnityEngine.Mathf.Max(num, caveRoom2.C.y + caveRoom2.RV);
            }
            c.Min = a;
            c.Max = b;
            c.Roof = num + 0.3f;
        }

        /// <summary>
        /// Accepts a cave only if every rule passes. Its padded box must lie within z0+5..z1-5 and
        /// x ±115, and it must not be on a canyon. Its centre must be at least 26 from other caves,
        /// with a clear 8 margin between boxes. Every sample must be under rock and unburied. Tube
        /// pairs must keep their spacing, pockets must pass both pocket tests, and rooms must keep
        /// apart from each other and from tubes.
        /// </summary>
        private static bool CaveFits(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c, float z0, float z1)
        {
            if (c.Min.z < z0 + 5f || c.Max.z > z1 - 5f || c.Min.x < -115f || c.Max.x > 115f || CaveOnCanyon(lay, c))
            {
                return false;
            }
            foreach (FinalAscentShoreFlat.Cave cave in lay.Caves)
            {
                if (Near(c.X, c.Z, cave.X, cave.Z, 26f))
                {
                    return false;
                }
                if (c.Min.x < cave.Max.x + 8f && c.Max.x > cave.Min.x - 8f && c.Min.z < cave.Max.z + 8f && c.Max.z > cave.Min.z - 8f)
                {
                    return false;
                }
            }
            using (List<UnityEngine.Vector4>.Enumerator enumerator2 = FinalAscentShoreFlat.CaveSamples(c).GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    UnityEngine.Vector4 p = enumerator2.Current;
                    if (!FinalAscentShoreFlat.UnderRock(lay, c, p) || FinalAscentShoreFlat.Buried(lay, p))
                    {
                        return false;
                    }
                }
            }
            for (int i = 0; i < c.Tubes.Count; i++)
            {
                for (int j = i + 1; j < c.Tubes.Count; j++)
                {
                    FinalAscentShoreFlat.CaveTube caveTube = c.Tubes[i];
                    FinalAscentShoreFlat.CaveTube caveTube2 = c.Tubes[j];
                    // Pairs that share an endpoint are skipped, as are pairs where one tube is a
                    // shaft and the other touches a shaft. All other pairs must be at least the
                    // sum of their largest radii plus 2 apart.
                    if (!FinalAscentShoreFlat.Meets(caveTube, caveTube2) && (!caveTube.Shaft || !FinalAscentShoreFlat.NearShaft(c, caveTube2)) && (!caveTube2.Shaft || !FinalAscentShoreFlat.NearShaft(c, caveTube)) && FinalAscentShoreFlat.SegmentGap(caveTube.A, caveTube.B, caveTube2.A, caveTube2.B) < UnityEngine.Mathf.Max(caveTube.RA, caveTube.RB) + UnityEngine.Mathf.Max(caveTube2.RA, caveTube2.RB) + 2f)
                    {
                        return false;
                    }
                }
            }
            if (!FinalAscentShoreFlat.PocketsClear(c) || !FinalAscentShoreFlat.PocketsCovered(lay, c))
            {
                return false;
            }
            for (int k = 0; k < c.Rooms.Count; k++)
            {
                FinalAscentShoreFlat.CaveRoom caveRoom = c.Rooms[k];
                for (int l = k + 1; l < c.Rooms.Count; l++)
                {
                    FinalAscentShoreFlat.CaveRoom caveRoom2 = c.Rooms[l];
                    // Room centres must lie at least RH1 + RH2 + 3 apart.
                    if (UnityEngine.Vector3.Distance(caveRoom.C, caveRoom2.C) < caveRoom.RH + caveRoom2.RH + 3f)
                    {
                        return false;
                    }
                }
                UnityEngine.Vector3 vector = caveRoom.C;
                using (List<FinalAscentShoreFlat.CaveTube>.Enumerator enumerator4 = c.Tubes.GetEnumerator())
                {
                    while (enumerator4.MoveNext())
                    {
                        FinalAscentShoreFlat.CaveTube caveTube3 = enumerator4.Current;
                        // Finds the far end of a tube joined to this room. The last matching tube
                        // in the list wins, and if no tube meets the room, vector stays at the
                        // room centre.
                        vector = ((caveTube3.B == caveRoom.C) ? caveTube3.A : ((!(caveTube3.A == caveRoom.C)) ? vector : caveTube3.B));
                    }
                }
                using (List<FinalAscentShoreFlat.CaveTube>.Enumerator enumerator4 = c.Tubes.GetEnumerator())
                {
                    while (enumerator4.MoveNext())
                    {
                        FinalAscentShoreFlat.CaveTube caveTube4 = enumerator4.Current;
                        // Tubes touching neither the room nor that neighbour point must keep room
                        // radius + tube radius + 1.5 from the room centre.
                        if (!(caveTube4.A == caveRoom.C) && !(caveTube4.B == caveRoom.C) && !(caveTube4.A == vector) && !(caveTube4.B == vector) && FinalAscentShoreFlat.PointSegment(caveRoom.C, caveTube4.A, caveTube4.B) < caveRoom.RH + UnityEngine.Mathf.Max(caveTube4.RA, caveTube4.RB) + 1.5f)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Collects spheres as Vector4 (xyz centre, w radius). Each tube contributes
        /// ceil(length/1.5) + 1 points including both ends, with the radius interpolated. Each
        /// shape contributes its centre with RV plus 8 points on the even directions, at 0.7·RH out
        /// and 0.3·RV up, each with radius 0.6·RV.
        /// </summary>
        internal static List<UnityEngine.Vector4> CaveSamples(FinalAscentShoreFlat.Cave c)
        {
            List<UnityEngine.Vector4> list = new List<UnityEngine.Vector4>();
            foreach (FinalAscentShoreFlat.CaveTube caveTube in c.Tubes)
            {
                float num = UnityEngine.Vector3.Distance(caveTube.A, caveTube.B);
                int num2 = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(num / 1.5f));
                for (int j = 0; j <= num2; j++)
                {
                    float t = (float)j / (float)num2;
                    UnityEngine.Vector3 vector = UnityEngine.Vector3.Lerp(caveTube.A, caveTube.B, t);
                    list.Add(new UnityEngine.Vector4(vector.x, vector.y, vector.z, UnityEngine.Mathf.Lerp(caveTube.RA, caveTube.RB, t)));
                }
            }
            foreach (FinalAscentShoreFlat.CaveRoom caveRoom in c.Shapes)
            {
                FinalAscentShoreFlat.CaveRoom caveRoom2 = caveRoom;
                list.Add(new UnityEngine.Vector4(caveRoom2.C.x, caveRoom2.C.y, caveRoom2.C.z, caveRoom2.RV));
                for (int k = 0; k < 16; k += 2)
                {
                    list.Add(new UnityEngine.Vector4(caveRoom2.C.x + DirX[k] * 0.7f * caveRoom2.RH, caveRoom2.C.y + 0.3f * caveRoom2.RV, caveRoom2.C.z + DirZ[k] * 0.7f * caveRoom2.RH, 0.6f * caveRoom2.RV));
                }
            }
            return list;
        }

        /// <summary>
        /// Requires at least 3 units of Height above the sphere top plus 0.7 margin. It checks the
        /// centre and directions 3, 7, 11 and 15 at radius w + 0.3. Points within Near of the cave
        /// centre (7 when Flank &gt;= 0, otherwise 5) are exempt.
        /// </summary>
        private static bool UnderRock(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c, UnityEngine.Vector4 p)
        {
            float num = p.y + p.w + 0.3f + 0.4f;
            float num2 = p.w + 0.3f;
            for (int i = -1; i < 16; i += 4)
            {
                float x = (i < 0) ? p.x : (p.x + DirX[i] * num2);
                float num3 = (i < 0) ? p.z : (p.z + DirZ[i] * num2);
                if (!Near(x, num3, c.X, c.Z, (c.Flank >= 0) ? 7f : 5f) && FinalAscentShoreFlat.Height(lay, x, num3) - num < 3f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A sphere counts as buried when it comes near any ruin, piece, the statue, an arch, a
        /// serpent segment or the rest spot, with each reach padded by w + 0.3.
        /// </summary>
        private static bool Buried(FinalAscentShoreFlat.Layout lay, UnityEngine.Vector4 p)
        {
            float num = p.w + 0.3f;
            foreach (FinalAscentShoreFlat.FloorSpot floorSpot in lay.Ruins)
            {
                if (Near(p.x, p.z, floorSpot.X, floorSpot.Z, floorSpot.R + num + 1f))
                {
                    return true;
                }
            }
            foreach (FinalAscentShoreFlat.Piece piece in lay.Pieces)
            {
                // Pieces with Part below 4 reach 25, the others 16, each scaled by Scale when
                // Scale is above 1.
                if (Near(p.x, p.z, piece.X, piece.Z, ((piece.Part < 4) ? 25f : 16f) * UnityEngine.Mathf.Max(1f, piece.Scale) + num))
                {
                    return true;
                }
            }
            if (Near(p.x, p.z, lay.Statue.x, lay.Statue.y, 20f + num))
            {
                return true;
            }
            foreach (FinalAscentShoreFlat.Landmark landmark in lay.Arches)
            {
                if (Near(p.x, p.z, landmark.X, landmark.Z, 14f + num))
                {
                    return true;
                }
            }
            foreach (FinalAscentShoreFlat.Serpent serpent in lay.Serpents)
            {
                UnityEngine.Vector2 p2 = new UnityEngine.Vector2(p.x, p.z);
                if (SegmentDistance(p2, serpent.A, serpent.B) < 8f + num)
                {
                    return true;
                }
            }
            return lay.Rest != null && Near(p.x, p.z, lay.Rest.X, lay.Rest.Z, lay.Rest.Reach + 10f + num);
        }

        /// <summary>
        /// The first pocket is anchored to the chamber centre and the others to the head room, or
        /// to the chamber when Head &lt; 0. Tubes and rooms that touch a pocket's anchor are
        /// ignored for that pocket.
        /// </summary>
        private static bool PocketsClear(FinalAscentShoreFlat.Cave c)
        {
            FinalAscentShoreFlat.CaveRoom chamber = c.Chamber;
            UnityEngine.Vector3 vector = (c.Head >= 0) ? c.Rooms[c.Head].C : chamber.C;
            for (int i = 0; i < c.Pockets.Count; i++)
            {
                UnityEngine.Vector4 p = c.Pockets[i];
                UnityEngine.Vector3 pa = (i == 0) ? chamber.C : vector;
                float num = UnityEngine.Mathf.Max(4f, p.w);
                foreach (FinalAscentShoreFlat.CaveTube caveTube in c.Tubes)
                {
                    // Clearance: shafts use their largest radius + 2. Other tubes use their
                    // largest radius ·1.25 + 1.3, matching the widening used in Bounds.
                    float num2 = caveTube.Shaft ? (UnityEngine.Mathf.Max(caveTube.RA, caveTube.RB) + 0.7f + 0.3f + 1f) : (UnityEngine.Mathf.Max(caveTube.RA, caveTube.RB) * UnityEngine.Mathf.Max(1.2f, 1.25f) + 0.3f + 1f);
                    if (caveTube.A != pa && caveTube.B != pa)
                    {
                        for (int j = 0; j <= 16; j++)
                        {
                            UnityEngine.Vector3 vector2 = UnityEngine.Vector3.Lerp(caveTube.A, caveTube.B, (float)j / 16f);
                            float num3 = vector2.x - p.x;
                            float num4 = vector2.z - p.z;
                            // Each tube is sampled at 17 points. A sample conflicts when it is
                            // horizontally within the pocket radius plus clearance and its padded
                            // height range overlaps the pocket's range y..y + max(4, w).
                            if (num3 * num3 + num4 * num4 < (p.w + num2) * (p.w + num2) && vector2.y + num2 > p.y && vector2.y - num2 < p.y + num)
                            {
                                return false;
                            }
                        }
                    }
                }
                foreach (FinalAscentShoreFlat.CaveRoom caveRoom in c.Rooms)
                {
                    FinalAscentShoreFlat.CaveRoom caveRoom2 = caveRoom;
                    if (!(caveRoom2.C == pa))
                    {
                        float num3 = caveRoom2.C.x - p.x;
                        float num4 = caveRoom2.C.z - p.z;
                        float num5 = caveRoom2.RH + 0.3f + 1f;
                        if (num3 * num3 + num4 * num4 < (p.w + num5) * (p.w + num5) && caveRoom2.C.y + caveRoom2.RV > p.y && caveRoom2.C.y - caveRoom2.RV < p.y + num)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Requires the surface (FieldMesh minus the funnel) to stay above the pocket top + 0.25 at
        /// two sets of points. The first set is the 4-unit grid corners within w + 5.68. The second
        /// is the centre plus the 16 rim points at radius w.
        /// </summary>
        private static bool PocketsCovered(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.Cave c)
        {
            foreach (UnityEngine.Vector4 vector in c.Pockets)
            {
                float num = vector.y + UnityEngine.Mathf.Max(4f, vector.w) + 0.25f;
                float num2 = vector.w + 5.68f;
                // Grid indices use the same origin as HoleCellOf but land on cell corners. For
                // example, x = 0 and w = 2 give a reach of 7.68 and columns i = 48 to 52.
                int num3 = UnityEngine.Mathf.FloorToInt((vector.x - num2 + 200f) / 4f);
                int num4 = UnityEngine.Mathf.CeilToInt((vector.x + num2 + 200f) / 4f);
                int num5 = UnityEngine.Mathf.FloorToInt((vector.z - num2 - -24f) / 4f);
                int num6 = UnityEngine.Mathf.CeilToInt((vector.z + num2 - -24f) / 4f);
                for (int i = num3; i <= num4; i++)
                {
                    for (int j = num5; j <= num6; j++)
                    {
                        float num7 = -200f + (float)i * 4f;
                        float num8 = -24f + (float)j * 4f;
                        if (Near(num7, num8, vector.x, vector.z, num2) && FinalAscentShoreFlat.FieldMesh(lay, num7, num8) - FinalAscentShoreFlat.CaveFunnel(c, num7, num8) < num)
                        {
                            return false;
                        }
                    }
                }
                for (int k = -1; k < 16; k++)
                {
                    float x = (k < 0) ? vector.x : (vector.x + DirX[k] * vector.w);
                    float num9 = (k < 0) ? vector.z : (vector.z + DirZ[k] * vector.w);
                    if (FinalAscentShoreFlat.FieldMesh(lay, x, num9) - FinalAscentShoreFlat.CaveFunnel(c, x, num9) < num)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when any endpoints coincide under Vector3 ==, which in Unity compares
        /// approximately.
        /// </summary>
        private static bool Meets(FinalAscentShoreFlat.CaveTube a, FinalAscentShoreFlat.CaveTube b)
        {
            return a.A == b.A || a.A == b.B || a.B == b.A || a.B == b.B;
        }

        /// <summary>
        /// True when t shares an endpoint with any shaft, including t itself if t is a shaft.
        /// </summary>
        private static bool NearShaft(FinalAscentShoreFlat.Cave c, FinalAscentShoreFlat.CaveTube t)
        {
            foreach (FinalAscentShoreFlat.CaveTube caveTube in c.Tubes)
            {
                if (caveTube.Shaft && FinalAscentShoreFlat.Meets(caveTube, t))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distance to the closest point of segment ab. A zero-length segment is guarded by the
        /// 1e-6 floor and then measures to a.
        /// </summary>
        private static float PointSegment(UnityEngine.Vector3 p, UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            UnityEngine.Vector3 vector = b - a;
            float t = UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Dot(p - a, vector) / UnityEngine.Mathf.Max(1E-06f, vector.sqrMagnitude));
            return UnityEngine.Vector3.Distance(p, a + vector * t);
        }

        /// <summary>
        /// Estimates the gap between two segments by sampling 17 points on each against the other.
        /// The result is an upper bound on the true gap, not the exact minimum.
        /// </summary>
        private static float SegmentGap(UnityEngine.Vector3 a, UnityEngine.Vector3 b, UnityEngine.Vector3 c, UnityEngine.Vector3 d)
        {
            float num = float.MaxValue;
            for (int i = 0; i <= 16; i++)
            {
                UnityEngine.Vector3 p = UnityEngine.Vector3.Lerp(a, b, (float)i / 16f);
                num = UnityEngine.Mathf.Min(num, FinalAscentShoreFlat.PointSegment(p, c, d));
                UnityEngine.Vector3 p2 = UnityEngine.Vector3.Lerp(c, d, (float)i / 16f);
                num = UnityEngine.Mathf.Min(num, FinalAscentShoreFlat.PointSegment(p2, a, b));
            }
            return num;
        }

        /// <summary>
        /// True when x, z lies within Near 10 of any cave centre, without the cell snapping that
        /// HoleCellOf uses.
        /// </summary>
        internal static bool CaveHoleAt(FinalAscentShoreFlat.Layout lay, float x, float z)
        {
            foreach (FinalAscentShoreFlat.Cave cave in lay.Caves)
            {
                if (Near(x, z, cave.X, cave.Z, 10f))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Packs 9 floats per cave: centre x and z, keep radius 7, a floor level at Ground - 1.735,
        /// box x and z bounds widened to at least 14 around the centre, and Roof + 0.5. For
        /// example, X = 0 with Min.x = -5 stores -14.
        /// </summary>
        internal static float[] CaveKeepData(FinalAscentShoreFlat.Layout lay)
        {
            float[] array = new float[9 * lay.Caves.Count];
            for (int i = 0; i < lay.Caves.Count; i++)
            {
                FinalAscentShoreFlat.Cave cave = lay.Caves[i];
                int num = 9 * i;
                float num2 = 14f;
                array[num] = cave.X;
                array[num + 1] = cave.Z;
                array[num + 2] = 7f;
                array[num + 3] = cave.Ground - 1.485f - 0.25f;
                array[num + 4] = UnityEngine.Mathf.Min(cave.Min.x, cave.X - num2);
                array[num + 5] = UnityEngine.Mathf.Max(cave.Max.x, cave.X + num2);
                array[num + 6] = UnityEngine.Mathf.Min(cave.Min.z, cave.Z - num2);
                array[num + 7] = UnityEngine.Mathf.Max(cave.Max.z, cave.Z + num2);
                array[num + 8] = cave.Roof + 0.5f;
            }
            return array;
        }

        /// <summary>
        /// Refuses a point within 7 of any cave centre horizontally. When onCave is set, it also
        /// refuses points below the floor level (slot 3) inside the box. A trailing record with
        /// fewer than 9 floats is ignored.
        /// </summary>
        internal static bool CaveKeepRefuses(float[] data, UnityEngine.Vector3 p, bool onCave)
        {
            int num;
            for (int i = 0; i + 9 <= data.Length; i += 9)
            {
                num = i;
                float num2 = p.x - data[num];
                int num3 = i + 1;
                float num4 = p.z - data[num3];
                int num5 = i + 2;
                float num6 = data[num5];
                int num7 = i + 3;
                float num8 = data[num7];
                if (num2 * num2 + num4 * num4 < num6 * num6)
                {
                    return true;
                }
                num = i + 4;
                float num9 = data[num];
                num = i + 5;
                float num10 = data[num];
                num = i + 6;
                float num11 = data[num];
                num = i + 7;
                float num12 = data[num];
                if (onCave && p.y < num8 && p.x >= num9 && p.x <= num10 && p.z >= num11 && p.z <= num12)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Body test: the distance from the cave centre to the body's footprint is clamped per
        /// axis, and anything under 7 refuses. It also refuses when the body's bottom lies below
        /// Roof + 0.5 (slot 8) and its footprint overlaps the cave box.
        /// </summary>
        internal static bool CaveKeepRefusesBody(float[] data, UnityEngine.Vector3 min, UnityEngine.Vector3 max)
        {
            int num;
            for (int i = 0; i + 9 <= data.Length; i += 9)
            {
                num = i;
                float num2 = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Max(min.x - data[num], data[num] - max.x));
                int num3 = i + 1;
                float num4 = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Max(min.z - data[num3], data[num3] - max.z));
                int num5 = i + 2;
                float num6 = data[num5];
                int num7 = i + 8;
                float num8 = data[num7];
                if (num2 * num2 + num4 * num4 < num6 * num6)
                {
                    return true;
                }
                num = i + 4;
                float num9 = data[num];
                num = i + 5;
                float num10 = data[num];
                num = i + 6;
                float num11 = data[num];
                num = i + 7;
                float num12 = data[num];
                if (min.y < num8 && max.x >= num9 && min.x <= num10 && max.z >= num11 && min.z <= num12)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cave field: negative inside the carved space, built by SoftMin (width 1.6) over tapered
        /// capsules and room ellipsoids, with noise near the surface. It starts at 1e6, so a point
        /// far from every piece keeps a large positive value.
        /// </summary>
        internal static float CaveField(FinalAscentShoreFlat.Cave c, float x, float y, float z)
        {
            UnityEngine.Vector3 vector = new UnityEngine.Vector3(x, y, z);
            float num = 1000000f;
            for (int i = 0; i < c.Tubes.Count; i++)
            {
                FinalAscentShoreFlat.CaveTube caveTube = c.Tubes[i];
                UnityEngine.Vector3 vector2 = caveTube.B - caveTube.A;
                // t is the projection of the point onto the tube axis, clamped to the segment, and
                // num2 is the radius interpolated from RA to RB at that t.
                float t = UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Dot(vector - caveTube.A, vector2) / UnityEngine.Mathf.Max(1E-06f, vector2.sqrMagnitude));
                UnityEngine.Vector3 vector3 = vector - (caveTube.A + vector2 * t);
                float num2 = caveTube.RA + (caveTube.RB - caveTube.RA) * t;
                if (!caveTube.Shaft && !caveTube.Steady)
                {
                    // Skips ordinary tubes that cannot reach within the blend width even at their
                    // widest. This uses the largest shrink of the distance (1.25) and the largest
                    // growth of the radius (1.2).
                    if (vector3.magnitude / 1.25f - num2 * 1.2f > num + 1.6f + 0.01f)
                    {
                        continue;
                    }
                    float num3 = t * vector2.magnitude / 6f;
                    // The noise weight is 0 at both ends and capped at 1. For example, t = 0.25
                    // gives 0.75 and t = 0.5 gives 1, so tube ends keep their exact radius where
                    // they join.
                    float num4 = UnityEngine.Mathf.Min(1f, 4f * t * (1f - t));
                    uint seed = c.Seed ^ (uint)(41424 + i);
                    float num5 = UnityEngine.Mathf.Lerp(0.75f, 1.2f, FinalAscentSummitScree.Noise(num3, 0.5f, seed));
                    float num6 = UnityEngine.Mathf.Lerp(0.8f, 1.25f, FinalAscentSummitScree.Noise(num3 + 17.3f, 2.5f, seed ^ 7u));
                    // Radius scales between 0.75 and 1.2, and the vertical offset is divided by
                    // 0.8 to 1.25, both following noise along the tube at one cycle per 6 units.
                    num2 *= 1f + (num5 - 1f) * num4;
                    vector3.y /= 1f + (num6 - 1f) * num4;
                }
                num = FinalAscentShoreFlat.SoftMin(num, vector3.magnitude - num2, 1.6f);
            }
            // Falls back to a fresh copy of Shapes when Bounds has not yet filled ShapeList.
            FinalAscentShoreFlat.CaveRoom[] list = c.ShapeList ?? new List<FinalAscentShoreFlat.CaveRoom>(c.Shapes).ToArray();
            foreach (FinalAscentShoreFlat.CaveRoom caveRoom in list)
            {
                FinalAscentShoreFlat.CaveRoom caveRoom2 = caveRoom;
                UnityEngine.Vector3 vector4 = new UnityEngine.Vector3((vector.x - caveRoom2.C.x) / caveRoom2.RH, (vector.y - caveRoom2.C.y) / caveRoom2.RV, (vector.z - caveRoom2.C.z) / caveRoom2.RH);
                UnityEngine.Vector3 vector5 = new UnityEngine.Vector3(vector4.x / caveRoom2.RH, vector4.y / caveRoom2.RV, vector4.z / caveRoom2.RH);
                float magnitude = vector4.magnitude;
                float num7 = UnityEngine.Mathf.Max(1E-06f, vector5.magnitude);
                // Same ellipsoid estimate as RockOne but with the opposite sign, so it is negative
                // inside the room.
                float num8 = magnitude * (magnitude - 1f) / num7;
                // A Flat room takes the larger of the ellipsoid value and Floor - y, which closes
                // everything below Floor.
                num = FinalAscentShoreFlat.SoftMin(num, caveRoom2.Flat ? UnityEngine.Mathf.Max(num8, caveRoom2.Floor - y) : num8, 1.6f);
            }
            // Surface noise is added only where the field is under 2.3, so points well outside
            // skip the Signed calls.
            if (num < 2.3f)
            {
                num += 0.3f * (0.6f * FinalAscentExitLip.Signed(x / 3.1f + 0.37f * y, z / 3.1f, c.Seed) + 0.4f * FinalAscentExitLip.Signed(y / 2.3f + 0.21f * z, x / 2.7f, c.Seed ^ 5u));
                float num9 = y - (c.Ground - 3.5f);
                if (num9 > 0f)
                {
                    // Above Ground - 3.5 an extra term ramps in over 3 units. Its -0.35 offset
                    // pulls the field down by about 0.245 where Signed is zero, opening more space
                    // near the surface.
                    num += 0.7f * UnityEngine.Mathf.Min(1f, num9 / 3f) * (0.6f * FinalAscentExitLip.Signed(x / 1.9f + 0.3f * y, z / 1.9f, c.Seed ^ 7u) - 0.35f);
                }
            }
            return num;
        }
  }
}
