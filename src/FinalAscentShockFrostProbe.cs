/*
 * Measures how long each frame takes and how much of that time each Flash Freeze part uses, then
 * writes the results to the log. A caller takes a Now mark, does its work, and passes the mark
 * with a part index to Add. Frame runs once per frame: it folds those ticks into either the onset
 * tallies or the steady tallies, then clears Spent. When the onset watch closes because the world
 * is frozen, it hands over to a steady watch. Close reports and ends whichever watch is open, and
 * all state is static and shared.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

// Flash Freeze's own slow-frame counter. An onset watch opens on Start and
// closes a few seconds after the world holds (or 40 s in); a steady watch then
// reports averages every 120 s until closed. Parts time themselves with
// Now and Add.
internal static class FinalAscentShockFrostProbe
{
    const string Tag = "[FinalAscent] Flash Freeze:";

    // one counter per part, indexed into Names
    internal const int Core = 0, Look = 1, Ice = 2, Fire = 3, Items = 4, Coats = 5,
        Traps = 6, Creatures = 7, Audio = 8, Warm = 9, Slide = 10, Galaxy = 11;
    /// <summary>
    /// Spent, Worst, SteadySpent and SteadyWorst are sized from Names, so a new part needs both a
    /// name here and a constant above at the matching index.
    /// </summary>
    static readonly string[] Names = { "core+events", "look", "lava/water", "fire", "items", "coats", "traps", "creatures", "audio", "warm-up", "slide", "galaxy" };
    /// <summary>
    /// Holds ticks added during the current frame only; Frame clears it after folding.
    /// </summary>
    static readonly long[] Spent = new long[Names.Length];
    /// <summary>
    /// Largest single-frame ticks per part during the onset watch.
    /// </summary>
    static readonly long[] Worst = new long[Names.Length];
    /// <summary>
    /// Per-part tick totals for the current steady period, divided by _sFrames when reported.
    /// </summary>
    static readonly long[] SteadySpent = new long[Names.Length];
    static readonly long[] SteadyWorst = new long[Names.Length];
    /// <summary>
    /// Shared by every log writer, and each one resets Length to 0 before appending.
    /// </summary>
    static readonly StringBuilder Line = new StringBuilder(200);

    /// <summary>
    /// Frame-time thresholds in seconds, matching the 50 ms and 100 ms labels in the summaries.
    /// </summary>
    const float Slow = 0.05f, VerySlow = 0.1f;
    const float AfterHolds = 6f; // the onset watch closes this long after the world holds

    static bool _open;
    static float _openedAt, _closeAt;
    /// <summary>
    /// _lastFrame stops a second Frame call in the same frame from counting twice, and _gc is the
    /// last gen-0 collection count seen.
    /// </summary>
    static int _lastFrame, _gc;
    static int _frames, _slow, _verySlow, _lines, _gcSlow;
    static float _longest;
    static string _longestAt = "";
    /// <summary>
    /// Phase and seconds from the previous Frame call, which At uses to label a slow frame.
    /// </summary>
    static FrostPhase _prevPhase = FrostPhase.Off;
    static float _prevSince;

    // backstop for the onset watch
    const float MostOpen = 40f;
    /// <summary>
    /// Caps on per-frame log lines: 24 per onset watch and 8 per steady period; slow frames past
    /// the cap are still counted.
    /// </summary>
    const int MostLines = 24, SteadyLines = 8;
    const float SteadyEvery = 120f;
    static bool _steady;
    static float _steadyAt;
    static int _sFrames, _sSlow, _sVerySlow, _sLines, _sGc, _sGcSlow;
    static double _sTime; // accumulated frame deltas
    // stopwatch ticks, not milliseconds, so sub-millisecond spans are not
    // rounded away
    static long _sMine, _sMineWorst;
    static float _sLongest;
    static string _sLongestAt = "";

    // 0 while no watch is open - Add ignores it
    internal static long Now => _open || _steady ? Stopwatch.GetTimestamp() : 0L;

    // adds the time since a Now mark to a part's counter for this frame
    internal static void Add(int slot, long since)
    {
        // A zero mark means Now was taken while no watch was open. Skipping it stops a watch that
        // opened in between from adding a whole raw timestamp as spent time.
        if (since != 0L && (_open || _steady)) Spent[slot] += Stopwatch.GetTimestamp() - since;
    }

    internal static void Start(string why)
    {
        // A repeat Start while the onset watch is open keeps its running tallies.
        if (_open) return;
        // an open steady watch is reported and closed first
        if (_steady) SteadySummary(why);
        _open = true;
        _openedAt = Time.unscaledTime;
        // Negative means the world has not yet been seen holding.
        _closeAt = -1f;
        _lastFrame = Time.frameCount;
        // Taken as the baseline so collections from before the watch are not counted against its
        // first frame.
        _gc = GC.CollectionCount(0);
        _frames = _slow = _verySlow = _lines = _gcSlow = 0;
        _longest = 0f;
        _longestAt = "";
        _prevPhase = FinalAscentShockFrost.Phase;
        _prevSince = 0f;
        // Drops ticks that parts added before this point, so the first folded frame holds only
        // onset-time work.
        Array.Clear(Spent, 0, Spent.Length);
        Array.Clear(Worst, 0, Worst.Length);
        Plugin.Log.LogInfo($"{Tag} onset watch on ({why}).");
    }

    // once per frame, on unscaled time
    internal static void Frame(FrostPhase phase, float since, bool holds)
    {
        // Returns when no watch is open or this frame was already folded.
        if (!_open && !_steady || Time.frameCount == _lastFrame) return;
        _lastFrame = Time.frameCount;
        float dt = Time.unscaledDeltaTime;
        int gc = GC.CollectionCount(0);
        // True when any gen-0 collection happened since the previous Frame call.
        bool collected = gc != _gc;
        _gc = gc;

        if (_steady)
        {
            SteadyFrame(dt, collected);
            // After each 120 s of unscaled time, the period is reported and fresh steady tallies
            // begin, so each report covers about one period.
            if (Time.unscaledTime - _steadyAt >= SteadyEvery) { SteadySummary((int)SteadyEvery + " s"); BeginSteady(); }
        }
        else OnsetFrame(dt, collected);
        // Ticks added before this call belong to the frame just folded; clearing them starts the
        // next frame at zero.
        Array.Clear(Spent, 0, Spent.Length);

        _prevPhase = phase;
        // While the onset watch is open and the phase is still Off, the label counts seconds since
        // the watch opened, as a lead, instead of the phase's own time.
        _prevSince = phase == FrostPhase.Off && _open ? Time.unscaledTime - _openedAt : since;
        if (!_open) return;
        // Set only on the first holding frame. For example, a watch opened at 10 s whose world
        // holds at 13 s is due to close at 19 s.
        if (holds && _closeAt < 0f) _closeAt = Time.unscaledTime + AfterHolds;
        // Only this close leads into a steady watch; the 40 s time-limit close ends watching
        // altogether, even if a close was already due later.
        if (_closeAt >= 0f && Time.unscaledTime >= _closeAt) { OnsetSummary("world frozen"); BeginSteady(); }
        else if (Time.unscaledTime - _openedAt > MostOpen) OnsetSummary("time limit");
    }

    /// <summary>
    /// Per-part worst values are updated on every frame, but slow counts and lines come only from
    /// frames of 50 ms or more.
    /// </summary>
    static void OnsetFrame(float dt, bool collected)
    {
        _frames++;
        long mine = 0;
        for (int i = 0; i < Spent.Length; i++)
        {
            mine += Spent[i];
            if (Spent[i] > Worst[i]) Worst[i] = Spent[i];
        }
        // A fast frame counts only toward _frames.
        if (dt < Slow) return;
        _slow++;
        if (dt >= VerySlow) _verySlow++;
        if (collected) _gcSlow++;
        string at = At();
        if (dt > _longest) { _longest = dt; _longestAt = at; }
        // mine is this frame's total ticks across all parts.
        if (_lines < MostLines) { _lines++; SlowLine(" slow frame ", dt, at, collected, mine); }
    }

    /// <summary>
    /// Unlike the onset watch, this also sums frame time, our own ticks and per-part ticks, so
    /// averages can be reported.
    /// </summary>
    static void SteadyFrame(float dt, bool collected)
    {
        _sFrames++;
        _sTime += dt;
        if (collected) _sGc++;
        long mine = 0;
        for (int i = 0; i < Spent.Length; i++)
        {
            mine += Spent[i];
            SteadySpent[i] += Spent[i];
            if (Spent[i] > SteadyWorst[i]) SteadyWorst[i] = Spent[i];
        }
        _sMine += mine;
        if (mine > _sMineWorst) _sMineWorst = mine;
        if (dt < Slow) return;
        _sSlow++;
        if (dt >= VerySlow) _sVerySlow++;
        if (collected) _sGcSlow++;
        string at = At();
        if (dt > _sLongest) { _sLongest = dt; _sLongestAt = at; }
        if (_sLines < SteadyLines) { _sLines++; SlowLine(" steady slow frame ", dt, at, collected, mine); }
    }

    /// <summary>
    /// Yields labels such as "Off (lead 3.2 s)" or a phase name followed by "12.0 s", taken from
    /// the previous frame's state.
    /// </summary>
    static string At() => _prevPhase == FrostPhase.Off && _open
        ? $"Off (lead {_prevSince:0.0} s)"
        : $"{_prevPhase} {_prevSince:0.0} s";

    /// <summary>
    /// Lists only the parts that took at least 0.5 ms in this frame.
    /// </summary>
    static void SlowLine(string what, float dt, string at, bool collected, long mine)
    {
        Line.Length = 0;
        Line.Append(Tag).Append(what).Append((dt * 1000).ToString("0")).Append(" ms at ").Append(at);
        if (collected) Line.Append(" (GC)");
        Line.Append(", ours ").Append(Ms(mine)).Append(" ms");
        AppendParts(Spent, 0.5, 1);
        Line.Append('.');
        Plugin.Log.LogInfo(Line.ToString());
    }

    /// <summary>
    /// Closing the onset watch here does not start a steady one.
    /// </summary>
    internal static void Close(string why)
    {
        if (_open) OnsetSummary(why);
        if (_steady) SteadySummary(why);
    }

    static void OnsetSummary(string why)
    {
        // Cleared first, so Add and Now stop counting for the onset watch right away.
        _open = false;
        Line.Length = 0;
        Line.Append(Tag).Append(" onset watch off (").Append(why).Append("): ")
            .Append(_frames).Append(" frames, >= 50 ms ").Append(_slow)
            .Append(", >= 100 ms ").Append(_verySlow).Append(", ").Append(_gcSlow).Append(" slow with GC");
        // The longest frame is shown only if there was at least one slow frame.
        if (_slow > 0) Line.Append(", longest ").Append((_longest * 1000).ToString("0")).Append(" ms at ").Append(_longestAt);
        Line.Append("; worst frame per part");
        // Only parts whose worst frame reached 1 ms are listed.
        AppendParts(Worst, 1d, 1);
        Line.Append('.');
        Plugin.Log.LogInfo(Line.ToString());
    }

    // -- steady watch ------------------------------------------------------
    // frame time, our own time per frame and per part, slow frames and GCs,
    // reported every SteadyEvery seconds and on close
    static void BeginSteady()
    {
        _steady = true;
        _steadyAt = Time.unscaledTime;
        _sFrames = _sSlow = _sVerySlow = _sLines = _sGc = _sGcSlow = 0;
        _sTime = 0;
        _sMine = _sMineWorst = 0L;
        _sLongest = 0f;
        _sLongestAt = "";
        Array.Clear(SteadySpent, 0, SteadySpent.Length);
        Array.Clear(SteadyWorst, 0, SteadyWorst.Length);
    }

    static void SteadySummary(string why)
    {
        // Cleared even when no frames were counted; in that case nothing is logged.
        _steady = false;
        if (_sFrames == 0) return;
        // Average frame time in ms. For example, 7200 frames summing to 120 s give 16.7 ms.
        double frame = _sTime * 1000 / _sFrames;
        Line.Length = 0;
        Line.Append(Tag).Append(" steady watch off (").Append(why).Append("): ")
            .Append(_sFrames).Append(" frames in ").Append((Time.unscaledTime - _steadyAt).ToString("0.0"))
            .Append(" s, frame avg ").Append(frame.ToString("0.0"))
            .Append(" ms, ours avg ").Append((_sMine * 1000d / Stopwatch.Frequency / _sFrames).ToString("0.00"))
            .Append(" ms (worst ").Append(Ms(_sMineWorst))
            .Append(" ms), >= 50 ms ").Append(_sSlow)
            .Append(", >= 100 ms ").Append(_sVerySlow).Append(", ")
            .Append(_sGc).Append(" GC (").Append(_sGcSlow).Append(" in slow frames)");
        if (_sSlow > 0) Line.Append(", longest ").Append((_sLongest * 1000).ToString("0")).Append(" ms at ").Append(_sLongestAt);
        Line.Append("; avg per part");
        // Per-part averages over the period's frames, listed from 0.01 ms with two decimals.
        AppendParts(SteadySpent, 0.01, _sFrames);
        Line.Append("; worst frame per part");
        AppendParts(SteadyWorst, 1d, 1);
        Line.Append('.');
        Plugin.Log.LogInfo(Line.ToString());
    }

    /// <summary>
    /// Converts ticks to milliseconds and, when per &gt; 1, averages them; for example, 20000 ticks
    /// at a frequency of 10,000,000 give 2.0 ms with per 1. Parts below fromMs are skipped, and the
    /// parentheses appear only if something was listed.
    /// </summary>
    static void AppendParts(long[] ticks, double fromMs, int per)
    {
        bool any = false;
        for (int i = 0; i < ticks.Length; i++)
        {
            // stopwatch ticks to milliseconds, averaged over per frames
            double ms = ticks[i] * 1000d / Stopwatch.Frequency / Math.Max(1, per);
            if (ms >= fromMs)
            {
                Line.Append(any ? ", " : " (").Append(Names[i]).Append(' ')
                    .Append(ms.ToString(per > 1 ? "0.00" : "0.0"));
                any = true;
            }
        }
        if (any) Line.Append(')');
    }

    static string Ms(long ticks) => (ticks * 1000d / Stopwatch.Frequency).ToString("0.0");
}
