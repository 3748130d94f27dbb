/*
 * Chooses a statue spot and a set of underwater caves for a Layout, and measures how close cave
 * bores come to surfaces. StatueOf first tries seeded random spots, then falls back to a scan.
 * CavesOf then gathers candidate reefs and islands, sorts them by z and hands each to ReefCave or
 * IslandCave, which search seeded sites and pass them to CaveBuilt. CaveBuilt lays tubes, rooms,
 * bags and bore polylines through CaveTry, checks CaveFits, adds rim rocks with RimOf and keeps
 * the cave only if BoreClear passes. Cave sites keep 30 units from lay.Statue, so the statue has
 * to be placed before caves are searched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

internal static partial class FinalAscentShoreFlat
{
    /// <summary>
    /// Returns the smallest gap between any bore sample and either the surface triangles or the
    /// field height, and puts that sample in at. With no bores it returns float.MaxValue and at
    /// stays zero. Triangle gaps are unsigned, but the field term FieldAt - p.y goes negative when
    /// a sample lies above the field, so a negative result means a bore reaches past the field.
    /// </summary>
    private static float BoreSweep(Cave c, CaveSurface s, FinalAscentExitLip.Field f, out Vector3 at)
    {
        // Buckets each triangle, by its first index t, into every 2-unit XZ cell its bounding box
        // overlaps, so one triangle can appear in several lists.
        Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        for (int t = 0; t < s.T.Count; t += 3)
        {
            Vector3 a = s.V[s.T[t]], b = s.V[s.T[t + 1]], d = s.V[s.T[t + 2]];
            Vector3 lo = Vector3.Min(a, Vector3.Min(b, d)), hi = Vector3.Max(a, Vector3.Max(b, d));
            for (int cx = Mathf.FloorToInt(lo.x / 2f); cx <= Mathf.FloorToInt(hi.x / 2f); cx++)
                for (int cz = Mathf.FloorToInt(lo.z / 2f); cz <= Mathf.FloorToInt(hi.z / 2f); cz++)
                {
                    long key = CellKey(cx, cz);
                    if (!grid.TryGetValue(key, out List<int> list)) { list = new List<int>(); grid[key] = list; }
                    list.Add(t);
                }
        }
        const float step = 0.85f;
        float cell = 4f, reach = float.MaxValue;
        at = Vector3.zero;
        // CeilToInt(0.675) is 1, so each lookup scans the 3x3 block of cells. Every triangle with
        // a point within 2 units of the sample on both x and z lies in that block; farther
        // triangles are never tested.
        int span = Mathf.CeilToInt(0.675f);
        foreach (Vector3[] tube in c.Bores)
            foreach (Vector3 p in BoreSamples(tube, 0, tube.Length - 1, 0.25f))
            {
                float nearest = float.MaxValue;
                int cx = Mathf.FloorToInt(p.x / 2f), cz = Mathf.FloorToInt(p.z / 2f);
                for (int gx = cx - span; gx <= cx + span; gx++)
                    for (int gz = cz - span; gz <= cz + span; gz++)
                    {
                        if (!grid.TryGetValue(CellKey(gx, gz), out List<int> tris)) continue;
                        foreach (int t in tris)
                            nearest = Mathf.Min(nearest, TriangleGap(p, s.V[s.T[t]], s.V[s.T[t + 1]], s.V[s.T[t + 2]]));
                    }
                // Samples the field at the point and 0.85 to each side: k 0 is the centre, 1 and 2
                // are plus and minus x, 3 and 4 are plus and minus z. Samples whose 4-unit cell,
                // counted from the field origin, is in s.Holes are skipped, so the field only
                // counts where the surface is not open.
                for (int k = 0; k < 5; k++)
                {
                    float x = p.x + (k == 1 ? step : k == 2 ? -step : 0f);
                    float z = p.z + (k == 3 ? step : k == 4 ? -step : 0f);
                    int gx = Mathf.FloorToInt((x - f.Shape.X0) / cell), gz = Mathf.FloorToInt((z - f.Shape.Z0) / cell);
                    if (!s.Holes.Contains(CellKey(gx, gz)))
                        nearest = Mathf.Min(nearest, FieldAt(f, x, z) - p.y);
                }
                // The strict comparison keeps the first sample on ties.
                if (nearest < reach) { reach = nearest; at = p; }
            }
        return reach;
    }

    /// <summary>
    /// Returns the distance from p to the nearest point of triangle abc. It tests which region p
    /// falls in: each vertex first, then edges ab, ac and bc, and otherwise the face.
    /// </summary>
    private static float TriangleGap(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return ap.magnitude;
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return bp.magnitude;
        float vc = d1 * d4 - d3 * d2;
        // Edge ab region: d1 / (d1 - d3) is the fraction along ab where the foot of p lies.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return (p - (a + ab * (d1 / (d1 - d3)))).magnitude;
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return cp.magnitude;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return (p - (a + ac * (d2 / (d2 - d6)))).magnitude;
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return (p - (b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))))).magnitude;
        // Face region: vb and vc divided by va + vb + vc are the weights of b and c for the
        // closest point inside the face.
        float inv = 1f / (va + vb + vc);
        return (p - (a + ab * (vb * inv) + ac * (vc * inv))).magnitude;
    }

    /// <summary>
    /// Reports whether segment a–b runs along a border between hole and non-hole cells of the
    /// 4-unit grid anchored at the field origin.
    /// </summary>
    private static bool HoleRim(CaveSurface s, FinalAscentExitLip.Field f, Vector3 a, Vector3 b)
    {
        const float cell = 4f;
        Vector3 mid = 0.5f * (a + b);
        float gx = (mid.x - f.Shape.X0) / cell, gz = (mid.z - f.Shape.Z0) / cell;
        // A zero-length segment is treated as a point. It snaps to the nearest grid corner and
        // counts as rim when the four cells meeting there are not all alike.
        if ((a - b).sqrMagnitude < 1e-6f)
        {
            int cx = Mathf.FloorToInt(gx + 0.5f), cz = Mathf.FloorToInt(gz + 0.5f);
            bool hole = s.Holes.Contains(CellKey(cx - 1, cz - 1));
            return hole != s.Holes.Contains(CellKey(cx, cz - 1)) || hole != s.Holes.Contains(CellKey(cx - 1, cz))
                || hole != s.Holes.Contains(CellKey(cx, cz));
        }
        // The midpoint must lie within CanyonWeld of a grid line in cell units, and the segment's
        // ends must share that coordinate within CanyonWeld in world units. Segments that pass
        // neither test, such as diagonals, return false.
        bool vertical = Mathf.Abs(gx - Mathf.Round(gx)) < CanyonWeld && Mathf.Abs(a.x - b.x) < CanyonWeld;
        bool horizontal = Mathf.Abs(gz - Mathf.Round(gz)) < CanyonWeld && Mathf.Abs(a.z - b.z) < CanyonWeld;
        if (vertical)
        {
            // Example: with mid.x - X0 = 8, gx is 2, so cells (1, cz) and (2, cz) on either side
            // of the line x = X0 + 8 are compared.
            int cx = Mathf.RoundToInt(gx), cz = Mathf.FloorToInt(gz);
            return s.Holes.Contains(CellKey(cx - 1, cz)) != s.Holes.Contains(CellKey(cx, cz));
        }
        if (horizontal)
        {
            int cx = Mathf.FloorToInt(gx), cz = Mathf.RoundToInt(gz);
            return s.Holes.Contains(CellKey(cx, cz - 1)) != s.Holes.Contains(CellKey(cx, cz));
        }
        return false;
    }

    /// <summary>
    /// Returns the distance from p to the closest point stored in grid, which must be keyed by
    /// CellKey of 3-unit XZ cells. The 5x5 block covers every point within 6 units of p on x and z.
    /// If no point is found the result is the square root of float.MaxValue, a huge finite value.
    /// </summary>
    private static float Nearest(Dictionary<long, List<Vector3>> grid, Vector3 p)
    {
        const float cell = 3f;
        int cx = Mathf.FloorToInt(p.x / cell), cz = Mathf.FloorToInt(p.z / cell);
        float best = float.MaxValue;
        for (int gx = cx - 2; gx <= cx + 2; gx++)
            for (int gz = cz - 2; gz <= cz + 2; gz++)
            {
                if (!grid.TryGetValue(CellKey(gx, gz), out List<Vector3> cell2)) continue;
                foreach (Vector3 q in cell2) best = Mathf.Min(best, (q - p).sqrMagnitude);
            }
        return Mathf.Sqrt(best);
    }

    /// <summary>
    /// Places the statue in the middle half of the basin, between a quarter and three quarters of
    /// lay.Basin past BasinFrom, with x between -80 and 80.
    /// </summary>
    private static void StatueOf(Layout lay)
    {
        uint seed = lay.Seed ^ 0x57A7;
        float z0 = BasinFrom + 0.25f * lay.Basin, z1 = BasinFrom + 0.75f * lay.Basin;
        float half = 80f;
        Func<float, float, float> deck = (a, b) => Height(lay, a, b);
        // Makes 1200 seeded tries whose tests loosen as they go. The first 600 accept ground up to
        // 0.5 + StatueDeep and later ones only up to 1.5. The first 900 need 8 units of open floor
        // and later ones need 4.
        for (int i = 0; i < 1200; i++)
        {
            uint s = FinalAscentSummitScree.Mix(seed, 1, (uint)i);
            float x = FinalAscentGrow.Round16(Mathf.Lerp(-half, half, FinalAscentSummitScree.Roll(s, 1)));
            float z = FinalAscentGrow.Round16(Mathf.Lerp(z0, z1, FinalAscentSummitScree.Roll(s, 2)));
            float top = 0.5f + (i < 600 ? StatueDeep : 1f);
            if (Height(lay, x, z) > top) continue;
            if (!OpenFloor(lay, x, z, i < 900 ? 8f : 4f, false)) continue;
            if (FinalAscentExitLip.Steepness(deck, x, z) > 0.15f) continue;
            if (!StatueClear(lay, x, z)) continue;
            SetStatue(lay, x, z);
            return;
        }
        // Fallback scan along x = 0 every 2 units, with weaker tests and no StatueClear.
        for (float z = z0; z <= z1; z += 2f)
        {
            float zz = FinalAscentGrow.Round16(z);
            if (Height(lay, 0f, zz) > 1.5f || !OpenFloor(lay, 0f, zz, 2f, false)) continue;
            if (InCanyonBand(lay, 0f, zz, 20f)) continue;
            SetStatue(lay, 0f, zz);
            return;
        }
        // Last resort: x = 0, at z0 when a canyon exists and at the middle of the band otherwise,
        // with no checks at all.
        SetStatue(lay, 0f, FinalAscentGrow.Round16(lay.Canyon != null ? z0 : 0.5f * (z0 + z1)));
    }

    /// <summary>
    /// The floor disc is packed as (x, z, 6).
    /// </summary>
    private static void SetStatue(Layout lay, float x, float z)
    {
        lay.Statue = new Vector2(x, z);
        lay.FloorDiscs.Add(new Vector3(x, z, 6f));
    }

    private static bool StatueClear(Layout lay, float x, float z)
    {
        if (InCanyonBand(lay, x, z, 20f)) return false;
        if (DamDistance(lay, x, z) < 15.75f) return false;
        if (NearTreasure(lay, x, z, 20f)) return false;
        foreach (Piece p in lay.Pieces)
        {
            // Parts with Part below 4 need 25 units and others need 14, scaled up but never down
            // by Scale. For example, Part 2 at Scale 1.4 needs 35.
            float keep = (p.Part < 4 ? 25f : 14f) * Mathf.Max(1f, p.Scale);
            if (Near(x, z, p.X, p.Z, keep)) return false;
        }
        foreach (Vector3 d in lay.Drift)
            if (Near(x, z, d.x, d.z, 12f)) return false;
        return FloorClear(lay, x, z, 6f, false);
    }

    private static void CavesOf(Layout lay, uint seed)
    {
        // Gives one section per whole 100 of Percent and at least one: Percent 340 gives 3, and
        // Percent 40 gives 1. CaveSections is set even when the band below turns out empty.
        int target = Mathf.Max(1, Mathf.RoundToInt(lay.Percent / 100f));
        lay.CaveSections = target;
        float from = 225f, to = lay.BasinEnd - 60f;
        if (to <= from) return;
        uint s = seed ^ 0xCA7E;
        bool solo = CaveForced;
        // Each roster entry packs z, a kind flag (0 for reef, 1 for island) and the list index
        // into one Vector3.
        List<Vector3> roster = new List<Vector3>();
        for (int i = 0; i < lay.Reefs.Count; i++)
        {
            if (InCanyonBand(lay, lay.Reefs[i].X, lay.Reefs[i].Z, 97f + lay.Reefs[i].Reach)) continue;
            if (solo || FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(s, 0x5EEF, (uint)i), 1) < CaveReefChance)
                roster.Add(new Vector3(lay.Reefs[i].Z, 0f, i));
        }
        for (int i = 0; i < lay.Islands.Count; i++)
        {
            Island isl = lay.Islands[i];
            if (!isl.Large || isl.Refuge || isl.Wreck || isl.Reef) continue;
            if (InCanyonBand(lay, isl.X, isl.Z, 85f + isl.Reach)) continue;
            if (solo || FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(s, 0x15A1, (uint)i), 1) < CaveIslandChance)
                roster.Add(new Vector3(isl.Z, 1f, i));
        }
        // Sorts by z, then kind, then index, so the build order is fixed for a seed. Lower-z
        // candidates fill sections first, and reefs come before islands at equal z.
        roster.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y != q.y ? p.y.CompareTo(q.y) : p.z.CompareTo(q.z));
        int[] used = new int[target];
        foreach (Vector3 pick in roster)
        {
            // Slices the band evenly into sections. With from 225, to 525 and 3 sections, z 340
            // gives floor(115 / 300 * 3) = 1. Each section accepts at most two caves.
            int ordinal = Mathf.Clamp(Mathf.FloorToInt((pick.x - from) / (to - from) * target), 0, target - 1);
            if (pick.x < from || pick.x > to || used[ordinal] >= 2) continue;
            bool reef = pick.y < 0.5f;
            int slot = (int)pick.z;
            // These counters count attempts, including attempts that return null.
            lay.CaveReefRolls += reef ? 1 : 0;
            lay.CaveIslandRolls += reef ? 0 : 1;
            Cave c = reef ? ReefCave(lay, slot, s, from, to) : IslandCave(lay, slot, s, from, to);
            if (c == null) continue;
            c.Section = ordinal;
            used[ordinal]++;
            lay.Caves.Add(c);
            lay.FloorDiscs.Add(new Vector3(c.X, c.Z, 6f));
            KeepReefsOff(lay, c);
        }
    }
    /// <summary>
    /// True when any point of a 5x5 grid over the cave's Min/Max box lies in the canyon band with
    /// margin 30; the box is widened to at least 10 units around the centre. Always false without a
    /// canyon.
    /// </summary>
    private static bool CaveOnCanyon(Layout lay, Cave c)
    {
        if (lay.Canyon == null) return false;
        float lo = Mathf.Min(c.Min.x, c.X - 10f);
        float hi = Mathf.Max(c.Max.x, c.X + 10f);
        float zLo = Mathf.Min(c.Min.z, c.Z - 10f);
        float zHi = Mathf.Max(c.Max.z, c.Z + 10f);
        for (int i = 0; i <= 4; i++)
            for (int j = 0; j <= 4; j++)
                if (InCanyonBand(lay, Mathf.Lerp(lo, hi, i * 0.25f),
                    Mathf.Lerp(zLo, zHi, j * 0.25f), 30f)) return true;
        return false;
    }

    /// <summary>
    /// Tries CaveReefTries seeded sites around reef k and returns the first one that passes every
    /// test and builds. Each site lies in a random direction from the reef centre, at a reach
    /// between 0.15·Reach and Reach + 12.
    /// </summary>
    private static Cave ReefCave(Layout lay, int k, uint s, float z0, float z1)
    {
        CoralReef r = lay.Reefs[k];
        Func<float, float, float> deck = (a, b) => Height(lay, a, b);
        for (int t = 0; t < CaveReefTries; t++)
        {
            uint u = FinalAscentSummitScree.Mix(s, (uint)(0x5EE0 + k * 0x100), (uint)t);
            int d = Mathf.FloorToInt(FinalAscentSummitScree.Roll(u, 1) * 16f) & 15;
            // For a reef more than 80 off centre, a direction whose x part has the same sign as
            // the reef's x is replaced by (8 - d) & 15.
            d = Mathf.Abs(r.X) > 80f && DirX[d] * r.X > 0f ? (8 - d) & 15 : d;
            float reach = Mathf.Lerp(0.15f * r.Reach, r.Reach + 12f, FinalAscentSummitScree.Roll(u, 2));
            float x = FinalAscentGrow.Round16(r.X + DirX[d] * reach);
            float z = FinalAscentGrow.Round16(r.Z + DirZ[d] * reach);
            // Site bounds: |x| at most 105, and z from 191 up to 26 short of BasinEnd.
            if (Mathf.Abs(x) > 105f || z < 191f || z > lay.BasinEnd - 20f - 6f) continue;
            if (Height(lay, x, z) > 1.7f) continue;
            if (FinalAscentExitLip.Steepness(deck, x, z) > 0.3f) continue;
            if (Near(x, z, lay.Statue.x, lay.Statue.y, 30f)) continue;
            if (!FloorClear(lay, x, z, 6f, true)) continue;
            if (NearBridge(lay, x, z, 10f)) continue;
            int away = Mathf.FloorToInt(FinalAscentSummitScree.Roll(u, 3) * 16f) & 15;
            // Tries four exit directions, each 4 of the 16 steps apart. Near the sides, a
            // direction whose x part exceeds 0.3 toward the same side as x is skipped.
            for (int k2 = 0; k2 < 4; k2++)
            {
                int a = (away + 4 * k2) & 15;
                if (Mathf.Abs(x) > 80f && DirX[a] * x > 0.3f * Mathf.Abs(x)) continue;
                // A flank of -1 makes CaveTry put the mouth straight above the site.
                Cave c = CaveBuilt(lay, x, z, a, -1, FinalAscentSummitScree.Mix(u, 0xC1, (uint)k2), z0, z1);
                if (c == null) continue;
                c.Anchor = CaveAnchor.Reef;
                c.Owner = k;
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes up to 160 seeded tries to place a cave at the shoreline of island i.
    /// </summary>
    private static Cave IslandCave(Layout lay, int i, uint s, float z0, float z1)
    {
        Island isl = lay.Islands[i];
        Func<float, float, float> deck = (a, b) => Height(lay, a, b);
        for (int t = 0; t < 160; t++)
        {
            uint u = FinalAscentSummitScree.Mix(s, (uint)(0x15A0 + i * 0x100), (uint)t);
            int d = Mathf.FloorToInt(FinalAscentSummitScree.Roll(u, 1) * 16f) & 15;
            d = Mathf.Abs(isl.X) > 70f && DirX[d] * isl.X > 0f ? (8 - d) & 15 : d;
            float hit = -1f;
            // Walks out from the island centre in 0.5 steps until the ground drops to 1.3 or
            // lower; the site is then one unit past that point.
            for (float r = 0f; r <= isl.Reach + 8f; r += 0.5f)
                if (Height(lay, isl.X + DirX[d] * r, isl.Z + DirZ[d] * r) <= 1.3f) { hit = r; break; }
            if (hit < 0f) continue;
            float reach = hit + 1f;
            float x = FinalAscentGrow.Round16(isl.X + DirX[d] * reach);
            float z = FinalAscentGrow.Round16(isl.Z + DirZ[d] * reach);
            // (dx, dz) lies 3 units back toward the island. It must stand at least 1.5 above the
            // site and be rock or steeper than 0.6, which puts the cave at the foot of a bank.
            float dx = x - DirX[d] * 3f, dz = z - DirZ[d] * 3f;
            float ground = Height(lay, x, z);
            if (Mathf.Abs(x) > 100f || z < 191f || z > lay.BasinEnd - 20f - 6f) continue;
            if (ground > 1.7f || Height(lay, dx, dz) < ground + 1.5f) continue;
            if (!RockAt(lay, dx, dz) && FinalAscentExitLip.Steepness(deck, dx, dz) <= 0.6f) continue;
            if (!FloorClear(lay, x, z, 6f, true)) continue;
            if (Near(x, z, lay.Statue.x, lay.Statue.y, 30f)) continue;
            if (NearBridge(lay, x, z, 10f)) continue;
            // & binds looser than +, so this is (d + 2·Turn) & 15. If the result points outward in
            // x, it is replaced by 4 or 12, chosen by the sign of DirZ[d], and nudged one step by
            // the signs of x and DirZ[d].
            int away = d + Turn(u, 2) * 2 & 15;
            if (DirX[away] * x > 0f)
            {
                away = ((DirZ[d] >= 0f ? 4 : 12) + (x > 0f ? 1 : -1) * (DirZ[d] >= 0f ? 1 : -1)) & 15;
            }
            // The flank (d + 8) & 15 reverses the outward walk, so the mouth opens 3 units along
            // it.
            Cave c = CaveBuilt(lay, x, z, away, d + 8 & 15, FinalAscentSummitScree.Mix(u, 0xC1, 0u), z0, z1);
            if (c == null) continue;
            c.Anchor = CaveAnchor.Island;
            c.Owner = i;
            return c;
        }
        return null;
    }

    /// <summary>
    /// Rejects the cave if CaveTry fails or CaveFits refuses its extent, adds rim rocks, then
    /// requires BoreClear to pass; the hole position BoreClear reports is discarded.
    /// </summary>
    private static Cave CaveBuilt(Layout lay, float x, float z, int away, int flank, uint roll, float z0, float z1)
    {
        Cave c = CaveTry(lay, x, z, away, flank, roll);
        if (c == null || !CaveFits(lay, c, z0, z1)) return null;
        RimOf(lay, c);
        Vector3 holeAt;
        return BoreClear(lay, c, true, out holeAt) ? c : null;
    }

    /// <summary>
    /// p and q are (x, z, radius) keys. Returns true when one matches a cave key (X, Z, 6) and the
    /// other a reef key (X, Z, Reach). Unity's Vector3 == matches within a small tolerance, not
    /// exactly.
    /// </summary>
    internal static bool CaveInReef(Layout lay, Vector3 p, Vector3 q)
    {
        bool aIsReef = false, bIsReef = false, aIsCave = false, bIsCave = false;
        foreach (CoralReef r in lay.Reefs)
        {
            Vector3 key = new Vector3(r.X, r.Z, r.Reach);
            aIsReef |= p == key; bIsReef |= q == key;
        }
        foreach (Cave c in lay.Caves)
        {
            Vector3 key = new Vector3(c.X, c.Z, 6f);
            aIsCave |= p == key; bIsCave |= q == key;
        }
        return (aIsCave && bIsReef) || (bIsCave && aIsReef);
    }

    private static bool NearBridge(Layout lay, float x, float z, float keep)
    {
        foreach (Bridge b in lay.Bridges)
            if (SegmentDistance(new Vector2(x, z), new Vector2(b.From.x, b.From.z), new Vector2(b.To.x, b.To.z)) < keep) return true;
        return false;
    }
    /// <summary>
    /// Appends a keep-out disc (c.X, c.Z, 14) to each reef whose centre lies within 1.5·Outline +
    /// 16.5 of the cave; a null Keep starts empty. The copy is written back so the change reaches
    /// the list. Tufts within 16.5 are removed.
    /// </summary>
    private static void KeepReefsOff(Layout lay, Cave c)
    {
        float group = 14f;
        for (int i = 0; i < lay.Reefs.Count; i++)
        {
            CoralReef r = lay.Reefs[i];
            if (!Near(r.X, r.Z, c.X, c.Z, r.Outline * 1.5f + group + 2.5f)) continue;
            List<Vector3> keep = new List<Vector3>(r.Keep ?? new Vector3[0]) { new Vector3(c.X, c.Z, group) };
            r.Keep = keep.ToArray();
            lay.Reefs[i] = r;
        }
        lay.ReefTufts.RemoveAll(p => Near(p.X, p.Z, c.X, c.Z, group + 2.5f));
    }

    /// <summary>
    /// Lays out a cave as tubes from a mouth near the ground down to a floor at -9.5. It branches
    /// at bendA and at squeeze toward bulbs at bendB and bendC, and a main passage runs to the
    /// treasure room. Returns null when the route length cannot be fitted.
    /// </summary>
    private static Cave CaveTry(Layout lay, float x, float z, int away, int flank, uint roll)
    {
        Cave c = new Cave { X = x, Z = z, Ground = Height(lay, x, z), Seed = roll, Flank = flank };
        float floor = -9.5f;
        // Without a flank the mouth sits 2.5 above the centre; with one it sits 3 units along the
        // flank at 1.5 above ground.
        Vector3 mouth = flank < 0 ? R16(new Vector3(x, c.Ground + 2.5f, z))
            : R16(new Vector3(x + DirX[flank] * 3f, c.Ground + 1.5f, z + DirZ[flank] * 3f));
        Vector3 hold = R16(new Vector3(x, c.Ground - 4.5f, z));
        Vector3 trap = R16(new Vector3(x + DirX[away] * 4.5f, floor, z + DirZ[away] * 4.5f));
        Tube(c, mouth, hold, 2.75f, 2.75f, true, false);
        Tube(c, hold, trap, 2.75f, TubeR(roll, 1), true, false);
        // The route is measured from the ground point, not from the mouth.
        float route = Vector3.Distance(new Vector3(x, c.Ground, z), hold) + Vector3.Distance(hold, trap);
        int toward = away + Turn(roll, 2);
        Vector3 bendA = Step(trap, toward, Len(roll, 3, 13f, 17f), floor - 3f + Jit(roll, 4, 0.5f));
        Tube(c, trap, bendA, TubeR(roll, 5), TubeR(roll, 6), false, false);
        int side = FinalAscentSummitScree.Roll(roll, 7) < 0.5f ? 1 : -1;
        Vector3 bendB = Step(bendA, toward + side * (3 + Bit(roll, 8)), Len(roll, 9, 9f, 16f), floor - 3f + Jit(roll, 10, 1f));
        Tube(c, bendA, bendB, TubeR(roll, 11), TubeR(roll, 12), false, false);
        Bulb(c, bendB, roll, 13);
        int second = toward + Turn(roll, 14);
        Vector3 squeeze = Step(bendA, second, Len(roll, 15, 13f, 17f), floor - 3f + 0.5f + Jit(roll, 16, 1f));
        Tube(c, bendA, squeeze, TubeR(roll, 17), TubeR(roll, 18), false, false);
        // green is the target route length, from 92 to 103. The other legs are laid first, and the
        // final leg takes up whatever length remains.
        float green = Mathf.Lerp(92f, 103f, FinalAscentSummitScree.Roll(roll, 19));
        float via = route + Vector3.Distance(trap, bendA) + Vector3.Distance(bendA, squeeze);
        bool roomFirst = FinalAscentSummitScree.Roll(roll, 20) < 0.6f;
        // roomFirst decides which of the two turns from squeeze leads to the bendC bulb and which
        // carries the main passage on to bendD.
        int orderA = second - side * (3 + Bit(roll, 21)), orderB = second + Turn(roll, 27);
        int far = roomFirst ? orderB : orderA;
        Vector3 bendC = Step(squeeze, roomFirst ? orderA : orderB, Len(roll, 22, 9f, 16f), floor - 3f + Jit(roll, 23, 1f));
        Tube(c, squeeze, bendC, TubeR(roll, 24), TubeR(roll, 25), false, false);
        Bulb(c, bendC, roll, 26);
        Vector3 bendD = Step(squeeze, far, Len(roll, 28, 10f, 14f), floor - 3f + Jit(roll, 29, 1f));
        Tube(c, squeeze, bendD, TubeR(roll, 30), TubeR(roll, 31), false, false);
        int corner = far + Turn(roll, 35);
        Vector3 bendE = Step(bendD, corner, Len(roll, 36, 10f, 14f), floor - 3f + Jit(roll, 37, 1f));
        Tube(c, bendD, bendE, TubeR(roll, 38), TubeR(roll, 39), false, false);
        float treasureY = FinalAscentGrow.Round16(-8.5f);
        float pocketY = treasureY - 0.45f;
        float ringTopY = floor - 4.5f;
        // descent is the length of the last drop: 2.5 across, from ringTopY down to treasureY +
        // 0.8. This matches the pass-to-glint tube.
        float descent = Vector3.Distance(new Vector3(0f, ringTopY, 0f), new Vector3(2.5f, treasureY + 0.8f, 0f));
        // Example: with green 100, via 40, two legs of 12 and a descent near 7, the final leg is
        // 29. Outside 8 to 36 the cave is rejected.
        float finalLeg = green - via - Vector3.Distance(squeeze, bendD) - Vector3.Distance(bendD, bendE) - descent;
        if (finalLeg < 8f || finalLeg > 36f) return null;
        int final = corner + Turn(roll, 32);
        Vector3 pass = Step(bendE, final, finalLeg, ringTopY);
        Tube(c, bendE, pass, TubeR(roll, 33), TubeR(roll, 34), false, false);
        Vector3 glint = Step(pass, final, 2.5f, treasureY + 0.8f);
        Tube(c, pass, glint, 2f, 2f, false, true);
        // Measures the route again on the real points, because pass and glint change height as
        // well. The result must land between 90 and 105.
        c.Route = via + Vector3.Distance(squeeze, bendD) + Vector3.Distance(bendD, bendE) + Vector3.Distance(bendE, pass) + Vector3.Distance(pass, glint);
        if (c.Route < 90f || c.Route > 105f) return null;
        c.Rooms.Add(new CaveRoom { C = glint, RH = 6f, RV = 3.4f, Treasure = true, Flat = true, Floor = treasureY });
        c.Pockets.Add(new Vector4(glint.x, pocketY, glint.z, 6.5f));
        // toLight is the final direction in XZ and across is that direction turned a quarter. Bags
        // sit 2.6 ahead and 1.9 to each side of the table, and the pearl sits 4 ahead.
        Vector3 toLight = new Vector3(DirX[final & 15], 0f, DirZ[final & 15]), across = new Vector3(-toLight.z, 0f, toLight.x);
        Vector3 table = new Vector3(glint.x, treasureY, glint.z);
        c.Bags.Add(R16(table + toLight * 2.6f - across * 1.9f));
        c.Bags.Add(R16(table + toLight * 2.6f + across * 1.9f));
        c.PearlSpot = R16(table + toLight * 4f);
        c.PearlRoll = FinalAscentSummitScree.Roll(roll, 40) < 0.5f;
        c.Head = FinalAscentSummitScree.Roll(roll, 41) < 0.5f ? 0 : 1;
        // Head selects Rooms[0] or Rooms[1], so Rooms must hold at least two entries at this
        // point.
        CaveRoom g = c.Rooms[c.Head];
        // The air spot sits 0.1 below the chosen room's top. A 1.4 pocket goes there and a 1.7
        // room goes 0.4 above it.
        float airY = FinalAscentGrow.Round16(g.C.y + g.RV - 0.1f);
        c.Air = new CaveRoom { C = R16(new Vector3(g.C.x, airY + 0.4f, g.C.z)), RH = 1.7f, RV = 1.7f };
        c.Pockets.Add(new Vector4(g.C.x, airY, g.C.z, 1.4f));
        // These are the polylines BoreSweep samples. The main one runs from 2 above ground through
        // each main bend to just above the treasure floor. The branch toward the Head room runs on
        // to eye, just above the air room.
        c.Bores.Add(new[] { R16(new Vector3(x, c.Ground + 2f, z)), hold, trap, bendA, squeeze, bendD, bendE, pass, new Vector3(glint.x, treasureY + 0.85f + 0.15f, glint.z) });
        Vector3 eye = new Vector3(g.C.x, airY + 0.4f + 0.2f, g.C.z);
        c.Bores.Add(c.Head == 0 ? new[] { bendA, bendB, eye } : new[] { bendA, bendB });
        c.Bores.Add(c.Head == 1 ? new[] { squeeze, bendC, eye } : new[] { squeeze, bendC });
        // Bounds runs last, after every tube, room and bore has been added.
        Bounds(c);
        return c;
    }

    /// <summary>
    /// Places 4 to 6 rim rocks: roll·3 floors to 0, 1 or 2, and Min guards a roll of exactly 1.
    /// Rock 0 has a fixed size at reach 3.8 toward facing, which is the flank or else a random
    /// direction. The rest are spread evenly over the 16 directions with a Turn offset.
    /// </summary>
    private static void RimOf(Layout lay, Cave c)
    {
        uint s = FinalAscentSummitScree.Mix(c.Seed, 0x21B, 0u);
        int count = 4 + Mathf.Min(2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 1) * 3f));
        int facing = c.Flank >= 0 ? c.Flank : Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 2) * 16f) & 15;
        for (int i = 0; i < count; i++)
        {
            // Example: with 4 rocks, rocks 1 to 3 sit 4, 8 and 12 steps from facing before the
            // Turn offset. The & applies to the whole sum.
            int away = i == 0 ? facing : facing + Mathf.RoundToInt(i * 16f / count) + Turn(s, 10 + i) & 15;
            float reach, rh, rv, ry;
            Vector3 dir = Vector3.zero;
            if (i == 0) { reach = 3.8f; rh = 1.9f; rv = 1.3f; ry = 0.65f; }
            else
            {
                bool close = i <= 2;
                rh = FinalAscentGrow.Round16(Mathf.Lerp(close ? 1.3f : 0.8f, close ? 1.8f : 1.2f, FinalAscentSummitScree.Roll(s, 20 + i)));
                rv = FinalAscentGrow.Round16(rh * Mathf.Lerp(0.75f, 1f, FinalAscentSummitScree.Roll(s, 30 + i)));
                ry = FinalAscentGrow.Round16(rh * Mathf.Lerp(0.6f, 0.85f, FinalAscentSummitScree.Roll(s, 40 + i)));
                // Rocks 1 and 2 are larger and nearer. Reach is capped so that reach + rh stays at
                // most CaveRockReach - 0.1.
                reach = Mathf.Min(Mathf.Lerp(close ? 3.9f : 4.6f, close ? 4.6f : 5.4f, FinalAscentSummitScree.Roll(s, 50 + i)), CaveRockReach - rh - 0.1f);
                int toward = Mathf.FloorToInt(FinalAscentSummitScree.Roll(s, 60 + i) * 16f) & 15;
                dir = new Vector3(DirX[toward], 0f, DirZ[toward]);
            }
            // If RimTry rejects a rock, it is tried once more on the opposite side, and the result
            // of that second try is ignored.
            if (RimTry(lay, c, i, away, reach, rh, rv, ry, dir)) continue;
            RimTry(lay, c, i, away + 8 & 15, reach, rh, rv, ry, dir);
        }
    }
}
