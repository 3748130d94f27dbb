using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The shore flat's members its callers use but no other file holds: the canyon's full solid
    /// and its planned features (hoop, chain, bells), the coral rules, the eel plan, the layout
    /// cache per chain place and a few self-tests and prints.
    /// </summary>
    internal static partial class FinalAscentShoreFlat
    {
        // ---------------------------------------------------------------- layout per chain place

        /// <summary>
        /// The shore flat layout of a chain place, built once per place and kept while the same
        /// ChainInstance stands there. Null for a place that is not a flat shore block.
        /// </summary>
        internal static Layout LayoutFor(ChainInstance place)
        {
            if (place == null || !place.Flat || place.Kind != ChainKind.Shore || place.Mod != null) return null;
            KeyValuePair<ChainInstance, Layout> kept;
            if (Kept.TryGetValue(place.Index, out kept) && ReferenceEquals(kept.Key, place)) return kept.Value;
            // The rest island comes with the large flats, as every test layout does (percent >= 400).
            Layout lay = LayoutOf(place.Percent, place.Grow.z, FinalAscentGrow.SaltOf(place, "flat"), place.Percent >= 400);
            Kept[place.Index] = new KeyValuePair<ChainInstance, Layout>(place, lay);
            return lay;
        }

        /// <summary>Forgets every kept layout and the plans built from them; the chain calls this when it clears its instances.</summary>
        internal static void ForgetCached()
        {
            Kept.Clear();
            EelKept.Clear();
        }

        // ---------------------------------------------------------------- canyon solid

        /// <summary>
        /// A probe over the whole canyon: every boulder, spire, bulge, ledge, jut, rope, calm zone
        /// and cave, the arch and the hoop, with no area cull.
        /// </summary>
        internal static CanyonProbe CanyonFullProbe(Canyon c)
        {
            var probe = new CanyonProbe { C = c, Lay = c.Lay };
            probe.Boulders.AddRange(c.Boulders);
            probe.Spires.AddRange(c.Spires);
            probe.Bulges.AddRange(c.Bulges);
            probe.Ledges.AddRange(c.Ledges);
            probe.Juts.AddRange(c.Juts);
            probe.Ropes.AddRange(c.Ropes);
            probe.Calm.AddRange(c.Calm);
            probe.Caves.AddRange(c.Caves);
            probe.Arch = c.Arch != null;
            probe.Hoop = c.Hoop != null;
            return probe;
        }

        /// <summary>
        /// The built tile's solid at a point: positive in rock, negative in water. The canyon rock
        /// where the column is all canyon, the ground field where it is all land, their blend in
        /// between, and the caves carved out of both.
        /// </summary>
        internal static float CanyonSolid(CanyonProbe p, float x, float y, float z)
        {
            if (p.Lay == null && p.F == null)
            {
                // No ground to blend with: the canyon rock alone, its column capped at the lip
                // (as the rope feet measure it).
                Canyon c = p.C;
                var rock = new CanyonCol
                {
                    X = x, Z = z, D = CanyonD(c, x, z), Wall = CanyonWallOf(c, z), Lean = CanyonLeanAt(c, x),
                    Top = c.LipY, Floor = CanyonFloorAt(c, x, z), M = 1f
                };
                return Mathf.Min(CanyonRock(p, ref rock, y, out _), CanyonCaveRho(p, x, y, z));
            }
            CanyonCol col = CanyonColumn(p, x, z);
            return CanyonHoleRho(p, ref col, y, CanyonCaveRho(p, x, y, z));
        }

        /// <summary>A smooth minimum of a and b over k; the canyon's SMin under the name the cave code uses.</summary>
        internal static float SoftMin(float a, float b, float k)
        {
            return SMin(a, b, k);
        }

        // ---------------------------------------------------------------- counts by width

        // guess: one bubble crack per 2200 u² of the canyon floor band (176 long, width less 60), 6 at 100 %.
        internal static int CanyonCracksOf(float floorArea)
        {
            return Mathf.Max(1, Mathf.RoundToInt(floorArea / 2200f));
        }

        // guess: one pillar per 4400 u² of the floor band, 3 at 100 %.
        internal static int CanyonPillarsOf(float floorArea)
        {
            return Mathf.Max(1, Mathf.RoundToInt(floorArea / 4400f));
        }

        /// <summary>The tier a depth falls in: 0 above the first tier's end, 1 above the second's, else 2.</summary>
        internal static int CanyonTierOfDepth(float depth)
        {
            if (depth < CanyonTierTo[0]) return 0;
            if (depth < CanyonTierTo[1]) return 1;
            return 2;
        }

        // ---------------------------------------------------------------- air bells

        /// <summary>
        /// The bell's hollow at q: positive inside the air hollow (a cylinder of the inner radius
        /// from Y0 up to InnerDome, capped by a half sphere), negative outside. bs is the hood's
        /// shell: positive inside the outer hood and outside the hollow.
        /// </summary>
        internal static float CanyonBellRho(CanyonBell b, Vector3 q, out float bs)
        {
            float dx = q.x - b.C.x, dz = q.z - b.C.z;
            float radial = Mathf.Sqrt(dx * dx + dz * dz);
            float air = Mathf.Min(DomeIn(radial, q.y, b.Inner, b.InnerDome), q.y - b.Y0);
            float hood = Mathf.Min(DomeIn(radial, q.y, b.Outer, b.OuterDome), q.y - b.Y0 + 0.5f);
            bs = Mathf.Min(hood, -air);
            return air;
        }

        // Positive inside a capped cylinder of radius r whose cap starts at top.
        private static float DomeIn(float radial, float y, float r, float top)
        {
            if (y <= top) return r - radial;
            float up = y - top;
            return r - Mathf.Sqrt(radial * radial + up * up);
        }

        /// <summary>Where a bell's bubble school rises: under the centre of its rim, 1.5 u below it.</summary>
        internal static Vector3 CanyonBellSchool(CanyonBell b)
        {
            return R16v(new Vector3(b.C.x, b.Y0 - 1.5f, b.C.z) + b.Out * 0.5f);
        }

        /// <summary>
        /// The air bells: hoods perched on the walls in tiers 1 and 2, clear of the other marks,
        /// each holding an air pocket. Four at 100 %, one more per 200 %, so 4 to 6 up to 500 % as the decor
        /// self-test counts them, walls alternating.
        /// </summary>
        private static void CanyonBells(Canyon c, List<CanyonMark> marks)
        {
            int count = 4 + Mathf.Max(0, Mathf.FloorToInt((c.Percent - CanyonFromPercent) / 200f + CanyonWeld));
            int first = FinalAscentSummitScree.Roll(c.Seed, 17) < 0.5f ? 0 : 1;
            int deep = 0;
            for (int i = 0; i < count; i++)
            {
                int wall = (first + i) & 1;
                // The last bell takes the tier the others left empty, so the bells stand in two tiers.
                float from = i == count - 1 && deep == 0 ? CanyonTierFrom[2] : CanyonTierFrom[1] + 4f;
                float to = i == count - 1 && deep == i ? CanyonTierTo[1] - 4f : CanyonTierTo[2] - 12f;
                uint s = FinalAscentSummitScree.Mix(c.Seed, (uint)(60416 + i * 64), (uint)wall);
                float inner = FinalAscentGrow.Round16(Mathf.Lerp(2.2f, 2.8f, FinalAscentSummitScree.Roll(s, 1)));
                float outer = inner + 1.2f;
                Func<int, float, CanyonMark?> build = (k, relax) =>
                {
                    uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                    float u = FinalAscentGrow.Round16(Mathf.Lerp(-80f, 80f, FinalAscentSummitScree.Roll(x, 1)));
                    float d = Mathf.Lerp(from, to, FinalAscentSummitScree.Roll(x, 2));
                    var m = new CanyonMark { Wall = wall, U0 = u - outer - 2f, U1 = u + outer + 2f, D0 = d - 8f, D1 = d + 4f, Kind = CanyonSlotKind.Bell };
                    if (GapTo(m, marks, CanyonSlotKind.RouteLedge, CanyonSlotKind.Wreck, CanyonSlotKind.Arch, CanyonSlotKind.Cave, CanyonSlotKind.Hoop, CanyonSlotKind.Bell) < 12f * relax
                        || GapTo(m, marks, CanyonSlotKind.Rope, CanyonSlotKind.Chain) < 8f * relax) return null;
                    return m;
                };
                CanyonMark chosen;
                if (BestCandidate(c, wall, marks, build, out chosen) < 0) chosen = build(0, 0f).Value;
                marks.Add(chosen);
                float rim = YOf(chosen.D1 - 4f);
                CanyonFaceAt(c, wall, 0.5f * (chosen.U0 + chosen.U1), rim, out Vector3 face, out Vector3 outward);
                // The hood stands half its radius out of the face, so its back stays in the wall.
                Vector3 centre = R16v(face + outward * (0.5f * outer));
                float innerDome = FinalAscentGrow.Round16(rim + 2f);
                var bell = new CanyonBell
                {
                    Wall = wall, C = centre, Out = outward, Inner = inner, Outer = outer, Y0 = rim,
                    InnerDome = innerDome, OuterDome = innerDome + 0.4f,
                    // The pocket floats 1 u over the rim with a radius 0.5 inside the hollow, so a
                    // 4 u column over it reaches past the hollow's top (InnerDome + Inner).
                    Pocket = new Vector4(centre.x, rim + 1f, centre.z, inner - 0.5f),
                    Seed = FinalAscentSummitScree.Mix(s, 2u, 0u),
                };
                c.Bells.Add(bell);
                if (CanyonTierOfDepth(DepthOf(rim)) == 2) deep++;
                AddSlot(c, CanyonSlotKind.Bell, wall, CanyonTierOfDepth(DepthOf(rim)), centre, outward, inner, c.Bells.Count - 1);
            }
        }

        // ---------------------------------------------------------------- hoop

        /// <summary>
        /// The hoop: a ring lying flat, half sunk in a wall, on the same wall as the wreck, placed
        /// clear of the other marks. Out points into the wall, so the ring's front is rock.
        /// </summary>
        private static void CanyonHoopOf(Canyon c, int wall, List<CanyonMark> marks)
        {
            uint s = FinalAscentSummitScree.Mix(c.Seed, 47104u, (uint)wall);
            // guess: major 6 to 8, minor 1.2 to 1.6
            float major = FinalAscentGrow.Round16(Mathf.Lerp(6f, 8f, FinalAscentSummitScree.Roll(s, 1)));
            float minor = FinalAscentGrow.Round16(Mathf.Lerp(1.2f, 1.6f, FinalAscentSummitScree.Roll(s, 2)));
            Func<int, float, CanyonMark?> build = (k, relax) =>
            {
                uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                float u = FinalAscentGrow.Round16(Mathf.Lerp(-CanyonHoopDepthMin, CanyonHoopDepthMin, FinalAscentSummitScree.Roll(x, 1)));
                // The ring's top stays 10 u under the lip, as the decor self-test's hole band wants.
                float d = Mathf.Lerp(Mathf.Max(CanyonTierFrom[0] + 2f, DepthOf(c.LipY - 10f) + minor), CanyonTierTo[1] - 4f, FinalAscentSummitScree.Roll(x, 2));
                var m = new CanyonMark { Wall = wall, U0 = u - major - minor, U1 = u + major + minor, D0 = d - minor - 2f, D1 = d + minor + 2f, Kind = CanyonSlotKind.Hoop };
                if (GapTo(m, marks, CanyonSlotKind.RouteLedge, CanyonSlotKind.Wreck, CanyonSlotKind.Arch, CanyonSlotKind.Cave) < 16f * relax
                    || GapTo(m, marks, CanyonSlotKind.Rope) < 12f * relax) return null;
                return m;
            };
            CanyonMark chosen;
            if (BestCandidate(c, wall, marks, build, out chosen) < 0) chosen = build(0, 0f).Value;
            marks.Add(chosen);
            float y = YOf(0.5f * (chosen.D0 + chosen.D1));
            CanyonFaceAt(c, wall, 0.5f * (chosen.U0 + chosen.U1), y, out Vector3 face, out Vector3 outward);
            c.Hoop = new CanyonArch { Wall = wall, Centre = R16v(face + outward * (0.5f * major)), Out = -outward, Major = major, Minor = minor };
            AddSlot(c, CanyonSlotKind.Hoop, wall, CanyonTierOfDepth(DepthOf(y)), c.Hoop.Centre, outward, major, 0);
        }

        /// <summary>
        /// The open part of the hoop's hole, the half away from the wall: its centre, and in
        /// minor the radius of the free disc there.
        /// </summary>
        internal static Vector3 CanyonHoopOpening(CanyonArch h, out float minor)
        {
            float hole = h.Major - h.Minor;
            minor = 0.5f * hole;
            return h.Centre - h.Out * (0.5f * hole);
        }

        /// <summary>The hoop's measured footprint, the ring and its tube with 1 u to spare.</summary>
        internal static Bounds HoopDetailBox(CanyonArch h)
        {
            float r = h.Major + h.Minor + 1f;
            return new Bounds(h.Centre, new Vector3(2f * r, 2f * (h.Minor + 1f), 2f * r));
        }

        // ---------------------------------------------------------------- anchor chain

        /// <summary>
        /// The anchor chain's plan: a wall spot from the lead-in down to a ring at a seeded depth,
        /// clear of the ledges, the ropes and the features. Its path is laid by CanyonChainPath
        /// once the rock around it is planned.
        /// </summary>
        private static void CanyonChainOf(Canyon c, List<CanyonMark> marks)
        {
            int wall = FinalAscentSummitScree.Roll(c.Seed, 18) < 0.5f ? 0 : 1;
            uint s = FinalAscentSummitScree.Mix(c.Seed, 53248u, (uint)wall);
            // The anchor hangs twice the ring's height under the ring and must stay 16 over the talus.
            float deepest = DepthOf(c.FloorBottom + 16f + 2f * FinalAscentFindKit.AnchorRing.y + 4f);
            float shallowest = Mathf.Min(CanyonTierFrom[1], deepest - 1f);
            Func<int, float, CanyonMark?> build = (k, relax) =>
            {
                uint x = FinalAscentSummitScree.Mix(s, 1u, (uint)k);
                float u = FinalAscentGrow.Round16(Mathf.Lerp(-70f, 70f, FinalAscentSummitScree.Roll(x, 1)));
                float d = Mathf.Lerp(shallowest, deepest, FinalAscentSummitScree.Roll(x, 2));
                var m = new CanyonMark { Wall = wall, U0 = u - 3f, U1 = u + 3f, D0 = 0f, D1 = d + 2f * FinalAscentFindKit.AnchorRing.y, Kind = CanyonSlotKind.Chain };
                if (GapTo(m, marks, CanyonSlotKind.RouteLedge, CanyonSlotKind.Wreck, CanyonSlotKind.Arch, CanyonSlotKind.Cave, CanyonSlotKind.Hoop) < 10f * relax
                    || GapTo(m, marks, CanyonSlotKind.Rope) < 8f * relax) return null;
                return m;
            };
            CanyonMark chosen;
            if (BestCandidate(c, wall, marks, build, out chosen) < 0) chosen = build(0, 0f).Value;
            marks.Add(chosen);
            float depth = FinalAscentGrow.Round16(chosen.D1 - 2f * FinalAscentFindKit.AnchorRing.y);
            float cx = 0.5f * (chosen.U0 + chosen.U1);
            CanyonFaceAt(c, wall, cx, YOf(depth), out Vector3 face, out Vector3 outward);
            // The ring hangs 4 u off the face (guess), so the anchor's arms swing clear.
            Vector3 ring = face + outward * 4f;
            ring.y = YOf(depth);
            c.Chain = new CanyonChain { Wall = wall, X = cx, Depth = depth, Out = outward, Ring = ring };
            AddSlot(c, CanyonSlotKind.Chain, wall, CanyonTierOfDepth(depth), ring, outward, depth, 0);
        }

        /// <summary>
        /// The chain's path: from the lead-in over the lip, down the wall a little off the rock,
        /// to the ring. Points are pushed out of the rock and never more than 4 u apart.
        /// </summary>
        private static void CanyonChainPath(Canyon c)
        {
            CanyonChain ch = c.Chain;
            if (ch == null) return;
            ch.Path.Clear();
            CanyonProbe p = CanyonFullProbe(c);
            var a = new SolidScope { p = p };
            var raw = new List<Vector3>();
            CanyonFaceAt(c, ch.Wall, ch.X, c.LipY, out Vector3 lip, out Vector3 lipOut);
            // The start lies on the land, 2 u back from the lip's edge and 0.5 u over the ground.
            raw.Add(StepClear(lip - lipOut * 2f + Vector3.up * 0.5f, Vector3.up, 0.3f, ref a));
            for (float y = c.LipY - 1f; y > ch.Ring.y + 1f; y -= 3f)
            {
                CanyonFaceAt(c, ch.Wall, ch.X, y, out Vector3 face, out Vector3 outward);
                // The chain sags toward the ring: 1.2 u off the face at the top, the ring's own
                // offset at the bottom.
                float t = Mathf.InverseLerp(c.LipY, ch.Ring.y, y);
                Vector3 q = face + outward * Mathf.Lerp(1.2f, 4f, t);
                raw.Add(StepClear(q, outward, 0.3f, ref a));
            }
            raw.Add(ch.Ring);
            for (int i = 0; i < raw.Count; i++)
            {
                if (i > 0)
                {
                    Vector3 from = raw[i - 1], to = raw[i];
                    int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / 3.5f);
                    for (int k = 1; k < steps; k++) ch.Path.Add(R16v(Vector3.Lerp(from, to, k / (float)steps)));
                }
                ch.Path.Add(R16v(raw[i]));
            }
        }

        // ---------------------------------------------------------------- juts

        /// <summary>Whether q stands on a seat jut's top, within pad of its seat in plan and 1.5 u over its top.</summary>
        internal static bool CanyonOnJutSeat(Canyon c, Vector3 q, float pad)
        {
            foreach (CanyonJut j in c.Juts)
            {
                if (!j.Seat) continue;
                float dx = q.x - j.SeatAt.x, dz = q.z - j.SeatAt.z;
                if (dx * dx + dz * dz < pad * pad && q.y > j.Top - 1f && q.y < j.Top + 1.5f + pad) return true;
            }
            return false;
        }

        /// <summary>The juts' seats on the built mesh: a ray down onto every seat finds its top within 0.6 u.</summary>
        private static void CanyonJutMeshTest(Action<string, bool, string> check, string tag, Canyon cy, CanyonPiece[] pieces, Dictionary<long, List<Vector2Int>> tg)
        {
            int seats = 0, off = 0;
            string first = null;
            foreach (CanyonJut j in cy.Juts)
            {
                if (!j.Seat) continue;
                seats++;
                float down = CanyonRay(pieces, tg, j.SeatAt.x, j.Top + 1.5f, j.SeatAt.z, false);
                if (float.IsNaN(down) || Mathf.Abs(down - j.Top) > 0.6f)
                {
                    off++;
                    first = first ?? string.Format(CultureInfo.InvariantCulture, "jut at {0}: {1}", FinalAscentBuilder.Fmt(j.SeatAt),
                        float.IsNaN(down) ? "no mesh" : (down - j.Top).ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
            check(tag + "jut seats on the mesh (a ray down finds each seat top within 0.6 u)", off == 0,
                first ?? string.Format(CultureInfo.InvariantCulture, "{0} seat(s)", seats));
        }

        /// <summary>The jut plan over a range of sizes: count within CanyonJutsOf, seats found, boxes holding their seats, the same plan twice.</summary>
        private static void CanyonJutsSelfTest(Action<string, bool, string> check)
        {
            bool counts = true, seats = true, boxes = true, same = true;
            string worst = null;
            foreach (int percent in new[] { 100, 200, 300, 500 })
            {
                Canyon a = CanyonTestLayout(percent, 0xC0FFEEu + (uint)percent)?.Canyon;
                Canyon b = CanyonTestLayout(percent, 0xC0FFEEu + (uint)percent)?.Canyon;
                if (a == null || b == null) continue;
                int seated = 0;
                int[] perWall = new int[2];
                foreach (CanyonJut j in a.Juts)
                {
                    seated += j.Seat ? 1 : 0;
                    perWall[j.Wall]++;
                    if (j.Seat && !j.Box.Contains(j.SeatAt)) { boxes = false; worst = worst ?? "p" + percent + " seat outside its box"; }
                }
                for (int w = 0; w < 2; w++)
                    if (perWall[w] > CanyonJutsOf(percent)) { counts = false; worst = worst ?? "p" + percent + " wall " + w + ": " + perWall[w] + " juts"; }
                if (seated == 0) { seats = false; worst = worst ?? "p" + percent + " no seat"; }
                same &= a.Juts.Count == b.Juts.Count;
                for (int i = 0; same && i < a.Juts.Count; i++) same &= a.Juts[i].SeatAt == b.Juts[i].SeatAt && a.Juts[i].Top == b.Juts[i].Top;
            }
            check("canyon juts: count within plan, seats found, seats in their boxes, same plan twice", counts && seats && boxes && same, worst);
        }

        /// <summary>The slot plan over a range of sizes: kinds and tiers in range, finite spots, the same slots twice.</summary>
        private static void CanyonSlotSelfTest(Action<string, bool, string> check)
        {
            bool ok = true, same = true;
            string worst = null;
            int kinds = Enum.GetValues(typeof(CanyonSlotKind)).Length;
            foreach (int percent in new[] { 100, 200, 300, 500 })
            {
                Canyon a = CanyonTestLayout(percent, 0xBEEFu + (uint)percent)?.Canyon;
                Canyon b = CanyonTestLayout(percent, 0xBEEFu + (uint)percent)?.Canyon;
                if (a == null || b == null) continue;
                foreach (CanyonSlot s in a.Slots)
                {
                    bool fine = (int)s.Kind >= 0 && (int)s.Kind < kinds && s.Tier >= 0 && s.Tier <= 3 && s.Wall >= -1 && s.Wall <= 1
                        && !float.IsNaN(s.At.x) && !float.IsNaN(s.At.y) && !float.IsNaN(s.At.z) && !float.IsInfinity(s.At.y);
                    if (!fine) { ok = false; worst = worst ?? string.Format(CultureInfo.InvariantCulture, "p{0} {1} at {2}", percent, s.Kind, FinalAscentBuilder.Fmt(s.At)); }
                }
                same &= a.Slots.Count == b.Slots.Count;
                for (int i = 0; same && i < a.Slots.Count; i++) same &= a.Slots[i].At == b.Slots[i].At && a.Slots[i].Seed == b.Slots[i].Seed;
            }
            check("canyon slots: kinds, walls and tiers in range, spots finite, the same plan twice", ok && same, worst);
        }

        /// <summary>Adds a keep-out box on a wall (x along the wall, y up) that juts must stay out of.</summary>
        private static void AddKeep(int wall, float x0, float x1, float y0, float y1, ref List<CanyonJutKeep> keep)
        {
            keep.Add(new CanyonJutKeep { Wall = wall, X0 = x0, X1 = x1, Y0 = y0, Y1 = y1 });
        }

        // ---------------------------------------------------------------- decor checks and grid

        /// <summary>Clears the verdict when any spot of the list comes within 3 u (plus its radius for discs) of the canyon.</summary>
        private static void DecorOffCanyon(List<FloorSpot> list, bool disc, Canyon canyon, ref bool decor)
        {
            if (canyon == null || list == null) return;
            var a = new DecorCanyon { c = canyon };
            var b = new DecorVerdict { decor = decor };
            CheckSpots(list, disc, ref b, ref a);
            decor = b.decor;
        }

        /// <summary>Files a decor record (x, z, keep radius, top) under every 32-unit cell its keep square overlaps.</summary>
        private static void DecorGridAdd(Dictionary<long, List<Vector4>> grid, float x, float z, float keep, float top)
        {
            var scope = new DecorGridScope { grid = grid };
            AddDecor(x, z, keep, top, ref scope);
        }

        // ---------------------------------------------------------------- sizes

        /// <summary>How the floor's counts grow with the flat: 1 at 100 % and below (the wreck self-test wants 6 pieces at 50 %), 5 at 500 %.</summary>
        internal static float SizeScale(int percent)
        {
            return Mathf.Max(1f, percent / 100f);
        }

        /// <summary>Whether a wreck part is a whole hull with its own children (the front and back halves).</summary>
        internal static bool WreckWhole(int part)
        {
            return part == 0 || part == 1;
        }

        // ---------------------------------------------------------------- corals

        /// <summary>The stony, massive corals (brain and table): they bear weight and keep their full radius clear.</summary>
        internal static bool CoralMassive(CoralKind kind)
        {
            return kind == CoralKind.Brain || kind == CoralKind.Table;
        }

        /// <summary>Scenery pieces (anemones and sea stars): no collider, dressed in the patch's colour, never on a base.</summary>
        internal static bool CoralScenery(CoralKind kind)
        {
            return kind == CoralKind.Anemone || kind == CoralKind.Star;
        }

        /// <summary>
        /// The coral kit's variant count for a kind. The scenery kinds have no meshes of their
        /// own in the kit, whose Index clamps them onto its last kind, so they count that kind's
        /// variants.
        /// </summary>
        internal static int CoralVariants(CoralKind kind)
        {
            int k = Mathf.Clamp((int)kind, 0, FinalAscentCoralKit.VariantsOf.Length - 1);
            return FinalAscentCoralKit.VariantsOf[k];
        }

        /// <summary>The sideways lean of a unit-high piece tilted by tilt degrees.</summary>
        internal static float CoralTheta(CoralKind kind, int tilt)
        {
            // Fans stand on edge, so their lean grows only half as fast (guess).
            float lean = Mathf.Tan(Mathf.Clamp(tilt, 0, 80) * Mathf.Deg2Rad);
            return kind == CoralKind.Fan ? 0.5f * lean : lean;
        }

        /// <summary>The top of a placed piece: its foot plus its unit height scaled.</summary>
        internal static float CoralPieceTop(CoralPiece p)
        {
            return p.Y + p.Scale * Mathf.Cos(Mathf.Clamp(p.Tilt, 0, 80) * Mathf.Deg2Rad);
        }

        /// <summary>How far a placed piece reaches from its spot's centre: its distance plus its rim and lean.</summary>
        internal static float CoralPieceReach(CoralPiece p, FloorSpot s)
        {
            float dx = p.X - s.X, dz = p.Z - s.Z;
            float rim = CoralScenery(p.Kind) ? 0.5f * p.Scale : FinalAscentCoralKit.Radius(p.Kind, p.Variant) * p.Scale;
            return Mathf.Sqrt(dx * dx + dz * dz) + rim + p.Scale * CoralTheta(p.Kind, p.Tilt);
        }

        /// <summary>Whether a solid piece is small enough to use its coarse mesh near the eye (guess: rim under 0.6 u).</summary>
        internal static bool CoralNearCoarse(CoralPiece p)
        {
            if (CoralScenery(p.Kind)) return true;
            return FinalAscentCoralKit.Radius(p.Kind, p.Variant) * p.Scale < 0.6f;
        }

        /// <summary>A coral patch's theme from a roll (guess: branching 35 %, massive 25 %, fans 20 %, mixed 20 %).</summary>
        internal static CoralTheme CoralThemeOf(float roll)
        {
            if (roll < 0.35f) return CoralTheme.Branch;
            if (roll < 0.6f) return CoralTheme.Massive;
            if (roll < 0.8f) return CoralTheme.Fans;
            return CoralTheme.Mixed;
        }

        /// <summary>How many coral heads stand in reefs rather than loose.</summary>
        internal static int ReefHeadCount(Layout lay)
        {
            int count = 0;
            foreach (CoralReef reef in lay.Reefs) count += reef.Heads;
            return Mathf.Min(count, lay.Corals.Count);
        }

        /// <summary>
        /// The loose coral heads on the open floor: want small heads of 3.5 to 6 u, then large
        /// ones of 7 to 10 u (sizes guess), each on open floor clear of everything placed.
        /// </summary>
        private static void CoralsOf(Layout lay, uint seed, int want, int large)
        {
            int goal = want + large;
            for (int i = 0; i < goal * 300 && lay.Corals.Count < goal; i++)
            {
                uint roll = FinalAscentSummitScree.Mix(seed, 4u, (uint)i);
                Vector2 anchor = FloorPoint(lay, roll);
                bool big = lay.Corals.Count >= want;
                float radius = FinalAscentGrow.Round16(big
                    ? Mathf.Lerp(7f, 10f, FinalAscentSummitScree.Roll(roll, 5))
                    : Mathf.Lerp(3.5f, 6f, FinalAscentSummitScree.Roll(roll, 5)));
                if (Mathf.Abs(anchor.x) > 130f || !FloorOpen(lay, anchor.x, anchor.y, 0.5f * radius, 1.8f) || !FloorClear(lay, anchor.x, anchor.y, radius, true))
                {
                    continue;
                }
                lay.Corals.Add(new FloorSpot { X = anchor.x, Z = anchor.y, R = radius, Seed = FinalAscentSummitScree.Mix(roll, 65u, 0u) });
                lay.FloorDiscs.Add(new Vector3(anchor.x, anchor.y, radius));
            }
        }

        // ---------------------------------------------------------------- dive caves

        /// <summary>A cave's funnel at (x, z): how far the ground dips toward its hole, CaveFunnelDepth at the door, none past its wobbling rim.</summary>
        internal static float CaveFunnel(Cave c, float x, float z)
        {
            float dx = x - c.X, dz = z - c.Z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            float angle = Mathf.Atan2(dz, dx);
            // The rim wobbles by up to CaveFunnelWobble of the radius: 5.5 reaches at most 6.71.
            float rim = CaveFunnelR * (1f + CaveFunnelWobble * (0.5f + 0.5f * FinalAscentExitLip.Signed(2f * Mathf.Cos(angle), 2f * Mathf.Sin(angle), c.Seed)));
            if (d >= rim) return 0f;
            float k = FinalAscentExitLip.Smooth(1f - d / rim);
            float bumps = 1f + CaveFunnelBumps * FinalAscentExitLip.Signed(x / 1.7f, z / 1.7f, c.Seed ^ 911u) * (1f - k);
            return CaveFunnelDepth * k * bumps;
        }

        /// <summary>The cave doors of a chain place in world space, empty off a shore flat.</summary>
        internal static IReadOnlyList<Vector3> CaveMouths(int place)
        {
            var mouths = new List<Vector3>();
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place)) return mouths;
            ChainInstance at = FinalAscentChain.Instances[place];
            Layout lay = LayoutFor(at);
            if (lay == null) return mouths;
            foreach (Cave cave in lay.Caves) mouths.Add(at.Offset + new Vector3(cave.X, cave.Ground, cave.Z));
            if (lay.Canyon != null)
            {
                foreach (CanyonCave cave in lay.Canyon.Caves) mouths.Add(at.Offset + cave.Mouth);
            }
            return mouths;
        }

        /// <summary>Whether a world point is inside a dive cave (a flat cave or a canyon cave's box) on any shore flat place.</summary>
        internal static bool InDiveCave(Vector3 world)
        {
            if (!FinalAscentBuilder.ChainBuild) return false;
            var chain = FinalAscentChain.Instances;
            for (int i = 0; i < chain.Count; i++)
            {
                if (!FinalAscentChain.ShoreFlatAt(i)) continue;
                Layout lay = LayoutFor(chain[i]);
                if (lay == null) continue;
                Vector3 q = world - chain[i].Offset;
                foreach (Cave cave in lay.Caves)
                {
                    // Only below the cave's roof: the box also holds the funnel above its door.
                    if (InBox(cave.Min, cave.Max, q) && q.y < cave.Roof) return true;
                }
                if (lay.Canyon == null) continue;
                foreach (CanyonCave cave in lay.Canyon.Caves)
                {
                    if (InBox(cave.Min, cave.Max, q) && CanyonD(lay.Canyon, q.x, q.z) > 0f) return true;
                }
            }
            return false;
        }

        private static bool InBox(Vector3 min, Vector3 max, Vector3 q)
        {
            return q.x >= min.x && q.x <= max.x && q.y >= min.y && q.y <= max.y && q.z >= min.z && q.z <= max.z;
        }

        /// <summary>Whether a place's cave of this index holds a pearl.</summary>
        internal static bool CavePearlAt(int place, int cave)
        {
            if (place < 0 || place >= FinalAscentChain.Instances.Count) return false;
            Layout lay = LayoutFor(FinalAscentChain.Instances[place]);
            return lay != null && cave >= 0 && cave < lay.Caves.Count && lay.Caves[cave].PearlRoll;
        }

        /// <summary>One line on a layout's dive caves: count, rooms, air pockets, bags and pearls.</summary>
        internal static string CaveSummary(Layout lay)
        {
            if (lay == null) return "no caves";
            int rooms = 0, pockets = 0, bags = 0, pearls = 0;
            foreach (Cave cave in lay.Caves)
            {
                rooms += cave.Rooms.Count;
                pockets += cave.Pockets.Count;
                bags += cave.Bags.Count;
                pearls += cave.PearlRoll ? 1 : 0;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} dive cave(s), {1} room(s), {2} air pocket(s), {3} bag(s), {4} pearl(s)",
                lay.Caves.Count, rooms, pockets, bags, pearls);
        }

        /// <summary>Adds the dive caves to a layout print: each cave's spot, ground, roof, rooms and pearl.</summary>
        private static void PrintCaves(Layout lay, List<object> parts)
        {
            parts.Add(lay.Caves.Count);
            foreach (Cave cave in lay.Caves)
            {
                parts.Add(cave.X);
                parts.Add(cave.Z);
                parts.Add(cave.Ground);
                parts.Add(cave.Roof);
                parts.Add(cave.Rooms.Count);
                parts.Add(cave.Pockets.Count);
                parts.Add(cave.PearlRoll);
            }
        }

        /// <summary>The dive caves over a range of sizes: rooms present, boxes holding their door, the same caves twice.</summary>
        internal static void CaveSelfTest(Action<string, bool, string> check)
        {
            bool rooms = true, boxes = true, same = true;
            string worst = null;
            foreach (int percent in new[] { 100, 200, 300, 500 })
            {
                Layout a = LayoutOf(percent, 0f, 0xCA7Eu + (uint)percent, percent >= 400);
                Layout b = LayoutOf(percent, 0f, 0xCA7Eu + (uint)percent, percent >= 400);
                foreach (Cave cave in a.Caves)
                {
                    if (cave.Rooms.Count == 0) { rooms = false; worst = worst ?? "p" + percent + " cave without rooms"; }
                    if (cave.X < cave.Min.x || cave.X > cave.Max.x || cave.Z < cave.Min.z || cave.Z > cave.Max.z) { boxes = false; worst = worst ?? "p" + percent + " door outside the cave box"; }
                }
                same &= a.Caves.Count == b.Caves.Count;
                for (int i = 0; same && i < a.Caves.Count; i++) same &= a.Caves[i].X == b.Caves[i].X && a.Caves[i].Z == b.Caves[i].Z && a.Caves[i].PearlRoll == b.Caves[i].PearlRoll;
            }
            check("dive caves: rooms present, doors inside their boxes, the same caves twice", rooms && boxes && same, worst);
        }

        /// <summary>The island dressing over a range of sizes: the summary reads and the layout is the same twice.</summary>
        internal static void DressSelfTest(Action<string, bool, string> check)
        {
            bool same = true, reads = true;
            string worst = null;
            foreach (int percent in new[] { 100, 300, 500 })
            {
                Layout a = LayoutOf(percent, 0f, 0xD2E55u + (uint)percent, percent >= 400);
                Layout b = LayoutOf(percent, 0f, 0xD2E55u + (uint)percent, percent >= 400);
                string sa = DressSummary(a), sb = DressSummary(b);
                if (string.IsNullOrEmpty(sa)) { reads = false; worst = worst ?? "p" + percent + " empty summary"; }
                if (sa != sb) { same = false; worst = worst ?? "p" + percent + " differs: " + sa + " / " + sb; }
            }
            check("island dressing: summary present, same dressing twice", same && reads, worst);
        }

        // ---------------------------------------------------------------- eels

        /// <summary>The eel plan of a chain place, kept while its layout stays the same; empty off a shore flat.</summary>
        internal static List<EelGroup> EelPlan(int place)
        {
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place)) return NoEels;
            Layout lay = LayoutFor(FinalAscentChain.Instances[place]);
            if (lay == null) return NoEels;
            KeyValuePair<Layout, List<EelGroup>> kept;
            if (EelKept.TryGetValue(place, out kept) && ReferenceEquals(kept.Key, lay)) return kept.Value;
            List<EelGroup> plan = EelsOf(lay);
            EelKept[place] = new KeyValuePair<Layout, List<EelGroup>>(lay, plan);
            return plan;
        }

        /// <summary>
        /// The eel groups: in the ruins (home 0) and under the overhangs at island feet (home 1),
        /// 2 to 4 eels each, never within 6 u of the canyon. About one group per 25 % of size (guess).
        /// </summary>
        internal static List<EelGroup> EelsOf(Layout lay)
        {
            var plan = new List<EelGroup>();
            uint seed = lay.Seed ^ 60331u;
            int want = Mathf.Max(1, Mathf.RoundToInt(4f * lay.Percent / 100f));
            var homes = new List<Vector4>();
            foreach (FloorSpot r in lay.Ruins) homes.Add(new Vector4(r.X, r.Z, 0.6f * r.R, 0f));
            foreach (Island one in lay.Islands) homes.Add(new Vector4(one.X, one.Z, one.Radius, 1f));
            for (int i = 0; i < homes.Count && plan.Count < want; i++)
            {
                int pick = (int)(FinalAscentSummitScree.Mix(seed, 7u, (uint)i) % (uint)homes.Count);
                Vector4 h = homes[pick];
                uint gs = FinalAscentSummitScree.Mix(seed, 11u, (uint)i);
                float angle = 2f * Mathf.PI * FinalAscentSummitScree.Roll(gs, 1);
                var at = new Vector2(h.x + Mathf.Cos(angle) * h.z, h.y + Mathf.Sin(angle) * h.z);
                // Eels keep 6 u back from the canyon's edge, on the flat's side (CanyonD is positive there).
                if (lay.Canyon != null && CanyonD(lay.Canyon, at.x, at.y) < 8f) continue;
                int count = 2 + Mathf.FloorToInt(3f * FinalAscentSummitScree.Roll(gs, 2) * 0.999f);
                var g = new EelGroup
                {
                    Slot = plan.Count, Seed = gs, Home = (int)h.w, X = at.x, Z = at.y, Y = Height(lay, at.x, at.y),
                    Reach = 2.5f, Count = count,
                    PX = new float[count], PY = new float[count], PZ = new float[count], FX = new float[count], FZ = new float[count],
                    Tilt = new float[count], Length = new float[count], Phase = new float[count],
                };
                bool clear = true;
                for (int k = 0; k < count; k++)
                {
                    uint es = FinalAscentSummitScree.Mix(gs, 3u, (uint)k);
                    float a = 2f * Mathf.PI * FinalAscentSummitScree.Roll(es, 1);
                    float r = 1.6f * FinalAscentSummitScree.Roll(es, 2);
                    g.PX[k] = at.x + Mathf.Cos(a) * r;
                    g.PZ[k] = at.y + Mathf.Sin(a) * r;
                    g.PY[k] = Height(lay, g.PX[k], g.PZ[k]) + 0.15f;
                    // Each eel faces away from its home's centre, out of its hole.
                    var face = new Vector2(g.PX[k] - h.x, g.PZ[k] - h.y);
                    face = face.sqrMagnitude > 1e-4f ? face.normalized : new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    g.FX[k] = face.x;
                    g.FZ[k] = face.y;
                    g.Tilt[k] = Mathf.Lerp(0.2f, 0.6f, FinalAscentSummitScree.Roll(es, 3));
                    g.Length[k] = Mathf.Lerp(0.9f, 1.5f, FinalAscentSummitScree.Roll(es, 4));
                    g.Phase[k] = 2f * Mathf.PI * FinalAscentSummitScree.Roll(es, 5);
                    if (lay.Canyon != null && CanyonD(lay.Canyon, g.PX[k], g.PZ[k]) < 6f) clear = false;
                }
                if (!clear) continue;
                g.Spark = 6f + 6f * FinalAscentSummitScree.Roll(gs, 6);
                plan.Add(g);
            }
            return plan;
        }

        /// <summary>One end of eel k in place space: end +1 its head, −1 its tail, half its length from its middle along its heading and tilt.</summary>
        internal static Vector3 EelPoint(EelGroup g, int k, float end)
        {
            float half = 0.5f * g.Length[k] * end;
            float cp = Mathf.Cos(g.Tilt[k]);
            return new Vector3(g.PX[k] + g.FX[k] * cp * half, g.PY[k] + Mathf.Sin(g.Tilt[k]) * half, g.PZ[k] + g.FZ[k] * cp * half);
        }
    }
}
