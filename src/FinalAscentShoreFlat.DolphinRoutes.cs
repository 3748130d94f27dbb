/*
 * Computes the shore flat's ground height and plans looping dolphin swim routes over that ground.
 * Height takes the floor and canyon carve, raises it by isles, dams and the front wall, then
 * blends toward a raised surface near the far end. For dolphins, DolphinPlans caches one plan list
 * per layout, DolphinsOf splits the basin lane into overlapping z slots, and DolphinBuild fills
 * each slot's water grid a budget at a time before Assemble snaps marks, keeps one connected water
 * region, joins the marks by A*, string-pulls, smooths and resamples the loop, and programs a
 * speed cycle. DolphinTravel and LoopAt then read a finished plan for distance, speed, position
 * and heading.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Zorro;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// The shore flat the climb descends onto. The ground is one terrain field: a basin, a canyon through it,
/// reefs and isles, and the front wall.
/// </summary>
internal static partial class FinalAscentShoreFlat
{
    // =====================================================================================
    // The terrain.
    // =====================================================================================

    internal static float Height(Layout lay, float x, float z)
    {
        float avoid;
        // FloorTerm also reports avoid through its out parameter; Front uses it as its side term
        // to lower the wall.
        float floor = FloorTerm(lay, x, z, out avoid);
        // The canyon can only lower the floor here; all later terms combine by max and can only
        // raise it.
        if (lay.Canyon != null) floor = Mathf.Min(floor, CanyonCarve(lay.Canyon, x, z, floor));

        // Islands and Front return negative infinity where they don't apply, so the max leaves the
        // height unchanged there.
        float h = Mathf.Max(floor, Islands(lay, x, z, floor));

        h = Mathf.Max(h, Dams(lay, x, z, floor));

        h = Mathf.Max(h, Front(lay, x, z, avoid));

        // beyond is z measured from the layout's shift; the blend toward the raised far surface
        // starts 104 units before it and ramps over 40, so at beyond = -84 the ramp input is 20/40
        // = 0.5.
        float beyond = z - lay.Shift;
        if (beyond > -104f)
        {
            float keep = FinalAscentExitLip.Smooth((beyond + 104f) / 40f);
            // A broad, slowly wobbling raised surface: with both noise terms at zero it sits at
            // 0.5 + 22 * 0.85 = 19.2.
            float chase = 0.5f + 22f * (0.85f + 0.15f * FinalAscentExitLip.Signed(x / CanyonWanderWave, beyond / CanyonWanderWave, lay.Seed ^ 2827u)) +
                1.5f * FinalAscentExitLip.Signed(x / 9f, beyond / 9f, lay.Seed ^ 2828u);
            // The target never falls below half a unit above the vanilla ground at the shifted z.
            float afloat = Mathf.Max(VanillaGround(x, beyond) + 0.5f, chase);

            // The target is never below h, so for a keep between 0 and 1 this step only raises the
            // ground, by that fraction of the gap.
            h += (Mathf.Max(h, afloat) - h) * keep;
        }
        return h;
    }

    private static float Ripple(Layout lay, float x, float z)
    {
        // u runs along the unit direction (0.8, 0.6) in 14-unit periods, warped by low-frequency
        // noise so the ridges bend.
        float u = (0.8f * x + 0.6f * z) / 14f +
            0.8f * FinalAscentExitLip.Signed(x / 41f, z / 41f, lay.Seed ^ 61698u);
        float f = u - Mathf.Floor(u);

        // Asymmetric sawtooth: rises over 70 percent of each period, falls over the last 30; at f
        // = 0.35 tri is 0.5 and the ripple is zero.
        float tri = f < 0.7f ? f / 0.7f : (1f - f) / 0.3f;
        float washed = FinalAscentExitLip.Smooth(0.5f + 0.9f * FinalAscentExitLip.Signed(x / 63f, z / 63f, lay.Seed ^ 61699u));
        // Centred on zero and capped at 0.25 times washed, so a noise gate fades the ripple out in
        // patches.
        return 0.5f * (tri - 0.5f) * washed;
    }

    internal static float Front(Layout lay, float x, float z, float side)
    {
        // Beyond the basin start the wall contributes nothing to Height's max.
        if (z >= BasinFrom) return float.NegativeInfinity;

        // o ramps from 0 at z = 15 to 1 at z = 165; at z = 90 it is 0.5.
        float o = Mathf.Clamp01((z - 15f) / 150f);

        // A per-x noise offset of up to 0.06 in o makes the wall's edge wander into bays.
        float bay = 0.06f * FinalAscentExitLip.Signed(x / 61f, 2.3f, lay.Seed ^ 3872u);
        float edge = 1f - FinalAscentExitLip.Smooth(Mathf.Clamp01(o + bay));

        // side of 1 lowers the wall to 60 percent of ArrivalRise; side of 0 keeps it full.
        float lift = ArrivalRise * (1f - 0.39999998f * side);
        float height = 0.5f + lift * edge;

        // The flank-plate weight o(1-o)*4 is 0 at both ends of the ramp and 1 at its middle, so
        // plates sit only on the slope.
        height += 0.8f * FinalAscentExitLip.Signed(x / 11f, z / 11f, lay.Seed ^ 3873u) +
                  FlankPlate(x, z, lay.Seed ^ 3874u, 9f, 2.2f, 0.25f, height) * (o * (1f - o) * 4f);
        return height;
    }

    /// <summary>Max over the bucket's islands.</summary>
    private static float Islands(Layout lay, float x, float z, float floor)
    {
        float best = float.NegativeInfinity;
        if (lay.Buckets == null || lay.Buckets.Length == 0) return best;

        // Isles are bucketed by z rows of size Bucket starting at FrontZ; only the row holding z
        // is searched, so an isle must be listed in every bucket it reaches.
        int b = Mathf.FloorToInt((z - FrontZ) / Bucket);
        if (b < 0 || b >= lay.Buckets.Length) return best;
        var cell = lay.Buckets[b];
        if (cell == null) return best;
        foreach (int i in cell)
            best = Mathf.Max(best, IslandHeight(lay.Islands[i], x, z, floor));
        return best;
    }

    internal static float IslandHeight(Island one, float x, float z, float floor)
    {
        // Nonzero kinds use their own shape code; kind 0 is the round, bumpy isle below.
        if (one.Kind != 0) return ShapeHeight(one, x, z, floor);

        float dx = x - one.X;
        float dz = z - one.Z;
        float r2 = dx * dx + dz * dz;
        // Squared-distance test skips the square root for points outside the isle's reach.
        if (r2 >= one.Reach * one.Reach) return float.NegativeInfinity;

        float r = Mathf.Sqrt(r2);
        // At the exact centre the direction falls back to +x so the noise lookup stays defined.
        float ux = r > 1e-4f ? dx / r : 1f;
        float uz = r > 1e-4f ? dz / r : 0f;
        // The noise is sampled from the direction only, not the distance, so the outline radius
        // varies with angle alone and traces a closed star-like curve.
        float bumps = FinalAscentSummitScree.Noise(one.X * PuffPoint + ux * CritterFootFar, one.Z * PuffPoint + uz * CritterFootFar, one.Seed);
        // bumps of 0 and 1 would give 0.78 and 1.22 times Radius.
        float outline = one.Radius * (0.78f + 0.44f * bumps);

        float top = one.Top + 0.5f * FinalAscentExitLip.Signed(x * 0.13f, z * 0.13f, one.Seed ^ 123u);

        if (one.Reef) top += ReefPlates(one, x, z);

        if (one.PoolR > 0) top = PoolTop(one, x, z, top);

        /// <summary>Rim flat to 0.45*outline, then the fall to the floor.</summary>
        float flat = outline * 0.45f;
        // Inside 45 percent of the outline the top stays flat.
        if (r <= flat) return top;

        // k runs 0 at the flat rim to 1 at outline plus Flank; the max with 1 avoids dividing by
        // zero. With outline 20, flat 9 and Flank 10, r = 19.5 gives k = 0.5.
        float k = Mathf.Clamp01((r - flat) / Mathf.Max(1f, outline + one.Flank - flat));
        // The fall ends one unit below the floor, so at k = 1 the isle sinks under the floor and
        // Height's max picks the floor without a seam.
        float heaved = top - (top - (floor - 1f)) * FinalAscentExitLip.Smooth(k);

        /// <summary>Flank ridges, added over k(1-k)*4, only on isles topping the tide.</summary>
        if (one.Top - 0.5f > TideHigh)
            heaved += FlankPlate(x, z, one.Seed ^ 156u, 7f, 1.6f, 0.25f, heaved) * k * (1f - k) * 4f;
        return heaved;
    }
    internal static List<DolphinPlan> DolphinPlans(int place)
    {
        // Non-shore places and non-chain builds share the NoDolphins list.
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place)) return NoDolphins;
        Layout lay = LayoutFor(FinalAscentChain.Instances[place]);
        if (lay == null) return NoDolphins;

        KeyValuePair<Layout, List<DolphinPlan>> cached;
        // The cache is reused only while the place still maps to the same Layout instance; a
        // rebuilt layout recomputes plans.
        if (DolphinKept.TryGetValue(place, out cached) && ReferenceEquals(cached.Key, lay)) return cached.Value;
        List<DolphinPlan> made = DolphinsOf(lay);
        DolphinKept[place] = new KeyValuePair<Layout, List<DolphinPlan>>(lay, made);
        return made;
    }

    internal static int DolphinCount(Layout lay)
    {
        // One group per Round16(FlatWhole) of basin length, at least one; the -0.001 keeps an
        // exact ratio such as 2.0 from rounding up to 3.
        int groups = Mathf.Max(1, Mathf.CeilToInt(lay.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole) - 1e-3f));
        int count = 0;
        for (int i = 0; i < groups; i++)
            count += FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(lay.Seed ^ 53279u, 192u, (uint)i), 1) < 0.5f ? 1 : 0;
        return count;
    }

    internal static List<DolphinPlan> DolphinsOf(Layout lay)
    {
        var plans = new List<DolphinPlan>();
        int count = DolphinCount(lay);
        if (count == 0) return plans;

        float z0 = 188f;
        // The lane runs from z = 188 to 18 units short of the basin end.
        float z1 = lay.BasinEnd - 10f - 8f;

        /// <summary>The canyon's z-interval, with margin, is cut out of the lane; the slots split
        /// what's left equally.</summary>
        float lo = 0f, cut = 0f;
        if (lay.Canyon != null)
        {
            lo = Mathf.Max(z0, lay.Canyon.Zn - 6f - 8f);
            cut = Mathf.Max(0f, Mathf.Min(z1, lay.Canyon.Zf + 6f + 8f) - lo);
        }
        // Example: lane 188..588 with a canyon at 300..340 gives lo 286 and cut 68; two dolphins
        // then get width (400 - 68) / 2 = 166.
        float width = (z1 - z0 - cut) / count;

        // Maps a lane coordinate that lies past the canyon start forward by the cut length, so
        // slots skip the canyon.
        float Past(float v) { return cut > 0f && v >= lo ? v + cut : v; }

        // Slots overlap neighbours by 20 on each side, clamped to the lane; in the example slot 0
        // spans 188..442 and slot 1 spans 402..588.
        for (int k = 0; k < count; k++)
            plans.Add(new DolphinPlan
            {
                Slot = k,
                Of = count,
                Seed = FinalAscentSummitScree.Mix(lay.Seed ^ 53279u, 208u, (uint)k),
                Z0 = Mathf.Max(z0, Past(z0 + width * k - 20f)),
                Z1 = Mathf.Min(z1, Past(z0 + width * (k + 1) + 20f)),
            });
        return plans;
    }

    /// <summary>Spread across frames.</summary>
    internal static bool DolphinBuild(Layout lay, DolphinPlan p, int budget)
    {
        // State -1 means assembly failed and 1 means a loop is ready; both end the build.
        if (p.State != 0) return true;
        if (p.Water == null)
        {
            // 31 columns 8 units apart span x from -120 to 120, and rows step 8 units from Z0.
            p.NX = Mathf.FloorToInt(2f * 120f / 8f) + 1;
            p.GX = -0.5f * (p.NX - 1) * 8f;
            p.NZ = Mathf.Max(1, Mathf.FloorToInt((p.Z1 - p.Z0) / 8f) + 1);
            p.GZ = p.Z0;
            p.Water = new byte[p.NX * p.NZ];
            p.Row = 0;
        }

        // Each row costs NX from the budget; a positive budget always finishes at least one row,
        // and the last row may overshoot it.
        while (p.Row < p.NZ && budget > 0)
        {
            float z = p.GZ + p.Row * 8f;
            for (int i = 0; i < p.NX; i++)
                p.Water[p.Row * p.NX + i] = DolphinOpen(lay, p.GX + i * 8f, z);
            budget -= p.NX;
            p.Row++;
        }
        // False tells the caller to call again on a later frame with fresh budget.
        if (p.Row < p.NZ) return false;

        Assemble(lay, p);
        // The grid is only needed during Assemble and is dropped afterwards.
        p.Water = null;
        return true;
    }

    /// <summary>0 where blocked or dry, 1 where a probe around the point reads shallow, 2 for deep.</summary>
    private static byte DolphinOpen(Layout lay, float x, float z)
    {
        // Points beyond the grid's x span, inside blocked areas, or with ground above 6 are dry.
        if (Mathf.Abs(x) > 120f || DolphinBlocked(lay, x, z)) return 0;
        if (DolphinGround(lay, x, z) > 6f) return 0;
        float sink = 6f;
        // Five probes, the centre and four points 2.5 units away; any probe with ground above 6
        // marks the cell shallow.
        for (int i = 0; i < 5; i++)
        {
            float px = x + (i == 1 ? 2.5f : i == 2 ? -2.5f : 0f);
            float pz = z + (i == 3 ? 2.5f : i == 4 ? -2.5f : 0f);
            if (DolphinGround(lay, px, pz) > sink) return 1;
        }
        return 2;
    }

    internal static float DolphinGround(Layout lay, float x, float z)
    {
        // Decor on the floor counts as ground, so water over it reads as shallower.
        return Mathf.Max(Height(lay, x, z), FloorDecorTop(lay, x, z));
    }

    /// <summary>Canyon interior, piece feet, the statue spot and the rest area.</summary>
    private static bool DolphinBlocked(Layout lay, float x, float z)
    {
        // The canyon test uses a 6-unit margin.
        if (InCanyon(lay, x, z, 6f)) return true;
        foreach (Piece p in lay.Pieces)
        {
            float dx = x - p.X, dz = z - p.Z;
            // A piece blocks a radius of 6 plus 6 per unit of scale.
            float foot = 6f + 6f * p.Scale;
            if (dx * dx + dz * dz < foot * foot) return true;
        }
        if (StatueSpot(lay, out Vector2 spot))
        {
            float dx = x - spot.x, dz = z - spot.y;
            if (dx * dx + dz * dz < 49f) return true; /// <summary>its own foot plus walking room</summary>
        }
        if (lay.Rest != null)
        {
            // The rest area blocks its reach plus 6.
            float dx = x - lay.Rest.X, dz = z - lay.Rest.Z, reach = lay.Rest.Reach + 6f;
            if (dx * dx + dz * dz < reach * reach) return true;
        }
        return false;
    }

    private static void Assemble(Layout lay, DolphinPlan p)
    {
        // Set first so every early return below leaves the plan failed rather than pending.
        p.State = -1;
        float span = p.Z1 - p.Z0;
        // One mark per DolphinLane of span, between 3 and 40 per pass.
        int n = Mathf.Clamp(Mathf.RoundToInt(span / FinalAscentShoreFlat.DolphinLane), 3, 40);

        var keep = new List<int>();
        var outlet = new float[n];
        // Pass 0 walks the marks forward on the +x side; pass 1 walks them back on the -x side, so
        // the marks trace one circuit.
        for (int round = 0; round < 2; round++)
            for (int k = 0; k < n; k++)
            {
                int j = round == 0 ? k : n - 1 - k;
                uint h = FinalAscentSummitScree.Mix(p.Seed, (uint)(935 + round), (uint)j);
                // Each mark sits at its slot's centre in z, jittered by up to 0.3 of the slot
                // pitch either way.
                float pz = p.Z0 + (j + 0.5f + 0.6f * (FinalAscentSummitScree.Roll(h, 1) - 0.5f)) * span / n;

                float px;
                if (round == 0)
                    px = outlet[j] = Mathf.Lerp(FinalAscentShoreFlat.CaveRockCut, 0.8f, FinalAscentSummitScree.Roll(h, 2)) * 8f * 15f;
                else
                    px = Mathf.Clamp(-0.5f * outlet[j] + Mathf.Lerp(FinalAscentShoreFlat.BedPatchBare, 0.45f, FinalAscentSummitScree.Roll(h, 2)) * 8f * 15f, -8f * 12.75f, FinalAscentShoreFlat.CanyonJutDeep);

                int pick = Snap(p, px, pz);
                // A mark that snaps to the same cell as the previous one is dropped; marks with no
                // deep cell within reach are skipped.
                if (pick >= 0 && (keep.Count == 0 || keep[keep.Count - 1] != pick)) keep.Add(pick);
            }
        // The loop closes on itself, so a last mark equal to the first is a duplicate.
        if (keep.Count > 1 && keep[0] == keep[keep.Count - 1]) keep.RemoveAt(keep.Count - 1);

        /// <summary>Keep the water component holding the most marks.</summary>
        int[] part = Parts(p);
        var zone = new Dictionary<int, int>();
        int best = -1, most = 0;
        foreach (int k in keep)
        {
            zone.TryGetValue(part[k], out int score);
            zone[part[k]] = score = score + 1;
            // The first region to reach the highest count wins ties, because the test is strict.
            if (score > most) { most = score; best = part[k]; }
        }
        p.Marks = keep.Count;
        keep.RemoveAll(k => part[k] != best);
        p.Kept = keep.Count;

        int deep = 0;
        foreach (byte b in p.Water) deep += b == 2 ? 1 : 0;
        p.DeepShare = (float)deep / p.Water.Length;
        // Fewer than three marks cannot form a loop; the plan stays failed but keeps its
        // statistics.
        if (keep.Count < 3) return;

        /// <summary>A* snap to snap joins the marks into one loop.</summary>
        var cells = new List<int>();
        for (int k = 0; k < keep.Count; k++)
        {
            // Legs wrap from the last mark back to the first; any unreachable pair aborts the
            // loop.
            List<int> leg = Route(p, keep[k], keep[(k + 1) % keep.Count]);
            if (leg == null) return;
            // Each leg's last cell is the next leg's first, so it is skipped to avoid duplicates.
            for (int i = 0; i + 1 < leg.Count; i++) cells.Add(leg[i]);
        }

        var raw = new List<Vector2>(cells.Count + 1);
        foreach (int c in cells) raw.Add(CellCentre(p, c));
        // Repeating the first point closes the polyline for Pull and Chaikin.
        raw.Add(raw[0]);

        /// <summary>The route is string-pulled, then Chaikin-smoothed; a smooth loop that reads shallow
        /// resamples from the pull instead.</summary>
        var pulled = Pull(p, raw);
        var smooth = Chaikin(Chaikin(pulled));
        Resample(p, smooth);
        p.Smoothed = true;
        p.Shallow = CountShallow(lay, p);
        if (p.Shallow > 0)
        {
            Resample(p, pulled);
            p.Smoothed = false;
            p.Shallow = CountShallow(lay, p);
        }
        // Loops shorter than 32 units are rejected and leave State at -1.
        if (p.Length < 32f) return;
        Program(p);
        p.State = 1;
    }

    private static Vector2 CellCentre(DolphinPlan p, int c)
    {
        // Cell index c = j * NX + i, so c % NX is the column and c / NX the row.
        return new Vector2(p.GX + c % p.NX * 8f, p.GZ + c / p.NX * 8f);
    }

    private static bool DeepCell(DolphinPlan p, int i, int j)
    {
        // Out-of-range cells count as neither deep nor water, so searches need no separate bounds
        // checks.
        return i >= 0 && j >= 0 && i < p.NX && j < p.NZ && p.Water[j * p.NX + i] >= 2;
    }

    private static bool WaterCell(DolphinPlan p, int i, int j)
    {
        return i >= 0 && j >= 0 && i < p.NX && j < p.NZ && p.Water[j * p.NX + i] >= 1;
    }

    /// <summary>Nearest deep grid cell to a point, innermost ring first, at most 6 rings out.</summary>
    private static int Snap(DolphinPlan p, float x, float z)
    {
        // Nearest grid node to the point, which may lie outside the grid.
        int I = Mathf.RoundToInt((x - p.GX) / 8f), J = Mathf.RoundToInt((z - p.GZ) / 8f);
        for (int r = 0; r <= 6; r++)
        {
            int at = -1;
            float d2 = float.MaxValue;
            for (int dj = -r; dj <= r; dj++)
                for (int di = -r; di <= r; di++)
                {
                    // Only cells on the square ring of Chebyshev radius r are tested; within a
                    // ring the smallest Euclidean offset wins, the first in scan order on ties.
                    if (Mathf.Max(Mathf.Abs(di), Mathf.Abs(dj)) != r) continue;
                    if (!DeepCell(p, I + di, J + dj)) continue;
                    float d = di * di + dj * dj;
                    if (d < d2) { d2 = d; at = (J + dj) * p.NX + I + di; }
                }
            if (at >= 0) return at;
        }
        // No deep cell within 6 rings (48 units) yields -1.
        return -1;
    }

    private static bool Move(DolphinPlan p, int i, int j, int di, int dj)
    {
        if (!WaterCell(p, i + di, j + dj)) return false;
        // A diagonal step needs both side neighbours to be water, so paths never cut a dry corner.
        return di == 0 || dj == 0 || (WaterCell(p, i + di, j) && WaterCell(p, i, j + dj));
    }

    /// <summary>Permitted cells only, corner-cut-free 8-connectivity.</summary>
    private static int[] Parts(DolphinPlan p)
    {
        int n = p.NX * p.NZ;
        var part = new int[n];
        // -1 marks unlabelled cells; dry cells stay -1.
        for (int i = 0; i < n; i++) part[i] = -1;
        var flood = new Queue<int>();
        int parts = 0;
        for (int c0 = 0; c0 < n; c0++)
        {
            // Labels run 0, 1, 2 in scan order, and Parts uses the same Move rule as Route, so any
            // two cells with the same label can reach each other.
            if (p.Water[c0] == 0 || part[c0] >= 0) continue;
            part[c0] = parts;
            flood.Enqueue(c0);
            while (flood.Count > 0)
            {
                int at = flood.Dequeue();
                int i = at % p.NX, j = at / p.NX;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        if (di == 0 && dj == 0) continue;
                        if (!Move(p, i, j, di, dj)) continue;
                        if (part[(j + dj) * p.NX + i + di] >= 0) continue;
                        part[(j + dj) * p.NX + i + di] = parts;
                        flood.Enqueue((j + dj) * p.NX + i + di);
                    }
            }
            parts++;
        }
        return part;
    }

    /// <summary>8-way A* (octile guess) over permitted cells: deep moves cost 1, shallow 4;
    /// corner-cut-free.</summary>
    private static List<int> Route(DolphinPlan p, int from, int to)
    {
        int n = p.NX * p.NZ;
        var g = new float[n];
        var back = new int[n];
        for (int c = 0; c < n; c++) { g[c] = float.MaxValue; back[c] = -1; }
        var heap = new List<KeyValuePair<float, int>>();
        g[from] = 0f;
        // Heap entries are (g + guess, cell); g holds the best cost found so far.
        Push(heap, new KeyValuePair<float, int>(Guess(p, from, to), from));
        while (heap.Count > 0)
        {
            var pop = Pop(heap);
            int c = pop.Value;
            // Walks back pointers from the target to from, then reverses to give from..to.
            if (c == to) { var way = new List<int>(); for (int k = to; k >= 0; k = back[k]) { way.Add(k); if (k == from) break; } way.Reverse(); return way; }
            // Stale heap entries left from an earlier, worse cost are skipped instead of removed.
            if (pop.Key > g[c] + Guess(p, c, to) + 1e-3f) continue;
            int ci = c % p.NX, cj = c / p.NX;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    if (!Move(p, ci, cj, di, dj)) continue;
                    int at = (cj + dj) * p.NX + ci + di;
                    // A step's cost depends on the cell entered: 1 or 1.414 into deep water, four
                    // times that into shallow.
                    float js = g[c] + ((di != 0 && dj != 0) ? 1.41421356f : 1f) * (p.Water[at] >= 2 ? 1f : 4f);
                    if (js >= g[at]) continue;
                    g[at] = js;
                    back[at] = c;
                    Push(heap, new KeyValuePair<float, int>(js + Guess(p, at, to), at));
                }
        }
        return null;
    }

    private static float Guess(DolphinPlan p, int a, int b)
    {
        int di = Mathf.Abs(a % p.NX - b % p.NX), dj = Mathf.Abs(a / p.NX - b / p.NX);
        // Octile distance: with di = 3 and dj = 1 it gives 3 + 0.414 = 3.414; no move costs less
        // than this, so the estimate never exceeds the true cost.
        return Mathf.Max(di, dj) + 0.41421357f * Mathf.Min(di, dj);
    }

    // Tiny binary heap keyed ascending by .Key, ties broken by ascending .Value.
    private static void Push(List<KeyValuePair<float, int>> heap, KeyValuePair<float, int> item)
    {
        heap.Add(item);
        for (int i = heap.Count - 1; i > 0;)
        {
            int parent = (i - 1) / 2;
            if (Before(heap[parent], heap[i])) break;
            // Sift up while the parent does not come before the child.
            var swap = heap[parent]; heap[parent] = heap[i]; heap[i] = swap;
            i = parent;
        }
    }

    private static KeyValuePair<float, int> Pop(List<KeyValuePair<float, int>> heap)
    {
        var top = heap[0];
        // With one element left, the last entry overwrites itself and is removed, leaving an empty
        // heap.
        int last = heap.Count - 1;
        heap[0] = heap[last];
        heap.RemoveAt(last);
        for (int i = 0;;)
        {
            int left = 2 * i + 1, right = left + 1, best = i;
            if (left < heap.Count && !Before(heap[best], heap[left])) best = left;
            if (right < heap.Count && !Before(heap[best], heap[right])) best = right;
            if (best == i) break;
            var swap = heap[best]; heap[best] = heap[i]; heap[i] = swap;
            i = best;
        }
        return top;
    }

    private static bool Before(KeyValuePair<float, int> a, KeyValuePair<float, int> b)
    {
        // Equal keys order by cell index, so pops are deterministic.
        return a.Key < b.Key || (a.Key == b.Key && a.Value <= b.Value);
    }

    /// <summary>The straight sight between two points stays in deep water: sampled every 2u, each
    /// sample's four surrounding cells deep.</summary>
    private static bool Sight(DolphinPlan p, Vector2 a, Vector2 b)
    {
        // At least one step, so samples fall at most 2 units apart and both endpoints are tested.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 2f));
        for (int s = 0; s <= steps; s++)
        {
            Vector2 v = Vector2.Lerp(a, b, (float)s / steps);
            float u = (v.x - p.GX) / 8f, w = (v.y - p.GZ) / 8f;
            int i = Mathf.FloorToInt(u), j = Mathf.FloorToInt(w);
            // Stricter than routing, which may cross shallow cells: each sample needs all four
            // surrounding grid nodes deep.
            if (!DeepCell(p, i, j) || !DeepCell(p, i + 1, j) || !DeepCell(p, i, j + 1) || !DeepCell(p, i + 1, j + 1)) return false;
        }
        return true;
    }

    /// <summary>A grid snap path string-pulled to sight-clear corners.</summary>
    private static List<Vector2> Pull(DolphinPlan p, List<Vector2> rough)
    {
        var loop = new List<Vector2> { rough[0] };
        for (int i = 0; i < rough.Count - 1;)
        {
            // Looks at most 48 points ahead.
            int far = Mathf.Min(rough.Count - 1, i + 48);
            while (far > i + 1 && !Sight(p, rough[i], rough[far])) far--;
            loop.Add(rough[far]);
            i = far;
        }
        return loop;
    }

    private static List<Vector2> Chaikin(List<Vector2> loop)
    {
        var smooth = new List<Vector2>(loop.Count * 2);
        for (int i = 0; i + 1 < loop.Count; i++)
        {
            // Each edge is replaced by its quarter and three-quarter points, cutting every corner;
            // m points become 2(m - 1) points plus the closing repeat.
            smooth.Add(Vector2.Lerp(loop[i], loop[i + 1], 0.25f));
            smooth.Add(Vector2.Lerp(loop[i], loop[i + 1], 0.75f));
        }
        smooth.Add(smooth[0]);
        return smooth;
    }

    /// <summary>Arc-length-uniform points, spacing close to 2u.</summary>
    private static void Resample(DolphinPlan p, List<Vector2> loop)
    {
        float total = 0f;
        for (int i = 0; i + 1 < loop.Count; i++) total += Vector2.Distance(loop[i], loop[i + 1]);
        // At least 8 points; a 100-unit loop gives 50 points with Step 2.
        int n = Mathf.Max(8, Mathf.RoundToInt(total / 2f));
        p.Length = total;
        p.Step = total / n;
        p.PX = new float[n];
        p.PZ = new float[n];
        int seg = 0;
        float travelled = 0f;
        for (int k = 0; k < n; k++)
        {
            // The last sample falls one step short of the start, so PX and PZ hold the loop open
            // and callers wrap the index.
            float target = k * p.Step;
            // The seg + 2 bound keeps seg + 1 a valid index even if rounding leaves the target
            // past the end.
            while (seg + 2 < loop.Count && travelled + Vector2.Distance(loop[seg], loop[seg + 1]) < target)
            {
                travelled += Vector2.Distance(loop[seg], loop[seg + 1]);
                seg++;
            }
            float len = Mathf.Max(Vector2.Distance(loop[seg], loop[seg + 1]), 1e-5f);
            Vector2 v = Vector2.Lerp(loop[seg], loop[seg + 1], Mathf.Clamp01((target - travelled) / len));
            p.PX[k] = v.x;
            p.PZ[k] = v.y;
        }
    }

    /// <summary>Loop points whose ground reads shallow.</summary>
    private static int CountShallow(Layout lay, DolphinPlan p)
    {
        // Slightly looser than the grid's 6 threshold.
        float sink = 6.375f;
        int n = 0;
        for (int k = 0; k < p.PX.Length; k++)
            if (DolphinGround(lay, p.PX[k], p.PZ[k]) > sink) n++;
        return n;
    }

    /// <summary>A cycle of ten phases, cruising or sprinting, never two sprints in a row.</summary>
    private static void Program(DolphinPlan p)
    {
        const int k = 10;
        p.Len = new float[k]; p.Speed = new float[k]; p.StartT = new float[k]; p.StartS = new float[k];
        p.Jumps = new bool[k];
        bool sprinted = false;
        // Starting with last true keeps phase 0 from sprinting; the i < k - 1 test keeps phase 9
        // from sprinting, so no two sprints touch even across the cycle wrap.
        bool last = true;
        for (int i = 0; i < k; i++)
        {
            uint h = FinalAscentSummitScree.Mix(p.Seed, 23533, (uint)i);
            bool sprint = !last && FinalAscentSummitScree.Roll(h, 1) < 0.6f && i < k - 1;
            SetPhase(p, i, sprint, h);
            sprinted |= sprint;
            last = sprint;
        }
        // Forces phase 1 to sprint with the same hash it drew in the loop; phases 0 and 2 did not
        // sprint, so the no-adjacent-sprint rule holds.
        if (!sprinted) SetPhase(p, 1, true, FinalAscentSummitScree.Mix(p.Seed, 23533u, 1u));
        float t = 0f, s = 0f;
        // Cumulative start time and start distance of each phase within one cycle.
        for (int i = 0; i < k; i++) { p.StartT[i] = t; p.StartS[i] = s; s += PhaseDistance(p, i, p.Len[i]); t += p.Len[i]; }
        p.CycleT = t;
        p.CycleS = s;
        // A random starting arc length and three random phase angles in radians desynchronise
        // dolphins.
        p.Start = p.Length * FinalAscentSummitScree.Roll(p.Seed, 7);
        p.P1 = 2 * (float)Math.PI * FinalAscentSummitScree.Roll(p.Seed, 8);
        p.P2 = 2 * (float)Math.PI * FinalAscentSummitScree.Roll(p.Seed, 9);
        p.P3 = 2 * (float)Math.PI * FinalAscentSummitScree.Roll(p.Seed, 10);
        p.JumpShift = 0.2f * 120 * FinalAscentSummitScree.Roll(p.Seed, 11);
    }

    private static void SetPhase(DolphinPlan p, int k, bool sprint, uint r)
    {
        // Sprints last 5 to 9 seconds at 8 to 10 units per second; cruises last 8 to 16 seconds at
        // 2.8 to 4.2.
        p.Len[k] = sprint ? Mathf.Lerp(5f, 9f, FinalAscentSummitScree.Roll(r, 2)) : Mathf.Lerp(8f, 16f, FinalAscentSummitScree.Roll(r, 2));
        p.Speed[k] = sprint ? Mathf.Lerp(8f, 10f, FinalAscentSummitScree.Roll(r, 3)) : Mathf.Lerp(2.8f, 4.2f, FinalAscentSummitScree.Roll(r, 3));
        p.Jumps[k] = sprint && FinalAscentSummitScree.Roll(r, 4) < 0.65f;
    }

    /// <summary>Distance covered to time x into phase k, closed form.</summary>
    private static float PhaseDistance(DolphinPlan p, int k, float x)
    {
        // Speed ramps linearly from the previous phase's speed over min(1.8, Len) seconds.
        float v0 = p.Speed[(k + 10 - 1) % 10], v1 = p.Speed[k], rate = Mathf.Min(1.8f, p.Len[k]);
        // The integral of that ramp: from speed 3 to 9 over 1.8 seconds, both branches give 10.8
        // at x = 1.8, so distance stays continuous.
        return x >= rate ? 0.5f * (v0 + v1) * rate + v1 * (x - rate) : v0 * x + (v1 - v0) * x * x / (2f * rate);
    }

    /// <summary>Travelled distance at game time tau, the local speed and jump fraction blended across 1.8s
    /// of acceleration.</summary>
    internal static double DolphinTravel(DolphinPlan p, double tau, out float speed, out float jump)
    {
        // Double keeps precision for large game times before wrapping into one cycle.
        double periods = Math.Floor(tau / p.CycleT);
        float w = (float)(tau - periods * p.CycleT);
        // Finds the last phase whose start time is not after w; phase 9 covers the tail of the
        // cycle.
        int k = 9;
        for (int i = 1; i < 10; i++)
            if (w < p.StartT[i]) { k = i - 1; break; }
        float f = Mathf.Clamp(w - p.StartT[k], 0f, p.Len[k]);
        int prev = (k + 10 - 1) % 10;
        float rate = Mathf.Min(1.8f, p.Len[k]);
        float b = f < rate ? f / rate : 1f;
        speed = Mathf.Lerp(p.Speed[prev], p.Speed[k], b);
        jump = Mathf.Lerp(p.Jumps[prev] ? 1f : 0f, p.Jumps[k] ? 1f : 0f, b);
        // Whole cycles, plus the phase start, plus distance within the phase, plus the random
        // start; the result is not wrapped to the loop length.
        return periods * p.CycleS + p.StartS[k] + PhaseDistance(p, k, f) + p.Start;
    }

    /// <summary>Position, normal and straight fraction at arc-length u.</summary>
    private static void LoopAt(DolphinPlan p, float u, out float x, out float z, out float nx, out float nz, out float straight)
    {
        int n = p.PX.Length;
        float f = u / p.Step;
        // i0 is clamped to the point range and i1 wraps to 0 after the last point.
        int i0 = Mathf.Clamp(Mathf.FloorToInt(f), 0, n - 1), i1 = (i0 + 1) % n;
        float b = Mathf.Clamp01(f - i0);
        x = Mathf.Lerp(p.PX[i0], p.PX[i1], b);
        z = Mathf.Lerp(p.PZ[i0], p.PZ[i1], b);
        // Tangents come from central differences three points either side, blended between the two
        // neighbouring points.
        Vector2 u0 = Along(p, i0, 3), u1 = Along(p, i1, 3);
        Vector2 tangent = Vector2.Lerp(u0, u1, b);
        tangent = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : new Vector2(0f, 1f);
        // The normal is the tangent rotated 90 degrees.
        nx = -tangent.y;
        nz = tangent.x;
        straight = Mathf.Lerp(Straight(p, i0), Straight(p, i1), b);
    }

    private static Vector2 Along(DolphinPlan p, int k, int w)
    {
        int n = p.PX.Length;
        // The double modulo wraps negative indices: with n = 50, k = 1 and w = 3, a is 48.
        int a = ((k - w) % n + n) % n, c = (k + w) % n;
        Vector2 d = new Vector2(p.PX[c] - p.PX[a], p.PZ[c] - p.PZ[a]);
        return d.sqrMagnitude > 1e-8f ? d.normalized : new Vector2(0f, 1f);
    }

    /// <summary>Agreement of the 8m approach and departure headings: (dot-0.5)/0.5, clamped 0..1.</summary>
    private static float Straight(DolphinPlan p, int k)
    {
        int n = p.PX.Length;
        // About 8 units of loop either side; with Step 2 this is 4 points.
        int w = Mathf.Max(1, Mathf.RoundToInt(8f / p.Step));
        int a = ((k - w) % n + n) % n, c = (k + w) % n;
        Vector2 approach = new Vector2(p.PX[k] - p.PX[a], p.PZ[k] - p.PZ[a]);
        Vector2 departure = new Vector2(p.PX[c] - p.PX[k], p.PZ[c] - p.PZ[k]);
        if (approach.sqrMagnitude < 1e-8f || departure.sqrMagnitude < 1e-8f) return 1f;
        // A straight run gives 1; turns of 60 degrees or more give 0; a dot of 0.75 gives 0.5.
        return Mathf.Clamp01((Vector2.Dot(approach.normalized, departure.normalized) - 0.5f) / 0.5f);
    }
}
