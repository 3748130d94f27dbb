using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Realtime;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// A counter pack no longer in its owner's properties must still reach the final score - or the end board undercounts.
/// Each pack carries its writer's session; per player + counter we remember each session's LAST value, so when a session
/// disappears (a returning player writes a fresh one) the remembered values are added in. Run tags keep this run's packs
/// apart from a previous run's still in memory.
/// </summary>
internal static partial class FinalAscentStatsCarry
{
    /// <summary>Unique per game process, so packs from different sessions can be told apart.</summary>
    internal static readonly int Session = new System.Random().Next(1, int.MaxValue);

    private sealed class Seen
    {
        /// <summary>The run the packs belonged to.</summary>
        internal string Run = "";
        internal readonly Dictionary<int, string> BySession = new();
    }

    private static readonly Dictionary<string, Seen> Book = new();

    /// <summary>Called whenever another client's pack changes: by the scope key and the player's key.</summary>
    internal static void Note(string scope, string run, Player who, string packed)
    {
        if (string.IsNullOrEmpty(run) || who == null || string.IsNullOrEmpty(packed))
        {
            return;
        }
        int session = SessionOf(packed);
        if (session == 0)
        {
            // Packs without a readable session stamp are dropped, since they cannot be told apart.
            return;
        }
        string id = scope + "|" + FinalAscentApoClimb.KeyOf(who);
        if (!Book.TryGetValue(id, out Seen seen))
        {
            seen = new Seen();
            Book[id] = seen;
        }
        // A pack from a new run throws away all sessions noted for the old one.
        if (seen.Run != run)
        {
            seen.Run = run;
            seen.BySession.Clear();
        }
        // Later packs of the same session overwrite the earlier ones: only each session's last
        // value counts.
        seen.BySession[session] = packed;
    }

    /// <summary>Adds what THIS player accrued during an earlier session of the run, for every session no longer current.</summary>
    internal static void AddEarlier(string scope, string run, Player who, string current,
        List<FinalAscentScoreboard.Affliction> into, ref int passOuts, ref int deaths)
    {
        if (string.IsNullOrEmpty(run) || who == null || !Book.TryGetValue(scope + "|" + FinalAscentApoClimb.KeyOf(who), out Seen seen) || seen.Run != run)
        {
            return;
        }
        // With no current pack, keep is -1. No session is -1, so then every noted session is
        // added.
        int keep = string.IsNullOrEmpty(current) ? -1 : SessionOf(current);
        int folded = 0;
        foreach (KeyValuePair<int, string> restart in seen.BySession)
        {
            if (restart.Key != keep)
            {
                Add(restart.Value, into, ref passOuts, ref deaths);
                folded++;
            }
        }
        if (folded > 0)
        {
            Plugin.Log.LogInfo("[FinalAscent] Counters: " + who.NickName + " came back after a restart - " +
                $"{folded} earlier session(s) count too.");
        }
    }

    private static int SessionOf(string packed)
    {
        string[] parts = packed.Split('|');
        // Layout: afflictions|passOuts|deaths|session. Example: "Cold=2.5;Hunger=1|3|1|42" gives
        // session 42.
        return parts.Length >= 4 && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int session) ? session : 0;
    }

    private static void Add(string packed, List<FinalAscentScoreboard.Affliction> into, ref int passOuts, ref int deaths)
    {
        string[] parts = packed.Split('|');
        // Parts that are empty, have no '=', have '=' first, or hold an amount that does not parse
        // are skipped.
        foreach (string part in parts[0].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Affliction types may contain dashes; only '=' separates name from amount.
            int cut = part.IndexOf('=');
            if (cut > 0 && float.TryParse(part.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                string type = part.Substring(0, cut);
                FinalAscentScoreboard.Affliction hit = into.Find(x => x.type == type);
                if (hit == null)
                {
                    // The types are merged by exact name, so the same type from several sessions
                    // adds into one entry.
                    into.Add(new FinalAscentScoreboard.Affliction { type = type, amount = value });
                }
                else
                {
                    hit.amount += value;
                }
            }
        }
        // Pass-outs and deaths are read only when the pack has both fields; either one that does
        // not parse adds nothing.
        if (parts.Length >= 3)
        {
            if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pass))
            {
                passOuts += pass;
            }
            if (int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int lost))
            {
                deaths += lost;
            }
        }
    }

    /// <summary>Appends this process's session to a pack.</summary>
    internal static string Stamp(string packed)
    {
        return packed + "|" + Session.ToString(CultureInfo.InvariantCulture);
    }
}
