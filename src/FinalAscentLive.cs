using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The live runners counter: while a mod run is under way, the room's reporter sends the board an
    // alive signal. The signal goes out at the start, then every five minutes, and again whenever the
    // biome or the daily flag changes. An end signal goes out when the run stops.
    // The reporter is the room's master. When the master is not heard, another player stands in.
    internal static class FinalAscentLive
    {
        internal const string SessionKey = "FAls";   // room property carrying this run's live session
        private const float Every = 300f;            // heartbeat interval in seconds

        // Only the room's master reports. Another player stands in after StandInAfter seconds, but only
        // if the master is not heard and no lower-numbered player who is heard could stand in.
        internal static bool Reporter()
        {
            if (!FinalAscentScoreboard.Allowed || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) { _standInSince = -1f; return false; }
            if (PhotonNetwork.IsMasterClient) { _standInSince = -1f; return true; }
            if (!StandIn()) { _standInSince = -1f; return false; }
            if (_standInSince < 0f) _standInSince = Time.unscaledTime;
            return Time.unscaledTime - _standInSince >= StandInAfter;
        }

        // Checked at most once a second.
        private static bool StandIn()
        {
            if (Time.unscaledTime - _standInAt < 1f) return _standInWas;
            _standInAt = Time.unscaledTime;
            // Seek loops over every player, so its result is cached for a second.
            _standInWas = Seek();
            return _standInWas;
        }
        private static bool Seek()
        {
            var master = PhotonNetwork.MasterClient;
            if (master == null || FinalAscentDailyRun.IsOnline(master) || PhotonNetwork.CurrentRoom == null) return false;
            var me = PhotonNetwork.LocalPlayer.ActorNumber;
            foreach (var player in PhotonNetwork.CurrentRoom.Players.Values)
                if (!player.IsLocal && !player.IsMasterClient && player.ActorNumber < me && FinalAscentDailyRun.IsOnline(player)) return false;
            return true;
        }

        private static string _session = "";
        private static string _biome = "";
        private static bool _daily;
        private static float _at;     // when the next heartbeat is due
        private static float _lookAt;
        private static volatile bool _retry;
        private static RunManager _done;   // the run whose end screen was shown: no heartbeats for it afterwards
        private static float _standInSince = -1f;   // when standing in began (-1: not standing in)
        /// <summary>
        /// Starts at -StandInAfter so the first StandIn call looks at once instead of using the
        /// cached false.
        /// </summary>
        private static float _standInAt = -StandInAfter;   // last time StandIn looked
        private static bool _standInWas;
        private const float StandInAfter = 10f;    // seconds of master silence before a stand-in reports

        internal static void Frame()
        {
            // Any failed condition ends the session at once, and End does nothing when no session
            // is open.
            if (!Reporter() || (!FinalAscent.Active && !FinalAscentApocalypse.Active)
                            || !FinalAscentPlace.InRun() || RunManager.Instance == null || RunManager.Instance == _done) { End(); return; }
            if (Time.unscaledTime < _lookAt) return;
            _lookAt = Time.unscaledTime + 2f;
            // A failed heartbeat brings the next one forward to at most 60 s, without pushing a
            // sooner one back.
            if (_retry) { _retry = false; _at = Math.Min(_at, Time.unscaledTime + 60f); }
            var biome = CurrentBiome();
            // The daily flag applies only to the master's listed, ranked daily run.
            var daily = PhotonNetwork.IsMasterClient && FinalAscentDaily.Running && FinalAscentScoreboard.Listed && !FinalAscentAllowList.Unranked;
            // A biome or daily change sends a heartbeat at once, within the two-second look
            // interval.
            if (_session.Length > 0 && biome == _biome && daily == _daily && Time.unscaledTime < _at) return;
            string replaces = null;
            if (_session.Length == 0)
            {
                _session = Guid.NewGuid().ToString("N");
                // The room property lets the board close the session this one replaces, for
                // example after a change of reporter.
                replaces = Swap(SessionKey, _session);
            }

            _biome = biome;
            _daily = daily;
            _at = Time.unscaledTime + Every;
            var url = "/v1/live/alive";
            var ping = new Ping
            {
                session = _session, biome = biome,
                players = FinalAscentDailyRun.Everyone(), daily = daily,
                listed = daily ? FinalAscentDailyRun.ListedPlayers() : 0,
                replaces = replaces,
                builder = FinalAscentChain.Active ? true : (bool?)null,
                modes = Modes(),
            };
            // Failures only set _retry; the callback may run off the main thread, so it writes
            // nothing but that volatile flag.
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>(url, ping, (reply, error) => { if (reply == null) _retry = true; }, false);
        }

        // The modes this run plays: "daily", "builder" or "fa", plus "apocalypse".
        private static string[] Modes()
        {
            var modes = new List<string>(2);
            if (FinalAscentDaily.Running) modes.Add("daily");
            else if (FinalAscentChain.Active) modes.Add("builder");
            else if (FinalAscent.Active) modes.Add("fa");
            if (FinalAscentApocalypse.Active) modes.Add("apocalypse");
            return modes.ToArray();
        }

        // The end screen ends the session. No more heartbeats go out for this run.
        internal static void EndScreenOpened() { End(); _done = RunManager.Instance; }

        // Ends the current session on the board.
        private static void End()
        {
            if (_session.Length == 0) return;
            var old = _session;
            // Clearing the session first means the next heartbeat starts a new session id.
            _session = ""; _biome = "";
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/live/alive", new Ping { session = old, end = true }, null, false);
        }

        // Puts the session into the room's properties and returns the one it replaced, if any.
        internal static string Swap(string key, string session)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return null;
            var old = PhotonNetwork.CurrentRoom.CustomProperties != null && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var s) ? s as string : null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { key, session } }, null, null);
            // Returns null when the property held the same session, so a session never reports
            // replacing itself.
            return string.IsNullOrEmpty(old) || old == session ? null : old;
        }

        // The biome the run is in: "Nadir" while the map handler says so. Otherwise it is the place,
        // or outside a Final Ascent run the current stage's biome, with "Shore" as the fallback.
        private static string CurrentBiome()
        {
            if (Zorro.Core.Singleton<MapHandler>.Instance != null && Zorro.Core.Singleton<MapHandler>.Instance.inNadir) return "Nadir";
            if (!FinalAscent.Active)
            {
                var place = FinalAscentPlace.Current();
                return place != Place.Unknown ? place.ToString() : "Shore";
            }
            var stage = FinalAscentSegments.CurrentStage;
            return stage != null ? FinalAscentDailyRun.BiomeName(stage) : "Shore";
        }

        [Serializable] internal sealed class Ping
        {
            public string session = ""; public string biome = ""; public int players; public bool daily;
            public int listed;          // listed players on a daily run
            public bool end;
            public string replaces;    // the previous session in this room, if any
            public bool? builder;      // true on a builder chain run, absent otherwise
            public string[] modes;     // the modes this run plays
        }
    }
}
