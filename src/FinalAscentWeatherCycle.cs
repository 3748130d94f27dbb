using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent;

/// <summary>
/// The random weather cycle of Final Ascent Apocalypse. WHAT comes depends on
/// WHERE the run is (Place) and on the dial (Level):
///
///   warmup      - starts when the first player stands (ninety seconds on the default level)
///   rest phase  - 50-100 s on the default level
///   warning     - weather with a warning or foretelling is announced first
///   weather     - duration in its range
///   aftermath   - for weather that waits for Mini Mode or Cactus Ball mode
///   rest phase...
///
/// The master decides; every client reads the phase from the room. A host who
/// takes over picks the timeline up out of the room properties.
///
/// Manual mode is a different mode: the master then does not roll anything
/// and just lines up behind a weather that was started by hand.
/// </summary>
internal static class FinalAscentWeatherCycle
{
    private const string Tag = "[FinalAscent]";
    internal const string PhaseKey = "APOCP";
    internal const string UntilKey = "APOCU";
    internal const string MemoKey = "APOCM";     // the cycle's small memory
    internal const string StartKey = "APOT0";    // the round's zero point, once

    internal const float WarmupSeconds = 90f;
    internal const float RestLeast = 50f;
    internal const float RestMost = 100f;
    internal const float WarnSeconds = 3f;

    // the dial (FinalAscentApoLevel): how long the warmup and the rests last
    private const float WarmupExtreme = 70f;
    private const float WarmupImpossible = 30f;
    private const float RestLeastExtreme = 40f;
    private const float RestMostExtreme = 80f;
    private const float RestLeastImpossible = 30f;
    private const float RestMostImpossible = 60f;

    // Nightmare: the rounds come fast
    private const float WarmupNightmare = 15f;
    private const float RestLeastNightmare = 15f;
    private const float RestMostNightmare = 30f;

    internal const float EncoreWindow = 15f;

    // how long the darkness is not rolled again, after it ran
    private const float DarkRest = 300f;
    private const string DarkKey = "dark";   // mirrors Weathers.Dark
    private const float WindTurn = 0.4f;

    // length of a ghost vote window
    private const double VoteWindow = 20d;

    /// <summary>
    /// Phase end on the weather clock. double.MaxValue means no end.
    /// </summary>
    private static double _until;
    // double clock (seconds) - same precision as PhotonNetwork.Time

    private static bool _synced;
    private static WeatherEntry _pending;
    private static float _pendingSpan;
    private static bool _runningX;
    private static bool _xHold;
    private static bool _ended;

    private const float SizeGrace = 10f;

    // time the offline clock stood still (paused game or a rest that holds it)
    private static double _paused;

    // PhotonNetwork.Time wraps after 2^32 milliseconds
    internal const double ClockPeriod = 4294967.296;   // 2^32 / 1000
    /// <summary>
    /// Clock gaps at or above this size are never unwrapped. Forever ends use double.MaxValue,
    /// which always falls past it.
    /// </summary>
    private const double ClockSentinel = 1e9;           // "eternal weather"

    internal const float PermaGrace = 20f;      // before the first round
    private const float SteadyRetry = 10f;      // small rest, e.g. when Mini Mode is over

    // rest after an antigravity round in its perma mode
    internal const float AntigravRest = 30f;

    // rest before a new try when the API blocks the weather
    private const float ApiRetry = 10f;

    private static bool _startMarked;

    private static float WarmupNow()
    {
        // With autopilot the warmup uses the same fixed AutoRest as the rests.
        if (Piloted)
            return FinalAscentApoLevel.AutoRest;
        switch (FinalAscentApoLevel.Base)
        {
            case ApoLevel.Nightmare: return WarmupNightmare;
            case ApoLevel.Extreme:   return WarmupExtreme;
            case ApoLevel.Impossible: return WarmupImpossible;
            default:                 return WarmupSeconds;
        }
    }

    private static float RestNow()
    {
        var r = RestByLevel();
        // Rapidfire halves the rest. Example: default 50-100 s becomes 25-50 s.
        if (FinalAscentRapidfire.Active) r *= 0.5f;
        return r;
    }

    private static float RestByLevel()
    {
        if (Piloted)
            return FinalAscentApoLevel.AutoRest;
        switch (FinalAscentApoLevel.Base)
        {
            case ApoLevel.Nightmare: return UnityEngine.Random.Range(RestLeastNightmare, RestMostNightmare);
            case ApoLevel.Extreme:   return UnityEngine.Random.Range(RestLeastExtreme, RestMostExtreme);
            case ApoLevel.Impossible: return UnityEngine.Random.Range(RestLeastImpossible, RestMostImpossible);
            default:                 return UnityEngine.Random.Range(RestLeast, RestMost);
        }
    }

    /// <summary>Manual mode: no random rolls, weather only comes by hand.</summary>
    internal static bool Manual => FinalAscentApoLevel.Manual;

    /// <summary>Manual with autopilot: the cycle still runs.</summary>
    internal static bool Piloted => Manual && FinalAscentApoLevel.AutoManual;

    internal static bool RunningExtreme { set => _runningX = value; }

    /// <summary>A weather of this run has ended at least once.</summary>
    internal static bool HadEnd => _lastEnd >= 0;

    /// <summary>The run finished (win or loss) - nothing is rolled or adopted after that.</summary>
    internal static bool RunOver => _ended;

    /// <summary>Developer keys: right arrow forces the extreme roll, up arrow starts a ghost vote.</summary>
    internal static void DebugKey()
    {
        if (!FinalAscentScoreboard.Developer || Keyboard.current == null)
            return;
        // The extreme roll is forced only when a ghost vote could start, which requires host,
        // Apocalypse, a run and no plain manual mode.
        if (Keyboard.current[Key.RightArrow].wasPressedThisFrame && GhostVoteBlock() == null)
            FinalAscentFierce.Force();
        // a ghost vote like the tool's
        if (Keyboard.current[Key.UpArrow].wasPressedThisFrame)
            ToolGhostVote();
    }

    /// <summary>Why the tool's ghost vote cannot start right now, or null.</summary>
    internal static string GhostVoteBlock()
    {
        if (!FinalAscentApocalypse.Active) return "APOCALYPSE ONLY";
        if (!Master) return "HOST ONLY";
        if (!FinalAscentPlace.InRun() || _ended) return "NOT IN A RUNNING RUN";
        if (Manual && !Piloted) return "MANUAL MODE WITHOUT AUTOPILOT";
        return null;
    }

    internal static void ToolGhostVote()
    {
        if (GhostVoteBlock() != null) { Plugin.Log.LogInfo("[FinalAscent] Tool: no ghost vote now (host, Apocalypse, run, no manual mode)."); return; }
        bool replacing = FinalAscentGhostVote.Current != null;
        double now = Now();
        // A weather in progress is ended first. Ended enters Rest, so the check below lets the
        // vote open.
        if (_phase == Phase.Running || _phase == Phase.Warning || _phase == Phase.Aftermath)
        {
            if (_running.Length > 0 || FinalAscentWeather.Chosen.Length > 0)
                FinalAscentWeather.Stop();
            _pending = null;
            _pendingMod = "";
            Ended(now, "ended for the tool ghost vote");
        }
        // Idle and Frozen get no vote.
        if (_phase != Phase.Rest && _phase != Phase.Warmup)
            return;
        // The 20 s window is set first. OpenVote then sees a round end under 10 s away at most by
        // float error, and keeps this end.
        Enter(_phase, now + VoteWindow);
        FinalAscentGhostVote.NextOpenToAll = true;
        // The open-to-all flag is set only around this call and reset right after, so later votes
        // use the normal voter rule.
        OpenVote(now, false);
        FinalAscentGhostVote.NextOpenToAll = false;
        Plugin.Log.LogInfo("[FinalAscent] Tool: ghost vote started (everyone votes" + (replacing ? ", replaces the open one" : "") + ").");
    }

