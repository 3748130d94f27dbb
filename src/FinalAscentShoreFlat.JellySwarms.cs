/*
 * Builds, summarises and self-tests the shore flat's sea-floor finds, then plans, places and
 * animates its jellyfish swarms. Every value comes from the layout seed through Mix and Roll, so
 * the same layout always yields the same finds and swarms. JellyPlan caches one swarm list per
 * chain place and rebuilds it only when the layout object or the hell flag changes. Each swarm
 * starts at State 0 and is placed once by JellyCheck. Only a swarm that JellyCheck set to State 1
 * can touch a point in JellyTouches. JellyCentre and JellyAt give positions at time t without
 * keeping any per-frame state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Raises a bell's size to at least ring * tail / 0.75, so a longer tail gets a wider bell.
        /// With ring 0.12 and tail 2 the floor is 0.32, which beats a rolled 0.26.
        /// </summary>
        internal static float BellOver(float rolled, float tail, float ring)
        {
            return Mathf.Max(rolled, ring * tail / 0.75f);
        }
        /// <summary>
        /// Works out to 0.32, as traced in BellOver. JellyTouches uses it as the bell-size
        /// allowance in its quick reach test.
        /// </summary>
        internal static float JellyBellTop { get { return BellOver(0.26f, 2f, 0.12f); } }

        // Count the finds by kind, for the start-up summary.
        internal static string FindsSummary(Layout lay)
        {
            // Kind indexes this array directly, so every find's Kind must lie from 0 to 5 or the
            // increment throws.
            int[] kind = new int[6];
            int looked = 0, chained = 0;
            foreach (SeaFind one in lay.Finds)
            {
                kind[one.Kind]++;
                // A giant clam (kind 3) with Look 1 is the one carrying a planned pearl.
                if (one.Kind == 3 && one.Look == 1)
                {
                    looked++;
                }
                // Finds without a chain add nothing, so only anchors with steps raise the
                // chain-step total.
                chained += one.Chain != null ? one.Chain.Length : 0;
            }

            // The arguments do not follow kind order: overhangs and sand dollars come from their
            // own lists, and they sit between the kind counts where the text names them.
            return string.Format(CultureInfo.InvariantCulture,
                "finds: {0} anchor(s) ({1} chain steps), {2} barrel group(s), {3} net(s), " +
                "{4} overhang(s), {5} giant clam(s) ({6} pearl planned), {7} clam bank(s), " +
                "{8} bottle(s), {9} sand dollar group(s)",
                kind[0], chained, kind[1], kind[2], lay.Overhangs.Count,
                kind[3], looked, kind[4], kind[5], lay.Dollars.Count);
        }

        /// <summary>
        /// Flattens the finds, overhangs and sand dollars into one object list. The self-test
        /// prints two of these lists and compares them to prove that a layout repeats exactly.
        /// </summary>
        private static void PrintFinds(Layout lay, List<object> parts)
        {
            parts.Add(lay.Finds.Count);
            foreach (SeaFind one in lay.Finds)
            {
                parts.Add(new Vector3(one.X, one.R, one.Z));
                // Packs kind, direction and look into one integer. For example, kind 3, Dir 2 and
                // Look 1 give 12288 + 512 + 1 = 12801. The fields stay apart while Dir is below 16
                // and Look below 256.
                parts.Add(one.Kind * 4096 + one.Dir * 256 + one.Look);
                parts.Add(one.Top);
                // A null chain is treated as empty, so finds without anchors add no points.
                foreach (Vector2 p in one.Chain ?? new Vector2[0])
                {
                    parts.Add(p);
                }
            }

            // Each section is headed by its count so that lists of different lengths cannot print
            // alike.
            parts.Add(lay.Overhangs.Count);
            foreach (Overhang o in lay.Overhangs)
            {
                parts.Add(new Vector3(o.X, o.Long, o.Z));
                parts.Add(new Vector3(o.Wide, o.Clear, o.Top));
                parts.Add(o.Dir);
            }

            parts.Add(lay.Dollars.Count);
            foreach (FloorSpot one in lay.Dollars)
            {
                parts.Add(new Vector3(one.X, one.Look, one.Z));
            }
        }

        /// <summary>
        /// Scatters sand dollar groups until want are placed or want * 20 candidates have been
        /// tried. For example, want 12 allows at most 240 tries, and want 0 runs no try at all.
        /// </summary>
        private static void DollarsOf(Layout lay, uint s, int want)
        {
            for (int k = 0; k < want * 20 && lay.Dollars.Count < want; k++)
            {
                uint sk = FinalAscentSummitScree.Mix(s, 0x70u, (uint)k);
                Vector2 p = FindPoint(lay, sk, 0.6f);
                // A candidate is kept only if FloorOpen accepts a 0.8 radius disc at that point.
                // The per-try seed sk also feeds the group's own seed and look, so a kept spot
                // always has the same appearance.
                if (FloorOpen(lay, p.x, p.y, 0.8f, 5.75f))
                {
                    // Rolls below 0.7 give look 0, and the others give look 1.
                    lay.Dollars.Add(new FloorSpot
                    {
                        X = p.x,
                        Z = p.y,
                        R = 0.8f,
                        Seed = FinalAscentSummitScree.Mix(sk, 0x71u, 0u),
                        Look = FinalAscentSummitScree.Roll(sk, 5) < 0.7f ? 0 : 1,
                    });
                }
            }
        }

        /// <summary>
        /// Picks where a find's loot lies. Kind 5 puts it 0.45 out along its facing. Every other
        /// kind puts it 0.3 of its radius out along a direction turned five steps round the 16-step
        /// compass. For example, Dir 13 uses direction (13 + 5) &amp; 15 = 2.
        /// </summary>
        internal static Vector3 FindLootSpot(Layout lay, SeaFind one)
        {
            float cx;
            float cz;
            if (one.Kind == 5)
            {
                cx = one.X + (FinalAscentShoreFlat.DirX[one.Dir & 15] * 0.45f);
                cz = one.Z + (FinalAscentShoreFlat.DirZ[one.Dir & 15] * 0.45f);
            }
            else
            {
                int ring = (one.Dir + 5) & 15;
                cx = one.X + (FinalAscentShoreFlat.DirX[ring] * 0.3f * one.R);
                cz = one.Z + (FinalAscentShoreFlat.DirZ[ring] * 0.3f * one.R);
            }

            // The spot is rounded with Round16 before the height lookup, so the returned height
            // belongs to the rounded point.
            cx = FinalAscentGrow.Round16(cx);
            cz = FinalAscentGrow.Round16(cz);
            return new Vector3(cx, FinalAscentShoreFlat.Height(lay, cx, cz), cz);
        }

        /// <summary>
        /// Yields (x, z, radius, top) for the solid finds, kinds 0 to 3, followed by every
        /// overhang.
        /// </summary>
        internal static IEnumerable<Vector4> FindTops(Layout lay)
        {
            foreach (SeaFind one in lay.Finds)
            {
                if (one.Kind <= 3)
                {
                    yield return new Vector4(one.X, one.Z, one.R, one.Top);
                }
            }

            foreach (Overhang o in lay.Overhangs)
            {
                yield return new Vector4(o.X, o.Z, o.R, o.Top);
            }
        }

        /// <summary>
        /// Counts every find, kinds 4 and 5 included, plus every overhang. The result is therefore
        /// at least the number of entries FindTops yields.
        /// </summary>
        internal static int FindTopCount(Layout lay)
        {
            return lay.Finds.Count + lay.Overhangs.Count;
        }

        /// <summary>
        /// True only when place is the first shore-flat chain place whose layout plans a pearl.
        /// This keeps one pearl per chain. For example, if places 1 and 4 both plan pearls, the
        /// scan stops at 1, so PearlPlace(4) is false.
        /// </summary>
        internal static bool PearlPlace(int place)
        {
            if (!FinalAscentBuilder.ChainBuild || FinalAscentChain.Instances == null)
            {
                return false;
            }

            // The scan runs up to place and no further, so a later pearl flat never counts. A
            // place beyond the chain's instances returns false.
            for (int i = 0; i <= place && i < FinalAscentChain.Instances.Count; i++)
            {
                if (!FinalAscentChain.ShoreFlatAt(i))
                {
                    continue;
                }

                Layout lay = FinalAscentShoreFlat.LayoutFor(FinalAscentChain.Instances[i]);
                if (lay != null && lay.Finds.Exists(f => f.Kind == 3 && f.Look == 1))
                {
                    return i == place;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds 16 layouts and reports each rule through check(name, passed, detail). A failed
        /// flag stays false once it is cleared. The count checks divide by lots, the summed basin
        /// width in hundreds of percent.
        /// </summary>
        internal static void FindsSelfTest(Action<string, bool, string> check)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool repeat = true, free = true, tops = true, chained = true;
            bool spots = true, shade = true, grid = true;
            bool apart = true;
            int[] perKind = new int[6];
            int overhangs = 0, dollars = 0, pearls = 0, banks = 0, basins = 0;
            float lots = 0f;
            string unfree = null;
            for (uint rep = 0; rep < 16; rep++)
            {
                // Every fourth rep, reps 3, 7, 11 and 15, uses a 500 % wide basin with extra
                // slack. The rest use CanyonFromPercent with no slack.
                int wide = rep % 4 == 3 ? 500 : FinalAscentShoreFlat.CanyonFromPercent;
                float slack = wide == FinalAscentShoreFlat.CanyonFromPercent ? 0f : FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
                Layout lay = FinalAscentShoreFlat.LayoutOf(wide, slack, 0x000F1D50u + rep * 6151u, wide >= 400);
                // Only the first two reps rebuild the same seed and compare prints, because that
                // is enough to show the layout repeats.
                if (rep < 2)
                {
                    Layout again = FinalAscentShoreFlat.LayoutOf(wide, slack, 0x000F1D50u + rep * 6151u, wide >= 400);
                    List<object> a = new List<object>(), b = new List<object>();
                    FinalAscentShoreFlat.PrintFinds(lay, a);
                    FinalAscentShoreFlat.PrintFinds(again, b);
                    repeat &= FinalAscentGrow.Print(a.ToArray()) == FinalAscentGrow.Print(b.ToArray());
                }

                basins++;
                lots += wide / 100f;
                overhangs += lay.Overhangs.Count;
                dollars += lay.Dollars.Count;
                int looked = 0, group = 0;
                foreach (SeaFind one in lay.Finds)
                {
                    perKind[one.Kind]++;
                    looked += (one.Kind == 3 && one.Look == 1) ? 1 : 0;
                    group += (one.Kind == 4 && one.Look == 1) ? 1 : 0;
                    float ground = FinalAscentShoreFlat.Height(lay, one.X, one.Z);
                    // A find must lie within 140 of the centre line and sit on ground no higher
                    // than 0.5 plus 1.8 for solid kinds, or 5.25 for kinds 4 and 5. Its top must
                    // not be below that ground.
                    bool ok = Mathf.Abs(one.X) <= 140f
                        && ground <= (0.5f + (one.Kind <= 3 ? 1.8f : 5.25f))
                        && one.Top >= ground;
                    // Records a description of the first failing find, but only while free still
                    // holds. A find that fails after free is already false is not recorded.
                    if (!ok && free)
                    {
                        unfree = unfree ?? string.Format(inv, "find {0} at {1:0},{2:0} on {3:0.0}",
                            one.Kind, one.X, one.Z, ground - 0.5f);
                    }

                    free &= ok;

                    tops &= one.Kind > 3 || one.Top <= 5.96f;
                    // Each find must keep 6 + R - PuffPoint away from every treasure, or free is
                    // cleared.
                    foreach (Treasure t in lay.Treasures)
                    {
                        free &= !FinalAscentShoreFlat.Near(one.X, one.Z, t.X, t.Z,
                            6f + one.R - FinalAscentShoreFlat.PuffPoint);
                    }

                    if (one.Kind == 0)
                    {
                        // An anchor chain needs from 8 to BankLeast steps, each on ground no
                        // higher than 2.31 and each no more than 0.55 from the one before.
                        bool strand = one.Chain != null
                            && one.Chain.Length >= 8
                            && one.Chain.Length <= FinalAscentShoreFlat.BankLeast;
                        for (int i = 0; strand && i < one.Chain.Length; i++)
                        {
                            Vector2 at = one.Chain[i];
                            strand &= FinalAscentShoreFlat.Height(lay, at.x, at.y) <= 2.31f
                                      && (i == 0 || Vector2.Distance(at, one.Chain[i - 1]) <= 0.55f);
                        }

                        chained &= strand;
                    }

                    if (one.Kind >= 4)
                    {
                        Vector3 spot = FindLootSpot(lay, one);
                        // Loot must fall within the find's own radius, plus 0.01 for rounding,
                        // except for kind 5, whose fixed 0.45 offset may leave it. The loot spot
                        // must also be free floor.
                        spots &= (FinalAscentShoreFlat.Near(spot.x, spot.z, one.X, one.Z, one.R + 0.01f)
                            || one.Kind == 5);
                        spots &= FinalAscentShoreFlat.FloorFree(lay, spot.x, spot.z, 0f, false);
                    }

                    if (one.Kind <= 3)
                    {
                        grid &= FinalAscentShoreFlat.FloorDecorTop(lay, one.X, one.Z) >= one.Top;
                    }
                }

                foreach (Overhang o in lay.Overhangs)
                {
                    grid &= FinalAscentShoreFlat.FloorDecorTop(lay, o.X, o.Z) >= o.Top;
                    tops &= o.Top <= 5.96f;
                    // An overhang passes when its own centre is shaded, it clears at least 1.3, no
                    // other floor disc overlaps it and no sand dollar lies in its shade.
                    bool shaded = FinalAscentShoreFlat.OverhangShade(o, o.X, o.Z, 0f)
                        && o.Clear >= 1.3f;
                    foreach (Vector3 free2 in lay.FloorDiscs)
                    {
                        // An overhang's own floor disc matches its exact x, z and radius, and it
                        // is excused from the overlap test.
                        bool own = free2.x == o.X && free2.y == o.Z && free2.z == o.R;
                        shaded &= own || !FinalAscentShoreFlat.Near(free2.x, free2.y, o.X, o.Z,
                            free2.z + o.R);
                    }

                    foreach (FloorSpot d in lay.Dollars)
                    {
                        shaded &= !FinalAscentShoreFlat.OverhangShade(o, d.X, d.Z, 0f);
                    }

                    shade &= shaded;
                }

                // Every pair of floor discs must keep 0.99 beyond their summed radii, unless
                // CaveInReef accepts that pair.
                for (int i = 0; i < lay.FloorDiscs.Count; i++)
                {
                    for (int j = i + 1; j < lay.FloorDiscs.Count; j++)
                    {
                        Vector3 a = lay.FloorDiscs[i];
                        Vector3 b = lay.FloorDiscs[j];
                        apart &= !FinalAscentShoreFlat.Near(a.x, a.y, b.x, b.y,
                            a.z + b.z + 0.99f) || CaveInReef(lay, a, b);
                    }
                }

                pearls += looked;
                banks += group;
                // Each basin may have at most one pearl and at most BankItems(wide) clam banks
                // with Look 1.
                spots &= looked <= 1 && group <= FinalAscentShoreFlat.BankItems(wide);
            }

            check("flat finds: layout repeats", repeat, null);
            check("flat finds: on open floor, off luggage, discs apart, solid tops under low tide",
                free && tops && apart, unfree);
            check("flat finds: anchor chains step over open floor", chained && perKind[0] > 0,
                perKind[0].ToString() + " anchors");
            check("flat finds: overhang shade is free sand (no other disc, no scatter)", shade && overhangs > 0,
                overhangs.ToString() + " overhangs");
            check("flat finds: loot spots on their find, at most one pearl and BankItems bank items per basin",
                spots, string.Format(inv, "{0} pearls and {1} bank items in {2} basins", (object)pearls, (object)banks, (object)basins));
            check("flat finds: decor top grid covers every solid find", grid, null);
            // The minimum rates are per 100 % of basin width. Clam banks and bottles are capped at
            // one per 100 % instead.
            check("flat finds: counts per 100 %", perKind[0] / lots >= 0.8f && perKind[1] / lots >= 1.5f
                && perKind[2] / lots >= 0.9f
                && overhangs / lots >= 2.5f
                && perKind[3] / lots >= 1.5f && perKind[4] / lots <= 1f && perKind[5] / lots <= 1f
                && dollars / lots >= 20f,
                string.Format(inv, "{0:0.0} anchors, {1:0.0} barrel groups, {2:0.0} nets, {3:0.0} overhangs, {4:0.0} clams, {5:0.00} banks, {6:0.00} bottles, {7:0.0} dollar groups",
                perKind[0] / lots, perKind[1] / lots, perKind[2] / lots, overhangs / lots, perKind[3] / lots, perKind[4] / lots, perKind[5] / lots, dollars / lots));
        }

        // The swarms for the flat at a chain place, kept while its layout
        // and the hell setting stay the same.
        internal static List<JellySwarm> JellyPlan(int place, bool hell)
        {
            // Places without a chain build or without a shore flat share the NoJellies list and
            // cache nothing.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place))
            {
                return FinalAscentShoreFlat.NoJellies;
            }

            Layout lay = FinalAscentShoreFlat.LayoutFor(FinalAscentChain.Instances[place]);
            if (lay == null)
            {
                return FinalAscentShoreFlat.NoJellies;
            }

            KeyValuePair<Layout, List<JellySwarm>> kept;
            bool keptHell;
            // The cache is reused only for the very same layout object, compared by reference,
            // with the same hell flag. Any new layout object rebuilds the swarms even if its
            // content is equal.
            if (FinalAscentShoreFlat.JellyKept.TryGetValue(place, out kept)
                && object.ReferenceEquals(kept.Key, lay)
                && FinalAscentShoreFlat.JellyKeptHell.TryGetValue(place, out keptHell)
                && keptHell == hell)
            {
                return kept.Value;
            }

            // The cached list is the one returned to callers. State that JellyCheck writes into
            // its swarms lasts as long as the entry stays cached.
            List<JellySwarm> swarms = FinalAscentShoreFlat.JelliesOf(lay, hell);
            FinalAscentShoreFlat.JellyKept[place] = new KeyValuePair<Layout, List<JellySwarm>>(lay, swarms);
            FinalAscentShoreFlat.JellyKeptHell[place] = hell;
            return swarms;
        }

        /// <summary>
        /// Returns the layout last cached for the place, whatever hell flag it was built with, or
        /// null if nothing is cached.
        /// </summary>
        internal static Layout JellyLayout(int place)
        {
            KeyValuePair<Layout, List<JellySwarm>> kept;
            if (!FinalAscentShoreFlat.JellyKept.TryGetValue(place, out kept))
            {
                return null;
            }

            return kept.Key;
        }

        internal static int JellyCount(Layout lay, bool hell)
        {
            // Rolls 5 to 8 swarms for a full flat, times JellyHellTimes in hell, then scales by
            // basin length against Round16(FlatWhole). For example, a roll of 0.5 on a full-length
            // basin gives 6.5, and RoundToInt makes it 6. At least one swarm is always kept.
            float per = Mathf.Lerp(5f, 8f, FinalAscentSummitScree.Roll(lay.Seed ^ FinalAscentShoreFlat.JellySalt, 1))
                * (hell ? FinalAscentShoreFlat.JellyHellTimes : 1f);
            return Mathf.Max(1, Mathf.RoundToInt(per * lay.Basin / FinalAscentGrow.Round16(FinalAscentGrow.FlatWhole)));
        }

        internal static List<JellySwarm> JelliesOf(Layout lay, bool hell)
        {
            List<JellySwarm> swarms = new List<JellySwarm>();
            uint salt = lay.Seed ^ FinalAscentShoreFlat.JellySalt;
            int count = FinalAscentShoreFlat.JellyCount(lay, hell);
            float near = FinalAscentShoreFlat.StarLeast;
            // Swarms are spread evenly from StarLeast to 10 short of the basin end. Slot k starts
            // at the middle of its share, (k + 0.5) / count. For example, with 4 swarms slot 0
            // sits one eighth of the way along.
            float far = lay.BasinEnd - 10f;
            for (int slot = 0; slot < count; slot++)
            {
                uint seed = FinalAscentSummitScree.Mix(salt, 23040u, (uint)slot);
                // State is left at its default 0, so each new swarm still waits for JellyCheck to
                // place it.
                JellySwarm swarm = new JellySwarm { Slot = slot, Of = count, Seed = seed };
                // Each swarm holds 15 bells plus floor(roll * 26), capped at BankLeast. For
                // example, a roll of 0.5 adds 13 bells, for 28.
                swarm.Count = 15 + Mathf.Min(FinalAscentShoreFlat.BankLeast, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seed, 1) * 26f));
                // Bigger swarms get wider patches, 2.5 to 4.5 across the 15 to 40 bell range, then
                // a random 0.9 to 1.1 scale. For example, 28 bells give big 0.52 and a base patch
                // of 3.54.
                float big = (swarm.Count - 15) / 25f;
                swarm.Patch = Mathf.Lerp(2.5f, 4.5f, big) * Mathf.Lerp(0.9f, 1.1f, FinalAscentSummitScree.Roll(seed, 2));
                // The swirl's speed lies between JellySwirlMin and 0.07, and an even roll picks
                // its turning direction.
                swarm.Swirl = Mathf.Lerp(FinalAscentShoreFlat.JellySwirlMin, 0.07f, FinalAscentSummitScree.Roll(seed, 3))
                    * (FinalAscentSummitScree.Roll(seed, 4) < 0.5f ? -1f : 1f);
                swarm.P1 = 2f * Mathf.PI * FinalAscentSummitScree.Roll(seed, 5);
                swarm.P2 = 2f * Mathf.PI * FinalAscentSummitScree.Roll(seed, 6);
                swarm.CX = 0f;
                swarm.CZ = Mathf.Lerp(near, far, (slot + 0.5f) / count);
                FinalAscentShoreFlat.Bells(swarm);
                swarms.Add(swarm);
            }

            return swarms;
        }

        // Scatter the bells over the swarm's patch, a few tries each to keep
        // them apart.
        private static void Bells(JellySwarm s)
        {
            // Bells sets all per-bell arrays to Count entries. JellyAt and JellyTouches index
            // these arrays with k below Count.
            int count = s.Count;
            s.BX = new float[count];
            s.BZ = new float[count];
            s.Size = new float[count];
            s.Tail = new float[count];
            s.Phase = new float[count];
            s.Yaw = new float[count];
            for (int k = 0; k < count; k++)
            {
                uint sk = FinalAscentSummitScree.Mix(s.Seed, 48657u, (uint)k);
                float x = 0f;
                float z = 0f;
                // A bell has up to ten tries to land at least about 0.45 from every earlier bell,
                // the square root of the 0.2025 limit. If all ten fail, the last try is kept
                // anyway.
                for (int tryNo = 0; tryNo < 10; tryNo++)
                {
                    float angle = 2f * Mathf.PI * FinalAscentSummitScree.Roll(sk, 10 + 2 * tryNo);
                    // Taking the square root of the roll spreads bells evenly over the disc's
                    // area, not bunched at its centre. Each try uses its own pair of roll indices
                    // from 10 upward, clear of indices 1 to 4 used below.
                    float radius = s.Patch * Mathf.Sqrt(FinalAscentSummitScree.Roll(sk, 11 + 2 * tryNo));
                    x = radius * Mathf.Cos(angle);
                    z = radius * Mathf.Sin(angle);
                    bool clear = true;
                    for (int i = 0; i < k && clear; i++)
                    {
                        float dx = x - s.BX[i];
                        float dz = z - s.BZ[i];
                        clear = dx * dx + dz * dz >= 0.20249999f;
                    }

                    if (clear)
                    {
                        break;
                    }
                }

                s.BX[k] = x;
                s.BZ[k] = z;
                s.Tail[k] = Mathf.Lerp(1f, 2f, FinalAscentSummitScree.Roll(sk, 2));
                // Tail length is 1 to 2, and BellOver keeps the size at least 0.16 times the tail,
                // so a 2-long tail never gets a bell under 0.32.
                s.Size[k] = FinalAscentShoreFlat.BellOver(Mathf.Lerp(FinalAscentShoreFlat.JellyBellMin, FinalAscentShoreFlat.JellyBellMax,
                    FinalAscentSummitScree.Roll(sk, 1)), s.Tail[k], 0.12f);
                s.Phase[k] = 2f * Mathf.PI * FinalAscentSummitScree.Roll(sk, 3);
                s.Yaw[k] = 2f * Mathf.PI * FinalAscentSummitScree.Roll(sk, 4);
            }
        }

        // Find the swarm a roaming ground once: up to sixteen tries, the
        // first eight kept to the swarm's own share of the basin.
        internal static void JellyCheck(Layout lay, JellySwarm s)
        {
            // Placement is tried only once. State is set to -1 before the tries, so a swarm that
            // finds no deep spot stays unplaced.
            if (s.State != 0)
            {
                return;
            }

            s.State = -1;
            int of = Mathf.Max(1, s.Of);
            float near = FinalAscentShoreFlat.StarLeast;
            float far = lay.BasinEnd - 10f;
            for (int tryNo = 0; tryNo < 16; tryNo++)
            {
                uint st = FinalAscentSummitScree.Mix(s.Seed, 31262u, (uint)tryNo);
                // The roaming range is 6 to 14 and shrinks by 4 % with each try. By try 15 it is
                // 0.4 of its rolled size, which makes a fit likelier.
                float roam = Mathf.Lerp(6f, 14f, FinalAscentSummitScree.Roll(st, 1)) * (1f - 0.04f * tryNo);
                float ax = Mathf.Lerp(0.6f, 1f, FinalAscentSummitScree.Roll(st, 2));
                float az = Mathf.Lerp(0.6f, 1f, FinalAscentSummitScree.Roll(st, 3));
                // The half-size of the box checked covers the roam along that axis, the bell patch
                // and a 0.35 margin.
                float ex = roam * ax + s.Patch + 0.35f;
                float ez = roam * az + s.Patch + 0.35f;
                // The first eight tries stay inside the swarm's own share of the basin, from Slot
                // / Of to (Slot + 1) / Of. Later tries may land anywhere along it.
                float along = tryNo < 8
                    ? (s.Slot + FinalAscentSummitScree.Roll(st, 4)) / of
                    : FinalAscentSummitScree.Roll(st, 4);
                float z = Mathf.Lerp(near + ez, far - ez, along);
                float x = Mathf.Lerp(-85f + ex, 85f - ex, FinalAscentSummitScree.Roll(st, 5));
                // The basin must be at least twice ez long before a box can fit. Otherwise the
                // lerp bounds would cross.
                if (far - near >= 2f * ez && FinalAscentShoreFlat.JellyDeepAll(lay, x, z, ex, ez))
                {
                    s.CX = FinalAscentGrow.Round16(x);
                    s.CZ = FinalAscentGrow.Round16(z);
                    s.Roam = roam;
                    s.AX = ax;
                    s.AZ = az;
                    float speed = 0.3f * Mathf.Lerp(0.7f, 1.1f, FinalAscentSummitScree.Roll(st, 6));
                    // Angular speeds are chosen so that the peak speed along each axis is roughly
                    // the rolled speed. For example, roam 10 with AX 0.8 and speed 0.3 gives W1 =
                    // 0.0375 and a peak x speed of 8 * 0.0375 = 0.3. The Max stops tiny roams from
                    // spinning fast.
                    s.W1 = speed / Mathf.Max(roam * ax, 1f);
                    s.W2 = speed * Mathf.Lerp(0.6f, 0.9f, FinalAscentSummitScree.Roll(st, 7)) / Mathf.Max(roam * az, 1f);
                    s.State = 1;
                    return;
                }
            }
        }

        // Whether the whole box around (cx, cz) is deep, open water inside
        // the basin.
        private static bool JellyDeepAll(Layout lay, float cx, float cz, float ex, float ez)
        {
            float near = FinalAscentShoreFlat.StarLeast;
            float far = lay.BasinEnd - 10f;
            float highest = 3.75f;
            // The box is sampled on a grid no coarser than 2.5 and includes both edges. For
            // example, ex 5 gives nx 4 and samples at -5, -2.5, 0, 2.5 and 5 from the centre.
            int nx = Mathf.Max(1, Mathf.CeilToInt(2f * ex / 2.5f));
            int nz = Mathf.Max(1, Mathf.CeilToInt(2f * ez / 2.5f));
            for (int ix = 0; ix <= nx; ix++)
            {
                float x = cx - ex + 2f * ex * ix / nx;
                if (Mathf.Abs(x) > 85f)
                {
                    return false;
                }

                for (int iz = 0; iz <= nz; iz++)
                {
                    float z = cz - ez + 2f * ez * iz / nz;
                    // A point counts as deep only when it lies inside the basin, its ground and
                    // floor decor stay at or below 3.75, fish are not blocked there, and SolidIn
                    // finds nothing from half a unit above that floor.
                    float floor = Mathf.Max(FinalAscentShoreFlat.Height(lay, x, z), FinalAscentShoreFlat.FloorDecorTop(lay, x, z));
                    if (z < near || z > far || floor > highest
                        || FinalAscentShoreFlat.FishBlocked(lay, x, z)
                        || FinalAscentShoreFlat.SolidIn(x, z, floor + 0.5f, 13f, 1.25f))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves the swarm centre on a sine in each axis with its own rate and phase, about the
        /// placed centre. The velocities are the exact time derivatives, so JellyAt can face the
        /// bells along the motion.
        /// </summary>
        internal static void JellyCentre(JellySwarm s, double t, out float x, out float z, out float vx, out float vz)
        {
            // The angle is formed from the double time and passed through Wrap before the float
            // sine.
            float a1 = FinalAscentShoreFlat.Wrap(s.W1 * t + s.P1);
            float a2 = FinalAscentShoreFlat.Wrap(s.W2 * t + s.P2);
            x = s.CX + s.Roam * s.AX * Mathf.Sin(a1);
            z = s.CZ + s.Roam * s.AZ * Mathf.Sin(a2);
            vx = s.Roam * s.AX * s.W1 * Mathf.Cos(a1);
            vz = s.Roam * s.AZ * s.W2 * Mathf.Cos(a2);
        }

        internal static void JellyAt(JellySwarm s, int k, double t, float level, bool frozen,
            out Vector3 pos, out Vector3 fwd, out float size, out float tail, out float phase)
        {
            float cx, cz, vx, vz;
            FinalAscentShoreFlat.JellyCentre(s, t, out cx, out cz, out vx, out vz);
            // The whole patch turns by the swirl angle, and each bell adds its own 0.15 bob before
            // the rotation is applied.
            float swirl = FinalAscentShoreFlat.Wrap(s.Swirl * t);
            float cs = Mathf.Cos(swirl);
            float sn = Mathf.Sin(swirl);
            float bob = FinalAscentShoreFlat.Wrap(0.4 * t + s.Phase[k]);
            float bx = s.BX[k] + 0.15f * Mathf.Sin(bob);
            float bz = s.BZ[k] + 0.15f * Mathf.Cos(1.3f * bob);
            float x = cx + bx * cs - bz * sn;
            float z = cz + bx * sn + bz * cs;
            float heave = 0.06f * Mathf.Sin(FinalAscentShoreFlat.Wrap(1.3 * t + s.Phase[k]));
            // A frozen surface holds the bells still at 0.8 below the level. Otherwise they ride
            // 0.12 below it with a 0.06 heave.
            float y = frozen ? level - 0.8f : level - 0.12f - heave;
            pos = new Vector3(x, y, z);

            float yaw = s.Yaw[k] + swirl;
            float speed = Mathf.Sqrt(vx * vx + vz * vz);
            // Bells face along the swarm's travel. When the swarm is almost still they fall back
            // to their own yaw, so the heading never comes from a near-zero vector.
            Vector3 dir = speed > FinalAscentShoreFlat.CanyonWeld
                ? new Vector3(vx / speed, 0f, vz / speed)
                : new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // Each bell is then turned by up to 0.436 radians, which sets it off its neighbours.
            float turn = 0.436f * Mathf.Sin(yaw);
            float tc = Mathf.Cos(turn);
            float ts = Mathf.Sin(turn);
            dir = new Vector3(dir.x * tc + dir.z * ts, 0f, dir.z * tc - dir.x * ts);
            // Moving bells pitch down by up to CaveFunnelWobble, reaching the full dip at a speed
            // of 0.3. Frozen bells stay level.
            float dip = frozen ? 0f : FinalAscentShoreFlat.CaveFunnelWobble * Mathf.Clamp01(speed / 0.3f);
            fwd = new Vector3(dir.x, -dip, dir.z).normalized;
            size = s.Size[k];
            tail = s.Tail[k];
            phase = FinalAscentShoreFlat.Wrap(2.4f * t + s.Phase[k]);
        }

        /// <summary>
        /// Tests whether point p touches any bell of a placed swarm at time t. Unplaced swarms
        /// never touch.
        /// </summary>
        internal static bool JellyTouches(JellySwarm s, double t, float level, bool frozen, Vector3 p)
        {
            if (s.State != 1)
            {
                return false;
            }

            float cx, cz, vx, vz;
            FinalAscentShoreFlat.JellyCentre(s, t, out cx, out cz, out vx, out vz);
            // A quick reject skips the per-bell loop when p is beyond the patch plus the
            // JellyBellTop allowance, the 0.35 bell margin and 0.4 more.
            float reach = s.Patch + FinalAscentShoreFlat.JellyBellTop + 0.35f + 0.4f;
            float dx = p.x - cx;
            float dz = p.z - cz;
            if (dx * dx + dz * dz > reach * reach)
            {
                return false;
            }

            for (int k = 0; k < s.Count; k++)
            {
                Vector3 at;
                Vector3 fwd;
                float size, tail, phase;
                FinalAscentShoreFlat.JellyAt(s, k, t, level, frozen, out at, out fwd, out size, out tail, out phase);
                float ox = p.x - at.x;
                float oz = p.z - at.z;
                float ring = size + 0.35f;
                // A hit needs p within the bell's size plus 0.35 horizontally, and vertically from
                // 0.35 above the bell down to 0.2 past the end of its tail.
                if (ox * ox + oz * oz < ring * ring && p.y <= at.y + 0.35f && p.y >= at.y - tail - 0.2f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives 3, 4 or 5 depending on the roll. For example, a roll of 0.5 floors 1.5 to 1 and
        /// gives 4, and any roll of 2/3 or more gives 5.
        /// </summary>
        internal static int JellyBatch(float roll)
        {
            return 3 + Mathf.Min(2, Mathf.FloorToInt(roll * 3f));
        }
    }
}
