using System;
using System.Collections.Generic;
using System.Globalization;
using PEAKLib.Items;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueFinalAscent {
    internal static partial class FinalAscentGrow {
        /// <summary>The rest-link self test: one line per check, "ok" or "FAIL", with
        /// what was measured where it helps.</summary>
        internal static List<string> RestLinkSelfTest() {
        // Box(dr,dt,du,low,top): the eight corners of a du-wide block and a 5x5 grid
        // over its top.
        List<Vector3> Box(float dr, float dt, float du, float low, float top) {
            // Half of du, so the corners span exactly du across. Bit 0 of i picks the x side, bit
            // 1 low or top, bit 2 the z side. With the 25-point top grid, each box has 33
            // vertices.
            const float ox = 0.5f;
            List<Vector3> vs = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                vs.Add(new Vector3(dr + ((i & 1) != 0 ? ox : -ox) * du, (i & 2) != 0 ? top : low,
                    dt + ((i & 4) != 0 ? ox : -ox) * du));
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                    vs.Add(new Vector3(dr - ox * du + du * i / 4f, top, dt - ox * du + du * j / 4f));
            return vs;
        }
        List<string> lines = new List<string>();
        // Each line reads "ok" or "FAIL", then the check's name, then " -> " and the measured
        // value when there is one.
        void Check(string what, bool ok, string got) { lines.Add((ok ? "ok   " : "FAIL ") + what + (got != null ? " -> " + got : "")); }
        const float eps = 0.0001f;
        CultureInfo inv = CultureInfo.InvariantCulture;
        RestIsland isle = new RestIsland { X = 0f, Z = 0f, Top = 20f, Radius = 14f, Seed = 7u };
        RestLinkRule rule = new RestLinkRule {
            Clear = ClampOpenMin, Reach = 53.5f, Floor = 12f, MinSpan = 6f, MaxSpan = 30f,
            SagShare = 0.1f, SagMin = 0.6f, SagMax = 3f, Rise = 10f,
        };
        // The unit vector 20 degrees off +x. Anchor 4 sits at ClampOpenMax on that bearing, beside
        // the east anchor.
        float hx = Mathf.Cos(20f * Mathf.Deg2Rad), hz = Mathf.Sin(20f * Mathf.Deg2Rad);
        List<RestLinkAnchor> anchors = new List<RestLinkAnchor> {
            Anchor(0, -22f, 5f, 18f, 3f, 2f),                             // inside the pause area
            Anchor(1, 36f, 0f, 17f, 3f, 2f),                              // east
            Anchor(2, 0f, 60f, 18f, 3f, 2f),                              // too far
            Anchor(3, -36f, 0f, 10f, 3f, 2f),                             // under the floor
            Anchor(4, ClampOpenMax * hx, ClampOpenMax * hz, 17f, 3f, 2f), // east's neighbour
            Anchor(5, 0f, -40f, 17f, 3f, 2f),
            Anchor(6, 0f, -30f, 40f, 2.5f, 2f),
            Anchor(7, 0f, TongueShellMost, 22f, 3f, 2f),                  // north
            Anchor(8, -30f, -30f, 18f, 3f, 0.5f),                         // too thin
        };
        RestLinkTally tally = new RestLinkTally();
        List<RestLink> links = RestLinkPick(isle, anchors, rule, tally);
        List<int> picked = new List<int>();
        foreach (RestLink l in links) picked.Add(l.Anchor);
        picked.Sort();
        // ^ binds tighter than &&, so this asks for exactly one of anchors 1 and 4. Both are valid
        // and sit close enough that only one may be kept.
        Check("rest links: pause area, far, low, thin, steep, blocked and crowded anchors refused; east (or its neighbour) and north chosen",
            links.Count == 2 && picked.Contains(7) && picked.Contains(1) ^ picked.Contains(4) && tally.Inside == 1 && tally.Far == 1 && tally.Low == 1
            && tally.Thin == 1 && tally.Steep == 1 && tally.Blocked == 1 && tally.Crowded == 1,
            string.Join(",", picked) + " | " + tally);

        // 'rest links: both ends on their surfaces, the curve clear of the floor and of
        // the island' — chord-sample against the same shape the grow drew.
        bool onSurfaces = true, overFloor = true;
        float lowest = float.MaxValue;
        foreach (RestLink l in links) {
            RestLinkAnchor a = anchors[l.Anchor];
            float planR = Mathf.Sqrt(l.From.x * l.From.x + l.From.z * l.From.z);
            float fromY = Round16(RestSurface(isle, l.From.x, l.From.z) + rule.Lift);
            onSurfaces &= Mathf.Abs(l.From.y - fromY) < eps
                && planR > 0.82f * isle.Radius - rule.Inset - AlpineColourJitter
                && planR < 1.18f * isle.Radius + rule.Inset + AlpineColourJitter
                && Mathf.Abs(l.To.y - Round16(a.Top + rule.Lift)) < eps
                && RestLinkRimLift(isle, l.From, l.Mid, l.To, rule) <= 0f
                && l.FromUp.y > 0.9f;
            // Hang must equal -2 x Sag, and sag and span must both lie within the rule.
            onSurfaces &= Mathf.Abs(l.Hang + 2f * l.Sag) < eps && l.Sag >= rule.SagMin - eps
                && l.Span >= rule.MinSpan && l.Span <= rule.MaxSpan;
            // 33 samples, from t = 0 to t = 1 inclusive.
            for (int i = 0; i <= 32; i++) {
                float vy = RestLinkPoint(l.From, l.Mid, l.To, i / 32f).y;
                lowest = Mathf.Min(lowest, vy);
                overFloor &= vy >= rule.Floor - HullTeeReach;
            }
        }
        Check("rest links: island end on the laid surface up to the flank's lip, far end over the anchor top, sag and span in the rule, the curve over the island surface", onSurfaces, null);
        Check("rest links: the whole curve stays over the floor", overFloor && links.Count > 0, lowest.ToString("F2", inv));

        // A curve sagging into the island's top needs its end lifted past the sample
        // step; one over it needs none.
        float cutOn = RestLinkRimLift(isle, new Vector3(0f, 20.5f, 0f), new Vector3(15f, 16.5f, 0f), new Vector3(30f, 20.5f, 0f), rule);
        float cutOver = RestLinkRimLift(isle, new Vector3(0f, 23.5f, 0f), new Vector3(15f, 19.5f, 0f), new Vector3(30f, 23.5f, 0f), rule);
        Check("rest links: a curve sagging into the island top needs its end lifted, one over it none",
            cutOn > 0.2f && cutOver == 0f, string.Format(inv, "cut {0:0.00}", cutOn));

        // The choice survives the anchors' order being reversed.
        List<RestLinkAnchor> shuffled = new List<RestLinkAnchor>(anchors);
        shuffled.Reverse();
        List<RestLink> again = RestLinkPick(isle, shuffled, rule, new RestLinkTally());
        bool sameOrder = again.Count == links.Count;
        // Exact equality: reversing the input must give bit-identical links in the same order.
        for (int i = 0; sameOrder && i < links.Count; i++)
            sameOrder = again[i].Anchor == links[i].Anchor && again[i].From == links[i].From && again[i].To == links[i].To && again[i].Hang == links[i].Hang;
        Check("rest links: the choice ignores the anchors' order", sameOrder, null);

        // 'at most three well-anchored links per rest'.
        List<RestLinkAnchor> many = new List<RestLinkAnchor> {
            Anchor(0, AlpineFlankFoot, 0f, 18f, 3f, 2f), Anchor(1, 0f, AlpineFlankFoot, 18f, 3f, 2f),
            Anchor(2, -34f, 0f, 18f, 3f, 2f), Anchor(3, 0f, -34f, 18f, 3f, 2f),
        };
        // All four anchors are eligible, so getting exactly three shows the per-rest cap.
        List<RestLink> some = RestLinkPick(isle, many, rule, new RestLinkTally());
        Check("rest links: at most three per rest", some.Count == 3, some.Count.ToString(inv));

        // The Caldera rule: the floor over the high tide plus a body, under the island
        // top, chains up to 45 m.
        RestIsland caldera = new RestIsland {
            X = 0f, Z = 0f, Top = Round16(CalderaLowTide + CalderaRestAbove(10f)),
            Foot = CalderaLowTide - 12f, Radius = 14f, Seed = 3u,
        };
        RestLinkRule cRule = RestLinkRuleOf(ChainKind.Caldera, caldera, 25.5f, 10f);
        Check("rest links Caldera rule: floor over the high tide plus 0.3 of the heat and a body, under the island top, chains up to 45 m, reach inside the eruption hush",
            cRule.Floor >= CalderaHighTide + 3f + cRule.Body - AlpineColourJitter && cRule.Floor < caldera.Top - 1f && cRule.MaxSpan >= 45f
            && cRule.Reach <= 70.5f && cRule.Clear > 25.5f,
            string.Format(inv, "floor {0:0.00} top {1:0.00}", cRule.Floor, caldera.Top));

        // The Gloomwood rule: a hanging scout's head clears the sleep field's top and
        // the floor stays under the island top.
        RestIsland gloomIsle = new RestIsland {
            X = 0f, Z = 0f, Top = Round16(790f), Radius = GloomRestRadius, Seed = 3u,
        };
        RestLinkRule gRule = RestLinkRuleOf(ChainKind.Gloom, gloomIsle, 29f, 10f);
        Check("rest links Gloom rule: a hanging scout's head clears the sleep field top, floor under the island top, vines up to 50 m",
            gRule.Floor - RestOasisCapyLeast >= 784f && gRule.Floor < gloomIsle.Top && gRule.MaxSpan >= 50f,
            string.Format(inv, "floor {0:0.00} top {1:0.00}", gRule.Floor, gloomIsle.Top));

        // RestLinkCap reads a pillar 40 m out: its landing, top, footprint and bottom.
        RestLinkAnchor cap;
        // The box spans 37 to 43 m. Cap.Half near 4.25 is the half-diagonal of its 6 m square (3 x
        // 1.414 = 4.24), and R is half its side.
        bool fit = RestLinkCap(Box(40f, 0f, 6f, 0f, 18f), 0f, 0f, out cap);
        Check("rest links: an anchor's landing lies a step inside its top's near edge, at the top; footprint and bottom from all vertices",
            fit && cap.X == ClampOpenMax && cap.Z == 0f && cap.Top == 18f && cap.Pull == 0f
            && Mathf.Abs(cap.Half - 4.25f) < AlpineColourJitter && cap.R == 3f && cap.Cx == 40f && cap.Low == 0f,
            string.Format(inv, "{0:0.00}/{1:0.00} top {2:0.00} half {3:0.00}", cap.X, cap.Z, cap.Top, cap.Half));
        RestLinkCap(Box(52f, 0f, 6f, 770f, caldera.Top - 2f), caldera.X, caldera.Z, out RestLinkAnchor calPillar);
        RestLinkTally rockTally = new RestLinkTally();
        List<RestLink> cLinks = RestLinkPick(caldera, new List<RestLinkAnchor> { calPillar }, cRule, rockTally);
        bool stayOn = cLinks.Count == 1;
        for (int i = 0; stayOn && i <= 32; i++) stayOn = RestLinkPoint(cLinks[0].From, cLinks[0].Mid, cLinks[0].To, i / 32f).y >= cRule.Floor - HullTeeReach;
        Check("rest links Caldera: a pillar 52 m out gets a chain over 30 m long that stays over the heat floor", stayOn && cLinks[0].Span > 30f && cLinks[0].Span <= cRule.MaxSpan,
            cLinks.Count > 0 ? cLinks[0].Span.ToString("F1", inv) : rockTally.ToString());

        // RestStepPlace lays a scaled template ahead with its top at the target and its
        // foot under the lava.
        float footY = CalderaLowTide - 2f, targetY = (caldera.Top - 1f);
        // The 20 m tall template already reaches the foot, so its scale should stay at 1.
        bool placed = RestStepPlace(caldera, cRule, Box(0f, 0f, 8f, -20f, 0f), targetY, footY, 0f,
            out Vector3 pivot, out float ps, out RestLinkAnchor stone);
        float stoneR = Mathf.Sqrt(stone.Cx * stone.Cx + stone.Cz * stone.Cz) - stone.R;
        RestLinkTally stoneTally = new RestLinkTally();
        List<RestLink> reached = RestLinkPick(caldera, new List<RestLinkAnchor> { stone }, cRule, stoneTally);
        Check("rest links stepping stone: ahead (+z) wholly beyond the pause area, top at the target, foot under the lava, carries a chain",
            placed && ps == 1f && stone.Cz > 0f && Mathf.Abs(stone.Cx) < AlpineColourJitter
            && stoneR >= cRule.Clear + 1.5f - AlpineColourJitter && stone.Top == Round16(targetY)
            && pivot.y - 20f * ps <= footY + AlpineColourJitter && reached.Count == 1,
            string.Format(inv, "pivot {0:0.00}/{1:0.00}/{2:0.00} scale {3:0.00} links {4} ({5})", pivot.x, pivot.y, pivot.z, ps, reached.Count, stoneTally));
        // Only 10 m tall, so it must scale by about 2 to reach under the lava. The 5 m template
        // cannot get there within the limit.
        bool placedShort = RestStepPlace(caldera, cRule, Box(0f, 0f, 8f, -10f, 0f), targetY, footY, RestBeamHeight,
            out Vector3 pivot2, out float ps2, out RestLinkAnchor stone2);
        bool placedShorter = RestStepPlace(caldera, cRule, Box(0f, 0f, 8f, -5f, 0f), targetY, footY, 0f,
            out Vector3 _, out float _, out RestLinkAnchor _);
        Check("rest links stepping stone: a short template scales up to reach under the lava (heading 90 lies east), a much shorter one is refused",
            placedShort && ps2 > 1.8f && ps2 <= 2.5f && pivot2.y - 10f * ps2 <= footY
            && stone2.Cx > 0f && !placedShorter, string.Format(inv, "scale {0:0.00}", ps2));
        return lines;
        }

        /// <summary>The planned half-width at chord s for a side: 14 m at the root down to
        /// 9 m at the crown, up to 3 m wider over the first 8 m, rounded off over the
        /// last 9 m.</summary>
        internal static float TonguePlanned(RestTongue g, float s, int side) {
            // u runs 0 to 1 over the reach. Example: at s = 0, half is 14 + 3 = 17 m before noise.
            float u = Mathf.Clamp01(s / g.Reach);
            float half = 14f + (9f - 14f) * u;
            // Squared, the widening eases off. At s = 4, step = 0.25, which adds 0.75 m. It is
            // gone from 8 m on.
            float step = 1f - Mathf.Clamp01(s / 8f); step *= step;
            half += 3f * step;
            // The side * 13.7 offset gives the two sides different noise.
            half *= 1f + 0.08f * FinalAscentExitLip.Signed(s * 0.09f + side * 13.7f, side * 5.3f, g.Seed ^ 2017u);
            float crownAt = g.Reach - 9f;
            // Quarter-circle falloff over the last 9 m. At c = 0.6 the half is scaled by 0.8. The
            // 0.22 floor keeps the tip from pinching to zero width.
            if (s > crownAt) { float c = Mathf.Min(1f, (s - crownAt) / 9f); half *= Mathf.Max(0.22f, Mathf.Sqrt(Mathf.Max(0f, 1f - c * c))); }
            return half;
        }

        /// <summary>The planned half, capped by what the rock left of it.</summary>
        internal static float TongueHalf(RestTongue g, int k, int side) {
            float planned = TonguePlanned(g, g.S(k), side);
            float[] rock = side < 0 ? g.Left : g.Right;
            // A missing or short rock array leaves the planned half uncapped.
            return rock == null || k >= rock.Length ? planned : Mathf.Min(planned, rock[k]);
        }

        /// <summary>The tongue's half-width at chord s (linear between cross-sections;
        /// clamped past both ends).</summary>
        internal static float TongueHalfAt(RestTongue g, float s, int side) {
            int n = g.Sections;
            // Maps s from -Back to Reach - 0.5 onto sections 0 to n. Example: Back 2, Reach 40.5,
            // n 20, s 18 gives f = 20 / 40 x 20 = 10.
            float f = (s + g.Back) / (g.Reach - 0.5f + g.Back) * n;
            if (f <= 0f) return TongueHalf(g, 0, side);
            if (f >= n) return TongueHalf(g, n, side);
            // f < n here, so k + 1 never passes section n.
            int k = Mathf.FloorToInt(f); float lerp = f - k;
            return TongueHalf(g, k, side) * (1f - lerp) + TongueHalf(g, k + 1, side) * lerp;
        }

        /// <summary>4 m at the crown, deepening with the distance back from it, with a
        /// little noise; kept between 4 and 60 m.</summary>
        internal static float TongueDepth(RestTongue g, float s) {
            float depth = 4f + TongueSlope * (g.Reach - s);
            // The clamp comes after the noise, so the result always stays within 4 to 60 m.
            return Mathf.Clamp(depth * (1f + 0.06f * FinalAscentExitLip.Signed(s * AlpineColourJitter, 3.1f, g.Seed ^ 61u)), 4f, 60f);
        }

        private static Vector3 TonguePoint(RestTongue g, float s, float t, float y) {
            Vector3 p = g.Root + g.Out * s + g.Along * t; p.y = y; return p;
        }

        /// <summary>The top surface height at a point — the tongue's top and a hair of
        /// value noise, low enough not to fold the surface.</summary>
        internal static float TongueTopAt(RestTongue g, Vector3 p) {
            return g.Top + 0.15f * FinalAscentExitLip.Signed(p.x * 0.27f, p.z * 0.27f, g.Seed ^ 81u);
        }

        private static Vector3 TongueTopVertex(RestTongue g, int k, int j) {
            float q = TongueTopQ[j], side = TongueHalf(g, k, q < 0f ? -1 : 1);
            Vector3 p = TonguePoint(g, g.S(k), q * side, g.Top - TongueTopDrop[j]);
            // Only rows with no drop get the noise. Dropped edge rows keep their exact height.
            if (TongueTopDrop[j] == 0f) p.y = TongueTopAt(g, p);
            return p;
        }

        /// <summary>The pond's dish depth at radius r: full inside the inner ring,
        /// easing out to nothing at the outer ring.</summary>
        internal static float TonguePondDip(float r) {
            if (r <= RestPondIn) return RestPondDip;
            if (r >= RestPondOut) return 0f;
            float u = (r - RestPondIn) / (RestPondOut - RestPondIn);
            // Smoothstep in u, with no slope at either ring. At u = 0.5 the dip is half.
            return RestPondDip * (1f - u * u * (3f - 2f * u));
        }

        /// <summary>Whether a top cell's quad meets the pond's ring — the dished cells
        /// subdivide, the rest keep one quad either way.</summary>
        private static bool TonguePondCellNear(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 pond) {
            Vector2 ground = new Vector2(a.x + b.x + c.x + d.x, a.z + b.z + c.z + d.z) * 0.25f;
            float reach = 0f;
            // reach is the cell's farthest corner from its centre. It widens the test so any cell
            // that may touch the outer ring is caught.
            foreach (Vector3 v in new[] { a, b, c, d }) reach = Mathf.Max(reach, (new Vector2(v.x, v.z) - ground).magnitude);
            return (ground - new Vector2(pond.x, pond.z)).magnitude < RestPondOut + reach + 0.5f;
        }

        /// <summary>A point on a cell's bilinear surface, dished where it is over the ring.</summary>
        private static Vector3 TonguePondPoint(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int i, int k, Vector3 pond) {
            // Corners return the inputs exactly, and edge points depend on that edge's two corners
            // alone. A neighbouring plain or fan cell therefore gets the same seam vertices.
            float fu = i / 6f, fv = k / 6f;
            Vector3 v;
            if (i == 0 && k == 0) v = a;
            else if (i == 6 && k == 0) v = b;
            else if (i == 6 && k == 6) v = c;
            else if (i == 0 && k == 6) v = d;
            else if (k == 6) v = d + fu * (c - d);
            else if (k == 0) v = a + fu * (b - a);
            else if (i == 6) v = b + fv * (c - b);
            else if (i == 0) v = a + fv * (d - a);
            else v = fv <= fu ? a + fu * (b - a) + fv * (c - b) : a + fv * (d - a) + fu * (c - d);
            // The dip depends only on plan distance from the pond's centre, so neighbouring cells
            // agree on shared points.
            v.y -= TonguePondDip(new Vector2(v.x - pond.x, v.z - pond.z).magnitude);
            return v;
        }

        /// <summary>
        /// A pond cell split 6x6: the dish follows the cell's surface, so the bowl reads
        /// as a curve instead of a chord over it.
        /// </summary>
        private static void TonguePondCell(List<Vector3> v, List<Vector2> u, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 pond) {
            int o = v.Count;
            for (int i = 0; i <= 6; i++) for (int k = 0; k <= 6; k++) {
                Vector3 p = TonguePondPoint(a, b, c, d, i, k, pond);
                v.Add(p); u.Add(new Vector2(p.x, p.z) * 0.1f);
            }
            // Seven points per row. q is point (i, k) and s is (i + 1, k), so the triangles follow
            // the a-b-c / a-c-d split.
            int w = 7;
            for (int i = 0; i < 6; i++) for (int k = 0; k < 6; k++) {
                int q = o + i * w + k, s = q + w;
                RestTri(v, t, q, s, s + 1, Vector3.up);
                RestTri(v, t, q, s + 1, q + 1, Vector3.up);
            }
        }

        /// <summary>
        /// A pond cell that is not itself dished but sits beside one: a fan from its
        /// centre whose sides toward a dished neighbour are split in six, so its seam to
        /// the subdivided cell matches instead of one straight chord.
        /// </summary>
        private static void TonguePondFan(List<Vector3> v, List<Vector2> u, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 pond, bool low, bool ahead, bool high, bool back) {
            List<Vector3> rim = new List<Vector3>();
            // The rim walks a-b, b-c, c-d, d-a. Each side always gives its start corner, and gives
            // its five inner points only when it borders a dished cell. End corners are left to
            // the next side so none repeats.
            for (int i = 0; i < 6; i++) if (i == 0 || low) rim.Add(TonguePondPoint(a, b, c, d, i, 0, pond));
            for (int k = 0; k < 6; k++) if (k == 0 || ahead) rim.Add(TonguePondPoint(a, b, c, d, 6, k, pond));
            for (int i = 6; i > 0; i--) if (i == 6 || high) rim.Add(TonguePondPoint(a, b, c, d, i, 6, pond));
            for (int k = 6; k > 0; k--) if (k == 6 || back) rim.Add(TonguePondPoint(a, b, c, d, 0, k, pond));
            // The midpoint of the a-c diagonal, dished like the rim points.
            Vector3 centre = a + 0.5f * (c - a);
            centre.y -= TonguePondDip(new Vector2(centre.x - pond.x, centre.z - pond.z).magnitude);
            int ci = v.Count; v.Add(centre); u.Add(new Vector2(centre.x, centre.z) * 0.1f);
            int ri = v.Count;
            foreach (Vector3 r in rim) { v.Add(r); u.Add(new Vector2(r.x, r.z) * 0.1f); }
            // The modulo joins the last rim point back to the first, closing the fan.
            for (int i = 0; i < rim.Count; i++) RestTri(v, t, ci, ri + i, ri + (i + 1) % rim.Count, Vector3.up);
        }

        /// <summary>
        /// An underside vertex: round the section's outline, 1.2 m under the top at the
        /// sides and down to the depth at the bottom; below the sides it is pushed in or
        /// out along the outline's normal by a little noise.
        /// </summary>
        private static Vector3 TongueUnderVertex(RestTongue g, int k, int a) {
            float s = g.S(k);
            Vector2 d = RestDir(a);
            float side = TongueHalf(g, k, d.x >= 0f ? 1 : -1);
            // Kept at least 1.7 m, so the underside never folds up into the top.
            float thin = Mathf.Max(1.7f, TongueDepth(g, s) - 1.2f);
            Vector3 p = TonguePoint(g, s, side * d.x, g.Top - 1.2f - thin * d.y);
            if (d.y > 0f) {
                // Roughly the normal of the section's outline. Max(1, side) guards the divide for
                // narrow sections.
                Vector2 dir = new Vector2(d.x / Mathf.Max(1f, side), -d.y / thin);
                // A zero-length direction becomes zero, so that vertex is not moved.
                float dl = Mathf.Sqrt(dir.x * dir.x + dir.y * dir.y); dir = dl > 1e-6f ? dir / dl : Vector2.zero;
                // The push fades in near the sides and reaches full 0.8 m scale once d.y is 0.5.
                float flat = 0.8f * Mathf.Min(1f, 2f * d.y) * FinalAscentExitLip.Signed(p.x * 0.16f + p.y * 0.05f, p.z * 0.16f - p.y * 0.09f, g.Seed ^ 167u);
                p += (g.Along * dir.x + Vector3.up * dir.y) * flat;
            }
            return p;
        }

        private static Vector3 TongueCore(RestTongue g, float s) {
            return TonguePoint(g, s, 0f, g.Top - 0.45f * TongueDepth(g, s));
        }

        /// <summary>
        /// The tongue's mesh: the noisy top (dished where the pond lies), the underside
        /// sections closed in a fan at the far end, and a cap over the root's outline.
        /// topTriangles counts the top's triangles.
        /// </summary>
        internal static GrowMesh RestTongueMesh(RestTongue g, Color? tint, out int topTriangles) {
            int n = g.Sections, nj = TongueTopQ.Length;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> top = new List<int>();
            Vector3 rootEnd = TonguePoint(g, g.Reach, 0f, g.Top - 1.8f);

            for (int k = 0; k <= n; k++) for (int j = 0; j < nj; j++) {
                Vector3 p = TongueTopVertex(g, k, j); v.Add(p); uv.Add(new Vector2(p.x, p.z) * 0.1f);
            }
            int rootIdx = v.Count;
            v.Add(rootEnd); uv.Add(new Vector2(rootEnd.x, rootEnd.z) * 0.1f);
            // The pond's centre, from its place across and along the tongue.
            Vector3 pond = g.Pond != null ? TonguePoint(g, g.Pond.Value.y, g.Pond.Value.x, 0f) : Vector3.zero;
            // Column 0 and the last column are never marked, so the tongue's edge cells always
            // stay single quads. Without a pond the marking loop does not run at all.
            bool[,] ponded = new bool[n, nj - 1];
            for (int k = 0; k < n && g.Pond != null; k++) for (int j = 1; j + 2 < nj; j++) {
                // Top vertices are stored nj per section. b is the same column one section on, and
                // +1 is the next column.
                int a = k * nj + j, b = (k + 1) * nj + j;
                ponded[k, j] = TonguePondCellNear(v[a], v[b], v[b + 1], v[a + 1], pond);
            }
            for (int k = 0; k < n; k++) for (int j = 0; j + 1 < nj; j++) {
                int a = k * nj + j, b = (k + 1) * nj + j;
                if (ponded[k, j]) TonguePondCell(v, uv, top, v[a], v[b], v[b + 1], v[a + 1], pond);
                else {
                    bool lo = j > 0 && ponded[k, j - 1], hi = j + 2 < nj && ponded[k, j + 1];
                    bool bk = k > 0 && ponded[k - 1, j], ah = k + 1 < n && ponded[k + 1, j];
                    // Argument order matters: low, ahead, high and back are the sides a-b, b-c,
                    // c-d and d-a.
                    if (lo || hi || bk || ah) TonguePondFan(v, uv, top, v[a], v[b], v[b + 1], v[a + 1], pond, lo, ah, hi, bk);
                    else {
                        RestTri(v, top, a, b, b + 1, Vector3.up);
                        RestTri(v, top, a, b + 1, a + 1, Vector3.up);
                    }
                }
            }
            // The far end of the top closes in a fan to its end point.
            for (int j = 0; j + 1 < nj; j++) {
                int a = n * nj + j;
                RestTri(v, top, a, a + 1, rootIdx, Vector3.up + g.Out);
            }
            // Counted before the underside and caps go into the same list, so the first
            // topTriangles triangles are the top's.
            topTriangles = top.Count / 3;

            int under0 = v.Count;
            // TongueUnder vertices per section, stored section after section like the top.
            for (int k = 0; k <= n; k++) for (int a = 0; a < TongueUnder; a++) {
                Vector3 p = TongueUnderVertex(g, k, a); v.Add(p); uv.Add(new Vector2(p.x + p.z, p.y) * 0.1f);
            }
            int capEnd = v.Count;
            v.Add(rootEnd); uv.Add(new Vector2(rootEnd.x + rootEnd.z, rootEnd.y) * 0.1f);
            for (int k = 0; k < n; k++) {
                Vector3 core = TongueCore(g, 0.5f * (g.S(k) + g.S(k + 1)));
                for (int a = 0; a + 1 < TongueUnder; a++) {
                    int p00 = under0 + k * TongueUnder + a, p11 = under0 + (k + 1) * TongueUnder + a;
                    // The quad's diagonal midpoint. Its direction from the section's core serves
                    // as the outward facing.
                    Vector3 mid = (v[p00] + v[p11 + 1]) * 0.5f;
                    RestTri(v, top, p00, p11, p11 + 1, mid - core);
                    RestTri(v, top, p00, p11 + 1, p00 + 1, mid - core);
                }
            }
            Vector3 topCore = TongueCore(g, g.S(n));
            for (int a = 0; a + 1 < TongueUnder; a++) {
                int p = under0 + n * TongueUnder + a;
                RestTri(v, top, p, p + 1, capEnd, (v[p] + v[p + 1]) * 0.5f - topCore + g.Out);
            }

            // Cap over the root section's outline, fanned from its average.
            int loopStart = v.Count; Vector3 loopSum = Vector3.zero;
            // The cap copies its outline vertices instead of sharing them, so it can carry its own
            // UVs. The underside's first and last points are left out of the loop.
            for (int j = 0; j < nj; j++) { v.Add(v[j]); loopSum += v[j]; }
            for (int a = 1; a + 1 < TongueUnder; a++) { v.Add(v[under0 + a]); loopSum += v[under0 + a]; }
            int loopSize = v.Count - loopStart; loopSum /= loopSize;
            int loopEnd = v.Count; v.Add(loopSum);
            // Runs through loopEnd so the fan's centre gets a UV too, keeping uv the same length
            // as v.
            for (int j = loopStart; j <= loopEnd; j++) uv.Add(new Vector2(v[j].x + v[j].z, v[j].y) * 0.1f);
            for (int i = 0; i < loopSize; i++)
                RestTri(v, top, loopStart + i, loopStart + (i + 1) % loopSize, loopEnd, -g.Out);

            GrowMesh m = new GrowMesh { V = v.ToArray(), U = uv.ToArray() };
            if (tint != null) { m.C = new Color[m.V.Length]; for (int i = 0; i < m.C.Length; i++) m.C[i] = tint.Value; }
            // Top, underside and both caps form a single submesh.
            m.Sub.Add(top.ToArray());
            return m;
        }

        /// <summary>Whether a point lies in rock: a side cast along outward that reports
        /// its start inside a collider.</summary>
        private static bool TongueInRock(RestSoup soup, Vector3 p, Vector3 outward) {
            // A point counts as rock only when the cast hits and also reports its start inside a
            // collider.
            return soup.CastSide(p, outward, RestBeamHeight, out _, out bool rock) && rock;
        }

        /// <summary>
        /// How far out along o the rock still lies under the face: 2 m steps out to
        /// 110 m, three probes across each step cast down up to below metres; the
        /// farthest step with a hit.
        /// </summary>
        internal static float TongueFront(RestSoup soup, Vector3 face, Vector3 o, float below = 40) {
            // Horizontal and square to o. It is zero when o is vertical, and then the three probes
            // coincide.
            Vector3 t = Vector3.Cross(Vector3.up, o), s = t.normalized;
            float far = 0f;
            // break leaves only the lateral loop. The outer loop runs on to 110 m, so far ends at
            // the farthest step with any hit, even past gaps, and stays 0 with none.
            for (float d = 2f; d <= 110f; d += 2f) foreach (float lat in new[] { -6f, 0f, 6f })
                if (soup.Cast(face + o * d + s * lat + Vector3.up * 0.5f, Vector3.down, below + 0.5f, out _, out _, false)) { far = d; break; }
            return far;
        }
    }
}