    internal static string PhaseName => _phase.ToString().ToLowerInvariant();

    /// <summary>Seconds until the next roll - for dev keys and UI.</summary>
    internal static int SecondsToRoll()
    {
        if (!Master || Manual && !Piloted || (_phase != Phase.Warmup && _phase != Phase.Rest))
            return -1;
        // Rounding up shows 0.2 s left as 1, and 0 only when the round is due.
        return Math.Max(0, (int)Math.Ceiling(Left(_until)));
    }

    /// <summary>Raw clock: the network time in a room, otherwise the real time since start.</summary>
    internal static double Raw()
        => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.realtimeSinceStartup;

    /// <summary>The weather clock: online the rest pause's weather clock, offline the raw
    /// clock frozen while the game is paused or a rest holds it. Seconds from here on.</summary>
    internal static double Now()
    {
        double raw = Raw();
        if (!PhotonNetwork.OfflineMode)
        {
            // Online, the rest pause supplies the clock. Clearing the pause start keeps a stale
            // offline value from being used after a later switch to offline.
            _pausedSince = -1;
            return FinalAscentRestPause.WeatherClock(raw);
        }
        // Offline, the clock freezes while timeScale is 0 or a rest holds it. Example: held from
        // raw 100 to raw 130 returns 100 throughout, then _paused grows by 30 and raw 131 reads as
        // 101.
        bool held = Time.timeScale == 0f || FinalAscentRestPause.Holding;
        if (held && _pausedSince < 0) _pausedSince = raw;
        else if (!held && _pausedSince >= 0) { _paused += raw - _pausedSince; _pausedSince = -1; }
        return (held ? _pausedSince : raw) - _paused;
    }

    /// <summary>Signed gap between two clock values, safe against the network clock's
    /// wrap. A gap involving the sentinel is returned as it is.</summary>
    internal static double Gap(double from, double to)
    {
        // Signed gap on a clock that wraps every ClockPeriod seconds. Example: from = 4294960 and
        // to = 5 just after a wrap give d = -4294955, which lies outside ±half. The modulo keeps
        // it at -4294955, and adding the period gives +12.296 s, the true forward gap.
        double d = to - from;
        const double half = ClockPeriod / 2;
        if (d > -half && d < half)
            return d;
        // Gaps involving double.MaxValue or double.MinValue are at least 1e9 and pass through
        // unchanged, so "forever" stays far in the future instead of being folded. The negated
        // test also returns NaN and infinities as they are, because a comparison with NaN is
        // false.
        if (!(Math.Abs(d) < ClockSentinel))
            return d;                        // the sentinel is involved: not a wrap
        d %= ClockPeriod;                    // C# % keeps the sign
        if (d >= half) return d - ClockPeriod;
        if (d < -half) return d + ClockPeriod;
        return d;
    }

    internal static double Elapsed(double from) => Gap(from, Now());

    internal static double Left(double until) => Gap(Now(), until);

    internal static bool Reached(double until) => Gap(until, Now()) >= 0.0;

    internal static bool Reached(double now, double until) => Gap(until, now) >= 0.0;

    private static bool Master =>
        !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>The cycle is in an aftermath, or a weather with a known end is running.
    /// Host only.</summary>
    internal static bool Finishing
    {
        get
        {
            if (!Master || !FinalAscentApocalypse.Active || _ended) return false;
            Phase phase = _phase;
            double until = _until;
            // A host that has not adopted yet reads the phase straight from the room instead of
            // its own possibly stale fields.
            if (!_synced)
            {
                Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
                if (props == null || !props.TryGetValue(PhaseKey, out var po) || !(po is int pi) ||
                    !props.TryGetValue(UntilKey, out var uo) || !(uo is double ud))
                    return false;
                phase = (Phase)pi;
                until = ud;
            }
            // Only an aftermath or a running weather with a real end counts. A forever weather
            // (MaxValue) does not.
            return phase == Phase.Aftermath
                || (phase == Phase.Running && until < double.MaxValue / 2);
        }
    }

