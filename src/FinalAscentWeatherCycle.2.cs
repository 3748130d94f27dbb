using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

#pragma warning disable CS0618
namespace TrueFinalAscent
{
    // eternal cycle of the weather - rest, warning, run, in rounds through the whole run
    // - until the run is won or lost, then the weather stops
    internal static class FinalAscentWeatherCycle
    {
        private const string Tag = "[FinalAscent]";

        internal const string PhaseKey = "APOCP";
        internal const string UntilKey = "APOCU";
        internal const string MemoKey = "APOCM";
        internal const string StartKey = "APOT0";

        private static string _memoSent = "";

        // the current state and the deadline of it - host only
        internal enum Phase { Idle, Warmup, Rest, Warning, Running, Aftermath, Frozen }

        private static readonly string[] WindKeys = { "storm", "snow", "sand" };
        private static Phase _phase = Phase.Idle;
        private static double _until;
        private static bool _synced;
        private static string _running = "";              // the weather the cycle has started
        private static WeatherEntry _pending;             // what the warning will announce and start
        private static float _pendingSpan;
        private static string _pendingMod = "";
        private static float _restFactor = 1f;
        private static double _noVoteFor = double.MinValue;
        private static bool _ended;                 // the run is over

        private static string _lastKey = "";
        private static double _lastEnd = -1d;
        private static double _darkEnd = double.MinValue;
        private static string _lastRoll = "";

        // WARUM: a pause must not count towards the cycle clock - so the clock counts away
        //   what it has stood still
        private static double _paused;
        private static double _pausedSince = -1d;

        // WARUM: PhotonNetwork.Time wraps once per ~4.29 * 10^6 s - a gap between stamps
        //   keeps the right sign across the wrap
        internal const double ClockPeriod = 4294967.296d;
        /// <summary>
        /// Any difference this large is treated as a far-off or open-ended deadline, such as
        /// double.MaxValue, and is not folded back into the period.
        /// </summary>
        private const double ClockSentinel = 1000000000d;

        // the permaweather gets a moment before it starts, measured from the first spawn
        internal const float PermaGrace = 20f;
        // WARUM: a steady weather that is blocked - the cycle tries again after this
        private const float SteadyRetry = 10f;
        internal const float AntigravRest = 30f;
        // WARUM: an API interference at the last second - the cycle never hangs
        private const float ApiRetry = 10f;

        private static float WarmupNow()
        {
            if (Piloted) return FinalAscentApoLevel.AutoRest;
            var level = FinalAscentApoLevel.Base;
            if (level == ApoLevel.Nightmare) return 15f;
            return level == ApoLevel.Extreme ? WarmupExtreme
                 : level == ApoLevel.Impossible ? WarmupImpossible : WarmupSeconds;
        }
        private static float RestNow()
        {
            if (Piloted) return FinalAscentApoLevel.AutoRest;
            var level = FinalAscentApoLevel.Base;
            if (level == ApoLevel.Nightmare) return UnityEngine.Random.Range(15f, 30f);
            return level == ApoLevel.Extreme ? UnityEngine.Random.Range(RestLeastExtreme, RestMostExtreme)
                 : level == ApoLevel.Impossible ? UnityEngine.Random.Range(RestLeastImpossible, RestMostImpossible)
                 : UnityEngine.Random.Range(RestLeast, RestMost);
        }

        internal const float WarmupSeconds = 90f;
        internal const float RestLeast = 50f;
        internal const float RestMost = 100f;
        internal const float WarnSeconds = 3f;
        private const float WarmupExtreme = 70f;
        private const float WarmupImpossible = 30f;
        private const float RestLeastExtreme = 40f;
        private const float RestMostExtreme = 80f;
        private const float RestLeastImpossible = 30f;
        private const float RestMostImpossible = 60f;
        private const float WarmupNightmare = 15f;
        private const float RestLeastNightmare = 15f;
        private const float RestMostNightmare = 30f;
        internal const float EncoreWindow = 15f;
        private const float DarkRest = 300f;
        private const string DarkKey = "dark";
        private const float WindTurn = 0.4f;
        private const float SizeGrace = 10f;

        internal static bool Manual => FinalAscentApoLevel.Manual;
        internal static bool Piloted => Manual && FinalAscentApoLevel.AutoManual;
        internal static bool RunOver => _ended;

        // WARUM: the developer tool key - during a rest it opens a ghost vote at once,
        //   during a run or a warning the current weather is ended first
        internal static void DebugKey()
        {
            if (!FinalAscentScoreboard.Developer || Keyboard.current == null ||
                !Keyboard.current[Key.UpArrow].wasPressedThisFrame) return;
            if (!Master || !FinalAscentApocalypse.Active || !FinalAscentPlace.InRun() ||
                _ended || (Manual && !Piloted))
            {
                Plugin.Log.LogInfo("[FinalAscent] Tool: no ghost vote now (host, Apocalypse, run, no manual mode).");
                return;
            }
            bool replacing = FinalAscentGhostVote.Current != null;
            var now = Now();
            if (_phase == Phase.Running || _phase == Phase.Warning || _phase == Phase.Aftermath)
            {
                if (_running.Length > 0 || FinalAscentWeather.Chosen.Length > 0)
                    FinalAscentWeather.Stop();
                _pending = null;
                _pendingMod = "";
                Ended(now, "ended for the tool ghost vote");
            }
            if (_phase != Phase.Rest && _phase != Phase.Warmup) return;
            Enter(_phase, now + 20d);
            FinalAscentGhostVote.NextOpenToAll = true;
            OpenVote(now, false, false);
            FinalAscentGhostVote.NextOpenToAll = false;
            Plugin.Log.LogInfo("[FinalAscent] Tool: ghost vote started with arrow up (everyone votes"
                + (replacing ? ", replaces the open one" : "") + ").");
        }

