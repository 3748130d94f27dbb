/*
 * Scatters seeded growths over a built canyon: wall growths found by probing near each jut,
 * curtains hung under ledges, a jittered floor grid, coral crowns and side growths on each pillar,
 * and bones and debris around the whale and hull. Each placement draws its rolls from Mix of a
 * canyon or landmark seed with a fixed salt and the loop counters. Candidates pass rejection
 * filters for keep zones, ropes, ledges, landmarks and spires, then go to AddGrowth directly or
 * through GrowOne, which sets size and shape by kind. GrowthSnap must run afterwards with a built
 * GrowthGround; it moves each unattached growth onto the real surface, drops bad fits and replaces
 * g.Items.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Canyon life: wall growths on the juts, curtains hung from ledges, floor
/// scatter, pillar crowns and the bones and debris around the landmarks.
/// Every placement is decided from seeded rolls in column space and only
/// <c>GrowthSnap</c> maps it onto the rock that was actually built.
/// </summary>
internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Walks a grid over each jut: x spans 80% of the half-width on each side and reach spans 20%
    /// to 90% of the jut's reach, both in 3.6-unit steps.
    /// </summary>
    private static void GrowJuts(Canyon c, CanyonProbe p, GrowthKeep keep, CanyonGrowth g)
    {
        for (int jutIndex = 0; jutIndex < c.Juts.Count; jutIndex++)
        {
            CanyonJut jut = c.Juts[jutIndex];
            // The salt plus the jut index give each jut its own seed, so jut rolls do not repeat
            // from jut to jut.
            uint jutSeed = FinalAscentSummitScree.Mix(c.Seed, 27159u, (uint)jutIndex);
            // The cell counter is not reset per x column, so it numbers every cell of the jut and
            // keys a distinct roll for each.
            int cell = 0;
            for (float x = jut.X - 0.8f * jut.Half; x < jut.X + 0.8f * jut.Half; x += 3.6f)
            {
                for (float reach = 0.2f * jut.Reach; reach < 0.9f * jut.Reach; reach += 3.6f, cell++)
                {
                    uint roll = FinalAscentSummitScree.Mix(jutSeed, (uint)cell, 0u);
                    // Jitter is scaled by 2.88, which is 0.8 of the 3.6 grid step.
                    float px = x + 2.8799999f * FinalAscentSummitScree.Roll(roll, 1);
                    // Thins the grid. With a fade of 1, only rolls up to 0.76 survive; a smaller
                    // fade thins it further.
                    if (FinalAscentSummitScree.Roll(roll, 3) > 0.76f * GrowthFadeAt(px))
                        continue;

                    CanyonFaceAt(c, jut.Wall, px, jut.Top, out Vector3 face, out Vector3 outward);
                    Vector3 probe = face + outward * (jut.Base + reach + 2.8799999f * FinalAscentSummitScree.Roll(roll, 2));

                    // Coarse scan from one unit above the jut's top downward in 0.5 steps. On the
                    // first solid sample, lo takes that y and hi keeps the last empty one, which
                    // brackets the surface within 0.5. Because lo is also the loop bound, the loop
                    // ends at the hit.
                    float hi = jut.Top + jut.High + 1f;
                    float lo = jut.Top - 0.5f * jut.Low;
                    bool hit = false;
                    for (float y = hi; y > lo && !hit; y -= 0.5f)
                    {
                        hit = CanyonSolid(p, probe.x, y, probe.z) > 0f;
                        lo = hit ? y : lo;
                        hi = hit ? hi : y;
                    }
                    if (!hit)
                        continue;

                    // Seven bisection steps shrink the 0.5 bracket to 0.5/128, about 0.004,
                    // keeping lo solid and hi empty.
                    for (int step = 0; step < 7; step++)
                    {
                        float mid = 0.5f * (hi + lo);
                        if (CanyonSolid(p, probe.x, mid, probe.z) > 0f)
                            lo = mid;
                        else
                            hi = mid;
                    }

                    Vector3 at = new Vector3(probe.x, 0.5f * (hi + lo), probe.z);
                    Vector3 normal = GrowthNormal(p, at);
                    // Rejects faces tilted more than about 57 degrees from up, seats, ledges, rope
                    // and bell zones, keep mouths and spires.
                    if (normal.y < 0.55f
                        || CanyonOnJutSeat(c, at, 4f)
                        || GrowthOnLedge(c, at, 0.6f)
                        || !GrowthOffRopes(c, at)
                        || GrowthInBell(c, at)
                        || NearAny(keep.Mouths, at)
                        || GrowthOnSpire(c, at))
                        continue;

                    // Depth is 0 at the lip and 1 at the floor bottom, clamped. For example, LipY
                    // 100, FloorBottom 20 and at.y 60 give 0.5.
                    float deep = Mathf.Clamp01((c.LipY - at.y) / (c.LipY - c.FloorBottom));
                    // Passing -1 as the attachment leaves the growth free, so GrowthSnap will move
                    // it onto the built rock.
                    GrowOne(c, g, WallKind(c, at, deep, FinalAscentSummitScree.Roll(roll, 4)), at, normal, deep, roll, true, -1);
                }
            }
        }
    }

    /// <summary>
    /// Each Vector4 is a sphere with its centre in xyz and its radius in w. A point exactly on the
    /// surface counts as outside.
    /// </summary>
    private static bool NearAny(List<Vector4> list, Vector3 q)
    {
        foreach (Vector4 sphere in list)
        {
            Vector3 delta = new Vector3(q.x - sphere.x, q.y - sphere.y, q.z - sphere.z);
            if (delta.sqrMagnitude < sphere.w * sphere.w)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Plan-view counterpart of NearAny: only x and z are tested against a disc of radius w.
    /// </summary>
    private static bool NearAnyPlan(List<Vector4> list, Vector3 q)
    {
        foreach (Vector4 disc in list)
        {
            if (Near(q.x, q.z, disc.x, disc.z, disc.w))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Weighted pick among six kinds. Each weight is scaled by its own noise patch over wall x and
    /// y with a distinct salt. Crust is favoured near the lip, fan peaks at depth 0.45, pale coral
    /// ramps in past 0.45 and glow grows with depth squared. The roll times the weight total is
    /// reduced by each weight in order; the first to go negative wins. For example, crust 0.2,
    /// sponge 0.2 and total 1 with roll 0.3 leave 0.1 after crust and go negative at sponge.
    /// </summary>
    private static GrowthKind WallKind(Canyon c, Vector3 at, float deep, float roll)
    {
        float Patch(uint salt)
        {
            return 0.35f + 1.3f * FinalAscentSummitScree.Noise(at.x / 13f, at.y / 11f, c.Seed ^ salt);
        }

        float crust = (0.08f + 0.34f * (1f - deep)) * Patch(193u);
        float sponge = 0.2f * Patch(194u);
        float anemone = 0.15f * Patch(195u);
        float fan = Mathf.Max(0f, 0.07f * (1f - Mathf.Abs(deep - 0.45f) * 1.6f) * Patch(196u));
        float paleCoral = JellyBellMin * FinalAscentExitLip.Smooth((deep - 0.45f) / 0.3f) * Patch(197u);
        float glow = (JellySwirlMin + JellyBellMax * deep * deep) * Patch(198u);

        float pick = roll * (crust + sponge + anemone + fan + paleCoral + glow);
        pick -= crust;
        if (pick < 0f)
            return GrowthKind.Crust;
        pick -= sponge;
        if (pick < 0f)
            return GrowthKind.Sponge;
        pick -= anemone;
        if (pick < 0f)
            return GrowthKind.Anemone;
        pick -= fan;
        if (pick < 0f)
            return GrowthKind.Fan;
        pick -= paleCoral;
        if (pick < 0f)
            return GrowthKind.PaleCoral;
        // Glow is the fallback, which also covers a roll whose scaled pick consumes every earlier
        // weight.
        return GrowthKind.Glow;
    }

    /// <summary>
    /// Roll slots 5, 6 and 7 set size, shape and turn. The turn roll also chooses the variant, so
    /// heading and variant come from the same roll. Kinds not listed add nothing.
    /// </summary>
    private static void GrowOne(Canyon c, CanyonGrowth g, GrowthKind kind, Vector3 at, Vector3 n, float deep, uint r, bool wall, int on)
    {
        float sizeRoll = FinalAscentSummitScree.Roll(r, 5);
        float shapeRoll = FinalAscentSummitScree.Roll(r, 6);
        float turnRoll = FinalAscentSummitScree.Roll(r, 7);
        switch (kind)
        {
            case GrowthKind.Sponge:
            {
                // The up vector tilts the surface normal toward world up by an amount set per
                // kind, so wall growths lean upward rather than jutting straight out.
                Vector3 up = (n + Vector3.up * 0.7f).normalized;
                float size = Mathf.Lerp(0.8f, 1.6f, sizeRoll);
                int shape = shapeRoll < 0.45f ? 0 : shapeRoll < 0.75f ? 1 : 2;
                // Min caps the variant at 2, so a turn roll of exactly 1 cannot index past the
                // last one.
                AddGrowth(g, kind, at, n, up, Heading(turnRoll), size, shape, Mathf.Min(2, (int)(turnRoll * 3f)), wall, 0.12f * size, on);
                return;
            }
            case GrowthKind.Fan:
            {
                Vector3 up = (n + Vector3.up * 0.9f).normalized;
                int variants = FinalAscentCoralKit.VariantsOf[(int)CoralKind.Fan];
                // Clamping to variants - 1 keeps the kit index in range when the roll reaches 1.
                int variant = Mathf.Min(variants - 1, (int)(turnRoll * variants));
                // Fans face along the canyon flow direction rather than a random heading.
                AddGrowth(g, kind, at, n, up, new Vector3(c.FlowDir, 0f, 0f), Mathf.Lerp(1.4f, 2.6f, sizeRoll), shapeRoll < 0.55f ? 3 : 4, KitCode(CoralKind.Fan, variant), wall, 0.08f, on);
                return;
            }
            case GrowthKind.Anemone:
            {
                float size = Mathf.Lerp(0.45f, 0.9f, sizeRoll);
                AddGrowth(g, kind, at, n, n, Heading(turnRoll), size, shapeRoll < 0.55f ? 5 : 6, Mathf.Min(1, (int)(turnRoll * 2f)), wall, 0.08f * size, on);
                return;
            }
            case GrowthKind.Crust:
                AddGrowth(g, kind, at, n, n, Heading(turnRoll), Mathf.Lerp(0.55f, 1f, sizeRoll), 8, shapeRoll < 0.6f ? 0 : 1, wall, 0.05f, on);
                return;
            case GrowthKind.PaleCoral:
            {
                Vector3 up = (n + Vector3.up * 0.6f).normalized;
                CoralKind coral = shapeRoll < 0.6f ? CoralKind.Finger : CoralKind.Staghorn;
                int variants = FinalAscentCoralKit.VariantsOf[(int)coral];
                int variant = Mathf.Min(variants - 1, (int)(turnRoll * variants));
                AddGrowth(g, kind, at, n, up, Heading(turnRoll), Mathf.Lerp(1.1f, 2.2f, sizeRoll), 7, KitCode(coral, variant), wall, 0.1f, on);
                return;
            }
            case GrowthKind.Glow:
                // Glow size scales from 0.7 at the lip to 1.3 at full depth; floor and pillar
                // callers pass depth 1.
                AddGrowth(g, kind, at, n, n, Heading(turnRoll), Mathf.Lerp(JellyBellMin, 0.34f, sizeRoll) * (0.7f + 0.6f * deep), 10, 0, wall, -0.02f, on);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Walks each ledge in 1.5-unit steps, inset 1.2 from both ends. It probes 4.2 below the ledge
    /// top at 55% to 85% of the ledge's reach and hangs a curtain from the underside it finds.
    /// </summary>
    private static void GrowCurtains(Canyon c, CanyonProbe p, CanyonGrowth g)
    {
        for (int ledgeIndex = 0; ledgeIndex < c.Ledges.Count; ledgeIndex++)
        {
            CanyonLedge ledge = c.Ledges[ledgeIndex];
            uint ledgeSeed = FinalAscentSummitScree.Mix(c.Seed, 49383u, (uint)ledgeIndex);
            int cell = 0;
            for (float x = ledge.X0 + 1.2f; x <= ledge.X1 - 1.2f; x += 1.5f, cell++)
            {
                uint roll = FinalAscentSummitScree.Mix(ledgeSeed, (uint)cell, 0u);
                float reach = Mathf.Lerp(0.55f, 0.85f, FinalAscentSummitScree.Roll(roll, 1)) * ledge.Reach;
                CanyonFaceAt(c, ledge.Wall, x, ledge.Top - 4.2f, out Vector3 face, out Vector3 outward);
                Vector3 probe = face + outward * reach;

                // A cell is blocked by any rope on the same wall within 3.3 in x whose span
                // overlaps from 9 below the probe up to the probe height.
                bool clear = true;
                foreach (CanyonRope rope in c.Ropes)
                {
                    clear &= rope.Wall != ledge.Wall
                        || Mathf.Abs(rope.Foot.x - x) > 3.3f
                        || rope.TopY < probe.y - 9f
                        || rope.Foot.y > probe.y;
                }
                // About 15% of the clear cells are also skipped by roll 2.
                if (!clear || FinalAscentSummitScree.Roll(roll, 2) > 0.85f)
                    continue;

                float length = Mathf.Lerp(3f, 7f, FinalAscentSummitScree.Roll(roll, 3));
                // Starts one unit below the ledge's deepest underside. A solid start means the
                // probe is already inside rock, so the cell is skipped.
                float y = ledge.Top - CanyonLedgeDeepest(ledge) - 1f;
                if (CanyonSolid(p, probe.x, y, probe.z) > 0f)
                    continue;

                bool hit = false;
                // Steps up in 0.25 increments until the first solid sample. The root is then the
                // last empty sample, just under the rock. Reaching the ledge top without a hit
                // places nothing.
                for (; y < ledge.Top; y += 0.25f)
                {
                    if (CanyonSolid(p, probe.x, y, probe.z) > 0f)
                    {
                        hit = true;
                        break;
                    }
                }

                Vector3 root = new Vector3(probe.x, y - 0.25f, probe.z);
                // Rejects curtains whose tip or midpoint would land on a lower ledge. For example,
                // a length roll of 0.5 gives a 5-unit curtain, checked at 5 and 2.5 below the
                // root.
                if (hit
                    && !GrowthOnLedge(c, root + Vector3.down * length, 0.6f)
                    && !GrowthOnLedge(c, root + Vector3.down * (0.5f * length), 0.6f))
                {
                    AddGrowth(g, GrowthKind.Curtain, root, Vector3.down, Vector3.down, outward, length, 9, Mathf.Min(1, (int)(FinalAscentSummitScree.Roll(roll, 4) * 2f)), true, 0.1f, -1);
                }
            }
        }
    }

    /// <summary>
    /// Floor grid over x from -150 to 150 and z from 2 before Zn to 2 past Zf, in 3.4 steps. Each
    /// point is jittered by up to 2.72, which is 0.8 of the step, and is keyed by its column and
    /// row.
    /// </summary>
    private static void GrowFloor(Canyon c, CanyonProbe p, GrowthKeep keep, CanyonGrowth g)
    {
        uint floorSeed = FinalAscentSummitScree.Mix(c.Seed, 61696u, 0u);
        float zNear = c.Zn - 2f;
        float zFar = c.Zf + 2f;
        int column = 0;
        for (float x = -150f; x < 150f; x += 3.4f, column++)
        {
            int row = 0;
            for (float z = zNear; z < zFar; z += 3.4f, row++)
            {
                uint roll = FinalAscentSummitScree.Mix(floorSeed, (uint)column, (uint)row);
                float px = x + 2.72f * FinalAscentSummitScree.Roll(roll, 1);
                float pz = z + 2.72f * FinalAscentSummitScree.Roll(roll, 2);
                // Filters run in order and stop at the first rejection, so GrowthGroundAt only
                // runs once the thinning and CanyonD tests pass. Ground higher than 20 above the
                // floor bottom, or with a normal.y below 0.5, is skipped.
                if (FinalAscentSummitScree.Roll(roll, 3) > 0.6f * GrowthFadeAt(px)
                    || CanyonD(c, px, pz) > -(CanyonLeanAt(c, px) + 1.5f)
                    || !GrowthGroundAt(p, px, pz, out Vector3 at, out Vector3 n)
                    || at.y > c.FloorBottom + 16f + 4f
                    || n.y < 0.5f
                    || NearAnyPlan(keep.Floor, at)
                    || !GrowthOffRopes(c, at)
                    || GrowthOnLandmark(c, at, 0.6f)
                    || GrowthOnSpire(c, at))
                    continue;

                // Three noise fields mark boulder, weed and sea-pen patches. Boulder uses
                // DamWaveLength as its scale.
                float weedPatch = FinalAscentSummitScree.Noise(px / 17f, pz / 17f, c.Seed ^ 3869u);
                float boulderPatch = FinalAscentSummitScree.Noise(px / DamWaveLength + 3.3f, pz / DamWaveLength, c.Seed ^ 3870u);
                float penPatch = FinalAscentSummitScree.Noise(px / 15f, pz / 15f + 5.1f, c.Seed ^ 3871u);
                float pick = FinalAscentSummitScree.Roll(roll, 4);
                float sizeRoll = FinalAscentSummitScree.Roll(roll, 5);
                float shapeRoll = FinalAscentSummitScree.Roll(roll, 6);
                float turnRoll = FinalAscentSummitScree.Roll(roll, 7);

                // Patches take precedence in the order boulder, weed, pen. Because the same pick
                // also feeds the fallback chain, a point in a patch whose pick misses the patch
                // threshold falls through to the later branches. A pick of 0.76 or more places
                // nothing.
                if (boulderPatch > 0.62f && pick < 0.7f)
                    AddGrowth(g, GrowthKind.Boulder, at, n, n, Heading(turnRoll), Mathf.Lerp(0.5f, 2.2f, sizeRoll * sizeRoll), 0, (int)(shapeRoll * 4f), false, 0f, -1);
                else if (weedPatch > 0.55f && pick < 0.85f)
                    AddGrowth(g, GrowthKind.Weed, at, n, (n + Vector3.up).normalized, Heading(turnRoll), Mathf.Lerp(0.9f, 2.4f, sizeRoll), 9, (int)(shapeRoll * 2f), false, 0.05f, -1);
                else if (penPatch > 0.6f && pick < 0.6f)
                    AddGrowth(g, GrowthKind.SeaPen, at, n, Vector3.up, Heading(turnRoll), Mathf.Lerp(0.7f, 1.4f, sizeRoll), shapeRoll < 0.5f ? 7 : 5, 0, false, 0.1f, -1);
                else if (pick < 0.2f)
                    GrowOne(c, g, GrowthKind.Sponge, at, n, 1f, roll, false, -1);
                else if (pick < 0.3f)
                    GrowOne(c, g, GrowthKind.Anemone, at, n, 1f, roll, false, -1);
                else if (pick < AnglerStalkLong)
                    AddGrowth(g, GrowthKind.BrittleStar, at, n, n, Heading(turnRoll), Mathf.Lerp(0.5f, 0.85f, sizeRoll), 0, 0, false, -0.02f, -1);
                else if (pick < 0.5f)
                    AddGrowth(g, GrowthKind.Cucumber, at, n, n, Heading(turnRoll), Mathf.Lerp(0.6f, 1f, sizeRoll), 3, 0, false, 0.06f, -1);
                else if (pick < 0.53f)
                    AddGrowth(g, GrowthKind.Bone, at, n, n, Heading(turnRoll), Mathf.Lerp(0.8f, 1.6f, sizeRoll), 11, (int)(shapeRoll * 2f), false, 0.12f, -1);
                else if (pick < 0.555f)
                    AddGrowth(g, GrowthKind.Debris, at, n, n, Heading(turnRoll), Mathf.Lerp(0.8f, 1.4f, sizeRoll), 12, (int)(shapeRoll * 2f), false, 0.15f, -1);
                else if (pick < 0.7f)
                    GrowOne(c, g, GrowthKind.Glow, at, n, 1f, roll, false, -1);
                else if (pick < 0.76f)
                    GrowOne(c, g, GrowthKind.PaleCoral, at, n, 1f, roll, false, -1);
            }
        }
    }

    /// <summary>
    /// True when a point is inside a pillar's foot disc, padded, and below its top; within the
    /// whale's footprint; or within the hull's padded plan disc.
    /// </summary>
    internal static bool GrowthOnLandmark(Canyon c, Vector3 q, float pad)
    {
        foreach (CanyonPillar pillar in c.Pillars)
        {
            if (Near(q.x, q.z, pillar.Foot.x, pillar.Foot.z, pillar.R0 + pad) && q.y < pillar.Top)
                return true;
        }
        if (c.Whale != null)
        {
            // Heading takes a fraction of a full turn, so the yaw in degrees is divided by 360.
            Vector3 axis = Heading(c.Whale.Yaw / 360f);
            Vector3 offset = q - c.Whale.Mid;
            // Projects the offset onto the whale's axis and its plan-view perpendicular. The box
            // is 55% of the length each way along the axis and 4 plus pad to each side.
            float along = offset.x * axis.x + offset.z * axis.z;
            float side = -offset.x * axis.z + offset.z * axis.x;
            if (Mathf.Abs(along) < 0.55f * c.Whale.Length && Mathf.Abs(side) < 4f + pad)
                return true;
        }
        if (c.Hull != null)
            return Near(q.x, q.z, c.Hull.At.x, c.Hull.At.z, c.Hull.Reach + pad);
        return false;
    }

    /// <summary>
    /// Each pillar gets a cap of coral crowns followed by a ring of side growths. All of them pass
    /// the pillar index as their attachment, so GrowthSnap leaves them where they were placed.
    /// </summary>
    private static void GrowPillars(Canyon c, CanyonGrowth g)
    {
        CoralKind[] crownKinds = new CoralKind[]
        {
            CoralKind.Table, CoralKind.Brain, CoralKind.Staghorn, CoralKind.Fan,
            CoralKind.Bush, CoralKind.Finger, CoralKind.Tube,
        };
        for (int pillarIndex = 0; pillarIndex < c.Pillars.Count; pillarIndex++)
        {
            CanyonPillar pillar = c.Pillars[pillarIndex];
            uint pillarSeed = FinalAscentSummitScree.Mix(pillar.Seed, 49674u, 0u);

            // Gives 6 to 10 crowns; for example, a roll of 0.5 gives 6 + 2 = 8.
            int crowns = 6 + Mathf.Min(4, (int)(FinalAscentSummitScree.Roll(pillarSeed, 1) * 5f));
            for (int i = 0; i < crowns; i++)
            {
                uint roll = FinalAscentSummitScree.Mix(pillarSeed, 16u, (uint)i);
                // The first crown is always a table coral at the centre, with share 0 and the
                // larger size range.
                CoralKind coral = i == 0
                    ? CoralKind.Table
                    : crownKinds[Mathf.Min(crownKinds.Length - 1, (int)(FinalAscentSummitScree.Roll(roll, 1) * crownKinds.Length))];
                int variants = FinalAscentCoralKit.VariantsOf[(int)coral];
                int variant = Mathf.Min(variants - 1, (int)(FinalAscentSummitScree.Roll(roll, 2) * variants));
                // The square root spreads crowns evenly over the cap's area, out to 85% of the top
                // radius R1.
                float share = i == 0 ? 0f : Mathf.Sqrt(FinalAscentSummitScree.Roll(roll, 3)) * 0.85f;
                Vector3 dir = Heading(FinalAscentSummitScree.Roll(roll, 4));
                float offset = share * pillar.R1;
                Vector3 at = new Vector3(pillar.Foot.x + dir.x * offset, PillarCapY(pillar, share), pillar.Foot.z + dir.z * offset);
                Vector3 up = (Vector3.up + dir * (0.5f * share)).normalized;
                float size = i == 0
                    ? Mathf.Lerp(1.6f, 2.4f, FinalAscentSummitScree.Roll(roll, 5))
                    : Mathf.Lerp(0.9f, 1.9f, FinalAscentSummitScree.Roll(roll, 5));
                // Shapes cycle with i: 13, 14, then 1 every third crown.
                int shape = i % 3 == 2 ? 1 : 13 + i % 3;
                AddGrowth(g, GrowthKind.Crown, at, Vector3.up, up, Heading(FinalAscentSummitScree.Roll(roll, 6)), size, shape, KitCode(coral, variant), false, 0.1f, pillarIndex);
            }

            // Gives 10 to 16 side growths between 15% and 92% of the height: 40% anemone, 30%
            // sponge, 15% glow and 15% crust.
            int sides = 10 + Mathf.Min(6, (int)(FinalAscentSummitScree.Roll(pillarSeed, 2) * 7f));
            for (int i = 0; i < sides; i++)
            {
                uint roll = FinalAscentSummitScree.Mix(pillarSeed, 32u, (uint)i);
                float t = Mathf.Lerp(0.15f, 0.92f, FinalAscentSummitScree.Roll(roll, 1));
                float turn = FinalAscentSummitScree.Roll(roll, 2);
                // Side normals point radially with a slight upward tilt, and PillarSurface sets
                // the position so each growth sits on the wobbled trunk.
                Vector3 normal = (Heading(turn) + Vector3.up * 0.15f).normalized;
                float pick = FinalAscentSummitScree.Roll(roll, 3);
                GrowthKind kind = pick < 0.4f ? GrowthKind.Anemone
                    : pick < 0.7f ? GrowthKind.Sponge
                    : pick < 0.85f ? GrowthKind.Glow
                    : GrowthKind.Crust;
                GrowOne(c, g, kind, PillarSurface(pillar, turn, t), normal, 1f, roll, false, pillarIndex);
            }
        }
    }

    /// <summary>
    /// Tries 9 bones around the whale and 8 debris pieces around the hull. A try that fails its
    /// checks is skipped, not retried.
    /// </summary>
    private static void GrowWhaleAndHull(Canyon c, GrowthKeep keep, CanyonGrowth g)
    {
        if (c.Whale != null)
        {
            uint whaleSeed = FinalAscentSummitScree.Mix(c.Whale.Seed, 45285u, 0u);
            for (int i = 0; i < 9; i++)
            {
                uint roll = FinalAscentSummitScree.Mix(whaleSeed, (uint)i, 0u);
                Vector3 dir = Heading(FinalAscentSummitScree.Roll(roll, 1));
                // Bones land 30% to 75% of the whale's length from its middle, at the canyon floor
                // height there.
                float reach = Mathf.Lerp(0.3f, 0.75f, FinalAscentSummitScree.Roll(roll, 2)) * c.Whale.Length;
                float x = c.Whale.Mid.x + dir.x * reach;
                float z = c.Whale.Mid.z + dir.z * reach;
                Vector3 at = new Vector3(x, CanyonFloorAt(c, x, z), z);
                if (!NearAnyPlan(keep.Floor, at) && GrowthOpenFloor(c, x, z))
                {
                    AddGrowth(g, GrowthKind.Bone, at, Vector3.up, Vector3.up, Heading(FinalAscentSummitScree.Roll(roll, 3)), Mathf.Lerp(1f, 2f, FinalAscentSummitScree.Roll(roll, 4)), 11, (int)(FinalAscentSummitScree.Roll(roll, 5) * 2f), false, 0.15f, -1);
                }
            }
        }
        if (c.Hull != null)
        {
            uint hullSeed = FinalAscentSummitScree.Mix(c.Hull.Seed, 57013u, 0u);
            for (int i = 0; i < 8; i++)
            {
                uint roll = FinalAscentSummitScree.Mix(hullSeed, (uint)i, 0u);
                Vector3 dir = Heading(FinalAscentSummitScree.Roll(roll, 1));
                // Debris rings the hull 1 to 7 units beyond its reach. It must also avoid every
                // landmark, with a 0.5 pad.
                float reach = c.Hull.Reach + Mathf.Lerp(1f, 7f, FinalAscentSummitScree.Roll(roll, 2));
                float x = c.Hull.At.x + dir.x * reach;
                float z = c.Hull.At.z + dir.z * reach;
                Vector3 at = new Vector3(x, CanyonFloorAt(c, x, z), z);
                if (!NearAnyPlan(keep.Floor, at) && GrowthOpenFloor(c, x, z) && !GrowthOnLandmark(c, at, 0.5f))
                {
                    AddGrowth(g, GrowthKind.Debris, at, Vector3.up, Vector3.up, Heading(FinalAscentSummitScree.Roll(roll, 3)), Mathf.Lerp(0.9f, 1.5f, FinalAscentSummitScree.Roll(roll, 4)), 12, (int)(FinalAscentSummitScree.Roll(roll, 5) * 2f), false, 0.15f, -1);
                }
            }
        }
    }

    /// <summary>
    /// Ray-triangle intersection. Barycentric u and v must lie inside the triangle, and the result
    /// is the ray parameter in units of d's length. A near-zero determinant, meaning a ray parallel
    /// to the plane, returns -1. Either winding is accepted, and a hit behind the origin returns a
    /// negative value.
    /// </summary>
    private static float RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 edge1 = b - a;
        Vector3 edge2 = c - a;
        Vector3 pvec = Vector3.Cross(d, edge2);
        float det = Vector3.Dot(edge1, pvec);
        if (det > -1e-09f && det < 1e-09f)
            return -1f;
        float invDet = 1f / det;
        Vector3 tvec = o - a;
        float u = Vector3.Dot(tvec, pvec) * invDet;
        if (u < 0f || u > 1f)
            return -1f;
        Vector3 qvec = Vector3.Cross(tvec, edge1);
        float v = Vector3.Dot(d, qvec) * invDet;
        if (v < 0f || u + v > 1f)
            return -1f;
        return Vector3.Dot(edge2, qvec) * invDet;
    }

    /// <summary>
    /// A true result makes GrowthSnap drop the wall growth. Because &amp;&amp; binds tighter than
    /// ||, the ledge test skips curtains but the rope test applies to every kind. The chain zone
    /// covers the chain's wall within 3.2 in x, from 8 below the chain depth up.
    /// </summary>
    private static bool GrowthSnapKept(Canyon c, Growth q)
    {
        if (q.Kind != GrowthKind.Curtain && GrowthOnLedge(c, q.At, 0f) || !GrowthOffRopes(c, q.At))
            return true;
        return c.Chain != null
            && CanyonWallOf(c, q.At.z) == c.Chain.Wall
            && Mathf.Abs(q.At.x - c.Chain.X) < 3.2f
            && q.At.y > YOf(c.Chain.Depth) - 8f;
    }

    /// <summary>
    /// Growths with an attachment are kept untouched and not counted. Others are projected onto the
    /// built ground, rounded, checked for clearance and then kept or counted as dropped. Items are
    /// rebuilt in their original order, and Moved records the largest shift among kept growths.
    /// </summary>
    internal static void GrowthSnap(Canyon c, CanyonGrowth g, GrowthGround ground)
    {
        List<Growth> kept = new List<Growth>(g.Items.Count);
        float moved = 0f;
        foreach (Growth one in g.Items)
        {
            Growth snapped = one;
            if (one.On >= 0)
            {
                kept.Add(snapped);
                continue;
            }

            Vector3 surface = one.Surface;
            bool curtain = one.Kind == GrowthKind.Curtain;
            Vector3 hit;
            // Floor growths on open floor take their height from the field. Without a field they
            // are kept unsnapped and not counted as snapped.
            if (!one.Wall && GrowthOpenFloor(c, surface.x, surface.z))
            {
                if (ground.Field == null)
                {
                    kept.Add(snapped);
                    continue;
                }
                hit = new Vector3(surface.x, FieldAt(ground.Field, surface.x, surface.z), surface.z);
            }
            else
            {
                // Curtains cast upward from 3 below their surface point. Other growths cast into
                // the rock along -N from 3 outside, so a 6.5 reach searches 3.5 past the point. An
                // infinite distance means a miss.
                Vector3 dir = curtain ? Vector3.up : -one.N;
                Vector3 from = curtain ? surface + Vector3.down * 3f : surface - dir * 3f;
                float distance = ground.Ray(from, dir, 6.5f);
                // A floor growth whose ray misses falls back to the field height; a wall growth
                // that misses is dropped.
                if (float.IsInfinity(distance) && !one.Wall && ground.Field != null)
                {
                    hit = new Vector3(surface.x, FieldAt(ground.Field, surface.x, surface.z), surface.z);
                }
                else
                {
                    if (float.IsInfinity(distance))
                    {
                        g.Dropped++;
                        continue;
                    }
                    hit = from + dir * distance;
                }
            }

            float shift = (hit - surface).magnitude;
            Vector3 outward = curtain ? Vector3.down : one.N;
            // Sinks the growth along its up vector by its sink depth below the hit point before
            // rounding.
            snapped.At = R16v(hit - one.Up * one.Sink);
            // Drops a growth that moved more than 2.5, that has rock within 0.6 (1.5 for curtains)
            // just outside its new surface, or a wall growth in a zone GrowthSnapKept rejects.
            if (shift > 2.5f
                || !float.IsInfinity(ground.Ray(snapped.Surface + outward * 0.12f, outward, curtain ? 1.5f : 0.6f))
                || one.Wall && GrowthSnapKept(c, snapped))
            {
                g.Dropped++;
            }
            else
            {
                moved = Mathf.Max(moved, shift);
                // The tile is recomputed because snapping can move the growth across a tile
                // boundary.
                snapped.Tile = GrowthTileOf(snapped.At.x, snapped.At.z);
                kept.Add(snapped);
                g.Snapped++;
            }
        }
        g.Items.Clear();
        g.Items.AddRange(kept);
        g.Moved = moved;
    }

    /// <summary>
    /// Radius of a pillar at a given turn and height fraction t, which is clamped to 0..1. The
    /// taper blends R0 to R1 with 0.4·sqrt(t)+0.6·t, which widens early: t=0.25 gives 0.35 of the
    /// way.
    /// </summary>
    internal static float PillarRadius(CanyonPillar pl, float turn, float t)
    {
        t = Mathf.Clamp01(t);
        float taper = Mathf.Lerp(pl.R0, pl.R1, 0.4f * Mathf.Sqrt(t) + 0.6f * t);
        float height = t * pl.Height;
        Vector3 dir = Heading(turn);
        // Two noise layers keyed by direction and height roughen the outline, and the band term
        // adds horizontal steps in multiples of 0.05.
        float wobble = 0.14f * FinalAscentExitLip.Signed(dir.x * 1.7f + 4.1f, height / 6f + dir.z * 1.7f, pl.Seed ^ 2465u)
            + 0.06f * FinalAscentExitLip.Signed(dir.x * 4.1f, height / 2.3f + dir.z * 4.1f, pl.Seed ^ 2466u);
        float bands = 0.05f * Mathf.Floor(FinalAscentSummitScree.Noise(height / 5f, 0.5f, pl.Seed ^ 2467u) * 3f);
        return taper * (1f + wobble + bands);
    }

    internal static float PillarCapY(CanyonPillar pl, float share)
    {
        // The cap is 0.7 above Top at the centre and falls with share squared; for example, share
        // 0.85 sits about 0.19 above Top.
        return pl.Top + 0.7f * (1f - share * share);
    }

    internal static Vector3 PillarSurface(CanyonPillar pl, float turn, float t)
    {
        Vector3 dir = Heading(turn);
        float radius = PillarRadius(pl, turn, t);
        // Height rises linearly with t from the foot, and the radius comes from PillarRadius so
        // points match the trunk's outline.
        return new Vector3(pl.Foot.x + dir.x * radius, pl.Foot.y + t * pl.Height, pl.Foot.z + dir.z * radius);
    }

    internal static bool GrowthLengthOnly(GrowthKind kind)
    {
        return kind == GrowthKind.Curtain || kind == GrowthKind.Weed;
    }

    /// <summary>
    /// Kit kinds read the triangle count from the coral kit, using the kind and variant packed into
    /// Variant. Other kinds use their prototype's count, and a kind with no prototype, such as a
    /// boulder, counts 0.
    /// </summary>
    internal static int GrowthTris(Growth one)
    {
        if (GrowthKit(one.Kind))
            return FinalAscentCoralKit.MetricOf(KitKind(one.Variant), KitVariant(one.Variant)).Tris1;
        GrowthProto proto = GrowthProtoOf(one.Kind, one.Variant);
        if (proto == null)
            return 0;
        return proto.Tris;
    }

    internal static GrowthProto GrowthProtoOf(GrowthKind kind, int variant)
    {
        if (GrowthKit(kind) || kind == GrowthKind.Boulder)
            return null;
        // The key stays unique only while the variant is below 16.
        int key = (int)kind * 16 + variant;
        // Prototypes are built once under the lock and then cached, so concurrent callers share
        // one instance per key.
        lock (GrowthProtoLock)
        {
            if (GrowthProtos.TryGetValue(key, out GrowthProto proto))
                return proto;
            proto = BuildProto(kind, variant);
            GrowthProtos[key] = proto;
            return proto;
        }
    }

    /// <summary>
    /// Point k of n evenly spaced around a ring of radius r at height y; k equal to n wraps to the
    /// same direction as k = 0.
    /// </summary>
    private static Vector3 Circle(int k, int n, float r, float y)
    {
        Vector3 dir = Heading((float)k / n);
        return new Vector3(dir.x * r, y, dir.z * r);
    }
}
