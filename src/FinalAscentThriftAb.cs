/*
 * Adds each frame's time to every listed group, as an on frame or as that group's off frame, and
 * slides a three-frame window to compare an off frame with its neighbours. Break forces three
 * fresh records before the next comparison. Summary turns the sums into means and a standard error
 * for each group that has been off at least once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TrueFinalAscent
{
    /// <summary>
    /// In-session A/B tally: each frame records its time and which group, if any, was turned off. Per group
    /// the tally keeps the mean with the group on and off, and the mean change of an off frame against the
    /// on frames on either side of it. Sequence-based: a break in the back-to-back frames invalidates the
    /// stored window, so a stale window cannot be paired with.
    /// </summary>
    internal sealed class FinalAscentThriftAb
    {
        /// <summary>
        /// Running sums for one group; DeltaSquares allows the sample variance without storing each
        /// delta.
        /// </summary>
        private sealed class Group
        {
            internal double OnSum, OffSum, DeltaSum, DeltaSquares;
            internal int OnCount, OffCount, DeltaCount;
        }

        private readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// Records since the last break or clear, capped at 3; the window is read only when it is
        /// full.
        /// </summary>
        private int _valid;
        /// <summary>
        /// Oldest to newest; index 1 is the middle frame being judged.
        /// </summary>
        private readonly string[] _who = new string[3];
        private readonly double[] _ms = new double[3];

        internal void Clear()
        {
            _groups.Clear();
            _order.Clear();
            _valid = 0;
        }

        internal void Break() => _valid = 0;

        internal void Record(string off, double ms, List<string> groups)
        {
            foreach (var group in groups)
            {
                // Groups are created on first mention and kept in _order, so the summary lists
                // them in first-seen order.
                if (!_groups.TryGetValue(group, out var g))
                {
                    g = new Group();
                    _groups[group] = g;
                    _order.Add(group);
                }
                // A null off counts as an on frame for every group.
                if (group == off)
                {
                    g.OffSum += ms;
                    g.OffCount++;
                }
                else
                {
                    g.OnSum += ms;
                    g.OnCount++;
                }
            }
            _who[0] = _who[1];
            _ms[0] = _ms[1];
            _who[1] = _who[2];
            _ms[1] = _ms[2];
            _who[2] = off;
            _ms[2] = ms;
            _valid = Math.Min(_valid + 1, 3);
            // The middle frame counts only when a known group was off in it and neither neighbour
            // had that same group off; a neighbour with another group off still serves as a
            // baseline.
            if (_valid == 3 && _who[1] != null && _who[0] != _who[1] && _who[2] != _who[1]
                && _groups.TryGetValue(_who[1], out var flip))
            {
                // From the self test: 10, then a off at 12, then 11 gives 12 - (10+11)/2 = +1.5
                // for a.
                var delta = _ms[1] - (_ms[0] + _ms[2]) * 0.5;
                flip.DeltaSum += delta;
                flip.DeltaSquares += delta * delta;
                flip.DeltaCount++;
            }
        }

        internal string Summary()
        {
            var parts = new List<string>();
            foreach (var group in _order)
            {
                var g = _groups[group];
                // Groups never turned off are left out; if none remains, the result is null.
                if (g.OffCount == 0) continue;
                var delta = "n/a";
                if (g.DeltaCount > 0)
                {
                    var mean = g.DeltaSum / g.DeltaCount;
                    var error = "n/a";
                    if (g.DeltaCount > 1)
                    {
                        // Sample variance from the running sums, floored at zero against rounding;
                        // the error is the square root of variance over n, the standard error of
                        // the mean.
                        var variance = Math.Max(0d, (g.DeltaSquares - g.DeltaCount * mean * mean)
                            / (g.DeltaCount - 1));
                        error = Math.Sqrt(variance / g.DeltaCount).ToString("F2", CultureInfo.InvariantCulture);
                    }
                    delta = mean.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " +-" + error;
                }
                parts.Add($"{group} ON {Mean(g.OnSum, g.OnCount)} ({g.OnCount}) "
                    + $"OFF {Mean(g.OffSum, g.OffCount)} ({g.OffCount}) off-on {delta} (n={g.DeltaCount})");
            }
            return parts.Count > 0 ? string.Join(" | ", parts) + " ms" : null;
        }

        private static string Mean(double sum, int count)
            => count > 0 ? (sum / count).ToString("F2", CultureInfo.InvariantCulture) : "n/a";

        internal static List<string> SelfTest()
        {
            var lines = new List<string>();
            var both = new List<string> { "a", "b" };
            var t = new FinalAscentThriftAb();
            t.Record(null, 10, both);
            t.Record("a", 12, both);
            t.Record("b", 11, both);
            t.Record(null, 10, both);
            var s = t.Summary();
            var pass = s != null && s.Contains("a ON 10.33 (3) OFF 12.00 (1) off-on +1.50")
                && s.Contains("b ON 10.67 (3) OFF 11.00 (1) off-on +0.00") && s.Contains("(n=1)");
            lines.Add((pass ? "ok" : "FAIL") + " thrift A/B tally: " + s);
            // After Break the window refills with a, null, b; its middle frame has nothing off, so
            // a keeps n=1 while its off mean becomes (12+20)/2 = 16.
            t.Break();
            t.Record("a", 20, both);
            t.Record(null, 10, both);
            t.Record("b", 9, both);
            var b = t.Summary();
            pass = b != null && b.Contains("a ON") && b.Contains("OFF 16.00 (2) off-on +1.50 +-n/a (n=1)");
            lines.Add((pass ? "ok" : "FAIL") + " thrift A/B break: " + b);
            var c = new FinalAscentThriftAb();
            c.Record(null, 5, both);
            lines.Add((c.Summary() == null ? "ok" : "FAIL") + " thrift A/B without an off window gives no summary");
            return lines;
        }
    }
}
