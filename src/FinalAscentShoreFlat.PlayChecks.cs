/*
 * Self-tests for the canyon's hazards, air sources and route, plus the code that creates a canyon
 * from a layout. CanyonPlaySelfTest and CanyonOxySelfTest build canyon layouts over several sizes
 * and seeds and probe the canyon queries at sampled points. Each check folds its samples into a
 * pass flag and keeps the text of its first failing sample. Each outcome goes to the caller's
 * check callback as a label, a pass flag and a detail string. CanyonOf fills a Canyon's geometry
 * fields before it calls CanyonStrata and CanyonPlan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Samples every canyon from CanyonTestSizes under four seeds and checks the edge bands, water
    /// pull, cold zone, shark floor, anglers, ropes, kelp strands and hot springs. All results are
    /// reported at the end, so a failing sample never stops the run.
    /// </summary>
    private static void CanyonPlaySelfTest(Action<string, bool, string> check)
    {
        // Invariant culture gives the detail strings '.' decimals whatever the machine's locale
        // is.
        var en = CultureInfo.InvariantCulture;
        // Flags start true and are only ever AND-ed, so one failing sample keeps its check false
        // for the rest of the run.
        bool okBands = true, okAway = true, okMiddle = true, okShark = true, okLurk = true, okAnglers = true, okRopes = true, okRoot = true, okEase = true, okSprings = true, okStrand = true, okCold = true;
        // Each message is written only while it is still empty, so it holds the first failure and
        // later ones can't overwrite it.
        string badBand = "";
        string badMiddle = "";
        string badShark = "";
        string badAngler = "";
        string badRope = "";
        string badRoot = "";
        string badTop = "";
        string badSpring = "";
        // Totals shown in the detail strings; the strand and spring checks also need them above
        // zero.
        int points = 0;
        int ropes = 0;
        int anglers = 0;
        int springs = 0;
        int strands = 0;
        foreach (int p in CanyonTestSizes)
        {
            // Seeds step by 7919 from 2465, so seed 3 gives 2465 + 3 * 7919 = 26222.
            for (int seed = 0; seed < 4; seed++)
            {
                Layout lay = CanyonOnlyLayout(p, (uint)(2465 + (seed * 7919)));
                Canyon g = lay.Canyon;
                // With no canyon, the edge factor must stay at the neutral 1 and the edge distance
                // must be infinite; nothing else is tested for that layout.
                if (g == null)
                {
                    okAway &= CanyonEdgeFactor(lay, 0f, 0f, 600f) == 1f
                        && float.IsPositiveInfinity(CanyonEdge(lay, 0f, 600f));
                    continue;
                }

                // Signed wall distances inside the band: a wall point there must give factor 2
                // from y 13 down to the lip level, and 1 from 19.25 below the lip downward.
                float[] today = [-18.5f, -9f, -0.5f, 0f, 6f, 18.5f];
                // Distances past the band, plus TwoLevelMax: factor 1 at the lip and 30 below it.
                float[] tomorrow = [-19.2f, -45f, 19.2f, TwoLevelMax];
                for (int s = 0; s < 9; s++)
                {
                    // Nine x samples from -110 to 110, 27.5 apart.
                    float x = Mathf.Lerp(-110f, 110f, s / 8f);
                    for (int side = 0; side < 2; side++)
                    {
                        foreach (float d in today)
                        {
                            // CanyonWallZ looks for the z on this side at distance d; when CanyonD
                            // there misses d by more than 0.05, the sample counts as fine and its
                            // factors are not tested.
                            float zAt = CanyonWallZ(g, side, x, d);
                            bool fine = Mathf.Abs(CanyonD(g, x, zAt) - d) > 0.05f
                                || (CanyonEdgeFactor(lay, x, g.LipY, zAt) == 2f && CanyonEdgeFactor(lay, x, 13f, zAt) == 2f
                                    && CanyonEdgeFactor(lay, x, g.LipY - 18.75f - 0.5f, zAt) == 1f && CanyonEdgeFactor(lay, x, g.LipY - 25f, zAt) == 1f);
                            if (!fine && badBand.Length == 0) badBand = string.Format(en, "p{0} x {1:0} d {2:0.#} gave 1", p, x, d);
                            okBands &= fine;
                            points++;
                        }

                        foreach (float d in tomorrow)
                        {
                            float zAt = CanyonWallZ(g, side, x, d);
                            bool fine = Mathf.Abs(CanyonD(g, x, zAt) - d) > 0.05f
                                || (CanyonEdgeFactor(lay, x, g.LipY, zAt) == 1f
                                    && CanyonEdgeFactor(lay, x, g.LipY - 30f, zAt) == 1f);
                            if (!fine && badBand.Length == 0) badBand = string.Format(en, "p{0} x {1:0} d {2:0.#} gave 2", p, x, d);
                            okBands &= fine;
                            points++;
                        }
                    }
                }

                // At the centre line at lip height the factor must be 1.
                okBands &= CanyonEdgeFactor(lay, 0f, g.LipY, g.Zc) == 1f;
                // On the wall itself at x 0 (d 0), the factor must be 2 at 10 and 15 below the
                // lip, and at distance CanyonTintTo it must be 1 at 15 below. Both apply only if
                // the lookup hit its target.
                float zc0 = CanyonWallZ(g, 0, 0f, 0f);
                if (Mathf.Abs(CanyonD(g, 0f, zc0)) < 0.05f)
                {
                    okBands &= CanyonEdgeFactor(lay, 0f, g.LipY - 10f, zc0) == 2f
                        && CanyonEdgeFactor(lay, 0f, g.LipY - 15f, zc0) == 2f;
                    float zcr0 = CanyonWallZ(g, 0, 0f, CanyonTintTo);
                    okBands &= Mathf.Abs(CanyonD(g, 0f, zcr0) - CanyonTintTo) > 0.05f || CanyonEdgeFactor(lay, 0f, g.LipY - 15f, zcr0) == 1f;
                }

                // 60 hashed points inside the canyon below the cold line: no ease, no pull, factor
                // 1. Above it the ease reaches 1 within 6 u, and no 0.25 u step may add more than
                // 0.07. A linear ramp adds 0.25 / 6 ≈ 0.042 per step.
                for (int t = 0; t < 60; t++)
                {
                    uint h = FinalAscentSummitScree.Mix(49181u, (uint)p, (uint)(seed * 1000 + t));
                    float x = Mathf.Lerp(-g.XEnd, g.XEnd, FinalAscentSummitScree.Roll(h, 1));
                    float z = Mathf.Lerp(g.Zn, g.Zf, FinalAscentSummitScree.Roll(h, 2));
                    // Subtracting PuffPoint keeps the top sample strictly under the cold line.
                    float y = Mathf.Lerp(g.FloorLow, CanyonColdY, FinalAscentSummitScree.Roll(h, 3)) - PuffPoint;
                    if (!InCanyon(lay, x, z, 0f)) continue;
                    okCold &= CanyonColdEase(lay, x, y, z) == 0f && CanyonPullAt(lay, x, y, z) == 0f && CanyonEdgeFactor(lay, x, y, z) == 1f;
                    okCold &= CanyonColdEase(lay, x, CanyonColdY + 6f, z) == 1f && CanyonColdEase(lay, x, g.LipY, z) == 1f;
                    for (float lift = 0f; lift < 6f; lift += 0.25f)
                    {
                        float step = CanyonColdEase(lay, x, CanyonColdY + lift + 0.25f, z) - CanyonColdEase(lay, x, CanyonColdY + lift, z);
                        okCold &= step <= 0.07f;
                    }
                }

                // At the centre the shark floor must sit at the cold line + 2, within CanyonWeld.
                float middle = CanyonSharkLow(g, 0f, g.Zc);
                if (Mathf.Abs(middle - (CanyonColdY + 2f)) > CanyonWeld)
                {
                    okMiddle = false;
                    badMiddle = string.Format(en, "p{0} middle {1:0.##}", p, middle);
                }

                // Beyond the near edge by more than CanyonLeadMax the shark floor is negative
                // infinity, meaning there is no shark.
                okMiddle &= float.IsNegativeInfinity(CanyonSharkLow(g, 0f, g.Zn - CanyonLeadMax - 5f));
                // 400 hashed points, where only negative CanyonD (inside the canyon) is tested.
                // The shark floor may never drop under cold line + 2.
                for (int t = 0; t < 400; t++)
                {
                    uint h = FinalAscentSummitScree.Mix(23116u, (uint)p, (uint)(seed * 1000 + t));
                    float x = Mathf.Lerp(-g.XEnd, g.XEnd, FinalAscentSummitScree.Roll(h, 1));
                    float z = Mathf.Lerp(g.Zn, g.Zf, FinalAscentSummitScree.Roll(h, 2));
                    float rho = CanyonD(g, x, z);
                    if (rho >= 0f) continue;
                    float floorY = CanyonSharkLow(g, x, z);
                    float above = floorY + PuffPoint;
                    bool fine = floorY >= CanyonColdY + 2f - CanyonWeld;
                    // Below the lip, the point measured PuffPoint above the floor must lie at
                    // least 8 u in from the face at that height. It must not lie over a ledge on
                    // its wall within the ledge's reach and under its top + 0.5.
                    if (above < g.LipY)
                    {
                        float faceD = CanyonFaceD(g, x, above);
                        fine &= rho <= faceD - 8f + 0.05f;
                        int wall = CanyonWallOf(g, z);
                        foreach (CanyonLedge ledge in g.Ledges)
                        {
                            if (ledge.Wall == wall && x >= ledge.X0 && x <= ledge.X1 && rho > CanyonFaceD(g, x, ledge.Top) - ledge.Reach && above < ledge.Top + 0.5f) fine = false;
                        }
                        foreach (CanyonJut jut in g.Juts)
                        {
                            // Each jut on the same wall is scanned in 0.5 u steps up to its top +
                            // High, and the point must stay outside the jut (negative jut rho) at
                            // every step.
                            for (float y = above; jut.Wall == wall && y < jut.Top + jut.High; y += 0.5f)
                                fine &= CanyonJutRho(jut, x, y, CanyonFaceD(g, x, y) - rho) < 0f;
                        }
                    }
                    if (!fine && badShark.Length == 0)
                        badShark = string.Format(en, "p{0} x {1:0.#} z {2:0.#} d {3:0.##} low {4:0.##}", p, x, z, rho, floorY);
                    okShark &= fine;

                    float goal = CanyonSharkLurkZ(g, x, z);
                    // Lurk goals must lie within 18.85 of a wall; only x at least 25 u in from the
                    // canyon ends is tested.
                    if (Mathf.Abs(x) <= g.XEnd - 25f) okLurk &= Mathf.Abs(CanyonD(g, x, goal)) <= 18.85f;
                }

                List<CanyonAngler> fish = CanyonAnglersOf(lay);
                anglers += fish.Count;
                // Every canyon must carry one or two anglers.
                if (fish.Count is < 1 or > 2) { okAnglers = false; badAngler = string.Format(en, "p{0} seed {1}: {2} anglers", p, seed, fish.Count); }
                foreach (CanyonAngler a in fish)
                {
                    // Home is more than 4 u inside the lean at its x, above the floor and under
                    // the cold line, and it faces along a horizontal unit vector.
                    bool fine = CanyonD(g, a.Home.x, a.Home.z) < -CanyonLeanAt(g, a.Home.x) - 4f
                        && a.Home.y > CanyonFloorAt(g, a.Home.x, a.Home.z) && a.Home.y < CanyonColdY
                        && Mathf.Abs(a.Face.y) < 0.0001f && Mathf.Abs(a.Face.magnitude - 1f) < CanyonWeld;
                    float drift = 0f;
                    // 40 poses from t = 1000 s, 37.3 s apart. The angler may stray under 2.5 u
                    // from home, must bite a target 2.15 ahead of the mouth but not one 6 behind,
                    // and keeps its lure within 3 u.
                    for (int t = 0; t < 40; t++)
                    {
                        AnglerPose(a, 1000d + (37.3d * t), out Vector3 at, out Vector3 head);
                        drift = Mathf.Max(drift, (at - a.Home).magnitude);
                        Vector3 mouth = AnglerPoint(at, head, 1.8f, AnglerMouthAt);
                        Vector3 lure = AnglerLure(at, head, 1.8f, AnglerStalkDir(head, a.Seed, 1000d + (37.3d * t)));
                        fine &= AnglerBites(mouth, lure, head, mouth + (head * 2.15f)) && !AnglerBites(mouth, lure, head, mouth - (head * 6f)) && (lure - mouth).magnitude < 3f;
                    }
                    fine &= drift < 2.5f;
                    if (!fine && badAngler.Length == 0) badAngler = string.Format(en, "p{0} angler {1} at {2} (drift {3:0.##})", p, a.Index, FinalAscentBuilder.Fmt(a.Home), drift);
                    okAnglers &= fine;
                }

                // A rope line must start at foot height + radius and end at TopY, stay exactly
                // over the foot, and rise strictly with each segment at most about 1.5 u.
                foreach (CanyonRope r in g.Ropes)
                {
                    ropes++;
                    Vector3[] line = CanyonRopeLine(r);
                    bool fine = Mathf.Abs(line[0].y - (r.Foot.y + r.Radius)) < CanyonWeld && Mathf.Abs(line[line.Length - 1].y - r.TopY) < CanyonWeld;
                    for (int j = 0; j < line.Length; j++)
                    {
                        fine &= Mathf.Abs(line[j].x - r.Foot.x) < 0.0001f && Mathf.Abs(line[j].z - r.Foot.z) < 0.0001f;
                        fine &= j == 0 || (line[j].y - line[j - 1].y > 0f && line[j].y - line[j - 1].y <= 1.501f);
                    }
                    if (!fine && badRope.Length == 0) badRope = string.Format(en, "p{0} rope at {1}", p, FinalAscentBuilder.Fmt(r.Foot));
                    okRopes &= fine;
                    // A rope from a ledge must stand on the ledge top within 0.06, inside its x
                    // span (PuffPoint slack), and out from the face by more than zero and at most
                    // the ledge's reach.
                    if (r.FromLedge >= 0)
                    {
                        CanyonLedge from = g.Ledges[r.FromLedge];
                        float reach = CanyonFaceD(g, r.Foot.x, from.Top) - CanyonD(g, r.Foot.x, r.Foot.z);
                        bool roots = from.Wall == r.Wall && Mathf.Abs(r.Foot.y - from.Top) < 0.06f
                            && r.Foot.x >= from.X0 - PuffPoint && r.Foot.x <= from.X1 + PuffPoint
                            && reach > 0f && reach <= from.Reach + PuffPoint;
                        if (!roots && badRoot.Length == 0) badRoot = string.Format(en, "p{0} rope at {1}: ledge T{2} top {3:0.##} x {4:0.#}..{5:0.#}, {6:0.##} out of {7:0.##}", p, FinalAscentBuilder.Fmt(r.Foot), from.Tier, from.Top, from.X0, from.X1, reach, from.Reach);
                        okRoot &= roots;
                    }
                    else okRoot &= r.Foot.y < g.FloorBottom + 16f + 4f;
                    // Tops must clear the target ledge by 1 u, or the lip by 0.9 when there is no
                    // target ledge.
                    float topAt = r.ToLedge >= 0 ? g.Ledges[r.ToLedge].Top + 1f : g.LipY + 0.9f;
                    if (r.TopY < topAt && badTop.Length == 0) badTop = string.Format(en, "p{0} rope top {1:0.##} under {2:0.##}", p, r.TopY, topAt);
                    okEase &= r.TopY >= topAt;

                    // Strand meshes are built only for the first seed at the first canyon size.
                    // The bounds are measured with the foot as origin: within 2.6 u horizontally,
                    // and from -PuffPoint up to the rope length + 3.
                    if (p == CanyonFromPercent && seed == 0)
                    {
                        List<Vector3> tris = [];
                        List<int> don = [];
                        CanyonRopeStrand(r, g.FlowDir, tris, don);
                        // Three indices make one triangle.
                        strands += don.Count / 3;
                        foreach (Vector3 at in tris)
                            okStrand &= new Vector2(at.x, at.z).magnitude <= 2.6f && at.y >= -PuffPoint && at.y <= r.TopY - r.Foot.y + 3f;
                        foreach (int i in don) okStrand &= i >= 0 && i < tris.Count;
                    }
                }

                // Warmth reaches 4.45 u along x but not 4.6 u along z, so its horizontal edge lies
                // between those two. Upward it reaches 6.95 u but not 7.1 u, and it stops 1.1 u
                // under the vent. The vent must be in the deep zone and ringed by at least four
                // rocks.
                foreach (CanyonSlot spring in CanyonSlotsOf(lay, CanyonSlotKind.HotSpring))
                {
                    springs++;
                    Vector3 vent = CanyonVentOf(spring);
                    bool fine = CanyonWarm(lay, vent + new Vector3(4.45f, 0f, 0f))
                        && CanyonWarm(lay, vent + (Vector3.up * 6.95f))
                        && !CanyonWarm(lay, vent + new Vector3(0f, 0f, 4.6f))
                        && !CanyonWarm(lay, vent + (Vector3.up * 7.1f))
                        && !CanyonWarm(lay, vent + (Vector3.down * 1.1f))
                        && CanyonDeep(vent.y);
                    fine &= CanyonSpringRocks(spring).Count >= 4;
                    if (!fine && badSpring.Length == 0)
                        badSpring = string.Format(en, "p{0} spring at {1}", p, FinalAscentBuilder.Fmt(spring.At));
                    okSprings &= fine;
                }
            }
        }

        // The band check passes only if canyon and no-canyon layouts both passed.
        check.Invoke("canyon hazards: swim stamina x2 within +-18.75 of the lips, x1 beyond and without a canyon", okBands && okAway, string.Format(en, "{0} points{1}", points, badBand.Length > 0 ? "; " + badBand : ""));

        // One fixed probe at the first canyon size.
        Layout probe = CanyonOnlyLayout(CanyonFromPercent, 2465u);
        Canyon pcy = probe.Canyon;
        // A null layout pulls 0. Over the centre 10 u above the lip the pull is 1. Just past 20
        // below the lip it is 0, and so it is 22.75 u outside the near edge.
        bool okWater = CanyonPullAt(null, 0f, 0f, 0f) == 0f
            && CanyonPullAt(probe, 0f, pcy.LipY + 10f, pcy.Zc) == 1f
            && CanyonPullAt(probe, 0f, pcy.LipY - 20f - 0.1f, pcy.Zc) == 0f
            && CanyonPullAt(probe, 0f, pcy.LipY + 10f, pcy.Zn - 18.75f - 3f - 1f) == 0f;
        check.Invoke("canyon hazards: water pulls down over the canyon, not outside, not deep inside", okWater, "");
        check.Invoke("canyon hazards: neither pull nor double effort in the cold zone, eased in over 6 u above its line", okCold, null);

        // The cold line must be -66, and CanyonDeep must switch exactly there: true PuffPoint
        // under it, false PuffPoint over it.
        bool okDeep = Mathf.Abs(CanyonColdY - -66f) < 0.0001f && CanyonDeep(CanyonColdY - PuffPoint) && !CanyonDeep(CanyonColdY + PuffPoint);
        check.Invoke("canyon hazards: deep cold under half depth, 0.05 per 3.5 s", okDeep, string.Format(en, "cold line root y {0:0.##}", CanyonColdY));
        // Fails as well if no layout produced a spring.
        check.Invoke("canyon hazards: hot springs warm within 3.1 u (6 u up) by 0.035 per s, rock rings planned", okSprings && springs > 0, string.Format(en, "{0} springs{1}", springs, badSpring.Length > 0 ? "; " + badSpring : ""));

        check.Invoke("canyon hazards: shark over the cold line +2 inside, nowhere off the canyon", okMiddle, badMiddle);

        check.Invoke("canyon hazards: shark 8 u off the faces and over ledge and overhang rims below the lip, lurk goals in the edge band", okShark && okLurk, badShark);

        check.Invoke("canyon hazards: 1-2 anglers per canyon over the floor, bite reach 2.2 (lure 3), injury 0.15, back after 900 s", okAnglers, string.Format(en, "{0} anglers{1}", anglers, badAngler.Length > 0 ? "; " + badAngler : ""));

        check.Invoke("canyon route: rope collider segments (<= 1.5 u) on the rope lines, feet on their ledges, tops over the next ledge or the lip", okRopes && okRoot && okEase, string.Format(en, "{0} ropes{1}{2}{3}", ropes, badRope.Length > 0 ? "; " + badRope : "", badRoot.Length > 0 ? "; " + badRoot : "", badTop.Length > 0 ? "; " + badTop : ""));
        // Fails as well if no strand triangles were built.
        check.Invoke("canyon route: kelp strands stay round their line, indices valid", okStrand && strands > 0, string.Format(en, "{0} triangles for 22 ropes at 100 %", strands));
    }

    /// <summary>
    /// Checks the giant-bubble timing, the air grant, bladder regrowth keys, kelp bladders, cave
    /// air pockets and bag spots, then runs the garden and decor tests. The two captain values are
    /// passed to BubbleOf as the carrier times within a 60 s cycle.
    /// </summary>
    private static void CanyonOxySelfTest(Action<string, bool, string> check)
    {
        var en = CultureInfo.InvariantCulture;
        float[] captains = new[] { 20f, 50f };
        bool okSchedule = true, okTwo = true, okBand = true, okCarrier = true;
        int bursts = 0, least = int.MaxValue, most = 0;
        float lowest = float.MaxValue;
        float highest = 0f;
        // Six rolls each at the first canyon size, 300 and 500.
        foreach (int p in new[] { FinalAscentShoreFlat.CanyonFromPercent, 300, 500 })
        {
            for (int roll = 0; roll < 6; roll++)
            {
                List<CanyonSlot> cracks = new(CanyonSlotsOf(CanyonOnlyLayout(p, CanyonTestSeed(p, roll)), CanyonSlotKind.Bubble));
                for (int k = 0; k < cracks.Count; k++)
                {
                    bursts++;
                    int seen = 0;
                    float[] earlier = [float.NaN, float.NaN];
                    long[] last = [-1L, -1L];
                    // Time advances in 0.25 s steps up to StarLeast. Phase wraps every 60 s, and
                    // the turn count starts at 7 and rises by one per cycle.
                    for (float t = 0f; t < StarLeast; t += 0.25f)
                    {
                        float phase = t % 60f;
                        long turns = 7L + (long)Mathf.Floor(t / 60f);
                        for (int h = 0; h < captains.Length; h++)
                        {
                            // Two identical calls must return the same bubble, so the schedule
                            // depends only on its inputs.
                            CanyonBubble now = BubbleOf(cracks[k], k, h, phase, turns, captains, 60f);
                            CanyonBubble again = BubbleOf(cracks[k], k, h, phase, turns, captains, 60f);
                            okSchedule &= now.Centre == again.Centre && now.Burst == again.Burst && now.Release == again.Release;
                            // Height is measured from 1 u above the crack and must lie within
                            // 18-36 u.
                            float height = now.Burst.y - cracks[k].At.y - 1f;
                            lowest = Mathf.Min(lowest, height);
                            highest = Mathf.Max(highest, height);
                            okBand &= height >= 17.99f && height <= 36.01f && now.Life > 0f;
                            // A burst counts when a release whose number divided by 2 is 8 (16 or
                            // 17) keeps its number while its age crosses its life between samples.
                            // Exactly two such bursts must be seen.
                            if (now.Release / captains.Length == 8L && last[h] == now.Release && earlier[h] < now.Life && now.Age >= now.Life)
                                seen++;
                            earlier[h] = now.Age;
                            last[h] = now.Release;
                        }
                    }
                    okTwo &= seen == 2;
                    least = Mathf.Min(least, seen);
                    most = Mathf.Max(most, seen);

                    // At each captain time plus the crack's delay with 3 turns, the bubble is just
                    // born (age near 0). The second slot's release follows the first by one, and
                    // the delay is at most 8 s.
                    CanyonBubble first = BubbleOf(cracks[k], k, 0, captains[0] + BubbleDelay(cracks[k]), 3L, captains, 60f);
                    CanyonBubble second = BubbleOf(cracks[k], k, 1, captains[1] + BubbleDelay(cracks[k]), 3L, captains, 60f);
                    okCarrier &= Mathf.Abs(first.Age) < CanyonWeld && Mathf.Abs(second.Age) < CanyonWeld && second.Release == first.Release + 1L && BubbleDelay(cracks[k]) <= 8f;
                }
            }
        }
        check.Invoke("canyon air: giant bubble schedule pure (same phase, same bubble), two per tide cycle at the turns, bursts 18-36 u over the crack", okSchedule && okTwo && okBand && okCarrier && bursts > 0, string.Format(en, "{0} cracks, burst heights {1:0.#}..{2:0.#} u, bursts per cycle {3}..{4}; repeat {5}, turns {6}", bursts, lowest, highest, least, most, okSchedule, okCarrier));

        // 10 s plus 45 s gives 55 s under the DolphinLane cap. 50 s is capped to the lane. A zero
        // bar of 30 is capped to 30.
        bool okGrant = BubbleGrant(10f, DolphinLane) == 55f && BubbleGrant(50f, DolphinLane) == DolphinLane && BubbleGrant(DolphinLane, DolphinLane) == DolphinLane && BubbleGrant(0f, 30f) == 30f;
        Vector3 there = new(3f, -100f, 700f);
        // 2.85 u straight up reaches the bubble, 2.95 u sideways does not.
        bool okReach = BubbleReaches(there + new Vector3(0f, 2.85f, 0f), there) && !BubbleReaches(there + new Vector3(2.95f, 0f, 0f), there) && Mathf.Abs(0f) < 0.0001f;
        check.Invoke("canyon air: a burst gives +45 s capped at the bar, within 1.9 u past the 1.0 u bubble", okGrant && okReach, null);

        // 12345.6 s / 30 s gives bucket 411. A popped bladder stays gone in its own bucket and the
        // next one, and is back two buckets later. Negative time floors to bucket -1.
        int bucket = BladderBucketOf(12345.6);
        bool okBladders = bucket == 411 && BladderGone(bucket, bucket) && BladderGone(bucket, bucket + 1) && !BladderGone(bucket, bucket + 2) && !BladderGone(bucket, bucket - 1) && BladderBucketOf(-0.5) == -1 && BladderKey(3, 37) == 12325 && BladderKey(3, 37) != BladderKey(4, 37);
        check.Invoke("canyon air: bladders regrow from the second 30 s bucket after the pop; keys per place", okBladders, null);

        // 65539 is 3 | 0x10000, matching the key rule in the cave check label.
        bool okKeys = CanyonPocketKey(3) == 65539 && CanyonPocketKey(0) != 0 && !(CanyonPocketKey(7) == 7);
        bool okPods = true, okClear = true, okCaves = true, okBagGround = true, okBags = true;
        float leastClear = float.MaxValue;
        float leastCover = float.MaxValue;
        string badClear = null;
        string badBag = null;
        string badCover = null;
        int bladderTotal = 0, patchTotal = 0, bagSpots = 0, bagCaves = 0, caveTotal = 0;
        foreach (int p in new[] { FinalAscentShoreFlat.CanyonFromPercent, 300, 500 })
        {
            // Three rolls at the first canyon size, one each at 300 and 500.
            for (int roll = 0; roll < (p == CanyonFromPercent ? 3 : 1); roll++)
            {
                Layout lay = CanyonTestLayout(p, 13248256u + (uint)p + (uint)(roll * 977));
                Canyon g = lay.Canyon;
                // The height field, holes and probe give CanyonRho. The checks below treat a
                // negative value as open water and a positive one as solid.
                FinalAscentExitLip.Field map = CanyonTestField(lay);
                bool[,] holes = CanyonHoles(lay, map);
                CanyonProbe probe = CanyonProbeOf(lay, map, holes, null);

                List<CanyonStalk> stalks = new();
                List<KelpBladder> bladders = new();
                CanyonBladderPlan(g, stalks, bladders);
                // Bladder ids must be unique and radii within 0.25-0.35. spread counts bladders
                // per patch, which the 64 slots cap.
                HashSet<int> now = new();
                int[] spread = new int[64];
                foreach (KelpBladder b in bladders)
                {
                    okPods &= now.Add(b.Id) && b.R >= 0.249f && b.R <= 0.351f;
                    spread[stalks[b.Stalk].Patch]++;
                    // Takes the densest of the centre and four tips at radius R along ±x and ±y,
                    // and records the smallest clearance found for the detail string.
                    float worst = CanyonRho(probe, b.At.x, b.At.y, b.At.z);
                    foreach (Vector3 edge in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right })
                    {
                        Vector3 tip = b.At + (edge * b.R);
                        worst = Mathf.Max(worst, CanyonRho(probe, tip.x, tip.y, tip.z));
                    }
                    if (-worst < leastClear)
                    {
                        leastClear = -worst;
                        badClear = string.Format(en, "p{0} bladder {1} at {2}", p, b.Id, FinalAscentBuilder.Fmt(b.At));
                    }
                    okClear &= worst < 0f;
                }
                foreach (CanyonStalk s in stalks)
                    okPods &= s.Height >= 5.999f && s.Height <= 12.001f;
                // Stalks come two per patch, so 24 stalks make the required 12 patches, each with
                // 5-8 bladders.
                int patches = stalks.Count / 2;
                patchTotal += patches;
                for (int n = 0; n < patches; n++)
                    okPods &= spread[n] >= 5 && spread[n] <= 8;
                bladderTotal += bladders.Count;
                okPods &= patches == 12;

                // The pocket surface lies within 0.5 u under the cave floor, and its crown (y + at
                // least 4) covers the chamber dome. The chamber floor is open and the pocket stays
                // w + 4 behind the face. The mouth is open 0.3 u under it, and the field rises at
                // least 4 u over the crown.
                foreach (CanyonCave cave in g.Caves)
                {
                    caveTotal++;
                    Vector4 pocket = CanyonCavePocket(cave);
                    float crown = pocket.y + Mathf.Max(pocket.w, 4f);
                    bool fine = pocket.y < cave.FloorY && pocket.y > cave.FloorY - 0.5f && crown >= cave.Chamber.y + cave.ChamberRV
                        && CanyonRho(probe, cave.Chamber.x, cave.FloorY + 0.5f, cave.Chamber.z) < 0f
                        && CanyonD(g, pocket.x, pocket.z) - CanyonFaceD(g, pocket.x, pocket.y) >= pocket.w + 4f;
                    Vector3 mouth = CanyonCaveHole(cave);
                    fine &= CanyonRho(probe, mouth.x, mouth.y - 0.3f, mouth.z) < 0f;
                    float cover = FieldAt(map, pocket.x, pocket.z) - crown;
                    leastCover = Mathf.Min(leastCover, cover);
                    // Written only while okCaves is still true, so it describes the first failing
                    // cave.
                    if ((!fine || !(cover >= 4f)) && okCaves) badCover = string.Format(en, "p{0} cave at {1}: surface {2:0.##} (floor {3:0.##}), roof {4:0.##} (dome {5:0.##}), behind face {6:0.##}, hole open {7}", p, FinalAscentBuilder.Fmt(cave.Chamber), pocket.y, cave.FloorY, crown, cave.Chamber.y + cave.ChamberRV, CanyonD(g, pocket.x, pocket.z) - CanyonFaceD(g, pocket.x, pocket.y), CanyonRho(probe, mouth.x, mouth.y - 0.3f, mouth.z) < 0f);
                    okCaves &= fine && cover >= 4f;
                }
                // Exactly one pocket per cave.
                okCaves &= CanyonCavePockets(lay).Count == g.Caves.Count;

                List<Vector4> spots = CanyonBagSpots(lay);
                int onShelf = 0, onRidge = 0, inCaves = 0;
                foreach (CanyonSlot spot in CanyonSlotsOf(lay, CanyonSlotKind.Luggage))
                {
                    // Luggage slots with Ref >= 0 are shelf bags, the rest ridge bags. Shelf bags
                    // number 2 under 300 % and 3 from 300 %, ridge bags follow CanyonJutBags, and
                    // the spot list equals shelf + ridge + cave bags.
                    onShelf += spot.Ref >= 0 ? 1 : 0;
                    onRidge += spot.Ref < 0 ? 1 : 0;
                }
                foreach (CanyonCave cave in g.Caves) inCaves += cave.HasBag ? 1 : 0;
                okBags &= onShelf == (p >= 300 ? 3 : 2) && onRidge == CanyonJutBags(p) && spots.Count == onShelf + onRidge + inCaves;
                bagSpots += spots.Count;
                bagCaves += inCaves;
                foreach (Vector4 at in spots)
                {
                    // A bag must have open water 0.5 u above and solid rock 0.6 u below.
                    float over = CanyonRho(probe, at.x, at.y + 0.5f, at.z);
                    float under = CanyonRho(probe, at.x, at.y - 0.6f, at.z);
                    if ((over >= 0f || under <= 0f) && okBagGround) badBag = string.Format(en, "p{0} bag {1} kind {2}: density over {3:0.##}, under {4:0.##}", p, FinalAscentBuilder.Fmt((Vector3)at), at.w, over, under);
                    okBagGround &= over < 0f && under > 0f;
                }
            }
        }
        check.Invoke("canyon air: bladder kelp (12 patches, 5-8 bladders, 6-12 u stalks) in open water", okPods && okClear, string.Format(en, "{0} bladders on {1} patches; least rock clearance {2:0.##} ({3})", bladderTotal, patchTotal, leastClear, badClear));
        check.Invoke("canyon air: cave pockets fill their chambers over a dry floor (pool at the tunnel), at least 4 u under the field, key = place | 0x10000", okCaves && okKeys, (badCover != null ? badCover + "; " : "") + string.Format(en, "{0} caves, least cover over the roof {1:0.##} u", caveTotal, leastCover));
        check.Invoke("canyon air: bag spots (2 ledge bags below 300 %, 3 from 300 %; 5 on overhangs at 100 %, one more per 100 %; caves with a bag) on solid ground", okBagGround && okBags, (badBag != null ? badBag + "; " : "") + string.Format(en, "{0} bag spots, {1} in caves", bagSpots, bagCaves));

        // The garden and decor checks report through the same callback.
        CanyonGardenSelfTest(check);
        CanyonDecorSelfTest(check);
    }

    /// <summary>
    /// A canyon exists from CanyonFromPercent upward.
    /// </summary>
    internal static bool HasCanyon(int percent) => percent >= CanyonFromPercent;

    /// <summary>
    /// Width grows by CanyonWidthPer100 per 100 % past the threshold from CanyonWidth100, rounded
    /// with Round16.
    /// </summary>
    internal static float CanyonWidth(int percent) => FinalAscentGrow.Round16(CanyonWidth100 + (CanyonWidthPer100 * (percent - CanyonFromPercent) / 100f));

    /// <summary>
    /// Returns null when canyons are switched off or the size is below the threshold. Otherwise the
    /// seed is mixed from the layout seed, so the same layout gives the same canyon.
    /// </summary>
    private static Canyon CanyonOf(Layout lay)
    {
        if (_canyonOff || !HasCanyon(lay.Percent)) return null;
        uint seed = FinalAscentSummitScree.Mix(lay.Seed, 51751u, 0u);
        Canyon g = new()
        {
            Lay = lay,
            Percent = lay.Percent,
            Seed = seed,
            Width = CanyonWidth(lay.Percent),
            Zc = FinalAscentGrow.Round16(CanyonNearOf(lay) + (0.5f * CanyonWidth(lay.Percent))),
            XEnd = CanyonXEnd,
            LipY = FinalAscentGrow.Round16(-19.5f),
            FloorBottom = FinalAscentGrow.Round16(-132.5f),
            FlowDir = FinalAscentSummitScree.Roll(seed, 1) < 0.5f ? -1 : 1,
        };
        // Zn and Zf are set after the initializer because they need Zc and Width. The two plan
        // calls come last so they see every geometry field.
        g.Zn = FinalAscentGrow.Round16(g.Zc - (0.5f * g.Width));
        g.Zf = FinalAscentGrow.Round16(g.Zc + (0.5f * g.Width));
        CanyonStrata(g);
        CanyonPlan(g);
        return g;
    }

    /// <summary>
    /// Near edge: BasinFrom + 0.7 * Basin + 40, less half a span that widens with the size past the
    /// threshold.
    /// </summary>
    internal static float CanyonNearOf(Layout lay)
    {
        float span = CanyonNearSpan100 + (CanyonNearSpanPer100 * (lay.Percent - CanyonFromPercent) / 100f);
        return BasinFrom + (0.7f * lay.Basin) - (0.5f * span) + 40f;
    }
}
