/*
 * Times consecutive load work pieces and writes a summary to the log. Begin resets every counter
 * and starts a stopwatch; Where names the spot now running; each Piece call closes one piece,
 * either timed by the stopwatch since the last piece or with a length given by the caller. Record
 * sorts each piece into length buckets, keeps the longest, sums up the big ones by family and
 * builds simulated frames from the piece times. Report stops the measurement and logs the results,
 * so only calls between Begin and Report count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.SceneManagement;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace TrueFinalAscent
{
    /// <summary>
    /// Times the work pieces of a load to the millisecond: counts them by length, keeps the
    /// longest ones, sums big pieces up by name, and estimates how much would remain as stutter
    /// if one frame were drawn per frame budget.
    /// </summary>
    internal static class FinalAscentLoadProbe
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// One frame at 30 frames per second, about 33.33 ms; simulated frames close once their
        /// collected time reaches it.
        /// </summary>
        private const double BudgetMs = 1000.0 / 30;
        private const int KeepWorst = 12;

        private static bool _running;
        private static Stopwatch _piece;
        private static string _where = "-";

        /// <summary>
        /// Longest pieces of 33.3 ms and more, sorted longest first and held to KeepWorst entries.
        /// </summary>
        private static readonly List<KeyValuePair<string, double>> _worst =
            new List<KeyValuePair<string, double>>();

        /// <summary>
        /// Per family name: [0] piece count, [1] total ms, [2] longest piece in ms.
        /// </summary>
        private static readonly Dictionary<string, double[]> _byName =
            new Dictionary<string, double[]>();

        private static long _pieces;
        private static double _totalMs;
        /// <summary>
        /// Counts per length bucket; 16.7 and 33.3 are one frame's length at 60 and 30 frames per
        /// second.
        /// </summary>
        private static long _under1, _under17, _under33, _under100, _under500, _over500;
        /// <summary>
        /// Time collected toward the current simulated frame, carried from piece to piece until it
        /// reaches BudgetMs.
        /// </summary>
        private static double _frameAcc;
        private static long _frames;
        private static long _framesOver50, _framesOver100, _framesOver250;
        private static double _worstFrame;

        // Sum of what each simulated frame ran over its budget - what would remain as stutter.
        private static double _excessMs;

        internal static bool Running => _running;

        internal static void Begin()
        {
            _running = true;

            // Started here so that the first parameterless Piece measures from Begin.
            _piece = System.Diagnostics.Stopwatch.StartNew();
            _where = "Anfang";
            _pieces = 0;
            _totalMs = 0;
            _under1 = _under17 = _under33 = _under100 = _under500 = _over500 = 0;
            _frameAcc = 0;
            _frames = 0;
            _framesOver50 = _framesOver100 = _framesOver250 = 0;
            _worstFrame = 0;
            _excessMs = 0;
            _worst.Clear();
            _byName.Clear();
            FinalAscentBuildProbe.Begin();
        }

        internal static void Where(string what)
        {
            if (_running)
            {
                _where = what;
            }
        }

        /// <summary>Piece finished: Takes the stopwatch's time since the last piece and records it.</summary>
        internal static void Piece()
        {
            if (!_running || _piece == null)
            {
                return;
            }

            var ms = _piece.Elapsed.TotalMilliseconds;
            // Restarted so that each piece covers only the time since the previous one.
            _piece.Restart();
            Record(_where, ms);
        }

        /// <summary>Piece with its own measured length.</summary>
        internal static void Piece(string what, double ms)
        {
            if (!_running)
            {
                return;
            }

            // Restarted so that the next parameterless Piece doesn't count this piece's time a
            // second time.
            if (_piece != null)
            {
                _piece.Restart();
            }

            Record(what, ms);
        }

        private static void Record(string what, double ms)
        {
            _pieces++;
            _totalMs += ms;
            if (ms < 1)
            {
                _under1++;
            }
            else if (ms < 16.7)
            {
                _under17++;
            }
            else if (ms < 33.3)
            {
                _under33++;
            }
            else if (ms < 100)
            {
                _under100++;
            }
            else if (ms < 500)
            {
                _under500++;
            }
            else
            {
                _over500++;
            }

            // Only pieces longer than one 30 fps frame can enter the list of the longest.
            if (ms >= 33.3)
            {
                Remember(what, ms);
            }

            // From 100ms on, pieces are also summed up by family: count, total and longest.
            if (ms >= 100)
            {
                var family = Family(what);
                if (!_byName.TryGetValue(family, out var acc))
                {
                    acc = new double[3];
                    _byName[family] = acc;
                }

                acc[0]++;
                acc[1] += ms;
                if (ms > acc[2])
                {
                    acc[2] = ms;
                }
            }

            // Short pieces pile up into one frame: pieces of 20 ms and 20 ms give 40 ms, which
            // reaches the 33.33 ms budget and closes one frame with 6.67 ms over. A single 400 ms
            // piece closes a frame on its own.
            _frameAcc += ms;
            if (_frameAcc < BudgetMs)
            {
                return;
            }

            _frames++;
            if (_frameAcc > _worstFrame)
            {
                _worstFrame = _frameAcc;
            }

            // The counts are cumulative: a 300 ms frame counts in all three, a 120 ms frame in
            // over 100 and over 50.
            if (_frameAcc > 250)
            {
                _framesOver250++;
                _framesOver100++;
                _framesOver50++;
            }
            else if (_frameAcc > 100)
            {
                _framesOver100++;
                _framesOver50++;
            }
            else if (_frameAcc > 50)
            {
                _framesOver50++;
            }

            // Only the part beyond the budget counts as stutter; the collection then starts again
            // at zero.
            _excessMs += _frameAcc - BudgetMs;
            _frameAcc = 0;
        }

        /// <summary>Name without a "(Clone)" tail and without a trailing detail in parentheses, so identical spots add up.</summary>
        private static string Family(string what)
        {
            // The clone check needs the tail after the first character, so a name that begins with
            // "(Clone)" stays as it is.
            var clone = what.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone > 0)
            {
                what = what.Substring(0, clone);
            }

            // Example: "Rock (12)" becomes "Rock", and "Bush(Clone)" becomes "Bush" in the step
            // before.
            var tail = what.LastIndexOf(" (", StringComparison.Ordinal);
            if (tail > 0 && what.EndsWith(")", StringComparison.Ordinal))
            {
                what = what.Substring(0, tail);
            }

            return what.TrimEnd();
        }

        private static void Remember(string what, double ms)
        {
            // When the list is full, a piece no longer than its shortest entry is dropped at once,
            // so equal lengths don't push out an entry already kept.
            if (_worst.Count >= KeepWorst && ms <= _worst[_worst.Count - 1].Value)
            {
                return;
            }

            _worst.Add(new KeyValuePair<string, double>(what, ms));
            // Sorting longest first leaves the shortest entry at the end, where the next line
            // drops it if the list has grown past KeepWorst.
            _worst.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (_worst.Count > KeepWorst)
            {
                _worst.RemoveAt(_worst.Count - 1);
            }
        }

        /// <summary>Ends the measurement and writes its results into the log.</summary>
        internal static void Report()
        {
            if (!_running)
            {
                return;
            }

            // Time still collected toward an unfinished frame is dropped here and never counts as
            // a frame.
            _running = false;
            _piece = null;
            FinalAscentBuildProbe.End();
            // Without any recorded piece every figure below would be zero, so only this one line
            // is logged.
            if (_pieces == 0)
            {
                Plugin.Log.LogInfo($"{Tag} Load probe: nothing measured.");
                return;
            }

            Plugin.Log.LogInfo($"{Tag} Load probe: {_pieces} indivisible work pieces in " +
                               $"{_totalMs / 1000:F1}s.");
            Plugin.Log.LogInfo($"{Tag}   Length: under 1ms {_under1} | 1-17ms {_under17} | " +
                               $"17-33ms {_under33} | 33-100ms {_under100} | 100-500ms {_under500} | " +
                               $"over 500ms {_over500}");
            if (_worst.Count > 0)
            {
                Plugin.Log.LogInfo($"{Tag}   Longest single pieces - these are indivisible:");
                foreach (var piece in _worst)
                {
                    Plugin.Log.LogInfo($"{Tag}     {piece.Value,7:F0}ms  {piece.Key}");
                }
            }

            if (_byName.Count > 0)
            {
                var families = new List<KeyValuePair<string, double[]>>(_byName);
                // Families are ranked by total time, and at most ten are logged.
                families.Sort((a, b) => b.Value[1].CompareTo(a.Value[1]));
                Plugin.Log.LogInfo($"{Tag}   Where the big chunks come from (from 100ms, by total time):");
                for (var i = 0; i < families.Count && i < 10; i++)
                {
                    var family = families[i];
                    Plugin.Log.LogInfo($"{Tag}     {family.Value[1] / 1000,6:F1}s  " +
                                       $"in {family.Value[0],4:F0} pieces, " +
                                       $"longest {family.Value[2],6:F0}ms  {family.Key}");
                }
            }

            // The average divides all measured time, including the rest that never filled a frame,
            // by the number of closed frames.
            Plugin.Log.LogInfo($"{Tag}   One frame every {BudgetMs:F0}ms would make {_frames} frames " +
                               $"(average {(_frames > 0 ? _totalMs / _frames : 0):F0}ms per frame).");
            Plugin.Log.LogInfo($"{Tag}   Of those over 50ms: {_framesOver50}, over 100ms: {_framesOver100}, " +
                               $"over 250ms: {_framesOver250}. Longest frame {_worstFrame:F0}ms.");
            Plugin.Log.LogInfo($"{Tag}   Sum of overruns: {_excessMs / 1000:F1}s of " +
                               $"{_totalMs / 1000:F1}s - that much would remain as stutter " +
                               $"({(_totalMs > 0 ? _excessMs * 100 / _totalMs : 0):F0}%).");
            // The verdict rests only on simulated frames longer than 250 ms.
            Plugin.Log.LogInfo(_framesOver250 == 0
                ? $"{Tag}   Verdict: no piece tears a quarter second - a frame loop would be smooth throughout."
                : $"{Tag}   Verdict: {_framesOver250} spots still hang noticeably. " +
                  "Thawing would help anyway (window responds, frames render), but it keeps stuttering at these spots.");
        }
    }
}
