/*
 * Assigns light units to chunks by height, and works on packed grids whose cells are eight bytes:
 * four little-endian half floats, colour then alpha. Groups slices sorted positions into
 * near-equal bands; AddRgb sums one grid's colour into another in place; Downsample trilinearly
 * resamples a grid onto another lattice. The grid routines decode through one lazily built
 * 65536-entry half-to-float table and run on up to four threads. SelfTest exercises these and the
 * bundle radius on synthetic data.
 */
using System;

namespace TrueFinalAscent;

/// <summary>
/// Splitting one pass's light list across the chunks, and combining and
/// resampling the packed half-float grids.
/// </summary>
internal static class FinalAscentLightSplit
{
    /// <summary>The union radius of two lenticular lamps. A point inside either
    /// sphere is inside this one.</summary>
    internal static float MergedRadius(UnityEngine.Vector3 a, UnityEngine.Vector3 b, float radius) =>
        radius + 0.5f * UnityEngine.Vector3.Distance(a, b);

    /// <summary>
    /// Each unit's chunk: the units sorted by height (then z, then x, then
    /// index) and cut into <paramref name="groups"/> consecutive height bands
    /// of near-equal size.
    /// </summary>
    internal static int[] Groups(UnityEngine.Vector3[] at, int groups)
    {
        int n = at.Length;
        int[] order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        // Ties in y fall back to z, then x, then the original index. That makes the order total,
        // so equal input always gives equal groups even though Array.Sort is unstable.
        System.Array.Sort(order, (p, q) =>
        {
            int c = at[p].y.CompareTo(at[q].y);
            if (c == 0) c = at[p].z.CompareTo(at[q].z);
            if (c == 0) c = at[p].x.CompareTo(at[q].x);
            return c == 0 ? p.CompareTo(q) : c;
        });
        int[] group = new int[n];
        // Zero or fewer groups count as one, putting every unit in group 0.
        groups = Math.Max(1, groups);
        for (int g = 0; g < groups; g++)
        {
            // Band g takes sorted positions n*g/groups up to n*(g+1)/groups, computed in long to
            // avoid overflow; n=10 with groups=3 gives bands of 3, 3 and 4. Sizes differ by at
            // most one, and with more groups than units some bands are empty.
            int from = (int)((long)n * g / groups);
            int to = (int)((long)n * (g + 1) / groups);
            for (int i = from; i < to; i++) group[order[i]] = g;
        }
        return group;
    }

    static float[]? _halves;

    /// <summary>
    /// Every half float's value, looked up straight off the bytes of the
    /// packed grid.
    /// </summary>
    static float[] Halves()
    {
        // Unlocked: two threads may both build a table, but both hold identical values, so either
        // one serves.
        var halves = _halves;
        if (halves != null) return halves;
        halves = new float[65536];
        for (int i = 0; i < halves.Length; i++) halves[i] = Unity.Mathematics.math.f16tof32((uint)i);
        _halves = halves;
        return halves;
    }

