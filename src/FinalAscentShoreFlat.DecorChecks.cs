/*
 * Generates canyon tiles across sizes and seeds and checks their decor and growth against
 * geometric contracts. Each verdict goes to a check callback as a label, a pass flag and a detail
 * string. CanyonDecorSelfTest tallies slot kinds, spread and clearances for each tile. It then
 * builds one full probe per tile and hands it to BellCheck, ChainCheck and HoopCheck, each of
 * which returns null on a pass or a failure reason, and finally calls GrowthSelfTest.
 * GrowthSelfTest plans growth twice to test purity, seats every piece against GrowthTestGround,
 * applies GrowthKeepCheck and measures budgets through GrowthView. CanyonDeepOf keeps one deep
 * dweller plan in two static fields keyed by layout reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace TrueFinalAscent
{
    // The canyon's decor and growth self-tests (hoop, air bells, pillars, caves, bladders, cracks,
    // whale, hull, anchor chain and the wall and floor growth) and the cached deep dweller plan.
    internal static partial class FinalAscentShoreFlat
    {
        // Every size from 100 %, eight seeds each: slot counts, spread of bells and floor landmarks,
        // landmark clearances, the air bells, the anchor chain, the hoop and the air sources' anglers.
        private static void CanyonDecorSelfTest(Action<string, bool, string> check)
        {
            // Invariant culture keeps the report's numbers formatted the same on every machine
            // locale.
            var inv = CultureInfo.InvariantCulture;
            // Each size runs eight seeds, so the decor test builds forty-eight tiles.
            int[] sizes = { CanyonFromPercent, 150, 200, 300, 400, 500 };
            // Each flag is ANDed over every tile. Its matching first string keeps only the
            // earliest failure, because the ?? assignment leaves it alone once set.
            bool countsOk = true, spreadOk = true, clearOk = true, pocketOk = true,
                chainOk = true, hoopOk = true;
            string firstCount = null, firstSpread = null, firstClear = null, firstPocket = null,
                firstChain = null, firstHoop = null;
            // Running minima that are reported when the checks pass; starting at float.MaxValue
            // lets the first measured value replace them.
            float leastLandGap = float.MaxValue, leastPocketCover = float.MaxValue;
            var spread = new List<string>();
            bool angler8Ok = true, bubbleSchool = true;
            float leastAnglerFree = float.MaxValue;
            string firstAngler = null;
            for (int s = 0; s < sizes.Length; s++)
            {
                int w = sizes[s];
                // One tally slot per CanyonSlotKind; got adds up all eight seeds for the report.
                int[] got = new int[Enum.GetValues(typeof(CanyonSlotKind)).Length];
                for (int seed = 0; seed < 8; seed++)
                {
                    // A fixed constant is XORed into the test seed; the growth test mixes in a
                    // different constant.
                    var tile = CanyonOnlyLayout(w, CanyonTestSeed(w, seed) ^ 0xDEC0u);
                    var ca = tile.Canyon;

                    // --- counts
                    var kinds = new int[got.Length];
                    foreach (var slot in ca.Slots)
                    {
                        kinds[(int)slot.Kind]++;
                        got[(int)slot.Kind]++;
                    }
                    // Deep floor area as 176 × (Width − 60), the formula CanyonDeepArea uses but
                    // without its clamp at zero; a width of 100 gives 7040, from which the
                    // expected crack and pillar counts follow.
                    float cracks50 = 176f * (ca.Width - 60f);
                    // Every count must match exactly: bells between 4 and 6, with ca.Bells the
                    // same size as the bell slots. The hull takes the other half of the wreck, so
                    // a wreck part of 0 needs a hull part of 1.
                    bool ok = kinds[(int)CanyonSlotKind.Chain] == 1
                        && kinds[(int)CanyonSlotKind.Bell] >= 4 && kinds[(int)CanyonSlotKind.Bell] <= 6
                        && ca.Bells.Count == kinds[(int)CanyonSlotKind.Bell]
                        && kinds[(int)CanyonSlotKind.Cave] == 4
                        && kinds[(int)CanyonSlotKind.Bubble] == 12
                        && kinds[(int)CanyonSlotKind.Crack] == CanyonCracksOf(cracks50)
                        && kinds[(int)CanyonSlotKind.Pillar] == CanyonPillarsOf(cracks50)
                        && kinds[(int)CanyonSlotKind.Hoop] == 1
                        && kinds[(int)CanyonSlotKind.Whale] == 1
                        && kinds[(int)CanyonSlotKind.Hull] == 1
                        && ca.Hull.Part == 1 - ca.Wreck.Part;
                    countsOk &= ok;
                    // The summary string is built only for the first failing tile.
                    firstCount = firstCount ?? (ok ? null : string.Format(inv,
                        "p{0} seed {1}: {2}", w, seed, CanyonSummary(tile)));

                    // --- spread: the bells on both walls and two tiers
                    var bellWalls = new bool[2];
                    var tiers = new HashSet<int>();
                    foreach (var slot in CanyonSlotsOf(tile, CanyonSlotKind.Bell))
                    {
                        bellWalls[slot.Wall] = true;
                        tiers.Add(slot.Tier);
                    }
                    bool bellsSpread = bellWalls[0] && bellWalls[1] && tiers.Count >= 2;
                    spreadOk &= bellsSpread;
                    firstSpread = firstSpread ?? (bellsSpread ? null : string.Format(inv,
                        "p{0} seed {1}: bells on walls {2}/{3}, {4} tiers", w, seed,
                        bellWalls[0], bellWalls[1], tiers.Count));

                    // floor landmarks and their reaches
                    var pts = new List<Vector4>();
                    if (ca.Whale != null) pts.Add(new Vector4(ca.Whale.Mid.x, ca.Whale.Mid.y,
                        ca.Whale.Mid.z, 0.5f * ca.Whale.Length));
                    if (ca.Hull != null) pts.Add(new Vector4(ca.Hull.At.x, ca.Hull.At.y,
                        ca.Hull.At.z, ca.Hull.Reach));
                    foreach (var p in ca.Pillars) pts.Add(new Vector4(p.Foot.x, p.Foot.y, p.Foot.z, p.R0));
                    for (int q = 0; q < pts.Count; q++)
                    {
                        for (int r = q + 1; r < pts.Count; r++)
                        {
                            // Plan distance between centres less both reaches; centres 30 apart
                            // with reaches 8 and 10 leave 12, which passes.
                            float gap = Vector2.Distance(new Vector2(pts[q].x, pts[q].z),
                                new Vector2(pts[r].x, pts[r].z)) - pts[q].w - pts[r].w;
                            leastLandGap = Mathf.Min(leastLandGap, gap);
                            // 9.99 gives a hair of slack below the 10 u the report names.
                            spreadOk &= gap >= 9.99f;
                            firstSpread = firstSpread ?? (gap >= 9.99f ? null : string.Format(inv,
                                "p{0} seed {1}: landmarks {2:0.#} apart past their reaches", w, seed, gap));
                        }
                        // every floor landmark stays off the springs, bladders and anglers by its margin
                        foreach (var slot in ca.Slots)
                        {
                            // Only bladders, hot springs and anglers are held off the landmarks;
                            // other slot kinds are ignored here.
                            bool springOrBubble = slot.Kind == CanyonSlotKind.Bubble
                                || slot.Kind == CanyonSlotKind.HotSpring
                                || slot.Kind == CanyonSlotKind.Angler;
                            float gap = PlanGap(slot.At, (Vector3)pts[q]) - pts[q].w;
                            // Anglers need 10 u past the landmark's reach and springs and bladders
                            // 12 u, each loosened by PuffPoint.
                            if (springOrBubble && gap < (slot.Kind == CanyonSlotKind.Angler ? 10f : 12f) - PuffPoint)
                            {
                                clearOk = false;
                                firstClear = firstClear ?? string.Format(inv,
                                    "p{0} seed {1}: {2} {3:0.#} past a landmark's reach", w, seed,
                                    slot.Kind, gap);
                            }
                        }
                        foreach (var rope in ca.Ropes)
                        {
                            // A rope passes if it hangs from a ledge (FromLedge ≥ 0); otherwise
                            // its foot must lie 9.99 u past the landmark's reach.
                            clearOk &= rope.FromLedge >= 0
                                || PlanGap(rope.Foot, (Vector3)pts[q]) - pts[q].w >= 9.99f;
                        }
                        // Each landmark must also lie within the show band in x.
                        clearOk &= Mathf.Abs(pts[q].x) <= CanyonShowHalf;
                    }
                    // every pillar free-standing, tall, deep and buried under the floor
                    foreach (var p in ca.Pillars)
                    {
                        // The foot's CanyonD must be at most −(lean + 16 + R0), plus PuffPoint
                        // slack; with lean 2 and R0 5 that is −23. The pillar must be at least 28
                        // tall, top out 40 below the lip and have its foot under the floor.
                        clearOk &= CanyonD(ca, p.Foot.x, p.Foot.z)
                            <= -(CanyonLeanAt(ca, p.Foot.x) + 16f + p.R0) + PuffPoint
                            && p.Height >= 28f && p.Top < ca.LipY - 40f
                            && p.Foot.y < CanyonFloorAt(ca, p.Foot.x, p.Foot.z);
                    }
                    // The two-halves rule applies only with three or more landmarks. x = 0 counts
                    // as the positive half.
                    if (pts.Count >= 3)
                    {
                        bool half0 = false, half1 = false;
                        foreach (var p in pts)
                        {
                            half0 |= p.x < 0f;
                            half1 |= p.x >= 0f;
                        }
                        spreadOk &= half0 && half1;
                        firstSpread = firstSpread ?? (half0 && half1 ? null : string.Format(inv,
                            "p{0} seed {1}: floor landmarks on one x half only", w, seed));
                    }

                    // --- air sources and the anglers
                    var sources = CanyonAirSources(tile);
                    foreach (var anglerSlot in CanyonSlotsOf(tile, CanyonSlotKind.Angler))
                    {
                        foreach (var src in sources)
                        {
                            float sgap = Vector3.Distance(anglerSlot.At, new Vector3(src.x, src.y, src.z));
                            leastAnglerFree = Mathf.Min(leastAnglerFree, sgap);
                            if (sgap < 8f)
                            {
                                angler8Ok = false;
                                firstAngler = firstAngler ?? string.Format(inv,
                                    "p{0} seed {1}: source {2} {3:0.#} from an angler", w, seed,
                                    FinalAscentBuilder.Fmt(new Vector3(src.x, src.y, src.z)), sgap);
                            }
                        }
                    }
                    // Expected sources: 5, plus the crack count, plus 12, plus the bells. With 4
                    // cracks and 5 bells that is 26, and the school list must be just as long.
                    bubbleSchool &= CanyonAirSchools(tile).Count == sources.Count && sources.Count == 5
                        + CanyonCracksOf(cracks50) + 12 + ca.Bells.Count;

                    // the air bells, the chain and the hoop verified in one probe
                    var probe = CanyonFullProbe(ca);
                    foreach (var b in ca.Bells)
                    {
                        // An early failure in BellCheck can leave cover at float.MaxValue, which
                        // then does not lower the minimum.
                        string reason = BellCheck(probe, b, out float cover);
                        leastPocketCover = Mathf.Min(leastPocketCover, cover);
                        if (reason != null)
                        {
                            pocketOk = false;
                            firstPocket = firstPocket ?? string.Format(inv,
                                "p{0} seed {1} bell at {2}: {3}", w, seed, FinalAscentBuilder.Fmt(b.C), reason);
                        }
                    }
                    var anchorBad = ChainCheck(probe, ca);
                    if (anchorBad != null)
                    {
                        chainOk = false;
                        firstChain = firstChain ?? string.Format(inv, "p{0} seed {1}: {2}", w, seed, anchorBad);
                    }
                    var hoopBad = HoopCheck(probe, ca);
                    if (hoopBad != null)
                    {
                        hoopOk = false;
                        firstHoop = firstHoop ?? string.Format(inv, "p{0} seed {1}: {2}", w, seed, hoopBad);
                    }
                }
                // Per-size tallies summed over all eight seeds; they become the counts check's
                // detail when every tile passes.
                spread.Add(string.Format(inv, "p{0}: {1} bells, {2} pillars, {3} cracks, {4} caves, {5} bladders per 8",
                    w, got[(int)CanyonSlotKind.Bell], got[(int)CanyonSlotKind.Pillar],
                    got[(int)CanyonSlotKind.Crack], got[(int)CanyonSlotKind.Cave],
                    got[(int)CanyonSlotKind.Bubble]));
            }
            // The detail is the first failing tile's summary, or else every size's tally joined.
            check("canyon decor: counts per size (hoop, 4-6 air bells, 4 caves, 12 bladders, cracks 2x by area, 2-4 pillars, whale, other hull half, anchor chain)",
                countsOk, firstCount ?? string.Join("; ", spread.ToArray()));
            check("canyon decor: spread (bells on both walls and two tiers, floor landmarks 10 apart past their reach and on both x halves)",
                spreadOk, firstSpread ?? string.Format(inv, "least landmark gap past the reaches {0:0.#}", leastLandGap));
            check("canyon decor: floor landmarks off the cracks and springs (12), anglers (10), rope feet (10); pillars free-standing, deep, buried",
                clearOk, firstClear);
            check("canyon decor: air bells trap air under rock (column only in the hollow, the hood or the wall; roof rock; open below; hood against the wall)",
                pocketOk, firstPocket
                    ?? string.Format(inv, "least rock over a pocket roof {0:0.##} u", leastPocketCover));
            check("canyon decor: anchor chain from the lead-in over the lip down the wall, clear of the rock, the anchor's arms too",
                chainOk, firstChain);
            check("canyon decor: hoop opening open water, its ring rock, inside the hole band",
                hoopOk, firstHoop);
            check("canyon decor: every air source 8 u off every angler; one silver school per air source",
                angler8Ok && bubbleSchool, firstAngler
                    ?? string.Format(inv, "least {0:0.#} u", leastAnglerFree));
            // The growth test runs last and reports through the same callback.
            GrowthSelfTest(check);
        }

        // One air bell's contract from the built tile: the pocket inside the hollow, its air column
        // only in the bell or in rock, rock over the column's top, an open way up from below and the
        // hood's back in the wall with its front in open water. Cover is the least rock value
        // sampled over the column's top.
        private static string BellCheck(CanyonProbe p, CanyonBell b, out float cover)
        {
            var inv = CultureInfo.InvariantCulture;
            cover = float.MaxValue;
            var pk = b.Pocket;
            // The pocket (xyz centre, w radius) must sit within CanyonWeld of the bell's centre in
            // x and z. Its radius must lie between 1 and Inner − 0.4, and its height strictly
            // between Y0 and InnerDome.
            if (Mathf.Abs(pk.x - b.C.x) > CanyonWeld || Mathf.Abs(pk.z - b.C.z) > CanyonWeld
                || pk.w > b.Inner - 0.4f || pk.w < 1f || pk.y <= b.Y0 || pk.y >= b.InnerDome)
            {
                return "pocket not inside the hollow";
            }
            // The column is probed at least 4 u tall: a pocket radius of 2.5 probes 4 u, and a
            // radius of 6 probes 6 u.
            float height = Mathf.Max(pk.w, 4f);
            // a slightly widened hollow and thinned hood to probe against
            var eye = new CanyonBell
            {
                C = b.C, Inner = b.Inner + 0.08f, Outer = b.Outer - 0.18f,
                Y0 = b.Y0, InnerDome = b.InnerDome, OuterDome = b.OuterDome,
            };
            // Three rings at radius 0, w/2 and w, the centre sampled once and the others at 12
            // headings, each stepped up from 0.05 in 0.25 u steps.
            for (int ring = 0; ring <= 2; ring++)
            {
                float probeR = pk.w * ring / 2f;
                int n = ring == 0 ? 1 : 12;
                for (int a = 0; a < n; a++)
                {
                    var dir = Heading(a / (float)n);
                    for (float dy = 0.05f; dy <= height; dy += 0.25f)
                    {
                        var q = new Vector3(pk.x + dir.x * probeR, pk.y + dy, pk.z + dir.z * probeR);
                        bool air = CanyonBellRho(eye, q, out float bs) > 0f;
                        bool solid = CanyonSolid(p, q.x, q.y, q.z) > 0f;
                        // A sample fails only when all three are non-positive: bs, the bell's rho
                        // and the rock's solid value.
                        if (bs <= 0f && !air && !solid)
                        {
                            return string.Format(inv, "air column in open water at {0}", FinalAscentBuilder.Fmt(q));
                        }
                    }
                }
            }
            // The hollow's top, InnerDome + Inner, must not rise above the column's top at pk.y +
            // height.
            if (b.InnerDome + b.Inner > pk.y + height)
            {
                return "hollow taller than the air column";
            }
            // cover over the column's top: its centre and a ring at the pocket's radius
            for (int a = 0; a <= 12; a++)
            {
                var dir = a == 12 ? Vector3.zero : Heading(a / 12f) * pk.w;
                var q = new Vector3(pk.x + dir.x, pk.y + height, pk.z + dir.z);
                // Whichever of hood and rock is higher counts, so either can roof the column.
                // cover ends as the lowest sample and must be positive.
                float v = Mathf.Max(CanyonBellRho(eye, q, out _), CanyonSolid(p, q.x, q.y, q.z));
                cover = Mathf.Min(cover, v);
            }
            if (cover <= 0f)
            {
                return "roof of the air column not in rock";
            }
            // the way up into the bell from below its rim to the pocket
            for (var q = new Vector3(b.C.x, b.Y0 - 2f, b.C.z); q.y <= pk.y + 0.3f; q.y += 0.25f)
            {
                if (CanyonSolid(p, q.x, q.y, q.z) > StatueDeep)
                {
                    return string.Format(inv, "rock in the way up into the bell at y {0:0.##}", q.y);
                }
            }
            // the hood perched against the wall: its back in rock, its front in open water
            foreach (float dy in new[] { b.Y0 + 0.5f, b.OuterDome })
            {
                var centre = new Vector3(b.C.x, dy, b.C.z);
                // The back point lies 0.4 inside the outer radius on the wall side (−Out) and must
                // be solid (> 0). The front point lies 0.6 beyond it outward and must be negative.
                var back = centre - b.Out * (b.Outer - 0.4f);
                var front = centre + b.Out * (b.Outer + 0.6f);
                if (CanyonSolid(p, back.x, back.y, back.z) <= 0f)
                {
                    return string.Format(inv, "hood's back not in the wall at y {0:0.##}", dy);
                }
                if (CanyonSolid(p, front.x, front.y, front.z) >= 0f)
                {
                    return string.Format(inv, "hood's front in rock at y {0:0.##}", dy);
                }
            }
            return null;
        }

        // The anchor chain from the built tile: a path from the lead-in down the wall, out of the rock
        // the whole way and without gaps; the ring at the planned depth; the anchor's shank and arms
        // in open water above the talus.
        private static string ChainCheck(CanyonProbe p, Canyon c)
        {
            var inv = CultureInfo.InvariantCulture;
            var ch = c.Chain;
            // A path needs at least six points before it is checked.
            if (ch == null || ch.Path.Count < 6) return "no chain path";
            // The first point's CanyonD must be positive, and the chain's X must lie within the
            // show band.
            if (CanyonD(c, ch.Path[0].x, ch.Path[0].z) <= 0f
                || Mathf.Abs(ch.X) > CanyonShowHalf)
            {
                return "chain does not start on the lead-in";
            }
            for (int i = 0; i < ch.Path.Count; i++)
            {
                var q = ch.Path[i];
                // Every point needs a solid value of at most −0.05, a small margin clear of the
                // rock.
                if (CanyonSolid(p, q.x, q.y, q.z) > -0.05f)
                {
                    return string.Format(inv, "chain point {0} in the rock at {1}",
                        i, FinalAscentBuilder.Fmt(q));
                }
                // Consecutive points may be at most 4 u apart.
                if (i > 0 && Vector3.Distance(q, ch.Path[i - 1]) > 4f)
                {
                    return string.Format(inv, "chain gap at point {0}", i);
                }
            }
            // The ring's y, converted by DepthOf, must be within 0.1 of the planned Depth.
            if (Mathf.Abs(DepthOf(ch.Ring.y) - ch.Depth) > 0.1f) return "ring not at the planned depth";
            // The shank spans two ring offsets below the ring and is sampled every 0.5 u up to it.
            float bottom = ch.Ring.y - 2f * FinalAscentFindKit.AnchorRing.y;
            for (float y = bottom; y <= ch.Ring.y; y += 0.5f)
            {
                var shaft = new Vector3(ch.Ring.x, y, ch.Ring.z);
                if (CanyonSolid(p, shaft.x, shaft.y, shaft.z) > -0.1f)
                {
                    return string.Format(inv, "anchor shank in the rock at y {0:0.##}", y);
                }
                // The arms are tested only in the lowest 3.2 u of the shank, at 2.2 u each way
                // along Out.
                if (y < bottom + 3.2f)
                {
                    foreach (float s in new[] { -1f, 1f })
                    {
                        var tip = shaft + ch.Out * (s * 2.2f);
                        if (CanyonSolid(p, tip.x, tip.y, tip.z) > 0f)
                        {
                            return string.Format(inv, "anchor arm in the rock at y {0:0.##}", y);
                        }
                    }
                }
            }
            // The negated comparison also fails when bottom is NaN. The shank's bottom must stand
            // more than 16 u above FloorBottom.
            if (!(bottom > c.FloorBottom + 16f)) return "anchor touches the talus";
            return null;
        }

        // The hoop from the built tile: its opening free of rock, the ring rock in front of it, and
        // the hoop inside the hole band.
        private static string HoopCheck(CanyonProbe p, Canyon c)
        {
            var inv = CultureInfo.InvariantCulture;
            var h = c.Hoop;
            if (h == null) return "no hoop";
            var open = CanyonHoopOpening(h, out float minor);
            // Four vertical lines: the opening's centre, and 0.4·minor outward, toward +x and
            // toward −x.
            foreach (var off in new[] { Vector3.zero, h.Out * (0.4f * minor),
                Vector3.right * (0.4f * minor), Vector3.left * (0.4f * minor) })
            {
                // Each line spans h.Minor + 2 above and below the opening. Any solid value above
                // −0.3 counts as blocked.
                for (float y = open.y - h.Minor - 2f; y <= open.y + h.Minor + 2f; y += 0.5f)
                {
                    var q = open + off;
                    if (CanyonSolid(p, q.x, y, q.z) > -0.3f)
                    {
                        return "hoop opening blocked at y " + y.ToString("0.##", inv);
                    }
                }
            }
            // The point in front of the hoop's centre at the major radius must be at least Minor −
            // 0.5 deep in rock; a Minor of 3 needs 2.5.
            var ring = h.Centre + h.Out * h.Major;
            if (CanyonSolid(p, ring.x, ring.y, ring.z) < h.Minor - 0.5f)
            {
                return "hoop ring missing in front";
            }
            // CanyonD at the ring less Minor must reach CanyonBlendDeep, and the ring's top must
            // sit 10 u under the lip. The negated form fails on NaN.
            if (!(CanyonD(c, ring.x, ring.z) - h.Minor >= CanyonBlendDeep
                && h.Centre.y + h.Minor <= c.LipY - 10f))
            {
                return "hoop outside the hole band";
            }
            return null;
        }

        // Canyon growth's self-test: purity (the same plan twice), the seat of every piece, every
        // keep-off clearance, the density on walls and floor, and the budgets: the whole canyon under
        // the size's triangle cap and one camera under the draw and triangle caps.
        private static void GrowthSelfTest(Action<string, bool, string> check)
        {
            var inv = CultureInfo.InvariantCulture;
            bool pure = true, seated = true, keeps = true, budgetOk = true,
                viewOk = true;
            float worstGapAll = 0f;
            string firstSeat = null, firstKeep = null, firstBudget = null;
            var report = new List<string>();
            // Three sizes; the smallest runs two seeds and the others one, so four tiles in total.
            foreach (int w in new[] { CanyonFromPercent, 300, 500 })
            {
                for (int seed = 0; seed < (w == CanyonFromPercent ? 2 : 1); seed++)
                {
                    var tile = CanyonTestLayout(w, CanyonTestSeed(w, seed) ^ 0x06A0u);
                    var ca = tile.Canyon;
                    var ground = GrowthTestGround(tile);
                    // pure: the same seed twice
                    var a = CanyonGrowthOf(tile, ground);
                    var b = CanyonGrowthOf(tile, ground);
                    pure &= a.Items.Count == b.Items.Count;
                    for (int i = 0; pure && i < a.Items.Count; i++)
                    {
                        pure &= a.Items[i].At == b.Items[i].At && a.Items[i].Kind == b.Items[i].Kind
                            && a.Items[i].Up == b.Items[i].Up;
                    }
                    // the build's arrangement first, then the per-piece checks and the triangle counts
                    CanyonFullProbe(ca);
                    var land = ground;
                    long gwTris = 0, rTris = 0;
                    foreach (var g in a.Items)
                    {
                        // Each boulder counts as a flat 80 triangles; every other piece counts
                        // through GrowthTris.
                        if (g.Kind == GrowthKind.Boulder) rTris += 80; else gwTris += GrowthTris(g);
                        string bad = GrowthSeatCheck(land, ca, g, out float gap);
                        // The largest seat gap over every piece, reported when all pieces seat.
                        worstGapAll = Mathf.Max(worstGapAll, gap);
                        if (bad != null)
                        {
                            seated = false;
                            firstSeat = firstSeat ?? string.Format(inv, "p{0} {1} at {2}: {3}",
                                w, g.Kind, FinalAscentBuilder.Fmt(g.At), bad);
                        }
                        string keep = GrowthKeepCheck(ca, g);
                        if (keep != null)
                        {
                            keeps = false;
                            firstKeep = firstKeep ?? string.Format(inv, "p{0} {1} at {2}: {3}",
                                w, g.Kind, FinalAscentBuilder.Fmt(g.At), keep);
                        }
                    }
                    // the triangle cap ramps from 260k tris at 100 % to 700k at 500 %; the draw and
                    // triangle caps ride one camera
                    long tri = gwTris + rTris;
                    // At 500 % and above the cap is GrowthTrisBudget500. Below that, Mathf.Lerp
                    // clamps its fraction; at 300 % with CanyonFromPercent at 100 the fraction is
                    // 0.5, giving 480,000.
                    long trisCap = w >= 500 ? GrowthTrisBudget500
                        : Mathf.RoundToInt(Mathf.Lerp(260000f, 700000f,
                            (w - CanyonFromPercent) / 400f));
                    GrowthView(a, ca, out int draws, out long camTris);
                    // A tile passes only if the whole-canyon triangles, the camera's draw calls
                    // (420) and the camera's triangles all fit.
                    bool frameOk = tri <= trisCap && draws <= 420
                        && camTris <= GrowthViewTrisBudget;
                    budgetOk &= frameOk;
                    firstBudget = firstBudget ?? (frameOk ? null : string.Format(inv,
                        "p{0}: {1} tris (cap {2}), one camera {3} draw calls, {4} tris", w, tri, trisCap,
                        draws, camTris));
                    // wall and floor pieces inside the show band
                    int wallN = 0, floorN = 0;
                    foreach (var pc in a.Items)
                    {
                        var sets = pc;
                        // Pieces beyond CanyonShowHalf in x are skipped; the rest count as wall or
                        // floor.
                        if (Mathf.Abs(sets.At.x) > CanyonShowHalf) continue;
                        {
                            wallN += sets.Wall ? 1 : 0;
                            floorN += !sets.Wall ? 1 : 0;
                        }
                    }
                    // Floor density is taken over 176 × (Width − 8), a wider strip than the decor
                    // test's Width − 60.
                    float area = 176f * (ca.Width - 8f);
                    // Besides 900 wall pieces and the floor density, each of curtains, glow spots,
                    // crowns and boulders must reach its least count.
                    viewOk &= wallN >= 900 && floorN / area >= JellySwirlMin
                        && a.PerKind[(int)GrowthKind.Curtain] >= 20
                        && a.PerKind[(int)GrowthKind.Glow] >= GlowLeast
                        && a.PerKind[(int)GrowthKind.Crown] >= 12
                        && a.PerKind[(int)GrowthKind.Boulder] >= 40;
                    // Per-kind counts joined with slashes in GrowthKind order.
                    var kinds = string.Join("/", Array.ConvertAll(a.PerKind,
                        x => x.ToString(inv)));
                    report.Add(string.Format(inv,
                        "p{0}: {1} pieces ({2} wall, {3} floor; {4} wall + {5} floor in the show band, {6:0.###}/u^2 floor), "
                        + "{7} growth + {8} boulder tris, one camera {9} draws / {10} tris, planned in {11} ms, "
                        + "{12} snapped (most {13:0.##} u), {14} dropped; kinds {15}", w, a.Items.Count, a.WallItems,
                        a.FloorItems, wallN, floorN, floorN / area, gwTris, rTris, draws, camTris, a.Ms, a.Snapped,
                        a.Moved, a.Dropped, kinds));
                }
            }
            check("canyon growth: pure (the same twice), dense on walls and floor (curtains, glow spots, crowns, boulder fields)",
                pure && viewOk, string.Join("; ", report.ToArray()));
            check("canyon growth: seated on the marched rock, the field or its pillar (base on the surface, open water over it)",
                seated, firstSeat ?? string.Format(inv, "worst {0:0.###} u", worstGapAll));
            check("canyon growth: none in rope lanes, on ledges or porches, in cave mouths, bells, the chain lane, on the floor's air and hazard spots or landmarks",
                keeps, firstKeep);
            check("canyon growth: budgets (whole canyon 260k tris at 100 % to 700k at 500 %, one camera 420 draws and 330k tris)",
                budgetOk, firstBudget);
        }

        // One growth piece's seat: on its pillar's flank, on the field over the open floor, or on the
        // marched rock with nothing solid in the way of its growth. gap reports the seat error.
        private static string GrowthSeatCheck(GrowthGround ground, Canyon c, Growth one, out float gap)
        {
            gap = 0f;
            // Crowns skip the seat check, with gap left at 0.
            if (one.Kind == GrowthKind.Crown)
            {
                return null;
            }
            Vector3 q = one.Surface;
            // On ≥ 0 indexes a pillar. prY is the height fraction above the foot, and the angle
            // becomes a turn in [0, 1): an atan2 of −π/2 gives −0.25, which becomes 0.75. The gap
            // from the pillar's radius there must be within 0.05.
            if (one.On >= 0)
            {
                var p = c.Pillars[one.On];
                float prY = (q.y - p.Foot.y) / p.Height;
                var outward = new Vector3(q.x - p.Foot.x, 0f, q.z - p.Foot.z);
                float ang = Mathf.Atan2(outward.z, outward.x) / (2f * Mathf.PI);
                gap = Mathf.Abs(outward.magnitude - PillarRadius(p, ang < 0f ? ang + 1f : ang, prY));
                return gap <= 0.05f ? null : "off its pillar's flank";
            }
            // Floor pieces over the open floor must be within 0.08 of the field's height.
            if (!one.Wall && GrowthOpenFloor(c, q.x, q.z))
            {
                gap = Mathf.Abs(q.y - FieldAt(ground.Field, q.x, q.z));
                return gap <= 0.08f ? null : "off the field";
            }
            // Otherwise the gap is the distance to the nearest marched surface; floor pieces may
            // use the field's gap instead if it is smaller.
            gap = ground.Nearest(q);
            if (!one.Wall)
            {
                gap = Mathf.Min(gap, Mathf.Abs(q.y - FieldAt(ground.Field, q.x, q.z)));
            }
            if (gap > 0.08f)
            {
                // The gap is capped at 99 for the message.
                gap = Mathf.Min(gap, 99f);
                return "off the marched rock by " + gap.ToString("0.##", CultureInfo.InvariantCulture);
            }
            // Curtains look 1.5 u straight down and other kinds 0.6 u along their normal, starting
            // 0.12 u off the seat. Any finite hit means rock in the way.
            var step = one.Kind == GrowthKind.Curtain ? Vector3.down : one.N;
            float reach = one.Kind == GrowthKind.Curtain ? 1.5f : 0.6f;
            if (!float.IsInfinity(ground.Ray(q + step * 0.12f, step, reach)))
            {
                return "grows into the rock";
            }
            return null;
        }

        // The ground the growth test seats against: the test field and every region's rock and sand
        // pieces, built in parallel.
        private static GrowthGround GrowthTestGround(Layout lay)
        {
            // Holes and regions come from the field. Each parallel task writes only its own slot
            // of pieces, and the pieces are then added one after another in region order, rock
            // before sand.
            var field = CanyonTestField(lay);
            bool[,] hole = CanyonHoles(lay, field);
            var regions = CanyonRegionsOf(lay, field, hole);
            var pieces = new CanyonPiece[regions.Count];
            Parallel.For(0, regions.Count, i =>
                pieces[i] = CanyonPieceOf(lay, field, hole, regions[i]));
            var land = new GrowthGround { Field = field };
            foreach (var cp in pieces)
            {
                land.Add(cp.Rock.V, cp.Rock.T);
                land.Add(cp.Sand.V, cp.Sand.T);
            }
            return land;
        }

        // Canyon growth's keep-off: no growth in the rope lanes, on the ledges or their porches, in
        // cave mouths or air bells, in the chain's lane, on the floor's props or on floor landmarks.
        private static string GrowthKeepCheck(Canyon c, Growth one)
        {
            if (!GrowthOffRopes(c, one.At)) return "in a rope lane";
            // Non-curtains fail on any ledge or porch. Curtains may hang over ledges and are
            // tested against the porch box below.
            if (one.Kind != GrowthKind.Curtain && GrowthOnLedge(c, one.At, 0f)) return "on a ledge or its porch";
            if (one.Kind == GrowthKind.Curtain)
            {
                // a curtain may hang over a ledge, but not inside its porch
                foreach (var ledge in c.Ledges)
                {
                    // The porch box spans the ledge's x padded by 0.5, y from 0.2 below the top to
                    // Top + Porch, and CanyonD past the face minus the ledge's reach and 1.5.
                    if (one.At.x > ledge.X0 - 0.5f && one.At.x < ledge.X1 + 0.5f
                        && one.At.y > ledge.Top - 0.2f && one.At.y < ledge.Top + ledge.Porch
                        && CanyonD(c, one.At.x, one.At.z) > CanyonFaceD(c, one.At.x, one.At.y) - ledge.Reach - 1.5f)
                    {
                        return "curtain in a porch";
                    }
                }
            }
            foreach (var cave in c.Caves)
            {
                // 3D distance to the mouth must reach TunnelR + 1.5 − PuffPoint.
                if ((one.At - cave.Mouth).magnitude < cave.TunnelR + 1.5f - PuffPoint) return "in a cave mouth";
            }
            if (GrowthInBell(c, one.At)) return "in an air bell";
            // The chain lane holds only wall pieces on the chain's wall, within 2.6 u of its x and
            // above 8 u under the chain's depth.
            if (c.Chain != null && one.Wall && CanyonWallOf(c, one.At.z) == c.Chain.Wall
                && Mathf.Abs(one.At.x - c.Chain.X) < 2.6f && one.At.y > YOf(c.Chain.Depth) - 8f)
            {
                return "in the chain lane";
            }
            if (!one.Wall)
            {
                foreach (var slot in c.Slots) // the springs, bladders and anglers on the floor
                {
                    var k = slot.Kind;
                    // Clearances are 4.5 for springs, 5.5 for bladders and 3.5 for anglers; other
                    // kinds get 0, which skips them. Crowns are exempt, and only pieces below
                    // slot.At.y + 6 count.
                    float clear = k == CanyonSlotKind.HotSpring ? 4.5f
                        : k == CanyonSlotKind.Bubble ? 5.5f
                        : k == CanyonSlotKind.Angler ? 3.5f : 0f;
                    if (clear > 0f && one.Kind != GrowthKind.Crown
                        && Near(one.At.x, one.At.z, slot.At.x, slot.At.z, clear - PuffPoint)
                        && one.At.y < slot.At.y + 6f)
                    {
                        return "on a " + k;
                    }
                }
                // the grounded kinds stay off the floor landmarks
                if ((one.Kind == GrowthKind.Weed || one.Kind == GrowthKind.SeaPen
                    || one.Kind == GrowthKind.Boulder || one.Kind == GrowthKind.BrittleStar
                    || one.Kind == GrowthKind.Cucumber)
                    && GrowthOnLandmark(c, one.At, 0.5f))
                {
                    return "on a floor landmark";
                }
            }
            return null;
        }

        // The growth standpoint sweep: for a grid of standpoints at three heights, the tiles whose
        // pieces' centre lies within StarLeast count their distinct looks as draw calls and their
        // triangles; the worst standpoint is reported.
        private static void GrowthView(CanyonGrowth growth, Canyon c, out int draws, out long tris)
        {
            // Per-tile totals of summed positions, piece counts, triangles and distinct looks;
            // boulders are left out.
            var byTile = new Dictionary<int, Vector3>();
            var count = new Dictionary<int, int>();
            var con = new Dictionary<int, HashSet<int>>();
            var weight = new Dictionary<int, long>();
            foreach (var g in growth.Items)
            {
                if (g.Kind == GrowthKind.Boulder) continue;
                byTile.TryGetValue(g.Tile, out var sum);
                count.TryGetValue(g.Tile, out int n0);
                weight.TryGetValue(g.Tile, out long wt);
                byTile[g.Tile] = sum + g.At;
                count[g.Tile] = n0 + 1;
                weight[g.Tile] = wt + GrowthTris(g);
                if (!con.TryGetValue(g.Tile, out var looks)) con[g.Tile] = looks = new HashSet<int>();
                looks.Add(g.Look);
            }
            draws = 0;
            tris = 0;
            // x runs from −120 to 120 in steps of 30, giving nine columns. z steps by at least 20
            // between Zn + 10 and Zf − 10, and each standpoint is tried at the lip, at −70 and at
            // 6 above FloorBottom.
            for (float x = -120f; x <= 120f; x += 30f)
            {
                for (float z = c.Zn + 10f; z <= c.Zf - 10f; z += Mathf.Max(20f, (c.Width - 20f) / 4f))
                {
                    foreach (float gy in new[] { c.LipY, -70f, c.FloorBottom + 6f })
                    {
                        var star = new Vector3(x, gy, z);
                        int sd = 0;
                        long st = 0;
                        foreach (var kv in byTile)
                        {
                            // A tile's centre is its mean piece position. Every tile within
                            // StarLeast adds its distinct looks as draw calls and all its
                            // triangles.
                            var q = kv.Value / count[kv.Key];
                            if ((q - star).magnitude <= StarLeast)
                            {
                                sd += con[kv.Key].Count;
                                st += weight[kv.Key];
                            }
                        }
                        // Draw calls and triangles take their maxima separately, so they may come
                        // from different standpoints.
                        draws = Mathf.Max(draws, sd);
                        tris = Math.Max(tris, st);
                    }
                }
            }
        }

        // The deep dweller plan for a canyon layout, cached for the last layout asked for.
        internal static List<DeepDweller> CanyonDeepOf(Layout lay)
        {
            // A null layout or one without a canyon gets a new empty list, which is not cached.
            if (lay == null || lay.Canyon == null) return new List<DeepDweller>();
            // The plan is rebuilt when a different layout object is asked for or none is held.
            // Repeat callers get the same cached list instance.
            if (!ReferenceEquals(_deepFor, lay) || _deepPlan == null)
            {
                _deepPlan = CanyonDeepPlan(lay);
                _deepFor = lay;
            }
            return _deepPlan;
        }

        // the canyon's deep floor area (176 u long, its width less 60 u)
        internal static float CanyonDeepArea(Canyon c) => 176f * Mathf.Max(0f, c.Width - 60f);
    }
}
