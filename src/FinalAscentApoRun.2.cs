/*
 * Reports a finished Apocalypse or chain run to the scoreboard server, and keeps a "still here"
 * session open while an Apocalypse climb is under way. Frame drives everything each frame: it
 * advances the stats and runs the alive pings. After EndScreenOpened or a changed kept run-id arms
 * the delay through Schedule, Frame either submits a fresh build once the settle passes or sends
 * the early build if the room or run is left first. Build gathers players, outcome, weather
 * tallies, route and chain heights into a Run, and Send posts it to the Apocalypse or builder
 * path. _sentFor holds the last reported run-id so a run-id is not sent twice, and _aliveDone
 * marks the RunManager whose end screen already closed the live session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // The end-screen chronicle of an Apocalypse or chain run. It is sent a few seconds
    // after the end screen opens. A version built when the screen opened is kept in
    // case the room is left before that delay runs out.
    internal static class FinalAscentApoRun
    {
        /// <summary>
        /// Used only in the accepted-run log line; the other messages write the same prefix out in
        /// full.
        /// </summary>
        private const string Tag = "[FinalAscent]";

        // How long after the end screen opens to send.
        private const float Settle = 6f;
        /// <summary>
        /// Unscaled time at which the pending chronicle is due; -1 means nothing is pending, and
        /// each branch of Frame tests for it.
        /// </summary>
        private static float _due = -1f;
        /// <summary>
        /// Chronicle built when the delay was armed; sent only if the run is left before the delay
        /// expires, and cleared once the delay is settled either way.
        /// </summary>
        private static Run _early;
        /// <summary>
        /// Run-id of the last chronicle handed to Send; Submit, the leave-early path and the re-arm
        /// check all compare against it, so one run-id is reported once.
        /// </summary>
        private static string _sentFor = "";
        /// <summary>
        /// Kept run-id at the moment Schedule armed the delay, so Frame re-arms only when the kept
        /// id later changes to something new.
        /// </summary>
        private static string _dueFor = "";
        /// <summary>
        /// Id of the open live session; empty means none is open, and AliveFrame then opens a new
        /// one with a fresh id.
        /// </summary>
        private static string _aliveSession = "";

        /// <summary>
        /// Every client closes its live session and records _aliveDone here; only the master client
        /// of a listed, tracked run goes on to arm the delayed report, so one chronicle per room is
        /// sent.
        /// </summary>
        internal static void EndScreenOpened()
        {
            FinalAscentApoStats.Flush();
            // The end screen closes the live session.
            AliveEnd();
            // Remember the run this screen closes, so no new live session opens for it.
            _aliveDone = RunManager.Instance;
            if (Tracks && FinalAscentScoreboard.Listed && PhotonNetwork.IsMasterClient)
            {
                Schedule();
                return;
            }
        }

        // Chain runs qualify too.
        internal static bool Tracks
        {
            // True for either mode, but AliveFrame checks only FinalAscentApocalypse.Active, so
            // chain runs get a chronicle and no live pings.
            get { return FinalAscentApocalypse.Active || FinalAscentChain.Active; }
        }

        /// <summary>
        /// Arms the settle delay and builds the early version at once, while the end-screen state
        /// is still present, so something can be sent if the room is left before the delay ends.
        /// Example: opened at unscaledTime 120 gives _due 126.
        /// </summary>
        private static void Schedule()
        {
            _due = Time.unscaledTime + Settle;
            _dueFor = FinalAscentRunIdKeep.Text;
            try
            {
                // With the scoreboard not allowed no early version exists, and the leave-early
                // path in Frame then sends nothing.
                _early = FinalAscentScoreboard.Allowed ? Build() : null;
            }
            catch (Exception e)
            {
                // A failed build only loses the early version; the delayed Submit still builds its
                // own.
                _early = null;
                Plugin.Log.LogWarning("[FinalAscent] Apocalypse chronicle: early version not built (" + e.Message + ").");
            }
        }

        // ---- Still here ------------------------------------------------------------
        // While the climb is on, the reporter pings every AliveEvery seconds.
        internal static void AliveSoon()
        {
            // A due time of zero makes the next AliveFrame ping at once, provided the run still
            // qualifies.
            _aliveAt = 0f;
        }

        /// <summary>
        /// Runs every frame: keeps one live session per Apocalypse run on the reporting client,
        /// closes it as soon as the run stops qualifying, and pings it on a schedule.
        /// </summary>
        private static void AliveFrame()
        {
            // Any of these ends the session; the last check keeps a session from reopening for the
            // run whose end screen already closed it, until a different RunManager exists.
            if (!FinalAscentApocalypse.Active
                || !FinalAscentLive.Reporter() || !FinalAscentPlace.InRun()
                || RunManager.Instance == null || RunManager.Instance == _aliveDone)
            {
                AliveEnd();
                return;
            }

            // A failed ping sets _aliveRetry in its callback, and here the next ping is pulled
            // forward. Example: a ping at 1000 sets _aliveAt to 1300; it fails, and on the next
            // frame at 1001 _aliveAt becomes min(1300, 1061) = 1061.
            if (_aliveRetry)
            {
                _aliveRetry = false;
                _aliveAt = Math.Min(_aliveAt, Time.unscaledTime + 60f);
            }

            // A failed ping comes back within a minute, not on the full interval.
            if (_aliveSession.Length > 0 && Time.unscaledTime < _aliveAt)
            {
                return;
            }

            string replaces = null;
            // A new session gets a fresh id; the value FinalAscentLive.Swap returns for it is sent
            // as replaces, which stays null on every later ping of the same session.
            if (_aliveSession.Length == 0)
            {
                _aliveSession = Guid.NewGuid().ToString("N");
                replaces = FinalAscentLive.Swap("APOls", _aliveSession);
            }
            // The next ping is scheduled before the post, so a slow reply never causes a second
            // ping; only a failure brings it forward through _aliveRetry.
            _aliveAt = Time.unscaledTime + AliveEvery;
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/apocalypse/alive",
                new Alive
                {
                    session = _aliveSession,
                    level = (int)FinalAscentApoLevel.Base,
                    climb = FinalAscent.Active ? "finalascent" : "peak",
                    chain = FinalAscentChain.Token,
                    weather = FinalAscentWeather.Applied ?? "",
                    chaos = FinalAscentChaos.Active,
                    grade = Ascents.currentAscent,
                    gradeTitle = FinalAscentDifficulty.CustomTitle(Ascents.currentAscent),
                    manual = FinalAscentApoLevel.Manual,
                    size = FinalAscentSize.SpecialTag,
                    perma = FinalAscentPerma.Active ? FinalAscentPerma.Key : "",
                    miniRun = RunSettings.isMiniRun,
                    players = FinalAscentDailyRun.Everyone(),
                    replaces = replaces,
                },
                (reply, error) =>
                {
                    // Only a missing reply counts as failure; the content of a reply is not
                    // checked.
                    if (reply == null)
                    {
                        _aliveRetry = true;
                    }
                }, false);
        }

        // Closes the open live session, if any.
        private static void AliveEnd()
        {
            if (_aliveSession.Length == 0)
            {
                return;
            }

            // The id is cleared before the post, so repeated calls send one end message; that
            // message carries only the session and the end flag.
            string session = _aliveSession;
            _aliveSession = "";
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/apocalypse/alive",
                new Alive { session = session, end = true }, null, false);
        }

        /// <summary>
        /// The settle delay and the alive pings advance only when this runs.
        /// </summary>
        internal static void Frame()
        {
            FinalAscentApoStats.Frame();
            AliveFrame();
            // A run that returned under a new run-id after the settle gets its own report.
            if (_due < 0f && _aliveDone != null && _aliveDone == RunManager.Instance
                && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && Tracks && FinalAscentScoreboard.Listed)
            {
                // Re-arms only when the kept run-id is non-empty and is neither the one already
                // armed nor the one already sent; an empty id never re-arms.
                string keptId = FinalAscentRunIdKeep.Text;
                if (keptId.Length > 0 && keptId != _dueFor && keptId != _sentFor)
                {
                    Schedule();
                }
            }

            if (_due < 0f) return;

            // Left the run before the settle: report now with what the chronicle knows.
            if (!PhotonNetwork.InRoom || !FinalAscentPlace.InRun())
            {
                _due = -1f;
                Run gone = _early;
                _early = null;
                // The early version is dropped unsent if none was built, if its run-id was already
                // reported, or if the scoreboard is no longer allowed.
                if (gone != null && gone.runId != _sentFor && FinalAscentScoreboard.Allowed)
                {
                    _sentFor = gone.runId;
                    Send(gone);
                    Plugin.Log.LogInfo("[FinalAscent] Apocalypse chronicle: run left early - end-screen version reported.");
                }
                return;
            }

            if (Time.unscaledTime < _due) return;
            _due = -1f;
            // When the delay expires the early version is discarded and a fresh one is built, so
            // anything that changed during the settle is included.
            _early = null;

            Submit();
        }

        /// <summary>
        /// Re-checks every condition because the room, the master role or the settings may have
        /// changed during the settle; a build whose run-id equals _sentFor is not sent again.
        /// </summary>
        private static void Submit()
        {
            if (!PhotonNetwork.InRoom || !Tracks || !FinalAscentScoreboard.Allowed) return;
            if (!PhotonNetwork.IsMasterClient || !FinalAscentScoreboard.Listed) return;

            Run chronicle = Build();
            if (chronicle.runId == _sentFor) return;
            _sentFor = chronicle.runId;
            Send(chronicle);
        }

        // Builder (chain) runs go to their own path; a server that answers 404 there
        // is not asked again.
        internal const string BuilderPath = "/v1/builder/submit";
        /// <summary>
        /// Set once the builder path answers 404; nothing here clears it, so builder chronicles are
        /// not posted after that.
        /// </summary>
        private static volatile bool _builderUnknown;
        /// <summary>
        /// Seconds between live pings while a session is open.
        /// </summary>
        private const float AliveEvery = 300f;
        /// <summary>
        /// Unscaled time of the next live ping.
        /// </summary>
        private static float _aliveAt;
        /// <summary>
        /// Set by the ping callback on failure, and consumed by the next AliveFrame.
        /// </summary>
        private static volatile bool _aliveRetry;
        /// <summary>
        /// RunManager whose end screen closed the live session; AliveFrame refuses to ping for it,
        /// and Frame uses it to tell that the same run is still on screen.
        /// </summary>
        private static RunManager _aliveDone;

        private static void Send(Run run)
        {
            // Builder chronicles stop here once the server is known to lack the path; Apocalypse
            // chronicles are always posted.
            if (!run.apocalypse && _builderUnknown) return;

            string kind = run.apocalypse ? "Apocalypse" : "Builder";
            FinalAscentScoreboard.Post<Result>(
                run.apocalypse ? "/v1/apocalypse/submit" : BuilderPath, run,
                (result, error) =>
                {
                    if (result == null)
                    {
                        // Only a 404 from the builder path counts as the path missing; other
                        // errors, and every Apocalypse error, just log a warning and are not
                        // retried.
                        if (!run.apocalypse && string.Equals(error, "HTTP 404", StringComparison.Ordinal))
                        {
                            // The flag is checked so that the info line appears once.
                            if (!_builderUnknown)
                            {
                                _builderUnknown = true;
                                Plugin.Log.LogInfo("[FinalAscent] Builder chronicle: the server does not know it yet - not reported.");
                            }
                            return;
                        }
                        Plugin.Log.LogWarning("[FinalAscent] " + kind + " chronicle: report failed (" + error + ").");
                        return;
                    }
                    Plugin.Log.LogInfo(result.accepted
                        ? string.Format("{0} {1} chronicle: run reported (no. {2}).", Tag, kind, result.id)
                        : "[FinalAscent] " + kind + " chronicle: not accepted (" + result.reason + ").");
                }, true);
        }

        private static Run Build()
        {
            bool isApocalypse = FinalAscentApocalypse.Active;
            ApoLevel top = isApocalypse ? FinalAscentApoLevel.Base : ApoLevel.Off;
            string kept = FinalAscentRunIdKeep.Text;

            // seconds is the run time rounded to 3 decimals, or 0 without a RunManager; level and
            // levelInk stay 0 and empty outside Apocalypse, and builder is true for chain runs and
            // null otherwise.
            Run run = new Run
            {
                // The run-id kept since the run was built; a fresh one only when none was kept.
                runId = kept.Length > 0 ? kept : Guid.NewGuid().ToString("N"),
                // Only listed players send their Steam id.
                steamId = FinalAscentScoreboard.Listed ? (AscentTitle.SteamId() ?? "") : "",
                modVersion = "3.0.4",
                seconds = RunManager.Instance != null ? Math.Round(RunManager.Instance.TimeSinceRunStarted, 3) : 0d,
                climb = FinalAscent.Active ? "finalascent" : "peak",
                scene = SceneManager.GetActiveScene().name,
                seed = FinalAscent.Active ? FinalAscent.Seed : 0,
                grade = Ascents.currentAscent,
                gradeTitle = FinalAscentDifficulty.CustomTitle(Ascents.currentAscent),
                level = isApocalypse ? (int)top : 0,
                levelInk = isApocalypse ? Hex(FinalAscentApoLevel.ColorOf(top)) : "",
                manual = isApocalypse && FinalAscentApoLevel.Manual,
                apocalypse = isApocalypse,
                size = FinalAscentSize.SpecialTag,
                perma = FinalAscentPerma.Active ? FinalAscentPerma.Key : "",
                chaos = FinalAscentChaos.Active,
                miniRun = RunSettings.isMiniRun,
                custom = RunSettings.IsCustomRun,
                chain = FinalAscentChain.Token,
                builder = FinalAscentChain.Active ? true : (bool?)null,
                cratesDropped = FinalAscentWeatherTally.ReadCrates("drop"),
                cratesOpened = FinalAscentWeatherTally.ReadCrates("open"),
                palette = FinalAscentScoreboard.Palette(),
                crew = FinalAscentDailyRun.Crew(),
            };

            // One scout per consenting player, in the daily run's order.
            Dictionary<string, string> playerNames = new Dictionary<string, string>();
            // Filled in step with run.players and handed to FinalAscentApoClimb.Build for the
            // route.
            List<string> keys = new List<string>();
            foreach (Player who in FinalAscentDailyRun.Ordered())
            {
                if (!FinalAscentDailyRun.Consents(who))
                {
                    continue;
                }

                string name = FinalAscentMapTransfer.PlayerName(who.NickName);
                // Maps the raw nickname, with null as empty, to the display name; FillWeather uses
                // this map to re-key ledgers, ghost votes and the report, so players who did not
                // consent are left out there too.
                playerNames[who.NickName ?? ""] = name;
                // Key and name in ONE order.
                keys.Add(FinalAscentApoClimb.KeyOf(who));

                // A player with no body gets an empty ink and counts as neither won nor dead.
                Character body = BodyOf(who);
                Scout scout = new Scout
                {
                    name = name,
                    host = who.IsMasterClient,
                    style = (int)FinalAscentDailyRun.StyleOf(who),
                    ink = body != null ? Hex(InkOf(body)) : "",
                    won = body != null && body.refs != null && body.refs.stats != null && body.refs.stats.won,
                    dead = body != null && body.data != null && body.data.dead,
                    steamId = FinalAscentDailyRun.SteamOf(who),
                };
                FinalAscentApoStats.Fill(who, scout);
                // Restored rooms always report stats as false, overriding whatever Fill set.
                if (FinalAscentContinue.RoomRestored)
                {
                    scout.stats = false;
                }
                run.players.Add(scout);
            }

            // Whether anybody reached the peak, not just one body.
            foreach (Character body in Character.AllCharacters)
            {
                if (body == null || body.refs == null || body.refs.stats == null) continue;
                // won is ORed across every body, so one winner or one body that saw someone else
                // win marks the run won; nadir needs a body that itself won via nadir.
                run.won |= body.refs.stats.won || body.refs.stats.somebodyElseWon;
                run.nadir |= body.refs.stats.won && body.refs.stats.wonViaNadir;
            }

            // Weather data is filled only for Apocalypse runs; FillWeather reads run.players for
            // ghost inks, so it has to run after the scout loop.
            if (isApocalypse)
            {
                FillWeather(run, playerNames);
            }

            // Restored runs carry no route.
            run.route = FinalAscentContinue.RoomRestored ? null : FinalAscentApoClimb.Build(keys);

            // Chain runs report the heights, legs and rests themselves.
            if (FinalAscentChain.Active)
            {
                // The summit is rounded to whole metres and the start height to one decimal; legs,
                // rests and rest stops are filled only for an unrestored run climbed from the
                // start, and stay null otherwise.
                run.height = Math.Round(FinalAscentHeights.Summit * CharacterStats.unitsToMeters);
                run.startHeight = Math.Round(FinalAscentSpawnZero.Zero * CharacterStats.unitsToMeters, 1);
                if (!FinalAscentContinue.RoomRestored && FinalAscentApoClimb.FromStart)
                {
                    run.legs = FinalAscentApoClimb.Legs();
                    run.rests = FinalAscentRestPause.UsedCount;
                    run.restStops = FinalAscentRestPause.Stops();
                }
            }

            // The pass is derived from the final runId, so it must come after runId is set.
            run.pass = FinalAscentRunPass.For(run.runId);

            return run;
        }

        // Per weather: the harm ledger per player, the starts, faints, deaths, spans and
        // lethal starts, the ghost votes and the weather report.
        private static void FillWeather(Run run, Dictionary<string, string> names)
        {
            // The harm ledger, re-keyed by player name and turned into one strip per slot.
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<int, float>>> harm in FinalAscentWeatherHarm.Ledger())
            {
                string label;
                // Ledger entries whose player key has no consenting display name are skipped.
                if (!names.TryGetValue(harm.Key, out label)) continue;

                Dictionary<string, Dictionary<string, float>> fate = new Dictionary<string, Dictionary<string, float>>();
                foreach (KeyValuePair<string, Dictionary<int, float>> weather in harm.Value)
                {
                    Dictionary<string, float> strip = new Dictionary<string, float>();
                    foreach (KeyValuePair<int, float> dose in weather.Value)
                    {
                        // Zero and negative doses are dropped; a kept dose is rounded to 2
                        // decimals under its slot number as an invariant-culture string, so slot 7
                        // with 1.234 becomes "7" at 1.23.
                        if (dose.Value <= 0f) continue;
                        string slot = dose.Key.ToString(CultureInfo.InvariantCulture);
                        strip[slot] = (float)Math.Round(dose.Value, 2);
                        // One ink per slot.
                        if (!run.inks.ContainsKey(slot))
                        {
                            run.inks[slot] = Hex(FinalAscentWeatherReport.SlotInk(dose.Key));
                        }
                    }
                    // Empty strips, and players left with no strips, produce no entry.
                    if (strip.Count > 0)
                    {
                        fate[weather.Key] = strip;
                    }
                }
                if (fate.Count > 0)
                {
                    run.ledger[label] = fate;
                }
            }

            Dictionary<string, int> starts = FinalAscentWeatherTally.Read();
            // Faints and deaths are counted from the ledger built above (slots 225 and 226), so
            // this must follow the ledger loop, and only consenting players count.
            Dictionary<string, int> faints = Tolls(run, 225);
            Dictionary<string, int> deaths = Tolls(run, 226);
            Dictionary<string, int> seconds = FinalAscentWeatherTally.ReadSpans();
            Dictionary<string, int> lethal = FinalAscentWeatherTally.ReadLethal();

            // The weather list is the union of the keys from starts, faints, deaths and spans;
            // lethal counts are read only for keys already in that union.
            List<string> keys = new List<string>(starts.Keys);
            foreach (Dictionary<string, int> more in new[] { faints, deaths, seconds })
            {
                foreach (string key in more.Keys)
                {
                    if (!keys.Contains(key)) keys.Add(key);
                }
            }
            foreach (string key in keys)
            {
                Weather entry = new Weather { key = key };
                starts.TryGetValue(key, out entry.starts);
                faints.TryGetValue(key, out entry.faints);
                deaths.TryGetValue(key, out entry.deaths);
                seconds.TryGetValue(key, out entry.seconds);
                lethal.TryGetValue(key, out entry.lethal);
                // A weather whose only non-zero value is lethal is left out.
                if (entry.starts > 0 || entry.faints > 0 || entry.deaths > 0 || entry.seconds > 0)
                {
                    run.weathers.Add(entry);
                }
            }
            // Sorted by starts, most first; List.Sort is not stable, so weathers with equal starts
            // have no fixed order.
            run.weathers.Sort((a, b) => b.starts.CompareTo(a.starts));

            foreach (KeyValuePair<string, Dictionary<string, int>> got in FinalAscentGhostVote.ReadTally())
            {
                string label;
                if (!names.TryGetValue(got.Key, out label)) continue;

                // Ink is looked up by display name; when two scouts share a name the first one's
                // ink is used, and a name with no scout gets an empty ink.
                Scout scout = run.players.Find(p => p.name == label);
                run.ghosts.Add(new Ghost { name = label, ink = scout != null ? scout.ink : "", votes = got.Value });
            }

            run.report = FinalAscentWeatherReport.Export(names);
        }

        // One tally per weather off the faint / death slot (225 / 226).
        private static Dictionary<string, int> Tolls(Run run, int slot)
        {
            // Sums the rounded count under the slot across every player's ledger, per weather.
            // Example: two players with the same weather at 1.0 and 2.0 in slot 225 give that
            // weather 3 faints.
            Dictionary<string, int> tolls = new Dictionary<string, int>();
            string key = slot.ToString(CultureInfo.InvariantCulture);
            foreach (Dictionary<string, Dictionary<string, float>> fate in run.ledger.Values)
            {
                foreach (KeyValuePair<string, Dictionary<string, float>> weather in fate)
                {
                    float count;
                    if (weather.Value.TryGetValue(key, out count))
                    {
                        tolls.TryGetValue(weather.Key, out int have);
                        tolls[weather.Key] = have + Mathf.RoundToInt(count);
                    }
                }
            }
            return tolls;
        }

        /// <summary>
        /// Returns the first character whose PhotonView belongs to the player, or null when the
        /// player has no body in the scene.
        /// </summary>
        private static Character BodyOf(Player who)
        {
            foreach (Character body in Character.AllCharacters)
            {
                if (body != null && body.photonView != null && body.photonView.Owner == who)
                {
                    return body;
                }
            }
            return null;
        }

        // The body's own colour, or chalk when it has none.
        private static Color InkOf(Character scout)
        {
            return scout.refs != null && scout.refs.customization != null
                ? scout.refs.customization.PlayerColor
                : FinalAscentUiKit.Chalk;
        }

        private static string Hex(Color color)
        {
            // Six uppercase hex digits after "#" with alpha dropped, so pure red gives "#FF0000".
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        [Serializable]
        internal sealed class Run
        {
            public string runId = "";
            public string steamId = "";
            public string modVersion = "";
            public string climb = "";
            public string scene = "";
            public bool won;
            public bool nadir;
            public double seconds;
            public int seed;
            public int grade;
            public string gradeTitle = "";
            public int level;
            public string levelInk = "";
            public bool manual;
            public bool chaos;
            public bool miniRun;
            public bool custom;
            public string chain;
            public bool? builder;
            public int cratesDropped;
            public int cratesOpened;
            public FinalAscentWeatherReport.WebReport report;
            public FinalAscentApoClimb.Route route;
            // Never serialised: only picks the submit path.
            [JsonIgnore]
            public bool apocalypse;
            public string size = "";
            public List<Leg> legs;
            public double? height;
            public double? startHeight;
            public int? rests;
            public List<RestStop> restStops;
            public string perma = "";
            public List<Scout> players = new List<Scout>();
            public List<Weather> weathers = new List<Weather>();
            /// <summary>
            /// Player display name, then weather, then slot string, then dose, as FillWeather
            /// builds it; inks maps the same slot strings to a colour.
            /// </summary>
            public Dictionary<string, Dictionary<string, Dictionary<string, float>>> ledger = new Dictionary<string, Dictionary<string, Dictionary<string, float>>>();
            public Dictionary<string, string> inks = new Dictionary<string, string>();
            public List<Ghost> ghosts = new List<Ghost>();
            public Dictionary<string, string> palette = new Dictionary<string, string>();
            public List<FinalAscentScoreboard.Crew> crew = new List<FinalAscentScoreboard.Crew>();
            public List<FinalAscentScoreboard.Flag> flags = new List<FinalAscentScoreboard.Flag>();
            public string pass = "";
        }

        [Serializable]
        internal sealed class RestStop
        {
            public int at;
            public double height;
            public bool used;
        }

        [Serializable]
        internal sealed class Leg
        {
            public int at;
            public double reached = -1.0;
            public int faints;
            public int deaths;
        }

        [Serializable]
        internal sealed class Scout
        {
            public string name = "";
            public bool host;
            public int style = 1;
            public string ink = "";
            public bool won;
            public bool dead;
            public string steamId = "";
            public bool anonymous;
            public int passOuts;
            public int deaths;
            public List<FinalAscentScoreboard.Affliction> afflictions = new List<FinalAscentScoreboard.Affliction>();
            public bool stats;
        }

        [Serializable]
        internal sealed class Weather
        {
            public string key = "";
            public int starts;
            public int faints;
            public int deaths;
            public int seconds;
            public int lethal;
        }

        [Serializable]
        internal sealed class Ghost
        {
            public string name = "";
            public string ink = "";
            public Dictionary<string, int> votes = new Dictionary<string, int>();
        }

        [Serializable]
        internal sealed class Result
        {
            public bool accepted;
            public string reason;
            public int id;
        }

        [Serializable]
        internal sealed class Alive
        {
            public string session = "";
            public int level;
            // peak | finalascent
            public string climb = "";
            public string chain;
            public string weather = "";
            public bool chaos;
            public int grade;
            public string gradeTitle = "";
            public bool manual;
            public string size = "";
            public string perma = "";
            public bool miniRun;
            public int players;
            public bool end;
            public string replaces;
        }
    }
}
