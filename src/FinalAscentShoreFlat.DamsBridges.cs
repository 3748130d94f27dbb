/*
 * Builds the flat basin's features on a Layout, with Features running each step in a fixed order.
 * Trail scatters wreck parts along a bowed line and may claim a large dry island as a wreck
 * refuge. Dams then links island pairs with wavy dam runs and appends small refuge islands.
 * Islands and dams are bucketed by z before treasures, drift and bridges, which all test clearance
 * against the islands, dams, pieces and rest box placed so far. Each random choice comes from
 * lay.Seed mixed with a step's own constant and indices through FinalAscentSummitScree.Mix and
 * Roll.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>The flat shore basin below the canyon: the wreck trail, the dams
    ///  between islands, treasures, drift and the bridges between high islands.</summary>
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Runs the basin steps in an order each later step depends on: Trail must run before
        /// Treasures, which skips islands it marked as wrecks, and Dams must run before the
        /// bucketing and before the floor steps that measure dam distance.
        /// </summary>
        static void Features(Layout lay)
        {
            Trail(lay);
            // Dams appends refuge islands to lay.Islands, so BucketIslands has to run after it to
            // bucket them too.
            Dams(lay);
            BucketIslands(lay);
            // Buckets each dam by its padded z range Z0..Z1. The Dams(lay, x, z, floor) lookup
            // reads these buckets, so no dam height can be found until they are filled.
            lay.DamBuckets = BucketsOf(
                lay,
                lay.Dams.Count,
                i => lay.Dams[i].Z0,
                i => lay.Dams[i].Z1);
            Treasures(lay);
            DriftOf(lay);
            BridgesOf(lay);
            Dressing(lay);
            FloorDecor(lay);
        }

        /// <summary>
        /// An island counts as dry when Top - 0.5 exceeds 13.5, that is when Top is above 14; for
        /// example Top 14.25 gives 13.75 and is dry, Top 14 is not.
        /// </summary>
        static bool Dry(Island one)
        {
            return one.Top - 0.5f > 13.5f;
        }

        /// <summary>The parts from index 4 on, less those that belong to the whole
        ///  wreck <paramref name="big"/>, in order.</summary>
        internal static List<int> SmallPartsBeside(int big)
        {
            // The prefix is the whole wreck's name plus a slash, so only parts stored under that
            // whole are dropped; with a negative or non-whole index the prefix stays null and
            // nothing is excluded.
            string hull = big >= 0 && WreckWhole(big) ? WreckParts[big] + "/" : null;
            List<int> rest = new List<int>();
            // Indices 0 to 3 are never returned here; in Trail they can only appear as the rare
            // bonus part.
            for (int i = 4; i < WreckParts.Length; i++)
            {
                if (hull == null || !WreckParts[i].StartsWith(hull, StringComparison.Ordinal))
                {
                    rest.Add(i);
                }
            }
            return rest;
        }

        /// <summary>A split-up wreck: six to ten parts spread along a bowed line
        ///  across the basin.</summary>
        static void Trail(Layout lay)
        {
            uint seed = lay.Seed ^ 16071u;
            // Piece count is 6 plus floor(roll × 5), clamped to 6..min(10, part count); a roll of
            // 0.7 gives 6 + 3 = 9.
            int count = Mathf.Clamp(
                6 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 5f),
                6,
                Mathf.Min(10, WreckParts.Length));
            // The rare bonus only happens when there is no canyon, with a roll under 0.1; the
            // bonus part index is floor(roll × 4) capped at 3, so 0 to 3.
            bool rare = lay.Canyon == null && FinalAscentSummitScree.Roll(seed, 6) < 0.1f;
            int bonus = rare ? Mathf.Min(3, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 7) * 4f)) : 0;
            // Parts of the bonus whole, or of the canyon's own wreck when a canyon carries one,
            // are left out so the same wreck is not placed twice.
            List<int> beside = SmallPartsBeside(rare ? bonus : (lay.Canyon != null && lay.Canyon.Wreck != null ? lay.Canyon.Wreck.Part : -1));
            // The count is capped by the parts on hand, plus one slot for the bonus, then scaled
            // by the size percent; for example count 9, five parts beside and rare gives min(9, 6)
            // = 6 before scaling.
            count = Mathf.RoundToInt(Mathf.Min(count, beside.Count + (rare ? 1 : 0)) * SizeScale(lay.Percent));
            // The bonus takes one slot picked at random within 0..count-1.
            int rareAt = rare ? Mathf.Min(count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 8) * count)) : -1;
            // A random start offset into the part list, so the trail does not always begin with
            // the lowest-index parts.
            int beyond = Mathf.Min(beside.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 12) * beside.Count));
            int filled = 0;
            // cross is the x at the trail's start (along 0), in -60..60; bow is the x at its end
            // (along 1), in -40..40.
            float cross = 120f * FinalAscentSummitScree.Roll(seed, 2) - 60f;
            float bow = 80f * FinalAscentSummitScree.Roll(seed, 3) - 40f;
            // side is the sideways bulge at mid-trail, 40 to 110 in either direction, added
            // through the parabola 4·along·(1-along), which is zero at both ends and 1 at along
            // 0.5.
            float side = Mathf.Lerp(40f, 110f, FinalAscentSummitScree.Roll(seed, 4))
                * (FinalAscentSummitScree.Roll(seed, 5) < 0.5f ? -1f : 1f);
            // The trail runs in z from 12% of the basin depth past BasinFrom out to the WreckTo
            // fraction of it.
            float from = BasinFrom + 0.12f * lay.Basin;
            float to = BasinFrom + WreckTo * lay.Basin;
            for (int i = 0; i < count; i++)
            {
                uint roll = FinalAscentSummitScree.Mix(seed, 0x91ECu, (uint)i);
                //  Never evenly spread: each piece is jittered within its slot.
                float along = Mathf.Clamp01(((count - 1 - i) + 0.5f
                    + 0.6f * (FinalAscentSummitScree.Roll(roll, 1) - 0.5f)) / count);
                // filled advances only for non-bonus pieces, walking the part list round from the
                // start offset, so no part repeats until every one in the list has been used.
                int part = i == rareAt ? bonus : beside[(beyond + filled++) % beside.Count];
                Piece piece = new Piece
                {
                    Part = part,
                    X = FinalAscentGrow.Round16(Mathf.Lerp(cross, bow, along)
                        + side * 4f * along * (1f - along)),
                    Z = FinalAscentGrow.Round16(CanyonSkip(
                        lay, from, to, 10f, along)),
                    Yaw = Mathf.Round(360f * FinalAscentSummitScree.Roll(roll, 2)),
                    LeanAxis = Mathf.Round(360f * FinalAscentSummitScree.Roll(roll, 3)),
                    Lean = Mathf.Round(Mathf.Lerp(10f, 35f, FinalAscentSummitScree.Roll(roll, 4))),
                    Sink = FinalAscentGrow.Round16(Mathf.Lerp(0.35f, 0.7f,
                        FinalAscentSummitScree.Roll(roll, 5))),
                    Scale = 1f,
                    Island = -1,
                    Role = WreckRole.Sunk,
                };
                //  A piece that lands within reach of the rest box is pushed out
                //  sideways to that reach.
                if (lay.Rest != null && Near(
                    piece.X,
                    piece.Z,
                    lay.Rest.X,
                    lay.Rest.Z,
                    lay.Rest.Reach + 8f))
                {
                    // The piece keeps its z and is moved in x to the edge of the circle of radius
                    // Reach + 8 around the rest box, plus 0.25, on the side it already lay. For
                    // example, clear 20 and dz 12 put it sqrt(400 - 144) + 0.25 = 16.25 from the
                    // box's x.
                    float dz = piece.Z - lay.Rest.Z;
                    float clear = lay.Rest.Reach + 8f;
                    piece.X = FinalAscentGrow.Round16(lay.Rest.X
                        + (piece.X < lay.Rest.X ? -1f : 1f)
                        * (Mathf.Sqrt(Mathf.Max(0f, clear * clear - dz * dz)) + 0.25f));
                }
                // Parts 0 and 1 are the big ones; part 2 becomes an upright marker, leaning only 5
                // to 15 degrees, scaled 1.9 and sunk by CoralOnBaseSlack.
                bool big = part <= 1;
                if (part == 2)
                {
                    piece.Role = WreckRole.Mark;
                    piece.Lean = Mathf.Round(Mathf.Lerp(5f, 15f,
                        FinalAscentSummitScree.Roll(roll, 4)));
                    piece.Sink = CoralOnBaseSlack;
                    piece.Scale = 1.9f;
                }
                else if (big)
                {
                    //  A big part moves onto the nearest large dry island in range,
                    //  which becomes its refuge.
                    int best = -1;
                    // Islands are only searched within 150 m, compared as squared distances to
                    // skip the root.
                    float bestD2 = 150f * 150f;
                    for (int k = 0; k < lay.Islands.Count; k++)
                    {
                        Island c = lay.Islands[k];
                        float top = c.Top - 0.5f;
                        // A refuge must be large, dry, not yet holding a wreck, with its top less
                        // 0.5 between TopMin and 11.5.
                        if (c.Large
                            && !c.Wreck
                            && c.Kind == IslandKind.Dry
                            && top >= TopMin
                            && top <= 11.5f)
                        {
                            float ddx = c.X - piece.X;
                            float ddz = c.Z - piece.Z;
                            float d2 = ddx * ddx + ddz * ddz;
                            if (d2 < bestD2)
                            {
                                bestD2 = d2;
                                best = k;
                            }
                        }
                    }
                    if (best >= 0)
                    {
                        Island refuge = lay.Islands[best];
                        // The refuge's top is set to 11 and it is flagged Wreck, so no later big
                        // part can take it and Treasures skips it. Island is a struct, so the
                        // changed copy must be written back to the list.
                        refuge.Top = FinalAscentGrow.Round16(11f);
                        refuge.Wreck = true;
                        lay.Islands[best] = refuge;
                        piece.Role = WreckRole.Refuge;
                        piece.Island = best;
                        // The piece is moved near the island centre, within ±15% of its radius on
                        // each axis, standing upright and barely sunk.
                        piece.X = FinalAscentGrow.Round16(refuge.X + 0.15f * refuge.Radius
                            * (2f * FinalAscentSummitScree.Roll(roll, 6) - 1f));
                        piece.Z = FinalAscentGrow.Round16(refuge.Z + 0.15f * refuge.Radius
                            * (2f * FinalAscentSummitScree.Roll(roll, 7) - 1f));
                        piece.Lean = 0f;
                        piece.Sink = 0.125f;
                    }
                }
                lay.Pieces.Add(piece);
            }
        }

        /// <summary>Dams between island pairs 25 to 60m apart, at most two per island;
        ///  a dam between two wet islands gets a small refuge island at its middle.</summary>
        static void Dams(Layout lay)
        {
            // used counts dams per island; count is read before any refuge is appended, so only
            // the original islands are paired.
            int count = lay.Islands.Count;
            int[] used = new int[count];
            // New refuge islands are held apart until the end so island indices stay fixed while
            // pairing, yet later dams and refuges still check against them.
            List<Island> refuges = new List<Island>();
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    Island first = lay.Islands[i];
                    Island second = lay.Islands[j];
                    if (!Dammable(first) || !Dammable(second))
                    {
                        continue;
                    }
                    float dx = second.X - first.X;
                    float dz = second.Z - first.Z;
                    float length = Mathf.Sqrt(dx * dx + dz * dz);
                    // gap is the open water between the two island rims, not the centre distance.
                    float gap = length - first.Radius - second.Radius;
                    if (gap < 25f || gap > 60f || used[i] >= 2 || used[j] >= 2)
                    {
                        continue;
                    }
                    // Each pair gets its own roll from the seed and both indices; only 30% of the
                    // pairs that pass the checks get a dam.
                    uint roll = FinalAscentSummitScree.Mix(lay.Seed ^ 55856u, (uint)i, (uint)j);
                    if (FinalAscentSummitScree.Roll(roll, 1) >= 0.3f)
                    {
                        continue;
                    }
                    Vector2 along = new Vector2(dx / length, dz / length);
                    // Each end starts 60% of the radius inside its island, so the dam runs into
                    // both shores.
                    Vector2 start = new Vector2(first.X, first.Z) + along * (first.Radius * 0.6f);
                    Vector2 end = new Vector2(second.X, second.Z) - along * (second.Radius * 0.6f);
                    Dam dam = DamOf(roll, i, j, gap, start, end, along);
                    if (DamOnCanyon(lay, dam) || DamBlocked(lay, dam, refuges))
                    {
                        continue;
                    }
                    Island? refuge = null;
                    // Only a dam joining two wet islands gets a refuge, placed at its middle
                    // sample. Its top is 14.5 to 16, high enough to count as dry.
                    if (!Dry(first) && !Dry(second))
                    {
                        int middle = dam.X.Length / 2;
                        float radius = FinalAscentGrow.Round16(Mathf.Lerp(4f, 5.5f,
                            FinalAscentSummitScree.Roll(roll, 7)));
                        refuge = new Island
                        {
                            X = FinalAscentGrow.Round16(dam.X[middle]),
                            Z = FinalAscentGrow.Round16(dam.Z[middle]),
                            Radius = radius,
                            Flank = FinalAscentGrow.Round16(0.6f * radius + 3f),
                            Top = FinalAscentGrow.Round16(13f + Mathf.Lerp(1.5f, 3f,
                                FinalAscentSummitScree.Roll(roll, 8))),
                            Seed = FinalAscentSummitScree.Mix(lay.Seed, 24310u, (uint)(lay.Dams.Count + 1)),
                            Refuge = true,
                        };
                        // A blocked refuge drops the whole dam, not only the refuge.
                        if (RefugeBlocked(lay, refuge.Value, refuges))
                        {
                            continue;
                        }
                    }
                    lay.Dams.Add(dam);
                    used[i]++;
                    used[j]++;
                    if (refuge.HasValue)
                    {
                        refuges.Add(refuge.Value);
                    }
                }
            }
            // Refuge islands join lay.Islands only after all pairs are done, at indices past the
            // original islands.
            lay.Islands.AddRange(refuges);
        }

        static bool DamOnCanyon(Layout lay, Dam dam)
        {
            if (lay.Canyon == null)
            {
                return false;
            }
            for (int i = 0; i < dam.X.Length; i++)
            {
                // Each dam sample must stay clear of the canyon band by the larger of its slope
                // edge (Half + 7) and 13.01, plus 4. For example Half 2.5 gives max(9.5, 13.01) +
                // 4 = 17.01.
                if (InCanyonBand(lay, dam.X[i], dam.Z[i], Mathf.Max(dam.Half + 7f, 13.01f) + 4f))
                {
                    return true;
                }
            }
            return false;
        }

        static bool DamBlocked(Layout lay, Dam dam, List<Island> refuges)
        {
            for (int i = 0; i < lay.Islands.Count; i++)
            {
                // The two islands the dam joins are skipped, since the dam runs into them by
                // design.
                if (i != dam.A && i != dam.B && DamNearIsland(dam, lay.Islands[i]))
                {
                    return true;
                }
            }
            foreach (Island refuge in refuges)
            {
                if (DamNearIsland(dam, refuge))
                {
                    return true;
                }
            }
            // The rest box is kept at least Reach + 6 from the dam's centreline.
            if (lay.Rest != null && DamNearest(dam, lay.Rest.X, lay.Rest.Z, out _) < lay.Rest.Reach + 6f)
            {
                return true;
            }
            foreach (Dam other in lay.Dams)
            {
                // Dams sharing an island are only rejected if their runs actually cross; others
                // must keep their half widths plus 2 m between centrelines.
                bool shared = other.A == dam.A || other.A == dam.B || other.B == dam.A || other.B == dam.B;
                if (DamsMeet(dam, other, shared ? 0f : dam.Half + other.Half + 2f))
                {
                    return true;
                }
            }
            return false;
        }

        static bool DamNearIsland(Dam dam, Island island)
        {
            // Clearance is the island's solid size plus the dam half width plus 3 m.
            float clear = SolidOf(island) + dam.Half + 3f;
            float reach = island.Reach + clear;
            // A cheap box test against the dam's padded bounds skips the segment checks for far
            // islands.
            if (island.X < dam.X0 - reach || island.X > dam.X1 + reach
                || island.Z < dam.Z0 - reach || island.Z > dam.Z1 + reach)
            {
                return false;
            }
            // The island is measured as a segment from Axis, and every dam segment is tested
            // against it.
            Axis(island, out Vector2 from, out Vector2 to);
            for (int i = 0; i + 1 < dam.X.Length; i++)
            {
                if (SegmentsDistance(new Vector2(dam.X[i], dam.Z[i]), new Vector2(dam.X[i + 1], dam.Z[i + 1]), from, to) < clear)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Two dams meet when their runs cross, or with a gap, when they pass
        ///  closer than it.</summary>
        static bool DamsMeet(Dam a, Dam b, float gap)
        {
            // Each box is padded by its own Half + 7, so disjoint boxes are more than HalfA +
            // HalfB + 14 apart, which exceeds any gap passed in; rejecting on the boxes alone is
            // exact here.
            if (a.X0 > b.X1 || b.X0 > a.X1 || a.Z0 > b.Z1 || b.Z0 > a.Z1)
            {
                return false;
            }
            for (int i = 0; i + 1 < a.X.Length; i++)
            {
                Vector2 a0 = new Vector2(a.X[i], a.Z[i]);
                Vector2 a1 = new Vector2(a.X[i + 1], a.Z[i + 1]);
                for (int j = 0; j + 1 < b.X.Length; j++)
                {
                    Vector2 b0 = new Vector2(b.X[j], b.Z[j]);
                    Vector2 b1 = new Vector2(b.X[j + 1], b.Z[j + 1]);
                    // A zero gap switches from a distance test to a strict crossing test.
                    if (gap > 0f ? SegmentsDistance(a0, a1, b0, b1) < gap : Crosses(a0, a1, b0, b1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        static bool RefugeBlocked(Layout lay, Island refuge, List<Island> refuges)
        {
            Vector2 at = new Vector2(refuge.X, refuge.Z);
            // A refuge needs its radius plus 3 m beyond each other island's solid size around that
            // island's axis.
            float clear = refuge.Radius + 3f;
            // Walks the placed islands and then the pending refuges as one index range.
            for (int i = 0; i < lay.Islands.Count + refuges.Count; i++)
            {
                Island other = i < lay.Islands.Count ? lay.Islands[i] : refuges[i - lay.Islands.Count];
                Axis(other, out Vector2 from, out Vector2 to);
                if (SegmentDistance(at, from, to) < SolidOf(other) + clear)
                {
                    return true;
                }
            }
            if (lay.Rest != null && Near(refuge.X, refuge.Z, lay.Rest.X, lay.Rest.Z, lay.Rest.Reach + refuge.Reach))
            {
                return true;
            }
            // The dam being tested is not yet in lay.Dams, so its own refuge, which sits on its
            // middle, is not checked against it.
            foreach (Dam dam in lay.Dams)
            {
                if (refuge.X > dam.X0 - clear && refuge.X < dam.X1 + clear
                    && refuge.Z > dam.Z0 - clear && refuge.Z < dam.Z1 + clear
                    && DamNearest(dam, refuge.X, refuge.Z, out _) < dam.Half + clear)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A bowed, wavy dam run from s to e with its crest heights and
        ///  bounding box.</summary>
        static Dam DamOf(uint roll, int i, int j, float gap, Vector2 s, Vector2 e, Vector2 u)
        {
            // side is the left normal of the unit direction u, the axis that both bow and wave
            // offsets push along.
            Vector2 side = new Vector2(-u.y, u.x);
            float length = (e - s).magnitude;
            // The bow is a fraction between 0.12 and DamBowMax of the run length, bent to a random
            // side.
            float bow = Mathf.Lerp(0.12f, DamBowMax, FinalAscentSummitScree.Roll(roll, 2)) * length
                * (FinalAscentSummitScree.Roll(roll, 3) < 0.5f ? -1f : 1f);
            uint seed = FinalAscentSummitScree.Mix(roll, 55857u, 0u);
            // This is the wave noise evaluated at the run's middle, where the loop below uses the
            // same terms with full weight.
            float wave = 2.2f * FinalAscentExitLip.Signed(0.5f * length / DamWaveLength, 0.37f, seed)
                + 0.7f * FinalAscentExitLip.Signed(0.5f * length / 6.5f, 5.1f, seed ^ 1u);
            // At t = 0.5 the loop's offset is bow + wave, so if that falls under 4 m the bow is
            // widened to 4 + |wave| on its own side. The middle sample then sits at least 4 m off
            // the straight chord.
            if (Mathf.Abs(bow + wave) < 4f)
            {
                bow = Mathf.Sign(bow) * (4f + Mathf.Abs(wave));
            }
            float crest = Mathf.Lerp(DamCrestLow, DamCrestHigh, FinalAscentSummitScree.Roll(roll, 4));
            // One sample every 2 m or so, with at least 4 segments; a 30 m run gives 15 steps and
            // 16 points.
            int steps = Mathf.Max(4, Mathf.CeilToInt(length / 2f));
            Dam dam = new Dam
            {
                A = i,
                B = j,
                Gap = gap,
                Bow = bow,
                Half = FinalAscentGrow.Round16(Mathf.Lerp(DamHalfMin, 2.75f, FinalAscentSummitScree.Roll(roll, 5))),
                Seed = seed,
                X = new float[steps + 1],
                Z = new float[steps + 1],
                Crest = new float[steps + 1],
            };
            float minX = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float minZ = float.PositiveInfinity;
            float maxZ = float.NegativeInfinity;
            for (int k = 0; k <= steps; k++)
            {
                float t = k / (float)steps;
                float run = t * length;
                // shape is 0 at both ends and 1 at the middle. The wave is scaled by its square
                // root, so both offsets vanish and the run starts exactly at s and ends exactly at
                // e.
                float shape = 4f * t * (1f - t);
                float offset = bow * shape + Mathf.Sqrt(shape)
                    * (2.2f * FinalAscentExitLip.Signed(run / DamWaveLength, 0.37f, dam.Seed)
                    + 0.7f * FinalAscentExitLip.Signed(run / 6.5f, 5.1f, dam.Seed ^ 1u));
                Vector2 at = s + (e - s) * t + side * offset;
                dam.X[k] = at.x;
                dam.Z[k] = at.y;
                float height = crest
                    + 0.3f * FinalAscentExitLip.Signed(run / 17f, CaveTubeMax, dam.Seed ^ 2u)
                    + 0.12f * FinalAscentExitLip.Signed(run / 5f, 7.7f, dam.Seed ^ 3u);
                // The crest noise is clamped into DamCrestLow..DamCrestHigh before TopMin is
                // added, so stored crests are absolute heights in TopMin + Low to TopMin + High.
                dam.Crest[k] = TopMin + Mathf.Clamp(height, DamCrestLow, DamCrestHigh);
                minX = Mathf.Min(minX, at.x);
                maxX = Mathf.Max(maxX, at.x);
                minZ = Mathf.Min(minZ, at.y);
                maxZ = Mathf.Max(maxZ, at.y);
            }
            // The bounds are padded by Half + 7, the distance at which DamHeight's slope reaches
            // the floor, so every point with a dam surface lies inside them.
            float pad = dam.Half + 7f;
            dam.X0 = minX - pad;
            dam.X1 = maxX + pad;
            dam.Z0 = minZ - pad;
            dam.Z1 = maxZ + pad;
            return dam;
        }

        /// <summary>The highest dam surface at (x, z), looked up through the z
        ///  buckets.</summary>
        static float Dams(Layout lay, float x, float z, float floor)
        {
            float best = float.NegativeInfinity;
            if (lay.DamBuckets == null || lay.DamBuckets.Length == 0)
            {
                return best;
            }
            // z is turned into a bucket index measured from FrontZ; outside the bucket range, or
            // in an empty bucket, the result stays negative infinity, meaning no dam.
            int bucket = Mathf.FloorToInt((z - FrontZ) / Bucket);
            if (bucket < 0 || bucket >= lay.DamBuckets.Length || lay.DamBuckets[bucket] == null)
            {
                return best;
            }
            foreach (int i in lay.DamBuckets[bucket])
            {
                // Overlapping dams in the same bucket resolve to the highest surface.
                best = Mathf.Max(best, DamHeight(lay.Dams[i], x, z, floor));
            }
            return best;
        }

        internal static float DamHeight(Dam dam, float x, float z, float floor)
        {
            if (x < dam.X0 || x > dam.X1 || z < dam.Z0 || z > dam.Z1)
            {
                return float.NegativeInfinity;
            }
            // DamNearest also hands back the crest height interpolated at the nearest point of the
            // centreline.
            float distance = DamNearest(dam, x, z, out float crest);
            float edge = dam.Half + 7f;
            if (distance >= edge)
            {
                return float.NegativeInfinity;
            }
            // A small 0.12 m noise roughens the top, keyed by position and the dam's seed.
            float top = crest + 0.12f * FinalAscentExitLip.Signed(x * 0.31f, z * 0.31f, dam.Seed ^ 4u);
            if (distance <= dam.Half)
            {
                return top;
            }
            // Between Half and Half + 7 the surface eases from the top down toward half a metre
            // below the floor, following Smooth over the 7 m slope; at Half + 7 it has already
            // returned negative infinity.
            return top - (top - (floor - 0.5f)) * FinalAscentExitLip.Smooth((distance - dam.Half) / 7f);
        }

        static float DamNearest(Dam dam, float x, float z, out float crest)
        {
            float best = float.PositiveInfinity;
            crest = dam.Crest[0];
            for (int i = 0; i + 1 < dam.X.Length; i++)
            {
                float ax = dam.X[i];
                float az = dam.Z[i];
                float dx = dam.X[i + 1] - ax;
                float dz = dam.Z[i + 1] - az;
                float length2 = dx * dx + dz * dz;
                // The point is projected onto each segment with t clamped to 0..1; a segment
                // shorter than about 1 mm uses its start point so there is no division by zero.
                float t = length2 > 1e-06f ? Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / length2) : 0f;
                float ox = ax + dx * t - x;
                float oz = az + dz * t - z;
                float d2 = ox * ox + oz * oz;
                // The strict comparison keeps the earlier segment on ties, and the crest is
                // interpolated linearly along the winning segment.
                if (d2 < best)
                {
                    best = d2;
                    crest = dam.Crest[i] + (dam.Crest[i + 1] - dam.Crest[i]) * t;
                }
            }
            return Mathf.Sqrt(best);
        }

        internal static float DamDistance(Layout lay, float x, float z)
        {
            float best = float.PositiveInfinity;
            foreach (Dam dam in lay.Dams)
            {
                // Dams farther than 40 m beyond their padded box are skipped, so a point far from
                // every dam gets positive infinity. The callers' 13 and 13.75 m limits lie well
                // inside that reach.
                float reach = dam.Half + 7f + 40f;
                if (x < dam.X0 - reach || x > dam.X1 + reach || z < dam.Z0 - reach || z > dam.Z1 + reach)
                {
                    continue;
                }
                best = Mathf.Min(best, DamNearest(dam, x, z, out _));
            }
            return best;
        }

        /// <summary>Treasures on islands in the low band, picked in seeded order, then
        ///  treasures on the open floor.</summary>
        static void Treasures(Layout lay)
        {
            // The island treasure count is 2 × Percent / 100 rounded, at least 1: Percent 100
            // gives 2, 30 gives round(0.6) = 1, and 0 still gives 1.
            int wanted = Mathf.Max(1, Mathf.RoundToInt(2f * lay.Percent / 100f));
            List<int> spots = new List<int>();
            for (int i = 0; i < lay.Islands.Count; i++)
            {
                Island one = lay.Islands[i];
                // Eligible islands hold no wreck, are not dam refuges, and have a band spot whose
                // top lies between TopMin and 11.5.
                if (!one.Wreck && !one.Refuge
                    && BandSpot(one, out float bandX, out float bandZ, out float bandTop, out float bandSpread)
                    && bandTop >= TopMin && bandTop <= 11.5f)
                {
                    spots.Add(i);
                }
            }
            uint seed = lay.Seed ^ 32421u;
            // Sorting by a per-index seeded key shuffles the spots repeatably; equal keys fall
            // back to the index so the comparer stays a consistent total order.
            spots.Sort((p, q) =>
            {
                float left = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)p, 1u), 1);
                float right = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)q, 1u), 1);
                if (left == right)
                {
                    return p.CompareTo(q);
                }
                return left.CompareTo(right);
            });
            // If fewer spots qualify than wanted, only that many island treasures are placed.
            for (int k = 0; k < spots.Count && k < wanted; k++)
            {
                BandSpot(lay.Islands[spots[k]], out float x, out float z, out float top, out float spread);
                uint roll = FinalAscentSummitScree.Mix(seed, (uint)spots[k], 2u);
                lay.Treasures.Add(new Treasure
                {
                    X = FinalAscentGrow.Round16(x + 0.2f * spread * (2f * FinalAscentSummitScree.Roll(roll, 1) - 1f)),
                    Z = FinalAscentGrow.Round16(z + 0.2f * spread * (2f * FinalAscentSummitScree.Roll(roll, 2) - 1f)),
                });
            }
            // Floor treasures are Percent / 100 rounded, at least 1, tried up to 400 times each;
            // if attempts run out, fewer are placed.
            int floors = Mathf.Max(1, Mathf.RoundToInt(1f * lay.Percent / 100f));
            int placed = 0;
            for (int attempt = 0; attempt < floors * 400 && placed < floors; attempt++)
            {
                uint roll = FinalAscentSummitScree.Mix(seed, 61696u, (uint)attempt);
                float x = FinalAscentGrow.Round16(Mathf.Lerp(-100f, 100f, FinalAscentSummitScree.Roll(roll, 1)));
                float z = FinalAscentGrow.Round16(Mathf.Lerp(195f, lay.BasinEnd - 30f, FinalAscentSummitScree.Roll(roll, 2)));
                //  The first half of the attempts keep a wider berth.
                float clear = attempt < floors * 200 ? 40f : 20f;
                // A floor spot must be open ground clear of dry islands and the rest box, at least
                // 13 m from any dam centreline and 10 m from any wreck piece.
                if (OpenFloor(lay, x, z, clear, true)
                    && DamDistance(lay, x, z) >= 13f
                    && !NearPiece(lay, x, z, 10f))
                {
                    lay.Treasures.Add(new Treasure { X = x, Z = z, Floor = true });
                    placed++;
                }
            }
            ShapeTreasures(lay);
        }

        static bool OpenFloor(Layout lay, float x, float z, float clear, bool dryOnly)
        {
            // Spots within 10 of the canyon band or on ground higher than 2 are never open floor.
            if (InCanyonBand(lay, x, z, 10f) || Height(lay, x, z) > 2f)
            {
                return false;
            }
            foreach (Island one in lay.Islands)
            {
                // With dryOnly set, wet islands do not block, so floor treasures may sit near wet
                // islands while drift must clear all of them.
                if (dryOnly && !Dry(one))
                {
                    continue;
                }
                float dx = x - one.X;
                float dz = z - one.Z;
                // The distance test uses squared values against the island's reach plus the
                // clearance.
                float reach = one.Reach + clear;
                if (dx * dx + dz * dz < reach * reach)
                {
                    return false;
                }
            }
            if (lay.Rest != null)
            {
                float dx = x - lay.Rest.X;
                float dz = z - lay.Rest.Z;
                float reach = lay.Rest.Reach + clear;
                if (dx * dx + dz * dz < reach * reach)
                {
                    return false;
                }
            }
            return true;
        }

        static bool NearPiece(Layout lay, float x, float z, float clear)
        {
            foreach (Piece one in lay.Pieces)
            {
                float dx = x - one.X;
                float dz = z - one.Z;
                if (dx * dx + dz * dz < clear * clear)
                {
                    return true;
                }
            }
            return false;
        }

        static void DriftOf(Layout lay)
        {
            float spacing = FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole);
            // The target is four per FlatWhole-sized spacing of basin depth, at least 1, with up
            // to 200 attempts each.
            int target = Mathf.Max(1, Mathf.RoundToInt(4f * lay.Basin / spacing));
            uint seed = lay.Seed ^ 55071u;
            for (int attempt = 0; attempt < target * 200 && lay.Drift.Count < target; attempt++)
            {
                uint roll = FinalAscentSummitScree.Mix(seed, 0x01u, (uint)attempt);
                float x = FinalAscentGrow.Round16(Mathf.Lerp(-100f, 100f,
                    FinalAscentSummitScree.Roll(roll, 1)));
                // Drift is spread in z from CanyonXEnd to 20 m short of the basin end.
                float z = FinalAscentGrow.Round16(Mathf.Lerp(CanyonXEnd,
                    (lay.BasinEnd - 20f),
                    FinalAscentSummitScree.Roll(roll, 2)));
                // Drift needs 10 m clear of every island and the rest box, 13.75 m from dam
                // centrelines and 12 m from wreck pieces.
                if (!OpenFloor(lay, x, z, 10f, false)
                    || DamDistance(lay, x, z) < 13.75f
                    || NearPiece(lay, x, z, 12f))
                {
                    continue;
                }
                bool taken = false;
                foreach (Vector3 one in lay.Drift)
                {
                    float dx = x - one.x;
                    float dz = z - one.z;
                    // Drift items must be at least 120 m apart, which with a short basin can leave
                    // fewer than the target.
                    if (dx * dx + dz * dz < 120f * 120f)
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                {
                    // Drift items are stored at a fixed height of 0.5.
                    lay.Drift.Add(new Vector3(x, 0.5f, z));
                }
            }
        }

        static void BridgesOf(Layout lay)
        {
            List<int> docks = new List<int>();
            for (int i = 0; i < lay.Islands.Count; i++)
            {
                Island one = lay.Islands[i];
                // Docks are non-refuge bridgeable islands whose top less 0.5 is at least 14.5; the
                // rest box joins the list last as index -1.
                if (!one.Refuge && Bridgeable(one) && one.Top - 0.5f >= 14.5f)
                {
                    docks.Add(i);
                }
            }
            if (lay.Rest != null)
            {
                docks.Add(-1);
            }
            List<Bridge> pairs = new List<Bridge>();
            for (int i = 0; i < docks.Count; i++)
            {
                for (int j = i + 1; j < docks.Count; j++)
                {
                    // Every pair of docks is tried, and only spans BridgeTry accepts become
                    // candidates.
                    if (BridgeTry(lay, docks[i], docks[j], out Bridge one))
                    {
                        pairs.Add(one);
                    }
                }
            }
            //  Bridges to the rest box come first, then the shortest spans.
            pairs.Sort((a, b) =>
            {
                bool aRest = a.A < 0 || a.B < 0;
                bool bRest = b.A < 0 || b.B < 0;
                if (aRest != bRest)
                {
                    return aRest ? -1 : 1;
                }
                float span = Span(a);
                float other = Span(b);
                if (span != other)
                {
                    return span.CompareTo(other);
                }
                // Equal spans fall back to the dock indices so the order is fully determined.
                return a.A == b.A ? a.B.CompareTo(b.B) : a.A.CompareTo(b.A);
            });
            // Island-to-island bridges are limited to Basin / 140 rounded, at least 2; a 420 m
            // basin allows 3. Bridges to the rest box have their own limit of 2.
            int budget = Mathf.Max(2, Mathf.RoundToInt(lay.Basin / 140f));
            Dictionary<int, int> ports = new Dictionary<int, int>();
            int links = 0;
            int restLinks = 0;
            foreach (Bridge one in pairs)
            {
                Bridge picked = one;
                bool rest = picked.A < 0 || picked.B < 0;
                if (rest ? restLinks >= 2 : links >= budget)
                {
                    continue;
                }
                // TryGetValue leaves 0 for a dock with no bridge yet, the rest box included under
                // key -1.
                ports.TryGetValue(picked.A, out int fromOld);
                ports.TryGetValue(picked.B, out int toOld);
                int cap = rest ? 2 : 2;
                // Both branches give a cap of 2, so any dock, the rest box included, takes at most
                // two bridges.
                if (picked.A >= 0 && fromOld >= 2
                    || picked.B >= 0 && toOld >= 2
                    || picked.A < 0 && fromOld >= cap
                    || picked.B < 0 && toOld >= cap)
                {
                    continue;
                }
                bool cross = false;
                foreach (Bridge other in lay.Bridges)
                {
                    Bridge set = other;
                    // Crossings are tested in plan view against the bridges already placed; the
                    // sorted order means shorter and rest-box spans win.
                    if (Crosses(new Vector2(picked.From.x, picked.From.z), new Vector2(picked.To.x, picked.To.z),
                        new Vector2(set.From.x, set.From.z), new Vector2(set.To.x, set.To.z)))
                    {
                        cross = true;
                        break;
                    }
                }
                if (cross)
                {
                    continue;
                }
                lay.Bridges.Add(picked);
                // Port counts are only raised once a bridge is accepted, so rejected candidates
                // cost nothing.
                ports[picked.A] = fromOld + 1;
                ports[picked.B] = toOld + 1;
                if (rest)
                {
                    restLinks++;
                }
                else
                {
                    links++;
                }
            }
        }

        static float Span(Bridge one)
        {
            // Span is the plan length between the anchors, ignoring height.
            float dx = one.To.x - one.From.x;
            float dz = one.To.z - one.From.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>One hanging bridge between two docks (-1 is the rest box), or false
        ///  when the span is out of range, runs near the canyon or would dip into the
        ///  terrain.</summary>
        static bool BridgeTry(Layout lay, int a, int b, out Bridge one)
        {
            one = default(Bridge);
            Vector2 ca = Centre(lay, a);
            Vector2 cb = Centre(lay, b) - ca;
            float ab = cb.magnitude;
            // Docks whose centres lie under 1 m or over 168.2 m apart are rejected before any
            // anchor is sought.
            if (ab < 1f || ab > 168.2f)
            {
                return false;
            }
            cb /= ab;
            Vector3 from;
            Vector3 to;
            // Each anchor is found on its dock's side facing the other dock.
            if (!Anchor(lay, a, cb, out from) || !Anchor(lay, b, -cb, out to))
            {
                return false;
            }
            Vector2 axis = new Vector2(to.x - from.x, to.z - from.z);
            float gap = axis.magnitude;
            if (Mathf.Abs(from.x) > 100f || Mathf.Abs(to.x) > 100f)
            {
                return false;
            }
            // The anchor gap must be 18 to 45 m, the height difference at most 35% of it, and the
            // line must keep 6 m from the canyon.
            if (gap < 18f || gap > 45f
                || Mathf.Abs(to.y - from.y) > 0.35f * gap
                || (lay.Canyon != null && CanyonNearSegment(lay, new Vector2(from.x, from.z),
                    new Vector2(to.x, to.z), 6f)))
            {
                return false;
            }
            const float Deck = 14f;
            // The default sag is 10% of the gap clamped to 1.5..4 m, so a 30 m gap hangs 3 m.
            float hang = -Mathf.Clamp(0.1f * gap, 1.5f, 4f);
            float deck = 0.5f * (from.y + to.y);
            // For a quadratic Bezier with mid as control point, the curve's centre at t = 0.5 lies
            // at deck + hang / 2. If that falls below 14, the hang is reduced so the centre sits
            // exactly at 14. For example anchors at 15 and 15 with a 30 m gap give 15 - 1.5 =
            // 13.5, so hang becomes -2.
            if (deck + 0.5f * hang < Deck)
            {
                hang = 2f * (Deck - deck);
            }
            // A sag under 0.5, as when the deck averages 14.2 and hang becomes -0.4, or an upward
            // hang when the deck is below 14, rejects the bridge.
            if (hang > -0.5f)
            {
                return false;
            }
            hang = FinalAscentGrow.Round16(hang);
            Vector3 mid = 0.5f * (from + to) + new Vector3(0f, hang, 0f);
            // Samples t = 2/24 to 22/24, skipping the ends at the anchors, and rejects the bridge
            // if any point comes within 0.6 m of the terrain.
            for (int step = 2; step <= 22; step++)
            {
                Vector3 on = Bezier(from, mid, to, step / 24f);
                if (on.y < Height(lay, on.x, on.z) + 0.6f)
                {
                    return false;
                }
            }
            one = new Bridge
            {
                From = from,
                To = to,
                Mid = mid,
                Hang = hang,
                A = a,
                B = b,
            };
            return true;
        }

        static Vector2 Centre(Layout lay, int i)
        {
            // Index -1 stands for the rest box, whose centre is used in place of an island's.
            return i < 0 ? new Vector2(lay.Rest.X, lay.Rest.Z) : new Vector2(lay.Islands[i].X, lay.Islands[i].Z);
        }
    }
}
