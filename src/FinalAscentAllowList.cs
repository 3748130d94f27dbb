/*
 * Keeps a server-supplied list of allowed mod guid patterns and enforces it during ranked Daily
 * runs through Photon player and room properties. Frame is the per-frame driver. On each entry
 * into the Airport scene it sends the status and allow-list requests, and on the main thread it
 * turns a finished download into the pattern list. It also publishes the local mod string once per
 * room, reacts to a kick note aimed at the local player, and as host checks late joiners once a
 * second. MarkStart stores the highest actor number present at run start, which KickLateJoiners
 * compares against, and ClearRoom removes the kick and start markers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    // Allowed mods: the list of allowed mod guid patterns comes from the server. Every player
    // publishes the own enabled mods as a player property; during a ranked Daily run the host
    // kicks anyone who joined after the start with mods outside the list. The kick writes the
    // actor and the mods to a room property, and the kicked player shows them as a toast.
    internal static class FinalAscentAllowList
    {
        // Minimum version reported by the server status (null until loaded)
        internal static string MinVersion => _minVersion;

        // True when the server's minimum version is above the installed version
        internal static bool Outdated => Version.TryParse(_minVersion ?? "", out Version minimum)
            && Version.TryParse("3.0.4", out Version current) && current < minimum;

        /// <summary>
        /// One allow-list row as deserialized from the server; only pattern is read, where a
        /// trailing '*' makes it a case-insensitive prefix match and anything else a
        /// case-insensitive exact match.
        /// </summary>
        [Serializable]
        internal sealed class Entry
        {
            public string pattern = "";
            public string name = "";
            public string package = "";
        }

        /// <summary>
        /// Server status payload; only minVersion is used, and an empty value leaves MinVersion as
        /// it was.
        /// </summary>
        [Serializable]
        internal sealed class Status
        {
            public string minVersion = "";
        }

        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Short keys for Photon custom properties: ModsKey sits on each player and holds the
        /// string built by Own, while the other three live on the room and are written only by the
        /// master client in MarkStart, ClearRoom and KickLateJoiners.
        /// </summary>
        private const string ModsKey = "FAdml";
        private const string UnrankedKey = "FAdur";
        private const string KickKey = "FAdk";
        private const string StartersKey = "FAdmx";

        /// <summary>
        /// Stays null until a list has arrived, and null means no checks at all: NotAllowed and
        /// Issues return empty lists and MarkStart leaves the starters marker unset.
        /// </summary>
        private static List<string> _patterns;
        /// <summary>
        /// True only when the room value is the boxed bool true; MarkStart removes the key by
        /// writing null, which turns it back off.
        /// </summary>
        internal static bool Unranked => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom?.CustomProperties is not null
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(UnrankedKey, out object value) && value is true;
        /// <summary>
        /// Written from the request callback and taken by Frame; volatile makes the handoff visible
        /// across threads, and Frame nulls it after reading so each download is applied once.
        /// </summary>
        private static volatile List<Entry> _incoming;
        // Bare "major.minor.patch"
        private static volatile string _minVersion;
        /// <summary>
        /// These two flags block a second request of the same kind while one is in flight and are
        /// cleared inside the callbacks.
        /// </summary>
        private static bool _asking;
        private static bool _askingStatus;
        /// <summary>
        /// Handle of the last seen active scene; -1 makes the first Frame treat the current scene
        /// as new.
        /// </summary>
        private static int _scene = -1;
        /// <summary>
        /// Last kick note already handled, so the same room value triggers the toast at most once.
        /// </summary>
        private static string _kickSeen = "";
        /// <summary>
        /// Mod string sent for the current room; reset to null whenever the client is out of a
        /// room, so it is sent again after the next join.
        /// </summary>
        private static string _published;
        private static float _checkAt;

        /// <summary>
        /// Actor number mapped to the unscaled time of the last kick sent for it, used to wait 10
        /// seconds before acting on the same actor again.
        /// </summary>
        private static readonly Dictionary<int, float> Kicked = new Dictionary<int, float>();

        // One request each for the allow list and the status on entering the airport
        private static void Refresh()
        {
            if (!FinalAscentScoreboard.Allowed)
            {
                return;
            }

            // The status request is independent of the list request and is sent even while a list
            // request is still pending.
            if (!_askingStatus)
            {
                _askingStatus = true;
                FinalAscentScoreboard.Get<Status>("/v1/status", (status, error) =>
                {
                    _askingStatus = false;
                    if (status is not null && !string.IsNullOrEmpty(status.minVersion))
                    {
                        // Stored trimmed so Outdated can parse it with Version.TryParse; a value
                        // that does not parse leaves Outdated false.
                        _minVersion = status.minVersion.Trim();
                        Plugin.Log.LogInfo($"{Tag} Server: minimum version {_minVersion}, own 3.0.4.");
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"{Tag} Server: minimum version not loaded ({error}).");
                    }
                });
            }

            if (_asking)
            {
                return;
            }

            _asking = true;
            // The callback only hands the list over through _incoming and Frame converts it. A
            // failed request keeps any earlier _patterns in use.
            FinalAscentScoreboard.Get<List<Entry>>("/v1/mods/allowed", (list, error) =>
            {
                _asking = false;
                if (list is not null)
                {
                    _incoming = list;
                }
                else
                {
                    Plugin.Log.LogInfo($"{Tag} Allowed mods: list not loaded ({error}).");
                }
            });
        }

        internal static void Frame()
        {
            if (FinalAscentScoreboard.Allowed)
            {
                Scene scene = SceneManager.GetActiveScene();
                // Scene handles differ on each load, so Refresh runs every time the Airport is
                // entered, not just the first time.
                if ((int)scene.handle != _scene)
                {
                    _scene = (int)scene.handle;
                    if (scene.name == "Airport")
                    {
                        Refresh();
                    }
                }

                List<Entry> incoming = _incoming;
                if (incoming is not null)
                {
                    _incoming = null;
                    // Each fresh list replaces the old one, and null or empty patterns are
                    // dropped. An all-empty download gives an empty list, which still enables
                    // checks but allows no mod other than this plugin's own.
                    _patterns = new List<string>();
                    foreach (Entry entry in incoming)
                    {
                        if (!string.IsNullOrEmpty(entry?.pattern))
                        {
                            _patterns.Add(entry.pattern.Trim());
                        }
                    }

                    Plugin.Log.LogInfo($"{Tag} Allowed mods: {_patterns.Count} entries loaded.");
                }
            }

            // Publish the own mods (once per room)
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer is null)
            {
                // Leaving the room clears the published marker, so the next room receives the mod
                // string again.
                _published = null;
                return;
            }

            if (_published is null)
            {
                _published = Own();
                // Stored as a player property so every client, the host included, can read it
                // through Player.CustomProperties in NotAllowed.
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { ModsKey, _published }
                }, null, null);
            }

            // Runs on every client in a room; only a new note naming the local actor produces a
            // toast.
            ShowKickNotice();

            // Host during a Daily run: check late joiners (every second)
            if (FinalAscentDaily.Running && PhotonNetwork.IsMasterClient && FinalAscentScoreboard.Listed && !Unranked && Time.unscaledTime >= _checkAt)
            {
                _checkAt = Time.unscaledTime + 1f;
                KickLateJoiners();
            }
        }

        // guid=details;... of the enabled plugins (own plugin excluded), capped at 4000 characters
        private static string Own()
        {
            // Each PluginDetails entry is split on '|' into guid and details. Separators are
            // stripped from the guid and replaced in the details (';' becomes ',' and '=' becomes
            // '-') so the string splits back cleanly: 'a.b|X 1.0' and 'c.d|Y;2' give 'a.b=X
            // 1.0;c.d=Y,2'. Entries without details, with an empty guid or with this plugin's own
            // guid are skipped.
            StringBuilder builder = new();
            foreach (string entry in FinalAscentScoreboard.PluginDetails())
            {
                string[] split = entry.Split('|');
                if (split.Length < 2 || split[0].Length == 0 || split[0] == "com.DortaTra.peak.truefinalascent")
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(';');
                }

                builder.Append(split[0].Replace(";", "").Replace("=", "")).Append('=').Append(split[1].Replace(";", ",").Replace("=", "-"));
            }

            string result = builder.ToString();
            // Above 4000 characters the string is cut at the last ';' at or before index 3999,
            // dropping the partial entry; with no ';' in range, LastIndexOf gives -1 and the
            // result is empty.
            return result.Length <= 4000 ? result : result.Substring(0, Math.Max(0, result.LastIndexOf(';', 3999)));
        }

        /// <summary>
        /// Expects _patterns to be non-null, which NotAllowed checks first. 'com.x.*' matches any
        /// guid starting with 'com.x.' in any case, while 'com.x' matches only that exact guid.
        /// </summary>
        private static bool Allowed(string guid)
        {
            foreach (string pattern in _patterns)
            {
                if (pattern.EndsWith("*", StringComparison.Ordinal)
                    ? guid.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : guid.Equals(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static List<string> NotAllowed(Player who)
        {
            List<string> result = new();
            // A player who has published no mod string, or any player while no list is loaded,
            // yields no entries and so is never kicked.
            if (_patterns is null || who?.CustomProperties is null || !who.CustomProperties.TryGetValue(ModsKey, out object value) || value is not string mods)
            {
                return result;
            }

            foreach (string entry in mods.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries are split at the first '='; without one the whole entry is the guid. The
                // reported name is the details part, or the guid when that is empty: 'x.y=Foo 1.0'
                // reports 'Foo 1.0' when x.y is not allowed.
                int equals = entry.IndexOf('=');
                string guid = equals >= 0 ? entry.Substring(0, equals) : entry;
                if (guid.Length == 0 || guid == "com.DortaTra.peak.truefinalascent" || Allowed(guid))
                {
                    continue;
                }

                string name = equals >= 0 ? entry.Substring(equals + 1) : "";
                result.Add(name.Length > 0 ? name : guid);
            }

            return result;
        }

        // One line per player whose mods are not allowed
        internal static List<string> Issues()
        {
            List<string> result = new();
            if (_patterns is null || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList is null)
            {
                return result;
            }

            foreach (var player in PhotonNetwork.PlayerList)
            {
                List<string> notAllowed = NotAllowed(player);
                if (notAllowed.Count > 0)
                {
                    // Nicknames pass through FinalAscentMapTransfer.Clean, giving lines like
                    // 'Name: ModA, ModB'.
                    result.Add($"{FinalAscentMapTransfer.Clean(player.NickName ?? "")}: {string.Join(", ", notAllowed)}");
                }
            }

            return result;
        }

        private static void KickLateJoiners()
        {
            // Without the starters marker (unranked start, no list at start, or after ClearRoom)
            // nobody is checked.
            if (PhotonNetwork.CurrentRoom?.CustomProperties is null
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StartersKey, out object starters) || starters is not int maxStarter)
            {
                return;
            }

            foreach (var player in PhotonNetwork.PlayerList)
            {
                // Only players who joined after the run start (actor number above the highest
                // start actor) are kicked here.
                if (player is null || player.IsLocal || player.ActorNumber <= maxStarter)
                {
                    continue;
                }

                List<string> notAllowed = NotAllowed(player);
                // Players already pending a kick are left to the kick in progress.
                if (notAllowed.Count == 0 || FinalAscentKick.IsPending(player.ActorNumber))
                {
                    continue;
                }

                // An actor kicked less than 10 seconds ago is skipped, so a slow removal does not
                // resend the note, log and toast every second.
                if (Kicked.TryGetValue(player.ActorNumber, out float since) && Time.unscaledTime - since < 10f)
                {
                    continue;
                }

                Kicked[player.ActorNumber] = Time.unscaledTime;
                string guids = string.Join(", ", notAllowed);
                // The note 'actor|names' is put on the room before removal so the kicked client
                // can read it in ShowKickNotice; actor 5 with two mods gives '5|ModA, ModB'.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { KickKey, player.ActorNumber + "|" + guids } }, null, null);
                string name = FinalAscentMapTransfer.Clean(player.NickName ?? "");
                Plugin.Log.LogInfo($"{Tag} Daily map: {name} kicked - disallowed mods in the ranked run ({guids}).");
                FinalAscentRunToast.Warn("daily.toast.kickedhost", name);
                FinalAscentKick.Remove(player);
            }
        }

        private static void ShowKickNotice()
        {
            if (PhotonNetwork.CurrentRoom?.CustomProperties is null || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KickKey, out object value)
                || value is not string note || note == _kickSeen)
            {
                return;
            }

            _kickSeen = note;
            // The note is split at the first '|', and bar > 0 requires a non-empty actor part.
            // Other clients only mark the note as seen.
            int bar = note.IndexOf('|');
            if (bar > 0 && int.TryParse(note.Substring(0, bar), out int actor) && PhotonNetwork.LocalPlayer is not null && actor == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                FinalAscentRunToast.Warn("daily.toast.kicked", note.Substring(bar + 1));
            }
        }

        internal static void MarkStart(bool unranked)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom is not null)
            {
                int maxStarter = 0;
                foreach (var player in PhotonNetwork.PlayerList)
                {
                    maxStarter = Math.Max(maxStarter, player?.ActorNumber ?? 0);
                }

                // Null values remove room keys, so each start also clears any previous kick note
                // and unranked flag.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    // Late joiners are only checked in ranked runs with a loaded list
                    { UnrankedKey, unranked ? (object)true : null },
                    { KickKey, null },
                    { StartersKey, _patterns is not null && !unranked ? (object)maxStarter : null }
                }, null, null);
            }
        }

        internal static void ClearRoom()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom is not null)
            {
                // Only the host writes; the unranked flag is left unchanged.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { KickKey, null }, { StartersKey, null } }, null, null);
            }
        }
    }
}
