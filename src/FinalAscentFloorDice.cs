using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent
{
    /// The part-for-floor layout of one stacking: where cycles start, which piece
    /// may not follow the floor below, and - when the parts are known - a
    /// trap weight per part. Weighted means every part still shows once a cycle;
    /// the weight decides which floor of the cycle.
    internal sealed class FinalAscentFloorDice
    {
        /// <summary>
        /// _fresh is the first added floor, or negative when nothing was added.
        /// </summary>
        readonly int _parts, _fresh;
        readonly Func<float> _dice;
        readonly List<int> _vanilla;
        List<int> _cycle;

        /// <summary>
        /// Weight of danger against the 0.45 random share in Plan's sort key; above 0.45 danger
        /// outweighs chance.
        /// </summary>
        const float Bias = 0.55f;

        readonly float[] _danger;
        readonly int _block, _total;
        int[] _plan;
        int _last = -1;

        /// The safest part, when at least one part is more dangerous: it opens
        /// every block.
        readonly int _quiet = -1;

        internal FinalAscentFloorDice(int parts, int fresh, Func<float> dice)
        {
            _parts = parts; _fresh = fresh; _dice = dice;
            _vanilla = Shuffle();
        }

        internal FinalAscentFloorDice(int parts, int fresh, Func<float> dice,
            float[] danger, int block, int total) : this(parts, fresh, dice)
        {
            // Any unmet condition leaves _quiet at -1, so the dice stay unweighted and use the
            // cycle rule.
            if (fresh < 0 || danger == null || danger.Length != parts ||
                block < 2 || total <= fresh || parts < 2) return;

            float low = float.PositiveInfinity, high = 0;
            for (int i = 0; i < parts; i++)
            {
                // Missing parts score -1 and are never chosen as the safest.
                if (danger[i] >= 0 && danger[i] < low) { low = danger[i]; _quiet = i; }
                high = Mathf.Max(high, danger[i]);
            }
            // When every part weighs the same there is nothing to order, so weighting is turned
            // off.
            if (_quiet < 0 || high <= low) { _quiet = -1; return; }

            _danger = danger; _block = block; _total = total;
        }

        internal bool Weighted => _quiet >= 0;

        internal string Describe(Func<int, string> name)
        {
            if (_plan == null || _plan.Length == 0) return "added floors: none";
            // With an odd count the middle floor counts toward the high half.
            int half = _plan.Length / 2;
            float low = 0, high = 0;
            for (int i = 0; i < _plan.Length; i++)
            {
                var w = Mathf.Max(0, _danger[_plan[i]]);
                if (i < half) low += w; else high += w;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "Added floors: '{0}' opens every {1}-floor block, trap weight " +
                "{2:0.0} low half / {3:0.0} high half.",
                name(_quiet), _block, half > 0 ? low / half : 0,
                (_plan.Length - half) > 0 ? high / (_plan.Length - half) : 0);
        }

        internal int Next(int floor)
        {
            int choice;
            // Floors at or past _total fall through to the cycle rule.
            if (Weighted && floor >= _fresh && floor < _total)
            {
                // Built lazily on the first added floor, so the part placed just below is known.
                if (_plan == null) _plan = Plan(_last);
                choice = _plan[floor - _fresh];
            }
            else if (_fresh >= 0 && floor >= _fresh)
            {
                // Every part once per cycle, the previous floor's never
                // leading. When parts == 1 that cannot both hold, and the
                // boundary rule loses.
                var offset = (floor - _fresh) % _parts;
                // A null cycle covers entering the cycle branch partway through, such as after
                // weighted floors end.
                if (offset == 0 || _cycle == null)
                {
                    _cycle = Shuffle();
                    // Swapping the leader to the end keeps every part once in the cycle while
                    // avoiding a repeat across the boundary.
                    if (_parts > 1 && _cycle[0] == _last)
                    {
                        _cycle[0] = _cycle[_parts - 1];
                        _cycle[_parts - 1] = _last;
                    }
                }
                choice = _cycle[offset];
            }
            else
            {
                // Wrapped, so floors past the part count repeat the vanilla order.
                choice = _vanilla[(int)Mathf.Repeat(floor, _vanilla.Count)];
            }
            _last = choice;
            return choice;
        }

        List<int> Shuffle()
        {
            // Each element draws one dice value, so the number of draws equals the part count and
            // seeded tests can replay it.
            return System.Linq.Enumerable.ToList(Enumerable.Range(0, _parts).OrderBy(_ => _dice()));
        }

        /// The added floors laid out in blocks: the safest part opens each
        /// `_block`-floor block, and the remaining parts, spread by count, are
        /// sorted so that safer parts tend to come first and dangerous ones later.
        int[] Plan(int below)
        {
            var n = _total - _fresh;
            var counts = new int[_parts];
            for (int i = 0; i < _parts; i++) counts[i] = n / _parts;
            // Example: 20 floors over 8 parts give each 2, and 4 random parts get a third.
            foreach (var i in Shuffle().Take(n % _parts)) counts[i]++;

            var plan = new int[n];
            var held = new bool[n];
            for (int at = 0; at < n; at += _block)
            {
                // If the floor below already is the safest part, the first
                // block opens one floor higher so it does not repeat.
                int here = at == 0 && below == _quiet && n > 1 ? 1 : at;
                // The safest part may run out before the last block when blocks outnumber its
                // share.
                if (counts[_quiet] > 0)
                {
                    plan[here] = _quiet;
                    held[here] = true;
                    counts[_quiet]--;
                }
            }

            float high = 0;
            foreach (var w in _danger) high = Mathf.Max(high, w);

            var rest = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < _parts; i++)
                for (int c = 0; c < counts[i]; c++)
                {
                    // 0 for the safest, 1 for the most dangerous; missing parts count as 0.
                    var safety = Mathf.Max(0, _danger[i]) / high;
                    rest.Add(new KeyValuePair<float, int>(
                        0.45f * _dice() + Bias * safety, i));
                }
            var by = System.Linq.Enumerable.ToList(Enumerable.Range(0, rest.Count).OrderBy(i => rest[i].Key)
                                       .ThenBy(i => i));
            for (int i = 0, j = 0; i < n; i++)
                if (!held[i]) plan[i] = rest[by[j++]].Value;

            Unrepeat(plan, held, below);
            return plan;
        }

        /// One part may not follow itself. A repeat is swapped with the nearest
        /// floor that can take it without creating another; held floors stay.
        internal static void Unrepeat(int[] plan, bool[] held, int below)
        {
            for (int i = 0; i < plan.Length; i++)
            {
                int pred = i > 0 ? plan[i - 1] : below;
                if (plan[i] != pred) continue;
                // A held floor cannot move: then the floor below it is moved
                // instead, if that one is free.
                int fix = !held[i] ? i : i > 0 && !held[i - 1] ? i - 1 : -1;
                if (fix < 0) continue;
                for (int d = 1; d < plan.Length; d++)
                    if (TrySwap(plan, held, below, fix, fix + d) ||
                        TrySwap(plan, held, below, fix, fix - d)) break;
            }
        }

        static bool TrySwap(int[] plan, bool[] held, int below, int a, int b)
        {
            if (b < 0 || b >= plan.Length || held[b] || plan[a] == plan[b]) return false;
            (plan[a], plan[b]) = (plan[b], plan[a]);
            // The swap is undone unless both touched floors end up without a neighbour repeat.
            if (Clear(plan, below, a) && Clear(plan, below, b)) return true;
            (plan[a], plan[b]) = (plan[b], plan[a]);
            return false;
        }

        static bool Clear(int[] plan, int below, int i)
        {
            int pred = i > 0 ? plan[i - 1] : below;
            return plan[i] != pred && (i + 1 >= plan.Length || plan[i] != plan[i + 1]);
        }

        /// Checks the weighted layout over four seeded runs of one to four
        /// blocks: vanilla floors unchanged, no repeats, the safest part opening
        /// each block, even counts, and a heavier high half. `said` reports the
        /// trap weight of each half.
        internal static bool WeightedSelfTest(out string said)
        {
            bool ok = true;
            var danger = new float[] { 9, 4, 3, 6, 0, 9, 4, 3 };
            var detail = new System.Collections.Generic.List<string>();
            for (int seed = 1; seed <= 4; seed++)
            {
                // The generator is reset after building the expected vanilla order so the dice
                // replay the same draws.
                var tape = (uint)(777 + seed);
                uint s = tape; Func<float> lcg = () => (float)(s = s * 1664525u + 1013904223u) / uint.MaxValue;
                var piled = Enumerable.Range(0, 8).OrderBy(i => lcg()).ToList();
                s = tape;
                const int len = 9;
                // Seeds 1 to 4 give 9 to 36 added floors, one to four blocks of 9.
                int total = 7 + len * seed;
                var dice = new FinalAscentFloorDice(8, 7, lcg, danger, len, total);
                ok &= dice.Weighted;
                var got = new int[total];
                for (int f = 0; f < total; f++) got[f] = dice.Next(f);
                for (int f = 0; f < total; f++)
                {
                    bool opens = f >= 7 && (f - 7) % len == 0;
                    if ((f < 7 && got[f] != piled[f]) || (f > 0 && got[f] == got[f - 1]) ||
                        (opens && got[f] != 4 && (f != 7 || got[6] != 4 || got[8] != 4)))
                    {
                        ok = false;
                        detail.Add($"floor {f} of {string.Join(string.Empty, got)}");
                    }
                }
                var counts = new int[8];
                float low = 0, high = 0; int n = total - 7;
                for (int f = 7; f < total; f++)
                {
                    counts[got[f]]++;
                    if (f - 7 < n / 2) low += danger[got[f]]; else high += danger[got[f]];
                }
                foreach (var c in counts) if (c != n / 8 && c != n / 8 + 1)
                {
                    ok = false;
                    detail.Add($"count {c} of {string.Join(string.Empty, got)}");
                }
                low /= n / 2; high /= n - n / 2;
                ok &= high > low;
                detail.Add(string.Format(CultureInfo.InvariantCulture,
                    "Z*{0}: {1:0.0}/{2:0.0}", 100 + 100 * seed, low, high));
            }
            // Equal zero weights must leave the dice unweighted.
            ok &= !new FinalAscentFloorDice(6, 14, () => 0.5f, new float[6], 18, 50).Weighted;
            said = "trap weight low/high half " + string.Join(", ", detail);
            return ok;
        }

        /// The unweighted selection, buildable without Unity: vanilla floors in
        /// vanilla order, then every part once each cycle and no part following
        /// itself.
        internal static bool SelfTest()
        {
            bool ok = true;
            foreach (var parts in new[] { 8, 6 })
            {
                var fresh = parts == 8 ? 7 : 14;
                uint s = 12345u; Func<float> lcg = () => (float)(s = s * 1664525u + 1013904223u) / uint.MaxValue;
                var piled = Enumerable.Range(0, parts).OrderBy(i => lcg()).ToList();
                s = 12345u;
                var vanilla = new FinalAscentFloorDice(parts, -1, lcg);
                for (int f = 0; f < fresh + parts * 4; f++)
                    ok &= vanilla.Next(f) == piled[f % parts];
                s = 12345u;
                var dice = new FinalAscentFloorDice(parts, fresh, lcg);
                int prev = -1; var seen = new System.Collections.Generic.List<int>();
                for (int f = 0; f < fresh + parts * 4; f++)
                {
                    int got = dice.Next(f);
                    if (f < fresh) ok &= got == piled[f % parts];
                    else
                    {
                        ok &= got != prev;
                        seen.Add(got);
                        if (seen.Count == parts)
                        {
                            ok &= seen.Distinct().Count() == parts;
                            seen.Clear();
                        }
                    }
                    prev = got;
                }
            }
            return ok;
        }
    }
}
