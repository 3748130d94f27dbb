using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;
internal static partial class FinalAscentStartCamp
{
    private static int ScatterRocks(Field f, Form m, PlateauPlot plot, List<FinalAscentSummitScree.Look> looks,
        uint seed, bool rim, FinalAscentStartSpots taken, ScatterTally tally)
    {
        if (looks.Count == 0) return 0;
        PathPlan crest = PathOf(f);
        List<int> pool = new();
        for (int x = 0; x < f.Nx; x++)
            for (int z = 0; z < f.Nz; z++)
            {
                float pxv = f.X(x), pzv = f.Z(z);
                // The rim pass takes only edge cells and the inner pass only the rest, so the two
                // passes never share cells.
                bool edge = Mathf.Max(SideOf(f, pxv), BackOf(f, pzv)) >= 0.40f;
                bool onCrest = crest != null && pzv - f.Z0 < 8f;
                if (m.Laid[x, z] && !onCrest && edge == rim && pzv < Front(f, m, x) - 10f
                    && (rim || Outside(f, pxv, pzv, 0f, 38f, 22f)))
                    pool.Add(x * f.Nz + z);
            }
        if (pool.Count == 0) return 0;
        float mul = rim ? Mathf.Min(f.Relief.RockMul, 1.25f) : f.Relief.RockMul;
        // Example, rim pass with mul 1: a pool of 400 gives min(64, 40) = 40. An inner pool of 480
        // gives min(40, 20) = 20.
        int target = Mathf.Min(Mathf.RoundToInt((rim ? 64 : 40) * mul), Mathf.RoundToInt(pool.Count * mul / (rim ? 10 : 24)));
        float rMin = rim ? 6f : 1.5f;
        float rGround = rim ? 16f : Mathf.Max(rMin, f.Style.RockMax);
        float rTilt = f.Style.RockTiltMax;
        int stones = rim ? 0 : Mathf.Max(1, Mathf.RoundToInt(target * FieldSeeds));

        int count = 0;
        // The try budget is 10 or 16 per target rock, so rejected tries end the loop.
        for (int t = 0; t < target * (rim ? 10 : 16) && count < target; t++)
        {
            uint s = FinalAscentSummitScree.Mix(seed, rim ? 20903u : 61921u, (uint)t);
            // Min keeps the index inside the pool if the roll reaches 1.
            int pick = pool[Mathf.Min(pool.Count - 1, (int)(FinalAscentSummitScree.Roll(s, 0) * pool.Count))];
            // Jitters up to 2 m either way within the 4 m cell.
            float px = f.X(pick / f.Nz) + (FinalAscentSummitScree.Roll(s, 1) - 0.5f) * 4f;
            float pz = f.Z(pick % f.Nz) + (FinalAscentSummitScree.Roll(s, 2) - 0.5f) * 4f;
            float tSize = FinalAscentSummitScree.Roll(s, 3);      // one size variate
            bool groundStone = !rim && count < stones;
            // Ground stones keep at least 40% of the size span. The others square the variate,
            // which favours small rocks. Example, rim pass: 6 + 10 * 0.25 = 8.5 m at tSize 0.5.
            float r = groundStone ? rMin + (rGround - rMin) * (0.4f + 0.6f * tSize)
                : rMin + (rGround - rMin) * tSize * tSize;
            if (!rim && !groundStone)
            {
                float nearWall = 0.5f * FinalAscentSummitScree.Smooth((pz - (f.Zf - FrontSpan)) / 60f);
                // Rocks already near this spot, or nearness to the far wall, raise the chance of
                // keeping it. It never falls below 0.3.
                float keep = Mathf.Max(0.3f + 0.7f * taken.RockNear(px, pz, 22f), nearWall);
                if (FinalAscentSummitScree.Roll(s, 8) > keep) continue;
            }
            if (!Free(f, px, pz, r, ClearWreck, 18f)) continue;   // 32 m plate disc, corridor gap scaled
            if (taken.Crowded(px, pz, r, true)) continue;
            var look = FinalAscentStartPool.PickBySize(looks, r, s, 0);
            if (look == null) continue;
            var face = FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(s, 9));
            float sc = r / face.Radius;
            float tall = face.Tall * sc;
            // Sighted may shift px sideways, and the check tests the new X on the plateau, in the
            // clear and uncrowded.
            if (!Sighted(f, ref px, pz, r, tall, seed, t, tally, true,
                    x => OnPlateau(f, m, x, pz, 10f) && Free(f, x, pz, r, ClearWreck, 18f)
                        && !taken.Crowded(x, pz, r, true))) continue;
            float sunk = 0.35f + FieldSeeds * FinalAscentSummitScree.Roll(s, 4);
            if (crest != null && pz - f.Z0 < 36f
                && !UnderCrest(f, m, crest, face, px, pz, sunk, rTilt, rMin, seed, ref sc, ref r)) continue;
            // UnderCrest may have shrunk sc and r, so the height is taken again.
            tall = face.Tall * sc;
            float sunkDepth = sunk * face.Tall * sc;
            // The base sits under the lowest ground within 60% of the radius. It is lowered by the
            // buried depth and the face's own low offset.
            float at = Lowest(f, m, px, pz, r * 0.6f, seed) - sunkDepth - face.Low * sc;
            if (PutRock(f, plot, look, face, "FA_StartRock", new Vector3(px, at, pz), s, sc, r, rTilt) == null)
            {
                // Not laid, not registered.
                tally.Refused++;
                continue;
            }
            // A rock is registered only after it is laid, so later crowding checks see it.
            taken.Add(new Spot { X = px, Z = pz, R = r, Rock = true });
            if (tall > 6f && InSightCone(f, px, pz, r)) tally.Inside++;
            count++;
        }
        return count;
    }

    // Shrinks a rock whose tilted top would rise above the crest line. Returns true only when
    // the rock still keeps its smallest radius.
    private static bool UnderCrest(Field f, Form m, PathPlan crest, FinalAscentStartPool.Face face,
        float px, float pz, float share, float tiltMax, float rMin, uint seed, ref float scale, ref float r)
    {
        // Pitch and roll each reach tiltMax, so the combined tilt reaches about 1.415 times
        // tiltMax. It is capped at 90 degrees.
        float sinT = Mathf.Sin(Mathf.Min(90f, tiltMax * 1.415f) * Mathf.Deg2Rad);
        float gap = f.Floor + f.Lift + CrestHeight(crest, px) - Ground(f, m, px, pz, seed);
        // Only the unburied share of the height counts, plus the rise of a tilted radius.
        float height = (face.Tall * (1f - share) + face.Radius * sinT) * scale;
        if (height <= gap) return true;
        // With height 10 and gap 8 the scale drops to 0.8. A negative gap gives scale 0, and r
        // then fails rMin.
        scale *= Mathf.Max(0f, gap) / height;
        r = face.Radius * scale;
        return r >= rMin;
    }

    // Lays one rock with a random yaw and a tilt of up to tiltMax on each axis.
    private static GameObject PutRock(Field f, PlateauPlot plot, FinalAscentSummitScree.Look look,
        FinalAscentStartPool.Face face, string name, Vector3 at, uint s, float scale, float r, float tiltMax)
    {
        float pitch = (FinalAscentSummitScree.Roll(s, 5) - 0.5f) * 2f * tiltMax;
        float roll = (FinalAscentSummitScree.Roll(s, 7) - 0.5f) * 2f * tiltMax;
        float yaw = FinalAscentSummitScree.Roll(s, 6) * 360f;
        return plot.Put(look.Source, name, at, yaw, Mathf.Sqrt(pitch * pitch + roll * roll),
            new Vector3(pitch, 0f, roll), face.Turn, scale,
            0, true, r >= 1.2f, f.Style.RockMaterial, "rock", 'r');
    }

    // Plants scattered over the buildable cells, thicker at the sides and near rocks.
    // Returns the number set.
    private static int ScatterDecor(Field f, Form m, PlateauPlot plot, List<FinalAscentSummitScree.Look> looks, uint seed,
        FinalAscentStartSpots taken, ScatterTally tally)
    {
        if (looks.Count == 0) return 0;
        List<int> pool = new();                     // buildable cells
        for (int x = 0; x < f.Nx; x++)
            for (int z = 0; z < f.Nz; z++)
                if (m.Laid[x, z] && Steep(m, x, z) <= 0.7f && f.Z(z) < Front(f, m, x) - 2f
                    && Free(f, f.X(x), f.Z(z), 0f, 30f, 30f)) pool.Add(x * f.Nz + z);
        // One plant per eight pool cells at most, capped at MostDecor.
        int target = Mathf.Min(MostDecor, pool.Count / 8);
        int count = 0, heavy = 0, big = 0;
        for (int t = 0; t < target * 10 && count < target; t++)
        {
            uint s = FinalAscentSummitScree.Mix(seed, 57024u, (uint)t);
            int pick = pool[Mathf.Min(pool.Count - 1, (int)(FinalAscentSummitScree.Roll(s, 0) * pool.Count))];
            float px = f.X(pick / f.Nz) + (FinalAscentSummitScree.Roll(s, 1) - 0.5f) * 4f;
            float pz = f.Z(pick % f.Nz) + (FinalAscentSummitScree.Roll(s, 2) - 0.5f) * 4f;
            // Side-weighted like the rock scatters.
            float side = Mathf.Max(Mathf.Max(SideOf(f, px), BackOf(f, pz)), FinalAscentSummitScree.Smooth((pz - (f.Zf - 60f)) / 60f));
            side = Mathf.Max(side, taken.RockNear(px, pz, 12f));
            // After eight plants, nearness to groves raises the chance too, which clusters them.
            if (count >= 8) side = Mathf.Max(side, 0.7f * taken.GroveNear(px, pz, 9f));
            if (FinalAscentSummitScree.Roll(s, 3) > FieldSeeds + 0.8f * side) continue;
            // Heavy and big looks may be picked only while under their caps.
            bool useHeavy = heavy < MostHeavy;
            bool useBig = big < MostBig;
            var look = FinalAscentSummitScree.Pick(looks, s, useHeavy, useBig);
            if (look == null) continue;
            // Scale runs 0.85 to 1.2.
            float sc = 0.85f + 0.35f * FinalAscentSummitScree.Roll(s, 4);
            float r = look.Radius * sc;
            if (!Free(f, px, pz, r, 30f, 30f)) continue;
            if (taken.Crowded(px, pz, r, false)) continue;
            float tall = look.Tall * sc;
            if (!Sighted(f, ref px, pz, r, tall, seed, t, tally, false,
                    x => OnPlateau(f, m, x, pz, 2f) && Free(f, x, pz, r, 30f, 30f)
                        && !taken.Crowded(x, pz, r, false))) continue;
            float at = Ground(f, m, px, pz, seed) - 0.15f;  // half buried: roots into the crust
            if (PutPlant(plot, look, "FA_StartDecor_" + look.Name, new Vector3(px, at, pz),
                    FinalAscentSummitScree.Roll(s, 5) * 360f, sc, r, tall) == null)
            {
                tally.Refused++;
                continue;
            }
            taken.Add(new Spot { X = px, Z = pz, R = r, Rock = false });
            if (tall > 6f && InSightCone(f, px, pz, r)) tally.Inside++;
            if (look.Heavy) heavy++;
            if (look.Big) big++;
            count++;
        }
        return count;
    }

    // One settled plant; a small one counts as cover.
    private static GameObject PutPlant(PlateauPlot plot, FinalAscentSummitScree.Look look, string name,
        Vector3 at, float yaw, float k, float r, float tall)
    {
        // A plant counts as cover only when both its height and radius are at most 1.5 m.
        bool cover = tall <= 1.5f && r <= 1.5f;
        // A near-zero unit width falls back to 1, so the scale never collapses to zero.
        float local = look.Unit.x > 1e-3f ? look.Unit.x : 1f;
        return plot.Put(look.Source, name, at, yaw, 0f, Vector3.zero, local * k,
            0, !cover, look.Big, null, cover ? "cover" : "plant", 'd');
    }

    // The front line over cell column x, no further than Zf.
    private static float Front(Field f, Form m, int x)
    {
        // A cell column keeps behind both of its corner fronts.
        return Mathf.Min(Mathf.Min(m.FrontZ[x], m.FrontZ[x + 1]), f.Zf);
    }

    // Clear of the anchor, of the plot's hulls, and of the trail lane near the anchor.
    private static bool Free(Field f, float px, float pz, float r, float clear, float side)
    {
        if (!Outside(f, px, pz, r, clear, side)) return false;
        // Nothing settles within 4 m of a plot hull.
        if (f.Plot != null && f.Plot.HullGap(px, pz) < r + 4f) return false;
        Vector3 anchor = f.Anchor;
        // A disc wholly more than 10 m behind the anchor skips the trail rule. Anywhere else it
        // must stay 12 m plus r off the trail.
        return pz + r <= anchor.z - 10f || LaneGap(f, px, pz, r) >= 12f + r;
    }

    // Clear of the anchor on the squared distance: the front clearance inside the fan sector
    // (or without a plot), the side clearance outside it.
    private static bool Outside(Field f, float px, float pz, float r, float front, float side)
    {
        Vector3 anchor = f.Anchor;
        // The sector test uses a margin 6 m wider than the front clearance.
        float need = f.Plot == null || f.Plot.InFanSector(px, pz, r, front + 6f) ? front : side;
        float dx = px - anchor.x;
        float dz = pz - anchor.z;
        // Squared distances avoid a root. Example: need 38 and r 2 require at least 1600.
        return dx * dx + dz * dz >= (need + r) * (need + r);
    }

    // The distance from px to the trail, tested at the disc's centre and at both extremes of
    // its radius along z.
    private static float LaneGap(Field f, float px, float pz, float r)
    {
        // The trail can curve, so the closest of three samples along the disc counts.
        return Mathf.Min(Mathf.Min(Mathf.Abs(px - PathX(f, pz)),
            Mathf.Abs(px - PathX(f, pz - r))), Mathf.Abs(px - PathX(f, pz + r)));
    }

    // Over a laid cell, at least the given distance behind the front.
    private static bool OnPlateau(Field f, Form m, float px, float pz, float behind)
    {
        // FloorToInt sends points just before X0 or Z0 to -1, so they fail the bounds test.
        int x = Mathf.FloorToInt((px - f.X0) / 4f);
        int z = Mathf.FloorToInt((pz - f.Z0) / 4f);
        return x >= 0 && z >= 0 && x < f.Nx && z < f.Nz && m.Laid[x, z]
            && pz < Front(f, m, x) - behind;
    }

    // Anything taller than 6 m inside the sight cone moves to the cone's edge.
    // Returns false when it cannot fit there. Rocks and plants share this call.
    private static bool Sighted(Field f, ref float px, float pz, float r, float tall, uint seed, int t,
        ScatterTally tally, bool rock, Func<float, bool> fits)
    {
        if (tall <= 6f || !InSightCone(f, px, pz, r)) return true;
        float side = OutOfSightCone(f, px, pz, r, seed, t);
        // A NaN shift, a shift that still overlaps the cone, or a spot that fails the check blocks
        // the item.
        if (float.IsNaN(side) || InSightCone(f, side, pz, r) || !fits(side))
        {
            tally.Blocked++;
            return false;
        }
        px = side;
        if (rock) tally.Rocks++; else tally.Plants++;
        return true;
    }

    // Whether a disc overlaps the sight cone: the distance to its axis within ahead * SightTan + r,
    // the distance along it inside its length. No root.
    internal static bool InSightCone(Field f, float x, float z, float r)
    {
        if (!SightAxis(f, out float ax, out float az, out float dx, out float dz, out float length)) return false;
        float ex = x - ax, ez = z - az;
        float ahead = ex * dx + ez * dz;
        // Only the part in front of the anchor and up to the axis length counts.
        if (ahead <= 0f || ahead > length) return false;
        // The axis is a unit vector, so the cross product is the perpendicular distance. The
        // allowed width grows with the distance ahead.
        return Mathf.Abs(ex * dz - ez * dx) < ahead * SightTan + r;
    }

    // The X, for a disc centre z, where it clears the cone edge on its own side; a disc on the
    // axis goes the way the seed says. NaN where the edge cannot be reached by moving along X.
    internal static float OutOfSightCone(Field f, float x, float z, float r, uint seed, int t)
    {
        if (!SightAxis(f, out float ax, out float az, out float dx, out float dz, out _)) return x;
        float e = x - ax;
        float c = z - az;
        float pos = e * dx + c * dz;                 // ahead along the axis
        float perp = e * dz - c * dx;                // positive on the right
        // A disc exactly on the axis picks its side from the seed and try index, so a rerun with
        // the same seed moves it the same way.
        float sign = perp > 0f ? 1f : perp < 0f ? -1f
            : FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, SaltSight, (uint)t), 0) < 0.5f ? -1f : 1f;
        // Moving X by d changes the perpendicular offset by dz*d and the distance along the axis
        // by dx*d, so the clearance on this side changes at rate a. Example: an axis along +z with
        // SightTan 0.5, pos 20, perp 4 and r 2 needs 10 + 2 + 0.5 - 4 = 8.5 more, so x moves by
        // 8.5.
        float a = sign * dz - dx * SightTan;         // d(cone coordinate)/dx at the overlap limit
        // Below 0.3 the shift goes the wrong way or grows too large, so no X is given.
        if (sign * a < 0.3f) return float.NaN;
        return x + (pos * SightTan + r + 0.5f - sign * perp) / a;
    }

    // The cone's origin, axis and length: the anchor to the trail at Zf.
    // False when that is less than 1 m; there is no cone.
    private static bool SightAxis(Field f, out float ax, out float az, out float dx, out float dz, out float length)
    {
        Vector3 anchor = f.Anchor;
        ax = anchor.x;
        az = anchor.z;
        dx = PathX(f, f.Zf) - ax;
        dz = f.Zf - az;
        length = Mathf.Sqrt(dx * dx + dz * dz);
        // The 1 m limit also keeps the normalising division off tiny lengths.
        if (length < 1f) return false;
        dx /= length;
        dz /= length;
        return true;
    }

    // How many standing rocks lie near each of the nominal spawn spots: one ahead of the anchor
    // and three arcs around it. Logging only.
    private static string SafetyLine(Field f, FinalAscentStartSpots taken)
    {
        Vector3 anchor = f.Anchor;
        List<int> clears = new() { taken.RocksWithin(anchor.x, anchor.z + 8f, 10f, 16f) };
        // Arcs of 5, 6 and 7 points at 12, 16 and 20 m plus the point ahead make 19 points.
        int[] points = { 5, 6, 7 };
        float[] rims = { 12f, 16f, 20f };
        for (int rim = 0; rim < points.Length; rim++)
            for (int p = 0; p < points[rim]; p++)
            {
                // Points spread over 90 degrees from MarkZMin with both ends included. Every arc
                // has more than one point, so the divisor is never zero.
                float azim = (MarkZMin + 90f * p / (points[rim] - 1)) * Mathf.Deg2Rad;
                clears.Add(taken.RocksWithin(anchor.x + rims[rim] * Mathf.Sin(azim),
                    anchor.z + rims[rim] * Mathf.Cos(azim), 10f, 16f));
            }
        // Once sorted, index 0 is the minimum and Count/2 the median.
        clears.Sort();
        return $"Start safety: standable rocks within {10f:F0} m of each spawn: min {clears[0]}, " +
               $"median {clears[clears.Count / 2]} ({clears.Count} nominal fan points, measured only).";
    }

    private static string Names(List<FinalAscentSummitScree.Look> rocks, List<FinalAscentSummitScree.Look> green)
    {
        // Names from both lists, each once, in first-seen order.
        var seen = new List<string>();
        foreach (List<FinalAscentSummitScree.Look> pool in new[] { rocks, green })
            foreach (FinalAscentSummitScree.Look it in pool)
                if (!seen.Contains(it.Name)) seen.Add(it.Name);
        return seen.Count > 0 ? string.Join("/", seen) : "no template";
    }

    // The fan's mesh on the grid: every corner's height, the deep flags, and the laid and
    // hidden cells.
    private static Form Shape(Field f, uint seed)
    {
        int nx = f.Nx, nz = f.Nz;
        var m = new Form();
        m.Corner = new float[nx + 1, nz + 1];
        m.Deep = new bool[nx + 1, nz + 1];
        m.Laid = new bool[nx, nz];
        m.Hidden = new bool[nx, nz];
        m.FrontZ = new float[nx + 1];
        m.Snap = new int[nx + 1];
        m.BankEnd = new float[nx + 1];
        float water = f.WaterTop + 0.6f;
        int[] snapCol = FrontCells(f);
        Vector3 anchor = f.Anchor;
        bool soft = SoftJoins(f);
        for (int x = 0; x <= nx; x++)
        {
            Join join = JoinAt(f, snapCol, x, seed);
            bool rim = join.Rim, onFan = join.Col >= 0, bank = join.Bank;
            float frontZ = join.Z, frontY = join.Y, slope = join.Slope;
            float cx = f.CornerX(x);
            // A soft join off a bank keeps the column at one level with its own ramp.
            bool softSub = soft && onFan && !bank;
            float softRamp = softSub ? SoftRamp(f, x, frontY) : 24f;
            // Only a rim column snaps its front to a corner row.
            int snap = rim ? Mathf.FloorToInt((frontZ - f.Z0) / 4f + 0.5f) : -1;
            // A row outside 0..nz means no snap.
            m.Snap[x] = snap >= 0 && snap <= nz ? snap : -1;
            m.FrontZ[x] = frontZ;
            m.BankEnd[x] = bank ? frontZ : float.NegativeInfinity;
            if (onFan) m.Joined++;
            if (m.Snap[x] >= 0) m.Rimmed++;
            if (bank) m.Banked++;
            for (int z = 0; z <= nz; z++)
            {
                float cz = f.CornerZ(z);
                float surf = Surface(f, cx, cz, seed);
                float own = OwnNear(f.Own, nx, nz, x, z);
                // A soft column keeps the join level; others clamp it to 18 m of the surface.
                float level = softSub ? frontY : Mathf.Clamp(frontY, surf - 18f, surf + 18f);
                // Corners in front of the join belong to the band.
                bool inBand = m.Snap[x] >= 0 ? z < m.Snap[x] : cz <= frontZ;
                float raw;
                float bankEnd = float.NegativeInfinity;
                if (!onFan)
                    raw = cz > f.Zf ? float.NaN : surf;               // off the fan: the surface, up to Zf
                else if (z == m.Snap[x])
                    raw = level;                                      // the band's shared corner
                else if (inBand)
                {
                    // The band eases from the surface to the join level over the ramp.
                    raw = surf + (level - surf) * FinalAscentSummitScree.Smooth(((cz - (frontZ - softRamp)) / softRamp));
                    // A bank keeps the band's height, capped at the water, as its floor.
                    bankEnd = bank && cz > frontZ - 24f ? Mathf.Min(raw, water) : float.NegativeInfinity;
                }
                else if (bank)
                {
                    // Past a bank the ground drops from the water level along the slope, no
                    // lower than the own-map low.
                    float under = OwnLow(f.Own, nx, nz, x, z);
                    // Example: slope 0.5 and 10 m past the front give water - 5.
                    float drop = water - slope * (cz - frontZ);
                    raw = cz > frontZ + 24f || float.IsNaN(under) ? float.NaN
                        : Mathf.Max(drop, under - 0.4f);
                    m.Deep[x, z] = own > raw + 6f;
                    // The bank's end follows the last corner, plus one 4 m cell, where the slope
                    // still lies above the own-map low.
                    if (!float.IsNaN(raw) && drop > under - 0.4f) m.BankEnd[x] = cz + 4f;
                }
                else if (cz <= frontZ + 12f && !float.IsNaN(own))
                {
                    // Within 12 m past the front a cell floor survives, drawn below the own map.
                    float buried = f.Stone || f.Plates ? own : OwnLow(f.Own, nx, nz, x, z);
                    raw = Mathf.Min(level, buried - 0.4f);
                    m.Deep[x, z] = !softSub && own > level + 6f;
                }
                else raw = float.NaN;
                // Inside the band and 30 m clear of the anchor, an own sample near the corner
                // draws it down or marks it deep.
                float ddx = cx - anchor.x, ddz = cz - anchor.z;
                // 900 is 30 m squared.
                if (!float.IsNaN(raw) && !float.IsNaN(own) && inBand && ddx * ddx + ddz * ddz >= 900f)
                {
                    if (own > raw + 6f) m.Deep[x, z] = !softSub;
                    else if (own > raw - 3f)
                        raw = Mathf.Max(Mathf.Min(raw, own - 0.4f), bankEnd);
                }
                // BankAt runs last and may still change the corner.
                BankAt(f, m, x, z, cz, surf, ref raw);
                m.Corner[x, z] = raw;
            }
        }
        // Edges and easing change corners before cells are classed, because a cell is laid only
        // when all four of its corners exist.
        ShapeEdges(f, m, seed);
        EaseSteps(f, m);
        for (int x = 0; x < nx; x++)
            for (int z = 0; z < nz; z++)
            {
                // A cell is laid when all four of its corners exist and not all are deep; a
                // fully deep cell is hidden instead.
                bool has = !float.IsNaN(m.Corner[x, z]) && !float.IsNaN(m.Corner[x + 1, z])
                    && !float.IsNaN(m.Corner[x, z + 1]) && !float.IsNaN(m.Corner[x + 1, z + 1]);
                bool buried = m.Deep[x, z] && m.Deep[x + 1, z] && m.Deep[x, z + 1] && m.Deep[x + 1, z + 1];
                m.Laid[x, z] = has && !buried;
                m.Hidden[x, z] = has && buried;
                if (m.Laid[x, z]) m.Cells++;
            }
        // Trimming runs after the count because it decrements Cells.
        TrimPiers(f, m);
        return m;
    }

    // Near the front, narrow runs of laid cells with no own ground between cells that are not
    // hidden are dropped, and so are laid cells not linked to the rest of the fan.
    private static void TrimPiers(Field f, Form m)
    {
        if (!f.Plates || f.Stone || SoftJoins(f)) return;
        // The edge plan is used only when it was built for this form.
        var plan = _edges != null && ReferenceEquals(_edges.Of, m) ? _edges : null;
        var drop = new List<int>();
        for (int z = 0; z < f.Nz; z++)
        {
            if (f.Z(z) < f.Zf - 24f) continue;
            for (int x = 0; x < f.Nx; )
            {
                if (!m.Laid[x, z]) { x++; continue; }
                int left = x;
                while (x < f.Nx && m.Laid[x, z]) x++;
                int right = x - 1;
                bool borders = left > 0 && right < f.Nx - 1 && !m.Hidden[left - 1, z] && !m.Hidden[right + 1, z];
                // Only runs of one or two cells qualify, and only when both flanks are inside the
                // grid and not hidden.
                for (int c = left; borders && right - left < 2 && c <= right; c++)
                    if (float.IsNaN(f.Own[c, z]) && !OnPath(f, c) && !OnScree(plan, c)) drop.Add(c * f.Nz + z);
            }
        }
        // Each cell enters drop at most once, so Cells stays exact.
        foreach (int i in drop) { m.Laid[i / f.Nz, i % f.Nz] = false; m.Cells--; }

        // Cells linked to the back of the fan stay; the rest near the front become gaps.
        var keep = new bool[f.Nx, f.Nz];
        var through = new Stack<int>();
        for (int x = 0; x < f.Nx; x++)
            for (int z = 0; z < f.Nz && f.Z(z) < f.Zf - 24f; z++)
                if (m.Laid[x, z] || m.Hidden[x, z]) { keep[x, z] = true; through.Push(x * f.Nz + z); }
        while (through.Count > 0)
        {
            int at = through.Pop(), x = at / f.Nz, z = at % f.Nz;
            for (int step = 0; step < 4; step++)
            {
                int px = x + (step == 0 ? -1 : step == 1 ? 1 : 0);
                int pz = z + (step == 2 ? -1 : step == 3 ? 1 : 0);
                if (px < 0 || pz < 0 || px >= f.Nx || pz >= f.Nz) continue;
                if (!(m.Laid[px, pz] || m.Hidden[px, pz])) continue;
                if (keep[px, pz]) continue;
                keep[px, pz] = true;
                through.Push(px * f.Nz + pz);
            }
        }
        for (int x = 0; x < f.Nx; x++)
            for (int z = 0; z < f.Nz; z++)
                if (m.Laid[x, z] && !keep[x, z] && f.Z(z) >= f.Zf - 24f && !OnPath(f, x) && !OnScree(plan, x))
                {
                    m.Laid[x, z] = false;
                    m.Cells--;
                    drop.Add(x * f.Nz + z);
                }
        // The list holds cells from both trims. A corner is cleared only when no remaining laid or
        // hidden cell uses it and it is not a scree column.
        foreach (int i in drop)
        {
            int x = i / f.Nz, z = i % f.Nz;
            for (int p = 0; p < 4; p++)
            {
                // The low two bits pick the cell's four corners: (x,z), (x+1,z), (x,z+1),
                // (x+1,z+1).
                int px = x + (p & 1), pz = z + (p >> 1);
                if (CornerUsed(f, m, px, pz) || plan != null && plan.Scree != null && plan.Scree[px]) continue;
                m.Corner[px, pz] = float.NaN;
                m.Deep[px, pz] = false;
            }
        }
    }

    private static bool OnScree(EdgePlan plan, int x)
    {
        // A cell column spans corners x and x+1.
        return plan != null && plan.Scree != null && (plan.Scree[x] || plan.Scree[x + 1]);
    }

    private static bool CornerUsed(Field f, Form m, int x, int z)
    {
        // Checks the up to four cells that share this corner.
        for (int dx = x - 1; dx <= x; dx++)
            for (int dz = z - 1; dz <= z; dz++)
                if (dx >= 0 && dz >= 0 && dx < f.Nx && dz < f.Nz && (m.Laid[dx, dz] || m.Hidden[dx, dz]))
                    return true;
        return false;
    }

    // Neighbouring corners rise at most 2.4 m above each other; two passes, each a forward and
    // a backward sweep.
    private static void EaseSteps(Field f, Form m)
    {
        if (!f.Plates || f.Stone || SoftJoins(f)) return;
        const float step = 2.4f;
        float[,] floors = EaseFloors(f, m);
        // Each pass sweeps forward from lower-index neighbours and then backward from higher ones,
        // so a cap spreads both ways.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int x = 0; x <= f.Nx; x++)
                for (int z = 0; z <= f.Nz; z++)
                {
                    EaseCorner(f, m, floors, x, z, x - 1, z, step);
                    EaseCorner(f, m, floors, x, z, x, z - 1, step);
                }
            for (int x = f.Nx; x >= 0; x--)
                for (int z = f.Nz; z >= 0; z--)
                {
                    EaseCorner(f, m, floors, x, z, x + 1, z, step);
                    EaseCorner(f, m, floors, x, z, x, z + 1, step);
                }
        }
    }

    // Caps a corner at its neighbour plus the step, but never below a scree seed's foot plus
    // 3 m or the corner's floor.
    private static void EaseCorner(Field f, Form m, float[,] floors, int x, int z, int nx, int nz, float step)
    {
        // Corners more than 48 m before Zf and those within 16 m of the path end are never eased.
        if (nx < 0 || nz < 0 || nx > f.Nx || nz > f.Nz || float.IsNaN(m.Corner[x, z])
            || float.IsNaN(m.Corner[nx, nz]) || f.CornerZ(z) < f.Zf - 48f
            || Mathf.Abs(f.CornerX(x) - f.PathEnd) <= 16f) return;
        float seedGap = _edges != null && ReferenceEquals(_edges.Of, m) && _edges.Scree != null && _edges.Scree[x]
            && !float.IsNaN(_edges.Foot[x]) ? _edges.Foot[x] + 3f : float.NegativeInfinity;
        float floor = Mathf.Max(seedGap, floors[x, z]);
        // A corner is only ever lowered, never raised, and never below its floor. Example: corner
        // 10, neighbour 5 and floor 8 give max(7.4, 8) = 8.
        m.Corner[x, z] = Mathf.Max(Mathf.Min(m.Corner[x, z], m.Corner[nx, nz] + step), Mathf.Min(m.Corner[x, z], floor));
    }

    // The lowest each corner may be eased to: the discs of the marked pads and the shelves of
    // the ponds.
    private static float[,] EaseFloors(Field f, Form m)
    {
        var floors = new float[f.Nx + 1, f.Nz + 1];
        for (int x = 0; x <= f.Nx; x++)
            for (int z = 0; z <= f.Nz; z++)
                floors[x, z] = float.NegativeInfinity;
        // Pads count only when the marks were made for this field.
        if (MarkPads.Count > 0 && ReferenceEquals(f, _markField) && f.Mounds != null)
            foreach (MarkPad it in MarkPads)
            {
                float level = it.Flat > 0f ? MarkPadLevel(f, it) : float.NaN;
                if (float.IsNaN(level)) continue;
                FloorDisc(f, m, floors, it.X, it.Z, it.Flat + 2f, level);
            }
        WaterPlan water = _water;
        if (water != null && ReferenceEquals(water.Of, f))
            foreach (WaterPond pool in water.Ponds) FloorDisc(f, m, floors, pool.X, pool.Z, pool.Shelf, pool.Top);
        return floors;
    }

    // Raises the floor inside a disc to the level, never above the corner itself.
    private static void FloorDisc(Field f, Form m, float[,] floors, float cx, float cz, float r, float level)
    {
        for (int x = 0; x <= f.Nx; x++)
        {
            float dx = f.CornerX(x) - cx;
            for (int z = 0; z <= f.Nz; z++)
            {
                float dz = f.CornerZ(z) - cz;
                float m2 = m.Corner[x, z];
                if (dx * dx + dz * dz <= r * r && !float.IsNaN(m2))
                    floors[x, z] = Mathf.Max(floors[x, z], Mathf.Min(m2, level));
            }
        }
    }

    private static bool OnPath(Field f, int x)
    {
        return Mathf.Abs(f.X(x) - f.PathEnd) <= 16f;
    }
}