    /// <summary>Seconds the current weather has been running, from the room's shared
    /// values. -1 if not known.</summary>
    internal static double RunningFor()
    {
        // the API's own start time of its weather wins
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom?.CustomProperties != null)
        {
            var p0 = PhotonNetwork.CurrentRoom.CustomProperties;
            // The API's start is used only when its stored weather is the one chosen right now, so
            // a stale start of an older weather is ignored.
            if (p0.TryGetValue("APOW", out var wo) && wo is string w0 && w0.Length > 0 && w0 == FinalAscentWeather.Chosen
                && p0.TryGetValue("APOWT", out var t0) && t0 is double at && at > 0)
                return Math.Max(0.0, Elapsed(at));
        }
        float span = FinalAscentWeather.Span;
        if (span <= 0f || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null)
            return -1d;                        // no running known weather, or a forever one
        var props = PhotonNetwork.CurrentRoom.CustomProperties;
        if (!props.TryGetValue(PhaseKey, out var po) || !(po is int pi) || (Phase)pi != Phase.Running
            || !props.TryGetValue(UntilKey, out var uo) || !(uo is double ud) || ud > double.MaxValue / 2)
            return -1d;
        // The start is derived from end minus span. Example: end 500 and span 120 mean a start at
        // 380, so at now = 410 the result is 30 s.
        return Math.Max(0.0, Elapsed(ud - span));
    }

    /// <summary>The cycle's connected phases.</summary>
    internal static void Tick()
    {
        if (!Master)
        {
            // A client that is not host forgets it adopted, so when it becomes host it reads the
            // room again.
            _synced = false;
            return;
        }

        if (!FinalAscentApocalypse.Active || !FinalAscentPlace.InRun())
        {
            if (_phase != Phase.Idle)
                Reset("no run or mode off");
            return;
        }

        // After a win or loss nothing runs until Reset clears _ended.
        if (_ended)
            return;

        if (!_synced)
            Adopt();

        double now = Now();
        string chosen = FinalAscentWeather.Chosen;

        if (Manual && !Piloted)
        {
            // no ghost vote in manual mode
            FinalAscentGhostVote.Cancel();
            if (FirstPlayerStands())
                MarkStart(now);
            TickManual(now, chosen);
            return;
        }

        string perma = FinalAscentPerma.Key;
        if (perma.Length > 0)
        {
            PermaClock();
            // A looped perma weather goes through the normal phases. A steady one is handled by
            // TickSteady.
            if (!FinalAscentPerma.Looped(perma))
            {
                FinalAscentGhostVote.Cancel();
                TickSteady(now, chosen, perma);
                return;
            }
            // looped perma weather: the main cycle just below runs
        }

        switch (_phase)
        {
            case Phase.Idle:
                if (FirstPlayerStands())
                {
                    // A looped perma weather waits PermaGrace (20 s) instead of the level's
                    // warmup.
                    float grace = perma.Length > 0 ? PermaGrace : WarmupNow();
                    MarkStart(now);
                    Enter(Phase.Warmup, now + grace);
                    Plugin.Log.LogInfo($"{Tag} Cycle: first player stands - warmup {grace:0} s.");
                }
                break;

            case Phase.Warmup:
            case Phase.Rest:
                // a weather started by hand takes over the cycle
                if (chosen.Length > 0)
                {
                    FinalAscentGhostVote.Cancel();
                    ByHand(chosen);
                    break;
                }
                if (FinalAscentWeatherHold.Now)
                    break;   // the cycle is held back for now
                FinalAscentFierce.RollIfDue(now);
                if (FinalAscentGhostVote.Current != null)
                {
                    if (Reached(now, _until))
                        CloseVote(now);
                    break;
                }
                // The vote opens VoteWindow (20 s) before the round ends. Storing _until in
                // _noVoteFor allows one attempt per round, so an unwanted vote is not asked for
                // again on every tick.
                if (Reached(now, _until - VoteWindow) && _noVoteFor != _until)
                {
                    if (FinalAscentGhostVote.Wanted())
                    {
                        OpenVote(now, false);
                        break;
                    }
                    _noVoteFor = _until;    // one attempt per round
                }
                if (Reached(now, _until))
                    RollAndStart(now);
                break;

            case Phase.Warning:
                if (chosen.Length > 0)
                {
                    _pending = null;
                    _pendingMod = "";
                    ByHand(chosen);
                    break;
                }
                if (!Reached(now, _until) || FinalAscentWeatherHold.Now)
                    break;
                // Blocks are checked only when the warning ends, so an API weather that started
                // meanwhile still wins.
                if (_pending != null && (FinalAscentWeatherApi.Blocks(_pending.Key) || FinalAscentWeatherBook.BarredHere(_pending)))
                {
                    Interrupted(now, ApiRetry);       // the API says no - short rest, then a new roll
                    break;
                }
                if (_xHold)
                {
                    // a voted extreme weather: after the vote's warning it still gets
                    // its own foretelling, if it has one
                    _xHold = false;
                    var e = _pending;
                    float es = _pendingSpan;
                    _pending = null;
                    if (!Foresee(e, es, now))
                        Begin(e, es, now);
                    break;
                }
                Begin(_pending, _pendingSpan, now);
                _pending = null;
                break;

            case Phase.Running:
                if (chosen.Length == 0)
                {
                    Ended(now, "finished");
                    break;
                }
                if (chosen != _running)
                {
                    ByHand(chosen);
                    break;
                }
                if (!Reached(now, _until))
                    break;
                FinalAscentWeather.Stop();
                // weather that waits for Mini/Mega or Cactus Ball mode gets an aftermath
                var ran = FinalAscentWeatherBook.Of(_running);
                if (ran != null && (ran.WaitsForSize || ran.WaitsForBalls))
                {
                    Enter(Phase.Aftermath, now + SizeGrace);
                    Plugin.Log.LogInfo($"[FinalAscent] Cycle: '{_running}' switched off - the rest begins, {(ran.WaitsForBalls ? "when Cactus Ball mode is over." : "when Mini/Mega is over.")}");
                }
                else
                    Ended(now, "duration elapsed");
                break;

            case Phase.Aftermath:
                if (chosen.Length > 0)
                {
                    ByHand(chosen);
                    break;
                }
                // The aftermath ends only when the 10 s grace is over, the size is back to Special
                // and ball mode is over, whichever comes last.
                if (Reached(now, _until) && FinalAscentSize.Wanted == FinalAscentSize.Special && FinalAscentBallMode.Over)
                    Ended(now, "Nachphase vorbei");
                break;

            case Phase.Frozen:
                break;
        }
    }

    /// <summary>Normal manual mode: the weather runs until swapped or stopped,
    /// one-shot weather then runs out on its own.</summary>
    private static void TickManual(double now, string chosen)
    {
        switch (_phase)
        {
            case Phase.Running:
                if (chosen.Length == 0)
                {
                    Remember(now);
                    _running = "";
                    Enter(Phase.Idle, 0);
                    Plugin.Log.LogInfo("[FinalAscent] Manual: weather off.");
                }
                else if (chosen != _running)
                    ByHand(chosen);
                else if (Reached(now, _until))
                {
                    FinalAscentWeather.Stop();
                    var ranM = FinalAscentWeatherBook.Of(_running);
                    if (ranM != null && (ranM.WaitsForSize || ranM.WaitsForBalls))
                        Enter(Phase.Aftermath, now + SizeGrace);   // Mini Mode / cactus ball runs out first
                    else
                    {
                        Remember(now);
                        _running = "";
                        Enter(Phase.Idle, 0);
                    }
                    Plugin.Log.LogInfo($"[FinalAscent] Manual: '{ranM?.Key ?? chosen}' duration elapsed.");
                }
                break;

            case Phase.Aftermath:
                if (chosen.Length > 0)
                    ByHand(chosen);
                else if (Reached(now, _until) && FinalAscentSize.Wanted == FinalAscentSize.Special && FinalAscentBallMode.Over)
                {
                    Remember(now);
                    _running = "";
                    Enter(Phase.Idle, 0);
                }
                break;

            case Phase.Frozen:
                break;

            // In plain manual mode, Warmup, Rest and Warning fall back to Idle unless a weather
            // was chosen by hand.
            default:
                if (chosen.Length > 0)
                    ByHand(chosen);
                else if (_phase != Phase.Idle)
                    Enter(Phase.Idle, 0);
                break;
        }
    }

    /// <summary>Perma weather that does not loop: shortly after the first player stands
    /// it runs for good. When it is switched off or blocked, it comes back after a
    /// short rest.</summary>
    private static void TickSteady(double now, string chosen, string perma)
    {
        switch (_phase)
        {
            case Phase.Idle:
                if (FirstPlayerStands())
                {
                    MarkStart(now);
                    Enter(Phase.Warmup, now + PermaGrace);
                    Plugin.Log.LogInfo($"{Tag} Perma weather '{perma}': first player stands - in {PermaGrace:0} s.");
                }
                break;

            case Phase.Warmup:
            case Phase.Rest:
                if (!Reached(now, _until))
                    break;
                if (FinalAscentWeatherHold.Now)
                    break;   // the cycle is held back for now
                // A blocked or lagoon-barred perma weather is retried every ApiRetry (10 s)
                // without ever warning.
                if (FinalAscentWeatherApi.Blocks(perma) || FinalAscentWeatherBook.PermaFloodBarred(perma))
                    Enter(Phase.Rest, now + ApiRetry);
                else
                {
                    var permaE = FinalAscentWeatherBook.Of(perma);
                    if (!Foresee(permaE, 0f, now))
                        Begin(permaE, 0f, now);
                }
                break;

            case Phase.Warning:
                if (!Reached(now, _until) || FinalAscentWeatherHold.Now)
                    break;
                if (_pending != null && (FinalAscentWeatherApi.Blocks(_pending.Key) || FinalAscentWeatherBook.PermaFloodBarred(_pending.Key) || FinalAscentWeatherBook.NoVolcanoHere(_pending)))
                    Interrupted(now, ApiRetry);       // the API says no
                else
                {
                    Begin(_pending, 0f, now);
                    _pending = null;
                }
                break;

            case Phase.Running:
            case Phase.Aftermath:
                if (chosen != perma)
                {
                    // pulled off by hand (the routine just below stops a blocked
                    // flood) - the weather has to run again regardless
                    _running = "";
                    Enter(Phase.Rest, now + ApiRetry);
                    Plugin.Log.LogInfo($"{Tag} Perma weather '{perma}' no longer running - back in {ApiRetry:0} s.");
                }
                else if (FinalAscentWeatherBook.PermaFloodBarred(perma))
                {
                    // the group is in a lagoon: the weather pauses
                    Plugin.Log.LogInfo($"[FinalAscent] Perma weather '{perma}' pauses: the group is in a lagoon.");
                    // Stopping here makes chosen differ from perma on the next tick, which sends
                    // the cycle into its 10 s retry rest.
                    FinalAscentWeather.Stop();
                }
                // every exit while it runs (save, new run) shows through the chosen check above
                break;
        }
    }

    /// <summary>Perma clock modes: a positive clock keeps it night, a negative one keeps
    /// it day. When the day/night cycle stands the wrong way, the time is set and
    /// shared with all clients.</summary>
    private static void PermaClock()
    {
        int clock = FinalAscentPerma.Clock;
        DayNightManager day = DayNightManager.instance;
        if (clock == 0 || day == null || FinalAscentBuilder.Building)
            return;                                 // no clock mode / between two runs
        bool isDay = day.isDay >= 0.5f;
        // Returns when it is already night for a positive clock or day for a negative one.
        // Otherwise the time is set to 1 o'clock for night or 12 for day.
        if (clock > 0 && !isDay || clock < 0 && isDay)
            return;
        float tgt = clock > 0 ? 1f : 12f;
        day.timeOfDay = tgt;
        var view = day.GetComponent<PhotonView>();
        if (view != null && PhotonNetwork.InRoom)
            view.RPC("RPCA_SyncTime", RpcTarget.All, new object[] { day.dayCount, tgt });
        Plugin.Log.LogInfo($"{Tag} Perma weather: clock to {tgt:0} o'clock - {(clock > 0 ? "eternal night" : "eternal day")}.");
    }

    /// <summary>The running weather gets lengthened when less than least seconds are left.</summary>
    internal static bool Prolong(string key, float add, float least)
    {
        // Infinite weather (end at or above MaxValue/2) and weathers other than the running one
        // are never extended.
        if (!PhotonNetwork.IsMasterClient || _phase != Phase.Running || _running != key || _until >= double.MaxValue / 2)
            return false;
        double left = Left(_until);
        if (left >= least)
            return false;
        // The extension is added to the old end, not to now. The time already left is kept, and
        // the weather's own timer is extended by the same amount.
        Enter(Phase.Running, _until + add);
        FinalAscentWeather.Prolong(key, add);
        Plugin.Log.LogInfo($"{Tag} Cycle: '{key}' lengthened by {add:0} s ({left:0} s were left).");
        return true;
    }

    /// <summary>The round ends at the campfire: the weather stops, the cycle rests,
    /// next round as usual.</summary>
    internal static bool EndForFire(string key, Action before, out double ran)
    {
        ran = -1;
        if (!Master || string.IsNullOrEmpty(key) || !FinalAscentApocalypse.Active || _ended || Manual || FinalAscentPerma.Active)
            return false;
        if (!_synced) Adopt();
        if (_phase != Phase.Running || _running != key || FinalAscentWeather.Chosen != key)
            return false;
        // The cycle's own start time is preferred. After a host change it is -1 and the room
        // values are used.
        ran = _since >= 0 ? Math.Max(0, Elapsed(_since)) : RunningFor();
        // before sees the weather still running, and only then is it stopped.
        before?.Invoke();     // runs before the weather stops
        FinalAscentWeather.Stop();
        Ended(Now(), "ended at a campfire");
        return true;
    }

    /// <summary>Weather started by hand outside the cycle is taken over as the running
    /// weather, so the cycle neither stops it nor starts a second one.
    /// span: > 0 seconds until the end, 0 = until switched off.</summary>
    internal static void Handled(string key, float span, bool extreme = false)
    {
        _running = key;
        _runningX = extreme;
        _since = Now();
        _pending = null;
        FinalAscentWeatherTally.Count(extreme ? FinalAscentFierce.Of(key) : key);
        Enter(Phase.Running, span > 0f ? Now() + span : double.MaxValue);
        Plugin.Log.LogInfo($"[FinalAscent] Started by hand: '{(extreme ? FinalAscentFierce.Of(key) : key)}'" + (span > 0f ? $" for {span:0} s." : " until switched off."));
    }

    /// <summary>The key of the weather waiting in the warning state - for bosses.</summary>
    internal static string PendingKey => _phase == Phase.Warning && _pending != null ? _pending.Key : "";

    private static void Interrupted(double now, float rest)
    {
        Plugin.Log.LogInfo($"{Tag} Cycle: API weather interfered - '{_pending?.Key}' dropped, rest {rest:0} s.");
        if (_pendingMod.Length > 0)
            FinalAscentGhostVote.EndActive(false);
        // An extreme chance bound to the dropped weather is spent, not carried over.
        if (_pendingMod == "extreme")
            FinalAscentFierce.Take();     // the extreme chance is spent
        // The preparation of a dropped weather is undone, so nothing foretold is left behind.
        _pending?.Unprepare?.Invoke();    // undo what was prepared for the weather
        _pending = null;
        _pendingMod = "";
        Enter(Phase.Rest, now + rest);
    }

    /// <summary>The API counts down to a weather of its own - the cycle steps back.</summary>
    internal static void GiveWay(string key, bool clear)
    {
        if (!Master) return;
        // Only a pending weather that conflicts is dropped. The running weather is checked
        // separately below.
        if (_phase == Phase.Warning && _pending != null && FinalAscentWeatherCatalogue.Conflicts(key, _pending.Key))
            Interrupted(Now(), ApiRetry);                 // the pending weather steps aside
        string chosen = FinalAscentWeather.Chosen;
        if (FinalAscentWeatherCatalogue.Conflicts(key, chosen) || FinalAscentWeatherCatalogue.Conflicts(key, FinalAscentWeather.Applied))
        {
            // Only when the API's own key is running and it asked to clear at once (a start without a banner) does the stop run
            // through StopWith.
            if (clear && chosen == key)
                FinalAscentWeatherApi.StopWith(FinalAscentWeather.StopTogether());
            else
                FinalAscentWeather.Stop();
        }
    }

    private static string _memoSent = "";     // last memory the host announced

    private static readonly string[] WindKeys = { "storm", "snow", "sand" };

    // ---------------------------------------------------------------- state --

    private static Phase _phase = Phase.Idle;
    private static string _running = "";
    private static double _since = -1;       // own clock (seconds)
    private static string _pendingMod = "";   // ghost vote mod for the announced weather
    private static float _restFactor = 1f;    // voted factor of the coming rest window
    /// <summary>
    /// MinValue matches no round end, so the first round always gets its vote attempt.
    /// </summary>
    private static double _noVoteFor = double.MinValue;

    // the memory of the last weather (synced over the room too)
    private static string _lastKey = "";
    /// <summary>
    /// -1 means no weather has ended yet this run (see HadEnd).
    /// </summary>
    private static double _lastEnd = -1;
    private static double _darkEnd = double.MinValue;
    private static string _lastRoll = "";

    private static double _pausedSince = -1;

    // ------------------------------------------------------------- phases --

    internal enum Phase { Idle, Warmup, Rest, Warning, Running, Aftermath, Frozen }

    /// <summary>The round's zero point goes into the room once per run.</summary>
    private static void MarkStart(double now)
    {
        if (_startMarked)
            return;
        _startMarked = true;
        // The zero point is written once per room. A value an earlier host wrote is kept.
        // _startMarked is set even offline, so this runs once per run.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient
            && !PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(StartKey))
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { StartKey, now } });
    }

    /// <summary>A player is on the stage and no stage is being built.</summary>
    private static bool FirstPlayerStands()
    {
        if (FinalAscentBuilder.Building)
            return false;
        var players = PlayerHandler.GetAllPlayerCharacters();
        return players != null && players.Count > 0;
    }

    /// <summary>Weather started by hand or by the API: the cycle drops its own plan
    /// and follows that weather until it ends.</summary>
    private static void ByHand(string chosen)
    {
        FinalAscentGhostVote.EndActive(true);    // a weather by hand ends an active vote modifier
        _restFactor = 1f;
        // leaving dark by hand: the dark rest starts now
        if (_running == DarkKey && chosen != DarkKey)
            _darkEnd = Now();
        _running = chosen;
        _runningX = FinalAscentWeather.ExtremeFor(chosen);
        _since = Now();

        // outside manual mode the weather's own span, or its longest duration;
        // in manual mode it runs until switched off
        float span = 0f;
        // In manual mode the span stays 0, so the weather runs until switched off.
        if (!Manual)
        {
            span = FinalAscentWeather.Span;
            var ended = FinalAscentWeatherBook.Of(chosen);
            // A weather started without its own span runs for its longest duration.
            if (span <= 0f && ended != null)
                span = ended.MaxSeconds;
        }

        Enter(Phase.Running, span > 0f ? Now() + span : double.MaxValue);
        Plugin.Log.LogInfo(span > 0f
            ? $"{Tag} Cycle: '{chosen}' started externally - runs another {span:0} s."
            : $"[FinalAscent] Cycle: '{chosen}' started by hand - runs until switched off.");
    }

    /// <summary>A finished weather is remembered as the last one.</summary>
    private static void Remember(double now)
    {
        if (_running.Length > 0)
        {
            _lastKey = _running;
            _lastEnd = now;
            FinalAscentFierce.NoteLast(_runningX);
        }
        _runningX = false;
    }

    private static void Ended(double now, string why)
    {
        FinalAscentGhostVote.EndActive(true);   // a natural end closes an open modifier window
        _lastKey = _running;
        _lastEnd = now;
        if (_lastKey == DarkKey)
            _darkEnd = now;
        bool wasX = _runningX;
        _runningX = false;
        FinalAscentFierce.Ended(now, wasX);
        _running = "";
        // an extreme round of a perma weather and the perma weathers themselves
        // have their own rest windows
        float xRest = wasX && FinalAscentPerma.Is(_lastKey) ? PermaXRest(_lastKey) : 0f;
        // Perma weathers have their own rests: 10 s, 30 s after antigravity, or 30-60 s for floor
        // lava. Everything else uses the level's rest.
        float rest = xRest > 0f ? xRest
            : FinalAscentPerma.Is("shroomrain") && _lastKey == "shroomrain" ? SteadyRetry
            : FinalAscentPerma.Is("cactusrain") && _lastKey == "cactusrain" ? SteadyRetry
            : FinalAscentPerma.Is("foodfrenzy") && _lastKey == "foodfrenzy" ? SteadyRetry
            : FinalAscentPerma.Is("floorlava") && _lastKey == "floorlava" ? UnityEngine.Random.Range(RestLeastImpossible, RestMostImpossible)
            : FinalAscentPerma.Is("antigrav") && _lastKey == "antigrav" ? AntigravRest
            : FinalAscentPerma.Is("volcano") && _lastKey == "volcano" ? SteadyRetry
            : RestNow();
        // The voted factor stretches only the rest right after its weather. Resetting it to 1
        // keeps it off the next rest.
        rest *= _restFactor;    // the voted factor applies to exactly this window
        _restFactor = 1f;
        Enter(Phase.Rest, now + rest);
        Plugin.Log.LogInfo($"{Tag} Cycle: '{(wasX ? FinalAscentFierce.Of(_lastKey) : _lastKey)}' {why} - rest phase {rest:0} s{(FinalAscentRapidfire.Active ? " (Rapidfire)" : "")}.");
    }

    /// <summary>Rest windows after an extreme round of a perma weather.</summary>
    private static float PermaXRest(string key)
        => key == "shroomrain" || key == "volcano" ? UnityEngine.Random.Range(RestLeastImpossible, RestMostImpossible)
         : key == "foodfrenzy" ? UnityEngine.Random.Range(RestMostImpossible, 120f)
         : 0f;

    private static void Enter(Phase phase, double until)
    {
        if (phase != Phase.Warning)
            _xHold = false;
        _phase = phase;
        _until = until;
        _synced = true;
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
        {
            var props = new Hashtable { { PhaseKey, (int)phase }, { UntilKey, until } };
            string memo = Memo();
            // Only a changed memory is sent, to spare room updates. AdoptMemo records the adopted
            // string as sent, so a new host does not resend it either.
            if (memo != _memoSent)                 // only send the memory when it changed
            {
                _memoSent = memo;
                props[MemoKey] = memo;
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }
    }

    /// <summary>The cycle's small memory in one room value: dark end, last weather,
    /// its end, rest factor - so a new host can take it over.</summary>
    private static string Memo()
    {
        var ci = CultureInfo.InvariantCulture;
        // Format is darkEnd|lastKey|lastEnd|restFactor. Example: "|storm|1234.5|1". An unset time
        // is an empty field, which TryParse rejects on adoption, so that value stays as it was.
        // "R" round-trips the doubles exactly.
        return (_darkEnd > double.MinValue ? _darkEnd.ToString("R", ci) : "") + "|"
            + _lastKey + "|" + (_lastEnd >= 0 ? _lastEnd.ToString("R", ci) : "") + "|"
            + _restFactor.ToString("R", ci);
    }

    private static void AdoptMemo()
    {
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MemoKey, out var o) || !(o is string s))
            return;
        var part = s.Split('|');
        // Anything other than four parts is ignored as a whole. This includes a key that itself
        // holds '|'.
        if (part.Length != 4)
            return;
        var ci = CultureInfo.InvariantCulture;
        if (double.TryParse(part[0], NumberStyles.Float, ci, out var da))
            _darkEnd = da;
        _lastKey = part[1];
        if (double.TryParse(part[2], NumberStyles.Float, ci, out var le))
            _lastEnd = le;
        if (float.TryParse(part[3], NumberStyles.Float, ci, out var rf))
            _restFactor = Mathf.Clamp(rf, 0.1f, 10f);
        _memoSent = s;    // announced already: not sent again
    }


    // --------------------------------------------------- host takeover / run --

    private static void Adopt()
    {
        // This is set before the early returns, so a room without cycle values (previous host idle
        // or gone) is not searched again on every tick.
        _synced = true;      // even when the previous host was idle or gone
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
            || PhotonNetwork.CurrentRoom.CustomProperties == null)
            return;
        var props = PhotonNetwork.CurrentRoom.CustomProperties;
        if (!props.TryGetValue(PhaseKey, out var po) || !(po is int pi)
            || !props.TryGetValue(UntilKey, out var uo) || !(uo is double ud))
            return;

        // The phase is clamped to the enum's range, so an out-of-range int in the room cannot give
        // an undefined phase.
        _phase = (Phase)Mathf.Clamp(pi, (int)Phase.Idle, (int)Phase.Frozen);
        _until = ud;
        _running = FinalAscentWeather.Chosen;
        _runningX = FinalAscentWeather.ExtremeFor(_running);
        _xHold = false;
        // _since = -1 marks the start as unknown here. EndForFire then falls back to RunningFor,
        // which reads the room values.
        _since = -1;
        AdoptMemo();           // own memory from the room too - dark memory, last round
        FinalAscentFierce.Adopt();

        // the previous host's pending weather is not known here: roll again at once
        if (_phase == Phase.Warning)
        {
            _phase = Phase.Rest;
            _until = Now();
        }
        Plugin.Log.LogInfo($"{Tag} Cycle taken over from the previous host: {_phase}, {(_until > 0 ? Mathf.Max(0, (float)Left(_until)) : 0):0} s left, weather '{_running}'.");
    }

    /// <summary>A save load ended a run that was still rolling: its timeline is gone
    /// with it - the cycle drops its weather and starts a fresh rest.
    /// Master only.</summary>
    internal static void Discard()
    {
        if (!Master)
            return;
        FinalAscentGhostVote.Cancel();
        FinalAscentGhostVote.EndActive(false);
        if (FinalAscentWeather.Chosen.Length > 0 || FinalAscentWeather.Applied.Length > 0)
            FinalAscentWeather.Stop();
        string wasRunning = _running;
        _running = "";
        _runningX = false;
        _since = -1;
        _pending?.Unprepare?.Invoke();   // a foreseen weather ends with the run
        _pending = null;
        _pendingMod = "";
        _restFactor = 1f;
        FinalAscentFierce.Reset();
        // the restored timeline starts a fresh rest phase
        if (_phase != Phase.Idle && _phase != Phase.Frozen && !_ended)
            Enter(Phase.Rest, Now() + RestNow());
        Plugin.Log.LogInfo($"{Tag} Cycle: save load - weather '{wasRunning}' of the discarded timeline ended, phase {_phase}.");
    }

    internal static void Reset(string why)
    {
        bool hadState = _phase != Phase.Idle || _running.Length > 0;
        _phase = Phase.Idle;
        _until = 0;
        _running = "";
        _since = -1;
        _pending = null;
        _pendingMod = "";
        _restFactor = 1f;
        _lastKey = "";
        _lastEnd = -1;
        _runningX = false;
        _xHold = false;
        FinalAscentFierce.Reset();
        _darkEnd = double.MinValue;
        _memoSent = "";
        _ended = false;
        // The next run re-reads the room before its first step.
        _synced = false;     // adopt again when the next run opens
        _startMarked = false;
        FinalAscentWeatherHarm.ForgetSeen();
        FinalAscentHarvestMoon.ForgetYuzus();
        FinalAscentWeather.ForgetSpan();
        FinalAscentPerma.ForgetRan();
        // a restored run keeps its tally; a new run starts clean
        if (Master && (FinalAscentContinue.Restoring || FinalAscentSaveLink.Loading))
        {
            FinalAscentWeatherHarm.Clear();
            FinalAscentWeatherTally.DropLocal();
        }
        else if (Master) { FinalAscentWeatherTally.Clear(); FinalAscentGhostVote.Clear(); }
        else FinalAscentWeatherHarm.Clear();

        // The chosen weather ends with the run, in a room or out of one; its room fields go below.
        Hashtable ended = FinalAscentWeather.Chosen.Length > 0 ? FinalAscentWeather.StopTogether() : null;
        if (Master && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.CustomProperties != null)
        {
            // Photon removes a room property that is set to null, so the next run starts without
            // the old phase, memory, zero point or foretelling.
            var props = new Hashtable { { PhaseKey, null }, { UntilKey, null }, { MemoKey, null }, { "APOSD", null }, { StartKey, null }, { "APOWN", null } };
            FinalAscentFierce.Wipe(props);
            if (ended != null)
            {
                // next run starts a clean slate: the weather's values go too
                foreach (var field in ended) props[field.Key] = field.Value;
                props["APOCK"] = null;
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        if (hadState)
            Plugin.Log.LogInfo($"[FinalAscent] Cycle reset ({why}).");
    }

    // ---------------------------------------------------------- new rolls --

    private static void RollAndStart(double now)
    {
        FinalAscentFierce.RollIfDue(now);
        var place = FinalAscentPlace.Current();
        bool day = FinalAscentPlace.IsDay();
        var roll = Roll(place, day, UnityEngine.Random.Range);

        string mod = roll.Mod != null ? $", mod biome '{roll.Mod}'" : "";
        if (roll.Empty)
        {
            // a perma weather the API blocks is tried again soon, otherwise a normal rest
            float emptyRest = FinalAscentPerma.Key.Length > 0 && FinalAscentWeatherApi.Blocks(FinalAscentPerma.Key) ? SteadyRetry : RestNow();
            Enter(Phase.Rest, now + emptyRest);
            _lastRoll = $"{FinalAscentPlace.NameOf(place)}{mod}, {(day ? "day" : "night")}: no valid cluster";
            Plugin.Log.LogInfo($"{Tag} Cycle: {_lastRoll} - rest phase {emptyRest:0} s.");
            return;
        }

        FinalAscentWeatherBook.SpanOf(roll.Entry, out float min, out float max);
        float span = UnityEngine.Random.Range(min, max);

        _lastRoll = $"{roll.Entry.Key} ({roll.Used}{(roll.Fallback ? $", instead of {roll.Rolled}" : "")}) "
            + $"{span:0} s, {FinalAscentPlace.NameOf(place)}{mod}, {(day ? "day" : "night")}";
        Plugin.Log.LogInfo($"{Tag} Cycle rolls: {_lastRoll}, level {FinalAscentApoLevel.Level}.");

        // Storm, snow and sand reverse their direction with a 40 % chance per roll.
        if (Array.IndexOf(WindKeys, roll.Entry.Key) >= 0 && UnityEngine.Random.value < WindTurn)
            FinalAscentWeather.SetDirection(!FinalAscentWeather.BlowsLeft);

        // With a warning or foretelling, Begin runs when the warning ends, from Tick.
        if (Foresee(roll.Entry, span, now))
            return;
        Begin(roll.Entry, span, now);
    }

    /// <summary>Weather with a warning or a foretelling enters Warning first; the
    /// weather starts when the warning time is over. Returns false for weather
    /// without either.</summary>
    private static bool Foresee(WeatherEntry entry, float span, double now)
    {
        bool warm = FinalAscentWeatherBook.WarnsNow(entry);
        // A weather with neither a warning nor a preparation, or a null entry, returns false. The
        // caller then begins it directly, and Begin turns null into a rest.
        if (!warm && (entry == null || entry.Prepare == null))
            return false;
        _pending = entry;
        _pendingSpan = span;
        if (warm)
            FinalAscentWeather.Announce(entry);
        else
            Foretell(entry);
        Enter(Phase.Warning, now + WarnSeconds);
        return true;
    }

    /// <summary>Stores the coming weather in the room and runs its preparation.</summary>
    private static void Foretell(WeatherEntry entry)
    {
        // The key and the clock are kept in the room, so late joiners get the foretelling too.
        // "0.###" stores three decimals.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            // the upcoming weather's key + own clock: players joining now
            // get the foretelling all the same
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                { { "APOWN", entry.Key + "|" + Now().ToString("0.###", CultureInfo.InvariantCulture) } });
        }
        entry.Prepare();
    }

    private static void Begin(WeatherEntry entry, float span, double now)
    {
        if (entry == null)
        {
            // no weather: a new rest
            Enter(Phase.Rest, now + RestNow());
            return;
        }
        // perma weather: extreme only when the perma mode asks for it; otherwise
        // the extreme chance decides
        bool x = FinalAscentPerma.Active ? FinalAscentPerma.Extreme && entry.Key == FinalAscentPerma.Key && FinalAscentFierce.Has(entry.Key)
                              : FinalAscentFierce.Take();
        // Take may already have used the chance before this check. A weather without an extreme
        // version then runs normal.
        if (x && !FinalAscentFierce.Has(entry.Key))
        {
            x = false;
            Plugin.Log.LogInfo($"[FinalAscent] Cycle: '{entry.Key}' has no extreme version - it runs normal.");
        }
        if (x)
            span = FinalAscentFierce.Span(entry.Key, span);
        _running = entry.Key;
        _runningX = x;
        _since = now;
        // Lead time is added after the extreme stretch, so the room end and the modifier both
        // cover the full span including the lead.
        span = FinalAscentWeatherBook.WithLead(entry.Key, span);
        // the voted modifier comes with this weather
        if (_pendingMod.Length > 0)
        {
            // The factor is stored here and used by Ended for the following rest. Activate gets
            // the weather's end, or now for a weather without an end.
            _restFactor = FinalAscentGhostVote.RestFactor(_pendingMod);    // for the rest after it
            FinalAscentGhostVote.Activate(_pendingMod, span > 0 ? now + span : now);
            _pendingMod = "";
        }
        FinalAscentWeather.Start(entry.Key, span, x);
        FinalAscentWeatherTally.Count(x ? FinalAscentFierce.Of(entry.Key) : entry.Key);
        // A span of 0 means the weather runs until switched off. double.MaxValue keeps Reached
        // false and is passed through Gap unchanged.
        Enter(Phase.Running, span > 0 ? now + span : double.MaxValue);
    }

    // ---------------------------------------------------- collab roll vote --

    private static void OpenVote(double now, bool rerolled, bool chaos = false)
    {
        // finally resets the chaos flag even if opening the vote throws.
        FinalAscentChaos.Rolling = chaos;
        try { OpenVoteNow(now, rerolled, chaos); }
        finally { FinalAscentChaos.Rolling = false; }
    }

    private static void OpenVoteNow(double now, bool rerolled, bool chaos)
    {
        var place = FinalAscentPlace.Current();
        bool day = FinalAscentPlace.IsDay();
        var roll = Roll(place, day, UnityEngine.Random.Range);
        // With nothing to offer, a vote opened early does nothing and the round waits for its end.
        // A round already due rolls normally.
        if (roll.Empty)
        {
            // no valid cluster: only a round whose time has run out rolls on
            if (Reached(now, _until))
                RollAndStart(now);
            return;
        }

        var peers = new List<WeatherEntry> { roll.Entry };
        int wanted = chaos ? 3 : 2;    // a chaos vote offers three
        // Up to 30 extra rolls fill the ballot without duplicate keys. With few valid weathers,
        // the ballot can end up shorter than wanted.
        for (int i = 0; i < 30 && peers.Count < wanted; i++)   // no duplicates
        {
            var more = Roll(place, day, UnityEngine.Random.Range);
            if (!more.Empty && !peers.Exists(p => p.Key == more.Entry.Key))
                peers.Add(more.Entry);
        }
        // a re-roll gets a fresh window; the first window keeps the round's end time
        double end = rerolled ? now + VoteWindow : _until;
        if (Gap(now, end) < 10)
            end = now + VoteWindow;
        Enter(_phase, end);
        FinalAscentGhostVote.Open(end, peers, rerolled, chaos);
    }

    private static void CloseVote(double now)
    {
        FinalAscentFierce.RollIfDue(now);
        var outcome = FinalAscentGhostVote.Close();
        // A revote opens a fresh 20 s window, keeping who may vote, and chains until some other
        // outcome comes.
        if (outcome.Mod == "reroll" || outcome.Mod == "chaosroll")
        {
            bool wasChaos = outcome.Mod == "chaosroll";
            FinalAscentGhostVote.NextOpenToAll = outcome.All;          // a revote keeps who may vote
            OpenVote(now, true, wasChaos);
            FinalAscentGhostVote.NextOpenToAll = false;
            return;
        }
        var entry = FinalAscentWeatherBook.Of(outcome.Weather);
        // A voted weather that is unknown, blocked or barred here falls back to a normal roll.
        if (entry == null || FinalAscentWeatherApi.Blocks(entry.Key) || FinalAscentWeatherBook.BarredHere(entry))   // defensive
            RollAndStart(now);
        else
        {
            // a mod biome's stage may forbid the voted weather
            var modB = FinalAscentModBiomes.WeathersAt(FinalAscentPlace.Current());
            if (modB != null && FinalAscentWeatherBook.ModForbids(entry, modB))
            {
                Plugin.Log.LogInfo($"[FinalAscent] Cycle: ghost vote '{entry.Key}' is excluded in the stage of mod biome '{modB.Biome.Id}' - new roll.");
                RollAndStart(now);
                return;
            }
            FinalAscentGhostVote.PreShift(outcome.Mod);
            float vMin, vMax;
            FinalAscentWeatherBook.SpanOf(entry, out vMin, out vMax);
            float span = FinalAscentGhostVote.Stretch(outcome.Mod, UnityEngine.Random.Range(vMin, vMax));
            _pendingMod = outcome.Mod ?? "";
            _lastRoll = $"{entry.Key} (ghost vote{(_pendingMod.Length > 0 ? ", " + _pendingMod : "")}) {span:0} s";
            Plugin.Log.LogInfo($"{Tag} Cycle: {_lastRoll}, level {FinalAscentApoLevel.Base}.");
            if (Array.IndexOf(WindKeys, entry.Key) >= 0 && UnityEngine.Random.value < WindTurn)
                FinalAscentWeather.SetDirection(!FinalAscentWeather.BlowsLeft);
            // Without an extreme version, the extreme modifier is dropped and the weather runs
            // normal.
            if (_pendingMod == "extreme" && !FinalAscentFierce.Has(entry.Key))
            {
                Plugin.Log.LogInfo($"[FinalAscent] Cycle: '{entry.Key}' has no extreme version - the extreme modifier fizzles.");
                _pendingMod = "";
            }
            if (_pendingMod == "extreme")
            {
                FinalAscentFierce.Queue("vote", now);
                _pending = entry;
                _pendingSpan = span;
                // A voted extreme weather gets a 10 s warning. When it ends, the _xHold branch
                // gives the weather its own foretelling.
                Enter(Phase.Warning, now + 10);
                _xHold = true;     // at the end of the warning the weather still gets its own foretelling
            }
            else if (!Foresee(entry, span, now))
                Begin(entry, span, now);
        }
    }

    // ------------------------------------------------------------- roll --

    /// <summary>Rolls a cluster by the level's weights, then tries the rolled cluster
    /// first, then the lighter ones, then the heavier ones; the first with a valid
    /// weather wins. Empty when none is valid. A perma weather is taken directly.</summary>
    internal static WeatherRoll Roll(Place place, bool day, Func<int, int, int> dice)
    {
        var result = new WeatherRoll();

        // perma weather: no cluster roll at all
        var perma = FinalAscentWeatherBook.Of(FinalAscentPerma.Key);
        if (perma != null)
        {
            // A blocked perma weather gives an empty roll rather than falling back to a normal
            // cluster roll. The caller then retries after SteadyRetry.
            if (FinalAscentWeatherApi.Blocks(perma.Key) || FinalAscentWeatherBook.BarredHere(perma))
            {
                result.Empty = true;
                return result;
            }
            result.Entry = perma;
            result.Rolled = result.Used = perma.Cluster;
            return result;
        }

        var mod = FinalAscentModBiomes.WeathersAt(place);
        result.Mod = mod != null ? mod.Biome.Id : null;

        // the cluster weights of the current level
        var weights = FinalAscentWeatherBook.ClusterWeightsNow;
        // dice has an exclusive upper bound, like Unity's int Random.Range. Example: weights 5/3/2
        // give total 10, so picks 0-4 are Normal, 5-7 Rare and 8-9 Special.
        int totalW = weights[0] + weights[1] + weights[2];
        int pick = dice(0, totalW);
        WeatherCluster rolled = pick < weights[0] ? WeatherCluster.Normal : pick < weights[0] + weights[1] ? WeatherCluster.Rare : WeatherCluster.Special;
        result.Rolled = rolled;

        // the rolled cluster first, then down, then up; nothing valid ⇒ rest
        var order = new List<WeatherCluster> { rolled };
        // These loops walk cluster values 0 to 2. Rolled Rare gives Rare, Normal, Special; rolled
        // Special gives Special, Rare, Normal; rolled Normal gives Normal, Rare, Special.
        for (int i = (int)rolled - 1; i >= 0; i--) order.Add((WeatherCluster)i);
        for (int i = (int)rolled + 1; i <= 2; i++) order.Add((WeatherCluster)i);

        var pool = new List<WeatherEntry>();
        foreach (var cluster in order)
        {
            pool.Clear();
            foreach (var entry in FinalAscentWeatherBook.All)
            {
                if (FinalAscentWeatherBook.ClusterAt(entry, place) != cluster)
                    continue;
                // weather switched off in the picks is never rolled
                if (!FinalAscentApoPicks.Enabled(entry.Key))
                    continue;
                // the darkness is not rolled again for 300 s after it ran
                if (entry.Key == DarkKey && Elapsed(_darkEnd) < DarkRest)
                    continue;
                // weather the API blocks is never rolled
                if (FinalAscentWeatherApi.Blocks(entry.Key))
                    continue;
                // mod biomes weigh the weathers of their stage
                int w = FinalAscentWeatherBook.WeightAt(entry, place, mod);
                if (w <= 0 || !FinalAscentWeatherBook.ConditionMet(entry, place, day))
                    continue;
                // The weight becomes the number of copies in the pool. A weight-3 entry is three
                // times as likely as a weight-1 entry.
                for (int i = 0; i < w; i++)      // weight = chance
                    pool.Add(entry);
            }
            if (pool.Count > 0)
            {
                result.Entry = pool[dice(0, pool.Count)];
                result.Used = cluster;
                return result;
            }
        }
        result.Empty = true;
        return result;
    }

    // ---------------------------------------------------------- run start/end --

    /// <summary>The run is over: a loss turns the weather off, a win keeps the running
    /// weather or brings back one that just ended, for the victory screen.</summary>
    internal static void RunEnded(bool won)
    {
        FinalAscentWeatherApi.RunEnded(won);    // API state follows the run
        if (!Master)
            return;

        _ended = true;
        FinalAscentGhostVote.Cancel();
        FinalAscentGhostVote.EndActive(false);
        FinalAscentBallMode.Clear(won ? "run won" : "run lost");
        double now = Now();
        string chosen = FinalAscentWeather.Chosen;

        if (!won)
        {
            if (chosen.Length > 0)
                FinalAscentWeather.Stop();            // the area goes back to normal
            // Frozen with no end also blocks any later roll or adoption. Tick stops anyway while
            // _ended is set.
            Enter(Phase.Frozen, double.MaxValue);
            Plugin.Log.LogInfo("[FinalAscent] Cycle: run lost - weather off.");
            return;
        }
        // A running round keeps its weather (API or own start). Otherwise the last
        // only just ended round comes back.
        if (chosen.Length > 0)
            Plugin.Log.LogInfo($"[FinalAscent] Cycle: win - '{chosen}' stays for the victory screen.");
        else if (_lastKey.Length > 0 && Gap(_lastEnd, now) <= EncoreWindow
            && !FinalAscentWeatherApi.Blocks(_lastKey) && !FinalAscentWeatherBook.NoFloodHere(_lastKey))
        {
            FinalAscentWeather.Start(_lastKey, 0f, FinalAscentFierce.LastWasExtreme);  // extreme as it was
            Plugin.Log.LogInfo($"{Tag} Cycle: win - '{_lastKey}' ran {Gap(_lastEnd, now):0} s ago, comes back for the victory screen.");
        }
        Enter(Phase.Frozen, double.MaxValue);
    }

    // ------------------------------------------------ readout --

    /// <summary>One line of the cycle state for dev keys.</summary>
    internal static string Describe()
    {
        if (!Master)
            return "";
        // A forever end shows no timer.
        double left = _until == double.MaxValue ? -1 : Left(_until);
        string timer = left < 0 ? "" : $" ({FinalAscentWeatherBook.Seconds(Mathf.Max(0, (float)left))})";
        if (Manual && !Piloted)
            return FinalAscentText.Get("cycle.manual") + (_phase == Phase.Running ? timer : "");
        string at = FinalAscentPlace.TitleOf(FinalAscentPlace.Current())
                  + ", " + FinalAscentPlace.DayTitle(FinalAscentPlace.IsDay())
                  + ", " + FinalAscentApoLevel.TitleOf(FinalAscentApoLevel.Shown);
        switch (_phase)
        {
            case Phase.Idle: return FinalAscentText.Get("cycle.idle") + " - " + at;
            case Phase.Warmup: return FinalAscentText.Get("cycle.warmup") + timer + " - " + at;
            case Phase.Rest: return FinalAscentText.Get("cycle.rest") + timer + " - " + at;
            case Phase.Warning: return FinalAscentText.Get("cycle.warning") + timer;
            case Phase.Running: return FinalAscentText.Get("cycle.running") + timer;
            case Phase.Aftermath: return FinalAscentText.Get("cycle.aftermath");
            default: return FinalAscentText.Get("cycle.frozen");
        }
    }
}
