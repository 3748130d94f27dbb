/*
 * Builds the height profiles of lagoon and dune islands, answers rock and shoreline queries
 * against a basin layout, self-tests the island shapes, and plans squids that swim closed
 * elliptical loops over the open floor. SquidsOf rolls each squid's fixed traits from the layout
 * seed and SquidCheck later searches up to 12 shrinking shapes for a loop that fits, filling
 * Ground and Length. SquidAt reads those two fields, so it needs a squid that SquidCheck has set
 * to State 1. SquidPlan caches one squid list per place and rebuilds it when LayoutFor returns a
 * different layout object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace TrueFinalAscent;
internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Ring-shaped island with a channel: the height peaks on a ring around the centre, sinks
    /// toward floor - 1 on both sides of it, and is cut down to floor - 1 in a wedge facing the
    /// island's Dir.
    /// </summary>
    private static float LagoonHeight(Island one, float x, float z, float floor)
    {
        float dx = x - one.X;
        float dz = z - one.Z;
        float dist = Mathf.Sqrt(dx * dx + dz * dz);
        // At the exact centre the direction falls back to +X so that the divisions stay finite.
        float ux = ((dist > 0.0001f) ? (dx / dist) : 1f);
        float uz = ((dist > 0.0001f) ? (dz / dist) : 0f);
        // Noise is sampled at a point 2.4 units from the island origin in the current direction,
        // so the ring's radius and width wobble with angle but stay constant along each ray.
        float noiseX = one.X * PuffPoint + ux * 2.4f;
        float noiseZ = one.Z * PuffPoint + uz * 2.4f;
        float ringMid = (one.Radius - 0.5f * one.Ring) * (0.94f + 0.12f * FinalAscentSummitScree.Noise(noiseX, noiseZ, one.Seed));
        float ringHalf = 0.5f * one.Ring * (0.85f + 0.3f * FinalAscentSummitScree.Noise(noiseX, noiseZ, one.Seed ^ 0x1A6u));
        float offRing = Mathf.Abs(dist - ringMid);
        float crest = one.Top + 0.4f * FinalAscentExitLip.Signed(x * PoolShare, z * PoolShare, one.Seed ^ 0x7Bu);
        float core = 0.5f * ringHalf;
        // fall is 0 inside the inner half of the ring's half-width and ramps to 1 over the rest of
        // the half-width plus the flank; the Max(1, ...) keeps the divisor positive.
        float fall = ((!(offRing <= core)) ? Mathf.Clamp01((offRing - core) / Mathf.Max(1f, ringHalf + one.Flank - core)) : 0f);
        // Blends from the crest down to floor - 1 as fall goes from 0 to 1.
        float height = crest - (crest - (floor - 1f)) * FinalAscentExitLip.Smooth(fall);
        if (dist > ringMid)
        {
            // The weight fall * (1 - fall) * 4 is 0 at both ends and exactly 1 at fall = 0.5, so
            // plates appear only partway down the outer slope.
            height += FlankPlate(x, z, one.Seed ^ 0x9Cu, 7f, 1.2f, 0.25f, height) * fall * (1f - fall) * 4f;
        }
        // The gap weight rises as the direction's cosine to Dir passes LagoonGapCos, over a cosine
        // span of 0.08 if Smooth is applied to a 0..1 ramp.
        float gap = FinalAscentExitLip.Smooth((ux * DirX[one.Dir] + uz * DirZ[one.Dir] - LagoonGapCos) / 0.08f);
        // Where the gap weight is 1 the result is floor - 1 whatever the ring height, which opens
        // the channel into the lagoon.
        return floor - 1f + (height - (floor - 1f)) * (1f - gap);
    }
    /// <summary>
    /// A dome with wave-shaped ripples running along Dir, and the ripples fade out toward the rim.
    /// </summary>
    private static float DunesHeight(Island one, float x, float z, float floor)
    {
        float dome = Dome(one.X, one.Z, one.Radius, one.Top, one.Flank, one.Seed, x, z, floor, 0.45f, 0.2f, 1.2f);
        // A negative-infinity dome is passed through unchanged, so points the dome rejects are
        // never rippled back into existence.
        if (float.IsNegativeInfinity(dome))
        {
            return dome;
        }
        float dist = Distance(one.X, one.Z, x, z);
        // The Smooth argument is 0 at half the radius and 1 at 1.05 radius, so ripples are
        // strongest near the middle.
        float inner = 1f - FinalAscentExitLip.Smooth((dist - 0.5f * one.Radius) / (0.55f * one.Radius));
        if (inner <= 0f)
        {
            return dome;
        }
        // Distance along Dir measured in wavelengths, bent by low-frequency noise so that the
        // crests wander rather than run straight.
        float wave = (x * DirX[one.Dir] + z * DirZ[one.Dir]) / one.Wave + 0.25f * FinalAscentExitLip.Signed(x / CanyonWanderWave, z / CanyonWanderWave, one.Seed ^ 0xD0Eu);
        float frac = wave - Mathf.Floor(wave);
        float rise = 0.55f;
        // Asymmetric crest: it rises over the first 55 % of each period and falls over the last 45
        // %. For example frac 0.275 gives Smooth(0.5) on the rising side.
        float crest = ((!(frac < rise)) ? (1f - FinalAscentExitLip.Smooth((frac - rise) / 0.45f)) : FinalAscentExitLip.Smooth(frac / rise));
        // Amplitude is 10 % of the wavelength and is varied by noise of weight 0.25, so a 20-unit
        // wave gives about 2 units before the variation.
        float amplitude = 0.1f * one.Wave * (0.75f + 0.25f * FinalAscentExitLip.Signed(x / TwoLevelMax, z / TwoLevelMax, one.Seed ^ 0xD0Fu));
        // Subtracting 0.35 lets the troughs dip below the dome as well as the crests rising above
        // it.
        return dome + amplitude * (crest - 0.35f) * inner;
    }
    /// <summary>
    /// True when an organ, stack or skerry island stands more than 1 unit above a floor at 0.5 at
    /// this point; other kinds never count as rock.
    /// </summary>
    internal static bool RockAt(Layout lay, float x, float z)
    {
        if (lay.Buckets == null || lay.Buckets.Length == 0)
        {
            return false;
        }
        // Islands are bucketed into Z bands of width Bucket starting at FrontZ, so only the band
        // containing z is searched.
        int bucket = Mathf.FloorToInt((z - FrontZ) / Bucket);
        if (bucket < 0 || bucket >= lay.Buckets.Length || lay.Buckets[bucket] == null)
        {
            return false;
        }
        List<int> indices = lay.Buckets[bucket];
        for (int i = 0; i < indices.Count; i++)
        {
            Island island = lay.Islands[indices[i]];
            if ((island.Kind != IslandKind.Organ && island.Kind != IslandKind.Stack && island.Kind != IslandKind.Skerry) || !(IslandHeight(island, x, z, 0.5f) > 1.5f))
            {
                continue;
            }
            return true;
        }
        return false;
    }
    /// <summary>
    /// Counts islands per kind index and treasures flagged Top or Lagoon, then formats one
    /// diagnostic line.
    /// </summary>
    internal static string KindSummary(Layout lay)
    {
        int[] kinds = new int[8];
        foreach (Island island in lay.Islands)
        {
            // The array of 8 slots indexed by the kind's integer value fits the eight kinds named
            // in the format string.
            kinds[(int)island.Kind]++;
        }
        int tops = 0;
        int lagoons = 0;
        foreach (Treasure treasure in lay.Treasures)
        {
            tops += (treasure.Top ? 1 : 0);
            lagoons += (treasure.Lagoon ? 1 : 0);
        }
        return string.Format(CultureInfo.InvariantCulture, "island shapes: large {0}/{1}, small {2}/{3} placed; {4} round, {5} sandbar, {6} organ, {7} lagoon, {8} two-level, {9} dune, {10} skerry, {11} stack; {12} stack-top and {13} lagoon luggage", lay.PlacedLarge, lay.WantLarge, lay.PlacedSmall, lay.WantSmall, kinds[0], kinds[1], kinds[2], kinds[3], kinds[4], kinds[5], kinds[6], kinds[7], tops, lagoons);
    }
    /// <summary>
    /// Appends each island's shape parameters to parts. Round islands add two entries and every
    /// other kind adds five, so anything reading parts back must branch on the kind entry.
    /// </summary>
    private static void PrintShapes(Layout lay, List<object> parts)
    {
        foreach (Island island in lay.Islands)
        {
            parts.Add((int)island.Kind);
            parts.Add(new Vector3(island.X, island.Top, island.Z));
            if (island.Kind != IslandKind.Round)
            {
                parts.Add(new Vector4(island.Radius, island.Flank, island.Dir, island.Far));
                parts.Add(new Vector4(island.Low, island.Mid, island.Half, island.Ring));
                parts.Add(new Vector4(island.LobeX, island.LobeZ, island.LobeR, island.Lobe2R));
            }
        }
    }
    /// <summary>
    /// Generates 24 layouts and runs each aggregate check once over all of them. worst keeps only
    /// the first failure text found, for the detail of the failing check.
    /// </summary>
    internal static void IslandSelfTest(Action<string, bool, string> check)
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        int[] count = new int[8];
        bool oneLagoon = true;
        bool placedEnough = true;
        bool dams = true;
        bool bridges = true;
        bool topLuggage = true;
        bool lagoonLuggage = true;
        bool bars = true;
        bool stacks = true;
        bool organs = true;
        bool lagoons = true;
        bool levels = true;
        bool dunes = true;
        bool skerries = true;
        string worst = null;
        Dictionary<float, int> diversity = new Dictionary<float, int>();
        int smallTops = 0;
        for (uint basin = 0u; basin < 24; basin++)
        {
            // Basins 3, 7, 11 and so on use 300 percent with a non-zero parity; the other 18 use
            // CanyonFromPercent with parity 0.
            int percent = ((basin % 4 == 3) ? 300 : CanyonFromPercent);
            float parity = ((percent == CanyonFromPercent) ? 0f : FinalAscentGrow.Round16(2f * FinalAscentGrow.FlatWhole));
            // Seeds step by 104729 per basin, so each basin gets a distinct yet repeatable layout.
            Layout layout = LayoutOf(percent, parity, 22695168u + basin * 104729u, false);
            int lagoonCount = 0;
            foreach (Island island in layout.Islands)
            {
                count[(int)island.Kind]++;
                lagoonCount += ((island.Kind == IslandKind.Lagoon) ? 1 : 0);
                // Only small, non-refuge round islands whose top is more than 0.5 above TideHigh
                // enter the top-height spread count.
                if (!island.Large && !island.Refuge && island.Kind == IslandKind.Round && island.Top - 0.5f > TideHigh)
                {
                    smallTops++;
                    // When the height is not yet a key, shared stays 0, so the first island stores
                    // 1.
                    diversity.TryGetValue(island.Top, out var shared);
                    // Keys are exact float heights, so only identical tops are counted as shared.
                    diversity[island.Top] = shared + 1;
                }
                ShapeCheck(island, ref bars, ref stacks, ref organs, ref lagoons, ref levels, ref dunes, ref skerries, ref worst);
            }
            oneLagoon &= lagoonCount <= 1;
            if (layout.PlacedLarge < layout.WantLarge * 0.85f || layout.PlacedSmall < layout.WantSmall * 0.85f)
            {
                placedEnough = false;
                worst = worst ?? KindSummary(layout);
            }
            foreach (Dam dam in layout.Dams)
            {
                dams &= Dammable(layout.Islands[dam.A]) && Dammable(layout.Islands[dam.B]);
            }
            foreach (Bridge bridge in layout.Bridges)
            {
                // A negative end index means that end of the bridge has no island and needs no
                // test.
                bridges &= (bridge.A < 0 || Bridgeable(layout.Islands[bridge.A])) && (bridge.B < 0 || Bridgeable(layout.Islands[bridge.B]));
            }
            foreach (Treasure treasure in layout.Treasures)
            {
                if (treasure.Top)
                {
                    topLuggage &= Height(layout, treasure.X, treasure.Z) >= 19.5f;
                }
                if (treasure.Lagoon)
                {
                    lagoonLuggage &= Height(layout, treasure.X, treasure.Z) <= 2f;
                }
            }
        }
        string detail = string.Format(invariantCulture, "round {0}, sandbar {1}, organ {2}, lagoon {3}, two-level {4}, dune {5}, skerry {6}, stack {7}", count[0], count[1], count[2], count[3], count[4], count[5], count[6], count[7]);
        bool everyShape = true;
        // Starts at 1 so that Round is left out; round is tested on its own below.
        for (int i = 1; i < count.Length; i++)
        {
            everyShape &= count[i] > 0;
        }
        // Round must outnumber half of all other kinds together: 40 round against 70 others
        // passes, since 80 > 70.
        check("flat islands: every shape appears over 24 basins, round stays the largest share", everyShape && count[0] * 2 > count[1] + count[2] + count[3] + count[4] + count[5] + count[6] + count[7], detail);
        check("flat islands: at most one lagoon per place, placed >= 85 % of wanted", oneLagoon && placedEnough, worst);
        check("flat islands: no dam or bridge on bars, rings, stacks, skerries", dams && bridges, null);
        check("flat islands: stack-top luggage on the crown, lagoon luggage on the open middle", topLuggage && lagoonLuggage, null);
        check("flat islands: shape profiles (bar in the tide band, stack crown >= 8 u, organ treads, lagoon ring and gap, low lobe, dune crests under decor steepness, skerry humps)", bars && stacks && organs && lagoons && levels && dunes && skerries, string.Format(invariantCulture, "bar {0} stack {1} organ {2} lagoon {3} two-level {4} dune {5} skerry {6}{7}", bars, stacks, organs, lagoons, levels, dunes, skerries, (worst != null) ? (" - " + worst) : ""));
        int mostShared = 0;
        foreach (int shared in diversity.Values)
        {
            mostShared = Mathf.Max(mostShared, shared);
        }
        // The most-shared height may cover at most max(2, smallTops / 8) islands; with 40 small
        // tops the limit is 5.
        check("flat islands: small dry tops spread (no shared cap height)", smallTops > 0 && mostShared <= Mathf.Max(2, smallTops / 8), mostShared + " of " + smallTops + " share one top");
    }
    /// <summary>
    /// Tests one island's kind-specific profile by sampling IslandHeight on a floor at 0.5,
    /// clearing that kind's flag and setting worst only on the first failure of that kind.
    /// </summary>
    private static void ShapeCheck(Island one, ref bool bars, ref bool stacks, ref bool organs, ref bool lagoons, ref bool levels, ref bool dunes, ref bool skerries, ref string worst)
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        float floor = 0.5f;
        switch (one.Kind)
        {
        case IslandKind.Sandbar:
        {
            float top = one.Top - 0.5f;
            // The bar's midline is offset sideways by Bend times the radius plus a seeded jitter;
            // the sample point below moves perpendicular to Dir by this amount.
            float bend = one.Bend * one.Radius + 1.5f * FinalAscentExitLip.Signed(0f, 3.3f, one.Seed ^ 0xBA1u);
            float centre = IslandHeight(one, one.X - DirZ[one.Dir] * bend, one.Z + DirX[one.Dir] * bend, floor);
            // A passing bar has a top above TopMin and below 11.5 over the floor, a bent midline
            // within 0.6 of Top, a Half of at most about twice the radius, and 2 * 0.85 * Radius
            // of at least 10.
            bool good = top > TopMin && top < 11.5f && Mathf.Abs(centre - one.Top) < 0.6f && (one.Half + one.Radius) / one.Radius <= 3.01f && 2f * one.Radius * 0.85f >= 10f;
            if (!good && bars)
            {
                worst = worst ?? string.Format(invariantCulture, "bar at {0:0},{1:0} top {2:0.0} centre {3:0.0}", one.X, one.Z, top, centre - 0.5f);
            }
            bars = bars && good;
            break;
        }
        case IslandKind.Stack:
        {
            // A stack needs 0.85 * Radius of at least 8, that plus Flank of at least 14, a top no
            // more than 25.01 above the floor, a centre within 0.45 of Top, and near-floor ground
            // at Far - 0.5 along +X.
            bool good = one.Radius * 0.85f >= 8f && one.Radius * 0.85f + one.Flank >= 14f && one.Top - 0.5f <= 25.01f && Mathf.Abs(IslandHeight(one, one.X, one.Z, floor) - one.Top) <= 0.45f && IslandHeight(one, one.X + one.Far - 0.5f, one.Z, floor) < floor + 1.5f;
            stacks = stacks && good;
            break;
        }
        case IslandKind.Organ:
        {
            bool low = false;
            bool mid = false;
            bool high = false;
            // Even direction indices give 8 of the 16 directions, each walked outward in half-unit
            // steps.
            for (int dir = 0; dir < 16; dir += 2)
            {
                for (float reach = 0f; reach < one.Radius; reach += 0.5f)
                {
                    float height = IslandHeight(one, one.X + DirX[dir] * reach, one.Z + DirZ[dir] * reach, floor);
                    low |= Mathf.Abs(height - one.Low) < 0.5f;
                    mid |= Mathf.Abs(height - one.Mid) < 0.5f;
                    high |= Mathf.Abs(height - one.Top) < 0.5f;
                }
            }
            // Each of the three tread heights must be met within 0.5 somewhere, and 0.95 * Radius
            // - 18.75 must be at least 5, which needs a radius of about 25 or more.
            bool good = low && mid && high && one.Radius * 0.95f - 18f - 0.75f >= 5f;
            if (!good && organs)
            {
                worst = worst ?? string.Format(invariantCulture, "organ at {0:0},{1:0} levels {2}/{3}/{4}", one.X, one.Z, low, mid, high);
            }
            organs = organs && good;
            break;
        }
        case IslandKind.Lagoon:
        {
            float ringStart = (one.Radius - 0.5f * one.Ring) * 0.94f;
            // The direction opposite Dir in the 16-direction table, on the side where the ring is
            // not cut.
            int back = (one.Dir + 8) & 15;
            float ringTop = 0f;
            // Sampling starts 2 units inside the nominal ring start so that the noise-shrunk ring
            // is still crossed.
            for (float reach = ringStart - 2f; reach <= one.Radius; reach += 0.5f)
            {
                ringTop = Mathf.Max(ringTop, IslandHeight(one, one.X + DirX[back] * reach, one.Z + DirZ[back] * reach, floor));
            }
            float gapTop = float.NegativeInfinity;
            for (float reach = 0f; reach <= one.Radius; reach += 0.5f)
            {
                gapTop = Mathf.Max(gapTop, IslandHeight(one, one.X + DirX[one.Dir] * reach, one.Z + DirZ[one.Dir] * reach, floor));
            }
            // The back ring must reach within 1 of Top, the gap side and the centre must stay
            // under floor + 0.5, and 0.85 * Ring must be at least 11.
            bool good = ringTop >= one.Top - 1f && gapTop < floor + 0.5f && IslandHeight(one, one.X, one.Z, floor) < floor + 0.5f && one.Ring * 0.85f >= 11f;
            if (!good && lagoons)
            {
                worst = worst ?? string.Format(invariantCulture, "lagoon at {0:0},{1:0} ring {2:0.0} gap {3:0.0}", one.X, one.Z, ringTop - floor, gapTop - floor);
            }
            lagoons = lagoons && good;
            break;
        }
        case IslandKind.TwoLevel:
        {
            BandSpot(one, out var bandX, out var bandZ, out var want, out var _);
            float lobe = IslandHeight(one, bandX, bandZ, floor) - 0.5f;
            // The main top is checked at the centre and the low lobe at BandSpot's point; the
            // lobe's target lies between TopMin and 11.5, and the main top is more than 13.5 above
            // the floor.
            bool good = Mathf.Abs(IslandHeight(one, one.X, one.Z, floor) - one.Top) <= 0.55f && Mathf.Abs(lobe - want) < 0.6f && want >= TopMin && want <= 11.5f && one.Top - 0.5f > 13.5f;
            if (!good && levels)
            {
                worst = worst ?? string.Format(invariantCulture, "two-level at {0:0},{1:0} low lobe {2:0.0} want {3:0.0}", one.X, one.Z, lobe, want);
            }
            levels = levels && good;
            break;
        }
        case IslandKind.Dune:
        {
            float lowest = float.PositiveInfinity;
            float highest = float.NegativeInfinity;
            float steepest = 0f;
            Func<float, float, float> height = (float hx, float hz) => IslandHeight(one, hx, hz, floor);
            // Walks the middle 80 % of the diameter along Dir in steps of 1 unit, which crosses
            // several crests when Wave is at least 20.
            for (float along = -0.4f * one.Radius; along <= 0.4f * one.Radius; along++)
            {
                float px = one.X + DirX[one.Dir] * along;
                float pz = one.Z + DirZ[one.Dir] * along;
                float h = height(px, pz);
                lowest = Mathf.Min(lowest, h);
                highest = Mathf.Max(highest, h);
                steepest = Mathf.Max(steepest, FinalAscentExitLip.Steepness(height, px, pz));
            }
            // Needs at least 0.6 of relief along the walk, no sampled steepness above 0.6, and a
            // wavelength of at least 20.
            bool good = highest - lowest >= 0.6f && steepest <= 0.6f && one.Wave >= 20f;
            if (!good && dunes)
            {
                worst = worst ?? string.Format(invariantCulture, "dune at {0:0},{1:0} relief {2:0.00} steep {3:0.00}", one.X, one.Z, highest - lowest, steepest);
            }
            dunes = dunes && good;
            break;
        }
        case IslandKind.Skerry:
            skerries = skerries && one.Radius >= 5.99f && Mathf.Abs(IslandHeight(one, one.X, one.Z, floor) - one.Top) <= 0.65f;
            break;
        }
    }
    /// <summary>
    /// Twelve unit vectors 30 degrees apart, starting at +X.
    /// </summary>
    private static Vector2[] MakeShoreDirs()
    {
        Vector2[] dirs = new Vector2[12];
        for (int i = 0; i < 12; i++)
        {
            float angle = (float)i * ((float)Math.PI / 6f);
            dirs[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        return dirs;
    }
    /// <summary>
    /// Ray-marches from a world point in 12 directions and adds, for each direction, the first
    /// point where ground crosses the water level. Returns 0 when the place has no shore-flat
    /// layout.
    /// </summary>
    internal static int Shores(int place, Vector3 at, float level, float reach, List<Vector3> into)
    {
        into.Clear();
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place))
        {
            return 0;
        }
        ChainInstance chainInstance = FinalAscentChain.Instances[place];
        Layout layout = LayoutFor(chainInstance);
        if (layout == null)
        {
            return 0;
        }
        // The layout uses local coordinates, so the world position and level are shifted by the
        // instance offset.
        float localX = at.x - chainInstance.Offset.x;
        float localZ = at.z - chainInstance.Offset.z;
        float localLevel = level - chainInstance.Offset.y;
        // The test for each ray is whether its wetness differs from the wetness at the start.
        bool wet = Height(layout, localX, localZ) < localLevel;
        for (int i = 0; i < 12; i++)
        {
            Vector2 dir = ShoreDirs[i];
            for (float step = 2f; step <= reach; step += 2f)
            {
                if ((Height(layout, localX + dir.x * step, localZ + dir.y * step) < localLevel) == wet)
                {
                    continue;
                }
                // A crossing lies between the previous step and this one. Three halvings narrow
                // the 2-unit interval to 0.25, and its midpoint is within 0.125 of the last
                // bracketed crossing.
                float near = step - 2f;
                float far = step;
                for (int j = 0; j < 3; j++)
                {
                    float middle = 0.5f * (near + far);
                    if ((Height(layout, localX + dir.x * middle, localZ + dir.y * middle) < localLevel) == wet)
                    {
                        near = middle;
                    }
                    else
                    {
                        far = middle;
                    }
                }
                float edge = 0.5f * (near + far);
                // Output goes back into world coordinates at the given level. Each direction adds
                // at most one point, so the count never exceeds 12.
                into.Add(new Vector3(at.x + dir.x * edge, level, at.z + dir.y * edge));
                break;
            }
        }
        return into.Count;
    }
    /// <summary>
    /// Returns the cached plan when it was built from this exact layout object, otherwise builds a
    /// new one and stores it under the place.
    /// </summary>
    internal static List<Squid> SquidPlan(int place)
    {
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place))
        {
            return NoSquids;
        }
        Layout layout = LayoutFor(FinalAscentChain.Instances[place]);
        if (layout == null)
        {
            return NoSquids;
        }
        if (SquidKept.TryGetValue(place, out var kept) && kept.Key == layout)
        {
            return kept.Value;
        }
        List<Squid> squids = SquidsOf(layout);
        SquidKept[place] = new KeyValuePair<Layout, List<Squid>>(layout, squids);
        return squids;
    }
    /// <summary>
    /// The layout the last cached plan for this place was built from, or null if none has been
    /// planned.
    /// </summary>
    internal static Layout SquidLayout(int place)
    {
        if (!SquidKept.TryGetValue(place, out var kept))
        {
            return null;
        }
        return kept.Key;
    }
    /// <summary>
    /// Rolls every squid's fixed traits from the layout seed and its slot, so the same layout seed
    /// always gives the same list in the same order.
    /// </summary>
    internal static List<Squid> SquidsOf(Layout lay)
    {
        List<Squid> squids = new List<Squid>();
        uint salted = lay.Seed ^ SquidSalt;
        int count = SquidCount(lay);
        for (int i = 0; i < count; i++)
        {
            // Each squid's seed mixes the salted layout seed with its index, so its traits depend
            // only on the layout seed and its slot.
            uint seed = FinalAscentSummitScree.Mix(salted, 1472u, (uint)i);
            Squid squid = new Squid
            {
                Slot = i,
                Seed = seed,
                Speed = 0.8f * (0.8f + 0.4f * FinalAscentSummitScree.Roll(seed, 1)),
                Pulse = Mathf.Lerp(1.8f, 3f, FinalAscentSummitScree.Roll(seed, 2)),
                Depth = Mathf.Lerp(0.25f, 0.75f, FinalAscentSummitScree.Roll(seed, 3)),
                Phase = (float)Math.PI * 2f * FinalAscentSummitScree.Roll(seed, 4),
                Start = FinalAscentSummitScree.Roll(seed, 5),
                Size = Mathf.Lerp(0.85f, 1.2f, FinalAscentSummitScree.Roll(seed, 6)),
                Dir = ((FinalAscentSummitScree.Roll(seed, 7) < 0.5f) ? 1f : (-1f)),
                Tint = SquidTints[Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 8) * (float)SquidTints.Length) % SquidTints.Length]
            };
            // The first shape uses reroll 0 and its result is ignored; State is left untouched for
            // SquidCheck to decide.
            SquidShape(lay, squid, count, 0);
            squids.Add(squid);
        }
        return squids;
    }
    /// <summary>
    /// Six squids per 100 percent, with the fractional part rounded up by a seeded roll. At 130
    /// percent, wanted is 7.8, giving 8 when the roll is below 0.8 and otherwise 7; the result is
    /// never below 1.
    /// </summary>
    internal static int SquidCount(Layout lay)
    {
        float wanted = 6f * (float)lay.Percent / 100f;
        int whole = Mathf.FloorToInt(wanted);
        return Mathf.Max(1, whole + ((FinalAscentSummitScree.Roll(lay.Seed ^ SquidSalt, 9) < wanted - (float)whole) ? 1 : 0));
    }
    /// <summary>
    /// Rolls the loop's size, centre and rotation for one attempt. Each reroll shrinks the radius
    /// by another 6 %, and the call returns false when the radius cannot reach 3.
    /// </summary>
    private static bool SquidShape(Layout lay, Squid s, int count, int reroll)
    {
        uint seed = FinalAscentSummitScree.Mix(s.Seed, 23198u, (uint)reroll);
        float front = StarLeast;
        float back = lay.BasinEnd - 10f;
        float radius = Mathf.Lerp(6f, 15f, FinalAscentSummitScree.Roll(seed, 1)) * (1f - 0.06f * (float)reroll);
        // The radius is capped at half the basin's Z span less 1 and at 128, then snapped with
        // Round16.
        radius = FinalAscentGrow.Round16(Mathf.Min(new float[3]
        {
            radius,
            0.5f * (back - front) - 1f,
            128f
        }));
        if (radius < 3f)
        {
            return false;
        }
        float squash = Mathf.Lerp(0.55f, 1f, FinalAscentSummitScree.Roll(seed, 2));
        s.RX = radius;
        s.RZ = FinalAscentGrow.Round16(radius * squash);
        // share = (slot + roll) / count, so each squid's centre falls within its own slice of the
        // Z span; slot 2 of 5 with a roll of 0.5 gives 0.5.
        float share = ((float)s.Slot + FinalAscentSummitScree.Roll(seed, 3)) / (float)Mathf.Max(1, count);
        s.CZ = FinalAscentGrow.Round16(Mathf.Lerp(front + radius, back - radius, share));
        s.CX = FinalAscentGrow.Round16(Mathf.Lerp(-FishHalf + radius, FishHalf - radius, FinalAscentSummitScree.Roll(seed, 4)));
        // The cosine covers -1..1 and the sine stays at least 0.05, so the length is never zero
        // and the rotation stays in the upper half-turn.
        float cos = 2f * FinalAscentSummitScree.Roll(seed, 5) - 1f;
        float sin = FinalAscentSummitScree.Roll(seed, 6) + 0.05f;
        float length = Mathf.Sqrt(cos * cos + sin * sin);
        s.Cos = cos / length;
        s.Sin = sin / length;
        // Reach is the radius plus a margin of 2 units.
        s.Reach = radius + 1f + 1f;
        return true;
    }
    /// <summary>
    /// Runs once per squid: State 0 means unchecked, -1 means no attempt fit, and 1 means Ground
    /// and Length are ready for SquidAt.
    /// </summary>
    internal static void SquidCheck(Layout lay, Squid s, int count)
    {
        if (s.State != 0)
        {
            return;
        }
        // Set to -1 before the attempts so a squid whose 12 attempts all fail stays rejected and
        // is not searched again.
        s.State = -1;
        for (int i = 0; i < 12; i++)
        {
            if (!SquidShape(lay, s, count, i))
            {
                continue;
            }
            // A fresh array per attempt means samples from a rejected attempt are never kept.
            float[] ground = new float[32];
            if (SquidFits(lay, s, ground))
            {
                s.Ground = ground;
                s.Length = SquidPerimeter(s.RX, s.RZ);
                s.State = 1;
                break;
            }
        }
    }
    /// <summary>
    /// Samples the loop at 32 points, each widened 1 unit to both sides across the path. It rejects
    /// the loop if any sample leaves the basin, meets blocked or high floor, or has solid ground
    /// above it, and fills ground with the highest floor at each point plus 0.25.
    /// </summary>
    private static bool SquidFits(Layout lay, Squid s, float[] ground)
    {
        float front = StarLeast;
        float back = lay.BasinEnd - 10f;
        float highest = float.NegativeInfinity;
        for (int i = 0; i < 32; i++)
        {
            SquidLoop(s, (float)i / 32f, out var x, out var z, out var tx, out var tz);
            Across(tx, tz, out var unx, out var unz);
            float top = float.NegativeInfinity;
            for (int j = -1; j <= 1; j++)
            {
                float sideX = x + unx * 1f * (float)j;
                float sideZ = z + unz * 1f * (float)j;
                if (Mathf.Abs(sideX) > FishHalf || sideZ < front || sideZ > back)
                {
                    return false;
                }
                // Decor on the floor counts as floor, so loops pass over it instead of through it.
                float floorTop = Mathf.Max(Height(lay, sideX, sideZ), FloorDecorTop(lay, sideX, sideZ));
                if (floorTop > FishOpenMax || FishBlocked(lay, sideX, sideZ))
                {
                    return false;
                }
                top = Mathf.Max(top, floorTop);
            }
            ground[i] = top + 0.25f;
            highest = Mathf.Max(highest, ground[i]);
            // The probe starts 0.6 above the sampled ground, the same body clearance SquidAt
            // keeps.
            if (SolidIn(x, z, ground[i] + 0.6f, TideLow, 1f))
            {
                return false;
            }
        }
        // The highest ground along the loop must sit at least 1.3 below TopMin; the extra float
        // margin keeps values right at 1.3 passing.
        return TopMin - highest >= 1.3000001f;
    }
    /// <summary>
    /// Approximate ellipse perimeter in Ramanujan's form; for a circle a = b = r it gives π(6r -
    /// 4r) = 2πr. Max(1, ...) keeps later divisions by Length finite.
    /// </summary>
    private static float SquidPerimeter(float a, float b)
    {
        return Mathf.Max(1f, (float)Math.PI * (3f * (a + b) - Mathf.Sqrt((3f * a + b) * (a + 3f * b))));
    }
    /// <summary>
    /// Point and tangent on the rotated ellipse at fraction u of a turn. Dir of -1 runs the loop
    /// the other way, and the tangent is the derivative with respect to angle, so it is not unit
    /// length.
    /// </summary>
    private static void SquidLoop(Squid s, float u, out float x, out float z, out float tx, out float tz)
    {
        double angle = 2.0 * Math.PI * u * s.Dir;
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        float localX = s.RX * cos;
        float localZ = s.RZ * sin;
        float tangentX = (0f - s.RX) * sin * s.Dir;
        float tangentZ = s.RZ * cos * s.Dir;
        x = s.CX + localX * s.Cos - localZ * s.Sin;
        z = s.CZ + localX * s.Sin + localZ * s.Cos;
        tx = tangentX * s.Cos - tangentZ * s.Sin;
        tz = tangentX * s.Sin + tangentZ * s.Cos;
    }
    internal static void SquidAt(Squid s, double t, float level, out Vector3 pos, out Vector3 fwd, out float phase, out float stroke)
    {
        double rate = 2.0 * Math.PI / (double)s.Pulse;
        // Distance is Speed * t plus a sine surge. Its rate is Speed * (1 + 0.75 cos), so the
        // squid pulses between 0.25 and 1.75 times Speed and never moves backward.
        double travelled = (double)s.Speed * t + s.Speed * 0.75f / rate * Math.Sin(rate * t + (double)s.Phase);
        double d = (double)s.Start + travelled / (double)s.Length;
        // Only the fractional turn matters, so a very large t still lands on the loop.
        float u = (float)(d - Math.Floor(d));
        SquidLoop(s, u, out var x, out var z, out var tx, out var tz);
        float slot = u * 32f;
        int index = Mathf.FloorToInt(slot) % 32;
        // Ground is interpolated between neighbouring loop samples, and sample 31 wraps around to
        // sample 0.
        float ground = Mathf.Lerp(s.Ground[index], s.Ground[(index + 1) % 32], slot - Mathf.Floor(slot));
        // Free water height after the 0.6 body clearance above ground, 0.5 below the surface and a
        // further 0.2.
        float room = level - ground - 0.6f - 0.5f - 0.2f;
        double drift = t * 0.11 + (double)s.Phase * 1.7;
        float depth = Mathf.Clamp01(s.Depth + 0.18f * (float)Math.Sin(drift));
        // Depth drifts slowly by up to 0.18 around the rolled value and chooses where in the free
        // height the squid swims.
        float y = ground + 0.6f + 0.1f + depth * Mathf.Max(room, 0f);
        // The lower bound is applied last, so in water too shallow for both limits the squid holds
        // 0.6 above ground rather than rising to the surface limit.
        y = Mathf.Max(Mathf.Min(y, level - 0.5f - 0.1f), ground + 0.6f);
        pos = new Vector3(x, y, z);
        float flat = Mathf.Sqrt(tx * tx + tz * tz);
        float pitch = 0.1f * (float)Math.Cos(drift);
        // Faces along the horizontal tangent with a small slow pitch; a near-zero tangent falls
        // back to Vector3.forward.
        fwd = ((flat > 1E-05f) ? new Vector3(tx / flat, pitch, tz / flat).normalized : Vector3.forward);
        phase = Wrap(rate * t + s.Phase);
        // Stroke runs from 0.45 to 1 and peaks where the phase is 0.
        stroke = 0.45f + 0.55f * Mathf.Max(0f, Mathf.Cos(phase));
    }
    /// <summary>
    /// For two percent settings it builds each layout twice from one seed and checks that plans,
    /// loop fits and poses repeat exactly, and that loops and poses stay over open floor and in the
    /// water column.
    /// </summary>
    internal static void SquidSelfTest(Action<string, bool, string> check)
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        float wideParity = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
        int[] percents = new int[2] { CanyonFromPercent, 500 };
        foreach (int percent in percents)
        {
            float parity = ((percent == CanyonFromPercent) ? 0f : wideParity);
            uint seed = (uint)(12648430 + percent);
            // Layouts at 400 percent or more are built with the last flag set; here that means the
            // 500 percent case.
            Layout lay = LayoutOf(percent, parity, seed, percent >= 400);
            Layout lay2 = LayoutOf(percent, parity, seed, percent >= 400);
            List<Squid> squids = SquidsOf(lay);
            List<Squid> squids2 = SquidsOf(lay2);
            string prefix = "flat squids p" + percent.ToString(invariantCulture) + ": ";
            bool repeats = squids.Count == squids2.Count;
            bool openFloor = true;
            bool posesRepeat = true;
            bool inColumn = true;
            int valid = 0;
            for (int j = 0; j < squids.Count; j++)
            {
                Squid squid = squids[j];
                SquidCheck(lay, squid, squids.Count);
                if (j < squids2.Count)
                {
                    SquidCheck(lay2, squids2[j], squids2.Count);
                    Squid twin = squids2[j];
                    repeats &= squid.State == twin.State && squid.CX == twin.CX && squid.CZ == twin.CZ && SameFloats(squid.Ground, twin.Ground);
                }
                if (squid.State != 1)
                {
                    continue;
                }
                valid++;
                for (int k = 0; k < 32; k++)
                {
                    SquidLoop(squid, (float)k / 32f, out var x, out var z, out var _, out var _);
                    openFloor &= Height(lay, x, z) <= FishOpenMax && Mathf.Abs(x) <= FishHalf && !FishBlocked(lay, x, z);
                }
                float[] levels = new float[2] { TopMin, 13f };
                foreach (float level in levels)
                {
                    // The large time checks that long run times stay finite and in range.
                    double[] times = new double[3] { 0.0, 77.7, 123456.789 };
                    foreach (double time in times)
                    {
                        SquidAt(squid, time, level, out var pos, out var fwd, out var phase, out var stroke);
                        SquidAt(squid, time, level, out var pos2, out var fwd2, out var phase2, out var stroke2);
                        posesRepeat &= pos == pos2 && fwd == fwd2 && phase == phase2 && stroke == stroke2;
                        float floorHeight = Height(lay, pos.x, pos.z);
                        // A pose passes when it has no NaN, sits at or below the surface limit
                        // within CanyonWeld and above the floor, faces along a unit vector, has a
                        // phase in [0, 2π) and has a stroke in (0, 1].
                        inColumn &= !float.IsNaN(pos.x + pos.y + pos.z) && pos.y <= level - 0.5f - 0.1f + CanyonWeld && pos.y > floorHeight && Mathf.Abs(fwd.magnitude - 1f) < CanyonWeld && phase >= 0f && phase < 6.2833f && stroke > 0f && stroke <= 1f;
                    }
                }
            }
            // SquidCount aims for 6 per 100 percent, so a result between 4 and 8 allows for
            // rounding.
            float perHundred = (float)squids.Count * 100f / (float)percent;
            check(prefix + "plan repeats", repeats, squids.Count.ToString(invariantCulture) + " squids");
            // At least 60 % of squids must fit; with 5 squids that means 3.
            check(prefix + "4..8 per 100 %, most loops valid", perHundred >= 4f && perHundred <= 8f && valid >= Mathf.Max(1, squids.Count * 6 / 10), string.Format(invariantCulture, "{0:0.0} per 100 %, {1} of {2} valid", perHundred, valid, squids.Count));
            check(prefix + "loops over open floor", openFloor, null);
            check(prefix + "poses repeat and stay in the water column", posesRepeat && inColumn, null);
        }
    }
}