    /// <summary>
    /// Adds the colour channels of <paramref name="add"/> into
    /// <paramref name="into"/>, cell by cell (8 bytes a cell); alpha is kept.
    /// </summary>
    internal static void AddRgb(byte[] into, byte[] add)
    {
        var halves = Halves();
        // Counts only whole cells present in both arrays; bytes past the last whole cell of the
        // shorter array are untouched.
        int cells = Math.Min(into.Length, add.Length) / 8;
        // Ceiling division into 65536-cell blocks, e.g. 100000 cells give 2. Blocks cover disjoint
        // byte ranges, so parallel writers never overlap.
        int blocks = (cells + 65536 - 1) / 65536;
        System.Threading.Tasks.Parallel.For(0, blocks, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 4 }, block =>
        {
            int end = Math.Min(cells, (block + 1) * 65536);
            for (int c = block * 65536; c < end; c++)
            {
                int at = c * 8;
                // Offsets 0, 2 and 4 are the colour halves; alpha bytes 6 and 7 are skipped and
                // keep their value in into.
                for (int i = 0; i < 6; i += 2)
                {
                    // Each channel is decoded, added in float, then re-encoded, so it is rounded
                    // to half precision once.
                    uint h = Unity.Mathematics.math.f32tof16(halves[into[at + i] | (into[at + i + 1] << 8)] +
                                                             halves[add[at + i] | (add[at + i + 1] << 8)]);
                    into[at + i] = (byte)h;
                    into[at + i + 1] = (byte)(h >> 8);
                }
            }
        });
    }

    /// <summary>
    /// A parallel trilinear resample of one packed grid onto another grid's
    /// cells and spacing.
    /// </summary>
    internal static byte[] Downsample(byte[] src, Unity.Mathematics.int3 srcCell, Unity.Mathematics.int3 srcRes, float srcSpacing,
                                      Unity.Mathematics.int3 cell, Unity.Mathematics.int3 res, float spacing)
    {
        var halves = Halves();
        // Converts target cell units to source cell units: 7 m onto 5 m gives 1.4.
        double k = (double)spacing / (double)srcSpacing;
        Axis(cell.x, res.x, k, srcCell.x, srcRes.x, out var x0, out var x1, out var wx);
        Axis(cell.y, res.y, k, srcCell.y, srcRes.y, out var y0, out var y1, out var wy);
        Axis(cell.z, res.z, k, srcCell.z, srcRes.z, out var z0, out var z1, out var wz);
        var dst = new byte[(long)res.x * res.y * res.z * 8];
        // Source strides: x fastest, then y, then z, eight bytes a cell.
        long row = (long)srcRes.x * 8;
        long plane = row * srcRes.y;
        // Each task writes whole z slices of dst, so output bytes never overlap.
        System.Threading.Tasks.Parallel.For(0, res.z, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 4 }, z =>
        {
            for (int y = 0; y < res.y; y++)
            {
                long z0row = z0[z] * plane + y0[y] * row;
                long z0row1 = z0[z] * plane + y1[y] * row;
                long z1row = z1[z] * plane + y0[y] * row;
                long z1row1 = z1[z] * plane + y1[y] * row;
                long at = ((long)z * res.y + y) * res.x * 8;
                for (int x = 0; x < res.x; x++)
                {
                    long cx0 = x0[x] * 8L;
                    long cx1 = x1[x] * 8L;
                    for (int i = 0; i < 8; i += 2)
                    {
                        // All four channels, alpha included, are interpolated. f blends the lower
                        // z plane's four corners (x, then y) and b the upper plane's; then the z
                        // weight blends the two.
                        float f = Lerp(Lerp(H(halves, src, z0row + cx0 + i), H(halves, src, z0row + cx1 + i), wx[x]),
                                       Lerp(H(halves, src, z0row1 + cx0 + i), H(halves, src, z0row1 + cx1 + i), wx[x]), wy[y]);
                        float b = Lerp(Lerp(H(halves, src, z1row + cx0 + i), H(halves, src, z1row + cx1 + i), wx[x]),
                                       Lerp(H(halves, src, z1row1 + cx0 + i), H(halves, src, z1row1 + cx1 + i), wx[x]), wy[y]);
                        uint h = Unity.Mathematics.math.f32tof16(Lerp(f, b, wz[z]));
                        dst[at + i] = (byte)h;
                        dst[at + i + 1] = (byte)(h >> 8);
                    }
                    at += 8;
                }
            }
        });
        return dst;
    }

    static void Axis(int from, int n, double k, int cell, int res,
                     out int[] lower, out int[] upper, out float[] weight)
    {
        lower = new int[n];
        upper = new int[n];
        weight = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Maps target cell i's centre to a fractional source index: (from+i+0.5)*k gives
            // source units, minus 0.5 measures from source centres, and minus cell makes it local.
            // With from -6, k 1.4, cell -10 and i 0, f is 1.8: cells 1 and 2 at weight 0.8.
            double f = (from + i + 0.5) * k - 0.5 - cell;
            int lo = (int)Math.Floor(f);
            // Both neighbours clamp into the source, so beyond an edge both read the edge cell and
            // the weight no longer matters. With k 1 and equal origins, f is exactly i and the
            // weight is 0, giving an exact copy.
            lower[i] = Math.Max(0, Math.Min(res - 1, lo));
            upper[i] = Math.Max(0, Math.Min(res - 1, lo + 1));
            weight[i] = (float)(f - lo);
        }
    }

    static float H(float[] halves, byte[] src, long at) => halves[src[at] | (src[at + 1] << 8)];
    static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>The offline checks: the height-band split, the colour sum,
    /// the resample's fidelity and the merged lamp's radius.</summary>
    internal static System.Collections.Generic.List<string> SelfTest()
    {
        var lines = new System.Collections.Generic.List<string>();
        void Check(bool good, string what) => lines.Add((good ? "ok " : "FAIL ") + "light split: " + what);

        // A fixed-seed linear congruential generator gives 1000 repeatable points, with y 0-1999,
        // z 0-899 and x 0-6. Repeated y values exercise the tie-breaks.
        var many = new UnityEngine.Vector3[1000];
        uint s = 12345;
        for (int i = 0; i < many.Length; i++)
        {
            s = s * 1664525 + 1013904223;
            float norm = (s >> 8) % 2000;
            s = s * 1664525 + 1013904223;
            many[i] = new UnityEngine.Vector3(i % 7, norm, (s >> 8) % 900);
        }
        // The ceiling of 1000/160 is 7 groups, each at most 160; sizes come out 142 or 143.
        int k = (many.Length + 159) / 160;
        var split = FinalAscentLightSplit.Groups(many, k);
        var sizes = new int[k];
        var lo = new float[k];
        var hi = new float[k];
        for (int i = 0; i < k; i++) { lo[i] = float.MaxValue; hi[i] = float.MinValue; }
        bool valid = true;
        foreach (var g in split) valid &= g >= 0 && g < k;
        for (int i = 0; i < many.Length && valid; i++)
        {
            sizes[split[i]]++;
            lo[split[i]] = UnityEngine.Mathf.Min(lo[split[i]], many[i].y);
            hi[split[i]] = UnityEngine.Mathf.Max(hi[split[i]], many[i].y);
        }
        int maxSize = 0, minSize = int.MaxValue;
        bool bands = true;
        for (int g = 0; g < k && valid; g++)
        {
            maxSize = Math.Max(maxSize, sizes[g]);
            minSize = Math.Min(minSize, sizes[g]);
            bands &= g == 0 || hi[g - 1] <= lo[g];
        }
        Check(valid && maxSize <= 160 && maxSize - minSize <= 1, $"1000 units in {k} groups of {minSize}-{maxSize}");
        Check(valid && bands, "groups are height bands");
        var repeat = FinalAscentLightSplit.Groups(many, k);
        bool deterministic = true;
        for (int i = 0; i < many.Length; i++) deterministic &= repeat[i] == split[i];
        Check(deterministic, "groups are deterministic");

        // Two cells each: channels 0-3 are cell 0 and 4-7 are cell 1. Expected cell 0 colour is
        // 0.75, 1.75, 4 with alpha 0.4 kept; cell 1 colour is 2, 0, 0.125 with alpha 0, not 0.9.
        var direct5 = new byte[16];
        var fine5 = new byte[16];
        float[] dv = { 0.25f, 1.5f, 3.0f, 0.4f, 0, 0, 0, 0 };
        float[] fv = { 0.5f, 0.25f, 1.0f, 0.4f, 2, 0, 0.125f, 0.9f };
        for (int i = 0; i < 8; i++) { Put(direct5, i, dv[i]); Put(fine5, i, fv[i]); }
        AddRgb(direct5, fine5);
        Check(UnityEngine.Mathf.Abs(Get(direct5, 0) - 0.75f) < 0.001f && UnityEngine.Mathf.Abs(Get(direct5, 1) - 1.75f) < 0.001f &&
              UnityEngine.Mathf.Abs(Get(direct5, 2) - 4f) < 0.001f && UnityEngine.Mathf.Abs(Get(direct5, 3) - 0.4f) < 0.001f &&
              UnityEngine.Mathf.Abs(Get(direct5, 4) - 2f) < 0.001f && UnityEngine.Mathf.Abs(Get(direct5, 6) - 0.125f) < 0.001f &&
              Get(direct5, 7) == 0f, "RGB summed, alpha kept");

        // A 5 m source: one channel linear in x, the others constant.
        var sc = new Unity.Mathematics.int3(-10, 20, 100);
        var sr = new Unity.Mathematics.int3(40, 32, 48);
        var src = new byte[sr.x * sr.y * sr.z * 8];
        for (int z = 0; z < sr.z; z++)
        for (int y = 0; y < sr.y; y++)
        for (int x = 0; x < sr.x; x++)
        {
            int i = (z * sr.y + y) * sr.x + x;
            // World x of the cell centre: x 0 gives -47.5, so channel 0 is 1.525.
            float q = (sc.x + x + 0.5f) * 5f;
            Put(src, i * 4, 0.01f * q + 2f);
            Put(src, i * 4 + 1, 0.5f);
            Put(src, i * 4 + 2, 1f);
            Put(src, i * 4 + 3, 0.4f);
        }
        // The 7 m lattice spans world x -42 to 126, y 105 to 245 and z 504 to 728, inside the
        // source's -50 to 150, 100 to 260 and 500 to 740.
        var cell = new Unity.Mathematics.int3(-6, 15, 72);
        var res = new Unity.Mathematics.int3(24, 20, 32);
        var dst = Downsample(src, sc, sr, 5f, cell, res, 7f);
        bool constant = true, linear = true;
        // The first and last coarse column along x are left out.
        for (int z = 0; z < res.z; z++)
        for (int y = 0; y < res.y; y++)
        for (int x = 1; x < res.x - 1; x++)
        {
            int i = (z * res.y + y) * res.x + x;
            float q = (cell.x + x + 0.5f) * 7f;
            // The 0.01 tolerance absorbs half-float rounding: checked values run about 1.7 to 3.2,
            // where a half step is about 0.002.
            linear &= UnityEngine.Mathf.Abs(Get(dst, i * 4) - (0.01f * q + 2f)) < 0.01f;
            constant &= UnityEngine.Mathf.Abs(Get(dst, i * 4 + 1) - 0.5f) < 0.001f &&
                        UnityEngine.Mathf.Abs(Get(dst, i * 4 + 3) - 0.4f) < 0.001f;
        }
        Check(constant && linear, "5 m to 7 m keeps constant and linear light");
        // k is 1 and every weight is 0, and half to float to half round-trips, so the bytes must
        // match exactly.
        var same = Downsample(src, sc, sr, 5f, sc, sr, 5f);
        bool idem = same.Length == src.Length;
        for (int i = 0; idem && i < src.Length; i++) idem = same[i] == src[i];
        Check(idem, "same lattice is an exact copy");

        // The distance to (0,6,8) is 10, so the radius is 20 + 5 = 25.
        Check(UnityEngine.Mathf.Abs(MergedRadius(new(0, 0, 0), new(0, 6, 8), 20f) - 25f) < 0.0001f, "bundle radius");
        return lines;
    }

    /// <summary>
    /// Channel counts across the whole array, two bytes each, low byte first; Get reverses it.
    /// </summary>
    static void Put(byte[] cells, int channel, float value)
    {
        uint h = Unity.Mathematics.math.f32tof16(value);
        cells[channel * 2] = (byte)h;
        cells[channel * 2 + 1] = (byte)(h >> 8);
    }

    static float Get(byte[] cells, int channel) => Unity.Mathematics.math.f16tof32((uint)(cells[channel * 2] | (cells[channel * 2 + 1] << 8)));
}