        internal static string PhaseName => _phase.ToString().ToLowerInvariant();
        // WARUM: the remaining time of the warmup or rest on the host for the countdown -
        //   -1 hides it
        internal static int SecondsToRoll()
        {
            if (!Master || (Manual && !Piloted)
                || (_phase != Phase.Warmup && _phase != Phase.Rest)) return -1;
            return Math.Max(0, (int)Math.Ceiling(Left(_until)));
        }

        // WARUM: the clock of the room, on host and guest the same value
        internal static double Raw()
            => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.realtimeSinceStartup;

        internal static double Now()
        {
            double raw = Raw();
            // In a room, pauses are counted by FinalAscentRestPause, so the local pause
            // bookkeeping is dropped.
            if (!PhotonNetwork.OfflineMode)
            {
                _pausedSince = -1d;
                return FinalAscentRestPause.WeatherClock(raw);
            }
            // Offline the clock stands still while the time scale is 0 or a rest pause holds.
            // Example: paused at raw 100 and resumed at 130, _paused grows by 30 and the clock
            // reads as if 30 s never passed.
            bool waiting = Time.timeScale == 0f || FinalAscentRestPause.Holding;
            if (waiting && _pausedSince < 0) _pausedSince = raw;
            else if (!waiting && _pausedSince >= 0) { _paused += raw - _pausedSince; _pausedSince = -1d; }
            // While waiting, the clock stays at the moment the wait began.
            return (waiting ? _pausedSince : raw) - _paused;
        }

        // WARUM: the wrap-safe difference between two clock stamps
        internal static double Gap(double from, double to)
        {
            // Small gaps pass through unchanged. A gap that crosses the wrap is folded into the
            // range minus half a period to plus half a period. Example: going from 4294960 to 5
            // gives a raw d of -4294955, and adding ClockPeriod turns it into 12.296 s.
            double d = to - from;
            // This is half of ClockPeriod. It is the largest gap that still counts as forward or
            // backward without folding.
            const double half = 2147483.648d;
            if (d > -half && d < half) return d;
            // Deadlines of double.MaxValue or the double.MinValue defaults keep their sign here,
            // so Reached stays false for open-ended phases.
            if (Math.Abs(d) >= ClockSentinel) return d;
            double g = d % ClockPeriod;
            if (g >= half) return g - ClockPeriod;
            if (g < -half) return g + ClockPeriod;
            return g;
        }

        internal static double Elapsed(double from) => Gap(from, Now());
        internal static double Left(double until) => Gap(Now(), until);
        internal static bool Reached(double until) => Gap(until, Now()) >= 0;
        internal static bool Reached(double now, double until) => Gap(until, now) >= 0;

