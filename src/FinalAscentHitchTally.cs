/*
 * Counts frames of at least HitchMs, how many of those had a garbage collection, and the times of
 * the first and last, then renders a one-line summary with the mean spacing between hitches.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentHitchTally
    {
        internal const double HitchMs = 50d;
        private int _count;
        private int _gc;
        private float _first;
        private float _last;

        internal void Add(float at, double ms, bool gc)
        {
            // Frames under 50 ms change nothing, including the first and last times.
            if (ms < HitchMs) return;
            if (_count == 0) _first = at;
            _last = at;
            _count++;
            if (gc) _gc++;
        }

        internal string Part()
        {
            if (_count == 0) return "hitches 0";
            var part = $"hitches {_count} (gc {_gc})";
            if (_count > 1)
                part += ", every " + ((_last - _first) / (_count - 1))
                    .ToString("F1", CultureInfo.InvariantCulture) + " s";
            return part;
        }

        internal void Reset()
        {
            _count = 0;
            _gc = 0;
            _first = 0f;
            _last = 0f;
        }

        /// <summary>
        /// Returns one ok or FAIL line per check, covering the threshold, the gc count, reset and
        /// the single-hitch format.
        /// </summary>
        internal static List<string> SelfTest()
        {
            var lines = new List<string>();
            void Check(string name, string got, string want)
                => lines.Add((got == want ? "ok" : "FAIL") + " hitch tally " + name + ": " + got);

            var t = new FinalAscentHitchTally();
            t.Add(1f, 60d, false);
            t.Add(3f, 60d, false);
            t.Add(5f, 60d, false);
            t.Add(7f, 60d, false);
            Check("four frames 2 s apart", t.Part(), "hitches 4 (gc 0), every 2.0 s");
            t.Add(8f, 20d, false);
            t.Add(8.5f, 49d, true);
            Check("frames under 50 ms ignored", t.Part(), "hitches 4 (gc 0), every 2.0 s");
            t.Add(9f, 300d, true);
            Check("gc frame counted", t.Part(), "hitches 5 (gc 1), every 2.0 s");
            t.Reset();
            Check("reset", t.Part(), "hitches 0");
            t.Add(4f, 75d, false);
            Check("single hitch", t.Part(), "hitches 1 (gc 0)");
            return lines;
        }
    }
}
