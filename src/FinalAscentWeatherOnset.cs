/*
 * Gives each weather start a slot that records how long the start took. For the next 120 frames
 * fed through Frame, it tracks the slowest frame, that frame's position and GC flag, and the count
 * of frames at or above the hitch threshold. After the 120th frame it logs one line and frees the
 * slot.
 */
using System.Diagnostics;
using System.Globalization;

namespace TrueFinalAscent
{
    /// <summary>
    /// Watches the frames after a weather starts: how long the start itself took, the worst of the next
    /// frames and how many of them were hitches. Up to four starts are watched at once.
    /// </summary>
    internal static class FinalAscentWeatherOnset
    {
        private const string Tag = "[FinalAscent]";
        private const int Frames = 120;
        private const int Slots = 4;
        private static int _open;
        private static readonly Watch[] Open = new Watch[Slots];

        private struct Watch
        {
            internal string Key;
            internal double SetMs;
            internal int Seen;
            internal double Worst;
            internal int WorstAt;
            internal bool WorstGc;
            internal int Over50;
        }

        internal static void Began(string key, long began)
        {
            // When all four slots are busy, the start is dropped without a report.
            if (_open >= Slots) return;
            // began is a Stopwatch timestamp; elapsed ticks times 1000 over Frequency gives
            // milliseconds.
            var setMs = (Stopwatch.GetTimestamp() - began) * 1000d / Stopwatch.Frequency;
            Open[_open++] = new Watch { Key = key, SetMs = setMs };
        }

        internal static void Frame(double ms, bool gc)
        {
            for (int i = _open - 1; i >= 0; i--)
            {
                // Watch is a struct, so the changed copy is written back unless the slot is being
                // freed.
                var w = Open[i];
                w.Seen++;
                if (ms >= FinalAscentHitchTally.HitchMs) w.Over50++;
                if (ms > w.Worst)
                {
                    w.Worst = ms;
                    w.WorstAt = w.Seen;
                    w.WorstGc = gc;
                }
                if (w.Seen < Frames)
                {
                    Open[i] = w;
                    continue;
                }
                var inv = CultureInfo.InvariantCulture;
                Plugin.Log.LogInfo($"{Tag} Weather start '{w.Key}': Set(true) took "
                    + w.SetMs.ToString("0.0", inv) + " ms, worst of the next "
                    + $"{Frames} frames {w.Worst.ToString("0", inv)} ms (frame {w.WorstAt}{(w.WorstGc ? ", a GC ran in it" : "")}), "
                    + $"{w.Over50} frame(s) >= 50 ms.");
                // The last open slot moves into this one; walking backward means it has already
                // been counted this frame.
                Open[i] = Open[--_open];
            }
        }

        /// <summary>
        /// Drops every open watch without logging it.
        /// </summary>
        internal static void Clear() => _open = 0;
    }
}