        private static bool Master => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// This is true only on the host while a weather with a real deadline is running or its
        /// aftermath is open. Open-ended runs, with a deadline at or above MaxValue/2, do not
        /// count.
        /// </summary>
        internal static bool Finishing {
            get {
                if (!Master || !FinalAscentApocalypse.Active || _ended) return false;
                var phase = _phase;
                double until = _until;
                // This runs before the first Tick after a host change. It reads the phase from the
                // room so that the answer is not based on stale local state.
                if (!_synced)
                {
                    // WARUM: host not synced yet - the next Tick will adopt, right now
                    //   this frame is handled from the room values
                    var props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
                    if (props == null
                        || !props.TryGetValue(PhaseKey, out object p) || !(p is int i)
                        || !props.TryGetValue(UntilKey, out object u) || !(u is double du)) return false;
                    phase = (Phase)i; until = du;
                }
                return phase == Phase.Aftermath
                    || (phase == Phase.Running && until < double.MaxValue / 2);
            }
        }
        internal static double RunningFor()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null) return -1;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            // WARUM: the transferred weather clock first
            if (props.TryGetValue("APOW", out object wa) && wa is string wName
                && wName.Length > 0 && wName == FinalAscentWeather.Chosen
                && props.TryGetValue("APOWT", out object wt) && wt is double wtd && wtd > 0)
                return Math.Max(0, Elapsed(wtd));
            var span = FinalAscentWeather.Span;
            if (span <= 0
                || !props.TryGetValue(PhaseKey, out object pa) || !(pa is int i) || i != (int)Phase.Running
                || !props.TryGetValue(UntilKey, out object u) || !(u is double du) || du > double.MaxValue / 2) return -1;
            // The running deadline minus the span gives the start stamp. Example: a deadline of
            // 500 with a 120 s span started at 380.
            return Math.Max(0, Elapsed(du - span));
        }

        // WARUM: one step on the host - sync and phase change
        internal static void Tick()
        {
            // A guest never drives the cycle. Clearing _synced makes a later promotion to host
            // read the room state first.
            if (!Master) { _synced = false; return; }
            if (!FinalAscentApocalypse.Active || !FinalAscentPlace.InRun())
            {
                if (_phase != Phase.Idle) Reset("no run or mode off");
                return;
            }
            if (_ended) return;
            // This adopts the room phase once after becoming host, before any decision is made on
            // stale fields.
            if (!_synced) Adopt();
            var now = Now();
            var chosen = FinalAscentWeather.Chosen;

            // WARUM: manual mode - the player decides, no rolls and no votes
            if (Manual && !Piloted)
            {
                FinalAscentGhostVote.Cancel();
                if (FirstPlayerStands()) MarkStart(now);
                TickManual(now, chosen);
                return;
            }

            // WARUM: a steady permaweather only needs the stop at the end of the run
            var perma = FinalAscentPerma.Key;
            if (perma.Length > 0)
            {
                // This runs every tick so that a fixed day or night is kept while the permaweather
                // lasts.
                PermaClock();
                // A looped permaweather falls through to the normal cycle below. Only the steady
                // kind is handled here.
                if (!FinalAscentPerma.Looped(perma))
                {
                    FinalAscentGhostVote.Cancel();
                    TickSteady(now, chosen, perma);
                    return;
                }
            }

            switch (_phase)
            {
                case Phase.Idle:
                    // WARUM: the run starts with the first player standing
                    if (!FirstPlayerStands()) break;
                    // With a permaweather, the short grace is used instead of the level's warmup.
                    float wait = perma.Length > 0 ? PermaGrace : WarmupNow();
                    MarkStart(now);
                    Enter(Phase.Warmup, now + wait);
                    Plugin.Log.LogInfo($"{Tag} Cycle: first player stands - warmup {wait:0} s.");
                    break;

                case Phase.Warmup:
                case Phase.Rest:
                    if (chosen.Length > 0)
                    {
                        FinalAscentGhostVote.Cancel();
                        ByHand(chosen);
                        break;
                    }
                    // While paused, neither the vote nor the deadline is evaluated, so the phase
                    // freezes.
                    if (FinalAscentRestPause.Paused) break;             // WARUM: pause - not even the ghost vote closes under it
                    if (FinalAscentGhostVote.Current != null)           // WARUM: the vote runs - it ends the phase
                    {
                        if (!Reached(now, _until)) break;
                        CloseVote(now);
                        break;
                    }
                    // WARUM: shortly before the end of the rest a vote opens on demand
                    if (Reached(now, _until - 20d)
                        && _noVoteFor != _until)
                    {
                        if (FinalAscentGhostVote.Wanted())
                        {
                            OpenVote(now, false, false);
                            break;
                        }
                        // No vote was wanted. Marking this deadline stops Wanted() from being
                        // asked again every frame until the rest ends.
                        _noVoteFor = _until;
                    }
                    if (!Reached(now, _until)) break;
                    RollAndStart(now);
                    break;

                case Phase.Warning:
                    // WARUM: manual intervention during the warning - the rolled weather is dropped
                    if (chosen.Length > 0)
                    {
                        _pending = null; _pendingMod = "";
                        ByHand(chosen);
                        break;
                    }
                    if (!Reached(now, _until) || FinalAscentRestPause.Paused) break;  // WARUM: paused - the warning waits as well
                    // The warning's weather is checked again at the last moment, because an API
                    // weather may have started during the 3 s warning.
                    if (_pending != null && FinalAscentWeatherApi.Blocks(_pending.Key))
                    {
                        // WARUM: an API weather came into the warning - the rolled weather is called off
                        Interrupted(now, ApiRetry);
                        break;
                    }
                    // Span 0 means the weather runs until it is stopped.
                    Begin(_pending, _pendingSpan, now);
                    _pending = null;
                    break;

                case Phase.Running:
                    if (chosen.Length == 0)
                    {
                        Ended(now, "finished");       // WARUM: something else removed it - count the rest
                        break;
                    }
                    if (chosen != _running) { ByHand(chosen); break; }  // WARUM: switched weather by hand - keep it
                    if (!Reached(now, _until)) break;
                    FinalAscentWeather.Stop();
                    var rainEnded = FinalAscentWeatherBook.Of(_running);
                    // Size or ball weathers keep an aftermath until their mode is over, so the
                    // rest does not begin too early.
                    if (rainEnded is { WaitsForSize: true } || rainEnded is { WaitsForBalls: true })
                    {
                        // After the ApiRetry seconds, Aftermath also waits for the size to be back
                        // to Special and the ball mode to be over.
                        Enter(Phase.Aftermath, now + ApiRetry);
                        Plugin.Log.LogInfo($"[FinalAscent] Cycle: '{_running}' switched off - the rest begins, " +
                            (rainEnded.WaitsForBalls ? "when Cactus Ball mode is over." : "when Mini/Mega is over."));
                    }
                    else Ended(now, "duration elapsed");
                    break;

                case Phase.Aftermath:
                    if (chosen.Length > 0)
                    { ByHand(chosen); break; }
                    // All three conditions must hold. A lingering size or ball mode keeps the
                    // aftermath open past its deadline.
                    if (Reached(now, _until) && FinalAscentSize.Wanted == FinalAscentSize.Special
                        && FinalAscentBallMode.Over)
                        Ended(now, "Nachphase vorbei");
                    break;
            }
        }

        private static void TickManual(double now, string chosen)
        {
            switch (_phase)
            {
                case Phase.Running:
                    if (chosen.Length == 0)             // WARUM: manual off
                    {
                        // Manual mode never rolls, so going back to Idle only records the last
                        // weather for a possible encore.
                        Remember(now); _running = ""; Enter(Phase.Idle, 0); Plugin.Log.LogInfo("[FinalAscent] Manual: weather off.");
                    }
                    else if (chosen != _running) ByHand(chosen);       // WARUM: switched manually
                    else if (Reached(now, _until))      // WARUM: duration elapsed
                    {
                        FinalAscentWeather.Stop();
                        var rain = FinalAscentWeatherBook.Of(_running);
                        if (rain is { WaitsForSize: true } || rain is { WaitsForBalls: true })
                            Enter(Phase.Aftermath, now + ApiRetry);
                        else { Remember(now); _running = ""; Enter(Phase.Idle, 0); }
                        Plugin.Log.LogInfo($"[FinalAscent] Manual: '{(rain != null ? rain.Key : chosen)}' duration elapsed.");
                    }
                    break;
                case Phase.Aftermath:
                    if (chosen.Length > 0) ByHand(chosen);
                    else if (Reached(now, _until)
                        && FinalAscentSize.Wanted == FinalAscentSize.Special && FinalAscentBallMode.Over)
                    { Remember(now); _running = ""; Enter(Phase.Idle, 0); }
                    break;
                // Frozen is final until Reset. Manual input cannot restart the cycle after the run
                // has ended.
                case Phase.Frozen: break;
                default:
                    if (chosen.Length > 0) ByHand(chosen);
                    else if (_phase != Phase.Idle) Enter(Phase.Idle, 0);              // WARUM: off means off - no new roll
                    break;
            }
        }

        // WARUM: a permaweather is the weather per se - no rest, roll or warning phases
        private static void TickSteady(double now, string chosen, string perma)
        {
            switch (_phase)
            {
                case Phase.Idle:                        // WARUM: start - the first spawn is still to wait for
                    if (FirstPlayerStands())
                    {
                        MarkStart(now);
                        Enter(Phase.Warmup, now + PermaGrace);
                        Plugin.Log.LogInfo($"{Tag} Perma weather '{perma}': first player stands - in {PermaGrace:0} s.");
                    }
                    break;

                case Phase.Warmup:
                case Phase.Rest:
                    // WARUM: the grace is over - the weather starts; a blocked try asks again
                    if (Reached(now, _until) && !FinalAscentRestPause.Paused)
                    {
                        // A blocked permaweather retries after SteadyRetry instead of falling back
                        // to another weather.
                        if (FinalAscentWeatherApi.Blocks(perma))
                        {
                            Enter(Phase.Rest, now + SteadyRetry);
                            break;
                        }
                        var entry = FinalAscentWeatherBook.Of(perma);
                        // Span 0 on both paths means the permaweather never times out.
                        if (!Foresee(entry, 0, now))
                            Begin(entry, 0, now);               // WARUM: span 0 - runs until stopped
                    }
                    break;

                case Phase.Warning:
                    if (Reached(now, _until) && !FinalAscentRestPause.Paused)
                    {
                        if (_pending != null && FinalAscentWeatherApi.Blocks(_pending.Key))
                        { Interrupted(now, ApiRetry); break; }
                        Begin(_pending, 0, now);
                        _pending = null;
                    }
                    break;

                case Phase.Running:
                case Phase.Aftermath:
                    // This covers both a stop of the permaweather and its replacement by another
                    // weather.
                    if (chosen != perma)                // WARUM: another weather interfered
                    {
                        _running = "";
                        Enter(Phase.Rest, now + SteadyRetry);
                        Plugin.Log.LogInfo($"[FinalAscent] Perma weather '{perma}' no longer running - back in {SteadyRetry:0} s.");
                    }
                    break;
            }
        }

        // WARUM: the permaweather holds a fixed daytime - the clock is set and synced to the room
        private static void PermaClock()
        {
            int clock = FinalAscentPerma.Clock;
            var day = DayNightManager.instance;
            if (clock == 0 || day == null || FinalAscentBuilder.Building) return;
            bool isDay = day.isDay >= 0.5f;
            // Nothing happens when the current side of day already matches. A positive clock wants
            // night and a negative clock wants day, and clock 0 disables this.
            if ((clock > 0 && !isDay) || (clock < 0 && isDay)) return;

            // A positive clock sets the time to 1, which is night; a negative clock sets it to 12,
            // which is day.
            float time = clock > 0 ? 1f : 12f;
            day.timeOfDay = time;
            var view = day.GetComponent<PhotonView>();
            if (view != null && PhotonNetwork.InRoom)
                view.RPC("RPCA_SyncTime", RpcTarget.All, day.dayCount, time);

            Plugin.Log.LogInfo($"{Tag} Perma weather: clock to {time:0} o'clock - {(clock > 0 ? "eternal night" : "eternal day")}.");
        }

        // WARUM: a weather started from outside is taken over as the running one
        internal static void Handled(string key, float span)
        {
            _running = key;
            _pending = null;
            FinalAscentWeatherTally.Count(key);
            // A span of 0 or less gives an open-ended deadline, which Gap never reaches.
            Enter(Phase.Running, span > 0 ? Now() + span : double.MaxValue);
            Plugin.Log.LogInfo($"[FinalAscent] Started by hand: '{key}'"
                + (span > 0 ? $" for {span:0} s." : " until switched off."));
        }

        internal static string PendingKey
            => _phase != Phase.Warning || _pending == null ? "" : _pending.Key;

        private static void Interrupted(double now, float rest)
        {
            Plugin.Log.LogInfo($"{Tag} Cycle: API weather interfered - '{_pending?.Key}' dropped, rest {rest:0} s.");
            // WARUM: the rolled info is dropped again
            if (_pendingMod.Length > 0) FinalAscentGhostVote.EndActive(announce: false);
            // Anything the warning prepared is undone before the rest.
            _pending?.Unprepare?.Invoke();
            _pending = null;
            _pendingMod = "";
            Enter(Phase.Rest, now + rest);
        }

        // WARUM: called before a conflicting weather starts - the cycle's weather steps aside
        internal static void GiveWay(string key, bool together)
        {
            if (!Master) return;
            // Only a pending weather that conflicts with the new one is dropped. One that does not
            // conflict keeps its warning.
            if (_phase == Phase.Warning && _pending != null
                && FinalAscentWeatherCatalogue.Conflicts(key, _pending.Key))
                Interrupted(Now(), ApiRetry);
            var chosen = FinalAscentWeather.Chosen;
            if (FinalAscentWeatherCatalogue.Conflicts(key, chosen)
                || FinalAscentWeatherCatalogue.Conflicts(key, FinalAscentWeather.Applied))
            {
                // When the same key starts together, the running weather is stopped through the
                // API together with it. Any other conflict gets a plain stop.
                if (together && chosen == key) FinalAscentWeatherApi.StopWith(FinalAscentWeather.StopTogether());
                else FinalAscentWeather.Stop();
            }
        }

        // WARUM: the run has started - the start time goes into the room once
        private static bool _startMarked;

        private static void MarkStart(double now)
        {
            // The start stamp is written at most once per run. Reset clears the flag.
            if (_startMarked) return;
            _startMarked = true;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient
                && !PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(StartKey))
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { StartKey, now } });
        }

        private static bool FirstPlayerStands()
        {
            if (FinalAscentBuilder.Building) return false;      // WARUM: no countdown on the scaffold
            var all = PlayerHandler.GetAllPlayerCharacters();
            return all != null && all.Count > 0;
        }

        // WARUM: a weather picked by hand - the cycle takes it over and resumes with the
        //   rest timer once it is off again
        private static void ByHand(string chosen)
        {
            FinalAscentGhostVote.EndActive(announce: true);
            _restFactor = 1f;
            // Leaving the dark weather by hand still starts its cooldown.
            if (_running == DarkKey && chosen != DarkKey) _darkEnd = Now();
            _running = chosen;
            float span = 0;
            // WARUM: in the manual mode the weather holds on until another pick or Stop
            if (!Manual)
            {
                span = FinalAscentWeather.Span;
                var entry = FinalAscentWeatherBook.Of(chosen);
                // Without a span from the weather, the entry's maximum is used. When both are
                // missing, the weather runs open-ended.
                if (span <= 0 && entry != null) span = entry.MaxSeconds;
            }
            Enter(Phase.Running, span > 0 ? Now() + span : double.MaxValue);
            Plugin.Log.LogInfo(span > 0
                ? $"{Tag} Cycle: '{chosen}' started externally - runs another {span:0} s."
                : $"[FinalAscent] Cycle: '{chosen}' started by hand - runs until switched off.");
        }

        private static void Remember(double now)
        {
            if (_running.Length == 0) return;
            _lastKey = _running; _lastEnd = now;
        }

        private static void Ended(double now, string why)
        {
            FinalAscentGhostVote.EndActive(announce: true);
            _lastKey = _running; _lastEnd = now;
            if (_lastKey == DarkKey) _darkEnd = now;
            _running = "";
            // WARUM: a permaweather that ended comes back after a short rest
            float restBase = !FinalAscentPerma.Is(_lastKey) ? RestNow() : _lastKey switch
            {
                "shroomrain" or "cactusrain" or "foodfrenzy" => SteadyRetry,
                "floorlava" => UnityEngine.Random.Range(RestLeastImpossible, RestMostImpossible),
                "antigrav" => AntigravRest,
                "volcano" => SteadyRetry,
                _ => RestNow()
            };
            // A vote mod can stretch or shorten exactly one rest. The factor is then reset to 1.
            float rest = restBase * _restFactor;
            _restFactor = 1f;
            Enter(Phase.Rest, now + rest);
            Plugin.Log.LogInfo($"{Tag} Cycle: '{_lastKey}' {why} - rest phase {rest:0} s.");
        }

        // WARUM: the phase and the deadline go into the room, so a new host can take them over
        private static void Enter(Phase phase, double until)
        {
            // _synced is set here, so a local Enter counts as the current state and no later Adopt
            // overwrites it.
            _phase = phase; _until = until; _synced = true;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                var props = new Hashtable { { PhaseKey, (int)phase }, { UntilKey, until } };
                // WARUM: the memory goes into the room only when it changed
                string memo = Memo();
                // The memo is sent only when it changed, which keeps the room updates small on
                // every phase change.
                if (memo != _memoSent) { _memoSent = memo; props[MemoKey] = memo; }
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
        }

        // WARUM: the cycle memory with invariant numbers, so all clients read it the same
        private static string Memo()
        {
            var c = CultureInfo.InvariantCulture;
            // Unset values are written as empty fields. Example: "|snow|412.5|1" means there is no
            // dark end, snow was last and ended at 412.5, and the factor is 1.
            string ds = _darkEnd > double.MinValue ? _darkEnd.ToString("R", c) : "";
            string le = _lastEnd >= 0 ? _lastEnd.ToString("R", c) : "";
            // The "R" format with the invariant culture makes the doubles parse back the same on
            // every client.
            return ds + "|" + _lastKey + "|" + le + "|" + _restFactor.ToString("R", c);
        }

        private static void AdoptMemo()
        {
            // WARUM: an older host sends no memory, then the values stand as before
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MemoKey, out object o)
                || !(o is string m)) return;
            var p = m.Split('|');
            // A memo that does not have exactly four fields is ignored as a whole.
            if (p.Length != 4) return;
            var c = CultureInfo.InvariantCulture;
            // An empty field fails to parse, so the current value stays.
            if (double.TryParse(p[0], NumberStyles.Float, c, out double ds)) _darkEnd = ds;
            _lastKey = p[1];
            if (double.TryParse(p[2], NumberStyles.Float, c, out double le)) _lastEnd = le;
            if (float.TryParse(p[3], NumberStyles.Float, c, out float f))
                _restFactor = Mathf.Clamp(f, 0.1f, 10f);
            // Storing the received memo keeps the next Enter from sending it back unchanged.
            _memoSent = m;
        }

        // WARUM: takes over the phase and the deadline from the room values after a host change
        private static void Adopt()
        {
            _synced = true;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || PhotonNetwork.CurrentRoom.CustomProperties == null) return;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            if (!props.TryGetValue(PhaseKey, out object p) || !(p is int i)
                || !props.TryGetValue(UntilKey, out object u) || !(u is double d)) return;
            // The phase is clamped to 0 to 6, the range of Phase, so an unknown room value cannot
            // give an undefined state.
            _phase = (Phase)Mathf.Clamp(i, 0, 6); _until = d;
            _running = FinalAscentWeather.Chosen;
            AdoptMemo();
            // WARUM: the previous host left during a warning - the pending weather is lost,
            //   so the rest ends at once and a new roll follows
            if (_phase == Phase.Warning)
            {
                // A deadline of Now() makes the rest due at once, so the next Tick rolls again.
                _phase = Phase.Rest;
                _until = Now();
            }
            Plugin.Log.LogInfo($"{Tag} Cycle taken over from the previous host: {_phase}, " +
                        $"{(_until > 0 ? Mathf.Max(0f, (float)Left(_until)) : 0):0} s left, weather '{_running}'.");
        }

        // WARUM: mode off or run over from the outside - a later enable starts again from idle
        internal static void Reset(string why)
        {
            bool had = _phase != Phase.Idle || _running.Length > 0;
            // Everything goes back to Idle so that a later enable starts with the warmup and a
            // fresh memo.
            _phase = Phase.Idle; _until = 0; _running = ""; _pending = null; _pendingMod = "";
            _restFactor = 1f;
            _lastKey = ""; _lastEnd = -1; _darkEnd = double.MinValue; _memoSent = "";
            _ended = false; _synced = false; _startMarked = false;
            FinalAscentWeatherHarm.ForgetSeen();
            FinalAscentWeather.ForgetSpan();
            // When the run is being restored, the tally and the vote stay. Only the harm state is
            // cleared.
            if (Master && FinalAscentContinue.Restoring)
                FinalAscentWeatherHarm.Clear();
            else if (Master)
            {
                FinalAscentWeatherTally.Clear();
                FinalAscentGhostVote.Clear();
            }
            else
                FinalAscentWeatherHarm.Clear();
            // WARUM: only the cycle's own room entries are cleared
            if (Master && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null)
            {
                // Setting a Photon room property to null removes it, so only the cycle's own keys
                // disappear.
                var clear = new Hashtable { { PhaseKey, null }, { UntilKey, null }, { MemoKey, null }, { "APOSD", null }, { StartKey, null }, { "APOWN", null } };
                if (FinalAscentWeather.Chosen.Length > 0)
                {
                    // APOW is set to empty rather than removed, which tells the clients that no
                    // weather is chosen.
                    clear["APOW"] = "";
                    clear["APOWU"] = null;
                    clear["APOCK"] = null;
                }
                PhotonNetwork.CurrentRoom.SetCustomProperties(clear);
            }

            if (had) Plugin.Log.LogInfo($"[FinalAscent] Cycle reset ({why}).");
        }

        private static void RollAndStart(double now)
        {
            var place = FinalAscentPlace.Current();
            bool day = FinalAscentPlace.IsDay();
            // The Random.Range(int, int) upper bound is exclusive, and Roll relies on that.
            var roll = Roll(place, day, UnityEngine.Random.Range);
            string mod = roll.Mod != null ? $", mod biome '{roll.Mod}'" : "";
            if (roll.Empty)
            {
                // WARUM: nothing valid to roll here - a rest instead of hanging
                float restEmpty = FinalAscentPerma.Key.Length > 0
                        && FinalAscentWeatherApi.Blocks(FinalAscentPerma.Key)
                    ? SteadyRetry                    // WARUM: steady means no rest, only a new try
                    : RestNow();
                Enter(Phase.Rest, now + restEmpty);
                _lastRoll = FinalAscentPlace.NameOf(place) + mod + ", "
                    + (day ? "day" : "night") + ": no valid cluster";
                Plugin.Log.LogInfo($"{Tag} Cycle: {_lastRoll} - rest phase {restEmpty:0} s.");
                return;
            }
            FinalAscentWeatherBook.SpanOf(roll.Entry, out float lastingMin, out float lastingMax);
            // The span is drawn at roll time and is carried through the warning to Begin.
            float span = UnityEngine.Random.Range(lastingMin, lastingMax);
            _lastRoll = $"{roll.Entry.Key} ({roll.Used}"
                + (roll.Fallback ? $", instead of {roll.Rolled}" : "") + $") {span:0} s, "
                + $"{FinalAscentPlace.NameOf(place)}{mod}, {(day ? "day" : "night")}";
            Plugin.Log.LogInfo($"{Tag} Cycle rolls: {_lastRoll}, level {FinalAscentApoLevel.Level}.");

            // WARUM: some of the wind weathers turn around
            if (System.Array.IndexOf(WindKeys, roll.Entry.Key) >= 0 && UnityEngine.Random.value < WindTurn)
                FinalAscentWeather.SetDirection(!FinalAscentWeather.BlowsLeft);

            // A weather that warns or prepares starts after the warning instead of right away.
            if (Foresee(roll.Entry, span, now)) return;
            Begin(roll.Entry, span, now);
        }

        // WARUM: a weather with a warning or a preparation is announced first -
        //   the bool answers whether the warning phase was opened
        private static bool Foresee(WeatherEntry entry, float span, double now)
        {
            bool warns = FinalAscentWeatherBook.WarnsNow(entry);
            // Entries without a warning and without a preparation start at once, and the caller
            // goes on to Begin.
            if (!warns && (entry == null || entry.Prepare == null)) return false;
            _pending = entry; _pendingSpan = span;
            if (warns) FinalAscentWeather.Announce(entry);
            else Foretell(entry);
            Enter(Phase.Warning, now + WarnSeconds);
            return true;
        }

        // WARUM: the room learns the coming weather, then it is prepared
        private static void Foretell(WeatherEntry entry)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                {
                    { "APOWN", entry.Key + "|" + Now().ToString("0.###", CultureInfo.InvariantCulture) }
                });
            entry.Prepare?.Invoke();
        }

        private static void Begin(WeatherEntry entry, float span, double now)
        {
            if (entry == null)
            {
                // No entry means nothing can start, so a normal rest follows.
                Enter(Phase.Rest, now + RestNow());
                return;
            }
            _running = entry.Key;
            // The span is adjusted before the mod deadline and the running deadline are computed.
            span = FinalAscentWeatherBook.WithLead(entry.Key, span);
            if (_pendingMod.Length > 0)
            {
                _restFactor = FinalAscentGhostVote.RestFactor(_pendingMod);
                // With an open-ended span, the mod is activated with the current moment as its
                // end.
                FinalAscentGhostVote.Activate(_pendingMod, span > 0 ? now + span : now);
                _pendingMod = "";
            }
            FinalAscentWeather.Start(entry.Key, span);
            FinalAscentWeatherTally.Count(entry.Key);
            Enter(Phase.Running, span > 0 ? now + span : double.MaxValue);
        }

        private static void OpenVote(double now, bool rerolled, bool chaos = false)
        {
            FinalAscentChaos.Rolling = chaos;
            // The finally block ensures that Rolling never stays set if opening the vote throws.
            try
            {
                OpenVoteNow(now, rerolled, chaos);
            }
            finally
            {
                FinalAscentChaos.Rolling = false;
            }
        }

        // WARUM: the ghost vote - a few different rolled weathers go on the ballot
        private static void OpenVoteNow(double now, bool rerolled, bool chaos)
        {
            Place place = FinalAscentPlace.Current();
            bool day = FinalAscentPlace.IsDay();
            var first = Roll(place, day, UnityEngine.Random.Range);
            // Nothing can be rolled, so there is no vote. A rest that is already due goes straight
            // to a normal roll, which then rests.
            if (first.Empty)
            {
                if (Reached(now, _until)) RollAndStart(now);
                return;
            }
            var options = new List<WeatherEntry> { first.Entry };
            // A vote has 2 options, or 3 for chaos. Duplicate keys are skipped, and after 30 tries
            // the ballot may be shorter.
            int want = chaos ? 3 : 2;
            for (int tries = 0; tries < 30 && options.Count < want; tries++)
            {
                var again = Roll(place, day, UnityEngine.Random.Range);
                if (!again.Empty && !options.Exists(p => p.Key == again.Entry.Key))
                    options.Add(again.Entry);
            }
            // A reroll gets a fresh 20 s. Any vote with less than 10 s left is extended to 20 s so
            // there is time to vote.
            double until = rerolled ? now + 20 : _until;
            if (Gap(now, until) < 10) until = now + 20;
            // The extended deadline goes to the room before the vote opens.
            Enter(_phase, until);
            FinalAscentGhostVote.Open(until, options, rerolled, chaos);
        }

        private static void CloseVote(double now)
        {
            var result = FinalAscentGhostVote.Close();
            // A reroll opens a new vote at once instead of starting a weather.
            if (result.Mod == "reroll" || result.Mod == "chaosroll")
            {
                FinalAscentGhostVote.NextOpenToAll = result.All;
                OpenVote(now, true, result.Mod == "chaosroll");
                FinalAscentGhostVote.NextOpenToAll = false;
                return;
            }
            // WARUM: the voted weather is no longer possible - a normal roll instead
            var entry = FinalAscentWeatherBook.Of(result.Weather);
            // The voted weather is checked again at closing time, since blocks or the place may
            // have changed during the vote.
            if (entry == null || FinalAscentWeatherApi.Blocks(entry.Key) || FinalAscentWeatherBook.NoVolcanoHere(entry))
            {
                RollAndStart(now);
                return;
            }
            var stage = FinalAscentModBiomes.WeathersAt(FinalAscentPlace.Current());
            if (stage != null && FinalAscentWeatherBook.ModForbids(entry, stage))
            {
                Plugin.Log.LogInfo($"[FinalAscent] Cycle: ghost vote '{entry.Key}' is excluded in the stage of mod biome '{stage.Biome.Id}' - new roll.");
                RollAndStart(now);
                return;
            }
            FinalAscentGhostVote.PreShift(result.Mod);
            FinalAscentWeatherBook.SpanOf(entry, out float lastingMin2, out float lastingMax2);
            float span = FinalAscentGhostVote.Stretch(result.Mod,
                UnityEngine.Random.Range(lastingMin2, lastingMax2));
            _pendingMod = result.Mod ?? "";
            _lastRoll = $"{entry.Key} (ghost vote{(_pendingMod.Length > 0 ? ", " + _pendingMod : "")}) "
                + $"{span:0} s";
            Plugin.Log.LogInfo($"{Tag} Cycle: {_lastRoll}, level {FinalAscentApoLevel.Base}.");
            if (System.Array.IndexOf(WindKeys, entry.Key) >= 0 && UnityEngine.Random.value < WindTurn)
                FinalAscentWeather.SetDirection(!FinalAscentWeather.BlowsLeft);
            if (Foresee(entry, span, now)) return;
            Begin(entry, span, now);
        }

        /// <summary>
        /// dice must return an int in [min, max) the way Random.Range does, so the odds can be
        /// tested with any source.
        /// </summary>
        internal static WeatherRoll Roll(Place place, bool day, Func<int, int, int> dice)
        {
            // WARUM: a permaweather is the only candidate
            WeatherRoll r = default;
            // An empty permaweather key gives no entry, and the normal roll follows.
            var pick = FinalAscentWeatherBook.Of(FinalAscentPerma.Key);
            if (pick != null)
            {
                if (FinalAscentWeatherApi.Blocks(pick.Key) || FinalAscentWeatherBook.NoVolcanoHere(pick))
                    r.Empty = true;
                else { r.Entry = pick; r.Rolled = pick.Cluster; r.Used = pick.Cluster; }
                return r;
            }
            var stance = FinalAscentModBiomes.WeathersAt(place);
            r.Mod = stance != null ? stance.Biome.Id : null;
            int[] w = FinalAscentWeatherBook.ClusterWeightsNow;
            // Example: with weights {1, 2, 3}, a pick of 0 is Normal, 1 to 2 is Rare and 3 to 5
            // is Special.
            int total = w[0] + w[1] + w[2];
            int pick1 = dice(0, total);
            var start = pick1 < w[0] ? WeatherCluster.Normal
                      : pick1 < w[0] + w[1] ? WeatherCluster.Rare : WeatherCluster.Special;
            r.Rolled = start;
            // WARUM: first the rolled tier, then the ladder down and up - an empty ladder means rest
            var order = new List<WeatherCluster> { start };
            for (int i = (int)start - 1; i >= 0; i--) order.Add((WeatherCluster)i);
            for (int j = (int)start + 1; j <= 2; j++) order.Add((WeatherCluster)j);
            var found = new List<WeatherEntry>();
            foreach (var tier in order)
            {
                found.Clear();
                foreach (var e in FinalAscentWeatherBook.All)
                {
                    if (FinalAscentWeatherBook.ClusterAt(e, place) != tier
                        || !FinalAscentApoPicks.Enabled(e.Key)) continue;
                    // WARUM: the dark weather keeps away for a while after it ended
                    if (e.Key == DarkKey && Elapsed(_darkEnd) < DarkRest) continue;
                    if (FinalAscentWeatherApi.Blocks(e.Key)) continue;
                    int weight = FinalAscentWeatherBook.WeightAt(e, place, stance);
                    if (weight <= 0 || !FinalAscentWeatherBook.ConditionMet(e, place, day)) continue;
                    // Each entry is added as many times as its weight, so a weight of 3 is three
                    // times as likely as a weight of 1.
                    for (int n = 0; n < weight; n++) found.Add(e);
                }
                if (found.Count > 0)
                {
                    r.Entry = found[dice(0, found.Count)];
                    r.Used = tier;
                    return r;
                }
            }
            r.Empty = true;
            return r;
        }

        // WARUM: run over - won: the last weather stays or comes back for the victory screen;
        //   lost: everything goes dark at once
        internal static void RunEnded(bool won)
        {
            // The API learns the end on every client. Only the host changes the cycle after this.
            FinalAscentWeatherApi.RunEnded(won);

            if (!Master) return;            // WARUM: the cycle is the host's right
            _ended = true;
            FinalAscentGhostVote.Cancel();
            FinalAscentGhostVote.EndActive(announce: false);
            FinalAscentBallMode.Clear(won ? "run won" : "run lost");
            var now = Now();
            string chosen = FinalAscentWeather.Chosen;
            if (!won)
            {
                if (chosen.Length > 0) FinalAscentWeather.Stop();
                // A lost run freezes the cycle with an open-ended deadline, and nothing rolls
                // again until Reset.
                Enter(Phase.Frozen, double.MaxValue);
                Plugin.Log.LogInfo("[FinalAscent] Cycle: run lost - weather off.");
                return;
            }
            if (chosen.Length > 0)
                Plugin.Log.LogInfo($"[FinalAscent] Cycle: win - '{chosen}' stays for the victory screen.");
            else if (_lastKey.Length > 0 && Gap(_lastEnd, now) <= EncoreWindow
                     && !FinalAscentWeatherApi.Blocks(_lastKey))
            {
                // WARUM: the last weather ended only a moment ago - it comes back
                FinalAscentWeather.Start(_lastKey, 0f);
                Plugin.Log.LogInfo($"{Tag} Cycle: win - '{_lastKey}' ran {Gap(_lastEnd, now):0} s ago, comes back for the " +
                            "victory screen.");
            }
            Enter(Phase.Frozen, double.MaxValue);
        }

        internal static string Describe()
        {
            if (!Master) return "";
            // An open-ended deadline shows no time.
            double left = _until == double.MaxValue ? -1 : Left(_until);
            string t = left < 0 ? "" : $" ({FinalAscentWeatherBook.Seconds(Mathf.Max(0f,(float)left))})";
            if (Manual && !Piloted)
                return FinalAscentText.Get("cycle.manual") + (_phase == Phase.Running ? t : "");
            string where = FinalAscentPlace.TitleOf(FinalAscentPlace.Current()) + ", "
                         + FinalAscentPlace.DayTitle(FinalAscentPlace.IsDay()) + ", "
                         + FinalAscentApoLevel.TitleOf(FinalAscentApoLevel.Shown);
            switch (_phase)
            {
                case Phase.Idle:    return FinalAscentText.Get("cycle.idle") + " - " + where;
                case Phase.Warmup:  return FinalAscentText.Get("cycle.warmup") + t + " - " + where;
                case Phase.Rest:    return FinalAscentText.Get("cycle.rest") + t + " - " + where;
                case Phase.Warning: return FinalAscentText.Get("cycle.warning") + t;
                case Phase.Running: return FinalAscentText.Get("cycle.running") + t;
                case Phase.Aftermath: return FinalAscentText.Get("cycle.aftermath");
                default:            return FinalAscentText.Get("cycle.frozen");
            }
        }
    }
}
