/*
 * Keeps this player's totals of status amounts, pass-outs and deaths for the current run, resets
 * them when the run id changes, and publishes them as one packed string on the local Photon
 * player's custom properties. Noted, PassedOut and Died add to the totals and mark them pending.
 * Frame pushes pending totals at most once per PushEvery seconds of unscaled time, but faints,
 * deaths and Reshare zero the wait so the next Frame pushes. Fill reads a player's string back,
 * packing afresh for the local player, and turns it into a scoreboard entry merged with carried
 * stats and the weather harm ledger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// The afflictions, faints and deaths of an Apocalypse run, kept per run and shared
    /// on the local player's custom properties, so every player can read them.
    /// </summary>
    internal static class FinalAscentApoStats
    {
        /// <summary>
        /// Custom property key under which the packed line is published and read back.
        /// </summary>
        internal const string PlayerKey = "APOST";

        /// <summary>
        /// Running total per status type for the run named by _for; Weight is never added.
        /// </summary>
        private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, float> Status =
            new Dictionary<CharacterAfflictions.STATUSTYPE, float>();

        /// <summary>
        /// Run id the counts belong to; it stays empty until Counting first sees a run, and OwnLine
        /// returns null while it is empty.
        /// </summary>
        private static string _for = "";
        private static int _passOuts;
        private static int _deaths;
        private static bool _dirty;
        /// <summary>
        /// Unscaled time before which Frame holds back a push; zero lets the next Frame push.
        /// </summary>
        private static float _pushAt;

        private const float PushEvery = 5f;

        /// <summary>Adds a status amount to this run's totals; weight is not counted.</summary>
        internal static void Noted(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // Because of the short-circuit, a Weight report returns before Counting runs, so it
            // never resets the counts for a new run.
            if (type == CharacterAfflictions.STATUSTYPE.Weight || !Counting())
            {
                return;
            }

            // A type seen for the first time starts from zero, because TryGetValue leaves held at
            // 0; amounts of 0.2 then 0.3 give 0.5.
            float held;
            Status.TryGetValue(type, out held);
            Status[type] = held + amount;
            _dirty = true;
        }

        internal static void PassedOut()
        {
            if (Counting())
            {
                _passOuts++;
                _dirty = true;
                // Faints and deaths skip the spacing and go out on the next Frame.
                _pushAt = 0f;
            }
        }

        internal static void Died()
        {
            if (Counting())
            {
                _deaths++;
                _dirty = true;
                _pushAt = 0f;
            }
        }

        private static bool Counting()
        {
            // Counts only while FinalAscentApoRun.Tracks holds and FinalAscentPlace.InRun reports
            // a run.
            if (!FinalAscentApoRun.Tracks || !FinalAscentPlace.InRun())
            {
                return false;
            }

            string run = FinalAscentRunIdKeep.Text;
            // A new run id wipes the previous run's totals before the caller adds to them, so
            // counts never mix across runs.
            if (run != _for)
            {
                _for = run;
                Status.Clear();
                _passOuts = 0;
                _deaths = 0;
                _dirty = true;
            }

            return true;
        }

        /// <summary>Starts the counts afresh.</summary>
        internal static void ResetForLoad()
        {
            Status.Clear();
            _passOuts = 0;
            _deaths = 0;
            _dirty = true;
            _pushAt = 0f;
        }

        internal static void Frame()
        {
            if (_dirty && Time.unscaledTime >= _pushAt)
            {
                Push();
            }
        }

        /// <summary>Shares whatever is pending at once.</summary>
        internal static void Flush()
        {
            if (_dirty)
            {
                Push();
            }
        }

        private static void Push()
        {
            // When it cannot send, _dirty stays set and _pushAt is untouched, so Frame retries
            // every frame until the push goes out.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null || !FinalAscentScoreboard.Listed)
            {
                return;
            }

            _dirty = false;
            _pushAt = Time.unscaledTime + PushEvery;
            Player mine = PhotonNetwork.LocalPlayer;
            Hashtable ours = new Hashtable();
            ours.Add(PlayerKey, Pack());
            mine.SetCustomProperties(ours, null, null);
        }

        /// <summary>Shares the counts again with the next frame.</summary>
        internal static void Reshare()
        {
            _dirty = true;
            _pushAt = 0f;
        }

        /// <summary>This player's line for the current run, or null when nothing was
        /// counted for it.</summary>
        internal static string OwnLine()
        {
            // Null before any run was counted, or once the run id has moved past the counted one.
            return _for.Length > 0 && _for == FinalAscentRunIdKeep.Text ? Pack() : null;
        }

        internal static string Run
        {
            get { return FinalAscentRunIdKeep.Text; }
        }

        private static string Pack()
        {
            StringBuilder stuff = new StringBuilder();
            foreach (KeyValuePair<CharacterAfflictions.STATUSTYPE, float> kept in Status)
            {
                if (stuff.Length > 0)
                {
                    stuff.Append(';');
                }

                // Gives "Type=amount" pairs joined by ';', amounts to at most three decimals in
                // invariant culture, then "|passOuts|deaths"; Poison 1.25 with one faint and no
                // deaths packs as "Poison=1.25|1|0" before Stamp.
                stuff.Append(kept.Key).Append('=').Append(kept.Value.ToString("0.###", CultureInfo.InvariantCulture));
            }

            return FinalAscentStatsCarry.Stamp(stuff + "|" + _passOuts.ToString(CultureInfo.InvariantCulture) + "|" + _deaths.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>What this player has gathered, merged into the entry the window reads.</summary>
        internal static void Fill(Player who, FinalAscentApoRun.Scout into)
        {
            if (FinalAscentPropGuard.Foreign(who))
            {
                return;
            }

            // The local player packs its live counts instead of reading its property, which can
            // lag by up to PushEvery; a remote value that is not a string counts as nothing.
            string line = who.IsLocal ? Pack() : who.CustomProperties != null && who.CustomProperties.TryGetValue(PlayerKey, out object v) ? v as string : null;
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            string[] parts = line.Split('|');
            foreach (string part in parts[0].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                float amount;
                // Entries with no name before '=' or an unparsable amount are skipped.
                if (eq <= 0 || !float.TryParse(part.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                {
                    continue;
                }

                into.afflictions.Add(new FinalAscentScoreboard.Affliction { type = part.Substring(0, eq), amount = amount });
            }

            // Counts are read only when both fields are present; a failed parse leaves that count
            // at 0.
            if (parts.Length >= 3)
            {
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out into.passOuts);
                int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out into.deaths);
            }

            // The order matters: published line first, then earlier carried stats, then the ledger
            // can only raise values, and Tidy runs last on the merged result.
            FinalAscentStatsCarry.AddEarlier(PlayerKey, FinalAscentRunIdKeep.Text, who, line, into.afflictions, ref into.passOuts, ref into.deaths);
            AtLeastLedger(who, into);
            FinalAscentDailyRun.Tidy(into.afflictions, ref into.passOuts, ref into.deaths);
            into.stats = true;
        }

        /// <summary>Raises each status to at least the weather harm ledger's total for this
        /// player.</summary>
        private static void AtLeastLedger(Player who, FinalAscentApoRun.Scout into)
        {
            foreach (KeyValuePair<int, float> total in FinalAscentWeatherHarm.SumsOf(who))
            {
                string type = ((CharacterAfflictions.STATUSTYPE)total.Key).ToString();
                // Ledger keys become status names so they match the names Pack wrote, and totals
                // are divided by 100: 150 in the ledger compares as 1.5.
                float amount = total.Value / 100f;
                // Matches by name; an existing entry is only ever raised, never lowered.
                FinalAscentScoreboard.Affliction have = into.afflictions.Find(a => a.type == type);
                if (have == null)
                {
                    into.afflictions.Add(new FinalAscentScoreboard.Affliction { type = type, amount = amount });
                }
                else if (have.amount < amount)
                {
                    have.amount = amount;
                }
            }
        }
    }
}
