using System;
using System.Collections.Generic;
using System.Globalization;

namespace TrueFinalAscent;

/// <summary>
/// The counter book as lines for a saved run: exported with the recording a continue writes,
/// imported when it is taken up again, so counters of sessions that ended before the save still
/// reach the end board.
/// </summary>
internal static partial class FinalAscentStatsCarry
{
    /// <summary>One counter pack of one player: the book's key ("scope|player") and the pack.</summary>
    [Serializable]
    internal sealed class Line
    {
        public string key = "";
        public string packed = "";
    }

    /// <summary>The book's key of a player's counters in one scope.</summary>
    internal static string KeyOf(string scope, Photon.Realtime.Player who) => scope + "|" + FinalAscentApoClimb.KeyOf(who);

    /// <summary>
    /// Every pack the book holds for a run, and the local player's own current pack under its
    /// key when there is one.
    /// </summary>
    internal static List<Line> Export(string run, string ownKey, string ownLine)
    {
        var lines = new List<Line>();
        if (string.IsNullOrEmpty(run)) return lines;
        foreach (KeyValuePair<string, Seen> one in Book)
        {
            if (one.Value.Run != run) continue;
            foreach (KeyValuePair<int, string> pack in one.Value.BySession)
            {
                lines.Add(new Line { key = one.Key, packed = pack.Value });
            }
        }
        if (!string.IsNullOrEmpty(ownKey) && !string.IsNullOrEmpty(ownLine))
        {
            lines.Add(new Line { key = ownKey, packed = ownLine });
        }
        return lines;
    }

    /// <summary>Takes saved lines back into the book under a run. Lines without a session are dropped.</summary>
    internal static void Import(string run, List<Line> lines)
    {
        if (string.IsNullOrEmpty(run) || lines == null) return;
        foreach (Line line in lines)
        {
            if (line == null || string.IsNullOrEmpty(line.key) || string.IsNullOrEmpty(line.packed)) continue;
            int session = SessionOf(line.packed);
            if (session == 0) continue;
            if (!Book.TryGetValue(line.key, out Seen seen))
            {
                seen = new Seen();
                Book[line.key] = seen;
            }
            if (seen.Run != run)
            {
                seen.Run = run;
                seen.BySession.Clear();
            }
            seen.BySession[session] = line.packed;
        }
    }

    /// <summary>Drops everything the book holds for a run.</summary>
    internal static void ForgetRun(string run)
    {
        var gone = new List<string>();
        foreach (KeyValuePair<string, Seen> one in Book)
        {
            if (one.Value.Run == run) gone.Add(one.Key);
        }
        foreach (string key in gone) Book.Remove(key);
    }

    /// <summary>A pack with its session stamp replaced ("afflictions|passOuts|deaths|session").</summary>
    internal static string Restamp(string packed, int session)
    {
        if (string.IsNullOrEmpty(packed)) return packed;
        string stamp = session.ToString(CultureInfo.InvariantCulture);
        string[] parts = packed.Split('|');
        if (parts.Length >= 4)
        {
            parts[3] = stamp;
            return string.Join("|", parts);
        }
        return packed + "|" + stamp;
    }
}
