/*
 * Fills a layout's seafloor lists by seeded trial placement, then reads them back for spring
 * positions, the build log, the print and a self-test. Each placer runs a bounded loop of
 * attempts, derives a per-attempt key from its seed with FinalAscentSummitScree.Mix, picks a
 * candidate point and keeps it only if the floor and spacing checks pass. A failed attempt just
 * uses up a guard, so a list can end shorter than asked. Banks, springs, stars and nests read
 * Corals and Gardens, kelp reads Creeks, skulls read Treasures and debris reads Pieces, so those
 * lists must be filled first for the hosts to be used. SpringSpots caches world positions per
 * place for as long as LayoutFor keeps giving the same layout, and FloorSelfTest rebuilds layouts
 * at two sizes and reports through the check callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The seafloor layer on the flat floor: creeks, coral heads and reefs, gardens,
    /// ruins, tide pools, meadows, shell banks, kelp forests, bubble springs, starfish,
    /// urchin nests, skulls, wreck debris and scatter. All geometry is pure data here.
    /// </summary>
    internal static partial class FinalAscentShoreFlat
    {
        /// <summary>
        /// Shell banks on open floor, most of them on a coral head's shoulder.
        /// </summary>
        private static void BanksOf(Layout lay, uint seed, int want)
        {
            // Stops once want banks exist or after want × 200 attempts. A want of zero or less
            // makes no attempt.
            for (int guard = 0; guard < want * 200 && lay.Banks.Count < want; guard++)
            {
                // The salt 7 keeps this stream apart from the other placers (8 kelp, 9 springs, 10
                // stars), which may share the same seed. Each Roll index then draws a separate
                // value from the one key.
                uint kin = FinalAscentSummitScree.Mix(seed, 7U, (uint)guard);
                // Radius lies between 2.5 and 4.5 u, put through Round16 like the other stored
                // positions and radii.
                float r = FinalAscentGrow.Round16(Mathf.Lerp(2.5f, 4.5f, FinalAscentSummitScree.Roll(kin, 5)));
                Vector2 p = FloorPoint(lay, kin);
                // Used only when at least one coral head exists; otherwise every bank keeps its
                // FloorPoint candidate.
                if (lay.Corals.Count > 0 && FinalAscentSummitScree.Roll(kin, 6) < 0.6f)
                {
                    // most of the banks ride on a coral head's shoulder
                    FloorSpot head = lay.Corals[Mathf.Min(lay.Corals.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 7) * lay.Corals.Count))];
                    // The distance range adds both radii, so a centre at that distance leaves a
                    // gap of 0.5 to 1.5 u between the head's disc and the bank's.
                    p = Beside(head.X, head.Z, kin, head.R + r + 0.5f, head.R + r + 1.5f);
                }
                // A candidate must pass the open-floor test for its own radius and stay apart from
                // the banks placed so far.
                if (FloorOpen(lay, p.x, p.y, r, 1.8f) && !Spaced(lay.Banks, p, r, 1f))
                {
                    // The stored seed is re-mixed with salt 113, so later per-bank draws differ
                    // from the rolls used to place it.
                    lay.Banks.Add(new FloorSpot{X = p.x, Z = p.y, R = r, Seed = FinalAscentSummitScree.Mix(kin, 113U, 0U)});
                }
            }
        }

        /// <summary>
        /// Kelp forests of radius 7..20 u on low, clear floor, spaced apart from
        /// each other.
        /// </summary>
        private static void KelpOf(Layout lay, uint seed, int want)
        {
            // Same bound as the banks: want beds or want × 200 attempts, whichever comes first.
            for (int guard = 0; guard < want * 200 && lay.Kelp.Count < want; guard++)
            {
                uint kin = FinalAscentSummitScree.Mix(seed, 8U, (uint)guard);
                // About a third of the beds go on a shore verge, another third
                // along a creek's centre line, the rest anywhere on the floor.
                float where = FinalAscentSummitScree.Roll(kin, 8);
                Vector2 cell = FloorPoint(lay, kin);
                float x = cell.x;
                float z = cell.y;
                Vector2 verge;
                // If no shore verge is found, the attempt keeps the FloorPoint cell and does not
                // fall through to a creek.
                if (where < 0.35f && ShoreSide(lay, kin, 9, out verge))
                {
                    x = verge.x;
                    z = verge.y;
                }
                else if (where >= 0.35f && where < 0.7f && lay.Creeks.Count > 0)
                {
                    // The creek is picked with the same clamped-index pattern as the coral heads.
                    Creek c = lay.Creeks[Mathf.Min(lay.Creeks.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 1) * lay.Creeks.Count))];
                    // The range 215 to BasinEnd − 50 lies inside the 205 to BasinEnd − 40 window
                    // tested below, so creek picks never fail the z test. With BasinEnd 600, z
                    // falls between 215 and 550.
                    z = FinalAscentGrow.Round16(Mathf.Lerp(215f, lay.BasinEnd - 40f - 10f, FinalAscentSummitScree.Roll(kin, 2)));
                    x = FinalAscentGrow.Round16(CreekCentre(c, z));
                }

                // Radius 7 to 20 u, drawn before the checks because the x limit and the lowness
                // test depend on it.
                float r = FinalAscentGrow.Round16(Mathf.Lerp(7f, 20f, FinalAscentSummitScree.Roll(kin, 5)));
                // The cheap tests run first and the eight-sample KelpLow last. The x limit keeps
                // the whole bed within ±140; for r = 20 the centre must satisfy |x| ≤ 120.
                if (z < 205f || z > lay.BasinEnd - 40f || Mathf.Abs(x) > 140f - r || Height(lay, x, z) > 0.5f || !FloorClear(lay, x, z, 2f, false) || Spaced(lay.Kelp, new Vector2(x, z), r, 1f) || !KelpLow(lay, x, z, r))
                {
                    continue;
                }

                // Look is 0 to 3; the Min catches a roll that makes the product reach 4.
                lay.Kelp.Add(new FloorSpot{X = x, Z = z, R = r, Seed = FinalAscentSummitScree.Mix(kin, 129U, 0U), Look = Mathf.Min(3, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 6) * 4f))});
            }
        }

        /// <summary>
        /// Whether the floor stays low (2.3 u at most) all round a kelp bed, sampled
        /// in eight directions at 0.8 of its radius.
        /// </summary>
        private static bool KelpLow(Layout lay, float x, float z, float r)
        {
            // Takes every second entry of the sixteen-entry DirX/DirZ tables. The first sample
            // above 2.3 ends the test early. With r = 10, each sample sits 8 u from the centre.
            for (int d = 0; d < 16; d += 2)
            {
                if (Height(lay, x + DirX[d] * 0.8f * r, z + DirZ[d] * 0.8f * r) > 2.3f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Bubble springs on open floor, spaced 6 u apart.
        /// </summary>
        private static void SpringsOf(Layout lay, uint seed, int want)
        {
            // Bounded like the other placers: want springs or want × 200 attempts.
            for (int guard = 0; guard < want * 200 && lay.Springs.Count < want; guard++)
            {
                uint kin = FinalAscentSummitScree.Mix(seed, 9U, (uint)guard);
                // most of the springs sit at a coral head's or garden's foot
                Vector2 vent = FloorPoint(lay, kin);
                // Coral heads and gardens share one index range, corals first.
                int teams = lay.Corals.Count + lay.Gardens.Count;
                if (teams > 0 && FinalAscentSummitScree.Roll(kin, 6) < 0.7f)
                {
                    // With 3 heads and 2 gardens, j = 4 lands on Gardens[1].
                    int j = Mathf.Min(teams - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 7) * teams));
                    FloorSpot host = j < lay.Corals.Count ? lay.Corals[j] : lay.Gardens[j - lay.Corals.Count];
                    // The vent sits between 1.2 and 2.5 u past the host's radius.
                    vent = Beside(host.X, host.Z, kin, host.R + 1.2f, host.R + 2.5f);
                }
                // The 6 u spacing is checked against all springs placed so far, so a crowded host
                // turns later attempts away.
                if (FloorOpen(lay, vent.x, vent.y, 0.5f, 1.8f) && !Spaced(lay.Springs, vent, 6f, 0.5f))
                {
                    // Every spring gets the fixed radius 0.5 and a seed re-mixed with salt 145.
                    lay.Springs.Add(new FloorSpot{X = vent.x, Z = vent.y, R = 0.5f, Seed = FinalAscentSummitScree.Mix(kin, 145U, 0U)});
                }
            }
        }

        /// <summary>
        /// Starfish on the open floor: beside a coral head or garden, on a shore
        /// verge, or anywhere clear.
        /// </summary>
        private static void StarsOf(Layout lay, uint seed, int want)
        {
            // The attempt bound multiplies want by CanyonFromPercent instead of a fixed 200.
            for (int guard = 0; guard < want * CanyonFromPercent && lay.Stars.Count < want; guard++)
            {
                uint kin = FinalAscentSummitScree.Mix(seed, 10U, (uint)guard);
                Vector2 spot = FloorPoint(lay, kin);
                int teams = lay.Corals.Count + lay.Gardens.Count;
                // One roll splits three ways. Below 0.55 a host is used, up to 0.85 a shore verge,
                // and above that the FloorPoint spot stays. With no heads or gardens, rolls below
                // 0.55 fall to the verge branch instead.
                float where = FinalAscentSummitScree.Roll(kin, 6);
                if (teams > 0 && where < 0.55f)
                {
                    // more than half of the stars sit beside a coral head or garden
                    int i = Mathf.Min(teams - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 7) * teams));
                    FloorSpot host = i < lay.Corals.Count ? lay.Corals[i] : lay.Gardens[i - lay.Corals.Count];
                    spot = Beside(host.X, host.Z, kin, host.R + 0.6f, host.R + 3f);
                }
                else if (where < 0.85f && ShoreSide(lay, kin, 9, out Vector2 verge))
                {
                    spot = verge;
                }
                // Only the open-floor test applies here; stars are not spaced from one another.
                if (FloorOpen(lay, spot.x, spot.y, 0.4f, 1.8f))
                {
                    // Look is 0 to 4, clamped like the kelp looks.
                    lay.Stars.Add(new FloorSpot{X = spot.x, Z = spot.y, R = 0.4f, Seed = FinalAscentSummitScree.Mix(kin, 161U, 0U), Look = Mathf.Min(4, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 8) * 5f))});
                }
            }
        }

        /// <summary>
        /// Urchin nests: in half of the tide pools, beside every garden, and now and
        /// then on a coral head, up to the given count.
        /// </summary>
        private static void NestsOf(Layout lay, uint seed, int most)
        {
            // The pools come first, so when most is small they take the budget ahead of gardens
            // and coral heads.
            foreach (int index in lay.Pools)
            {
                Island isle = lay.Islands[index];
                // The roll is keyed by the island index rather than the loop position, so each
                // pool's choice is fixed by the seed and that index.
                if (lay.Nests.Count < most && FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)index, 11U), 1) < 0.5f)
                {
                    // Centred on the pool with 0.6 of its radius. Look 2 marks pool nests, against
                    // 1 for gardens and 0 for coral heads.
                    lay.Nests.Add(new FloorSpot{X = isle.PoolX, Z = isle.PoolZ, R = 0.6f * isle.PoolR, Seed = (uint)index, Look = 2});
                }
            }
            // Every garden gets a nest until the count reaches most, with no roll.
            for (int k = 0; k < lay.Gardens.Count && lay.Nests.Count < most; k++)
            {
                FloorSpot pool = lay.Gardens[k];
                uint kin = FinalAscentSummitScree.Mix(seed, (uint)k, 177U);
                // Range 0 to half the garden radius, so the nest lies near the garden's middle.
                Vector2 spot = Beside(pool.X, pool.Z, kin, 0f, 0.5f * pool.R);
                lay.Nests.Add(new FloorSpot{X = spot.x, Z = spot.y, R = 3f, Seed = kin, Look = 1});
            }
            for (int k = 0; k < lay.Corals.Count && lay.Nests.Count < most; k++)
            {
                FloorSpot team = lay.Corals[k];
                uint kin = FinalAscentSummitScree.Mix(seed, (uint)k, 178U);
                // About three heads in ten get a nest, each decided by its own key.
                if (FinalAscentSummitScree.Roll(kin, 1) < 0.3f)
                {
                    // now and then a nest on a coral head
                    lay.Nests.Add(new FloorSpot{X = team.X, Z = team.Z, R = team.R + 0.5f, Seed = kin, Look = 0});
                }
            }
        }

        /// <summary>
        /// Lost skulls beside floor treasures (none in lagoons or on tops), two per
        /// 100 % at most.
        /// </summary>
        private static void SkullsOf(Layout lay, uint seed)
        {
            // Each treasure is visited once, with no retries. If SizeScale returns 1.25, 2 × 1.25
            // = 2.5 rounds to even as 2.
            for (int want = Mathf.RoundToInt(2f * SizeScale(lay.Percent)), i = 0; i < lay.Treasures.Count && lay.Skulls.Count < want; i++)
            {
                Treasure t = lay.Treasures[i];
                uint kin = FinalAscentSummitScree.Mix(seed, (uint)i, 12U);
                // Non-floor, lagoon and top treasures are skipped, along with the 40 % of others
                // whose roll is 0.6 or more.
                if (!t.Floor || t.Lagoon || t.Top || FinalAscentSummitScree.Roll(kin, 1) >= 0.6f)
                {
                    continue;
                }
                // The skull sits 1.6 to 2.4 u from its treasure.
                Vector2 p = Beside(t.X, t.Z, kin, 1.6f, 2.4f);
                // The mask keeps Look within 0 to 15, folding a product of exactly 16 back to 0.
                lay.Skulls.Add(new FloorSpot{X = p.x, Z = p.y, R = 0.3f, Seed = kin, Look = Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 5) * 16f) & 15});
            }
        }

        /// <summary>
        /// Sunk wreck debris beside the pieces, on low floor: tilted, sunk in and
        /// scaled down, off the treasures and the rest spot.
        /// </summary>
        private static void DebrisOf(Layout lay, uint seed)
        {
            // Without pieces there is no host to index, so no debris is placed at all.
            if (lay.Pieces.Count == 0)
            {
                return;
            }
            // XOR with a fixed constant gives debris its own key stream apart from the other
            // placers.
            uint kin = seed ^ 57008U;
            // Base count is 8 to 15. A roll of 0.5 gives floor(4) = 4, so want = 12.
            int want = 8 + Mathf.Min(7, Mathf.FloorToInt(FinalAscentSummitScree.Roll(kin, 1) * 8f));
            // The self-test holds the result to at most RoundToInt(15 × SizeScale).
            want = Mathf.RoundToInt(want * SizeScale(lay.Percent));
            for (int guard = 0; guard < want * JellyStuckMost && lay.Debris.Count < want; guard++)
            {
                uint seedKin = FinalAscentSummitScree.Mix(kin, 1U, (uint)guard);
                Piece host = lay.Pieces[Mathf.Min(lay.Pieces.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seedKin, 1) * lay.Pieces.Count))];
                // Debris lands 4 to 14 u from a randomly picked piece.
                Vector2 p = Beside(host.X, host.Z, seedKin, 4f, 14f);
                // Since && binds tighter than ||, the rest-spot distance is only tested when Rest
                // is not null.
                if (Height(lay, p.x, p.y) > TopMin || !FloorFree(lay, p.x, p.y, 1f, false) || NearTreasure(lay, p.x, p.y, 3f) || lay.Rest != null && Near(p.x, p.y, lay.Rest.X, lay.Rest.Z, lay.Rest.Reach + 2f))
                {
                    continue;
                }

                // Yaw and lean axis are whole degrees from 0 to 360, with lean 5 to 40, sink 0.3
                // to 0.6 and scale 0.4 to 0.7. Part is clamped into DebrisParts.
                lay.Debris.Add(new Piece{Part = Mathf.Min(DebrisParts.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(seedKin, 5) * DebrisParts.Length)), X = p.x, Z = p.y, Yaw = Mathf.Round(360f * FinalAscentSummitScree.Roll(seedKin, 6)), LeanAxis = Mathf.Round(360f * FinalAscentSummitScree.Roll(seedKin, 7)), Lean = Mathf.Round(Mathf.Lerp(5f, 40f, FinalAscentSummitScree.Roll(seedKin, 8))), Sink = FinalAscentGrow.Round16(Mathf.Lerp(0.3f, 0.6f, FinalAscentSummitScree.Roll(seedKin, 9))), Scale = FinalAscentGrow.Round16(Mathf.Lerp(0.4f, 0.7f, FinalAscentSummitScree.Roll(seedKin, 10))), Island = -1, Role = WreckRole.Sunk});
            }
        }

        /// <summary>
        /// Small scatter on open floor, mostly on shore verges.
        /// </summary>
        private static void ScatterOf(Layout lay, uint seed, int want)
        {
            // A fixed constant again separates this key stream.
            uint kin = seed ^ 23719U;
            // Only want × 20 attempts, a tighter bound than the other placers use.
            for (int guard = 0; guard < want * 20 && lay.Scatter.Count < want; guard++)
            {
                uint seedKin = FinalAscentSummitScree.Mix(kin, 1U, (uint)guard);
                Vector2 spot = FloorPoint(lay, seedKin);
                // About seven attempts in ten try a shore verge first, keeping FloorPoint when
                // none is found.
                if (FinalAscentSummitScree.Roll(seedKin, 8) < 0.7f && ShoreSide(lay, seedKin, 9, out Vector2 verge))
                {
                    spot = verge;
                }
                // The open-floor test gets 5.75 as its last argument, where banks, springs and
                // stars pass 1.8.
                if (!FloorOpen(lay, spot.x, spot.y, 0.3f, 5.75f))
                {
                    continue;
                }

                float nest = FinalAscentSummitScree.Roll(seedKin, 5);
                // Look splits roughly 60 / 25 / 15 % into 0, 1 and 2.
                lay.Scatter.Add(new FloorSpot{X = spot.x, Z = spot.y, R = 0.3f, Seed = FinalAscentSummitScree.Mix(seedKin, 1473U, 0U), Look = nest < 0.6f ? 0 : nest < 0.85f ? 1 : 2});
            }
        }

        /// <summary>
        /// Whether a point is within keep of any treasure.
        /// </summary>
        private static bool NearTreasure(Layout lay, float x, float z, float keep)
        {
            // Linear scan that stops at the first treasure within reach. An empty treasure list
            // gives false.
            foreach (Treasure t in lay.Treasures)
            {
                if (Near(x, z, t.X, t.Z, keep))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The bubble springs' world positions for a chain place with a shore flat,
        /// kept per place while its layout stays the same.
        /// </summary>
        internal static IReadOnlyList<Vector3> SpringSpots(int place)
        {
            // The empty array is new on every call and is not cached.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.ShoreFlatAt(place))
            {
                return new Vector3[0];
            }

            // Instances is only indexed once ShoreFlatAt has accepted the place.
            ChainInstance inst = FinalAscentChain.Instances[place];
            Layout lay = LayoutFor(inst);
            KeyValuePair<Layout, Vector3[]> kept;
            // A hit needs the stored layout to be == the one LayoutFor returns now. Any other
            // layout recomputes and overwrites the entry.
            if (SpringKept.TryGetValue(place, out kept) && kept.Key == lay)
            {
                return kept.Value;
            }

            Vector3[] spots = new Vector3[lay.Springs.Count];
            for (int s = 0; s < spots.Length; s++)
            {
                FloorSpot vent = lay.Springs[s];
                // World position is the instance offset plus the local X, the floor height there,
                // and Z.
                spots[s] = inst.Offset + new Vector3(vent.X, Height(lay, vent.X, vent.Z), vent.Z);
            }
            // The array stored here is the same one returned, and later hits hand back that same
            // array.
            SpringKept[place] = new KeyValuePair<Layout, Vector3[]>(lay, spots);
            return spots;
        }

        /// <summary>Seafloor line for the build log.</summary>
        internal static string FloorSummary(Layout lay)
        {
            // Placeholders 14 to 16 (head count in reefs, reef count, shore reefs) sit inside the
            // coral clause but are passed after the other counts. FindAll builds a new list just
            // to count.
            return string.Format(CultureInfo.InvariantCulture, "sea floor: {0} creek(s), {1} coral heads ({14} in {15} reef(s), {16} at island feet), {2} garden(s), {3} ruin(s), {4} tide pool(s), {5} meadow(s), {6} shell bank(s), {7} kelp forest(s), {8} bubble spring(s), {9} starfish, {10} urchin nest(s), {11} skull(s), {12} debris, {13} scatter", lay.Creeks.Count, lay.Corals.Count, lay.Gardens.Count, lay.Ruins.Count, lay.Pools.Count, lay.Meadows.Count, lay.Banks.Count, lay.Kelp.Count, lay.Springs.Count, lay.Stars.Count, lay.Nests.Count, lay.Skulls.Count, lay.Debris.Count, lay.Scatter.Count, ReefHeadCount(lay), lay.Reefs.Count, lay.Reefs.FindAll(r => r.Shore).Count);
        }

        /// <summary>
        /// The floor's records for the print: creeks, tide pools, every spot list,
        /// debris, coral patches and the reefs, so a layout change shows in the print.
        /// </summary>
        private static void PrintFloor(Layout lay, List<object> parts)
        {
            // Each creek adds two entries, its wave parameters and its width and depth.
            foreach (Creek c in lay.Creeks)
            {
                parts.Add(new Vector3(c.X0, c.Amp, c.Wave));
                parts.Add(new Vector2(c.Half, c.Depth));
            }
            foreach (int index in lay.Pools)
            {
                Island isle = lay.Islands[index];
                parts.Add(new Vector3(isle.PoolX, isle.PoolR, isle.PoolZ));
            }
            // Each list is prefixed with its count, so a record moving from one list to the next
            // still changes the sequence. A record adds X, R, Z and Look, but not its Seed.
            foreach (List<FloorSpot> records in new List<FloorSpot>[]{lay.Corals, lay.Gardens, lay.Ruins, lay.Meadows, lay.Banks, lay.Kelp, lay.Springs, lay.Stars, lay.Nests, lay.Skulls, lay.Scatter})
            {
                parts.Add(records.Count);
                foreach (FloorSpot r in records)
                {
                    parts.Add(new Vector3(r.X, r.R, r.Z));
                    parts.Add(r.Look);
                }
            }
            // A debris piece adds its part, position with yaw, and scale; lean and sink are not
            // printed.
            foreach (Piece p in lay.Debris)
            {
                parts.Add(p.Part);
                parts.Add(new Vector3(p.X, p.Yaw, p.Z));
                parts.Add(p.Scale);
            }

            parts.Add(lay.CoralPatches.Count);
            foreach (CoralPatch patch in lay.CoralPatches)
            {
                // Theme and Colour are cast to float to fit a Vector3.
                parts.Add(new Vector3((float)patch.Theme, patch.Current, (float)patch.Colour));
            }

            // Each head's patch index follows the patch list, so a reassignment shows even when
            // the patches stay the same.
            foreach (FloorSpot team in lay.Corals)
            {
                parts.Add(team.Patch);
            }

            // The reefs, in their creation order.
            parts.Add(lay.Reefs.Count);
            foreach (CoralReef r in lay.Reefs)
            {
                parts.Add(new Vector3(r.X, r.Reach, r.Z));
                // Packs two ints into one; the values stay distinct while Heads is below 4096.
                // FirstHead 3 with 5 heads gives 12293.
                parts.Add(r.FirstHead * 4096 + r.Heads);
                parts.Add(r.Wobble);
                foreach (Vector3 ramp in r.Lobes)
                {
                    parts.Add(ramp);
                }
                // Only the length of Keep is printed, not its entries.
                parts.Add(r.Keep.Length);
            }
            PrintFinds(lay, parts);
        }

        /// <summary>
        /// Self-test: the flat floor's invariants across two sizes: layouts repeat,
        /// solid decor stands on open floor off the luggage with discs apart, tide pools
        /// dip under level rims, creeks dip with banks beside, the budgets hold, and the
        /// decor top grid matches a plain scan.
        /// </summary>
        internal static void FloorSelfTest(Action<string, bool, string> check)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // The flags start true and are ANDed over every case in every layout, so one failure
            // sticks.
            bool solidOnOpen = true, discOK = true, poolsOK = true, creeksOK = true, offLuggage = true, placedStands = true, noRelief = true;
            int coralsSeen = 0, gardensSeen = 0, ruinSeen = 0, poolsSeen = 0, kelpSeen = 0, springsSeen = 0, nestSeen = 0, debrisSeen = 0, meadowSeen = 0, starSeen = 0, bankSeen = 0, scatterSeen = 0, flowerTested = 0, flowerAtIsle = 0, samples = 0, topsDiffer = 0;
            int bladesSeen = 0, mostDense = 0, sparsest = int.MaxValue;
            bool[] kelpLooks = new bool[4];
            bool decorUnder = false;
            int clumpsSeen = 0, kelpDrawMost = 0, decorDrawMost = 0;
            long decorPieces = 0L, kelpTrisMost = 0L;
            float beddedArea = 0f, scale = 0f;
            // bad keeps only the first failure message, through the ?? assignments below.
            string bad = null;

            // The coral kit's own guards.
            FinalAscentCoralKit.KitSelfTest(check);

            CoralTestAcc cols = new CoralTestAcc();

            // Twelve layouts: tests 2, 5, 8 and 11 use 500 %, the other eight use
            // CanyonFromPercent.
            for (uint test = 0U; test < 12U; test++)
            {
                // two sizes: 100 % from the start, 500 % further along
                int percent = test % 3U == 2U ? 500 : CanyonFromPercent;
                float start = percent == CanyonFromPercent ? 0f : FinalAscentGrow.Round16(4f * FinalAscentGrow.FlatWhole);
                // Each test gets its own seed, 987149 + test × 7727, and the last argument is true
                // only for the 500 % size.
                Layout a = LayoutOf(percent, start, 987149U + test * 7727U, percent >= 400);
                // Only the first two layouts are rebuilt to compare prints and coral plans.
                if (test < 2U)
                {
                    // the same inputs give the same layout and the same coral plan
                    Layout other = LayoutOf(percent, start, 987149U + test * 7727U, percent >= 400);
                    check("flat floor p" + percent.ToString(ci) + ": layout repeats", PrintOf(a) == PrintOf(other), PrintOf(a).ToString("x8"));
                    cols.Repeat &= CoralPlanPrint(a) == CoralPlanPrint(other);
                }

                CoralSelfTestOne(a, cols);
                coralsSeen += a.Corals.Count;
                gardensSeen += a.Gardens.Count;
                ruinSeen += a.Ruins.Count;
                poolsSeen += a.Pools.Count;
                kelpSeen += a.Kelp.Count;

                List<KelpClump> built = new List<KelpClump>();
                foreach (FloorSpot bed in a.Kelp)
                {
                    kelpLooks[Mathf.Clamp(bed.Look, 0, 3)] = true;
                    List<KelpClump> clumps = KelpClumpsOf(a, bed);
                    int bladesHere = 0;
                    foreach (KelpClump k in clumps)
                    {
                        bladesHere += KelpClumpBlades[k.Variant];
                        // Set if any clump centre fails the 0.5 u free-floor test, which fails the
                        // kelp check.
                        decorUnder |= !FloorFree(a, k.X, k.Z, 0.5f, false);
                    }

                    built.AddRange(clumps);
                    bladesSeen += bladesHere;
                    clumpsSeen += clumps.Count;
                    beddedArea += 3.14159f * bed.R * bed.R;
                    // A bed of radius 10 with 40 clumps gives 40 / 314.16 × 5 ≈ 0.64, stored as
                    // 64.
                    float beddedDensity = KelpClumps(bed) / (3.14159f * bed.R * bed.R) * 5f;
                    mostDense = Mathf.Max(mostDense, Mathf.RoundToInt(100f * beddedDensity));
                    sparsest = Mathf.Min(sparsest, Mathf.RoundToInt(100f * beddedDensity));
                }

                // The per-camera maxima are kept across layouts, and the piece totals are summed.
                int drawCalls = DecorSeenMost(a, out long pieces);
                decorDrawMost = Mathf.Max(decorDrawMost, drawCalls);
                decorPieces += pieces;
                int drawn = KelpSeenMost(a, built, out long kelpTris);
                kelpDrawMost = Mathf.Max(kelpDrawMost, drawn);
                kelpTrisMost = Math.Max(kelpTrisMost, kelpTris);
                springsSeen += a.Springs.Count;
                nestSeen += a.Nests.Count;
                debrisSeen += a.Debris.Count;
                meadowSeen += a.Meadows.Count;
                starSeen += a.Stars.Count;
                bankSeen += a.Banks.Count;
                scatterSeen += a.Scatter.Count;
                // Summing percent / 100 lets the report divide totals into per-100 % figures.
                scale += percent / 100f;

                // a share of the eye candy and kelp sits at island feet
                foreach (List<FloorSpot> look in new List<FloorSpot>[]{a.Corals, a.Meadows, a.Kelp, a.Stars, a.Scatter})
                {
                    foreach (FloorSpot l in look)
                    {
                        flowerTested++;
                        foreach (Island isle in a.Islands)
                        {
                            // The break counts each spot at most once, however many islands are
                            // near it.
                            if (Near(l.X, l.Z, isle.X, isle.Z, isle.Reach + 8f))
                            {
                                flowerAtIsle++;
                                break;
                            }
                        }
                    }
                }

                // the decor top grid against a plain scan of every top
                for (int m = 0; m < 400; m++)
                {
                    uint kin = FinalAscentSummitScree.Mix(215U, test, (uint)m);
                    float px = Mathf.Lerp(-140f, 140f, FinalAscentSummitScree.Roll(kin, 1));
                    float pz = Mathf.Lerp(BasinFrom, a.BasinEnd, FinalAscentSummitScree.Roll(kin, 2));
                    if (m < a.Corals.Count)
                    {
                        // the first samples on the coral heads
                        px = a.Corals[m].X + a.Corals[m].R * (2f * FinalAscentSummitScree.Roll(kin, 3) - 1f);
                        pz = a.Corals[m].Z + a.Corals[m].R * (2f * FinalAscentSummitScree.Roll(kin, 4) - 1f);
                    }
                    // Negative infinity stands for no top. Each covering shape raises the expected
                    // top: 5.1 for heads and reefs, 4.1 for gardens within R + 1, 4.7 for ruins,
                    // and w for each find top.
                    float expect = float.NegativeInfinity;
                    foreach (FloorSpot team in a.Corals)
                    {
                        expect = Near(px, pz, team.X, team.Z, team.R + 0.5f) ? Mathf.Max(expect, 5.1f) : expect;
                    }
                    foreach (CoralReef reef in a.Reefs)
                    {
                        expect = Near(px, pz, reef.X, reef.Z, reef.Reach) ? Mathf.Max(expect, 5.1f) : expect;
                    }
                    foreach (FloorSpot g in a.Gardens)
                    {
                        expect = Near(px, pz, g.X, g.Z, g.R + 1f) ? Mathf.Max(expect, 4.1f) : expect;
                    }
                    foreach (FloorSpot g in a.Ruins)
                    {
                        expect = Near(px, pz, g.X, g.Z, g.R) ? Mathf.Max(expect, 4.7f) : expect;
                    }
                    foreach (Vector4 s in FindTops(a))
                    {
                        expect = Near(px, pz, s.x, s.y, s.z) ? Mathf.Max(expect, s.w) : expect;
                    }

                    samples++;
                    // The comparison is exact, so the grid must give the same float as the scan.
                    topsDiffer += FloorDecorTop(a, px, pz) == expect ? 0 : 1;
                }

                // Heads, springs, debris, skulls and nests must stay within caps that grow with
                // the size.
                placedStands &= a.Corals.Count <= JungleMost * percent / CanyonFromPercent && a.Springs.Count <= 10f * percent / 100f + 1f && a.Debris.Count <= Mathf.RoundToInt(15f * SizeScale(percent)) && a.Skulls.Count <= Mathf.RoundToInt(2f * SizeScale(percent)) && a.Nests.Count <= 14f * percent / 100f + 1f;
                foreach (List<FloorSpot> layer in new List<FloorSpot>[]{a.Corals, a.Gardens, a.Ruins})
                {
                    foreach (FloorSpot s in layer)
                    {
                        bool onOpen = Height(a, s.X, s.Z) <= 2.3f && Mathf.Abs(s.X) <= 140f;
                        if (!onOpen && solidOnOpen)
                        {
                            bad = bad ?? string.Format(ci, "solid decor at {0:0},{1:0} on {2:0.0}", s.X, s.Z, Height(a, s.X, s.Z) - 0.5f);
                        }

                        solidOnOpen &= onOpen;
                        foreach (Treasure t in a.Treasures)
                        {
                            // The keep-off distance is 6 u plus the decor radius minus PuffPoint.
                            offLuggage &= !Near(s.X, s.Z, t.X, t.Z, 6f + s.R - PuffPoint);
                        }
                    }
                }

                for (int i = 0; i < a.FloorDiscs.Count; i += 1)
                {
                    for (int j = i + 1; j < a.FloorDiscs.Count; j += 1)
                    {
                        Vector3 o = a.FloorDiscs[i], q = a.FloorDiscs[j];
                        // Every pair of discs must be farther apart than the sum of their radii
                        // plus 0.99, unless CaveInReef excuses the pair.
                        discOK &= !Near(o.x, o.y, q.x, q.y, o.z + q.z + 0.99f) || CaveInReef(a, o, q);
                    }
                }

                foreach (int index in a.Pools)
                {
                    Island isle = a.Islands[index];
                    float bottom = Height(a, isle.PoolX, isle.PoolZ), rim = Height(a, isle.PoolX + isle.PoolR * 1.2f, isle.PoolZ), center = PoolWater(isle, 0.1f), water = Height(a, isle.PoolX + center, isle.PoolZ);
                    // The bottom must lie at least 0.65 below the top and the rim at 1.2 × PoolR
                    // within 0.05 of it. The water sample must be 0.09 or more under the top, and
                    // Top − 0.5 must lie strictly inside the tide range.
                    bool okay = bottom <= isle.Top - 0.7f + 0.05f && Mathf.Abs(rim - isle.Top) < 0.05f && water <= isle.Top - 0.09f && isle.Top - 0.5f > TideLow && isle.Top - 0.5f < TideHigh;
                    if (!okay && poolsOK)
                    {
                        bad = bad ?? string.Format(ci, "pool on island {0}: bottom {1:0.00} rim {2:0.00} top {3:0.00}", index, bottom, rim, isle.Top);
                    }

                    poolsOK &= okay;
                }

                foreach (Creek c in a.Creeks)
                {
                    // each creek sampled halfway along the basin: dipped at its
                    // centre, above the floor beside its banks
                    float longitudinal = 0.5f * (BasinFrom + a.BasinEnd), centre = CreekCentre(c, longitudinal), down = CreekAt(c, centre, longitudinal);
                    // Depth at the centre must reach 0.29 of the creek depth, and the floor 3.5 u
                    // past the half-width must be positive.
                    creeksOK &= down <= -0.29f * c.Depth && CreekAt(c, centre + c.Half + 3.5f, longitudinal) > 0f;
                }

                // no relief at the ramp foot or the apron
                foreach (float ground in new float[]{GroundNone, 0f, 60f})
                {
                    // GroundNone, 0 and 60 are each tried, at z 165 and at the basin end.
                    noRelief &= FloorRelief(a, ground, 165f) == 0f && FloorRelief(a, ground, a.BasinEnd) == 0f;
                }
            }

            check("flat floor: solid decor on open floor, off luggage, discs apart", solidOnOpen && offLuggage && discOK && coralsSeen > 0 && gardensSeen > 0 && ruinSeen > 0, bad ?? string.Format(ci, "{0} heads, {1} gardens, {2} ruins", coralsSeen, gardensSeen, ruinSeen));
            // bad is shared with the scan above, so a solid-decor failure also shows in this
            // message.
            check("flat floor: tide pools dip under level rims on flooding islands", poolsOK && poolsSeen > 0, bad ?? poolsSeen + " pools");
            check("flat floor: creeks dip with banks beside, no relief at the ramp foot or apron", creeksOK && noRelief, null);
            check("flat floor: budgets (heads, springs, debris, skulls, nests)", placedStands && kelpSeen > 0 && springsSeen > 0 && nestSeen > 0 && debrisSeen > 0 && meadowSeen > 0, string.Format(ci, "{0} kelp, {1} springs, {2} nests, {3} debris, {4} meadows", kelpSeen, springsSeen, nestSeen, debrisSeen, meadowSeen));
            check("flat floor: eye candy per 100 % (heads, starfish, banks, meadows, kelp, scatter; share at island feet)", starSeen >= StarLeast * scale && bankSeen > 0 && scatterSeen > 0 && flowerAtIsle >= 0.3f * flowerTested, string.Format(ci, "{0:0.0} heads, {1:0.0} starfish, {2:0.0} banks, {3:0.0} meadows, {4:0.0} kelp, {5:0.0} scatter; {6:0}% at island feet", coralsSeen / scale, starSeen / scale, bankSeen / scale, meadowSeen / scale, kelpSeen / scale, scatterSeen / scale, 100f * flowerAtIsle / Mathf.Max(1, flowerTested)));
            // Needs at least 45 forests per 100 %, all four looks, the densest bed at least twice
            // the sparsest, no clump on solid decor, and both budgets. The mean radius is
            // sqrt(area / count / π).
            check("flat floor: tall kelp forests (many, big, dense and sparse, off solid discs, within the per-camera budget)", kelpSeen / scale >= 45f && Array.TrueForAll(kelpLooks, k => k) && mostDense >= 2 * sparsest && !decorUnder && kelpDrawMost <= KelpDrawBudget && kelpTrisMost <= KelpTrisBudget, string.Format(ci, "{0:0.0} forests (mean radius {1:0.0} u), {2:0} clumps and {3:0} blades per 100 %, blades per 100 u2 from {4} to {5}; most seen from one camera {6} draw calls, {7} tris", kelpSeen / scale, Math.Sqrt((double)(beddedArea / Mathf.Max(1, kelpSeen) / 3.14159f)), clumpsSeen / scale, bladesSeen / scale, sparsest, mostDense, kelpDrawMost, kelpTrisMost));
            check("flat floor: small decor within the per-camera budget (seagrass, shells, starfish, scatter, anemones, soft corals)", decorDrawMost <= DecorDrawBudget, string.Format(ci, "~{0:0} pieces per 100 %, most seen from one camera ~{1} draw calls (budget {2})", decorPieces / scale, decorDrawMost, DecorDrawBudget));
            check("flat floor: decor top grid matches the plain scan", topsDiffer == 0, string.Format(ci, "{0} of {1} differ", topsDiffer, samples));
            CoralSelfTestReport(check, cols);
            FindsSelfTest(check);
        }
    }
}
