using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Times a mod-side step and logs it when it took at least a given number of milliseconds.
/// </summary>
internal static class FinalAscentSlowCall
{
    /// <summary>
    /// Marks the start of a step; pass the result to <see cref="End"/>.
    /// </summary>
    internal static long Start()
    {
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Logs one step that took at least minMs. Lines for the same step stop after a fixed number,
    /// and the last one says so.
    /// </summary>
    internal static void End(string what, long began, int count, double minMs = 2)
    {
        const int Most = 12;
        // Converts Stopwatch ticks to milliseconds; Frequency is ticks per second.
        double ms = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        if (ms < minMs)
        {
            return;
        }

        // A step not seen before reads as zero.
        Told.TryGetValue(what, out int told);
        // At most 12 lines per step name; after that, even slow calls are dropped silently.
        if (told >= Most)
        {
            return;
        }
        Told[what] = told + 1;
        Plugin.Log.LogInfo(
            $"[FinalAscent] Timed '{what}': {ms.ToString("0.0", CultureInfo.InvariantCulture)} ms"
            + $" ({count} results){(told + 1 == Most ? "; further lines of this kind are muted." : ".")}");
    }

    private static readonly Dictionary<string, int> Told = new();
}
