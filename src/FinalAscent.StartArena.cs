/*
 * Builds the start arena's ground from small field functions and keeps a ledger of placed discs
 * for spacing tests. FinalAscentStartRelief holds no state: it turns a roll into one of sixteen
 * wind directions and gives per-point values, such as openness, dune height, terrace height and
 * signed distances to boxes and capsules, which callers multiply or add. FinalAscentStartSpots
 * records spots with Add and then answers crowding, blocking, nearness and counting queries
 * against them. Those queries gather candidates from a grid of 8-unit cells and scan every spot
 * when a value can't be indexed, counting their work for Line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
namespace TrueFinalAscent
{
    internal static class FinalAscentStartRelief
    {
        // Sixteen at 22.5 degrees.
        internal const int Directions = 16;
        /// <summary>
        /// Open feeds Smooth the margin Zf - 24 - z, so the closed band at the plot's far edge
        /// begins 24 units short of Zf.
        /// </summary>
        private const float JoinRamp = 24f;

        /// <summary>
        /// Masking with Directions - 1 wraps any index into 0..15, negatives included: k = -1 gives
        /// 15 and k = 17 gives 1. This works because Directions is a power of two.
        /// </summary>
        internal static float DirX(int k) { return DirXs[k & (Directions - 1)]; }
        internal static float DirZ(int k) { return DirZs[k & (Directions - 1)]; }

        // The compass yaw of the same direction, in 0..360.
        internal static float Yaw(int k) { return (90f - 360f / Directions * (k & (Directions - 1)) + 360f) % 360f; }

        // The ONE roll->wind conversion. r==1 belongs to direction 15, never to a direction 16.
        internal static int Pick(float roll)
        {
            // Truncation splits 0..1 into sixteen equal bins: 0.5 gives 8 and 0.99 gives 15. The
            // clamp also turns any roll below 0 into 0 and any roll above 1 into 15.
            return Mathf.Clamp((int)(roll * Directions), 0, Directions - 1);
        }

        // How open the ground is: 0 near the anchor, on the path, at the join ramp and
        // along the plot's edges; 1 out in the open, with smooth fades in between.
        internal static float Open(FinalAscentStartPlot p, float x, float z, float lane, float fade)
        {
            // Each factor is Smooth of a signed margin divided by fade, so fade sets the width of
            // every transition, and the factors multiply, so closing any one zone closes the
            // point. This first factor keeps a 30-unit radius round the anchor closed: with fade
            // 10, a point 35 units out passes 0.5 to Smooth.
            float dx = x - p.Anchor.x, dz = z - p.Anchor.z;
            float open = FinalAscentSummitScree.Smooth((Mathf.Sqrt(dx * dx + dz * dz) - 30f) / fade);
            if (z > p.Anchor.z)
            {
                // The path lane only applies beyond the anchor in z, and points within lane of
                // PathX(z) get a negative margin. Behind the anchor, only the disc and the edge
                // margins apply.
                open *= FinalAscentSummitScree.Smooth((Mathf.Abs(x - p.PathX(z)) - lane) / fade);
            }
            open *= FinalAscentSummitScree.Smooth((p.Zf - JoinRamp - z) / fade);
            // Side margins sit 42 units in from Left and Right, and the near margin 36 units past
            // Z0.
            open *= FinalAscentSummitScree.Smooth((x - (p.Left + 42f)) / fade);
            open *= FinalAscentSummitScree.Smooth((p.Right - 42f - x) / fade);
            return open * FinalAscentSummitScree.Smooth((z - (p.Z0 + 36f)) / fade);
        }

        // Dunes across the wind direction. Phase 0 is the crest, s = ratio/(ratio+1) the
        // share of a cycle on the rising side. Returns 0..height.
        internal static float Dune(float x, float z, int wind, float height, float wavelength, float ratio, uint seed)
        {
            // Projects the point onto the wind direction (accrete, counted in wavelengths) and
            // onto its perpendicular (across). Crest lines therefore run along across.
            float cos = DirX(wind), sin = DirZ(wind);
            float accrete = (x * cos + z * sin) / wavelength;
            float across = (z * cos - x * sin) / wavelength;
            // Noise sampled along the crest shifts the phase by 0.35 * (2n - 1) cycles, which
            // bends each crest instead of leaving it straight.
            accrete += 0.35f * (2f * FinalAscentSummitScree.Noise(across * 0.8f, 3.5f, seed) - 1f);
            float phase = accrete - Mathf.Floor(accrete);
            // The cycle splits at s: ratio 3 gives s = 0.75, so the first branch covers phase
            // 0..0.75 and the second covers 0.75..1. Ratio 0 gives s = 0, and only the second
            // branch is used.
            float s = ratio / (ratio + 1f);
            float wave = phase < s
                ? FinalAscentSummitScree.Smooth(phase / s)
                : 1f - FinalAscentSummitScree.Smooth((phase - s) / (1f - s));
            // A second noise, at half frequency and on a seed xored with a constant so that it
            // differs from the bend noise, scales the height by 0.55 plus 0.45 times that noise.
            float length = 0.55f + 0.45f * FinalAscentSummitScree.Noise(accrete * 0.5f, across * 0.5f, seed ^ 0x9E37u);
            return height * length * wave;
        }

        // A flight of steps: the riser sits at the END of every tread.
        internal static float Terrace(float d, float width, int steps, float rise, float riser)
        {
            // A non-positive distance or step count gives ground level 0.
            if (d <= 0f || steps <= 0) return 0f;
            // Example with width 4, riser 1 and rise 0.5: d = 6.5 lies on tread 1 with along 2.5,
            // so the ramp argument is -0.5. The riser to tread 2 starts at along 3 and ends at
            // along 4.
            float tread = Mathf.Floor(d / width);
            // Past the last tread, the height holds at the full climb of rise * steps.
            if (tread >= steps) return rise * steps;
            float along = d - tread * width;
            return rise * (tread + FinalAscentSummitScree.Smooth((along - (width - riser)) / riser));
        }

        // ---- rounded rectangles ---------------------------------------------
        // Signed distance to a rounded rectangle turned to a direction: negative inside.
        internal static float Box(float x, float z, float cx, float cz, int dir, float halfLong, float halfWide, float round)
        {
            // Works in the box's own frame: along is measured on the direction and side on its
            // perpendicular. Each is folded by Abs and shrunk by round, so the corners come out
            // rounded.
            float dx = x - cx, dz = z - cz;
            float along = Mathf.Abs(dx * DirX(dir) + dz * DirZ(dir)) - (halfLong - round);
            float side = Mathf.Abs(dz * DirX(dir) - dx * DirZ(dir)) - (halfWide - round);
            float outAlong = Mathf.Max(along, 0f);
            float outSide = Mathf.Max(side, 0f);
            // Outside the box, this is the distance to the shrunk box; inside, it is the larger
            // negative axis value; round is then subtracted. With dir 0, halfLong 10, halfWide 4
            // and round 2, a point 12 along gives 4 - 2 = 2, and the centre gives -2 - 2 = -4, its
            // distance to the long sides.
            return Mathf.Sqrt(outAlong * outAlong + outSide * outSide) + Mathf.Min(Mathf.Max(along, side), 0f) - round;
        }

        // Stacked tiers inside a rounded rectangle, each inset further from the edge.
        internal static float Mesa(float x, float z, float cx, float cz, int dir, float halfLong, float halfWide, float round, int steps, float rise, float riser, float inset)
        {
            // Negated so that depth inside is positive. Tier i starts ramping once the point is i
            // * inset past the edge and climbs over riser, so the heights add up to at most steps
            // * rise.
            float inside = -Box(x, z, cx, cz, dir, halfLong, halfWide, round);
            float height = 0f;
            for (int i = 0; i < steps; i++)
            {
                height += rise * FinalAscentSummitScree.Smooth((inside - i * inset) / riser);
            }
            return height;
        }

        // 1 inside the circle, fading to 0 over the rim.
        internal static float Disc(float x, float z, float cx, float cz, float r, float rim)
        {
            float dx = x - cx, dz = z - cz;
            return 1f - FinalAscentSummitScree.Smooth((Mathf.Sqrt(dx * dx + dz * dz) - r) / rim);
        }

        // Signed distance to a capsule between two points.
        internal static float Capsule(float x, float z, float ax, float az, float bx, float bz, float r)
        {
            float sx = bx - ax, sz = bz - az;
            float px = x - ax, pz = z - az;
            float lengthSq = sx * sx + sz * sz;
            // A zero-length segment gives t = 0, so the capsule becomes a disc of radius r round
            // a. Otherwise t clamps the projection to the segment's ends.
            float t = lengthSq > 0f ? Mathf.Clamp01((px * sx + pz * sz) / lengthSq) : 0f;
            float ox = px - sx * t, oz = pz - sz * t;
            return Mathf.Sqrt(ox * ox + oz * oz) - r;
        }

        /// <summary>
        /// Unit vectors of the sixteen directions: index 0 points along +x, 4 along +z, 8 along -x
        /// and 12 along -z.
        /// </summary>
        private static readonly float[] DirXs = new float[] { 1f, 0.9238795f, 0.7071068f, 0.3826834f, 0f, -0.3826834f, -0.7071068f, -0.9238795f, -1f, -0.9238795f, -0.7071068f, -0.3826834f, 0f, 0.3826834f, 0.7071068f, 0.9238795f };
        private static readonly float[] DirZs = new float[] { 0f, 0.3826834f, 0.7071068f, 0.9238795f, 1f, 0.9238795f, 0.7071068f, 0.3826834f, 0f, -0.3826834f, -0.7071068f, -0.9238795f, -1f, -0.9238795f, -0.7071068f, -0.3826834f };
    }

    // Start spots - ONE ledger per arena, indexed on a grid so a spacing test only
    // looks at the discs near it. Discs that cannot be indexed are always tested.
    internal sealed class FinalAscentStartSpots
    {
        /// <summary>
        /// Grid cell size; a disc is listed in every cell that its bounding square overlaps.
        /// </summary>
        private const float Cell = 8f;
        private const float Pad = 0.5f;
        /// <summary>
        /// When set, each Crowded and Nearest answer is recomputed by the full scan, and any
        /// difference is counted in _mismatches.
        /// </summary>
        internal static readonly bool Verify;

        /// <summary>
        /// Every added spot, in order. A spot's index in this list is what the cells and _loose
        /// store.
        /// </summary>
        private readonly List<FinalAscentStartCamp.Spot> _taken = new List<FinalAscentStartCamp.Spot>();
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        /// <summary>
        /// Indices of spots that Finite rejects. They are appended to every indexed query, so they
        /// are always tested.
        /// </summary>
        private readonly List<int> _loose = new List<int>();
        /// <summary>
        /// Stamp per spot index: an entry equal to the current _stamp was already gathered in this
        /// query, since a disc spanning several cells is listed in each of them.
        /// </summary>
        private int[] _seen = new int[64];
        private int _stamp;
        /// <summary>
        /// Counters for Line: queries, pair tests actually made, pair tests a full scan would have
        /// made, and Stopwatch ticks spent in timed queries.
        /// </summary>
        private long _checks;
        private long _pairs;
        private long _linear;
        private long _ticks;
        private int _mismatches;

        internal int Count { get { return _taken.Count; } }

        internal void Add(FinalAscentStartCamp.Spot one)
        {
            int index = _taken.Count;
            _taken.Add(one);
            if (!Finite(one.X, one.Z, one.R)) { _loose.Add(index); return; }
            float reach = Mathf.Max(one.R, 0f);
            // Example: X = 10 and R = 3 cover 7..13, which is cells 0 and 1 in x. A negative R
            // counts as 0.
            int x0 = CellOf(one.X - reach), x1 = CellOf(one.X + reach);
            int z0 = CellOf(one.Z - reach), z1 = CellOf(one.Z + reach);
            for (int cx = x0; cx <= x1; cx++)
            {
                for (int cz = z0; cz <= z1; cz++)
                {
                    long key = Key(cx, cz);
                    List<int> cell;
                    if (!_cells.TryGetValue(key, out cell))
                    {
                        cell = new List<int>();
                        _cells[key] = cell;
                    }
                    cell.Add(index);
                }
            }
        }

        internal bool Crowded(float px, float pz, float r, bool rock)
        {
            long started = Stopwatch.GetTimestamp();
            bool found = false;
            // A null list means a full scan. Indexing gives the same answer because every Crowds
            // gap is at most r + R for non-negative radii, so any crowding disc's bounding square
            // overlaps the searched cells.
            List<int> near = Near(px, pz, Mathf.Max(r, 0f));
            if (near == null) { found = CrowdedAll(px, pz, r, rock); }
            else
            {
                foreach (int index in near)
                {
                    if (Crowds(_taken[index], px, pz, r, rock)) { found = true; break; }
                }
            }
            if (Verify && found != CrowdedAll(px, pz, r, rock)) { _mismatches++; }
            _ticks += Stopwatch.GetTimestamp() - started;
            return found;
        }

        // Tested against hard spots and spots of at least minRadius only.
        internal bool Blocked(float px, float pz, float r, float minRadius)
        {
            IEnumerable<int> near = Near(px, pz, Mathf.Max(r, 0f));
            foreach (int index in near ?? Indices())
            {
                FinalAscentStartCamp.Spot other = _taken[index];
                if (other.Hard || other.R >= minRadius)
                {
                    if (Crowds(other, px, pz, r, false)) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the strongest pull, 0..1, from a non-hard, non-rock spot within reach, or 0 when
        /// there is none.
        /// </summary>
        internal float GroveNear(float px, float pz, float reach)
        {
            return Nearest(px, pz, reach, false);
        }

        internal float RockNear(float px, float pz, float reach)
        {
            return Nearest(px, pz, reach, true);
        }

        /// <summary>
        /// Counts rock spots no larger than most whose centres lie within reach + R of the point.
        /// </summary>
        internal int RocksWithin(float px, float pz, float reach, float most)
        {
            int found = 0;
            IEnumerable<int> near = Near(px, pz, Mathf.Max(reach, 0f));
            foreach (int index in near ?? Indices())
            {
                FinalAscentStartCamp.Spot other = _taken[index];
                if (!other.Rock || other.R > most) { continue; }
                float menx = other.X - px, menz = other.Z - pz;
                float both = reach + other.R;
                if (menx * menx + menz * menz <= both * both) { found++; }
            }
            return found;
        }

        /// <summary>
        /// Formats in the invariant culture: N0 groups the thousands and F2 gives the seconds to
        /// two places.
        /// </summary>
        internal string Line()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            double seconds = (double)_ticks / (double)Stopwatch.Frequency;
            return "Start spots: " + _checks.ToString("N0", inv) + " checks in " + seconds.ToString("F2", inv) + " s (" + _taken.Count.ToString("N0", inv) + " discs, " + _pairs.ToString("N0", inv) + " pair tests instead of " + _linear.ToString("N0", inv) + ")"
                + (Verify ? ", verified against the linear scan: " + _mismatches + " mismatches" : "") + ".";
        }

        private float Nearest(float px, float pz, float reach, bool rocks)
        {
            long started = Stopwatch.GetTimestamp();
            // best starts at 0, so the spots that Pull scores 0 never lower it, and an empty
            // neighbourhood returns 0.
            float best = 0f;
            List<int> near = Near(px, pz, Mathf.Max(reach, 0f));
            if (near == null) { best = NearestAll(px, pz, reach, rocks); }
            else
            {
                foreach (int index in near)
                {
                    best = Mathf.Max(best, Pull(_taken[index], px, pz, reach, rocks));
                }
            }
            if (Verify && best != NearestAll(px, pz, reach, rocks)) { _mismatches++; }
            _ticks += Stopwatch.GetTimestamp() - started;
            return best;
        }

        // The cells a centre or a reach can touch. null means DO NOT INDEX: the
        // caller uses the whole list.
        private List<int> Near(float px, float pz, float reach)
        {
            // Counts the query, and what a full scan would cost, before deciding whether to index.
            _checks++;
            _linear += _taken.Count;
            // Non-finite input or a reach above 4096 is scanned in full, and all those pairs are
            // counted as tested.
            if (!Finite(px, pz, reach) || reach > 4096f)
            {
                _pairs += _taken.Count;
                return null;
            }
            // Grows the stamp array to cover every spot index, at least doubling its length.
            if (_seen.Length < _taken.Count) { _seen = new int[Mathf.Max(_taken.Count, _seen.Length * 2)]; }
            // A new stamp per query makes older marks stale without clearing. Before the counter
            // reaches int.MaxValue, the array is cleared and stamping restarts at 1, which zeroed
            // entries never match.
            if (++_stamp == int.MaxValue)
            {
                System.Array.Clear(_seen, 0, _seen.Length);
                _stamp = 1;
            }
            List<int> near = new List<int>();
            // The 0.5 margin widens the searched square on every side.
            int x0 = CellOf(px - reach - 0.5f), x1 = CellOf(px + reach + 0.5f);
            int z0 = CellOf(pz - reach - 0.5f), z1 = CellOf(pz + reach + 0.5f);
            for (int cx = x0; cx <= x1; cx++)
            {
                for (int cz = z0; cz <= z1; cz++)
                {
                    List<int> cell;
                    if (!_cells.TryGetValue(Key(cx, cz), out cell)) { continue; }
                    foreach (int index in cell)
                    {
                        if (_seen[index] == _stamp) { continue; }
                        _seen[index] = _stamp;
                        near.Add(index);
                    }
                }
            }
            // Loose spots go into every result unmarked, because no cell lists them.
            near.AddRange(_loose);
            _pairs += near.Count;
            return near;
        }

        private bool CrowdedAll(float px, float pz, float r, bool rock)
        {
            foreach (FinalAscentStartCamp.Spot other in _taken)
            {
                if (Crowds(other, px, pz, r, rock)) { return true; }
            }
            return false;
        }

        private float NearestAll(float px, float pz, float reach, bool rocks)
        {
            float best = 0f;
            foreach (FinalAscentStartCamp.Spot other in _taken)
            {
                best = Mathf.Max(best, Pull(other, px, pz, reach, rocks));
            }
            return best;
        }

        private IEnumerable<int> Indices()
        {
            for (int i = 0; i < _taken.Count; i++) { yield return i; }
        }

        // The pair rule: hard spots keep full hulls, rocks and groves use their own gaps.
        private static bool Crowds(FinalAscentStartCamp.Spot one, float px, float pz, float r, bool rock)
        {
            // Hard spots need the full r + R. A rock query keeps 0.75 of r + R from rocks and 0.5r
            // + 0.6R from others; a non-rock query keeps 0.9R + r from rocks and 0.8 of r + R from
            // others. Example: a rock query with r = 2 beside a non-rock spot with R = 4 is
            // crowded closer than 3.4.
            float dx = one.X - px, dz = one.Z - pz;
            float gap = one.Hard ? r + one.R : rock ? (one.Rock ? 0.75f * (r + one.R) : 0.5f * r + 0.6f * one.R)
                : one.Rock ? (0.9f * one.R + r) : 0.8f * (r + one.R);
            return dx * dx + dz * dz < gap * gap;
        }

        private static float Pull(FinalAscentStartCamp.Spot one, float px, float pz, float reach, bool rocks)
        {
            // Only spots of the asked kind pull, and hard spots never do. Pull is 1 on or inside
            // the disc and falls linearly to 0 at reach past its rim: reach 10, R 2 and a centre 7
            // away give 1 - 5/10 = 0.5.
            if (one.Rock != rocks || one.Hard) { return 0f; }
            float dx = one.X - px, dz = one.Z - pz;
            return 1f - Clamp01((Mathf.Sqrt(dx * dx + dz * dz) - one.R) / reach);
        }

        /// <summary>
        /// Floors, so -0.1 falls in cell -1, not cell 0.
        /// </summary>
        private static int CellOf(float v) { return Mathf.FloorToInt(v / Cell); }

        /// <summary>
        /// x fills the high 32 bits and z's bit pattern the low 32, so distinct cell pairs get
        /// distinct keys.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        private static bool Finite(float x, float z, float r)
        {
            // Also requires coordinates of magnitude under a million and r under 4096. A negative
            // r passes.
            return !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(z) && !float.IsInfinity(z)
                   && !float.IsNaN(r) && !float.IsInfinity(r) && Mathf.Abs(x) < 1000000f && Mathf.Abs(z) < 1000000f && r < 4096f;
        }

        private static float Clamp01(float t) { return t < 0f ? 0f : (t > 1f ? 1f : t); }
    }
}
