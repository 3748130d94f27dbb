/*
 * Builds canyon decoration meshes and plans the juts that stick out of the canyon walls. IcoSphere
 * makes a subdivided sphere. CanyonBoulderPart places boulder shapes in each growth's own frame.
 * CanyonWhaleBones lays a skeleton of tubes on the canyon floor and records collision capsules for
 * it. Planning runs CanyonJutsPlan, which asks CanyonJutPick for seat shelves first and then for
 * general juts; CanyonJutPick scores random candidates from CanyonJutTry against keep zones, calm
 * zones and earlier juts, then confirms the best ones with CanyonJutStand against the probe. Each
 * accepted jut goes into both c.Juts and probe.Juts, so later checks see it. CanyonJutRho,
 * CanyonJutRim and CanyonJutClear read the Base, SeatX and SeatV values that CanyonJutStand sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Appends a unit icosahedron subdivided once: 12 corners, one shared midpoint per edge,
        /// and four triangles per face. From empty lists this gives 42 vertices and 80 triangles.
        /// The face table's indices 0 to 11 are used directly as positions in v, so v has to start
        /// empty.
        /// </summary>
        private static void IcoSphere(List<Vector3> v, List<int> t)
        {
            // The golden ratio; the corners are the standard (±1, ±ratio, 0) icosahedron points in
            // cyclic axis order.
            float p = 1.618034f;
            Vector3[] icosahedronPlanes = { new Vector3(-1f, p, 0f), new Vector3(1f, p, 0f), new Vector3(-1f, -p, 0f), new Vector3(1f, -p, 0f), new Vector3(0f, -1f, p), new Vector3(0f, 1f, p), new Vector3(0f, -1f, -p), new Vector3(0f, 1f, -p), new Vector3(p, 0f, -1f), new Vector3(p, 0f, 1f), new Vector3(-p, 0f, -1f), new Vector3(-p, 0f, 1f) };
            // Twenty faces as index triples into the corner list.
            int[] array = new int[] { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
            for (int i = 0; i < icosahedronPlanes.Length; i++)
            {
                // Pushes every corner onto the unit sphere before any midpoints are made from
                // them.
                v.Add(icosahedronPlanes[i].normalized);
            }
            Dictionary<long, int> mids = new Dictionary<long, int>();
            int Mid(int a, int b)
            {
                // Puts the smaller index in the high 32 bits, so Mid(5, 0) and Mid(0, 5) share one
                // key and neighbouring faces reuse one midpoint vertex.
                long key = ((a < b) ? (((long)a << 32) | (uint)b) : (((long)b << 32) | (uint)a));
                int index;
                if (!mids.TryGetValue(key, out index))
                {
                    index = v.Count;
                    // The chord midpoint lies inside the sphere, so it is renormalised back onto
                    // the surface.
                    v.Add((0.5f * (v[a] + v[b])).normalized);
                    mids[key] = index;
                }
                return index;
            }
            for (int j = 0; j < array.Length; j += 3)
            {
                int a2 = array[j];
                int b2 = array[j + 1];
                int c = array[j + 2];
                int ab = Mid(a2, b2);
                int bc = Mid(b2, c);
                int ca = Mid(c, a2);
                // Splits the face into three corner triangles and the centre triangle of
                // midpoints.
                int[] array2 = new int[12]
                {
                    a2, ab, ca, b2, bc, ab, c, ca, bc, ab, bc, ca,
                };
                
                for (int k = 0; k < array2.Length; k += 3)
                {
                    // Compares the triangle's cross-product normal with the sum of its corners,
                    // which points away from the sphere centre. When they disagree, the last two
                    // indices are swapped, so every triangle faces outward whatever the order in
                    // the table.
                    if (Vector3.Dot(Vector3.Cross(v[array2[k + 1]] - v[array2[k]], v[array2[k + 2]] - v[array2[k]]), v[array2[k]] + v[array2[k + 1]] + v[array2[k + 2]]) >= 0f)
                    {
                        t.Add(array2[k]);
                        t.Add(array2[k + 1]);
                        t.Add(array2[k + 2]);
                    }
                    else
                    {
                        t.Add(array2[k]);
                        t.Add(array2[k + 2]);
                        t.Add(array2[k + 1]);
                    }
                }
            }
        }

        /// <summary>
        /// Merges every boulder into one CavePart, mapping each growth's local shape through its
        /// up, forward and right axes and its Scale.
        /// </summary>
        internal static CavePart CanyonBoulderPart(Canyon c, List<Growth> boulders)
        {
            CavePart built = new CavePart();
            foreach (Growth g in boulders)
            {
                List<int> tris;
                // Variant & 3 keeps the low two bits, so only four shapes are reachable.
                List<Vector3> local = BoulderShape(g.Variant & 3, out tris);
                // The frame is used as given, so up and fwd need to be perpendicular unit vectors
                // for Scale to be the only size factor.
                Vector3 up = g.Up, fwd = g.Fwd, right = Vector3.Cross(up, fwd);
                int first = built.V.Count;
                // Shifts the shape down by a quarter of Scale, so part of it sits below g.At.
                Vector3 origin = g.At - up * 0.25f * g.Scale;
                foreach (Vector3 p in local)
                {
                    Vector3 at = origin + (right * p.x + up * p.y + fwd * p.z) * g.Scale;
                    // The normal direction is the unscaled local position with its up part divided
                    // by 0.52; it is not normalised here.
                    Vector3 nn = right * p.x + up * (p.y / 0.52f) + fwd * p.z;
                    RockVertex(c, built, at, nn);
                }
                // Local triangle indices are shifted by first, the vertex count before this
                // boulder was added.
                for (int k = 0; k < tris.Count; k += 3) { RockTri(c, built, first + tris[k], first + tris[k + 1], first + tris[k + 2]); }
            }
            return built;
        }

        /// <summary>
        /// Builds a whale skeleton as tubes that follow the canyon floor: skull, two jaws, a bent
        /// spine with spikes and ribs, and two flippers. Coarse BoneCapsules go into capsules.
        /// </summary>
        internal static GrowthProto CanyonWhaleBones(Canyon c, CanyonWhale w, List<BoneCapsule> capsules)
        {
            GrowthProto built = new GrowthProto();
            // side is axis turned a quarter turn in the horizontal plane, giving the across
            // direction.
            Vector3 axis = Heading(w.Yaw / 360f), side = new Vector3(-axis.z, 0f, axis.x);
            // Maps (along, across) in the whale frame to a world point whose height is the canyon
            // floor there plus lift.
            Vector3 Ground(float along, float across, float lift)
            {
                Vector3 off = w.Mid + axis * along + side * across;
                return new Vector3(off.x, CanyonFloorAt(c, off.x, off.z) + lift, off.z);
            }
            float hd = 0.5f * w.Length;
            uint ds = w.Seed;
            // The skull spans the last 26% of the length at the head end. For Length 20: hd is 10,
            // headX is 4.8, and the skull runs from 4.8 to 10.
            float headX = hd - 0.26f * w.Length;
            Vector3[] spine = new Vector3[5];
            float[] sr = new float[] { 1.25f, 1.15f, 0.95f, 0.65f, 0.35f };
            // Five skull points evenly spaced from headX to hd, with radii tapering from 1.25 to
            // 0.35.
            for (int i = 0; i < 5; i++) { spine[i] = Ground(Mathf.Lerp(headX, hd, i / 4f), 0f, 0.35f); }
            PathTube(built, spine, sr, 7, false);
            capsules.Add(new BoneCapsule { A = spine[0], B = spine[4], R = 0.9f });
            // dir -1 and +1 mirror each jaw to its own side.
            foreach (float dir in new float[] { -1f, 1f })
            {
                Vector3[] jaw = new Vector3[5];
                float[] jr = new float[] { 0.24f, 0.22f, 0.2f, 0.17f, 0.13f };
                for (int j = 0; j < 5; j++)
                {
                    float b = j / 4f;
                    // Each jaw runs 0.5 behind the skull start to 0.6 past its front, and its
                    // sideways offset grows from 1.1 with b.
                    jaw[j] = Ground(Mathf.Lerp(headX - 0.5f, hd + 0.6f, b), dir * (1.1f + 0.54f * Heading(b * 0.4934f).z + 0.4f * b), 0.12f);
                }
                PathTube(built, jaw, jr, 5, false);
                capsules.Add(new BoneCapsule { A = jaw[0], B = jaw[4], R = 0.22f });
            }
            int steps = 16;
            // One seeded sideways bend, shared by the whole spine.
            float bend = 1.6f * (FinalAscentSummitScree.Roll(ds, 1) - 0.5f);
            Vector3 last = Vector3.zero;
            for (int m = 0; m < steps; m++)
            {
                float t = m / (steps - 1f);
                // The spine runs from just behind the skull to the tail end at -hd. Its height
                // falls from 1.1 to 0.25 along t squared, so it stays high near the head and drops
                // quickly toward the tail.
                float x = Mathf.Lerp(headX - 0.8f, -hd, t), lift = Mathf.Lerp(1.1f, 0.25f, t * t);
                Vector3 at = Ground(x, bend * Heading(t * 0.4934f).z, lift);
                float rr = Mathf.Lerp(0.36f, 0.14f, t);
                // Each vertebra points at the previous one; the first one uses the whale axis
                // because there is no previous vertebra.
                Vector3 along = (m > 0 ? last - at : axis).normalized;
                // Vertebra half-length scales with radius: 0.42 at the head-end radius 0.36, and
                // about 0.22 at the tail radius 0.14.
                Vector3[] ring = new Vector3[] { at - along * (0.32f * rr / 0.36f + 0.1f), at, at + along * (0.32f * rr / 0.36f + 0.1f) };
                PathTube(built, ring, new float[] { rr * 0.8f, rr, rr * 0.8f }, 6, false);
                // Only vertebrae 5, 10 and 15 add a capsule, and each covers just the step from
                // the previous vertebra.
                if (m % 5 == 0 && m > 0) { capsules.Add(new BoneCapsule { A = last, B = at, R = rr }); }
                // Upward spines on the first 12 vertebrae, each spine shorter as the radius
                // shrinks.
                if (m < steps - 4)
                {
                    PathTube(built, new Vector3[] { at, at + Vector3.up * (0.7f * rr + 0.3f) }, new float[2] { 0.06f, 0.03f }, 4, false);
                }
                // Ribs on vertebrae 2 to 10, one per side.
                if (m >= 2 && m < 11)
                {
                    foreach (float dir in new float[] { -1f, 1f })
                    {
                        // A seed per vertebra and side keeps each rib's rolls independent and
                        // repeatable.
                        uint ww = FinalAscentSummitScree.Mix(ds, (uint)m, dir > 0f ? 1u : 2u);
                        // A rib that rolls under 0.18 lies flat on the ground away from the spine
                        // instead of curving around it.
                        bool rib = FinalAscentSummitScree.Roll(ww, 1) < 0.18f;
                        float spread = Mathf.Lerp(2.6f, 1.6f, (m - 2) / 9f) * Mathf.Lerp(0.9f, 1.1f, FinalAscentSummitScree.Roll(ww, 2));
                        Vector3[] pool = new Vector3[5];
                        for (int p = 0; p < 5; p++)
                        {
                            float st = p / 4f;
                            Vector3 stp = Heading(0.25f * st), tip = side * dir;
                            Vector3 pt = rib ? Ground(x + 0.4f * st, dir * (0.3f + spread * 1.2f * st), 0.1f) : at + tip * (spread * stp.z * 1.05f + 0.15f) + Vector3.up * (spread * (stp.x - 1f) * 0.9f);
                            float floorY = CanyonFloorAt(c, pt.x, pt.z) - 0.2f;
                            // No rib point sinks more than 0.2 below the floor.
                            pool[p] = new Vector3(pt.x, Mathf.Max(pt.y, floorY), pt.z);
                        }
                        PathTube(built, pool, new float[5] { 0.13f, 0.12f, 0.1f, 0.09f, 0.07f }, 5, false);
                        capsules.Add(new BoneCapsule { A = pool[0], B = pool[4], R = 0.12f });
                    }
                }
                last = at;
            }
            // Two flippers, each with three fingers fanned along the axis by f - 1, rooted 2.6 to
            // the side behind the skull.
            foreach (float dir in new float[] { -1f, 1f })
            {
                Vector3 root = Ground(headX - 2.5f, dir * 2.6f, 0.15f);
                for (int f = 0; f < 3; f++)
                {
                    Vector3 flip = (side * dir * 0.8f + axis * 0.25f * (f - 1)).normalized;
                    Vector3 tip = root + flip * 2.4f;
                    // Fingertips are dropped onto the floor, and the midpoint is lifted slightly
                    // so each finger arcs.
                    tip.y = CanyonFloorAt(c, tip.x, tip.z) + 0.08f;
                    PathTube(built, new Vector3[] { root, Vector3.Lerp(root, tip, 0.5f) + Vector3.up * 0.08f, tip }, new float[3] { 0.1f, 0.08f, 0.05f }, 4, false);
                }
            }
            return built;
        }

        /// <summary>
        /// Jut target count per wall: 14, plus a floor term that grows by 2 per 100 percent past
        /// CanyonFromPercent, offset by CanyonWeld.
        /// </summary>
        internal static int CanyonJutsOf(int percent)
        {
            return 14 + Mathf.FloorToInt(2f * (percent - CanyonFromPercent) / 100f + CanyonWeld);
        }

        /// <summary>
        /// Seat-shelf target: 5 plus the same kind of term, growing by 1 per 100 percent.
        /// </summary>
        internal static int CanyonJutBags(int percent)
        {
            return 5 + Mathf.FloorToInt(1f * (percent - CanyonFromPercent) / 100f + CanyonWeld);
        }

        /// <summary>
        /// Box around a jut: x spans Half plus a margin of 2 each side, y spans from Low below Top
        /// to High above it (at least 6 for seats) plus 1, and z is centred on the face point with
        /// depth 2v.
        /// </summary>
        private static Bounds CanyonJutBoxOf(Canyon c, CanyonJut j)
        {
            Vector3 pt, nn;
            CanyonFaceAt(c, j.Wall, j.X, j.Top, out pt, out nn);
            float near = j.Top - j.Low - 1f;
            float over = j.Top + (j.Seat ? Mathf.Max(j.High, 6f) : j.High) + 1f;
            // v covers the larger of 15 and |Base| + 1.35·Reach, plus 5.
            float v = Mathf.Max(15f, Mathf.Abs(j.Base) + 1.35f * j.Reach) + 5f;
            return new Bounds(new Vector3(j.X, 0.5f * (near + over), pt.z), new Vector3(2f * j.Half + 4f, over - near, 2f * v));
        }

        /// <summary>
        /// Field for one jut: positive inside the rock, negative outside. It takes the smooth
        /// minimum of a top surface, an underside drop and the outline footprint, and limits the
        /// result to rel + 15. x and y are world coordinates; v is the distance out from the wall.
        /// </summary>
        internal static float CanyonJutRho(CanyonJut j, float x, float y, float v)
        {
            uint s = j.Seed;
            // Seats use Top instead of y in their noise, so their wobble does not change with
            // height.
            float rel = v - j.Base, alongY = j.Seat ? j.Top : y;
            float u = x - j.X + 0.9f * FinalAscentExitLip.Signed(rel / 4.3f, alongY / 5.1f, s ^ 1u);
            float across = j.Half - Mathf.Abs(u);
            // Points more than 3 past the side or 18 behind the base return a flat -3 without
            // evaluating noise.
            if (across < -3f || rel < -18f) { return -3f; }
            // pr is the outline reach at u. Noise scales it by roughly ±30% and can cut notches of
            // up to 2.2 where the noise passes 0.66.
            float pr = CanyonJutOutline(j, u);
            if (pr > 0f)
            {
                pr *= 1f + 0.2f * FinalAscentExitLip.Signed(x / 6.3f, alongY / 9.1f, s ^ 2u) + 0.11f * FinalAscentExitLip.Signed(x / CaveTubeMax, 1.7f, s ^ 3u);
                pr -= 2.2f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / 5.3f, 3.3f, s ^ 4u) - 0.66f) / 0.14f);
            }
            // stack is positive only when the point is inside both the outline reach and the
            // half-width.
            float stack = SMin(0.8f * (pr - rel), 0.8f * across, 2f);
            float along = Mathf.Clamp01(rel / j.Reach);
            float th = j.Rise * along + j.Tilt * u + 0.8f * FinalAscentExitLip.Signed(x / 4.7f, rel / 4.1f, s ^ 5u) + 0.45f * FinalAscentExitLip.Signed(x / 2.7f, rel / CaveTubeMax, s ^ 6u);
            float t = 1f - along;
            // Thickness profile from the wall (t = 1) to the tip (t = 0). At along 0.5, t becomes
            // 0.5·0.75 = 0.375.
            t *= 0.5f + 0.5f * t;
            float drop = j.Tip + (j.Thick - j.Tip) * t;
            // The underside thins to 55% near the lateral edges.
            drop *= 0.55f + 0.45f * FinalAscentExitLip.Smooth(across / (0.45f * j.Half));
            drop += 1.6f * FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / CaveBulbMax, rel / 3.4f, s ^ 7u) - 0.5f) / 0.25f);
            float ayLocal, rayUp;
            // For a non-seat jut: ayLocal is depth below the top surface, rayUp is remaining
            // thickness, and the rock is where both they and stack are positive.
            if (!j.Seat) { ayLocal = j.Top + th - y; rayUp = drop - ayLocal; return Mathf.Min(SMin(SMin(ayLocal, rayUp, 1.2f), stack, 1.6f), rel + 15f); }
            // Distance from the seat point in the (x, rel) plane. below is 0 for rel before SeatV,
            // so the region toward the wall counts as directly at the seat.
            float dx = x - j.SeatX, below = rel < j.SeatV ? 0f : rel - j.SeatV, reach = Mathf.Sqrt(dx * dx + below * below);
            // Widens the footprint to a noisy disc of radius about CanyonJutSeatHold around the
            // seat.
            stack = Mathf.Max(stack, CanyonJutSeatHold + 0.5f * FinalAscentExitLip.Signed(x / 2.3f, rel / 2.3f, s ^ 8u) - reach);
            // inner weights the top-surface slope th, and the rayUp term keeps a thickness of at
            // least 4.8·(1 - inner) under the seat.
            float inner = FinalAscentExitLip.Smooth((reach - 4.8f) / 3f);
            ayLocal = j.Top + th * inner - y;
            rayUp = Mathf.Max(drop, 4.8f * (1f - inner)) - ayLocal;
            // The top is a hard minimum, so seats get a sharp flat cut at Top.
            return Mathf.Min(ayLocal, Mathf.Min(SMin(rayUp, stack, 1.5f), rel + 15f));
        }

        /// <summary>
        /// Outline reach at lateral offset u. It is Reach at the tip position tr and 0 at ±Half,
        /// because each side is normalised by its own span.
        /// </summary>
        private static float CanyonJutOutline(CanyonJut j, float u)
        {
            float tr = j.TipAt * j.Half;
            // With TipAt inside ±0.55, both Half + tr and Half - tr stay at least 0.45·Half.
            float s = u < tr ? (tr - u) / (j.Half + tr) : (u - tr) / (j.Half - tr);
            if (s >= 1f) { return 0f; }
            float q = s * s;
            // Point blends a rounded profile 1 - s⁴ with a pointed one. At s = 0.5 the rounded
            // value is 0.9375 and the pointed value is 0.5875, each times Reach.
            return j.Reach * Mathf.Lerp(1f - q * q, (1f - s) * (1f + 0.35f * s), j.Point);
        }

        /// <summary>
        /// Outer edge estimate: samples the outline beside + 0.9 closer to the tip and scales it by
        /// 1.31. Near a seat it is at least SeatV + CanyonJutSeatHold + 0.5.
        /// </summary>
        private static float CanyonJutRim(CanyonJut j, float x, float beside)
        {
            float outline = 1.31f * CanyonJutOutline(j, Mathf.MoveTowards(x - j.X, j.TipAt * j.Half, beside + 0.9f));
            return j.Seat && Mathf.Abs(x - j.SeatX) <= CanyonJutSeatHold + 0.5f + beside ? Mathf.Max(outline, j.SeatV + CanyonJutSeatHold + 0.5f) : outline;
        }

        /// <summary>
        /// Ellipsoid around the seat with horizontal radius 4.6 (4.6² = 21.16) and vertical radius
        /// 6. It is positive only inside it and where py &gt; 0.
        /// </summary>
        internal static float CanyonJutClear(CanyonJut j, float x, float py, float v)
        {
            float u = x - j.SeatX, below = v - j.Base - j.SeatV, r = Mathf.Sqrt((u * u + below * below) / 21.16f + py * py / 36f);
            return Mathf.Min(py, (1f - r) * 4.6f);
        }

        // ---- planning

        private static void CanyonJutsPlan(Canyon c)
        {
            // Rectangles on the walls that juts must avoid.
            List<CanyonJutKeep> keep = CanyonJutKeeps(c);
            CanyonProbe probe = CanyonFullProbe(c);
            // Seat shelves come first. The loop stops once c.Juts holds bagsF entries, which
            // counts any juts already there, or after 3·bagsF slots.
            int bagsF = CanyonJutBags(c.Percent);
            // Seeded choice of which wall gets the first slot; the walls then alternate.
            int w0 = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(c.Seed, 31344u, 0u), 1) < 0.5f ? 0 : 1;
            int juts = CanyonJutsOf(c.Percent);
            int[] got = new int[2];
            for (int slot = 0; slot < 3 * bagsF && c.Juts.Count < bagsF; slot++)
            {
                int w = (w0 + slot) % 2;
                // Shelf falls to the default case of CanyonJutTry. slot is used as the
                // stratification cell.
                if (CanyonJutPick(c, probe, keep, w, true, CanyonJutKind.Shelf, slot, FinalAscentSummitScree.Mix(c.Seed, 31345u + (uint)w, (uint)slot))) { got[w] += 1; }
            }
            // Each pass offers both walls a jut whose kind cycles by pass plus wall. got includes
            // the seats, so seats count toward juts.
            for (int pass = 0; pass < juts; pass++)
            {
                for (int w2 = 0; w2 < 2; w2++)
                {
                    if (got[w2] < juts && CanyonJutPick(c, probe, keep, w2, false, (CanyonJutKind)((pass + w2) % 4), pass + 1, FinalAscentSummitScree.Mix(c.Seed, 31347u + (uint)w2, (uint)pass))) { got[w2] += 1; }
                }
            }
            for (int k2 = 0; k2 < c.Juts.Count; k2++)
            {
                CanyonJut j4 = c.Juts[k2];
                if (!j4.Seat)
                {
                    continue;
                }
                CanyonFaceAt(c, j4.Wall, j4.SeatAt.x, j4.Top, out var pt2, out var nn2);
                // Each seat gets a luggage slot at its seat point, with size 2 when the roll is
                // under 0.35. The id -1 - k2 is negative and distinct per jut.
                AddSlot(c, CanyonSlotKind.Luggage, j4.Wall, CanyonTierOfDepth(DepthOf(j4.Top)), j4.SeatAt, nn2, FinalAscentSummitScree.Roll(j4.Seed, 31) < 0.35f ? 2f : 1f, -1 - k2);
            }
        }

        /// <summary>
        /// Collects a padded wall rectangle, in x and y, around each arch, hoop, bell, cave mouth
        /// and bladder-kelp slot.
        /// </summary>
        private static List<CanyonJutKeep> CanyonJutKeeps(Canyon c)
        {
            List<CanyonJutKeep> keep = new List<CanyonJutKeep>();
            if (c.Arch != null)
            {
                // The arch keeps ±(Minor + 12) across and ±(Major + Minor) vertically; the hoop
                // keeps the reverse.
                float r = c.Arch.Major + c.Arch.Minor; AddKeep(c.Arch.Wall, c.Arch.Centre.x - c.Arch.Minor - 12f, c.Arch.Centre.x + c.Arch.Minor + 12f, c.Arch.Centre.y - r, c.Arch.Centre.y + r, ref keep);
            }
            if (c.Hoop != null)
            {
                float r2 = c.Hoop.Major + c.Hoop.Minor; AddKeep(c.Hoop.Wall, c.Hoop.Centre.x - r2, c.Hoop.Centre.x + r2, c.Hoop.Centre.y - 12f, c.Hoop.Centre.y + 12f, ref keep);
            }
            foreach (CanyonBell b in c.Bells)
            {
                AddKeep(b.Wall, b.C.x - b.Outer - 2f, b.C.x + b.Outer + 2f, b.Y0 - 8f, b.OuterDome + b.Outer, ref keep);
            }
            foreach (CanyonCave cv in c.Caves)
            {
                float R = cv.TunnelR;
                AddKeep(cv.Wall, cv.Mouth.x - R - 4f, cv.Mouth.x + R + 4f, cv.Mouth.y - R - 3f, cv.Mouth.y + R + 4f, ref keep);
            }
            foreach (CanyonSlot s in c.Slots)
            {
                CanyonSlot cs = s;
                if (cs.Kind == CanyonSlotKind.BladderKelp)
                {
                    AddKeep(cs.Wall, cs.At.x - 5f, cs.At.x + 5f, cs.At.y - 4f, cs.At.y + 12f + 3f, ref keep);
                }
            }
            return keep;
        }

        /// <summary>
        /// True when the rectangle, grown by pad, overlaps a non-cave calm zone on the same wall.
        /// The comparisons are strict, so edges that only touch with pad 0 do not count.
        /// </summary>
        private static bool CanyonJutCalm(Canyon c, int wall, float x0, float x1, float y0, float y1, float pad)
        {
            foreach (CanyonCalm calm in c.Calm)
            {
                if (!calm.Cave && calm.Wall == wall && x1 + pad > calm.X0 && x0 - pad < calm.X1 && y1 + pad > calm.Y0 && y0 - pad < calm.Y1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rolls one candidate jut from roll and rejects it if it overlaps calm or keep zones.
        /// score is the smallest MarkGap to any earlier jut on the same wall (float.MaxValue if
        /// there is none), and the candidate passes when score &gt;= gap.
        /// </summary>
        private static bool CanyonJutTry(Canyon c, List<CanyonJutKeep> keep, int wall, bool seat, CanyonJutKind kind, int cell, uint roll, float gap, float small, out CanyonJut j, out float score)
        {
            // Each parameter uses its own roll channel and is rounded by Round16.
            float R(int u, float a, float b) { return FinalAscentGrow.Round16(Mathf.Lerp(a, b, FinalAscentSummitScree.Roll(roll, u))); }
            score = float.MaxValue;
            j = new CanyonJut { Wall = wall, Seat = seat, Seed = FinalAscentSummitScree.Mix(roll, 2u, 0u), TipAt = R(8, -0.55f, 0.55f), Tip = 3.2f, Kind = kind };
            switch (j.Kind)
            {
                case CanyonJutKind.Beak:
                    j.Half = R(2, 5.5f, 9f); j.Reach = R(3, 10f, 14f); j.Thick = R(4, 7f, 10f); j.Rise = R(5, 0.5f, 4f); j.Tilt = R(6, -0.15f, 0.15f); j.Point = R(7, 0.6f, 1f);
                    break;
                case CanyonJutKind.Brow:
                    j.Half = R(2, 9f, 14f); j.Reach = R(3, 7f, 9.5f); j.Thick = R(4, 4.75f, 6.5f); j.Tip = 3.8f; j.Rise = R(5, -4f, -1.5f); j.Tilt = R(6, -0.22f, 0.22f); j.Point = R(7, 0.1f, 0.6f);
                    break;
                case CanyonJutKind.Chin:
                    j.Half = R(2, 6.5f, 10.5f); j.Reach = R(3, 8f, 11f); j.Thick = R(4, 9f, 12f); j.Rise = R(5, -6f, -4f); j.Tilt = R(6, -0.12f, 0.12f); j.Point = R(7, 0.3f, 0.9f);
                    break;
                default:
                    j.Half = seat ? R(2, 9f, 12f) : R(2, 7f, 13f); j.Reach = seat ? R(3, 10.5f, 12.5f) : R(3, 8.5f, 12f); j.Thick = R(4, 5.5f, 7.5f); j.Rise = R(5, -1.5f, 1.5f); j.Tilt = R(6, -0.14f, 0.14f); j.Point = seat ? R(7, 0.2f, 0.7f) : R(7, 0.1f, 0.8f);
                    break;
            }
            // small scales Half and Rise always. Reach and Thick are scaled only for non-seats,
            // with Thick never below 4.5.
            j.Half = FinalAscentGrow.Round16(j.Half * small); j.Reach = seat ? j.Reach : FinalAscentGrow.Round16(j.Reach * small); j.Thick = seat ? j.Thick : FinalAscentGrow.Round16(Mathf.Max(4.5f, j.Thick * small)); j.Rise = FinalAscentGrow.Round16(j.Rise * small);
            // x is kept within ±bound so the jut's half-width stays inside the span; seats get 32
            // less span.
            float bound = (seat ? CanyonJutSpan - 32f : CanyonJutSpan) - j.Half, pu = FinalAscentSummitScree.Roll(roll, 9), pv = FinalAscentSummitScree.Roll(roll, 10);
            if (cell >= 0) // stratified cells decorrelate the axes
            {
                // The cell picks one of 5 columns and one of 3 rows. For cell 3: column 1 puts pu
                // in [0.2, 0.4), and row 0 puts pv in [0, 1/3).
                pu = ((cell * 2) % 5 + pu) / 5f; pv = (cell % 3 + pv) / 3f;
            }
            j.X = FinalAscentGrow.Round16(Mathf.Lerp(-bound, bound, pu));
            // Top is placed at a depth between 30 + High and the smaller of CanyonJutDeep and 112
            // - Low.
            float headroom = 112f - j.Low; j.Top = YOf(Mathf.Lerp(30f + j.High, Mathf.Min(CanyonJutDeep, headroom), pv));
            if (seat) { j.Top = OnGrid(j.Top); }
            float lx = j.X - j.Half, hx = j.X + j.Half, nearTop = j.Top - j.Low, overTop = j.Top + (seat ? 6f : j.High);
            // Rejects a Top above YOf(30) and any overlap with a calm zone padded by 2.
            if (j.Top > YOf(30f) || CanyonJutCalm(c, wall, lx, hx, nearTop, overTop, 2f))
            {
                return false;
            }
            foreach (CanyonJutKeep k2 in keep)
            {
                if (k2.Wall == wall && hx > k2.X0 && lx < k2.X1 && overTop > k2.Y0 && nearTop < k2.Y1)
                {
                    return false;
                }
            }
            CanyonMark mine = new CanyonMark
            {
                Wall = wall,
                U0 = lx,
                U1 = hx,
                D0 = DepthOf(overTop),
                D1 = DepthOf(nearTop)
            };
            foreach (CanyonJut o in c.Juts)
            {
                if (o.Wall == wall)
                {
                    float run = score;
                    CanyonMark pu2 = mine;
                    CanyonMark mark = new CanyonMark
                    {
                        Wall = wall,
                        U0 = o.X - o.Half,
                        U1 = o.X + o.Half,
                        D0 = DepthOf(o.Top + (o.Seat ? 6f : o.High)),
                        D1 = DepthOf(o.Top - o.Low)
                    };
                    score = Mathf.Min(run, MarkGap(pu2, mark));
                }
            }
            return score >= gap;
        }

        /// <summary>
        /// Tries each size factor in CanyonJutSmall in turn, with 160·(1 + f) candidates per
        /// factor. Cells stratify only the first three factors, and the required gap falls from 5
        /// to 2.5 after the first.
        /// </summary>
        private static bool CanyonJutPick(Canyon c, CanyonProbe probe, List<CanyonJutKeep> keep, int wall, bool seat, CanyonJutKind kind, int cell, uint s)
        {
            for (int f = 0; f < CanyonJutSmall.Length; f++)
            {
                List<KeyValuePair<float, CanyonJut>> list = new List<KeyValuePair<float, CanyonJut>>();
                int max = 160 * (1 + f);
                for (int i = 0; i < max; i++)
                {
                    CanyonJut cand;
                    float score;
                    if (CanyonJutTry(c, keep, wall, seat, kind, (f < 3) ? cell : (-1), FinalAscentSummitScree.Mix(s, (uint)(1 + f), (uint)i), (f == 0) ? 5f : 2.5f, CanyonJutSmall[f], out cand, out score))
                    {
                        list.Add(new KeyValuePair<float, CanyonJut>(score, cand));
                    }
                }
                // Tests up to 24 candidates, largest gap first, by repeated max-selection. Ties
                // keep the earlier index. The first one that stands is committed.
                for (int j = 0; j < 24 && list.Count > 0; j++)
                {
                    int top = 0;
                    for (int k = 1; k < list.Count; k++)
                    {
                        top = ((list[k].Key > list[top].Key) ? k : top);
                    }
                    CanyonJut pick = list[top].Value;
                    list.RemoveAt(top);
                    if (CanyonJutStand(c, probe, ref pick))
                    {
                        c.Juts.Add(pick);
                        // Adding the jut to the probe makes later CanyonJutStand checks treat it
                        // as solid.
                        probe.Juts.Add(pick);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Marches inward along the face normal from +16 to -14 in 0.5 steps. It returns the first
        /// offset where the probe is solid, or -14 if none is.
        /// </summary>
        private static float CanyonJutSurface(Canyon c, CanyonProbe probe, int wall, float x, float y)
        {
            CanyonFaceAt(c, wall, x, y, out Vector3 pt, out Vector3 nn);
            for (float d = 16f; d > -14f; d -= 0.5f)
            {
                Vector3 p = pt + nn * d;
                if (CanyonSolid(probe, p.x, p.y, p.z) > 0f)
                {
                    return d;
                }
            }
            return -14f;
        }

        /// <summary>
        /// Checks that the wall under a candidate is even and the space around it is open. It fills
        /// Base, the seat fields and Box, and returns false on failure.
        /// </summary>
        private static bool CanyonJutStand(Canyon c, CanyonProbe probe, ref CanyonJut j)
        {
            float y = j.Top - 0.4f * j.Thick, lo = float.MaxValue, hi = float.MinValue, sum = 0f;
            for (int i = 0; i < 3; i++)
            {
                float q = CanyonJutSurface(c, probe, j.Wall, j.X + 0.5f * (float)(i - 1) * j.Half, y);
                lo = Mathf.Min(lo, q);
                hi = Mathf.Max(hi, q);
                sum += q;
            }
            // Three surface samples across the width, taken 0.4·Thick below Top. A spread over 11
            // rejects the candidate; samples 2, 4 and 9 give spread 7 and Base 5.
            if (hi - lo > 11f)
            {
                return false;
            }
            j.Base = FinalAscentGrow.Round16(Mathf.Clamp(sum / 3f, -5f, 6f));
            if (j.Seat)
            {
                // The seat sits 0.3·TipAt·Half toward the tip, and CanyonJutSeatHold in from the
                // reach.
                float sx = j.X + 0.3f * j.TipAt * j.Half;
                Vector3 pt, nn;
                CanyonFaceAt(c, j.Wall, sx, j.Top, out pt, out nn);
                Vector3 ts = R16v(pt + nn * (j.Base + j.Reach - CanyonJutSeatHold));
                j.SeatAt = new Vector3(ts.x, j.Top, ts.z);
                j.SeatX = ts.x;
                // SeatV is the seat's distance out from the face, measured from Base.
                j.SeatV = CanyonFaceD(c, ts.x, j.Top) - CanyonD(c, ts.x, ts.z) - j.Base;
            }
            for (int k = -1; k <= 1; k++)
            {
                // Three probes: the centre one at the tip position, and the side ones pulled 0.6
                // of the way toward ±0.6·Half.
                float u = Mathf.Lerp(j.X + j.TipAt * j.Half, j.X + 0.6f * (float)k * j.Half, 0.6f * Mathf.Abs(k));
                float cand = (k == 0 ? 0.6f : 0.35f) * j.Reach;
                float vT = j.Top + j.Rise * (cand / j.Reach) + j.Tilt * (u - j.X);
                float off = j.Base;
                int wall = j.Wall;
                bool Open(float yy, float ww)
                {
                    Vector3 pt, nn;
                    CanyonFaceAt(c, wall, u, yy, out pt, out nn);
                    Vector3 p = pt + nn * (off + ww);
                    return CanyonSolid(probe, p.x, p.y, p.z) < -0.3f;
                }
                // Needs open space above and below the predicted top surface and under the
                // underside. The centre probe also needs open space 2.5 past the tip.
                if (!Open(vT - 1.5f, cand) || !Open(vT + 2.5f, cand) || !Open(vT - j.Thick - 2f, cand) || !Open(vT - j.Thick - 5f, cand) || (k == 0 && !Open(vT - 1f, j.Reach + 2.5f)))
                {
                    return false;
                }
            }
            j.Box = CanyonJutBoxOf(c, j);
            return true;
        }

        /// <summary>
        /// Box of ±8.2 horizontally around the seat point, from 7.8 below Top to 7 above it.
        /// </summary>
        private static Bounds CanyonJutDetail(CanyonJut j)
        {
            Vector3 r = new Vector3(8.2f, 0f, 8.2f);
            Bounds result = new Bounds();
            result.SetMinMax(new Vector3(j.SeatAt.x, j.Top - 4.8f - 3f, j.SeatAt.z) - r, new Vector3(j.SeatAt.x, j.Top + 6f + 1f, j.SeatAt.z) + r);
            return result;
        }
    }
}
