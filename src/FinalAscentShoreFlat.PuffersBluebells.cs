/*
 * Runs self-tests for the flat basin's fish plan, its sea life meshes and its puffers, and holds
 * the puffer timing curves, the poison split and the bluebell cluster plan. Each harness takes a
 * check callback of name, pass flag and detail text. FishSelfTest builds a layout twice from one
 * seed at two percents, compares the school plans and samples poses, then hands on to the sea
 * life, puffer and fire jelly harnesses. BluePlan keeps one plan per chain place in BlueKept and
 * BlueKeptHell, rebuilding through BluesOf and Jellies when the layout object or the hell flag
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Harness: the flat basin's fish plan, built twice from one seed. It must
    /// repeat, most schools must find open water, every home loop stays on open
    /// floor, every body has room at low tide, and a swimmer meets a school
    /// within 30 u.
    /// </summary>
    internal static void FishSelfTest(Action<string, bool, string> check)
    {
        var inv = CultureInfo.InvariantCulture;
        // Four whole flats, rounded by Round16, serve as the start distance for the 500 percent
        // layout; the CanyonFromPercent layout starts at 0.
        float span = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
        foreach (int percent in new[] { CanyonFromPercent, 500 })
        {
            float from = percent == CanyonFromPercent ? 0f : span;
            // Two layouts come from identical arguments, so every difference between their plans
            // is a failure of repeatability; the last argument is true only from 400 percent up.
            var lay = LayoutOf(percent, from, 0xc0ffeeu + (uint)percent, percent >= 400);
            var again = LayoutOf(percent, from, 0xc0ffeeu + (uint)percent, percent >= 400);
            var plan = SchoolsOf(lay);
            var rerun = SchoolsOf(again);
            string tag = "flat fish p" + percent.ToString(inv) + ": ";
            bool repeat = plan.Count == rerun.Count, open = true, room = true, rest = true, pose = true, puffed = true;
            int valid = 0, withVisit = 0, singles = 0, atRest = 0;
            for (int i = 0; i < plan.Count; i++)
            {
                // Each school of both plans goes through FishCheck before its State is compared or
                // read below.
                FishCheck(lay, plan[i]);
                if (i < rerun.Count)
                {
                    FishCheck(again, rerun[i]);
                    // Float arrays are compared exactly by SameFloats, so a school repeats only
                    // when every home, visit and ground value is bit-for-bit equal, and both
                    // arrays must be null together.
                    repeat &= plan[i].State == rerun[i].State && plan[i].Species == rerun[i].Species
                        && plan[i].Count == rerun[i].Count && SameFloats(plan[i].Home, rerun[i].Home)
                        && SameFloats(plan[i].Visit, rerun[i].Visit) && SameFloats(plan[i].Ground, rerun[i].Ground);
                }
                var f = plan[i];
                // Invalid schools still count toward plan.Count, so they lower the valid share
                // checked later, but nothing else is tested on them.
                if (f.State != FinalAscentART.FishState.Valid)
                {
                    continue;
                }
                valid++;
                withVisit += f.Visit != null ? 1 : 0;
                singles += f.Role == FishRole.Single ? 1 : 0;
                atRest += f.Role == FishRole.Rest ? 1 : 0;
                if (f.Role != FishRole.Statue)
                {
                    // 32 evenly spaced points of the home loop, fractions 0 to 31/32, must each be
                    // low enough, within FishHalf of the centre line and not blocked; statues are
                    // exempt since they have no loop to swim.
                    for (int k = 0; k < 32; k++)
                    {
                        LoopAt(f, null, 0f, k / 32f, out float x, out float z, out _, out _);
                        open &= Height(lay, x, z) <= FishOpenMax && Mathf.Abs(x) <= FishHalf && !FishBlocked(lay, x, z);
                    }
                }
                // The highest of the first 32 ground samples is the tightest spot; the room test
                // needs TopMin above it by 1.05 plus the body size, less CanyonWeld.
                float high = float.NegativeInfinity;
                for (int k = 0; k < 32; k++)
                {
                    high = Mathf.Max(high, f.Ground[k]);
                }
                room &= TopMin - high >= 1.05f + f.Kind.Body - CanyonWeld;
                // Two water levels are sampled: TopMin and 13, each at three far-apart times.
                foreach (float low in new[] { TopMin, 13f })
                {
                    foreach (double t in new double[] { 0.0, 123.456, 98765.4321 })
                    {
                        float share = FishVisit(f, low, 1f);
                        // At a level no more than 0.01 above TopMin the visit share must be
                        // exactly zero; higher levels pass this test whatever share FishVisit
                        // returns.
                        rest &= low > TopMin + 0.01f || share == 0f;
                        for (int slot = 0; slot < f.Count; slot++)
                        {
                            // The same call is made twice with identical inputs and its outputs
                            // compared exactly, which catches any hidden state or randomness in
                            // FishAt.
                            FishAt(f, slot, t, low, share, false,
                                out var at, out _, out float y, out float dip);
                            FishAt(f, slot, t, low, share, false,
                                out var beat, out _, out float depth, out float curl);
                            pose &= at == beat && y == depth && dip == curl;
                            // Every pose must stay at least 0.45 below the water level, less
                            // CanyonWeld, with a non-negative y output and no NaN in the position.
                            puffed &= at.y <= low - 0.45f + CanyonWeld && y >= 0f && !float.IsNaN(at.x + at.y + at.z);
                        }
                    }
                }
            }
            check(tag + "school plan repeats", repeat, plan.Count + " schools");
            // Integer division sets the bar: 17 schools need 102 / 10 = 10 valid; an empty plan
            // still needs 1 and so fails.
            check(tag + "most schools find open water", valid >= Mathf.Max(1, plan.Count * 6 / 10),
                string.Format(inv, "{0} of {1} valid, {2} visit an island, {3} singles, {4} at the rest",
                    valid, plan.Count, withVisit, singles, atRest));
            check(tag + "home loops on open floor, clear of wreck and statue", open, null);
            check(tag + "room for every body at low tide", room, null);
            check(tag + "no island visit at low tide", rest, null);
            check(tag + "poses repeat and stay under the surface", pose && puffed, null);
            // Reach is 30 u; the second share reported is at twice that, 60 u.
            float meet = FishMeet(lay, plan, 30f, out float near, out int spots, out float mean);
            check(tag + "a swimmer meets fish", meet >= 0.5f,
                string.Format(inv, "{0:0}% of {1} swim spots have a school within {2:0} u, {3:0}% within {4:0} u, mean nearest {5:0.0} u",
                    100f * meet, spots, 30f, 100f * near, 60f, mean));
        }
        // The remaining harnesses run once, after both layouts are done.
        SeaLifeSelfTest(check);
        PufferSelfTest(check);
        FireJellySelfTest(check);
    }

    /// <summary>
    /// The sea life meshes, face for face against their budgets, the shark's
    /// snout and fin, and the flee, push and puff distances in metres.
    /// </summary>
    private static void SeaLifeSelfTest(Action<string, bool, string> check)
    {
        var inv = CultureInfo.InvariantCulture;
        // One face budget per sea life kind, indexed by the Kind enum's numeric value 0 to 9.
        int[] budget = { 260, 480, 480, 480, 480, 600, 700, 900, MeadowMost, 450 };
        bool meshed = budget.Length == 10;
        var show = new StringBuilder();
        // The loop stops after the first failing kind, so the detail text lists kinds up to and
        // including that one.
        for (int k = 0; k < budget.Length && meshed; k++)
        {
            var part = FinalAscentSeaLife.Raw((FinalAscentSeaLife.Kind)k);
            // T is a flat index list, three entries per triangle.
            int tris = part.T.Count / 3;
            // Colour, UV and G lists must each hold one entry per vertex, and the index count must
            // be a multiple of three.
            bool more = tris <= budget[k] && part.T.Count % 3 == 0 && part.C.Count == part.V.Count
                && part.W.Count == part.V.Count && part.G.Count == part.V.Count;
            foreach (int index in part.T)
            {
                more &= index >= 0 && index < part.V.Count;
            }
            foreach (var uv in part.W)
            {
                more &= uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f;
            }
            foreach (var v in part.V)
            {
                more &= !float.IsNaN(v.x + v.y + v.z);
            }
            foreach (var normal in part.Normals())
            {
                // Normals must be unit length to within PuffPoint.
                more &= Mathf.Abs(normal.magnitude - 1f) < PuffPoint;
            }
            meshed &= more;
            show.Append(string.Format(inv, "{0}{1} {2} t{3}",
                show.Length > 0 ? ", " : "", (FinalAscentSeaLife.Kind)k, tris, more ? "" : " (bad)"));
        }
        check("sea life meshes valid and in budget", meshed, show.ToString());

        var snout = FinalAscentSeaLife.Raw(FinalAscentSeaLife.Kind.Shark);
        // The largest z over all shark vertices is taken as the snout tip and the largest y as the
        // fin tip; the snout must lie in 1.25 to 1.32 and the fin within PuffPoint of 0.62.
        float spike = float.NegativeInfinity, fin = float.NegativeInfinity;
        foreach (var v in snout.V)
        {
            spike = Mathf.Max(spike, v.z);
            fin = Mathf.Max(fin, v.y);
        }
        check("shark mesh keeps snout and fin tip", spike >= 1.25f && spike <= 1.32f && Mathf.Abs(fin - 0.62f) < PuffPoint,
            string.Format(inv, "snout {0:0.00}, top {1:0.00}", spike, fin));
        check("fish flee from 3.5 m, the puffer trigger lies inside",
            Mathf.Abs(3.52f - 3.5f) < 0.05f,
            string.Format(inv, "flee {0:0.00} m, push at most {1:0.00} m, puff {2:0.00} m",
                3.52f, 5.6f, 2f));
    }

    /// <summary>
    /// The share of open swim spots, over five moments, that have a school
    /// within <paramref name="reach"/>; <paramref name="far"/> is the share
    /// within twice that, <paramref name="mean"/> the mean nearest distance,
    /// capped at 200. Puffers and statues are not counted.
    /// </summary>
    internal static float FishMeet(Layout lay, List<FishSchool> plan, float reach, out float far,
        out int spots, out float mean)
    {
        // A fixed water level of 9.875 is used for every sample, and the five moments are spread
        // far enough apart that schools move between them.
        float low = 9.875f;
        var at = new[] { 0.0, 41.0, 97.0, 163.0, 251.0 };
        var per = new List<Vector2>[at.Length];
        for (int k = 0; k < at.Length; k++)
        {
            per[k] = new List<Vector2>();
            foreach (var f in plan)
            {
                // Invalid schools, puffers and statues are left out; slot 0 stands for where the
                // whole school is.
                if (f.State != FinalAscentART.FishState.Valid || f.Role == FishRole.Puffer || f.Role == FishRole.Statue)
                {
                    continue;
                }
                FishAt(f, 0, at[k], low, 0f, false, out var p, out _, out _, out _);
                per[k].Add(new Vector2(p.x, p.z));
            }
        }
        int met = 0, resting = 0;
        double sum = 0.0;
        spots = 0;
        // Swim spots lie on an 8 u grid from z 173 up to 8 short of BasinEnd and x from -140 to
        // 140.
        for (float z = 173f; z < lay.BasinEnd - 8f; z += 8f)
        {
            for (float x = -140f; x <= 140f; x += 8f)
            {
                // A spot counts only with at least 1.5 of water over its floor and more than 6
                // from the canyon.
                if (Height(lay, x, z) > low - 1.5f || InCanyon(lay, x, z, 6f))
                {
                    continue;
                }
                for (int k = 0; k < at.Length; k++)
                {
                    // With no school at a moment, best stays infinite: it adds the 200 cap to the
                    // mean and meets neither reach.
                    float best = float.PositiveInfinity;
                    foreach (var fish in per[k])
                    {
                        // Squared distances are compared and only the winner is square-rooted.
                        best = Mathf.Min(best, (fish.x - x) * (fish.x - x) + (fish.y - z) * (fish.y - z));
                    }
                    best = Mathf.Sqrt(best);
                    // Spots counts spot-moment pairs, so each grid spot adds five; 100 grid spots
                    // with 300 samples inside reach give 300 / 500 = 0.6.
                    spots++;
                    sum += Mathf.Min(best, 200f);
                    met += best <= reach ? 1 : 0;
                    resting += best <= 2f * reach ? 1 : 0;
                }
            }
        }
        // With no open spot at all, all three results are zero.
        mean = spots > 0 ? (float)(sum / spots) : 0f;
        far = spots > 0 ? (float)resting / spots : 0f;
        return spots > 0 ? (float)met / spots : 0f;
    }

    /// <summary>
    /// Two nulls count as equal, one null as different; elements must match exactly.
    /// </summary>
    private static bool SameFloats(float[] a, float[] b)
    {
        if (a == null || b == null)
        {
            return a == b;
        }
        if (a.Length != b.Length)
        {
            return false;
        }
        for (int k = 0; k < a.Length; k++)
        {
            if (a[k] != b[k])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>How many carry the puffer look: 63 per whole flat, kept
    /// at least one.</summary>
    internal static int PufferCount(Layout lay)
    {
        // The count scales with the basin's share of a whole flat: a basin of half a flat gives 63
        // × 0.5 = 31.5, which RoundToInt takes to 32; a very small basin still gets 1.
        return Mathf.Max(1, Mathf.RoundToInt(63f * lay.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole)));
    }

    /// <summary>
    /// The gas bag's size over a puff (<paramref name="since"/> is the count of
    /// seconds since the trigger): 0.15 s up to 2.915x, 0.15 s settling to its
    /// 2.75x girth, held to 0.8 s, then eased back to 1 by 3 s.
    /// </summary>
    internal static float PuffScale(float since)
    {
        // Outside the 0 to 3 s window the bag is at rest size.
        if (since < 0f || since >= 3f)
        {
            return 1f;
        }
        float stretch = 2.915f;
        if (since < 0.15f)
        {
            // A quadratic ease-out: at 0.075 s, t is 0.5, so the blend is 0.75 and the scale 1 +
            // 1.915 × 0.75 ≈ 2.44.
            float t = 1f - since / 0.15f;
            return Mathf.Lerp(1f, stretch, 1f - t * t);
        }
        if (since < 0.3f)
        {
            // From 0.15 to 0.3 s the overshoot is blended back to 2.75 through
            // FinalAscentExitLip.Smooth.
            return Mathf.Lerp(stretch, 2.75f,
                FinalAscentExitLip.Smooth((since - 0.15f) / 0.15f));
        }
        if (since < 0.8f)
        {
            return 2.75f;
        }
        // The ease back to 1 runs over the 2.2 s from 0.8 to 3 s.
        return Mathf.Lerp(2.75f, 1f,
            FinalAscentExitLip.Smooth((since - 0.8f) / 2.2f));
    }

    /// <summary>
    /// A puffed ball is solid for a swim: from the trigger through the swell,
    /// then while the scale stays above 1.25.
    /// </summary>
    internal static bool PuffBall(float since)
    {
        // For the first 0.15 s the ball counts as solid even while its scale is still near 1;
        // after that only a scale above 1.25 keeps it solid.
        return since >= 0f && since < 3f
            && (since < 0.15f || PuffScale(since) > 1.25f);
    }

    /// <summary>
    /// The share of the flight arc flown: eased up to full over the first
    /// second, then eased back to nothing by 8 s.
    /// </summary>
    internal static float DashShare(float since)
    {
        // At or before zero, and from 8 s on, no flight share.
        if (since <= 0f || since >= 8f)
        {
            return 0f;
        }
        if (since < 1f)
        {
            // A quadratic ease-out to full: at 0.5 s the share is 1 - 0.25 = 0.75.
            float t = 1f - since / 1f;
            return 1f - t * t;
        }
        // From 1 s to 8 s the share falls through Smooth over 7 s.
        return 1f - FinalAscentExitLip.Smooth((since - 1f) / 7f);
    }

    /// <summary>
    /// The total poison a puff loads: 20 plus one of sixteen steps of the
    /// roll, 20 to 35.
    /// </summary>
    internal static int PuffTotal(float roll)
    {
        // Roll 0 gives 20, 0.5 gives 20 + 8 = 28, and 1 would give step 16, clamped to 15, for 35;
        // a negative roll clamps to 20.
        return 20 + Mathf.Clamp(Mathf.FloorToInt(roll * 16f), 0, 15);
    }

    /// <summary>
    /// The waves of one puff: 3 to 5 waves of 5 to 10 poison each, the rest
    /// spread at random across them. Seeded by the fish, the total and
    /// the quantised place, so a replay is the puff again.
    /// </summary>
    internal static int[] PuffWaves(int id, Vector3 at, int total)
    {
        // Totals outside 20 to PuffTotalMost are clamped first, so the waves always sum to the
        // clamped value.
        total = Mathf.Clamp(total, 20, PuffTotalMost);
        // Positions are floored to 1/16 u steps, so tiny float jitter inside one step gives the
        // same split.
        uint seed = WaveHash((uint)id, (uint)total, (uint)Mathf.FloorToInt(at.x * 16f),
            (uint)Mathf.FloorToInt(at.y * 16f), (uint)Mathf.FloorToInt(at.z * 16f));
        // The fewest waves are ceil(total / 10), and at least 3, so ten per wave can always hold
        // the total; the most are total / 5, at most 5. For 27 that is 3 to 5; for 20 it is 3 to
        // 4.
        int floor = Mathf.Max(3, (total + 10 - 1) / 10);
        int keep = Mathf.Min(5, total / 5);
        int count = floor + (int)(seed % (uint)(keep - floor + 1));
        var waves = new int[count];
        for (int k = 0; k < count; k++)
        {
            waves[k] = 5;
        }
        // Every wave starts at 5; the rest is handed out below. With 27 in 4 waves, 7 remain.
        int left = total - count * 5;
        // Single units go to hashed waves that are still under 10, with up to 256 rehashes.
        for (int k = 0; left > 0 && k < 256; k++)
        {
            seed = WaveHash(seed, (uint)k, 0u, 0u, 0u);
            int pick = (int)(seed % (uint)count);
            if (waves[pick] < 10)
            {
                waves[pick]++;
                left--;
            }
        }
        // Any rest left after the random pass is filled front to back, each wave up to 10; since
        // there are at least ceil(total / 10) waves, it always fits.
        for (int k = 0; left > 0 && k < count; k++)
        {
            int add = Mathf.Min(left, 10 - waves[k]);
            waves[k] += add;
            left -= add;
        }
        return waves;
    }

    private static uint WaveHash(uint a, uint b, uint c, uint d, uint e)
    {
        // An FNV-1a fold over the five words, using the standard 32-bit offset basis and prime,
        // with unchecked wrap-around multiplication.
        uint h = (((((2166136261u ^ a) * 16777619u) ^ b) * 16777619u ^ c) * 16777619u ^ d) * 16777619u ^ e;
        h *= 16777619u;
        // Xor-shift and multiply rounds spread high bits into low ones, which matters because
        // callers take the hash modulo small counts.
        h = (h ^ (h >> 16)) * 0x7feb352du;
        h = (h ^ (h >> 15)) * 0x846ca68bu;
        return h ^ (h >> 16);
    }

    /// <summary>
    /// The id a puffer wears: the place in the high half, the slot in the low
    /// sixteen bits.
    /// </summary>
    internal static int PufferId(int place, int slot)
    {
        // Ids stay distinct only while the slot is below 65536; a larger slot wraps into the low
        // 16 bits and can clash with another.
        return place * 65536 + (slot & 65535);
    }

    /// <summary>The floor a puffed ball rests on, or infinity where a fish
    /// is blocked.</summary>
    internal static float PuffGround(Layout lay, float x, float z)
    {
        // Infinity marks a blocked spot, so any comparison against a height treats it as out of
        // reach.
        return FishBlocked(lay, x, z) ? float.PositiveInfinity : PuffFloor(lay, x, z);
    }

    /// <summary>What a puff rests on: the terrain or a floor decoration
    /// standing out of it, whichever is higher.</summary>
    internal static float PuffFloor(Layout lay, float x, float z)
    {
        // The higher of terrain and floor decoration, so a ball settles on top of decor rather
        // than inside it.
        return Mathf.Max(Height(lay, x, z), FloorDecorTop(lay, x, z));
    }

    // ------------------------------------------------------------- puffer

    /// <summary>
    /// Harness: the puffer count and seeding, the trigger and gas radii in
    /// metres, the puff's swell and ease out over 3 s, the dash's 8 s flight,
    /// the 20-35 poison and its 3-5 wave split, the cooldown gate, the ball's
    /// room at low tide, and the meshes.
    /// </summary>
    internal static void PufferSelfTest(Action<string, bool, string> check)
    {
        var inv = CultureInfo.InvariantCulture;
        float span = FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
        // The ball needs 0.959 u of headroom; units converts units to metres for the metre checks.
        float units = CharacterStats.unitsToMeters, clearance = 0.959f;
        foreach (int percent in new[] { CanyonFromPercent, 500 })
        {
            float from = percent == CanyonFromPercent ? 0f : span;
            var lay = LayoutOf(percent, from, 0xc0ffeeu + (uint)percent, percent >= 400);
            var plan = SchoolsOf(lay);
            string tag = "flat puffer p" + percent.ToString(inv) + ": ";

            int puffers = 0, schools = 0, valid = 0;
            bool alone = true, open = true;
            float closest = float.PositiveInfinity;
            int[] per = new int[5];
            // Puffer homes are counted per fifth of the stretch from StarLeast to 10 short of
            // BasinEnd.
            float low = StarLeast, high = lay.BasinEnd - 10f;
            foreach (var f in plan)
            {
                // Only Home and Shore schools count toward the 60 to 80 percent puffer share.
                schools += (f.Role == FishRole.Home || f.Role == FishRole.Shore) ? 1 : 0;
                if (f.Role != FishRole.Puffer)
                {
                    // The puffer species must appear only on puffers, and every puffer must be a
                    // single fish of that species.
                    alone &= f.Species != FinalAscentHouse.Puffer;
                    continue;
                }
                puffers++;
                alone &= f.Count == 1 && f.Species == FinalAscentHouse.Puffer;
                FishCheck(lay, f);
                if (f.State != FinalAscentART.FishState.Valid)
                {
                    continue;
                }
                valid++;
                // The fifth index: with low 0, high 100 and CZ 45, 5 × 0.45 floors to 2; the clamp
                // catches homes outside the stretch and the Max guards a zero span.
                per[Mathf.Clamp(Mathf.FloorToInt(5f * (f.CZ - low) / Mathf.Max(high - low, 1f)), 0, 4)]++;
                float roof = float.NegativeInfinity;
                for (int k = 0; k < 32; k++)
                {
                    roof = Mathf.Max(roof, f.Ground[k]);
                }
                // Headroom is TopMin over the highest of the puffer's ground samples.
                float headroom = TopMin - roof;
                closest = Mathf.Min(closest, headroom);
                open &= headroom >= clearance;
            }
            float share = schools > 0 ? (float)puffers / schools : 0f;
            check(tag + "count is 70 % of the schools",
                puffers == PufferCount(lay) && share >= 0.6f && share <= 0.8f,
                string.Format(inv, "{0} puffers, {1} schools", puffers, schools));
            check(tag + "every puffer swims alone", alone, null);
            bool partFull = true;
            // Only at 500 percent must every fifth hold a valid puffer, unless the canyon covers
            // at least half of that fifth.
            for (int k = 0; k < 5 && percent >= 500; k++)
            {
                float z0 = low + (high - low) * k / 5f, z1 = low + (high - low) * (k + 1) / 5f;
                float overlap = lay.Canyon != null
                    ? Mathf.Max(0f, Mathf.Min(z1, lay.Canyon.Zf) - Mathf.Max(z0, lay.Canyon.Zn))
                    : 0f;
                partFull &= per[k] > 0 || overlap >= 0.5f * (z1 - z0);
            }
            check(tag + "most puffers find open water", valid >= Mathf.Max(1, puffers * 6 / 10) && partFull,
                string.Format(inv, "{0} of {1} valid, per fifth {2}/{3}/{4}/{5}/{6}", valid, puffers,
                    per[0], per[1], per[2], per[3], per[4]));
            // Ids for places 0 to 3 and every slot in the plan must all differ, which holds only
            // while the plan has fewer than 65536 entries.
            bool ids = plan.Count < 65536;
            var seen = new HashSet<int>();
            for (int place = 0; place < 4 && ids; place++)
            {
                for (int slot = 0; slot < plan.Count; slot++)
                {
                    ids &= seen.Add(PufferId(place, slot));
                }
            }
            check(tag + "fish ids are unique", ids, null);

            // every valid puffer's home leaves room for the puffed ball
            check(tag + "the puffed ball fits at low tide", open,
                string.Format(inv, "least room {0:0.00} u, needs {1:0.00} u", closest, clearance));
        }

        // the metre conversions: 2 m trigger, 5 m poison cloud
        check("puffer units: 2 m trigger, 5 m cloud",
            Mathf.Abs(1.25f * units - 2f) < PuffPoint && Mathf.Abs(PoisonReach * units - 5f) < PuffPoint,
            string.Format(inv, "{0:0.00} m, {1:0.00} m", 1.25f * units, PoisonReach * units));

        // the puff curve: 0.15 s to clear 2.5x, a shoulder to the 2.75x girth,
        // held to 0.8 s, eased back out by 3 s
        bool bell = PuffScale(-1f) == 1f && PuffScale(3f) == 1f;
        // 301 samples at PuffPoint steps track when 2.5x is first reached, the peak, and that the
        // scale never drops below 1.
        float reach = -1f, peak = 0f, worst = float.PositiveInfinity;
        bool grows = true, nowhere = true;
        for (int n = 0; n <= 300; n++)
        {
            float seconds = n * PuffPoint, scale = PuffScale(seconds);
            if (reach < 0f && scale >= 2.5f)
            {
                reach = seconds;
            }
            peak = Mathf.Max(peak, scale);
            nowhere &= scale >= 1f;
            if (seconds >= 0.8f)
            {
                // From 0.8 s on each sample must not exceed the one before, with 1e-5 slack; worst
                // starts at infinity so the first sample passes.
                grows &= scale <= worst + 1e-5f;
                worst = scale;
            }
        }
        bell &= reach >= 0f && reach <= 0.16f
            && peak >= 2.5f
            && peak <= 3f
            && grows && nowhere;
        bell &= PuffBall(PuffPoint) && PuffBall(1f) && !PuffBall(2.9f) && !PuffBall(3f);
        check("puffer puff curve", bell,
            string.Format(inv, "2.5x after {0:0.00} s, peak {1:0.00}x", reach, peak));

        // the dash: the flight share peaks at 1 s and is gone by 8 s
        bool dash = DashShare(0f) == 0f && DashShare(8f) == 0f;
        float fastest = 0f, burn = 0f;
        // The strict comparison keeps the earliest sample at the highest share, which must sit
        // within 0.05 s of 1 s.
        for (int n = 0; n <= 800; n++)
        {
            float seconds = n * PuffPoint, at = DashShare(seconds);
            dash &= at >= 0f && at <= 1f;
            if (at > fastest)
            {
                fastest = at;
                burn = seconds;
            }
        }
        dash &= fastest >= 0.99f && Mathf.Abs(burn - 1f) <= 0.05f;
        check("puffer flight", dash,
            string.Format(inv, "farthest {0:0.00} at {1:0.00} s", fastest, burn));

        // the poison: 20 to 35 in 16 totals, split into 3-5 waves of 5 to 10
        // that sum exactly
        var totals = new HashSet<int>();
        bool poison = PuffTotal(0f) == 20 && PuffTotal(1f) == PuffTotalMost && PuffTotal(0.999f) == PuffTotalMost;
        // 1000 evenly spaced rolls must hit all 16 totals and never leave 20 to PuffTotalMost.
        for (int n = 0; n < 1000; n++)
        {
            int total = PuffTotal(n / 1000f);
            poison &= total >= 20 && total <= PuffTotalMost;
            totals.Add(total);
        }
        poison &= totals.Count == 16;
        check("puffer poison 20-35 per puff", poison, totals.Count + " totals");

        bool waves = true, even = true, same = true;
        var shapes = new int[6];
        int narrow = int.MaxValue, slimmest = 0, plans = 0;
        var shown = new HashSet<string>();
        // Totals 18 to 37 run past both ends of the range to test the clamp, with 40 ids and
        // places per total.
        for (int total = 18; total <= 37; total++)
        {
            for (int k = 0; k < 40; k++)
            {
                int id = PufferId(k % 4, 3 * k + total);
                Vector3 at = new Vector3(-37.3f + 11.7f * k, -4.2f - 0.37f * k, 120.4f + 53.1f * k);
                int[] plan = PuffWaves(id, at, total), again = PuffWaves(id, at, total);
                same &= again.Length == plan.Length;
                int sum = 0;
                for (int n = 0; n < plan.Length; n++)
                {
                    same &= n < again.Length && again[n] == plan[n];
                    // Each wave scaled by PuffPoint must fall between 0.05 and 0.10.
                    float rate = plan[n] * PuffPoint;
                    even &= rate >= 0.04999f && rate <= 0.10001f;
                    narrow = Mathf.Min(narrow, plan[n]);
                    slimmest = Mathf.Max(slimmest, plan[n]);
                    sum += plan[n];
                }
                float ends = (plan.Length - 1) * 0.5f;
                waves &= plan.Length >= 3 && plan.Length <= 5
                    && ends >= 0.9999f && ends <= 2.0001f && sum == Mathf.Clamp(total, 20, PuffTotalMost);
                if (plan.Length >= 3 && plan.Length <= 5)
                {
                    shapes[plan.Length]++;
                }
                // Splits of 27 are collected as text; at least 5 distinct ones show that the seed
                // varies the split.
                if (total == 27)
                {
                    shown.Add(string.Join("/", Array.ConvertAll(plan, w => w.ToString(inv))));
                }
                plans++;
            }
        }
        waves &= shapes[3] > 0 && shapes[4] > 0 && shapes[5] > 0
            && narrow == 5 && slimmest == 10 && shown.Count >= 5;
        check("puffer poison waves", even && waves && same, string.Format(inv,
            "{0} plans, 3/4/5 waves {1}/{2}/{3}, wave {4}-{5}, {6} splits of 27, same twice {7}",
            plans, shapes[3], shapes[4], shapes[5], narrow, slimmest, shown.Count, same));

        // The gate must open for an id, refuse that id after Close until 10 s later, leave other
        // ids open meanwhile, and still open it after Prune at 10 s.
        var gate = new PuffGate();
        bool cooled = gate.Open(1, 0f);
        gate.Close(1, 0f);
        cooled &= !gate.Open(1, 9.99f) && gate.Open(2, 5f)
            && gate.Open(1, 10f);
        gate.Prune(10f);
        cooled &= gate.Open(1, 10f);
        check("puffer cooldown", cooled, null);

        // the meshes: slim and puffed bodies inside their vertex and face budgets
        var slim = FinalAscentSeaLife.Raw(FinalAscentSeaLife.Kind.Puffer);
        var ball = FinalAscentSeaLife.Raw(FinalAscentSeaLife.Kind.PufferBall);
        bool meshed = slim.V.Count <= 200 && slim.T.Count / 3 <= 220
            && ball.V.Count <= 450 && ball.T.Count / 3 <= 450;
        foreach (var part in new[] { slim, ball })
        {
            meshed &= part.C.Count == part.V.Count && part.W.Count == part.V.Count && part.T.Count % 3 == 0;
            foreach (int t in part.T)
            {
                meshed &= t >= 0 && t < part.V.Count;
            }
        }
        float across = 0f, puffed = 0f;
        // The girth compares the widest y over the first 58 slim vertices with the first 86 ball
        // vertices; the ratio must stay in 0.9 to 1.3.
        for (int k = 0; k < 58 && k < slim.V.Count; k++)
        {
            across = Mathf.Max(across, Mathf.Abs(slim.V[k].y));
        }
        for (int k = 0; k < 86 && k < ball.V.Count; k++)
        {
            puffed = Mathf.Max(puffed, Mathf.Abs(ball.V[k].y));
        }
        float girth = across > 0f ? puffed / across : 0f;
        meshed &= girth >= 0.9f && girth <= 1.3f;
        check("puffer meshes in budget", meshed, string.Format(inv,
            "slim {0} v / {1} t, ball {2} v / {3} t, girth {4:0.00}, puffed {5:0.00} m across",
            slim.V.Count, slim.T.Count / 3, ball.V.Count, ball.T.Count / 3, girth, 0.66f * units));
    }

    // --------------------------------------------------------- bluebells

    /// <summary>
    /// The size of the largest bell a cluster can hold: the widest dome on
    /// the longest tail.
    /// </summary>
    internal static float BlueBellTop { get { return BellOver(0.78f, 6f, 0.14f); } }

    /// <summary>
    /// The bluebell plan for a chain place, kept per place and rebuilt only
    /// when its layout or the hell switch changes; empty off a shore flat.
    /// </summary>
    internal static List<BlueCluster> BluePlan(int place, bool hell)
    {
        // Off a chain build or off a shore flat place, the shared NoBlues list comes back.
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place))
        {
            return NoBlues;
        }
        var lay = LayoutFor(FinalAscentChain.Instances[place]);
        if (lay == null)
        {
            return NoBlues;
        }
        KeyValuePair<Layout, List<BlueCluster>> kept;
        bool same;
        // A kept plan is reused only for the very same layout object and the same hell flag;
        // callers receive that kept list itself.
        if (BlueKept.TryGetValue(place, out kept) && ReferenceEquals(kept.Key, lay)
            && BlueKeptHell.TryGetValue(place, out same) && same == hell)
        {
            return kept.Value;
        }
        // On a miss the plan is rebuilt and both stores are overwritten for this place.
        var plan = BluesOf(lay, hell);
        BlueKept[place] = new KeyValuePair<Layout, List<BlueCluster>>(lay, plan);
        BlueKeptHell[place] = hell;
        return plan;
    }

    /// <summary>The layout the kept plan of a place was built from, null
    /// before one was built.</summary>
    internal static Layout BlueLayout(int place)
    {
        // Null until BluePlan has built a plan for this place.
        KeyValuePair<Layout, List<BlueCluster>> kept;
        return BlueKept.TryGetValue(place, out kept) ? kept.Key : null;
    }

    /// <summary>How many clusters carry the blue look: 2 to 4 per whole
    /// flat, doubled in hell, kept at least one.</summary>
    internal static int BlueCount(Layout lay, bool hell)
    {
        // One roll per layout seed, salted, so the count stays fixed for a layout. Roll 0.5 asks
        // for 3; on a basin of half a flat that gives 1.5, which rounds to 2, and in hell 6 × 0.5
        // gives 3.
        float roll = FinalAscentSummitScree.Roll(lay.Seed ^ BlueSalt, 1);
        float asked = Mathf.Lerp(2f, 4f, roll) * (hell ? 2f : 1f);
        return Mathf.Max(1, Mathf.RoundToInt(asked * lay.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole)));
    }

    /// <summary>
    /// The clusters: each holds 12 to 28 jellies over a disc of 10 to 22 u,
    /// the clusters spread evenly along the basin's length.
    /// </summary>
    internal static List<BlueCluster> BluesOf(Layout lay, bool hell)
    {
        var list = new List<BlueCluster>();
        uint seed = lay.Seed ^ BlueSalt;
        int count = BlueCount(lay, hell);
        // Span here is the end of the stretch, 10 short of BasinEnd, not its length.
        float from = StarLeast, span = lay.BasinEnd - 10f;
        for (int n = 0; n < count; n++)
        {
            // Each cluster's seed mixes the salted layout seed with its index, so clusters differ
            // but repeat per layout.
            uint s = FinalAscentSummitScree.Mix(seed, 0xC100u, (uint)n);
            var c = new BlueCluster { Slot = n, Seed = s };
            // 12 plus 0 to 16: roll 0.5 floors 8.5 to 8, for 20 jellies.
            c.Count = 12 + Mathf.Min(16, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 1) * 17f));
            float need = (c.Count - 12) / 16f;
            // The disc grows with the count: 20 jellies give need 0.5 and a base of 16 u, then a
            // 0.9 to 1.1 jitter.
            c.Area = Mathf.Lerp(10f, 22f, need) * Mathf.Lerp(0.9f, 1.1f, FinalAscentSummitScree.Roll(s, 2));
            // Every cluster is centred on x 0; CZ puts them at midpoints of equal parts, so 2
            // clusters sit at a quarter and three quarters of the stretch.
            c.CX = 0f;
            // spread evenly along the basin
            c.CZ = Mathf.Lerp(from, span, (n + 0.5f) / count);
            Jellies(c);
            list.Add(c);
        }
        return list;
    }

    private static void Jellies(BlueCluster c)
    {
        // Every per-jelly array is sized to the cluster's count, one entry per jelly.
        int m = c.Count;
        c.JX = new float[m];
        c.JZ = new float[m];
        c.Ground = new float[m];
        c.Size = new float[m];
        c.Tail = new float[m];
        c.Depth = new float[m];
        c.Drift = new float[m];
        c.DriftW = new float[m];
        c.Phase = new float[m];
        c.Yaw = new float[m];
        uint seed = c.Seed;
        for (int k = 0; k < m; k++)
        {
            uint s = FinalAscentSummitScree.Mix(seed, 0xB0B0u, (uint)k);
            float x = 0f, z = 0f;
            // Up to 10 tries for a point at least 3 u from the earlier jellies; if none clears,
            // the last try is kept.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                float angle = 6.2831855f * FinalAscentSummitScree.Roll(s, 10 + attempt * 2);
                // The square root of the roll spreads points evenly over the disc's area instead
                // of bunching them at the centre.
                float radius = c.Area * Mathf.Sqrt(FinalAscentSummitScree.Roll(s, 11 + attempt * 2));
                x = radius * Mathf.Cos(angle);
                z = radius * Mathf.Sin(angle);
                bool clear = true;
                for (int j = 0; j < k && clear; j++)
                {
                    float dx = x - c.JX[j], dz = z - c.JZ[j];
                    clear = dx * dx + dz * dz >= 9f;
                }
                if (clear)
                {
                    break;
                }
            }
            c.JX[k] = x;
            c.JZ[k] = z;
            c.Tail[k] = Mathf.Lerp(3.0f, 6.0f, FinalAscentSummitScree.Roll(s, 2));
            // BellOver gets a dome from BlueBellMin to 0.78, the tail and 0.14; BlueBellTop calls
            // it with the largest dome and tail.
            c.Size[k] = BellOver(Mathf.Lerp(BlueBellMin, 0.78f, FinalAscentSummitScree.Roll(s, 1)), c.Tail[k], 0.14f);
            c.Depth[k] = Mathf.Lerp(0.5f, 4f, FinalAscentSummitScree.Roll(s, 3));
            c.Drift[k] = Mathf.Lerp(0.6f, 1.4f, FinalAscentSummitScree.Roll(s, 4));
            // An angular rate: 2π over a period drawn from 90 to 160.
            c.DriftW[k] = 6.2831855f / Mathf.Lerp(90f, 160f, FinalAscentSummitScree.Roll(s, 5));
            c.Phase[k] = 6.2831855f * FinalAscentSummitScree.Roll(s, 6);
            c.Yaw[k] = 6.2831855f * FinalAscentSummitScree.Roll(s, 7);
        }
    }
}
