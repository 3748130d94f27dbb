/*
 * Builds and posts a JSON run report and a recurring alive post to the scoreboard server, driven
 * by Frame being called every frame. EndScreenOpened closes any open alive session, remembers the
 * current RunManager and, on a listed master client, calls Schedule, which sets a due time and
 * tries to build an early Run. Frame then calls Submit once the due time passes, or sends that
 * early Run if the room or run is left first. _sentFor holds the last reported run id so the same
 * id is not sent twice, and Reopen clears all of this so a later end screen can report again.
 * Build gathers settings, per-player Scout rows, weather data for Apocalypse runs and height data
 * for Builder runs, and Send picks the endpoint from run.apocalypse.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

// FinalAscentApoRun - an Apocalypse or Builder Climb's own chronicle. Once the end
// screen opens on the master client, the run is reported a few seconds later with
// its settings, each consenting scout's tally, the weather ledger and the ghost votes.
// A version is built at the end screen too, so a host that leaves before the report
// goes out still reports the run. While an Apocalypse run is under way, an alive row
// is posted every five minutes and closed when the run ends.
internal static class FinalAscentApoRun
{
    /// <summary>
    /// Log prefix; only the accepted-report message uses it, while the other messages spell the
    /// same text out.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Seconds of unscaled time between Schedule and the real Submit; unscaled time keeps the wait
    /// running even if the game's time scale changes.
    /// </summary>
    private const float Settle = 6f;
    /// <summary>
    /// Run built at Schedule time. Frame sends it only when the room or run is left before the due
    /// time, and drops it otherwise.
    /// </summary>
    private static Run _early;

    /// <summary>
    /// Send uses this endpoint for every run whose apocalypse flag is false.
    /// </summary>
    internal const string BuilderPath = "/v1/builder/submit";

    // Set once the server answers the builder path with a 404: it does not know it yet.
    private static volatile bool _builderUnknown;

    /// <summary>
    /// Seconds between regular alive posts.
    /// </summary>
    private const float AliveEvery = 300f;
    /// <summary>
    /// Unscaled time at which the next alive post is due; AliveSoon sets it to zero so the next
    /// AliveFrame with an open session posts at once.
    /// </summary>
    private static float _aliveAt;
    /// <summary>
    /// Set by the alive Post callback when no reply came back; AliveFrame reads and clears it.
    /// </summary>
    private static volatile bool _aliveRetry;
    /// <summary>
    /// RunManager instance whose end screen has opened. AliveFrame treats that instance as
    /// finished, and Frame uses it to spot a run id change while still on the same end screen.
    /// </summary>
    private static RunManager _aliveDone;

    /// <summary>
    /// Unscaled time the report is due; any negative value means nothing is scheduled.
    /// </summary>
    private static float _due = -1f;
    /// <summary>
    /// Run id of the last report sent; Submit and the early path skip a Run carrying this id.
    /// </summary>
    private static string _sentFor = "";
    /// <summary>
    /// Run id captured by Schedule, so Frame does not schedule the same kept id again.
    /// </summary>
    private static string _dueFor = "";
    /// <summary>
    /// Empty means no alive session is open; AliveFrame opens one and AliveEnd closes it.
    /// </summary>
    private static string _aliveSession = "";

    /// <summary>
    /// Gates scheduling in EndScreenOpened and Frame, and the recheck in Submit.
    /// </summary>
    internal static bool Tracks => FinalAscentApocalypse.Active || FinalAscentChain.Active;

    /// <summary>
    /// Flushes stats before closing the alive session. Storing _aliveDone makes AliveFrame's live
    /// check fail for this RunManager, so no new session opens on the end screen.
    /// </summary>
    internal static void EndScreenOpened()
    {
        FinalAscentApoStats.Flush();
        AliveEnd();
        _aliveDone = RunManager.Instance;
        if (Tracks && FinalAscentScoreboard.Listed && PhotonNetwork.IsMasterClient)
            Schedule();
    }

    /// <summary>
    /// Clearing _sentFor lets the same run id be reported again; clearing _aliveDone lets alive
    /// posts resume on the current RunManager.
    /// </summary>
    internal static void Reopen()
    {
        _sentFor = "";
        _dueFor = "";
        _due = -1f;
        _early = null;
        _aliveDone = null;
    }

    /// <summary>
    /// The due time and _dueFor are set before the try, so a throwing Build still leaves a report
    /// scheduled; only the early fallback is lost.
    /// </summary>
    private static void Schedule()
    {
        _due = UnityEngine.Time.unscaledTime + Settle;
        _dueFor = FinalAscentRunIdKeep.Text;
        // With reporting not allowed, no early version exists and only Submit's later checks
        // decide.
        try { _early = FinalAscentScoreboard.Allowed ? Build() : null; }
        catch (System.Exception error)
        {
            _early = null;
            Plugin.Log.LogWarning($"[FinalAscent] Apocalypse chronicle: early version not built ({error.Message}).");
        }
    }

    internal static void AliveSoon()
    {
        _aliveAt = 0f;
    }

    /// <summary>
    /// Any failed live condition closes the open session and returns, including the RunManager that
    /// reached the end screen, as stored in _aliveDone.
    /// </summary>
    private static void AliveFrame()
    {
        bool live = FinalAscentApocalypse.Active && FinalAscentLive.Reporter() && FinalAscentPlace.InRun()
            && RunManager.Instance != null && RunManager.Instance != _aliveDone;
        if (!live)
        {
            AliveEnd();
            return;
        }
        if (_aliveRetry)
        {
            _aliveRetry = false;
            // Pulls the next post in to at most a minute away. Example: at time 1000 with _aliveAt
            // 1280, it becomes min(1280, 1060) = 1060; an _aliveAt of 1030 stays.
            _aliveAt = System.Math.Min(_aliveAt, UnityEngine.Time.unscaledTime + 60f);
        }
        // A new session skips this wait and posts on its first frame.
        if (_aliveSession.Length > 0 && UnityEngine.Time.unscaledTime < _aliveAt) return;
        string replaces = null;
        if (_aliveSession.Length == 0)
        {
            // Fresh id per session; the value returned by Swap for key "APOls" goes out as
            // replaces on this first post only.
            _aliveSession = System.Guid.NewGuid().ToString("N");
            replaces = FinalAscentLive.Swap("APOls", _aliveSession);
        }
        // The next due time is set before posting, so a failed post does not repeat every frame;
        // the retry flag shortens the wait instead.
        _aliveAt = UnityEngine.Time.unscaledTime + AliveEvery;
        var alive = new Alive
        {
            session = _aliveSession,
            level = (int)FinalAscentApoLevel.Base,
            climb = FinalAscent.Active ? "finalascent" : "peak",
            chain = FinalAscentChain.Token,
            weather = FinalAscentWeather.Applied ?? "",
            chaos = FinalAscentChaos.Active,
            rapidfire = FinalAscentRapidfire.Active,
            grade = Ascents.currentAscent,
            gradeTitle = FinalAscentDifficulty.CustomTitle(Ascents.currentAscent),
            manual = FinalAscentApoLevel.Manual,
            size = FinalAscentSize.SpecialTag,
            perma = FinalAscentPerma.ReportKey,
            miniRun = RunSettings.isMiniRun,
            players = FinalAscentDailyRun.Everyone(),
            replaces = replaces,
        };
        FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/apocalypse/alive", alive,
            (reply, error) =>
            {
                // Only a missing reply matters here; the error text is ignored.
                if (reply == null) _aliveRetry = true;
            }, false);
    }

    /// <summary>
    /// Clears the session before posting, so repeated calls send the end post once. That post
    /// carries only session and end = true; every other field keeps its default, and no callback is
    /// given.
    /// </summary>
    private static void AliveEnd()
    {
        if (_aliveSession.Length == 0) return;
        string session = _aliveSession;
        _aliveSession = "";
        FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/apocalypse/alive", new Alive { session = session, end = true }, null, false);
    }

    /// <summary>
    /// Runs the stats frame and the alive post first, then the report countdown.
    /// </summary>
    internal static void Frame()
    {
        FinalAscentApoStats.Frame();
        AliveFrame();
        // While still on the same end screen with nothing due, a kept run id that changes
        // reschedules. Example: keep "b" with _dueFor "a" and _sentFor "a" calls Schedule; keep
        // "a" does nothing.
        if (_due < 0f && _aliveDone != null && _aliveDone == RunManager.Instance && PhotonNetwork.InRoom
            && PhotonNetwork.IsMasterClient && Tracks && FinalAscentScoreboard.Listed)
        {
            string keep = FinalAscentRunIdKeep.Text;
            if (keep.Length > 0 && keep != _dueFor && keep != _sentFor)
                Schedule();
        }
        if (_due < 0f) return;
        // Leaving the room or the run before the due time cancels the countdown and falls back to
        // the early version.
        if (!PhotonNetwork.InRoom || !FinalAscentPlace.InRun())
        {
            _due = -1f;
            Run early = _early;
            _early = null;
            // The early version is still skipped if its id was already sent or reporting is no
            // longer allowed.
            if (early != null && early.runId != _sentFor && FinalAscentScoreboard.Allowed)
            {
                _sentFor = early.runId;
                Send(early);
                Plugin.Log.LogInfo("[FinalAscent] Apocalypse chronicle: run left early - end-screen version reported.");
            }
            return;
        }
        if (UnityEngine.Time.unscaledTime < _due) return;
        _due = -1f;
        // The early version is dropped because Submit builds a fresh Run.
        _early = null;
        Submit();
    }

    /// <summary>
    /// Rechecks room, mode, permission, host and listing at send time, since any of them may have
    /// changed during the wait.
    /// </summary>
    private static void Submit()
    {
        if (!PhotonNetwork.InRoom || !Tracks || !FinalAscentScoreboard.Allowed) return;
        if (!PhotonNetwork.IsMasterClient || !FinalAscentScoreboard.Listed) return;
        Run run = Build();
        // A duplicate run id stops here. Build falls back to a new Guid when no id is kept, so
        // such runs never match _sentFor.
        if (run.runId == _sentFor) return;
        _sentFor = run.runId;
        Send(run);
    }

    /// <summary>
    /// Once a 404 is seen, Builder runs are no longer posted; nothing in this class clears
    /// _builderUnknown.
    /// </summary>
    private static void Send(Run run)
    {
        if (!run.apocalypse && _builderUnknown) return;
        string endpoint = run.apocalypse ? "/v1/apocalypse/submit" : BuilderPath;
        string kind = run.apocalypse ? "Apocalypse" : "Builder";
        FinalAscentScoreboard.Post<Result>(endpoint, run,
            (result, error) =>
            {
                if (result == null)
                {
                    // Only the exact text "HTTP 404" on a Builder run sets the flag; it is logged
                    // once. Every other failure logs a warning each time.
                    if (!run.apocalypse && string.Equals(error, "HTTP 404", System.StringComparison.Ordinal))
                    {
                        if (!_builderUnknown)
                        {
                            _builderUnknown = true;
                            Plugin.Log.LogInfo("[FinalAscent] Builder chronicle: the server does not know it yet - not reported.");
                        }
                        return;
                    }
                    Plugin.Log.LogWarning($"[FinalAscent] {kind} chronicle: report failed ({error}).");
                    return;
                }
                Plugin.Log.LogInfo(result.accepted
                    ? $"{Tag} {kind} chronicle: run reported (no. {result.id})."
                    : $"[FinalAscent] {kind} chronicle: not accepted ({result.reason}).");
            }, true);
    }

    /// <summary>
    /// Calls FinalAscentApoClimb.Settle before reading any climb data. The id comes from
    /// FinalAscentRunIdKeep or else a new Guid.
    /// </summary>
    private static Run Build()
    {
        FinalAscentApoClimb.Settle();
        bool apocalypse = FinalAscentApocalypse.Active;
        // Non-Apocalypse runs get the default level, sent as 0 with an empty levelInk.
        ApoLevel apoLevel = apocalypse ? FinalAscentApoLevel.Base : default;
        string keep = FinalAscentRunIdKeep.Text;
        var run = new Run
        {
            runId = keep.Length > 0 ? keep : System.Guid.NewGuid().ToString("N"),
            origin = FinalAscentSaveLink.OriginFor(keep),
            builtAt = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            loaded = FinalAscentSaveLink.LoadStamp,
            steamId = FinalAscentScoreboard.Listed ? AscentTitle.SteamId() ?? "" : "",
            modVersion = "3.4.0",
            seconds = RunManager.Instance != null ? System.Math.Round(RunManager.Instance.TimeSinceRunStarted, 3) : 0,
            climb = FinalAscent.Active ? "finalascent" : "peak",
            scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
            seed = FinalAscent.Active ? FinalAscent.Seed : 0,
            grade = Ascents.currentAscent,
            gradeTitle = FinalAscentDifficulty.CustomTitle(Ascents.currentAscent),
            level = apocalypse ? (int)apoLevel : 0,
            levelInk = apocalypse ? Hex(FinalAscentApoLevel.ColorOf(apoLevel)) : "",
            manual = apocalypse && FinalAscentApoLevel.Manual,
            apocalypse = apocalypse,
            size = FinalAscentSize.SpecialTag,
            perma = FinalAscentPerma.ReportKey,
            chaos = FinalAscentChaos.Active,
            rapidfire = FinalAscentRapidfire.Active,
            miniRun = RunSettings.isMiniRun,
            custom = RunSettings.IsCustomRun,
            chain = FinalAscentChain.Token,
            builder = FinalAscentChain.Active ? true : (bool?)null,
            daily = FinalAscentDaily.WithApocalypse ? true : (bool?)null,
            cratesDropped = FinalAscentWeatherTally.ReadCrates("drop"),
            cratesOpened = FinalAscentWeatherTally.ReadCrates("open"),
            palette = FinalAscentScoreboard.Palette(),
            crew = FinalAscentDailyRun.Crew(),
        };
        // Maps raw NickName (null as "") to display name; FillWeather uses it to keep only
        // consenting players' ledger and ghost entries. A repeated NickName overwrites the earlier
        // entry.
        Dictionary<string, string> names = new();
        List<string> scouts = new();
        foreach (Player p in FinalAscentDailyRun.Ordered())
        {
            // Players without consent get no Scout row and no names entry.
            if (!FinalAscentDailyRun.Consents(p)) continue;
            string who = FinalAscentMapTransfer.PlayerName(p.NickName);
            names[p.NickName ?? ""] = who;
            scouts.Add(FinalAscentApoClimb.KeyOf(p));
            // Without a body the scout gets an empty ink and won and dead stay false.
            Character director = BodyOf(p);
            var scout = new Scout
            {
                name = who,
                host = p.IsMasterClient,
                style = (int)FinalAscentDailyRun.StyleOf(p),
                ink = director != null ? Hex(InkOf(director)) : "",
                won = director != null && director.refs != null && director.refs.stats != null && director.refs.stats.won,
                dead = director != null && director.data != null && director.data.dead,
                anonymous = false,
                steamId = FinalAscentDailyRun.SteamOf(p),
            };
            FinalAscentApoStats.Fill(p, scout);
            // Runs after Fill so it overrides Fill's stats flag for restored rooms whose climb was
            // not carried.
            if (FinalAscentContinue.RoomRestored && !FinalAscentApoClimb.Carried) scout.stats = false;
            run.players.Add(scout);
        }
        // Won and nadir are ORed over every character, including those of players without consent.
        foreach (Character director in Character.AllCharacters)
            if (director != null && director.refs != null && director.refs.stats != null)
            {
                run.won |= director.refs.stats.won || director.refs.stats.somebodyElseWon;
                run.nadir |= director.refs.stats.won && director.refs.stats.wonViaNadir;
            }
        // The weather ledger, tolls and ghost votes exist only on Apocalypse runs.
        if (apocalypse) FillWeather(run, names);
        run.route = FinalAscentApoClimb.Build(scouts);
        // A Builder Climb carries the summit height, the spawn it was measured from,
        // its legs and rest stops where the climb ran from the start, and its profile.
        if (FinalAscentChain.Active)
        {
            // Summit height in whole metres; the start height keeps one decimal.
            run.height = System.Math.Round(FinalAscentHeights.Summit * CharacterStats.unitsToMeters);
            run.startHeight = System.Math.Round(FinalAscentSpawnZero.Zero * CharacterStats.unitsToMeters, 1);
            // Legs and rest stops are set only when the climb was not restored, or was carried,
            // and ran from the start; otherwise they stay null.
            if (!FinalAscentContinue.RoomRestored || FinalAscentApoClimb.Carried)
            {
                if (FinalAscentApoClimb.FromStart)
                {
                    run.legs = FinalAscentApoClimb.Legs();
                    run.rests = FinalAscentRestPause.UsedCount;
                    run.restStops = FinalAscentRestPause.Stops();
                }
            }
            // A failing profile leaves it null without losing the rest of the report.
            try { run.profile = FinalAscentClimbProfile.Build(run.won); }
            catch (System.Exception error) { run.profile = null; Plugin.Log.LogWarning($"[FinalAscent] Builder chronicle: climb profile not built ({error.Message})."); }
        }
        // Derived from the final runId, so it must come after the id is settled.
        run.pass = FinalAscentRunPass.For(run.runId);
        return run;
    }

    // The weather harm ledger - per scout, per forecast, what each slot cost.
    private static void FillWeather(Run run, Dictionary<string, string> names)
    {
        // Ledger keys are raw NickNames; rows for names not in the consenting map are skipped.
        foreach (KeyValuePair<string, Dictionary<string, Dictionary<int, float>>> scout in FinalAscentWeatherHarm.Ledger())
        {
            if (!names.TryGetValue(scout.Key, out string name)) continue;
            var chances = new Dictionary<string, Dictionary<string, float>>();
            foreach (KeyValuePair<string, Dictionary<int, float>> weather in scout.Value)
            {
                var bits = new Dictionary<string, float>();
                foreach (KeyValuePair<int, float> bit in weather.Value)
                {
                    // Zero or negative costs are dropped and the rest are rounded to two decimals.
                    // Slot numbers become invariant-culture strings, and each slot's ink is added
                    // only the first time it appears.
                    if (bit.Value <= 0f) continue;
                    string code = bit.Key.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    bits[code] = (float)System.Math.Round(bit.Value, 2);
                    if (!run.inks.ContainsKey(code))
                        run.inks[code] = Hex(FinalAscentWeatherReport.SlotInk(bit.Key));
                }
                // Empty forecasts and scouts are left out of the ledger.
                if (bits.Count > 0) chances[weather.Key] = bits;
            }
            if (chances.Count > 0) run.ledger[name] = chances;
        }
        // Deaths and faints by forecast.
        var starts = FinalAscentWeatherTally.Read();
        // Tolls reads run.ledger, so it must run after the loop above has filled it.
        var faints = Tolls(run, 225);
        var deaths = Tolls(run, 226);
        var spells = FinalAscentWeatherTally.ReadSpans();
        var lethal = FinalAscentWeatherTally.ReadLethal();
        // Forecast keys are the union of starts, faints, deaths and spans; a key found only in the
        // lethal tally gets no row.
        var keys = new List<string>(starts.Keys);
        foreach (Dictionary<string, int> pile in new[] { faints, deaths, spells })
            foreach (string key in pile.Keys)
                if (!keys.Contains(key)) keys.Add(key);
        foreach (string key in keys)
        {
            var weather = new FinalAscentApoRun.Weather { key = key };
            // TryGetValue writes 0 into the field when a key is missing, so absent counts read as
            // zero.
            starts.TryGetValue(key, out weather.starts);
            faints.TryGetValue(key, out weather.faints);
            deaths.TryGetValue(key, out weather.deaths);
            spells.TryGetValue(key, out weather.seconds);
            lethal.TryGetValue(key, out weather.lethal);
            // A row needs some non-zero count other than lethal.
            if (weather.starts > 0 || weather.faints > 0 || weather.deaths > 0 || weather.seconds > 0)
                run.weathers.Add(weather);
        }
        // Most starts first; List.Sort is not stable, so tied rows can come out in any order.
        run.weathers.Sort((x, y) => y.starts.CompareTo(x.starts));

        // Who leaned on the main ghost this run.
        foreach (KeyValuePair<string, Dictionary<string, int>> voter in FinalAscentGhostVote.ReadTally())
        {
            if (!names.TryGetValue(voter.Key, out string who)) continue;
            // Matches by display name; with duplicate display names the first Scout's ink is used.
            FinalAscentApoRun.Scout scout = run.players.Find(p => p.name == who);
            run.ghosts.Add(new FinalAscentApoRun.Ghost { name = who, ink = scout != null ? scout.ink : "", votes = voter.Value });
        }
        run.report = FinalAscentWeatherReport.Export(names);
    }

    // Sums one ledger slot per forecast across every scout.
    private static Dictionary<string, int> Tolls(Run run, int slot)
    {
        var tolls = new Dictionary<string, int>();
        string code = slot.ToString(CultureInfo.InvariantCulture);
        foreach (Dictionary<string, Dictionary<string, float>> scout in run.ledger.Values)
            foreach (KeyValuePair<string, Dictionary<string, float>> weather in scout)
            {
                if (!weather.Value.TryGetValue(code, out float value)) continue;
                tolls.TryGetValue(weather.Key, out int sum);
                tolls[weather.Key] = sum + UnityEngine.Mathf.RoundToInt(value);
            }
        return tolls;
    }

    /// <summary>
    /// Finds the character whose PhotonView owner is this exact Player object, or null if none.
    /// </summary>
    private static Character BodyOf(Player who)
    {
        foreach (Character body in Character.AllCharacters)
            if (body != null && body.photonView != null && object.ReferenceEquals(body.photonView.Owner, who))
                return body;
        return null;
    }

    private static UnityEngine.Color InkOf(Character scout)
    {
        // Falls back to the UI chalk colour when customization is missing.
        if (scout.refs == null || scout.refs.customization == null) return FinalAscentUiKit.Chalk;
        return scout.refs.customization.PlayerColor;
    }

    /// <summary>
    /// Gives "#RRGGBB"; alpha is dropped.
    /// </summary>
    private static string Hex(UnityEngine.Color color) => "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(color);

    /// <summary>
    /// OptIn means only fields marked JsonProperty are written, so apocalypse stays off the wire.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Run
    {
        [JsonProperty] public string runId = "";
        [JsonProperty] public string origin = "";
        [JsonProperty] public string builtAt = "";
        [JsonProperty] public string loaded = "";
        [JsonProperty] public string steamId = "";
        [JsonProperty] public string modVersion = "";
        [JsonProperty] public string climb = "";
        [JsonProperty] public string scene = "";
        [JsonProperty] public bool won;
        [JsonProperty] public bool nadir;
        [JsonProperty] public double seconds;
        [JsonProperty] public int seed;
        [JsonProperty] public int grade;
        [JsonProperty] public string gradeTitle = "";
        [JsonProperty] public int level;
        [JsonProperty] public string levelInk = "";
        [JsonProperty] public bool manual;
        [JsonProperty] public bool chaos;
        [JsonProperty] public bool rapidfire;
        [JsonProperty] public string size = "";
        [JsonProperty] public string perma = "";
        [JsonProperty] public bool miniRun;
        [JsonProperty] public bool custom;
        [JsonProperty] public string chain = "";
        [JsonProperty] public bool? builder;
        [JsonProperty] public bool? daily;
        [JsonProperty] public int cratesDropped;
        [JsonProperty] public int cratesOpened;
        // Not sent: only picks the endpoint.
        [JsonIgnore] public bool apocalypse;
        [JsonProperty] public List<FinalAscentScoreboard.Flag> flags = new();
        [JsonProperty] public string pass = "";
        [JsonProperty] public FinalAscentWeatherReport.WebReport report;
        [JsonProperty] public FinalAscentApoClimb.Route route;
        /// <summary>
        /// Null unless Build sets the Builder leg data.
        /// </summary>
        [JsonProperty] public List<Leg> legs;
        [JsonProperty] public double? height;
        [JsonProperty] public double? startHeight;
        [JsonProperty] public int? rests;
        [JsonProperty] public List<RestStop> restStops;
        [JsonProperty] public List<Slope> profile;
        [JsonProperty] public List<Scout> players = new();
        [JsonProperty] public List<Weather> weathers = new();
        // The harm ledger: by scout, then forecast, then slot.
        [JsonProperty] public Dictionary<string, Dictionary<string, Dictionary<string, float>>> ledger = new();
        // Each slot's own colour, once per run.
        [JsonProperty] public Dictionary<string, string> inks = new();
        [JsonProperty] public List<Ghost> ghosts = new();
        [JsonProperty] public Dictionary<string, string> palette = new();
        [JsonProperty] public List<FinalAscentScoreboard.Crew> crew = new();
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Slope
    {
        [JsonProperty] public int at;
        [JsonProperty] public double y0;
        [JsonProperty] public double y1;
        [JsonProperty] public double ascent;
        [JsonProperty] public double descent;
        [JsonProperty] public double length;
        [JsonProperty] public double climbed;
        [JsonProperty] public bool down;
        [JsonProperty] public bool flat;
        /// <summary>
        /// -1 is the value left when nothing sets done.
        /// </summary>
        [JsonProperty] public double done = -1;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RestStop
    {
        [JsonProperty] public int at;
        [JsonProperty] public double height;
        [JsonProperty] public bool used;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Leg
    {
        [JsonProperty] public int at;
        /// <summary>
        /// -1 is the value left when nothing sets reached.
        /// </summary>
        [JsonProperty] public double reached = -1;
        [JsonProperty] public int deaths;
        [JsonProperty] public int faints;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Scout
    {
        [JsonProperty] public string name = "";
        [JsonProperty] public bool host;
        /// <summary>
        /// Defaults to 1; Build always overwrites it from StyleOf.
        /// </summary>
        [JsonProperty] public int style = 1;
        [JsonProperty] public string ink = "";
        [JsonProperty] public string steamId = "";
        [JsonProperty] public bool won;
        [JsonProperty] public bool dead;
        [JsonProperty] public bool anonymous;
        [JsonProperty] public int passOuts;
        [JsonProperty] public int deaths;
        /// <summary>
        /// False unless FinalAscentApoStats.Fill sets it; Build can force it back to false.
        /// </summary>
        [JsonProperty] public bool stats;
        [JsonProperty] public List<FinalAscentScoreboard.Affliction> afflictions = new();
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Weather
    {
        [JsonProperty] public string key = "";
        /// <summary>
        /// Filled through TryGetValue, so each count is 0 for a forecast missing from its tally.
        /// </summary>
        [JsonProperty] public int starts;
        [JsonProperty] public int faints;
        [JsonProperty] public int deaths;
        [JsonProperty] public int seconds;
        [JsonProperty] public int lethal;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Ghost
    {
        [JsonProperty] public string name = "";
        [JsonProperty] public string ink = "";
        [JsonProperty] public Dictionary<string, int> votes = new();
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Result
    {
        [JsonProperty] public bool accepted;
        [JsonProperty] public string reason;
        /// <summary>
        /// Appears only in the accepted-report log line.
        /// </summary>
        [JsonProperty] public int id;
    }

    // The climb still on the mountain - one session id per Apocalypse run, re-sent
    // every five minutes, and closed with end = true.
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class Alive
    {
        [JsonProperty] public string session = "";
        [JsonProperty] public int level;
        [JsonProperty] public string climb = "";
        [JsonProperty] public string weather = "";
        [JsonProperty] public bool chaos;
        [JsonProperty] public bool rapidfire;
        [JsonProperty] public int grade;
        [JsonProperty] public string gradeTitle = "";
        [JsonProperty] public string size = "";
        [JsonProperty] public string perma = "";
        [JsonProperty] public bool manual;
        [JsonProperty] public bool miniRun;
        [JsonProperty] public int players;
        [JsonProperty] public bool end;
        // The previous session this one replaces.
        [JsonProperty] public string replaces;
        [JsonProperty] public string chain;
    }
}
