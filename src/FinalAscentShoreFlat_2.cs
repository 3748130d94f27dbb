/*
 * Builds island shapes for a procedural shore layout, samples terrain heights, and estimates how
 * much decor and kelp can be in view at once. KindOf picks an island kind from a roll, and Shape
 * fills its dimensions from fixed roll channels. Settle then turns those dimensions into axis
 * endpoints and reach radii (Solid, Body, Far), which Axis, BodyOf, SolidOf and ShapeHeight read,
 * so Shape must come before Settle. ShapeHeight sends each kind to its own height function, and a
 * point outside the island gets negative infinity so callers can take the maximum over islands.
 * DecorSeenMost and KelpSeenMost sweep a sample grid along the basin and keep the worst case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Returns the largest weighted decor count seen from any sample point and sets pieces to the
    /// layout's total piece count. Each entry holds x, z, a weight and a flag; a flag of 1 marks
    /// coral scenery, which is tested against the wider far radius.
    /// </summary>
    private static int DecorSeenMost(Layout lay, out long pieces)
    {
        var every = new List<Vector4>();
        foreach (var item in lay.Meadows)
            every.Add(new Vector4(item.X, item.Z, 0.3f * Mathf.Min(220f, Mathf.Ceil(3.14159f * item.R * item.R / 4.84f)), 0f));
        foreach (var item in lay.Banks)
            every.Add(new Vector4(item.X, item.Z, 37.5f, 0f));
        foreach (var item in lay.Scatter)
            every.Add(new Vector4(item.X, item.Z, 1f, 0f));
        var reef = Bucket;
        var buckets = new Dictionary<long, int>();
        foreach (var star in lay.Stars)
        {
            // Packs the two cell indices into one key: the x index fills the high 32 bits and the
            // z index is zero-extended into the low 32, so negatives survive; x = -1 and z = 2
            // gives high half -1 and low half 2.
            var key = (long)Mathf.FloorToInt(star.X / reef) << 32 ^ (uint)Mathf.FloorToInt(star.Z / reef);
            buckets.TryGetValue(key, out var at);
            buckets[key] = at + 1;
        }

        // Unpacks each key, places one entry at the cell centre, and counts at most 5 stars per
        // cell toward the view weight.
        foreach (var cell in buckets)
            every.Add(new Vector4(((int)(cell.Key >> 32) + 0.5f) * reef, ((int)(uint)(cell.Key & uint.MaxValue) + 0.5f) * reef,
                Mathf.Min(cell.Value, 5), 0f));
        foreach (var item in lay.Corals)
            every.Add(new Vector4(item.X, item.Z, 2.8f, 0f));
        foreach (var head in CoralHeadsOf(lay))
        foreach (var piece in head.Pieces)
            if (CoralScenery(piece.Kind))
                every.Add(new Vector4(piece.X, piece.Z, 2f, 1f));

        // Stars are counted here uncapped, so the capped bucket entries are taken back out below;
        // coral scenery counts as 1 piece even though it weighs 2 in the view sum.
        pieces = lay.Stars.Count;
        foreach (var item in every)
            pieces += Mathf.RoundToInt(item.w > 0f ? 1f : item.z);
        foreach (var cell in buckets)
            pieces -= Mathf.Min(cell.Value, 5);
        // Only flagged entries use the far radius; every other entry uses near.
        var near = 200f + 0.75f * reef + 32f;
        var far = 400f + 0.75f * reef + 32f;
        var most = 0;
        // Samples every 32 units from BasinFrom up to BasinEnd + 1, at five lateral offsets -120,
        // -60, 0, 60 and 120.
        for (var x = BasinFrom; x <= lay.BasinEnd + 1f; x += 32f)
        for (var i = -2; i <= 2; i++)
        {
            var z = 60f * i;
            var total = 0f;
            foreach (var item in every)
            {
                // Each entry is snapped to the centre of its Bucket cell before the distance test,
                // the same way stars were merged, and counts only when strictly inside the radius.
                var dx = (Mathf.Floor(item.x / reef) + 0.5f) * reef - z;
                var dz = (Mathf.Floor(item.y / reef) + 0.5f) * reef - x;
                if (dx * dx + dz * dz < (item.w > 0f ? far : near) * (item.w > 0f ? far : near)) total += item.z;
            }

            // Keeps the rounded weight of the busiest sample point.
            most = Mathf.Max(most, Mathf.RoundToInt(total));
        }

        return most;
    }

    /// <summary>
    /// Uses the same sample grid as DecorSeenMost and returns the most clumps within the far radius
    /// of any point. trisMost is the largest triangle estimate, and the two maxima can come from
    /// different sample points.
    /// </summary>
    private static int KelpSeenMost(Layout lay, List<KelpClump> clumps, out long trisMost)
    {
        var reef = Bucket;
        var far = 400f + 0.75f * reef + 32f;
        const float near = 100f;
        var count = 0;
        trisMost = 0L;
        for (var x = BasinFrom; x <= lay.BasinEnd + 1f; x += 32f)
        for (var i = -2; i <= 2; i++)
        {
            var z = 60f * i;
            var many = 0;
            long tris = 0;
            foreach (var clump in clumps)
            {
                var dx = (Mathf.Floor(clump.X / reef) + 0.5f) * reef - z;
                var dz = (Mathf.Floor(clump.Z / reef) + 0.5f) * reef - x;
                var d2 = dx * dx + dz * dz;
                if (d2 >= far * far) continue;
                many++;
                // Clumps within 100 units cost 40 triangles per blade and the rest 24; a 3-blade
                // variant 80 units away adds 120.
                tris += KelpClumpBlades[clump.Variant] * (d2 <= near * near ? 40 : 24);
            }

            count = Mathf.Max(count, many);
            trisMost = Math.Max(trisMost, tris);
        }

        return count;
    }

    /// <summary>
    /// Interpolates GroundTable on an 8-unit grid and scales the result by 0.25. Columns outside
    /// the range repeat the edge value, while z outside [-104, 240] returns GroundNone. At z = 240,
    /// rz = 43 is pulled to 42.999, so iz = 42 and tz is about 1.
    /// </summary>
    internal static float VanillaGround(float x, float z)
    {
        var cx = Mathf.Clamp((x - GroundX0) / 8f, 0f, 45.999f);
        var rz = (z + 104f) / 8f;
        if (rz < 0f || rz > 43f) return GroundNone;
        rz = Mathf.Min(rz, 42.999f);
        var ix = Mathf.FloorToInt(cx);
        var iz = Mathf.FloorToInt(rz);
        var tx = cx - ix;
        var tz = rz - iz;
        var a = GroundTable[iz * GroundNx + ix];
        var b = GroundTable[iz * GroundNx + ix + 1];
        var c = GroundTable[(iz + 1) * GroundNx + ix];
        var d = GroundTable[(iz + 1) * GroundNx + ix + 1];
        // Bilinear form: at tx = tz = 0 it gives a, at tx = 1 and tz = 0 it gives b, and at both 1
        // it gives d.
        return 0.25f * (a + (b - a) * tx + (c - a) * tz + (a - b - c + d) * tx * tz);
    }

    /// <summary>
    /// Blends a 0.35 plate into a 0.75 plate as level rises over a 2-unit band above TopMin, and
    /// skips computing whichever plate has zero weight.
    /// </summary>
    internal static float FlankPlate(float x, float z, uint seed, float cell, float amp, float tilt, float level)
    {
        var age = FinalAscentExitLip.Smooth((level - TopMin) / 2f);
        var regular = age < 1f ? FinalAscentExitLip.Plate(x, z, seed, cell, cell, amp, tilt, 0.35f) : 0f;
        var ragged = age > 0f ? FinalAscentExitLip.Plate(x, z, seed, cell, cell, amp, tilt, 0.75f) : 0f;
        return regular + (ragged - regular) * age;
    }

    /// <summary>
    /// Big islands map roll shares of 0.12 to Dune, 0.12 to TwoLevel and 0.08 to Organ. The next
    /// 0.06 gives Lagoon only while no lagoon exists, and Round otherwise. Small islands map 0.14
    /// to Sandbar, 0.06 to Stack, 0.08 to Skerry and the rest to Round.
    /// </summary>
    private static IslandKind KindOf(uint roll, bool big, int lagoons)
    {
        if (big)
        {
            var drawn = FinalAscentSummitScree.Roll(roll, 5);
            if (drawn < 0.12f) return IslandKind.Dune;
            if (drawn < 0.24f) return IslandKind.TwoLevel;
            if (drawn < 0.32f) return IslandKind.Organ;
            return drawn < 0.38f && lagoons < 1 ? IslandKind.Lagoon : IslandKind.Round;
        }

        var shape = FinalAscentSummitScree.Roll(roll, 5);
        if (shape < 0.14f) return IslandKind.Sandbar;
        if (shape < 0.20f) return IslandKind.Stack;
        return shape < 0.28f ? IslandKind.Skerry : IslandKind.Round;
    }

    /// <summary>
    /// Roll channels are fixed per role: 3 is width, 4 is height, 6 is direction and 7 and up are
    /// kind-specific. Round and Skerry get only Dir here. Every Top carries an extra 0.5, which
    /// BandSpot and Dome subtract again.
    /// </summary>
    private static void Shape(ref Island one, IslandKind kind, uint roll, Layout lay)
    {
        one.Kind = kind;
        var wide = FinalAscentSummitScree.Roll(roll, 3);
        var high = FinalAscentSummitScree.Roll(roll, 4);
        one.Dir = Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 6) * 16f) & 15;
        switch (kind)
        {
            case IslandKind.Sandbar:
            {
                var rx = FinalAscentGrow.Round16(Mathf.Lerp(6f, 9f, wide));
                one.Radius = rx;
                one.Flank = FinalAscentGrow.Round16(0.8f * rx + 4f);
                one.Half = FinalAscentGrow.Round16(rx * Mathf.Lerp(1.2f, 2f, FinalAscentSummitScree.Roll(roll, 7)));
                // Bend lies in [-0.6, 0.6] and scales the sideways bow of the bar in BarHeight.
                one.Bend = FinalAscentGrow.Round16(0.6f * (2f * FinalAscentSummitScree.Roll(roll, 8) - 1f));
                one.Top = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(7.25f, 10.75f, high));
                break;
            }
            case IslandKind.Stack:
                one.Radius = FinalAscentGrow.Round16(Mathf.Lerp(9.5f, 11f, wide));
                one.Flank = FinalAscentGrow.Round16(Mathf.Lerp(6f, 8f, FinalAscentSummitScree.Roll(roll, 7)));
                one.Top = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(20f, 25f, high));
                break;
            case IslandKind.Organ:
                one.Radius = FinalAscentGrow.Round16(Mathf.Lerp(26f, 32f, wide));
                one.Flank = 5f;
                one.Top = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(17.5f, 24f, high));
                one.Low = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(9.25f, 11f, FinalAscentSummitScree.Roll(roll, 7)));
                // Mid sits between 42% and 58% of the way from Low to Top.
                one.Mid = FinalAscentGrow.Round16(one.Low +
                    (one.Top - one.Low) * Mathf.Lerp(0.42f, 0.58f, FinalAscentSummitScree.Roll(roll, 8)));
                break;
            case IslandKind.Lagoon:
                one.Radius = FinalAscentGrow.Round16(Mathf.Lerp(24f, 30f, wide));
                one.Flank = 6f;
                one.Ring = FinalAscentGrow.Round16(Mathf.Lerp(13f, 16f, FinalAscentSummitScree.Roll(roll, 7)));
                one.Top = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(14f, 16.5f, high));
                break;
            case IslandKind.TwoLevel:
            {
                var rx = FinalAscentGrow.Round16(Mathf.Lerp(15f, 23f, wide));
                one.Radius = rx;
                one.Flank = FinalAscentGrow.Round16(0.3f * rx + 3f);
                one.Top = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(14.5f, 24f, high));
                one.Low = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(7.75f, 10.5f, FinalAscentSummitScree.Roll(roll, 7)));
                var stretch = rx * Mathf.Lerp(1.4f, 1.55f, FinalAscentSummitScree.Roll(roll, 8));
                one.LobeR = FinalAscentGrow.Round16(rx * Mathf.Lerp(0.65f, 0.85f, FinalAscentSummitScree.Roll(roll, 9)));
                // Lobe positions are offsets from the centre here; Settle adds the centre, so
                // calling Settle twice would add it twice.
                one.LobeX = stretch * DirX[one.Dir];
                one.LobeZ = stretch * DirZ[one.Dir];
                if (FinalAscentSummitScree.Roll(roll, 10) < 0.5f)
                {
                    // Addition binds before the mask, so the second lobe points 5 to 7 steps away
                    // from Dir, wrapped into the 16 directions.
                    var other = one.Dir + 5 +
                        Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 11) * 3f) & 15;
                    var tread = rx * Mathf.Lerp(1.15f, 1.4f, FinalAscentSummitScree.Roll(roll, 12));
                    one.Lobe2R = FinalAscentGrow.Round16(rx * Mathf.Lerp(0.5f, 0.65f, FinalAscentSummitScree.Roll(roll, 13)));
                    one.Lobe2X = tread * DirX[other];
                    one.Lobe2Z = tread * DirZ[other];
                }

                break;
            }
            case IslandKind.Dune:
            {
                var rx = FinalAscentGrow.Round16(Mathf.Lerp(16f, 30f, wide));
                one.Radius = rx;
                one.Flank = FinalAscentGrow.Round16(0.45f * rx + 5f);
                one.Top = FinalAscentGrow.Round16(0.5f + Mathf.Lerp(15.5f, 24f, high));
                // toShore depends only on the layout seed, so every dune in a layout faces the
                // same way within one step; toShore 15 with a step of +1 wraps to 0.
                var toShore = Mathf.FloorToInt(FinalAscentSummitScree.Roll(lay.Seed ^ 53477u, 1) * 16f) & 15;
                one.Dir = toShore + Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 6) * 3f) - 1 & 15;
                one.Wave = FinalAscentGrow.Round16(Mathf.Lerp(20f, 26f, FinalAscentSummitScree.Roll(roll, 7)));
                break;
            }
            case IslandKind.Skerry:
                break;
        }
    }

    /// <summary>
    /// Derives the axis endpoints A and B plus Solid, Body and Far. Round returns untouched, which
    /// is why BodyOf and SolidOf read Reach and Radius for it instead. Body is measured from the
    /// A–B axis, while Far is measured from the centre and drives ShapeHeight's early reject.
    /// </summary>
    private static void Settle(ref Island one)
    {
        one.AX = one.BX = one.X;
        one.AZ = one.BZ = one.Z;
        switch (one.Kind)
        {
            case IslandKind.Round:
                return;
            case IslandKind.Sandbar:
            {
                var hx = DirX[one.Dir] * one.Half;
                var hz = DirZ[one.Dir] * one.Half;
                one.AX = FinalAscentGrow.Round16(one.X - hx);
                one.AZ = FinalAscentGrow.Round16(one.Z - hz);
                one.BX = FinalAscentGrow.Round16(one.X + hx);
                one.BZ = FinalAscentGrow.Round16(one.Z + hz);
                // Solid covers the peak bow Bend * Radius, the 1.5 amplitude of the spine noise,
                // and 1.15 * Radius, which is BarHeight's widest rim factor of 0.85 + 0.3.
                one.Solid = FinalAscentGrow.Round16(Mathf.Abs(one.Bend) * one.Radius + 1.5f + one.Radius * 1.15f);
                one.Body = FinalAscentGrow.Round16(one.Solid + one.Flank);
                // Far is taken from the centre, so it adds Half to the reach measured from the
                // axis.
                one.Far = FinalAscentGrow.Round16(one.Half + one.Body);
                return;
            }
            case IslandKind.TwoLevel:
            {
                one.LobeX = FinalAscentGrow.Round16(one.X + one.LobeX);
                one.LobeZ = FinalAscentGrow.Round16(one.Z + one.LobeZ);
                one.BX = one.LobeX;
                one.BZ = one.LobeZ;
                // The 1.22 matches the outer radius that Dome uses, so these reaches enclose each
                // dome.
                var mainReach = one.Radius * 1.22f + one.Flank;
                var lobeReach = one.LobeR * 1.22f + LobeFlank(one.LobeR);
                var body = Mathf.Max(mainReach, lobeReach);
                var solid = Mathf.Max(one.Radius, one.LobeR) * 1.22f;
                // Far reaches from the main centre to the far edge of the lobe dome.
                var far = Mathf.Max(mainReach, Distance(one.X, one.Z, one.LobeX, one.LobeZ) + lobeReach);
                if (one.Lobe2R > 0f)
                {
                    one.Lobe2X = FinalAscentGrow.Round16(one.X + one.Lobe2X);
                    one.Lobe2Z = FinalAscentGrow.Round16(one.Z + one.Lobe2Z);
                    // off is the second lobe's distance from the main axis, because Body and Solid
                    // are measured from that axis.
                    var off = SegmentDistance(new Vector2(one.Lobe2X, one.Lobe2Z), new Vector2(one.X, one.Z),
                        new Vector2(one.LobeX, one.LobeZ));
                    var lobe2Reach = one.Lobe2R * 1.22f + LobeFlank(one.Lobe2R);
                    body = Mathf.Max(body, off + lobe2Reach);
                    solid = Mathf.Max(solid, off + one.Lobe2R * 1.22f);
                    far = Mathf.Max(far, Distance(one.X, one.Z, one.Lobe2X, one.Lobe2Z) + lobe2Reach);
                }

                one.Body = FinalAscentGrow.Round16(body);
                one.Solid = FinalAscentGrow.Round16(solid);
                one.Far = FinalAscentGrow.Round16(far);
                return;
            }
            case IslandKind.Stack:
                one.Solid = FinalAscentGrow.Round16(one.Radius * 1.15f);
                one.Far = FinalAscentGrow.Round16(one.Solid + one.Flank + 0.5f);
                break;
            case IslandKind.Organ:
            case IslandKind.Lagoon:
                one.Solid = FinalAscentGrow.Round16(one.Radius * (one.Kind == IslandKind.Organ ? 1.05f : 1.08f));
                one.Far = FinalAscentGrow.Round16(one.Solid + one.Flank + 1f);
                break;
            case IslandKind.Dune:
                one.Solid = FinalAscentGrow.Round16(one.Radius * 1.22f);
                one.Far = FinalAscentGrow.Round16(one.Solid + one.Flank + 0.1f * one.Wave);
                break;
            case IslandKind.Skerry:
                one.Solid = FinalAscentGrow.Round16(one.Radius * 1.22f);
                one.Far = FinalAscentGrow.Round16(one.Solid + one.Flank);
                break;
        }

        // Stack, Organ, Lagoon, Dune and Skerry have a point axis, so Body equals Far.
        one.Body = one.Far;
    }

    /// <summary>
    /// Places a cluster of 3 to 5 skerries: the first at the cluster centre and the rest on a ring
    /// 12 to 17 units out. The cluster is all or nothing; if fewer than 3 pieces survive, nothing
    /// is added and 0 is returned. Seeds use t * 8 + i, so each cluster index t keeps distinct
    /// piece seeds.
    /// </summary>
    private static int Skerries(Layout lay, uint roll, int t, float x0, float x1, float z0, float z1)
    {
        var pieces = 3 + Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 7) * 3f));
        var x = FinalAscentGrow.Round16(Mathf.Lerp(x0 + 30f, x1 - 30f, FinalAscentSummitScree.Roll(roll, 1)));
        var z = FinalAscentGrow.Round16(CanyonSkip(lay, z0, z1, 37.9f, FinalAscentSummitScree.Roll(roll, 2)));
        var around = Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 6) * 16f) & 15;
        var built = new List<Island>();
        for (var i = 0; i < pieces; i++)
        {
            var pr = FinalAscentSummitScree.Mix(roll, 23783u, (uint)i);
            var rx = FinalAscentGrow.Round16(Mathf.Lerp(6f, 7.5f, FinalAscentSummitScree.Roll(pr, 1)));
            var high = FinalAscentSummitScree.Roll(pr, 2);
            // Half the rolls give a low top from 7.25 up to MeadowTop, and the other half a high
            // top from 14 to 17.
            var top = high < 0.5f
                ? Mathf.Lerp(7.25f, MeadowTop, high / 0.5f)
                : Mathf.Lerp(14f, 17f, (high - 0.5f) / 0.5f);
            var one = new Island
            {
                Kind = IslandKind.Skerry, Radius = rx, Flank = FinalAscentGrow.Round16(0.5f * rx + 2f),
                Top = FinalAscentGrow.Round16(0.5f + top),
                Seed = FinalAscentSummitScree.Mix(lay.Seed, 23784u, (uint)(t * 8 + i)), X = x, Z = z,
            };
            if (i > 0)
            {
                // Spreads the ring pieces evenly by integer division; with 4 pieces the offsets
                // are 0, 5 and 10 steps, plus 0 to 2 steps of jitter.
                var ring = around + (i - 1) * 16 / (pieces - 1) +
                    Mathf.FloorToInt(FinalAscentSummitScree.Roll(pr, 3) * 3f) & 15;
                var reach = Mathf.Lerp(12f, 17f, FinalAscentSummitScree.Roll(pr, 4));
                one.X = FinalAscentGrow.Round16(x + DirX[ring] * reach);
                one.Z = FinalAscentGrow.Round16(z + DirZ[ring] * reach);
            }

            Settle(ref one);
            // A rejected piece is skipped but later pieces are still tried, so a cluster can lack
            // its centre piece.
            if (one.X < x0 || one.X > x1 || one.Z < z0 || one.Z > z1 || Crowded(lay, one)) continue;
            var alone = true;
            foreach (var other in built)
                alone &= Distance(one.X, one.Z, other.X, other.Z) >= 0.9f * (one.Radius + other.Radius);
            if (alone) built.Add(one);
        }

        if (built.Count < 3) return 0;
        lay.Islands.AddRange(built);
        return built.Count;
    }

    private static float LobeFlank(float r)
    {
        return FinalAscentGrow.Round16(0.45f * r + 5f);
    }

    private static float Distance(float ax, float az, float bx, float bz)
    {
        var dx = bx - ax;
        var dz = bz - az;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Round islands give a zero-length axis at the centre; for other kinds A and B are only valid
    /// after Settle.
    /// </summary>
    internal static void Axis(Island one, out Vector2 a, out Vector2 b)
    {
        if (one.Kind == IslandKind.Round) a = b = new Vector2(one.X, one.Z);
        else { a = new Vector2(one.AX, one.AZ); b = new Vector2(one.BX, one.BZ); }
    }

    internal static float BodyOf(Island one)
    {
        return one.Kind == IslandKind.Round ? one.Reach : one.Body;
    }

    internal static float SolidOf(Island one)
    {
        return one.Kind == IslandKind.Round ? one.Radius : one.Solid;
    }

    /// <summary>
    /// Crossing segments are 0 apart; otherwise the nearest pair always involves an endpoint, so
    /// the smallest of the four endpoint-to-segment distances is the answer.
    /// </summary>
    private static float SegmentsDistance(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        if (Crosses(a, b, c, d)) return 0f;
        return Mathf.Min(Mathf.Min(SegmentDistance(a, c, d), SegmentDistance(b, c, d)),
            Mathf.Min(SegmentDistance(c, a, b), SegmentDistance(d, a, b)));
    }

    private static bool Dammable(Island one)
    {
        return one.Kind == IslandKind.Round || one.Kind is IslandKind.TwoLevel or IslandKind.Dune or IslandKind.Organ;
    }

    private static bool Bridgeable(Island one)
    {
        return one.Kind == IslandKind.Round || one.Kind is IslandKind.TwoLevel or IslandKind.Dune or IslandKind.Organ;
    }

    /// <summary>
    /// Round islands give their centre, top and radius. TwoLevel islands give a spot on their lower
    /// lobe at Low with half the lobe radius. Other kinds return false, with the outputs still
    /// holding the centre values.
    /// </summary>
    private static bool BandSpot(Island one, out float x, out float z, out float rise, out float radius)
    {
        x = one.X;
        z = one.Z;
        rise = one.Top - 0.5f;
        radius = one.Radius;
        if (one.Kind == IslandKind.Round) return true;
        if (one.Kind != IslandKind.TwoLevel) return false;
        var d = Distance(one.X, one.Z, one.LobeX, one.LobeZ);
        // Moves 0.3 * LobeR past the lobe centre, along the line from the main centre through the
        // lobe.
        x = FinalAscentGrow.Round16(one.LobeX + (one.LobeX - one.X) / d * 0.3f * one.LobeR);
        z = FinalAscentGrow.Round16(one.LobeZ + (one.LobeZ - one.Z) / d * 0.3f * one.LobeR);
        rise = one.Low - 0.5f;
        radius = 0.5f * one.LobeR;
        return true;
    }

    private static void ShapeTreasures(Layout lay)
    {
        // Each stack has an even chance of a top treasure, keyed by its index t, so reordering
        // Islands changes which stacks get one; every lagoon gets a floor treasure.
        var roll = lay.Seed ^ 0x57acu;
        for (var t = 0; t < lay.Islands.Count; t++)
        {
            var one = lay.Islands[t];
            if (one.Kind == IslandKind.Stack && FinalAscentSummitScree.Roll(
                    FinalAscentSummitScree.Mix(roll, (uint)t, 1u), 1) < 0.5f)
            {
                lay.Treasures.Add(new Treasure { X = one.X, Z = one.Z, Top = true });
            }
            else if (one.Kind == IslandKind.Lagoon)
            {
                lay.Treasures.Add(new Treasure { X = one.X, Z = one.Z, Floor = true, Lagoon = true });
            }
        }
    }

    /// <summary>
    /// Returns negative infinity where the island contributes no surface, so callers can take the
    /// maximum across islands. The Far test relies on Settle having run, and Round falls through to
    /// the default case.
    /// </summary>
    private static float ShapeHeight(Island one, float x, float z, float floor)
    {
        var dx = x - one.X;
        var dz = z - one.Z;
        if (dx * dx + dz * dz >= one.Far * one.Far) return float.NegativeInfinity;
        switch (one.Kind)
        {
            case IslandKind.Sandbar: return BarHeight(one, x, z, floor);
            case IslandKind.Stack: return StackHeight(one, x, z, floor);
            case IslandKind.Organ: return OrganHeight(one, x, z, floor);
            case IslandKind.Lagoon: return LagoonHeight(one, x, z, floor);
            case IslandKind.TwoLevel:
                // The main dome carries flank plates, while the lobes sit at Low with no plates
                // and use their own seeds.
                var height = Dome(one.X, one.Z, one.Radius, one.Top, one.Flank, one.Seed,
                    x, z, floor, 0.45f, 0.5f, 1.6f);
                height = Mathf.Max(height, Dome(one.LobeX, one.LobeZ, one.LobeR, one.Low, LobeFlank(one.LobeR), one.Seed ^ 0x10b1u,
                    x, z, floor, 0.5f, 0.4f, 0f));
                return one.Lobe2R > 0f
                    ? Mathf.Max(height, Dome(one.Lobe2X, one.Lobe2Z, one.Lobe2R, one.Low, LobeFlank(one.Lobe2R), one.Seed ^ 0x10b2u,
                        x, z, floor, 0.5f, 0.4f, 0f))
                    : height;
            case IslandKind.Dune: return DunesHeight(one, x, z, floor);
            case IslandKind.Skerry:
                return Dome(one.X, one.Z, one.Radius, one.Top, one.Flank, one.Seed, x, z, floor, 0.2f, 0.6f, 2.2f);
            default: return float.NegativeInfinity;
        }
    }

    /// <summary>
    /// Height of a noisy dome: flat at top plus bump inside the core, then easing down to one unit
    /// below floor across the rim and flank. Beyond radius * 1.22 + flank it returns negative
    /// infinity.
    /// </summary>
    private static float Dome(float cx, float cz, float radius, float top, float flank, uint seed, float x, float z,
        float floor, float coreShare, float bump, float plates)
    {
        var dx = x - cx;
        var dz = z - cz;
        var outer = radius * 1.22f + flank;
        var d = dx * dx + dz * dz;
        if (d >= outer * outer) return float.NegativeInfinity;
        var len = Mathf.Sqrt(d);
        // At the exact centre the direction defaults to (1, 0) to avoid dividing by zero.
        var ox = len > 0.0001f ? dx / len : 1f;
        var oz = len > 0.0001f ? dz / len : 0f;
        // Noise is sampled on a unit circle around the scaled centre, so the outline depends only
        // on direction.
        var wobble = FinalAscentSummitScree.Noise(cx * PuffPoint + ox * CritterFootFar,
            cz * PuffPoint + oz * CritterFootFar, seed);
        // The rim factor ranges upward from 0.78, and its top value 0.78 + 0.44 equals the 1.22
        // used for the outer cut-off.
        var rim = radius * (0.78f + 0.44f * wobble);
        var height = top + bump * FinalAscentExitLip.Signed(x * PoolShare, z * PoolShare, seed ^ 123u);
        var core = rim * coreShare;
        if (len <= core) return height;
        // t runs from 0 at the core to 1 at rim + flank, and the divisor is kept at least 1.
        var t = Mathf.Clamp01((len - core) / Mathf.Max(1f, rim + flank - core));
        var grade = height - (height - (floor - 1f)) * FinalAscentExitLip.Smooth(t);
        // t * (1 - t) * 4 peaks at 1 when t = 0.5 and is 0 at both ends, so plates never disturb
        // the core or the base. Domes whose top lies at or below TideHigh get no plates.
        if (plates > 0f && top - 0.5f > TideHigh)
            grade += FlankPlate(x, z, seed ^ 0x9cu, 7f, plates, 0.25f, grade) * t * (1f - t) * 4f;
        return grade;
    }

    /// <summary>
    /// Height of a bowed sandbar, worked in a frame along and across Dir with a sand ripple along
    /// its crest.
    /// </summary>
    private static float BarHeight(Island one, float x, float z, float floor)
    {
        var ax = DirX[one.Dir];
        var az = DirZ[one.Dir];
        var dx = x - one.X;
        var dz = z - one.Z;
        // along is the distance along Dir and side is the distance across it.
        var along = ax * dx + az * dz;
        var side = -az * dx + ax * dz;
        var u = Mathf.Clamp(along / one.Half, -1f, 1f);
        // The bow is a parabola that peaks at Bend * Radius in the middle and is zero at both
        // ends.
        var offset = one.Bend * one.Radius * (1f - u * u) + 1.5f * FinalAscentExitLip.Signed(along / 17f, 3.3f, one.Seed ^ 0xba1u);
        // Beyond the ends the solid is a circle.
        var reachX = Mathf.Max(0f, Mathf.Abs(along) - one.Half);
        var rr = side - offset;
        var reach = Mathf.Sqrt(reachX * reachX + rr * rr);
        // Different noise rows on each side of the spine give the two shores independent outlines.
        var wobble = FinalAscentSummitScree.Noise(along * 0.07f, rr >= 0f ? 1.7f : 5.3f,
            one.Seed);
        var rim = one.Radius * (0.85f + 0.3f * wobble);
        var wave = along / 13f + 0.5f * FinalAscentExitLip.Signed(along / CanyonBoulderTop, side / CanyonBoulderTop,
            one.Seed ^ 0xba2u);
        // Ripples repeat every 13 units along the bar, rising over the first 0.6 of each period
        // and falling over the remaining 0.4, scaled by 0.3 and shifted by -0.15.
        var phase = wave - Mathf.Floor(wave);
        var dip = 0.3f * (phase < 0.6f ? FinalAscentExitLip.Smooth(phase / 0.6f) : 1f - FinalAscentExitLip.Smooth((phase - 0.6f) / 0.4f)) - 0.15f;
        var grade = one.Top + dip + 0.25f * FinalAscentExitLip.Signed(x * 0.11f, z * 0.11f, one.Seed ^ 123u);
        var core = rim * 0.35f;
        if (reach <= core) return grade;
        var t = Mathf.Clamp01((reach - core) / Mathf.Max(1f, rim + one.Flank - core));
        return grade - (grade - (floor - 1f)) * FinalAscentExitLip.Smooth(t);
    }

    /// <summary>
    /// Height of a flat-topped stack whose flank drops by 1 - (1 - t)^2: steep at the top edge and
    /// easing at the base, so t = 0.5 already covers 0.75 of the drop.
    /// </summary>
    private static float StackHeight(Island one, float x, float z, float floor)
    {
        var dx = x - one.X;
        var dz = z - one.Z;
        var len = Mathf.Sqrt(dx * dx + dz * dz);
        var ox = len > 0.0001f ? dx / len : 1f;
        var oz = len > 0.0001f ? dz / len : 0f;
        var r = FinalAscentSummitScree.Noise(one.X * PuffPoint + ox * 2.7f,
            one.Z * PuffPoint + oz * 2.7f, one.Seed);
        var outline = one.Radius * (0.85f + 0.3f * r);
        var grade = one.Top + 0.4f * FinalAscentExitLip.Signed(x * 0.2f, z * 0.2f,
            one.Seed ^ 123u);
        if (len <= outline) return grade;
        var t = Mathf.Clamp01((len - outline) / one.Flank);
        var fraction = 1f - t;
        var quarter = grade - (grade - (floor - 1f)) * (1f - fraction * fraction);
        return quarter + FlankPlate(x, z, one.Seed ^ 0x9cu, 8f, 2f, 0.3f, quarter) * t * (1f - t) * 4f;
    }

    /// <summary>
    /// Height of an organ island with three tiers. It is Top inside radius - 18, Mid out to radius
    /// - 9 and Low out to radius, and each step eases over 1.5 units.
    /// </summary>
    private static float OrganHeight(Island one, float x, float z, float floor)
    {
        var dx = x - one.X;
        var dz = z - one.Z;
        var len = Mathf.Sqrt(dx * dx + dz * dz);
        var ox = len > 0.0001f ? dx / len : 1f;
        var oz = len > 0.0001f ? dz / len : 0f;
        var nx = one.X * PuffPoint + ox * 3.3f;
        var nz = one.Z * PuffPoint + oz * 3.3f;
        var radius = one.Radius * (0.95f + 0.1f * FinalAscentSummitScree.Noise(nx, nz, one.Seed));
        var crownR = radius - 9f + 1.5f * FinalAscentExitLip.Signed(nx, nz, one.Seed ^ 0xa1u) * 0.5f;
        var middleR = radius - 18f + 1.5f * FinalAscentExitLip.Signed(nx, nz, one.Seed ^ 0xa2u) * 0.5f;
        var grade = one.Top - (one.Top - one.Mid) * FinalAscentExitLip.Smooth((len - middleR) / 1.5f) -
                    (one.Mid - one.Low) * FinalAscentExitLip.Smooth((len - crownR) / 1.5f);
        // A shallow plate texture is added across the whole surface.
        grade += FinalAscentExitLip.Plate(x, z, one.Seed ^ 0xa3u, 7f, 7f,
            0.35f, 0.06f, 0.2f);
        // Beyond the outline, the same quadratic falloff as StackHeight runs over Flank, which
        // Shape sets to 5.
        if (len > radius)
        {
            var t = Mathf.Clamp01((len - radius) / one.Flank);
            var fraction = 1f - t;
            grade -= (grade - (floor - 1f)) * (1f - fraction * fraction);
        }

        return grade;
    }
}
