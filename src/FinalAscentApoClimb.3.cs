using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>Sampled positions for the endscreen climb graph.</summary>
    internal static class FinalAscentApoClimb
    {
        /// <summary>
        /// Samples are taken this many seconds of run time apart.
        /// </summary>
        private const float Every = 5f;
        /// <summary>
        /// The cap on one line's samples; at a 5 s interval 4320 samples cover six hours of run.
        /// </summary>
        private const int MostSamples = 4320;              // 6 h at 5 s

        private static RunManager _run;
        private static float _next;
        private static bool _ended;

        /// <summary>
        /// One recorded line per player key, so a respawned body keeps adding to the same line.
        /// </summary>
        private static readonly Dictionary<string, Recorded> Lines = new Dictionary<string, Recorded>();

        // How far into the run a start still counts as a fresh one.
        private const double StartGrace = 60;
        /// <summary>
        /// Seconds into the run before the start-of-run question is settled, so the first frames of
        /// a run do not settle it.
        /// </summary>
        private const double DecideAfter = 1;
        private static bool _decided;

        /// <summary>This run was recorded from its start: not a restored room
        /// and decided within the first minute.</summary>
        internal static bool FromStart { get; private set; }

        /// <summary>
        /// Recording happens only when the scoreboard is listed and a run manager exists; every
        /// entry point checks this before touching any state.
        /// </summary>
        private static bool Wanted =>
            (FinalAscentApocalypse.Active ||
             (FinalAscentChain.Active && FinalAscentPlace.InRun())) &&
            FinalAscentScoreboard.Listed &&
            RunManager.Instance != null;

        /// <summary>
        /// Run time rounded to a tenth of a second, e.g. 123.46 becomes 123.5, the same resolution
        /// the sample text is written at.
        /// </summary>
        private static double Now => Math.Round(RunManager.Instance.TimeSinceRunStarted, 1);

        internal static void Frame()
        {
            if (!Wanted) return;
            // Must run before anything is read or recorded, so a new run manager never inherits
            // the previous run's data.
            Fresh();
            // The continuity flag is only decided once the run is a moment in.
            if (!_decided && RunManager.Instance.TimeSinceRunStarted > DecideAfter)
            {
                _decided = true;
                // A restored room, or a first check later than a minute in, marks the run as not
                // recorded from its start.
                FromStart = !FinalAscentContinue.RoomRestored &&
                            RunManager.Instance.TimeSinceRunStarted <= StartGrace;
            }
            Arrived();
            // Leg arrivals are still checked after sampling ends but before the time gate, so they
            // are not limited to the 5 s interval.
            if (_ended || RunManager.Instance.TimeSinceRunStarted < _next) return;
            // The next sample is counted from now rather than from the old due time, so a late
            // frame shifts later samples instead of triggering a burst.
            _next = RunManager.Instance.TimeSinceRunStarted + Every;
            Sample();
        }

        /// <summary>A new run restarts the graph.</summary>
        private static void Fresh()
        {
            // The run manager instance identifies the run; a new instance means a new run.
            if (RunManager.Instance == _run) return;
            _run = RunManager.Instance;
            Lines.Clear();
            Deaths.Clear();
            Fires.Clear();
            Reached.Clear();
            LegDeaths.Clear();
            LegFaints.Clear();
            // Zeroing both timers makes the first leg check and the first sample happen on the
            // next frame.
            _placeAt = 0f;
            _next = 0f;
            _ended = false;
            FromStart = false;
            _decided = false;
        }

        private static void Sample()
        {
            // Invariant culture keeps the decimal point a '.', since ',' and ';' separate the
            // pairs; for example 12.5 s is written as "12.5".
            string t = Now.ToString("0.#", CultureInfo.InvariantCulture);
            foreach (Character player in Character.AllCharacters)
            {
                string key = KeyOf(player);
                // Players with no owner key or no data are skipped, and no line is created for
                // them.
                if (key == null || player.data == null) continue;
                if (!Lines.TryGetValue(key, out Recorded line))
                {
                    line = new Recorded();
                    Lines[key] = line;
                }
                // A climber is recorded only once it has been on the land;
                // until then nothing is sampled.
                if (!Landed(line, player)) continue;
                // On a thinned line only every Step-th sample is written; the skipped ones just
                // count Wait down.
                if (line.Wait > 0) { line.Wait--; continue; }
                if (line.Count >= MostSamples)
                {
                    // Past the cap, every other sample is kept and the rate
                    // halved — only where the build thins lines; elsewhere the
                    // line simply stops growing.
                    if (!Thins) continue;
                    // Thinning halves Count, so the cap is crossed again only after as many
                    // samples again at twice the step.
                    Thin(line);
                }
                // With Step 1 nothing is skipped; with Step 2 one sample is skipped between
                // writes.
                line.Wait = line.Step - 1;
                if (line.Samples.Length > 0) line.Samples.Append(';');
                // Each pair is "time,height" and a dead climber's height is "x"; for example
                // "10,42;15,x".
                line.Samples.Append(t).Append(',')
                    .Append(player.data.dead ? "x" : Mathf.RoundToInt(FinalAscentTrace.GraphY(player.Center)).ToString(CultureInfo.InvariantCulture));
                line.Count++;
            }
        }

        private static bool Landed(Recorded line, Character one)
        {
            CharacterData data = one.data;
            // A different body under a character this line was recorded for
            // starts the question over.
            if (line.Body != one || data.dead)
            {
                // The settled flag belongs to one body; death also clears it, so after a respawn
                // the new body must land before sampling resumes.
                line.Body = one;
                line.Settled = false;
            }
            // Deaths are always sampled, so the "x" appears even for a climber who had not landed
            // yet.
            if (data.dead) return true;
            // A warping body does not count as landed even when grounded, so a teleport is not
            // sampled mid-way.
            if (!line.Settled && !one.warping &&
                (data.isGrounded || data.isClimbing ||
                 data.isRopeClimbing || data.isVineClimbing))
            {
                line.Settled = true;
            }
            return line.Settled;
        }

        private static bool Thins => FinalAscentBuilder.ChainBuild &&
            FinalAscentChain.HasScale(FinalAscentChain.Run);

        /// <summary>Halves a line: every other sample is kept and the step
        /// between recorded samples doubles.</summary>
        private static void Thin(Recorded line)
        {
            string[] pairs = line.Samples.ToString().Split(';');
            line.Samples.Clear();
            int kept = 0;
            // Even indices are kept, the first and third and so on; with 4320 pairs, 2160 remain.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                if (kept > 0) line.Samples.Append(';');
                line.Samples.Append(pairs[i]);
                kept++;
            }
            line.Count = kept;
            line.Step *= 2;
        }

        internal static string KeyOf(Player who)
        {
            // The user id is preferred, and the nickname is used when there is none; a null player
            // gives "" and not null.
            if (!string.IsNullOrEmpty(who?.UserId)) return who.UserId;
            return who?.NickName ?? "";
        }

        private static string KeyOf(Character one)
        {
            // A null return makes callers skip this character instead of filing it under an empty
            // key.
            if (one == null || one.photonView == null || one.photonView.Owner == null) return null;
            return KeyOf(one.photonView.Owner);
        }

        // ----- Legs -----
        // Per-leg arrival times, deaths and faints, keyed by the chain place
        // of the current stage.

        private static readonly Dictionary<int, double> Reached = new Dictionary<int, double>();
        /// <summary>
        /// Deaths and faints per leg are counted only while a leg place is known, meaning PlaceNow
        /// is at least 0.
        /// </summary>
        private static readonly Dictionary<int, int> LegDeaths = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> LegFaints = new Dictionary<int, int>();

        private static float _placeAt;

        private static int PlaceNow()
        {
            // -1 means no leg: outside a chain build, outside the run, or the stage is out of the
            // chain's range.
            if (!FinalAscentChain.Active || !FinalAscentBuilder.ChainBuild || !FinalAscentPlace.InRun()) return -1;
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage == null || stage.Ordinal < 0 || stage.Ordinal >= FinalAscentChain.Instances.Count) return -1;
            return stage.Ordinal;
        }

        private static void Bump(Dictionary<int, int> count, int place)
        {
            count.TryGetValue(place, out int had);
            count[place] = had + 1;
        }

        /// <summary>First moment a living climber is on this leg, checked once
        /// a second and recorded once per leg.</summary>
        private static void Arrived()
        {
            if (_ended || Time.unscaledTime < _placeAt) return;
            // The interval uses unscaled time, so it holds even if the game's time scale changes.
            _placeAt = Time.unscaledTime + 1f;   // checked once a second
            int place = PlaceNow();
            // Each leg keeps only its first arrival time; later checks skip a leg that is already
            // recorded.
            if (place < 0 || Reached.ContainsKey(place)) return;
            foreach (Character c in Character.AllCharacters)
            {
                // Only a living human climber marks a leg as reached; bots, zombies and the
                // scoutmaster are ignored.
                if (c == null || c.data == null || c.data.dead || c.isBot ||
                    c.isZombie || c.isScoutmaster) continue;
                Reached[place] = Now;
                return;
            }
        }

        /// <summary>A climber passed out: counted against the current leg.</summary>
        internal static void Fainted(Character who)
        {
            // Faints from bots, zombies and the scoutmaster are not counted, matching the rule for
            // arrivals.
            if (!Wanted || _ended || who == null || who.isBot ||
                who.isZombie || who.isScoutmaster) return;
            Fresh();
            int place = PlaceNow();
            if (place >= 0) Bump(LegFaints, place);
        }

        /// <summary>The per-leg table for the current chain, null outside one
        /// or before any leg was reached.</summary>
        internal static List<FinalAscentApoRun.Leg> Legs()
        {
            // Legs never reached are still listed with reached unset, so the table always has one
            // row per chain block.
            if (!FinalAscentChain.Active || Reached.Count == 0) return null;   // nothing to show
            List<FinalAscentApoRun.Leg> table = new List<FinalAscentApoRun.Leg>();
            for (int i = 0; i < FinalAscentChain.Instances.Count; i++)
            {
                FinalAscentApoRun.Leg leg = new FinalAscentApoRun.Leg { at = i };
                if (Reached.TryGetValue(i, out double at)) leg.reached = at;
                LegDeaths.TryGetValue(i, out leg.deaths);
                LegFaints.TryGetValue(i, out leg.faints);
                table.Add(leg);
            }
            return table;
        }

        // ----- Death causes -----
        // Each death with its time, height, cause and weather, drawn on the
        // dead player's line.

        private static readonly List<KeyValuePair<string, Death>> Deaths = new List<KeyValuePair<string, Death>>();

        /// <summary>A climber died: counted against the current leg and logged
        /// with its cause and weather.</summary>
        internal static void Died(Character who)
        {
            string player = KeyOf(who);
            // Deaths that FinalAscentTallyDeath.Before reports as zero are dropped entirely, both
            // from the leg count and from the log.
            if (!Wanted || _ended || player == null || FinalAscentTallyDeath.Before(who) == 0) return;
            Fresh();
            int place = PlaceNow();
            // Non-human deaths still go into the log below, but they are not counted against the
            // leg.
            if (place >= 0 && !who.isBot && !who.isZombie && !who.isScoutmaster) Bump(LegDeaths, place);
            // The leg counts keep running after the 500-entry log is full; only the logged detail
            // stops.
            if (Deaths.Count >= 500) return;   // cap
            Deaths.Add(new KeyValuePair<string, Death>(player, new Death
            {
                t = Now,
                y = Mathf.Round(FinalAscentTrace.GraphY(who.Center)),
                cause = FinalAscentDailyDeaths.Cause(who),
                weather = FinalAscentWeatherTally.Culprit() ?? ""
            }));
        }

        // ----- Campfires -----

        private static readonly List<Fire> Fires = new List<Fire>();

        /// <summary>A campfire that was lit: the moment and the height it
        /// stands at. Capped at 64 per run.</summary>
        internal static void Lit(Campfire fire, float burningFor)
        {
            // Only a fresh ignite counts; rest grills are not camps.
            if (!Wanted || _ended || fire == null || burningFor > 0f || Fires.Count >= 64 ||
                FinalAscentRestGrill.Is(fire)) return;
            Fresh();
            Fires.Add(new Fire
            {
                t = Now,
                y = Mathf.Round(FinalAscentTrace.GraphY(fire.transform.position))
            });
            // Runs only after a fire was actually added.
            FinalAscentApoRun.AliveSoon();
        }

        /// <summary>The endscreen opened: one last sample, then recording stops.</summary>
        internal static void EndScreenOpened()
        {
            if (!Wanted || _ended) return;
            Fresh();
            // Sampling once more before the stop flag is set puts the final positions on the
            // graph.
            Sample();
            _ended = true;
        }

        /// <summary>The recorded route, with lines and deaths keyed by their
        /// player's index in the given list.</summary>
        internal static Route Build(List<string> players)
        {
            Route route = new Route();
            // With no lines, the route is returned completely empty, with no bands, mods, deaths
            // or campfires.
            if (Lines.Count == 0) return route;
            route.bands = FinalAscent.Active ? FinalAscentDailyDeaths.Bands() : FinalAscentApoDeaths.VanillaBands();
            route.mods = FinalAscent.Active ? FinalAscentModBiomes.Report() : new List<ModStage>();
            for (int i = 0; i < players.Count; i++)
            {
                if (Lines.TryGetValue(players[i], out Recorded recorded) && recorded.Count > 0)
                    route.lines.Add(new Line { player = i, samples = recorded.Samples.ToString() });
            }
            foreach (KeyValuePair<string, Death> death in Deaths)
            {
                // A death whose player is not in the list is dropped, and line and death indices
                // both follow the list's order.
                int index = players.IndexOf(death.Key);
                if (index < 0) continue;
                // This writes into the stored Death object itself, so a later Build overwrites the
                // index.
                death.Value.player = index;
                route.deaths.Add(death.Value);
            }
            route.campfires.AddRange(Fires);
            return route;
        }

        /// <summary>The graph's data: biome bands, each player's line, the
        /// deaths, the campfires and the mod stages.</summary>
        [Serializable]
        internal sealed class Route
        {
            public List<FinalAscentDailyDeaths.Band> bands = new List<FinalAscentDailyDeaths.Band>();
            public List<Line> lines = new List<Line>();
            public List<Death> deaths = new List<Death>();
            public List<Fire> campfires = new List<Fire>();
            public List<ModStage> mods = new List<ModStage>();
        }

        /// <summary>A mod biome stage as the board shows it.</summary>
        [Serializable]
        internal sealed class ModStage
        {
            public string stage = "";
            public int at = -1;
            public string id = "";
            public string en = "";
            public string de = "";
            public string cn = "";
            public string ink = "";
        }

        [Serializable]
        internal sealed class Line
        {
            public int player;            // index into the player list
            public string samples = "";
        }

        [Serializable]
        internal sealed class Death
        {
            public int player;            // same index as a line
            public double t;              // seconds into the run
            public float y;               // where it happened, graph units
            public string cause = "";     // the grave-cause wording, "" when nothing was logged
            public string weather = "";   // the weather that wore the faller down, "" when none
        }

        [Serializable]
        internal sealed class Fire
        {
            public double t;
            public float y;
        }

        private sealed class Recorded
        {
            internal int Count;
            internal int Wait;            // samples skipped ahead
            internal Character Body;      // the body being watched — a respawn is a new one
            internal bool Settled;        // that body has touched the land / climbed
            internal readonly StringBuilder Samples = new StringBuilder();
            /// <summary>
            /// Step 1 records every sample.
            /// </summary>
            internal int Step = 1;        // a line past MostSamples halves, records every 2nd, then 4th, ...
        }
    }

    // ----- Faints -----
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class FinalAscentApoClimbPassOut
    {
        /// <summary>
        /// The state is captured before the RPC runs, so only a change from awake and alive counts
        /// as a faint.
        /// </summary>
        private static void Prefix(Character __instance, out bool __state)
            => __state = __instance != null && __instance.data != null &&
                         !__instance.data.passedOut && !__instance.data.dead;

        private static void Postfix(Character __instance, bool __state)
        {
            if (!__state) return;   // already passed out or dead
            // An exception is logged and swallowed so it never interrupts the game's pass-out RPC.
            try { FinalAscentApoClimb.Fainted(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Climb graph: faint not recorded ({e.Message})."); }
        }
    }

    // ----- Campfires -----
    [HarmonyLib.HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class FinalAscentApoClimbCampfire
    {
        /// <summary>
        /// The state is captured before lighting, so a fire that was already lit is not logged a
        /// second time.
        /// </summary>
        private static void Prefix(Campfire __instance, out bool __state)
            => __state = __instance != null && __instance.state == Campfire.FireState.Lit;

        private static void Postfix(Campfire __instance, float burningFor, bool __state)
        {
            if (__state) return;   // already lit, not a fresh ignite
            try { FinalAscentApoClimb.Lit(__instance, burningFor); }
            catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Apocalypse climb graph: campfire not recorded ({e.Message})."); }
            // Each graph has its own try, so a failure in one still lets the other record the
            // fire.
            try { FinalAscentSummitClimb.Lit(__instance, burningFor); }
            catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Summit-fire climb graph: campfire not recorded ({e.Message})."); }
        }
    }
}
