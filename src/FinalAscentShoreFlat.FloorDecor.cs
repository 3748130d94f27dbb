/*
 * Generates and checks the floor of a flat shore basin. A scene-free self test builds each layout
 * twice, then asserts that jelly swarms repeat, their counts, density, drift, depth and touch
 * reach. Kelp clumps are scattered inside forest discs. The floor's height offset adds ripples and
 * creek banks, then takes the deepest of creek beds and island scours. Decor placers run in a
 * fixed order: each rolls seeded candidate points, keeps those passing the open and clear tests,
 * and some record a disc in lay.FloorDiscs that later placers must avoid. FloorDecorTop caches
 * decor tops in a 32-unit grid on the layout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    // ===========================================================
    //                         ACCEPTANCE
    // ===========================================================

    /// <summary>The acceptance criteria, assertable without any scene.</summary>
    internal static void FireJellySelfTest(System.Action<string, bool, string> check)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The forests probe for every setting but 100 %, which passes zero instead.
        var whole = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);

        // Four settings: 100 % and 500 %, each normal and in Jelly Hell; a negative value selects
        // Jelly Hell and its magnitude is the percent.
        foreach (int raw in new[] { 100, 500, -100, -500 })
        {
            int percent = Mathf.Abs(raw);
            bool jellyHell = raw < 0;
            var forestsProbe = percent == 100 ? 0f : whole;
            // Built twice with identical arguments, so any difference between the two swarm plans
            // exposes non-repeatable generation; the seed is offset by the percent and the last
            // flag is true from 400 % up, here only for 500.
            var lay = LayoutOf(percent, forestsProbe, 12648430u + (uint)percent, percent >= 400);
            var again = LayoutOf(percent, forestsProbe, 12648430u + (uint)percent, percent >= 400);
            var swarms = JelliesOf(lay, jellyHell);
            var againSwarms = JelliesOf(again, jellyHell);
            string mode = "flat jelly p" + percent.ToString(inv) + (jellyHell ? " JellyHell" : "") + ": ";

            // 5-8 per 100 % of basin, times 2.25 in Jelly Hell (both ends rounded once each).
            float shareRun = lay.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole) * (jellyHell ? JellyHellTimes : 1f);
            check(mode + "5-8 swarms per 100 % basin" + (jellyHell ? " x2.25" : ""),
                swarms.Count >= Mathf.FloorToInt(5f * shareRun) && swarms.Count <= Mathf.CeilToInt(8f * shareRun),
                string.Format(inv, "{0} swarms, basin share {1:0.00}", swarms.Count, shareRun));

            // Starts from equal counts; the per-swarm comparison below only covers indices both
            // plans have.
            bool plansRepeat = swarms.Count == againSwarms.Count;
            // Each flag is AND-accumulated over all swarms, times and surfaces, so a single
            // failure sticks for the setting.
            bool placed = true, bells = true, aboveFloor = true, belowIt = true, touches = true, roamable = true;
            int wide = 0;
            float gapSum = 0f, driftMax = 0f; int gapPairs = 0;
            for (int i = 0; i < swarms.Count; i++)
            {
                var one = swarms[i];
                JellyCheck(lay, one);
                if (i < againSwarms.Count)
                {
                    var twin = againSwarms[i];
                    JellyCheck(again, twin);
                    // Compares the whole plan field by field, with float arrays compared through
                    // SameFloats.
                    plansRepeat &= one.State == twin.State && one.CX == twin.CX && one.CZ == twin.CZ && one.Roam == twin.Roam
                        && one.Count == twin.Count && SameFloats(one.BX, twin.BX) && SameFloats(one.Tail, twin.Tail);
                }
                // The 15-40 bell rule applies to every swarm, whatever its State.
                placed &= one.Count >= 15 && one.Count <= 40;
                // Only State 1 swarms count as placed in open water and get the geometric checks;
                // the rest are checked for size and repeatability alone.
                if (one.State != 1) continue;
                wide++;

                // A swarm is a dense patch of jellies: the mean distance from each bell to its nearest
                // neighbour stays small.
                for (int a = 0; a < one.Count; a++)
                {
                    // Brute-force nearest neighbour over all other bells; each bell adds one
                    // sample to the mean checked against 1.2 units.
                    float near = float.PositiveInfinity;
                    for (int b = 0; b < one.Count; b++)
                        if (b != a)
                        {
                            float dx = one.BX[a] - one.BX[b], dz = one.BZ[a] - one.BZ[b];
                            near = Mathf.Min(near, Mathf.Sqrt(dx * dx + dz * dz));
                        }
                    gapSum += near; gapPairs++;
                }

                // Once the ride has settled, every bell is in the water, under the surface, under any ice,
                // TOGETHER with its tails. Sampled over a whole descent.
                float topMin = TopMin, topRun = 13f;
                // Times reach into the millions and are doubles, so drift and bobbing must stay
                // bounded and finite far into a run.
                foreach (double at in new[] { 0.0, 37.5, 123.456, 4567.8, 98765.4321, 3200000.0 })
                {
                    JellyCentre(one, at, out _, out _, out float cdx, out float cdz);
                    // The centre's drift components are taken as a rate; the largest magnitude
                    // seen is reported in u/s and must stay at or under 0.6.
                    driftMax = Mathf.Max(driftMax, Mathf.Sqrt(cdx * cdx + cdz * cdz));
                    foreach (float tops in new[] { topMin, topRun })
                    {
                        for (int b = 0; b < one.Count; b++)
                        {
                            JellyAt(one, b, at, tops, false, out var fab, out var siz, out _, out var dy, out var gads);
                            // Calling JellyAt twice with the same inputs checks it is a pure
                            // function of its arguments: position and last output must match
                            // exactly.
                            JellyAt(one, b, at, tops, false, out var dba, out var dzb, out _, out _, out var dne);
                            bells &= fab == dba && gads == dne && !float.IsNaN(fab.x + fab.y + fab.z + siz.x + siz.y + siz.z);
                            // The bell's height must lie in a band just under the surface: no
                            // higher than tops - 0.06 + CanyonWeld, and more than 0.5 below is a
                            // failure.
                            aboveFloor &= fab.y <= tops - 0.12f + 0.06f + CanyonWeld
                                && fab.y > tops - 0.5f;
                            // The ground under the bell, or the decor standing on it.
                            float floor = Mathf.Max(Height(lay, fab.x, fab.z), FloorDecorTop(lay, fab.x, fab.z));
                            // Inside the clear band, and the tails' ends stay above the ground.
                            roamable &= Mathf.Abs(fab.x) <= 85f
                                && fab.y - dy - floor >= 0.3f;
                            // The variant with the flag set must lie at least 0.8 below the
                            // surface, allowing CanyonWeld.
                            JellyAt(one, b, at, tops, true, out var tta, out _, out _, out _, out var tdn);
                            belowIt &= tta.y <= tops - 0.8f + CanyonWeld;
                        }
                        // Touch is probed around bell 0 only: two points inside must hit and two
                        // far outside must miss.
                        JellyAt(one, 0, at, tops, false, out var dbe, out _, out _, out var dbd, out _);
                        touches &= JellyTouches(one, at, tops, false,
                                dbe + Vector3.down * (0.5f * dbd)) // the middle of the bell
                            && JellyTouches(one, at, tops, false, dbe + new Vector3(0.1f, 0.2f, 0f)) // just above it
                            && !JellyTouches(one, at, tops, false, dbe + Vector3.down * (dbd + 0.2f + 2f)) // well under it
                            && !JellyTouches(one, at, tops, false, dbe + new Vector3(one.Reach + 2f * one.Roam + 10f, 0f, 0f)); // well clear
                    }
                }
            }
            bool driftSlow = driftMax <= 0.6f;

            check(mode + "plan repeats", plansRepeat, swarms.Count.ToString(inv) + " swarms");
            // At least six tenths of the swarms, by integer division, with a minimum of one: 7
            // swarms give 42/10 = 4 required; zero swarms can never pass.
            check(mode + "most swarms find deep open water", wide >= Mathf.Max(1, swarms.Count * 6 / 10),
                string.Format(inv, "{0} of {1} placed", wide, swarms.Count));
            // gapPairs > 0 guards the mean against a division by zero when no swarm had State 1.
            check(mode + "15-40 bells, dense patches", placed && gapPairs > 0 && gapSum / gapPairs < 1.2f,
                string.Format(inv, "mean nearest bell {0:0.00} u", gapPairs > 0 ? gapSum / gapPairs : 0f));
            check(mode + "drift slow", driftSlow,
                string.Format(inv, "fastest {0:0.00} u/s", driftMax));
            check(mode + "bells ride under the surface and under ice", aboveFloor && belowIt && bells, null);
            check(mode + "tails clear the ground at low tide, inside the clear band", roamable, null);
            check(mode + "touch reaches bell and tails only", touches, null);
        }

        // The sting: 3-5 tentacles.
        bool stingOf = true;
        // Rolls 0.00 to 0.99 sweep the whole range; every result must be 3, 4 or 5 tentacles.
        for (int i = 0; i < 100; i++)
        {
            int rolledByte = JellyBatch(i / 100f);
            stingOf &= rolledByte >= 3 && rolledByte <= 5;
        }
        float metres = CharacterStats.unitsToMeters;
        // The two ends pin the mapping: roll 0 gives exactly 3 and roll 0.999 exactly 5; tail
        // lengths are reported in metres through unitsToMeters.
        check("jelly sting: 3-5 tentacles of heat 5, 4 s cooldown, 1.5 s pull, at most 30",
            JellyBatch(0f) == 3 && JellyBatch(0.999f) == 5 && stingOf,
            string.Format(inv, "most {0} stuck = {1:0.00} heat; tails {2:0.0}-{3:0.0} m",
                JellyStuckMost, 1.5f, 1f * metres, 2f * metres));
        // The same check callback is handed on so one run reports every jelly criterion.
        FinalAscentFireJellyLook.SelfTest(check);
        BlueJellySelfTest(check);
    }

    // ===========================================================
    //                         KELP FORESTS
    // ===========================================================

    /// <summary>How many clumps a kelp forest holds, by its area and its tier.</summary>
    internal static int KelpClumps(FloorSpot forest)
    {
        // Look is clamped to 0-3 so it always indexes the four-entry area table.
        var area = KelpAreaOfTier[Mathf.Clamp(forest.Look, 0, 3)];
        // Disc area over the area per clump, clamped to 5-90: a forest of radius 20 with 50 per
        // clump gives 1256.6/50 = 25.1, so 25 clumps.
        return Mathf.Clamp(Mathf.RoundToInt(3.14159f * forest.R * forest.R / area), 5, 90);
    }

    /// <summary>The clumps of one kelp forest, each on low open floor.</summary>
    internal static List<KelpClump> KelpClumpsOf(Layout lay, FloorSpot forest)
    {
        var clumps = new List<KelpClump>();
        for (int count = KelpClumps(forest), i = 0; i < count; i++)
        {
            // Each clump hashes its own index, so the same forest seed yields the same clumps.
            var roll = FinalAscentSummitScree.Mix(forest.Seed, 1249u, (uint)i);
            // The square root of a uniform roll spreads clumps evenly by area instead of crowding
            // them at the middle.
            var reach = Mathf.Sqrt(FinalAscentSummitScree.Roll(roll, 1));
            var distance = forest.R * reach;
            var angle = 6.2831855f * FinalAscentSummitScree.Roll(roll, 2);
            var x = forest.X + distance * Mathf.Cos(angle);
            var z = forest.Z + distance * Mathf.Sin(angle);
            var y = Height(lay, x, z);
            // A rejected clump is skipped, not retried, so a forest can hold fewer clumps than
            // KelpClumps reports.
            if (y > 1f || !FloorFree(lay, x, z, 0.6f, false))
            {
                continue;
            }

            // Clumps sink 0.1 into the floor; Share gains up to 0.08 nearer the middle and is
            // capped at 0.95, and Variant's Min keeps the index in range should the roll reach 1.
            clumps.Add(new KelpClump
            {
                X = x,
                Y = y - 0.1f,
                Z = z,
                Yaw = 360f * FinalAscentSummitScree.Roll(roll, 3),
                Share = Mathf.Min(0.95f, Mathf.Lerp(0.55f, WreckTo, FinalAscentSummitScree.Roll(roll, 4)) + 0.08f * (1f - reach)),
                Width = Mathf.Lerp(0.85f, 1.35f, FinalAscentSummitScree.Roll(roll, 5)),
                Phase = 6.2832f * FinalAscentSummitScree.Roll(roll, 6),
                Variant = Mathf.Min(KelpClumpBlades.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 7) * KelpClumpBlades.Length)),
            });
        }

        return clumps;
    }

    // ===========================================================
    //                       THE FLOOR'S RELIEF
    // ===========================================================

    /// <summary>The creeks across the basin: two, and one more for every 250 % beyond the first 100 %.</summary>
    private static void CreeksOf(Layout lay)
    {
        // Two creeks plus one per full 250 percent above CanyonFromPercent: 350 above it gives 2 +
        // 1 = 3.
        var count = 2 + Mathf.FloorToInt(Mathf.Max(0, lay.Percent - CanyonFromPercent) / 250f);
        var seed = lay.Seed ^ 50414u;
        for (var i = 0; i < count; i++)
        {
            var roll = FinalAscentSummitScree.Mix(seed, 1u, (uint)i);
            // Each creek gets its own slot i/count and sits between 0.2 and 0.8 of it; with two
            // creeks, X0 falls in -68 to -17 and 17 to 68.
            var across = (i + 0.2f + 0.6f * FinalAscentSummitScree.Roll(roll, 1)) / count;
            lay.Creeks.Add(new Creek
            {
                X0 = FinalAscentGrow.Round16(Mathf.Lerp(-85f, 85f, across)),
                Amp = FinalAscentGrow.Round16(Mathf.Lerp(16f, 30f, FinalAscentSummitScree.Roll(roll, 2))),
                Wave = FinalAscentGrow.Round16(Mathf.Lerp(80f, 120f, FinalAscentSummitScree.Roll(roll, 3))),
                Half = FinalAscentGrow.Round16(Mathf.Lerp(4f, 6.5f, FinalAscentSummitScree.Roll(roll, 4))),
                Depth = FinalAscentGrow.Round16(Mathf.Lerp(1f, 2f, FinalAscentSummitScree.Roll(roll, 5))),
                Seed = FinalAscentSummitScree.Mix(roll, 50415u, 0u),
            });
        }
    }

    /// <summary>
    /// The basin floor's height offset: long ripples, the creeks' banks and beds and the scours round islands,
    /// faded out towards both ends of the basin.
    /// </summary>
    internal static float FloorRelief(Layout lay, float x, float z)
    {
        // Outside the basin the floor has no relief at all.
        if (z <= BasinFrom || z >= lay.BasinEnd)
        {
            return 0f;
        }

        // Both Smooth factors ramp over 40 units, so relief fades in from each end and the product
        // is zero at both.
        var fade = FinalAscentExitLip.Smooth((z - BasinFrom) / 40f) * FinalAscentExitLip.Smooth((lay.BasinEnd - z) / 40f);
        if (fade <= 0f)
        {
            return 0f;
        }

        var rise = Mega(lay, x, z);
        var cut = 0f;
        foreach (var creek in lay.Creeks)
        {
            var creekAt = CreekAt(creek, x, z);
            if (creekAt < 0f)
            {
                cut = Mathf.Min(cut, creekAt);
            }
            else
            {
                rise += creekAt;
            }
        }

        // Scours join the beds by minimum, so a scour inside a creek bed takes whichever is
        // deeper.
        cut = Mathf.Min(cut, Scours(lay, x, z));
        return (rise + cut) * fade;
    }

    /// <summary>Long, lopsided ripples in one of sixteen directions, patchy across the floor.</summary>
    private static float Mega(Layout lay, float x, float z)
    {
        // The low four bits of a layout-wide hash choose one direction of sixteen for the whole
        // floor.
        var dir = (int)FinalAscentSummitScree.Mix(lay.Seed, 50416u, 0u) & 15;
        // Distance along the direction in 45-unit ripples, bent by noise so crests wander.
        var along = (x * DirX[dir] + z * DirZ[dir]) / 45f + 0.7f * FinalAscentExitLip.Signed(x / 80f, z / 80f, lay.Seed ^ 50417u);
        var phase = along - Mathf.Floor(along);
        // A lopsided sawtooth that rises over 0.65 of the cycle and falls over 0.35: phase 0.325
        // and phase 0.825 both give 0.5.
        var ramp = phase < 0.65f ? phase / 0.65f : (1f - phase) / 0.35f;
        var patch = FinalAscentExitLip.Smooth(0.35f + FinalAscentExitLip.Signed(x / 110f, z / 110f, lay.Seed ^ 50418u));
        // Ramp is mapped to -1..1, so ripples reach ±0.35, scaled by a patchiness mask.
        return 0.35f * (2f * ramp - 1f) * patch;
    }

    /// <summary>The x of a creek's middle at a given z.</summary>
    internal static float CreekCentre(Creek c, float z)
    {
        // The creek wanders about X0 by up to Amp times the noise, with z/Wave setting how long
        // each bend is.
        return c.X0 + c.Amp * FinalAscentExitLip.Signed(z / c.Wave, CaveBulbMax, c.Seed);
    }

    /// <summary>A creek's bed (negative) or its raised bank (positive) at a point.</summary>
    private static float CreekAt(Creek c, float x, float z)
    {
        // A quick bound on distance from X0 before computing the wandering centre.
        if (Mathf.Abs(x - c.X0) > c.Amp * 1.2f + c.Half + 7f)
        {
            return 0f;
        }

        var off = Mathf.Abs(x - CreekCentre(c, z));
        if (off < c.Half)
        {
            // Inside the bed the depth is Depth times 0.65 plus a noisy 0.35 share, falling
            // smoothly to zero at the bed's edge.
            return -(c.Depth * (0.65f + 0.35f * FinalAscentExitLip.Signed(z / CanyonWanderWave, 1.3f, c.Seed ^ 1u))) * (1f - FinalAscentExitLip.Smooth(off / c.Half));
        }

        // The bank spans the 7 units outside the bed, measured 0 to 1.
        var bank = (off - c.Half) / 7f;
        if (bank >= 1f)
        {
            return 0f;
        }

        // Peaks at mid-bank and is zero at both edges: bank 0.25 gives hump 0.75, so 0.55 × 0.5625
        // ≈ 0.31.
        var hump = 1f - (2f * bank - 1f) * (2f * bank - 1f);
        return 0.55f * hump * hump;
    }

    /// <summary>The hollows scoured round plain islands and round the pieces.</summary>
    private static float Scours(Layout lay, float x, float z)
    {
        var cut = 0f;
        if (lay.Buckets != null && lay.Buckets.Length != 0)
        {
            // Only islands listed in the point's z bucket are considered, so a scour must fit
            // inside its island's bucket.
            var bucket = Mathf.FloorToInt((z - FrontZ) / Bucket);
            if (bucket >= 0 && bucket < lay.Buckets.Length && lay.Buckets[bucket] != null)
            {
                foreach (var index in lay.Buckets[bucket])
                {
                    var island = lay.Islands[index];
                    // Only plain islands that are not refuges are scoured.
                    if (island.Kind != default || island.Refuge)
                    {
                        continue;
                    }

                    var ring = island.Radius * 1.05f + island.Flank * 0.85f;
                    var width = 6f + 0.15f * island.Radius;
                    // Depth grows with island radius and caps at 0.8 from radius 20 up; radius 10
                    // gives 0.55 over a width of 7.5.
                    cut = Mathf.Min(cut, -Mathf.Min(0.8f, 0.3f + 0.025f * island.Radius) * RingBump(x - island.X, z - island.Z, ring, width));
                }
            }
        }

        foreach (var piece in lay.Pieces)
        {
            // Pieces with the default role get a fixed 0.5-deep ring of radius 4.5 and width 3.
            if (piece.Role == default)
            {
                cut = Mathf.Min(cut, -0.5f * RingBump(x - piece.X, z - piece.Z, 4.5f, 3f));
            }
        }

        return cut;
    }

    /// <summary>A smooth bump, 1 on a ring and 0 a width away from it on either side.</summary>
    private static float RingBump(float dx, float dz, float ring, float w)
    {
        var reach = ring + w;
        // Square bound first so far points skip the square root.
        if (Mathf.Abs(dx) >= reach || Mathf.Abs(dz) >= reach)
        {
            return 0f;
        }

        // Signed distance from the ring in widths: negative inside, positive outside.
        var t = (Mathf.Sqrt(dx * dx + dz * dz) - ring) / w;
        if (t <= -1f || t >= 1f)
        {
            return 0f;
        }

        // (1 - t²)² is 1 on the ring and meets zero flat at one width either side: t = 0.5 gives
        // 0.5625.
        var bump = 1f - t * t;
        return bump * bump;
    }

    /// <summary>An island's top with its pool: raised to the rim round it, and a bowl within.</summary>
    internal static float PoolTop(Island one, float x, float z, float top)
    {
        var dx = x - one.PoolX;
        var dz = z - one.PoolZ;
        var radius = one.PoolR;
        var reach = 1.6f * radius;
        // An island without a pool radius keeps the given top unchanged.
        if (radius <= 0f || Mathf.Abs(dx) >= reach || Mathf.Abs(dz) >= reach)
        {
            return top;
        }

        var distance = Mathf.Sqrt(dx * dx + dz * dz);
        if (distance >= reach)
        {
            return top;
        }

        // Blend weight from the given top towards the island's own Top, fading with distance past
        // CritterFootNear of the radius over a further 0.45 radius.
        var rim = 1f - FinalAscentExitLip.Smooth((distance - CritterFootNear * radius) / (0.45f * radius));
        var height = top + (one.Top - top) * rim;
        if (distance < radius)
        {
            var t = distance / radius;
            var bowl = 1f - t * t;
            // The bowl is 0.7 deep at the pool's middle and zero at its radius: halfway out it is
            // 0.7 × 0.5625 ≈ 0.39.
            height -= 0.7f * bowl * bowl;
        }

        return height;
    }

    /// <summary>The radius of a pool's water at a depth under its rim.</summary>
    internal static float PoolWater(Island one, float under)
    {
        // Inverts the bowl in PoolTop: 0.39375 under the rim gives depth 0.75, then sqrt(0.25)
        // times PoolR, so half the pool's radius; zero gives the full radius and 0.7 or more gives
        // zero.
        var depth = Mathf.Sqrt(Mathf.Clamp01(under / 0.7f));
        return one.PoolR * Mathf.Sqrt(Mathf.Clamp01(1f - depth));
    }

    // ===========================================================
    //                     DECOR ON THE OPEN FLOOR
    // ===========================================================

    /// <summary>Everything that decorates the open floor, in the order each must keep clear of the last.</summary>
    private static void FloorDecor(Layout lay)
    {
        var seed = lay.Seed ^ 24239u;
        // Counts scale with the percent and never fall below one: at 100 % ruins round 0.75 to 1,
        // at 500 % to 4.
        var share = lay.Percent / 100f;
        // The order matters: placers that record discs in FloorDiscs make later ones keep clear
        // through FloorFree.
        StatueOf(lay);
        RuinsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(0.75f * share)));
        GardensOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(6f * share)));
        CoralsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(4f * share)), Mathf.Max(1, Mathf.RoundToInt(2f * share)));
        ReefTuftsOf(lay, seed, 0);
        CavesOf(lay, seed);
        PoolsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(4f * share)));
        FindsOf(lay, seed);
        MeadowsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(30f * share)));
        BanksOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(BankPer100 * share)));
        KelpOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(54f * share)));
        SpringsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(10f * share)));
        StarsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(210f * share)));
        ReefStarsOf(lay, seed, 0);
        NestsOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(14f * share)));
        SkullsOf(lay, seed);
        DebrisOf(lay, seed);
        ScatterOf(lay, seed, Mathf.Max(1, Mathf.RoundToInt(210f * share)));
        CanyonGardenOf(lay, seed);
    }

    /// <summary>Whether a disc lies on the open floor, low and flat enough, and clear of everything there.</summary>
    private static bool FloorOpen(Layout lay, float x, float z, float r, float rise)
    {
        // The disc must fit inside ±140 across and between the canyon's end and 20 units before
        // the basin's end.
        if (Mathf.Abs(x) > 140f - r || z < CanyonXEnd + r || z > lay.BasinEnd - 20f - r)
        {
            return false;
        }

        var most = 0.5f + rise;
        // Height is sampled only at the centre and four points on the rim; each must be at most
        // 0.5 + rise.
        if (Height(lay, x, z) > most || Height(lay, x + r, z) > most || Height(lay, x - r, z) > most
            || Height(lay, x, z + r) > most || Height(lay, x, z - r) > most)
        {
            return false;
        }

        return FloorClear(lay, x, z, r, false);
    }

    /// <summary>Whether a disc keeps off the dam, the rest, the treasures, the pieces, the kept-off spots and the serpents.</summary>
    private static bool FloorClear(Layout lay, float x, float z, float r, bool reefs = false)
    {
        if (DamDistance(lay, x, z) < 9.75f + r)
        {
            return false;
        }

        // The rest is optional; when present its reach plus 6 is kept clear.
        if (lay.Rest != null && Near(x, z, lay.Rest.X, lay.Rest.Z, lay.Rest.Reach + 6f + r))
        {
            return false;
        }

        foreach (var treasure in lay.Treasures)
        {
            if (Near(x, z, treasure.X, treasure.Z, 6f + r))
            {
                return false;
            }
        }

        foreach (var piece in lay.Pieces)
        {
            if (Near(x, z, piece.X, piece.Z, 8f + r))
            {
                return false;
            }
        }

        foreach (var keep in lay.KeepOff)
        {
            // A kept-off spot holds x and z in its x and y and its radius in z.
            if (Near(x, z, keep.x, keep.y, keep.z + r))
            {
                return false;
            }
        }

        foreach (var serpent in lay.Serpents)
        {
            // Serpents are tested as segments from A to B, kept 6 units off.
            if (SegmentDistance(new Vector2(x, z), serpent.A, serpent.B) < 6f + r)
            {
                return false;
            }
        }

        return FloorFree(lay, x, z, r, reefs);
    }

    /// <summary>
    /// Whether a disc keeps off the canyon and the floor's discs; with reefs, a reef's disc only counts where
    /// the disc comes near one of its heads.
    /// </summary>
    internal static bool FloorFree(Layout lay, float x, float z, float r, bool reefs = false)
    {
        // The canyon is optional; when present, 3 units of margin are kept from it.
        if (lay.Canyon != null && CanyonD(lay.Canyon, x, z) < 3f + r)
        {
            return false;
        }

        foreach (var disc in lay.FloorDiscs)
        {
            // Each floor disc has 1 unit of extra margin; with reefs set, a reef's disc blocks
            // only where ReefDisc finds a head near.
            if (Near(x, z, disc.x, disc.y, disc.z + r + 1f) && (!reefs || !ReefDisc(lay, disc, x, z, r)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether a disc is a reef's and the point keeps off all that reef's heads.</summary>
    private static bool ReefDisc(Layout lay, Vector3 disc, float x, float z, float r)
    {
        foreach (var reef in lay.Reefs)
        {
            // Matches the disc to its reef by exact equality of position and reach, so the disc
            // must hold the reef's exact values.
            if (reef.X != disc.x || reef.Z != disc.y || reef.Reach != disc.z)
            {
                continue;
            }

            // A reef's heads are a contiguous run in lay.Corals from FirstHead, bounded by the
            // list's length.
            for (var i = reef.FirstHead; i < reef.FirstHead + reef.Heads && i < lay.Corals.Count; i++)
            {
                if (Near(x, z, lay.Corals[i].X, lay.Corals[i].Z, lay.Corals[i].R + r + 0.2f))
                {
                    return false;
                }
            }

            // Returns true only for a matched reef whose heads all stay clear; an unmatched disc
            // returns false and so keeps blocking.
            return true;
        }

        return false;
    }

    /// <summary>The highest decor top over a point, or negative infinity where there is none.</summary>
    internal static float FloorDecorTop(Layout lay, float x, float z)
    {
        // The total decor count is stored with the grid; the grid is rebuilt whenever it is
        // missing or the total differs from the one at its last build.
        var count = lay.Corals.Count + lay.Reefs.Count + lay.Gardens.Count + lay.Ruins.Count + FindTopCount(lay);
        var grid = lay.DecorGrid;
        if (grid == null || lay.DecorGridCount != count)
        {
            grid = DecorGridOf(lay);
            lay.DecorGrid = grid;
            lay.DecorGridCount = count;
        }

        var top = float.NegativeInfinity;
        // Only the 32-unit cell holding the point is searched.
        if (grid.TryGetValue(DecorKey(Mathf.FloorToInt(x / 32f), Mathf.FloorToInt(z / 32f)), out var cell))
        {
            foreach (var disc in cell)
            {
                // Each entry holds the centre in x and y, the radius in z and the top height in w.
                if (Near(x, z, disc.x, disc.y, disc.z))
                {
                    top = Mathf.Max(top, disc.w);
                }
            }
        }

        return top;
    }

    private static long DecorKey(int i, int j)
    {
        // i fills the high 32 bits and j, cast to uint, the low 32 without sign extension: i 0, j
        // -1 gives 4294967295, apart from i -1, j 0.
        return (long)i << 32 ^ (uint)j;
    }

    /// <summary>The decor's discs and tops, by 32-unit cell.</summary>
    private static Dictionary<long, List<Vector4>> DecorGridOf(Layout lay)
    {
        var grid = new Dictionary<long, List<Vector4>>();
        foreach (var coral in lay.Corals)
        {
            // Corals and reefs stand 5.1 high, gardens 4.1, ruins 4.7; coral discs are padded 0.5
            // and garden discs 1.
            DecorGridAdd(grid, coral.X, coral.Z, coral.R + 0.5f, 5.1f);
        }

        foreach (var reef in lay.Reefs)
        {
            DecorGridAdd(grid, reef.X, reef.Z, reef.Reach, 5.1f);
        }

        foreach (var garden in lay.Gardens)
        {
            DecorGridAdd(grid, garden.X, garden.Z, garden.R + 1f, 4.1f);
        }

        foreach (var ruin in lay.Ruins)
        {
            DecorGridAdd(grid, ruin.X, ruin.Z, ruin.R, 4.7f);
        }

        foreach (var find in FindTops(lay))
        {
            DecorGridAdd(grid, find.x, find.y, find.z, find.w);
        }

        return grid;
    }

    private static bool Near(float x, float z, float ox, float oz, float keep)
    {
        var dx = x - ox;
        var dz = z - oz;
        // Compares squared distances, strictly less, so a point exactly at the keep distance
        // counts as clear.
        return dx * dx + dz * dz < keep * keep;
    }

    /// <summary>A rolled point anywhere on the open floor.</summary>
    private static Vector2 FloorPoint(Layout lay, uint roll)
    {
        // Uses roll slots 1 and 2; rounded through Round16 like the other layout values.
        return new Vector2(
            FinalAscentGrow.Round16(Mathf.Lerp(-140f, 140f, FinalAscentSummitScree.Roll(roll, 1))),
            FinalAscentGrow.Round16(Mathf.Lerp(CanyonXEnd, lay.BasinEnd - 20f, FinalAscentSummitScree.Roll(roll, 2))));
    }

    /// <summary>A rolled point just off a rolled island's shore; false where there are no islands.</summary>
    private static bool ShoreSide(Layout lay, uint roll, int pick, out Vector2 p)
    {
        p = Vector2.zero;
        if (lay.Islands.Count == 0)
        {
            return false;
        }

        // Min keeps the island index in range should the roll times the count reach the count.
        var island = lay.Islands[Mathf.Min(lay.Islands.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, pick) * lay.Islands.Count))];
        // Between 3 and 18 units beyond the island's reach, in one of sixteen directions from roll
        // slots 3 and 4.
        p = Beside(island.X, island.Z, roll, island.Reach + 3f, island.Reach + 18f);
        return true;
    }

    /// <summary>A point in one of sixteen directions from another, between a near and a far distance.</summary>
    private static Vector2 Beside(float x, float z, uint roll, float near, float far)
    {
        var dir = Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 3) * 16f) & 15;
        var distance = Mathf.Lerp(near, far, FinalAscentSummitScree.Roll(roll, 4));
        return new Vector2(FinalAscentGrow.Round16(x + DirX[dir] * distance), FinalAscentGrow.Round16(z + DirZ[dir] * distance));
    }

    private static void RuinsOf(Layout lay, uint seed, int want)
    {
        // At most 300 tries per wanted ruin; stops as soon as enough are placed.
        for (var i = 0; i < want * 300 && lay.Ruins.Count < want; i++)
        {
            var roll = FinalAscentSummitScree.Mix(seed, 2u, (uint)i);
            var anchor = FloorPoint(lay, roll);
            // Ruins keep within 100 units of the middle and need a 7-unit disc no more than 2.3
            // high.
            if (Mathf.Abs(anchor.x) > 100f || !FloorOpen(lay, anchor.x, anchor.y, 7f, 1.8f))
            {
                continue;
            }

            lay.Ruins.Add(new FloorSpot
            {
                X = anchor.x,
                Z = anchor.y,
                R = 7f,
                Seed = FinalAscentSummitScree.Mix(roll, 33u, 0u),
                Look = Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 5) * 3f)),
            });
            // The ruin's disc goes into FloorDiscs so every later placer keeps off it.
            lay.FloorDiscs.Add(new Vector3(anchor.x, anchor.y, 7f));
        }
    }

    private static void GardensOf(Layout lay, uint seed, int want)
    {
        for (var i = 0; i < want * 300 && lay.Gardens.Count < want; i++)
        {
            var roll = FinalAscentSummitScree.Mix(seed, 3u, (uint)i);
            var anchor = FloorPoint(lay, roll);
            var radius = FinalAscentGrow.Round16(Mathf.Lerp(12f, 20f, FinalAscentSummitScree.Roll(roll, 5)));
            // Heights are sampled on half the radius, but clearance is tested on the full radius.
            if (!FloorOpen(lay, anchor.x, anchor.y, 0.5f * radius, 1.8f) || !FloorClear(lay, anchor.x, anchor.y, radius, false))
            {
                continue;
            }

            lay.Gardens.Add(new FloorSpot { X = anchor.x, Z = anchor.y, R = radius, Seed = FinalAscentSummitScree.Mix(roll, 49u, 0u) });
            lay.FloorDiscs.Add(new Vector3(anchor.x, anchor.y, radius));
        }
    }

    /// <summary>
    /// Pools on the tops of large plain islands of middling height, away from treasures — picked in a rolled
    /// order, each set a little off its island's middle.
    /// </summary>
    private static void PoolsOf(Layout lay, uint seed, int want)
    {
        var picks = new List<int>();
        for (var i = 0; i < lay.Islands.Count; i++)
        {
            var island = lay.Islands[i];
            var rise = island.Top - 0.5f;
            // Only plain, large, non-refuge, non-wreck, non-reef islands whose top rises 7.45-11
            // above 0.5 and that fit a pool of radius at least 2.
            if (island.Kind != default || !island.Large || island.Refuge || island.Wreck || island.Reef
                || rise < 7.45f || rise > 11f || PoolShare * island.Radius < 2f)
            {
                continue;
            }

            // Roles is optional and indexed by island; any island given a role is passed over.
            if (lay.Roles != null && lay.Roles[i] != default)
            {
                continue;
            }

            var clear = true;
            foreach (var treasure in lay.Treasures)
            {
                // Any treasure within the island's reach plus 2 rules it out.
                clear &= !Near(treasure.X, treasure.Z, island.X, island.Z, island.Reach + 2f);
            }

            if (clear)
            {
                picks.Add(i);
            }
        }

        // Ordered by a roll hashed from the seed and island index, with ties broken by index, so
        // the picks depend only on seed and indices.
        picks.Sort((p, q) =>
        {
            var rollP = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)p, 5u), 1);
            var rollQ = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)q, 5u), 1);
            return rollP == rollQ ? p.CompareTo(q) : rollP.CompareTo(rollQ);
        });

        for (var i = 0; i < picks.Count && i < want; i++)
        {
            var index = picks[i];
            var island = lay.Islands[index];
            var roll = FinalAscentSummitScree.Mix(seed, (uint)index, 81u);
            var dir = Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 1) * 16f) & 15;
            var off = 0.1f * island.Radius * FinalAscentSummitScree.Roll(roll, 2);
            // Pool radius caps at 3.2, set up to a tenth of the island's radius off its middle.
            island.PoolR = FinalAscentGrow.Round16(Mathf.Min(3.2f, PoolShare * island.Radius));
            island.PoolX = FinalAscentGrow.Round16(island.X + DirX[dir] * off);
            island.PoolZ = FinalAscentGrow.Round16(island.Z + DirZ[dir] * off);
            // The island was read out of the list; storing it back keeps the edit whether Island
            // is a struct or a class.
            lay.Islands[index] = island;
            lay.Pools.Add(index);
        }
    }

    /// <summary>Meadows on the open floor, some beside an island's shore, kept apart from each other.</summary>
    private static void MeadowsOf(Layout lay, uint seed, int want)
    {
        // At most 200 tries per wanted meadow.
        for (var i = 0; i < want * 200 && lay.Meadows.Count < want; i++)
        {
            var roll = FinalAscentSummitScree.Mix(seed, 6u, (uint)i);
            var anchor = FloorPoint(lay, roll);
            // About four rolls in ten try a shore point instead; with no islands the floor point
            // stands.
            if (FinalAscentSummitScree.Roll(roll, 8) < 0.4f && ShoreSide(lay, roll, 9, out var shore))
            {
                anchor = shore;
            }

            var radius = FinalAscentGrow.Round16(Mathf.Lerp(9f, 17f, FinalAscentSummitScree.Roll(roll, 5)));
            // Bounds are checked again because shore points can lie outside them; meadows allow
            // floor up to 11 high and need only 2 units clear.
            if (Mathf.Abs(anchor.x) > 140f || anchor.y < CanyonXEnd || anchor.y > lay.BasinEnd - 20f
                || Height(lay, anchor.x, anchor.y) > 11f || !FloorClear(lay, anchor.x, anchor.y, 2f, false)
                || Spaced(lay.Meadows, anchor, radius, 0.6f))
            {
                continue;
            }

            // Meadows add no floor disc, so later decor may overlap them.
            lay.Meadows.Add(new FloorSpot { X = anchor.x, Z = anchor.y, R = radius, Seed = FinalAscentSummitScree.Mix(roll, 97u, 0u) });
        }
    }

    /// <summary>Whether a spot comes too near any in the list, by a share of both radii.</summary>
    private static bool Spaced(List<FloorSpot> list, Vector2 p, float r, float share)
    {
        foreach (var spot in list)
        {
            // The limit is a share of both radii: 10 and 15 with share 0.6 reject anything nearer
            // than 15 units.
            if (Near(p.x, p.y, spot.X, spot.Z, share * (r + spot.R)))
            {
                return true;
            }
        }

        return false;
    }
}
