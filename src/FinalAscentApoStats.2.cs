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
    /// <summary>Per-run affliction totals, pass-outs and deaths, shared over
    /// the room as a player property for the scoreboard. Counting runs only
    /// while in the run and while runs are tracked.</summary>
    internal static class FinalAscentApoStats
    {
        /// <summary>
        /// The custom player-property key that the scoreboard reads other players' totals from.
        /// </summary>
        internal const string PlayerKey = "APOST";
        private const float PushEvery = 5f;

        private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, float> Status =
            new Dictionary<CharacterAfflictions.STATUSTYPE, float>();
        private static int _passOuts;
        private static int _deaths;
        private static bool _dirty;
        private static float _pushAt;
        private static string _for = "";

        /// <summary>AddStatus hook: the run's running totals for one
        /// affliction. Weight excluded — it follows what is carried, not
        /// incidents.</summary>
        internal static void Noted(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // Counting() must run before anything is added, since it may first clear the previous
            // run's totals.
            if (type == CharacterAfflictions.STATUSTYPE.Weight || !Counting()) return;
            Status.TryGetValue(type, out float had);
            Status[type] = had + amount;
            _dirty = true;
        }

        internal static void PassedOut()
        {
            if (!Counting()) return;
            _passOuts++;
            _dirty = true;
            // Zero makes the next Frame push the property instead of waiting for the 5 s interval.
            _pushAt = 0f;   // share right away
        }

        internal static void Died()
        {
            if (!Counting()) return;
            _deaths++;
            _dirty = true;
            _pushAt = 0f;
        }

        /// <summary>Whether to count now; a new run id clears whatever a
        /// previous run left behind.</summary>
        private static bool Counting()
        {
            if (!FinalAscentApoRun.Tracks || !FinalAscentPlace.InRun()) return false;
            string id = FinalAscentRunIdKeep.Text;
            // A changed run id resets all totals, and the reset is marked dirty so zeros get
            // shared too.
            if (id != _for)
            {
                _for = id;
                Status.Clear();
                _passOuts = 0;
                _deaths = 0;
                _dirty = true;
            }
            return true;
        }

        internal static void Frame()
        {
            if (_dirty && Time.unscaledTime >= _pushAt) Push();
        }

        /// <summary>Shares whatever is still pending.</summary>
        internal static void Flush()
        {
            if (_dirty) Push();
        }

        private static void Push()
        {
            // Outside a room, or when unlisted, the dirty flag stays set so the push is retried on
            // a later frame.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
            if (!FinalAscentScoreboard.Listed) return;
            _dirty = false;
            // Pushes are spaced at least 5 s apart, which limits property traffic for frequent
            // affliction updates.
            _pushAt = Time.unscaledTime + PushEvery;
            Player local = PhotonNetwork.LocalPlayer;
            Hashtable props = new Hashtable();
            props.Add(PlayerKey, Pack());
            local.SetCustomProperties(props);
        }

        /// <summary>After a reconnect the property is set again on the next
        /// frame.</summary>
        internal static void Reshare()
        {
            _dirty = true;
            _pushAt = 0f;
        }

        internal static string Run => FinalAscentRunIdKeep.Text;

        /// <summary>"afflictions|passOuts|deaths", e.g.
        /// "Poison=24.5;Hot=8.3|2|1", stamped by the stats carry.</summary>
        private static string Pack()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<CharacterAfflictions.STATUSTYPE, float> kv in Status)
            {
                if (sb.Length > 0) sb.Append(';');
                // Status names come from the enum's name and amounts use invariant culture with up
                // to three decimals, so Fill can parse them back.
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
            }
            sb.Append('|').Append(_passOuts.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(_deaths.ToString(CultureInfo.InvariantCulture));
            return FinalAscentStatsCarry.Stamp(sb.ToString());
        }

        /// <summary>One player's totals onto a scout — the own device's
        /// running store or a remote player's property, plus what earlier
        /// runs carried and the weather ledger.</summary>
        internal static void Fill(Player who, FinalAscentApoRun.Scout into)
        {
            // Players marked as foreign by the guard get no stats, and into.stats stays false.
            if (FinalAscentPropGuard.Foreign(who)) return;
            // The local player reads its live totals and does not wait for its own pushed
            // property.
            string packed = who.IsLocal
                ? Pack()
                : (who.CustomProperties != null && who.CustomProperties.TryGetValue(PlayerKey, out object v))
                    ? v as string
                    : null;
            if (string.IsNullOrEmpty(packed)) return;            // a player without this runtime
            string[] parts = packed.Split('|');
            foreach (string kv in parts[0].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = kv.IndexOf('=');
                if (eq > 0 && float.TryParse(kv.Substring(eq + 1), NumberStyles.Float,
                                             CultureInfo.InvariantCulture, out float amount))
                    into.afflictions.Add(new FinalAscentScoreboard.Affliction
                    {
                        type = kv.Substring(0, eq),
                        amount = amount
                    });
            }
            // A value without both counts still keeps its afflictions, and the counts are left as
            // they were.
            if (parts.Length >= 3)
            {
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out into.passOuts);
                int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out into.deaths);
            }
            FinalAscentStatsCarry.AddEarlier(PlayerKey, FinalAscentRunIdKeep.Text, who, packed,
                into.afflictions, ref into.passOuts, ref into.deaths);
            AtLeastLedger(who, into);
            FinalAscentDailyRun.Tidy(into.afflictions, ref into.passOuts, ref into.deaths);
            into.stats = true;
        }

        /// <summary>Raises each affliction to at least the weather ledger's
        /// total for that player.</summary>
        private static void AtLeastLedger(Player who, FinalAscentApoRun.Scout into)
        {
            foreach (KeyValuePair<int, float> kv in FinalAscentWeatherHarm.SumsOf(who))
            {
                string type = ((CharacterAfflictions.STATUSTYPE)kv.Key).ToString();
                // A ledger sum of 2450 becomes 24.5 on the property's scale.
                float amount = kv.Value / 100f;   // the ledger's scale to the property's
                FinalAscentScoreboard.Affliction a = into.afflictions.Find(x => x.type == type);
                if (a == null)
                    into.afflictions.Add(new FinalAscentScoreboard.Affliction { type = type, amount = amount });
                else if (a.amount < amount) a.amount = amount;
            }
        }
    }
}
