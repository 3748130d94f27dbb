using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    private static void ReefOf(Layout lay, uint rs, Vector2 c, float rr, bool shore)
    {
        FinalAscentShoreFlat.os state = new FinalAscentShoreFlat.os();
        state.rs = rs;
        state.c = c;
        // Four lobes plus up to two more.
        int islets = 4 + Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(state.rs, 1) * 3f));
        int spin = Mathf.FloorToInt(FinalAscentSummitScree.Roll(state.rs, 2) * 16f) & 15;

        // Lobe zero is the heart, raised. The other lobes go round it.
        Vector3[] lobes = new Vector3[islets + 1];
        lobes[0] = new Vector3(state.c.x, state.c.y, FinalAscentGrow.Round16(0.5f * rr));
        state.reach = lobes[0].z;

        for (int i = 1; i <= islets; i++)
        {
            // & binds looser than + and -, so the whole sum is masked to 0..15, and a negative sum
            // wraps too (-1 & 15 is 15). Example with 4 islets, i=1, spin 15 and jitter -1: 15 + 4
            // - 1 = 18, and 18 & 15 = 2.
            int bearing = spin + 16 * i / islets
                + Mathf.FloorToInt(FinalAscentSummitScree.Roll(state.rs, 10 + i) * 3f) - 1 & 15;
            float off = rr * Mathf.Lerp(0.30f, 0.55f, FinalAscentSummitScree.Roll(state.rs, 20 + i));
            float rise = FinalAscentGrow.Round16(rr * Mathf.Lerp(0.35f, 0.55f,
                FinalAscentSummitScree.Roll(state.rs, 30 + i)));
            lobes[i] = new Vector3(FinalAscentGrow.Round16(state.c.x + DirX[bearing] * off),
                                   FinalAscentGrow.Round16(state.c.y + DirZ[bearing] * off), rise);
            // Reach tracks the farthest lobe edge, its offset plus its rise.
            state.reach = Mathf.Max(state.reach, off + rise);
        }

        // The outline stands a little off the lobes, plus the slack.
        state.reach = FinalAscentGrow.Round16(state.reach * 1.25f + CoralOnBaseSlack);
        FinalAscentShoreFlat.CoralReef reef = new FinalAscentShoreFlat.CoralReef()
        {
            X = state.c.x,
            Z = state.c.y,
            R = rr,
            Shore = shore,
            Lobes = lobes,
            Wobble = FinalAscentSummitScree.Mix(state.rs, 87u, 0u),
            Outline = state.reach,
        };
        reef.Bommies = ReefBommiesOf(reef, state.rs);

        // Several coral patches of different colours, one per lobe, so the
        // reef's corals are grouped.
        int groups = Mathf.Clamp(3 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(state.rs, 3) * 2f)
            + (rr > 20.5f ? 1 : 0), 3, Mathf.Min(6, islets + 1));
        // Own patches are only appended at the end, once the reef is kept. Head Patch indices
        // (firstPatch + best) rely on nothing else being added to CoralPatches in between.
        int firstPatch = lay.CoralPatches.Count;
        int current = Mathf.FloorToInt(FinalAscentSummitScree.Roll(state.rs, 4) * 16f) & 15;

        // Which lobes carry the patches: the heart first, then the others in
        // sorted order.
        List<int> lobeOrder = new List<int>();
        for (int i = 1; i <= islets; i++)
        {
            lobeOrder.Add(i);
        }

        lobeOrder.Sort(state.ddr);
        // The heart is inserted after the sort, so it always carries the first patch whatever the
        // comparer does.
        lobeOrder.Insert(0, 0);

        // Which hues this reef already carries, so the next group can be asked
        // to differ from all of them.
        List<int> usedIndices = new List<int>();

        int firstRingIndex = Mathf.FloorToInt(FinalAscentSummitScree.Roll(state.rs, 5)
            * CoralHueRing.Length);
        List<FinalAscentShoreFlat.CoralPatch> ownPatches = new List<FinalAscentShoreFlat.CoralPatch>();

        for (int g = 0; g < groups; g++)
        {
            uint gs = FinalAscentSummitScree.Mix(state.rs, 67u, (uint)g);
            // as far from every hue already carried here as possible, relaxing
            // the separation step by step
            int ci = -1;

            // At relax 0 the distance test always passes, so any unused candidate the stride
            // reaches is taken. Setting ci back to -1 is what keeps both loops going.
            for (int relax = 3; relax >= 0 && ci < 0; relax--)
            {
                for (int s = 0; s < CoralHueRing.Length && ci < 0; s++)
                {
                    int candidate = (firstRingIndex + s * 4 + g) % CoralHueRing.Length;
                    // A hue already used starts as not clear, and &= can never set it back, so the
                    // search never repeats a hue. Only the fallback below can repeat one.
                    bool clear = !usedIndices.Contains(candidate);

                    foreach (int u in usedIndices)
                    {
                        int sep = Mathf.Abs(candidate - u);
                        // Distance around the ring. With a ring of 12, indices 1 and 11 give sep
                        // 10, and min(10, 2) is 2.
                        clear &= Mathf.Min(sep, CoralHueRing.Length - sep) >= relax;
                    }
                    ci = clear ? candidate : -1;
                }
            }

            // Used only when the stride over the ring reached no unused hue.
            ci = ci < 0 ? (firstRingIndex + g) % CoralHueRing.Length : ci; // nothing clears: fall back
            usedIndices.Add(ci);
            // groups is capped at islets + 1, the length of lobeOrder, so this index stays in
            // range.
            Vector3 t = lobes[lobeOrder[g]];
            ownPatches.Add(new FinalAscentShoreFlat.CoralPatch()
            {
                X = t.x,
                Z = t.y,
                Colour = CoralHueRing[ci],
                Seed = gs,
                Theme = CoralThemeOf(FinalAscentSummitScree.Roll(gs, 1)),
                Current = current,
            });
        }

        // ----- coral heads ------------------------------------------------
        // Heads are scattered over the reef, each held off the others, and
        // take the colour of the patch cluster they fall in.
        int heads = Mathf.Clamp(Mathf.RoundToInt(
            3.14159f * rr * rr * 0.8f / 17f), 8, 90);
        // The count is clamped to 8..90. For example, rr = 10 gives round(314.16 * 0.8 / 17) = 15.
        int firstHead = lay.Corals.Count;

        // The attempt cap is 40 per wanted head. When space runs out, the loop ends with fewer
        // heads.
        for (int n = 0; n < heads * 40 && lay.Corals.Count - firstHead < heads; n++)
        {
            uint hs = FinalAscentSummitScree.Mix(state.rs, 65u, (uint)n);

            // a point in the reef's bounding square; the outline is applied below
            float hx0 = FinalAscentGrow.Round16(state.c.x + reef.Outline * (2f * FinalAscentSummitScree.Roll(hs, 1) - 1f));
            float hz0 = FinalAscentGrow.Round16(state.c.y + reef.Outline * (2f * FinalAscentSummitScree.Roll(hs, 2) - 1f));
            float hr0 = FinalAscentGrow.Round16(Mathf.Lerp(2f, 3.4f,
                FinalAscentSummitScree.Roll(hs, 5)));

            // no head outside the reef or on blocked floor
            if (ReefSigned(reef, hx0, hz0) <= 0f
                || !FloorOpen(lay, hx0, hz0, hr0, 1.8f))
                continue;

            // a coral stands alone: held off every one already down
            bool taken = false;

            // Only this reef's heads are checked. They must stand at least ReefPack times the sum
            // of the two radii apart.
            for (int older = firstHead; older < lay.Corals.Count && !taken; older++)
                taken = Near(hx0, hz0, lay.Corals[older].X,
                    lay.Corals[older].Z, ReefPack * (hr0 + lay.Corals[older].R));

            if (taken)
                continue;

            int best = ReefClusterOf(ownPatches, 0, ownPatches.Count, hx0, hz0);
            float hue = FinalAscentSummitScree.Roll(hs, 6);
            // A hue roll under 0.6 keeps the patch colour. Between 0.6 and 0.8 the neighbour flag
            // is true, and above that it is false.
            int look = hue < 0.6f
                ? ownPatches[best].Colour
                : CoralHueNeighbour(ownPatches[best].Colour, hue < 0.8f);
            lay.Corals.Add(new FinalAscentShoreFlat.FloorSpot() { X = hx0, Z = hz0, R = hr0, Seed = FinalAscentSummitScree.Mix(hs, 66u, 0u), Look = look, Patch = firstPatch + best });
        }

        int heads_ = lay.Corals.Count - firstHead;

        // The belt is recomputed from the heads actually standing.
        float belt_ = state.reach;

        for (int n = firstHead; n < lay.Corals.Count; n++)
        {
            FinalAscentShoreFlat.FloorSpot q = lay.Corals[n];
            float dqx = q.X - state.c.x;
            float dqz = q.Z - state.c.y;
            // The belt starts at the outline, so it never shrinks. Each head pushes it out to its
            // far edge plus a 0.5 margin.
            belt_ = Mathf.Max(belt_, Mathf.Sqrt(dqx * dqx + dqz * dqz) + q.R + 0.4f + 0.1f);
        }

        // Rounding up to a sixteenth never shrinks the belt below what was measured. For example,
        // 10.03 becomes 10.0625.
        belt_ = Mathf.Ceil(belt_ * 16f) / 16f;

        // A reef keeps at least 8 heads. The attempt cap above can leave fewer.
        if (heads_ < 8 || !FloorFree(lay, state.c.x, state.c.y, belt_, false))
        {
            // Only the heads have been written to the layout so far. Patches, the floor disc and
            // the reef itself come later, so removing the heads undoes everything.
            lay.Corals.RemoveRange(firstHead, heads_); // the reef is dropped with its heads
            return;
        }

        // What the reef must keep clear of: the rest spot, treasures, pieces
        // and the keep-off discs.
        state.clear = new List<Vector3>();

        if (lay.Rest != null)
        {
            // The rest spot keeps 6 beyond its own reach. Treasures keep 6, pieces 8, and keep-off
            // discs bring their own third value.
            state.dds(lay.Rest.X, lay.Rest.Z, lay.Rest.Reach + 6f);
        }

        foreach (FinalAscentShoreFlat.Treasure t in lay.Treasures)
        {
            state.dds(t.X, t.Z, 6f);
        }

        foreach (FinalAscentShoreFlat.Piece p in lay.Pieces)
        {
            state.dds(p.X, p.Z, 8f);
        }

        foreach (Vector3 p in lay.KeepOff)
        {
            state.dds(p.x, p.y, p.z);
        }

        lay.CoralPatches.AddRange(ownPatches);
        lay.FloorDiscs.Add(new Vector3(state.c.x, state.c.y, belt_));

        reef.Reach = belt_;
        reef.FirstHead = firstHead;
        reef.Heads = heads_;
        reef.FirstPatch = firstPatch;
        reef.Patches = ownPatches.Count;
        // The clear list is copied into the reef here.
        reef.Keep = state.clear.ToArray();
        lay.Reefs.Add(reef);
    }

    /// <summary>
    /// Where a reef's bommies stand: a count by the reef's area, each well
    /// inside the outline and held off the others.
    /// </summary>
    private static Vector4[] ReefBommiesOf(FinalAscentShoreFlat.CoralReef reef, uint rs)
    {
        // At least 3 bommies. For example, R = 10 gives round(314.16 * 0.62 / 22) = 9.
        int want = Mathf.Max(3, Mathf.RoundToInt(3.14159f * reef.R * reef.R * 0.62f / 22f));
        List<Vector4> bommies = new List<Vector4>();

        // The attempt cap is 30 per wanted bommie, so fewer may be returned.
        for (int n = 0; n < want * 30 && bommies.Count < want; n++)
        {
            uint s = FinalAscentSummitScree.Mix(rs, 45107u, (uint)n);
            // anywhere within the reef's bounding square
            float x = FinalAscentGrow.Round16(reef.X + reef.Outline * (2f * FinalAscentSummitScree.Roll(s, 1) - 1f));
            float z = FinalAscentGrow.Round16(reef.Z + reef.Outline * (2f * FinalAscentSummitScree.Roll(s, 2) - 1f));
            float m = FinalAscentSummitScree.Roll(s, 3);
            float rad = FinalAscentGrow.Round16(Mathf.Lerp(1.6f, ReliefBommieMax, m));
            float strength = Mathf.Lerp(0.9f, 2.6f,
                Mathf.Clamp01(0.6f * m + 0.4f * FinalAscentSummitScree.Roll(s, 4)));

            // The centre must lie at least 2.5 + rad/2 inside the outline.
            if (ReefSigned(reef, x, z) < 2.5f + 0.5f * rad)
                continue;

            // held off the others' footprints
            bool taken = true;
            foreach (Vector4 b in bommies)
            {
                taken &= !Near(x, z, b.x, b.y, 0.8f * (rad + b.z));
            }

            if (taken)
            {
                bommies.Add(new Vector4(x, z, rad, strength));
            }
        }

        return bommies.ToArray();
    }

    /// <summary>How much of a lift the bommies' mounds give at a point.</summary>
    private static float ReefBommie(FinalAscentShoreFlat.CoralReef reef, float x, float z)
    {
        float lift = 0f;

        if (reef.Bommies == null)
            return lift;

        for (int n = 0; n < reef.Bommies.Length; n++)
        {
            Vector4 b = reef.Bommies[n];
            float dx = x - b.x;
            float dz = z - b.y;
            float fade = 1.3f * b.z;

            // A cheap box reject at 1.3 times the radius. It holds the wobbled edge while the
            // noise term stays within ±1.2.
            if (Mathf.Abs(dx) >= fade || Mathf.Abs(dz) >= fade)
                continue;

            // the wobbled distance, so a mound is not a plain circle
            float w = 1f + 0.25f * FinalAscentExitLip.Signed(x / 2.5f + n, z / 2.5f - n,
                reef.Wobble ^ 0xB0D1u);
            float d = Mathf.Sqrt(dx * dx + dz * dz) / (b.z * w);

            if (d >= 1f)
                continue;

            float l = FinalAscentExitLip.Smooth(1.6f * (1f - d));
            // the lift is stepped up the mound, so the bed meets the bommie
            // in terraces rather than one uniform ramp
            float steps = l * 3f;
            float t = Mathf.Floor(steps);
            // Blends 55% of the way toward the three-step terrace.
            l = Mathf.Lerp(l, (t + FinalAscentExitLip.Smooth(FinalAscentExitLip.Smooth(steps - t))) / 3f, 0.55f);
            // The mounds take the maximum, so overlapping mounds do not add up. b.w is the
            // bommie's strength.
            lift = Mathf.Max(lift, b.w * l);
        }

        return lift;
    }

    /// <summary>
    /// A shallow ridge winding through a reef's bed, whose height varies along
    /// the reef.
    /// </summary>
    private static float ReefRidge(FinalAscentShoreFlat.CoralReef reef, float x, float z)
    {
        float w = 2.5f * FinalAscentExitLip.Signed(x / 9f, z / 9f,
            reef.Wobble ^ 45266u);
        float sinuous = FinalAscentExitLip.Signed(x / 6.5f + w, z / 6.5f - w, reef.Wobble ^ 45267u);
        // The ridge is 1 on the noise's zero line and 0 once the magnitude reaches 0.55.
        float ridge = Mathf.Clamp01(1f - Mathf.Abs(sinuous) / 0.55f);
        // the ridge's height varies along it: some stretches barely climb
        float varied = FinalAscentExitLip.Smooth(0.5f + 0.9f * FinalAscentExitLip.Signed(x / 13f, z / 13f, reef.Wobble ^ 45268u));
        // The top is 0.95. A stretch with varied at 0 still keeps a quarter of the height.
        return 0.95f * ridge * ridge * (0.25f + 0.75f * varied);
    }

    /// <summary>
    /// A wide, shallow meandering gully across the reef bed.
    /// </summary>
    private static float ReefGully(FinalAscentShoreFlat.CoralReef reef, float x, float z)
    {
        float w = 3f * FinalAscentExitLip.Signed(z / 8f, x / 8f, reef.Wobble ^ 45269u);
        float sinuous = FinalAscentExitLip.Signed(x / 10f + w / 10f * 2f, z / 10f - w / 10f * 2f, reef.Wobble ^ 45270u);
        float d = Mathf.Abs(sinuous) / ReliefGullyWidth;
        return 1f - FinalAscentExitLip.Smooth(d);
    }

    /// <summary>
    /// A narrow crack per reef, wobbling on its own frequency so it never
    /// repeats the gully.
    /// </summary>
    private static float ReefCrack(FinalAscentShoreFlat.CoralReef reef, float x, float z)
    {
        float w = 1.2f * FinalAscentExitLip.Signed(x / 3f, z / 3f, reef.Wobble ^ 45271u);
        float sinuous = FinalAscentExitLip.Signed(x / 4.2f + w, z / 4.2f - w, reef.Wobble ^ 45272u);
        float d = Mathf.Abs(sinuous) / 0.1f;
        return 1f - FinalAscentExitLip.Smooth(d);
    }

    /// <summary>
    /// The patch among <paramref name="count"/> patches from <paramref name="first"/>
    /// whose centre is nearest the point, with a seeded jitter added to each
    /// distance; the first patch when there are none.
    /// </summary>
    internal static int ReefClusterOf(List<FinalAscentShoreFlat.CoralPatch> patches,
        int first, int count, float x, float z)
    {
        int f = first;
        float best = float.PositiveInfinity;

        // The range is also bounded by the list. An empty range returns first, which is why
        // callers check the count.
        for (int n = first; n < first + count && n < patches.Count; n++)
        {
            float dx = x - patches[n].X;
            float dz = z - patches[n].Z;
            // A jitter of up to 4 noise units per patch wobbles the borders between clusters. On
            // ties the earlier patch wins.
            float d = Mathf.Sqrt(dx * dx + dz * dz)
                + 4f * FinalAscentExitLip.Signed(x / 11f, z / 11f,
                    patches[n].Seed);

            if (d < best)
            {
                best = d;
                f = n;
            }
        }

        return f;
    }

    /// <summary>
    /// The look the reef bed wears at (x, z), from the patch cluster nearest the
    /// point: bare (-1), the patch's own colour, or a neighbouring hue.
    /// </summary>
    internal static int ReefBedLook(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.CoralReef reef,
        float x, float z)
    {
        if (reef.Patches <= 0)
            return -1;

        FinalAscentShoreFlat.CoralPatch owner = lay.CoralPatches[ReefClusterOf(
            lay.CoralPatches, reef.FirstPatch, reef.Patches, x, z)];

        // three bed tones by field value: bare shell, a neighbouring hue, or
        // the patch's own colour
        float field = FinalAscentExitLip.Signed(x / 3.5f, z / 3.5f,
            owner.Seed ^ 48860u);

        // Below BedPatchBare the bed is bare, above 0.3 it takes a neighbour hue, and in between
        // it keeps the own colour.
        if (field < BedPatchBare)
            return -1; // bare coral shell shows

        if (field > 0.3f)
            return CoralHueNeighbour(owner.Colour,
                FinalAscentExitLip.Signed(z / 7f, x / 7f, owner.Seed) < 0f);

        return owner.Colour;
    }

    /// <summary>
    /// A reef's bed grid: the precomputed one when the beds were built ahead,
    /// otherwise built now.
    /// </summary>
    internal static FinalAscentShoreFlat.BedGrid ReefBedGrid(FinalAscentShoreFlat.Layout lay, int k)
    {
        // BedsAhead is indexed by reef, so it must have been built from this same Reefs list in
        // the same order.
        if (lay.BedsAhead != null)
            return lay.BedsAhead[k].Grid;

        return ReefBedGridOf(lay, k);
    }

    /// <summary>
    /// Every reef's bed, computed once per world: its grid, and per chunk of
    /// <paramref name="cell"/> metres its quads and near and far surfaces.
    /// </summary>
    internal static FinalAscentShoreFlat.BedAhead[] ReefBedsOf(FinalAscentShoreFlat.Layout lay, float cell)
    {
        FinalAscentShoreFlat.BedAhead[] all = new FinalAscentShoreFlat.BedAhead[lay.Reefs.Count];

        // reefs are independent, each written to its own slot
        System.Threading.Tasks.Parallel.For(0, all.Length, k =>
        {
            FinalAscentShoreFlat.BedAhead built = new FinalAscentShoreFlat.BedAhead();
            built.Grid = ReefBedGridOf(lay, k);
            FinalAscentShoreFlat.BedGrid g = built.Grid;
            int mxb = g.I0 + g.W - 1;
            int mzb = g.J0 + g.D - 1;

            // The chunk indices cover every grid column. For example, cell 16 and I0 = -13 give
            // -1.
            int cx0 = Mathf.FloorToInt(g.I0 * 1f / cell);
            int cx1 = Mathf.FloorToInt(mxb * 1f / cell);
            int cz0 = Mathf.FloorToInt(g.J0 * 1f / cell);
            int cz1 = Mathf.FloorToInt(mzb * 1f / cell);

            for (int ox = cx0; ox <= cx1; ox++)
            {
                for (int oz = cz0; oz <= cz1; oz++)
                {
                    FinalAscentShoreFlat.BedChunkAhead ch = new FinalAscentShoreFlat.BedChunkAhead();

                    // Chunk spans are grid-local and clamped to the grid. Neighbouring chunks
                    // share their boundary line (one chunk's A1 is the next one's A0), but quads
                    // run from a0 up to a1 - 1, so each quad falls in exactly one chunk.
                    ch.A0 = Mathf.Max(0, Mathf.RoundToInt(ox * cell / 1f) - g.I0);
                    ch.A1 = Mathf.Min(g.W - 1, Mathf.RoundToInt((ox + 1) * cell / 1f) - g.I0);
                    ch.B0 = Mathf.Max(0, Mathf.RoundToInt(oz * cell / 1f) - g.J0);
                    ch.B1 = Mathf.Min(g.D - 1, Mathf.RoundToInt((oz + 1) * cell / 1f) - g.J0);
                    ch.Near = new BedLookSet();
                    ch.Far = new BedLookSet();
                    ch.Quads = ReefBedQuadsOf(lay, k, g, ch.A0, ch.A1, ch.B0, ch.B1);

                    if (ch.Quads.Count > 0)
                    {
                        // Near is built at factor 3 and Far at factor 1, and only for chunks that
                        // own quads.
                        ReefBedSurfaceOf(lay, lay.Reefs[k], g, ch.Quads, ch.Near, 3);
                        ReefBedSurfaceOf(lay, lay.Reefs[k], g, ch.Quads, ch.Far, 1);
                    }

                    built.Chunks.Add(ch);
                }
            }

            all[k] = built;
        });

        return all;
    }

    /// <summary>
    /// The precomputed chunk of this grid matching the given quad list, or,
    /// without one, the given span; null when none matches.
    /// </summary>
    private static FinalAscentShoreFlat.BedChunkAhead BedChunkOf(Layout lay, BedGrid g,
        int a0, int a1, int b0, int b1, List<Vector2Int> quads)
    {
        foreach (FinalAscentShoreFlat.BedAhead built in lay.BedsAhead
            ?? new FinalAscentShoreFlat.BedAhead[0])
        {
            // A grid built on demand is never the precomputed instance, so it never matches and
            // the caller builds it instead.
            if (!ReferenceEquals(built.Grid, g))
                continue;

            foreach (FinalAscentShoreFlat.BedChunkAhead ch in built.Chunks)
            {
                // a quad list is matched by reference, a span by its bounds
                if (quads != null ? ReferenceEquals(ch.Quads, quads)
                    : ch.A0 == a0 && ch.A1 == a1 && ch.B0 == b0 && ch.B1 == b1)
                {
                    return ch;
                }
            }
        }

        return null;
    }

    /// <summary>One reef's bed grid, one metre per cell, over its outline plus
    /// a margin.</summary>
    private static FinalAscentShoreFlat.BedGrid ReefBedGridOf(FinalAscentShoreFlat.Layout lay, int k)
    {
        const float cell = 1f;
        FinalAscentShoreFlat.CoralReef reef = lay.Reefs[k];

        BedGrid g = new FinalAscentShoreFlat.BedGrid()
        {
            I0 = Mathf.FloorToInt((reef.X - reef.Outline) / cell) - 1,
            J0 = Mathf.FloorToInt((reef.Z - reef.Outline) / cell) - 1,
        };
        g.W = Mathf.CeilToInt((reef.X + reef.Outline) / cell) + 1 - g.I0 + 1;
        g.D = Mathf.CeilToInt((reef.Z + reef.Outline) / cell) + 1 - g.J0 + 1;
        g.Y = new float[g.W, g.D];
        g.Rise = new float[g.W, g.D];
        g.On = new bool[g.W, g.D];
        g.Raised = new bool[g.W, g.D];
        g.Lifted = new bool[g.W, g.D];

        const float LiftAbove = 2.8f;

        for (int i = 0; i < g.W; i++)
        for (int n = 0; n < g.D; n++)
        {
            float x = (g.I0 + i) * cell;
            float z = (g.J0 + n) * cell;
            float bedHeight = Height(lay, x, z);
            float rise = ReefBed(lay, x, z, bedHeight);
            // the field's mesh height, plus the reef's own rise
            g.Y[i, n] = FieldMesh(lay, x, z) + rise - 0.12f
                * (1f - Mathf.Clamp01(rise / 0.15f));
            g.Rise[i, n] = rise;
            g.On[i, n] = rise > 0f;

            // cells on high ground are not part of the bed's surface
            g.Raised[i, n] = bedHeight >= LiftAbove;
            g.Lifted[i, n] = bedHeight > 2.3f;
        }

        return g;
    }

    /// <summary>
    /// The bed quads owned by reef <paramref name="k"/>: a quad belongs to the
    /// reef with the largest signed distance at its centre.
    /// </summary>
    internal static List<Vector2Int> ReefBedQuads(FinalAscentShoreFlat.Layout lay, int k,
        FinalAscentShoreFlat.BedGrid g, int a0, int a1, int b0, int b1)
    {
        // an exact hit serves the precomputed chunk's quads; otherwise they
        // are computed now
        FinalAscentShoreFlat.BedChunkAhead cached = BedChunkOf(lay, g, a0, a1, b0, b1, null);

        return cached != null ? cached.Quads : ReefBedQuadsOf(lay, k, g, a0, a1, b0, b1);
    }

    private static List<Vector2Int> ReefBedQuadsOf(FinalAscentShoreFlat.Layout lay, int k,
        FinalAscentShoreFlat.BedGrid g, int a0, int a1, int b0, int b1)
    {
        List<Vector2Int> quads = new List<Vector2Int>();
        const float cell = 1f; // one metre, the unit of a BedGrid (`ReefBedGridOf`)

        // i < a1 and n < b1 keep the i + 1 and n + 1 corners inside the grid.
        for (int i = a0; i < a1; i++)
        {
            for (int n = b0; n < b1; n++)
            {
                // a quad needs at least one corner on the reef's rise
                if (!g.On[i, n] && !g.On[i + 1, n] && !g.On[i, n + 1] && !g.On[i + 1, n + 1])
                    continue;

                // a quad with any raised corner is left out of the bed's surface
                if (g.Raised[i, n] || g.Raised[i + 1, n]
                    || g.Raised[i, n + 1] || g.Raised[i + 1, n + 1])
                {
                    continue;
                }

                float wcx = (g.I0 + i + 0.5f) * cell;
                float wcz = (g.J0 + n + 0.5f) * cell;

                int win = -1;
                float wbest = float.NegativeInfinity;

                // The strict > gives ties to the lower reef index, so overlapping reefs never both
                // own a quad.
                for (int m = 0; m < lay.Reefs.Count; m++)
                {
                    float dist = ReefSigned(lay.Reefs[m], wcx, wcz);

                    if (dist > wbest)
                    {
                        wbest = dist;
                        win = m;
                    }
                }

                if (win == k)
                    quads.Add(new Vector2Int(i, n));
            }
        }

        return quads;
    }

    /// <summary>
    /// The reef grid's refined field, built once per factor: heights and
    /// lighting per refined sample.
    /// </summary>
    private static void ReefBedField(FinalAscentShoreFlat.CoralReef reef, FinalAscentShoreFlat.BedGrid g, int f)
    {
        // stored on the grid, so it is built only once per factor
        if (g.FieldY.ContainsKey(f))
            return;

        // The refined grid has f samples per metre and shares the corner samples. For example, W =
        // 15 and f = 3 give 43.
        int nx = (g.W - 1) * f + 1;
        int nz = (g.D - 1) * f + 1;
        float[,] fy = new float[nx, nz];
        float[,] fl = new float[nx, nz];

        // The arrays are stored before filling, and the check above only tests the key.
        g.FieldY[f] = fy;
        g.FieldLit[f] = fl;

        float impressSpan = 0.23f;

        for (int i = 0; i < nx; i++)
        {
            // the corners bracketing this sample, at unit scale
            int i0 = Mathf.Min(i / f, g.W - 2);
            float ax = (float)(i - i0 * f) / (float)f;

            for (int n = 0; n < nz; n++)
            {
                int j0 = Mathf.Min(n / f, g.D - 2);
                float az = (float)(n - j0 * f) / (float)f;

                // the height on the cell's two triangles, split on the diagonal
                float y00 = g.Y[i0, j0];
                float y10 = g.Y[i0 + 1, j0];
                float y01 = g.Y[i0, j0 + 1];
                float y11 = g.Y[i0 + 1, j0 + 1];
                // The cell is split on its (0,0)-(1,1) diagonal. Both branches agree on that
                // diagonal, and both give y11 at ax = az = 1.
                float bilinear = az >= ax
                    ? y00 + (y11 - y01) * ax + (y01 - y00) * az
                    : y00 + (y10 - y00) * ax + (y11 - y10) * az;

                float bedness = Mathf.Lerp(
                    Mathf.Lerp(g.Rise[i0, j0], g.Rise[i0 + 1, j0], ax),
                    Mathf.Lerp(g.Rise[i0, j0 + 1], g.Rise[i0 + 1, j0 + 1], ax),
                    az);
                float warm = Mathf.Clamp01(bedness / BedRise);
                float wx = (g.I0 + i0 + ax) * 1f;
                float wz = (g.J0 + j0 + az) * 1f;
                // small lumps, so the bed reads as nodules, not as a wash
                float nodule = ReefBedNodule(reef, wx, wz);
                float warmth = warm * (0.04f * (1f + FinalAscentExitLip.Signed(wx / 1.2f, wz / 1.2f, reef.Wobble ^ 45233u))
                    + CanyonWarmRate * (1f + FinalAscentExitLip.Signed(wx / 3f, wz / 3f, reef.Wobble ^ 45234u))
                    + nodule);
                fy[i, n] = bilinear + warmth;

                // lighting: a seeded per-sample variation, darker where the
                // relief is low
                uint hs = FinalAscentSummitScree.Mix(reef.Wobble ^ 36983u,
                    (uint)(g.I0 * f + i), (uint)(g.J0 * f + n));
                float weak = FinalAscentSummitScree.Roll(hs, 1) < 0.18f ? 0.76f
                    : Mathf.Lerp(0.92f, 1.0f, FinalAscentSummitScree.Roll(hs, 2));
                fl[i, n] = Mathf.Lerp(0.8f, 1f,
                    0.5f * (1f + FinalAscentExitLip.Signed(wx / 1.3f, wz / 1.3f, reef.Wobble ^ 12407u)))
                    * weak
                    * Mathf.Lerp(BedHollow, 1f, warm > 0f ? warmth / (warm * impressSpan) : 1f)
                    * Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(bedness / 0.9f));
                // a nodule brightens the sample
                fl[i, n] = Mathf.Lerp(fl[i, n], 1f, 0.5f * nodule / 0.08f);
            }
        }
    }

    /// <summary>
    /// Nodules on the bed: up to two soft bumps per metre cell, each a
    /// quadratic falloff inside its radius; the strongest one at the point.
    /// </summary>
    private static float ReefBedNodule(FinalAscentShoreFlat.CoralReef reef, float x, float z)
    {
        int cx = Mathf.FloorToInt(x / 1f);
        int cz = Mathf.FloorToInt(z / 1f);
        float strength = 0f;

        // A bump centre lies 0.1 to 0.9 into its cell and its radius is at most 0.34, so only the
        // 3x3 cells around the point can reach it.
        for (int i = cx - 1; i <= cx + 1; i++)
        for (int n = cz - 1; n <= cz + 1; n++)
        {
            uint s = FinalAscentSummitScree.Mix(reef.Wobble ^ 16593u,
                (uint)i, (uint)n);

            for (int k = 0; k < 2; k++)
            {
                // The first bump appears on a roll under 0.7, the second on a roll under 0.35.
                if (FinalAscentSummitScree.Roll(s, 1 + k) >= (k == 0 ? 0.7f : 0.35f))
                    continue;

                float sx = (i + 0.1f + 0.8f * FinalAscentSummitScree.Roll(s, 3 + 2 * k)) * 1f;
                float sz = (n + 0.1f + 0.8f * FinalAscentSummitScree.Roll(s, 4 + 2 * k)) * 1f;
                float rad = Mathf.Lerp(0.18f, 0.34f, FinalAscentSummitScree.Roll(s, 7 + k));
                float ddx = x - sx;
                float ddz = z - sz;
                float dq = (ddx * ddx + ddz * ddz) / (rad * rad);

                if (dq >= 1f)
                    continue;

                // Quadratic falloff: 1 at the centre and 0 at the radius, scaled to at most 0.08.
                float t = (1f - dq) * (1f - dq);
                strength = Mathf.Max(strength, 0.08f
                    * Mathf.Lerp(0.5f, 1f, FinalAscentSummitScree.Roll(s, 9 + k)) * t);
            }
        }

        return strength;
    }

    /// <summary>
    /// One chunk of a reef's bed surface, added to <paramref name="into"/>:
    /// copied from the precomputed chunk for these quads when there is one,
    /// otherwise built now.
    /// </summary>
    internal static void ReefBedSurface(FinalAscentShoreFlat.Layout lay, FinalAscentShoreFlat.CoralReef reef,
        BedGrid g, List<Vector2Int> quads, BedLookSet into, int f = 3)
    {
        // Only factors 3 (Near) and 1 (Far) are precomputed. Any other factor is always built now.
        FinalAscentShoreFlat.BedChunkAhead cached = (f == 3 || f == 1)
            ? BedChunkOf(lay, g, 0, 0, 0, 0, quads) : null;

        if (cached == null)
        {
            ReefBedSurfaceOf(lay, reef, g, quads, into, f);
            return;
        }

        FinalAscentShoreFlat.BedLookSet src = f == 1 ? cached.Far : cached.Near;
        into.V.AddRange(src.V);
        into.N.AddRange(src.N);
        into.C.AddRange(src.C);
        into.Tris.AddRange(src.Tris);
        into.Looks.AddRange(src.Looks);
        into.Splits += src.Splits;
    }
}
