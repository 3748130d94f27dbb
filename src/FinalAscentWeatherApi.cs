/*
 * Lets other mods ask for one weather at a time. On the host, each Start or Stop call is checked,
 * turned into an Order, optionally held for a 3 s announcement, then committed and written as one
 * pipe-separated string in the room's custom properties. Followers parse that string in Sync and
 * rebuild the same Order, and raise Retuned when only live values change. The current order sits
 * in _now, and replaced orders stay in Gone for a window. Snap decides, on every read, which
 * record a weather name means, and the value getters, harm hooks and stat hooks all go through it.
 * Frame and Tick drive the host's clock, and Reset clears all of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using TrueFinalAscent.Api;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    // A mod asking for a weather of its own. The host decides and times it; everyone else reads
    // the synced record from the room properties.
    internal static partial class FinalAscentWeatherApi
    {
        private const string Tag = "[FinalAscent]";
        internal const int Version = 1;
        internal const string OrderKey = "APOWP";          // the one mod weather a run carries
        internal const string WarnKey = "APOWQ";
        internal const string WarmKey = "APOWM";
        internal const string PhaseOwnerKey = "APOWO";     // which mod owns shroomrain/cactusrain right now
        private const string Shroom = "shroomrain";
        private const string Cactus = "cactusrain";

        /// <summary>
        /// Frame writes a dirty order at most once per this many unscaled seconds, so several
        /// changes inside half a second share one room-property update.
        /// </summary>
        private const float WriteEvery = 0.5f;             // unscaled seconds
        private const float Window = 90f;                  // how long a weather's name still means its order after it ended
        private const float OrphanGrace = 15f;             // a new host without the asking mod keeps the weather this long
        /// <summary>
        /// Upper bound on any order's span. For example, SpanFor cuts a request of 5000 seconds to
        /// 3600 and adds a note.
        /// </summary>
        private const float MostSeconds = 3600f;
        /// <summary>
        /// SeqOf adds this to an order's own Seq, so order 4 reports 1048580. TFA's own number is
        /// returned unchanged when no order answers the name.
        /// </summary>
        private const int SeqBase = 1048576;
        /// <summary>
        /// Say drops a repeated owner/result/reason line within this many unscaled seconds.
        /// WindowOf adds the same ten seconds to a flood's drain, and SpanFor subtracts it from a
        /// floorlava hold.
        /// </summary>
        private const float LogEvery = 10f;

        private static Order _now;                          // the latest weather ask in this match, running or ended
        private static Order _queued;                       // announced, begins after the 3 s announcement
        /// <summary>
        /// Cycle-clock time at which Frame commits _queued. Start sets it to Now + 3.
        /// </summary>
        private static double _queuedAt;
        /// <summary>
        /// Replaced orders keyed by weather name, so a later record of the same name overwrites the
        /// earlier one. PruneGone drops a record once Alive fails and TFA no longer has that name
        /// applied as the API weather.
        /// </summary>
        private static readonly Dictionary<string, Order> Gone = new Dictionary<string, Order>();
        /// <summary>
        /// The raw room string Sync last handled; an identical string skips parsing.
        /// </summary>
        private static string _parsed;
        /// <summary>
        /// Set on the host whenever _now changes; Frame writes the order out and clears it.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Starts at -10 so the first write is not held back by WriteEvery. _warmAt does the same
        /// for Tick's 5 s gate.
        /// </summary>
        private static float _wroteAt = -10f;
        private static float _warmAt = -10f;
        /// <summary>
        /// Cycle-clock deadline for a taken-over order whose mod has not shown up on this client;
        /// -1 means no deadline.
        /// </summary>
        private static double _orphanAt = -1d;
        /// <summary>
        /// Highest order number handed out or taken over here. Commit uses the larger of this and
        /// the room's number, plus one.
        /// </summary>
        private static int _seq;
        private static int _role;                   // 0 nothing, 1 host, 2 follower
        /// <summary>
        /// Set by RunEnded; Closed then refuses new host orders until Reset.
        /// </summary>
        private static bool _over;
        /// <summary>
        /// A won run stops Tick from ending the running order by duration or orphan deadline.
        /// </summary>
        private static bool _won;
        /// <summary>
        /// Set by any Start call or MarkUsed. Tick then writes the room's warm flag, and WarmAll
        /// falls back to it outside a room.
        /// </summary>
        private static bool _used;
        /// <summary>
        /// Set by Setting. While it names a weather, Snap answers that name through Lookup with
        /// any: true when _settingApi is set, and with no order when it is not.
        /// </summary>
        private static string _settingKey;
        private static bool _settingApi;
        private static bool _settingOld;
        /// <summary>
        /// The weather key the innermost SourceScope has set around a harm call; null outside one.
        /// </summary>
        private static string _source;
        private static readonly HashSet<string> Seen = new HashSet<string>();     // every mod id met this join
        /// <summary>
        /// Maps a weather name to the Time.time until which Claims treats fitting harm as that
        /// weather's. Blame only ever lengthens an entry.
        /// </summary>
        private static readonly Dictionary<string, float> Windows = new Dictionary<string, float>();
        /// <summary>
        /// The last unscaled time each owner|what|why line was written. Prune trims it once it
        /// passes 64 entries.
        /// </summary>
        private static readonly Dictionary<string, float> Logged = new Dictionary<string, float>();

        private sealed class Order
        {
            internal string Owner = "";            // the asking mod's id
            internal string Key = "";              // the weather's name
            internal bool Running;                 // false once ended; the record lingers for its window
            /// <summary>
            /// Given by Commit. Owner, key and Seq together identify one order across the host and
            /// the followers.
            /// </summary>
            internal int Seq;
            internal double Stamp;                 // clock time the order started
            internal float Span;                   // seconds until it ends; 0 until stopped
            internal double Ended;                 // clock time it ended; only consulted while not Running
            internal bool Announced;               // the banner counts down before the start
            internal int Warn;                      // 0 by the key's own default, 1 on, -1 off
            internal bool Mute;                     // the weather's own sound held back
            internal bool Harmless;                 // the weather's own harm held back
            /// <summary>
            /// Set by Build from the book's clock rule. HoldsClock also needs TFA to have applied
            /// the order and a run or the airport to be open.
            /// </summary>
            internal bool Clock;
            internal int Tier;                      // 0 by the room's level, 1-5 the ladder's steps
            internal bool AutoLevel;                // the flood level was filled in by default
            /// <summary>
            /// Set by every Build but never by Parse. Update compares AskedSeconds and AskedWarn
            /// only when the existing order has it, so a taken-over order skips that check.
            /// </summary>
            internal bool Asked;
            internal float? AskedSeconds;
            internal bool? AskedWarn;
            /// <summary>
            /// Values by catalogue name. Bool values are kept as 1 or 0, and ints are kept as
            /// floats; Choice values live in Words instead.
            /// </summary>
            internal readonly Dictionary<string, float> Numbers = new Dictionary<string, float>();
            internal readonly Dictionary<string, string> Words = new Dictionary<string, string>();
        }

        // Marks which weather is the source of harm while it is being applied.
        internal struct SourceScope : IDisposable
        {
            /// <summary>
            /// Dispose puts the previous source back, so nested scopes unwind in order. A
            /// default-constructed struct has _set false and restores nothing.
            /// </summary>
            private readonly string _was;
            private readonly bool _set;
            internal SourceScope(string key) { _was = _source; _set = true; _source = key; }
            public void Dispose() { if (_set) _source = _was; }
        }
        /// <summary>
        /// Raised with the weather key when a running order's live values, tier, mute or harm
        /// change: on the host from Update, and on followers from Sync.
        /// </summary>
        internal static event Action<string> Retuned;
        /// <summary>
        /// Outside a room this client counts as host, so single-player calls take the host path.
        /// </summary>
        private static bool Host { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }
        private static void RaiseRetuned(string key)            // a listener's failure is its own; the tick goes on
        {
            // Read once into a local so the null check and the invocation list see the same
            // delegate. Each subscriber is then called in its own try.
            Action<string> handler = Retuned;
            if (handler == null) return;
            foreach (Delegate d in handler.GetInvocationList())
            {
                try { ((Action<string>)d)(key); }
                catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Mod weather: retune for '" + key + "' threw: " + e.Message); }
            }
        }
        /// <summary>
        /// Logs one info line about an order. The toggle letters are Pack's: A announced, W or w
        /// warn on or off, S mute, H harmless, C clock. Tier 0 prints as run/Normal, and span 0
        /// prints as until stop. Say's dedupe hides an identical line repeated within 10 s.
        /// </summary>
        private static void Probe(string what, Order order)
        {
            string tog = (order.Announced ? "A" : "") + (order.Warn > 0 ? "W" : order.Warn < 0 ? "w" : "")
                + (order.Mute ? "S" : "") + (order.Harmless ? "H" : "") + (order.Clock ? "C" : "");
            string given = Values(order);
            Say(order.Owner, what + " " + order.Key,
                "level " + (order.Tier > 0 ? order.Tier.ToString() : "run/Normal") + " (" + TierOf(order.Tier) + "), values "
                + (given.Length > 0 ? given : "-") + ", toggles " + (tog.Length > 0 ? tog : "-") + ", duration "
                + (order.Span > 0f ? order.Span.ToString("0.#", CultureInfo.InvariantCulture) + " s" : "until stop"), true);
        }
        private static void Note(string owner, List<string> notes)
        {
            foreach (string text in notes) Say(owner, "Value", text, true);
        }
        /// <summary>
        /// BadOwner and UnknownWeather log as warnings and every other result as info. The result
        /// is passed back, so callers can return Say(...) directly.
        /// </summary>
        private static TfaWeatherResult Say(string owner, TfaWeatherResult result, string why)
        {
            bool info = result != TfaWeatherResult.BadOwner && result != TfaWeatherResult.UnknownWeather;
            Say(owner, result.ToString(), why, info);
            return result;
        }
        private static void Say(string owner, string what, string why, bool info)
        {
            // Owner, what and why together form the dedupe key. An identical refusal repeated
            // every frame is therefore logged at 0 s, then again at 10 s, and so on.
            string key = owner + "|" + what + "|" + why;
            float now = Time.unscaledTime, at;
            if (Logged.TryGetValue(key, out at) && now - at < LogEvery) return;      // one line per cause, not one per retry
            Logged[key] = now;
            string line = Tag + " Mod weather '" + owner + "': " + what + " - " + why + ".";
            if (info) Plugin.Log.LogInfo(line); else Plugin.Log.LogWarning(line);
        }
        /// <summary>
        /// Called from Tick. Logged is swept only when it holds more than 64 entries and then loses
        /// lines older than LogEvery; Windows loses every entry whose Time.time end has passed.
        /// </summary>
        private static void Prune()
        {
            if (Logged.Count > 64)
            {
                float now = Time.unscaledTime;
                List<string> expired = new List<string>();
                foreach (KeyValuePair<string, float> item in Logged)
                    if (now - item.Value >= LogEvery) expired.Add(item.Key);
                foreach (string key in expired) Logged.Remove(key);
            }
            if (Windows.Count > 0)
            {
                float now = Time.time;
                List<string> expired = null;
                foreach (KeyValuePair<string, float> item in Windows)
                    if (item.Value <= now) (expired ?? (expired = new List<string>())).Add(item.Key);
                if (expired != null) foreach (string key in expired) Windows.Remove(key);
            }
        }
        /// <summary>
        /// True when the name currently resolves to an API order through Snap. The early return
        /// skips Snap while no order exists at all.
        /// </summary>
        internal static bool Owns(string key)
        {
            if (key == null) return false;
            if (_now == null && Gone.Count == 0) return false;
            return Snap(key) != null;
        }
        /// <summary>
        /// True when no API order claims the name. Deed, Drained, Gained, Healed and DeedMax use
        /// the same test before passing work to TFA's own harm records.
        /// </summary>
        internal static bool Books(string key) { return Snap(key) == null; }
        /// <summary>
        /// The frame number Fresh last cached; -1 forces a re-read.
        /// </summary>
        private static int _frame = -1;
        private static string _phaseOwner = "";
        private static int _sizeFrame = -1;                  // one measurement per frame
        private static int _ballFrame = -1;
        private static bool _size;
        private static bool _ball;
        /// <summary>
        /// Guards SizePhase and BallPhase against re-entry. While one of them is reading the size
        /// or ball state, a nested call gets the last cached value instead of measuring again.
        /// </summary>
        private static bool _measuring;
        // The clock, the run state and the phase owner, fixed for the frame.
        private static void Fresh()
        {
            // Caching once per frame means every Snap and Alive within a frame sees the same
            // clock, place and phase owner. Reset sets _frame to -1 so the next read refreshes.
            int frame = Time.frameCount;
            if (frame == _frame) return;
            _frame = frame;
            _clock = FinalAscentWeatherCycle.Now();
            _open = Playable();
            _phaseOwner = RoomString(PhaseOwnerKey);
        }
        private static double _clock;                       // cached
        private static bool _open;                          // cached: a run or the airport
        /// <summary>
        /// Order times (Stamp, Ended, _queuedAt, _orphanAt) all use FinalAscentWeatherCycle's clock
        /// rather than Unity time, and Gap and Reached compare against it.
        /// </summary>
        private static double Now
        {                                                    // this frame's clock
            get { Fresh(); return _clock; }
        }
        /// <summary>
        /// The shroomrain phase counts as running while a size mode is wanted and no special size
        /// mode is active. The result is cached per frame.
        /// </summary>
        private static bool SizePhase()
        {
            int frame = Time.frameCount;
            if (frame != _sizeFrame && !_measuring)
            {
                _measuring = true;
                try { _size = FinalAscentSize.Wanted != FinalAscentSize.Mode.None && FinalAscentSize.Special == FinalAscentSize.Mode.None; }
                finally { _measuring = false; }
                _sizeFrame = frame;
            }
            return _size;
        }
        /// <summary>
        /// The cactusrain phase counts as running while ball mode is not over, cached per frame
        /// like SizePhase.
        /// </summary>
        private static bool BallPhase()
        {
            int frame = Time.frameCount;
            if (frame != _ballFrame && !_measuring)
            {
                _measuring = true;
                try { _ball = !FinalAscentBallMode.Over; }
                finally { _measuring = false; }
                _ballFrame = frame;
            }
            return _ball;
        }
        /// <summary>
        /// Only shroomrain and cactusrain have phases; any other key gives false.
        /// </summary>
        private static bool PhaseRuns(string key)
        {
            if (key == Shroom) return SizePhase();
            return key == Cactus && BallPhase();
        }
        // A mod's call lands only at the airport or in a run that is not a daily map.
        private static bool Playable()
        {
            if (FinalAscentPlace.AtAirport()) return true;
            return FinalAscentPlace.InRun() && !FinalAscentDaily.Running;
        }
        /// <summary>
        /// Playable's answer as cached by Fresh for this frame.
        /// </summary>
        internal static bool RunOpen { get { Fresh(); return _open; } }
        internal static bool WarmAll
        {
            // True while this client holds any order. In a room it reads the room's warm flag;
            // outside one it falls back to whether any mod has used the API.
            get
            {
                if (_now != null) return true;
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null) return _used;
                return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(WarmKey, out object raw) && raw is bool warm && warm;
            }
        }
        internal static void MarkUsed() { _used = true; }
        /// <summary>
        /// Returns an empty string when there is no room, no key or a non-string value, so callers
        /// only need a length check.
        /// </summary>
        private static string RoomString(string key)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null) return "";
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object raw) ? (raw as string ?? "") : "";
        }

        /// <summary>
        /// Sets the override Snap checks first; a null key turns it off, and Reset also clears it.
        /// </summary>
        internal static void Setting(string key, bool api, bool old = false) { _settingKey = key; _settingApi = api; _settingOld = old; }
        // An order counts while it runs, during its window after the end, and while its phase runs.
        private static bool Alive(Order order)
        {
            // An order counts in three ways: it is running; it has ended and is still inside
            // WindowOf on the cycle clock; or the room's phase owner names this key and that phase
            // still runs. Example: a storm that ended at clock 100 counts until 190. Ended 0 means
            // no end time, so such a record relies on the phase test alone.
            if (order.Running) return true;
            if (order.Ended > 0d && FinalAscentWeatherCycle.Gap(order.Ended, Now) <= WindowOf(order)) return true;
            return _phaseOwner.Length > 0 && _phaseOwner == order.Key && PhaseRuns(order.Key);
        }
        private static float WindowOf(Order order)                          // a flood keeps its order until its water has drained
        {
            // For floods the window is the larger of 90 and drain + 10. Drain 120 gives 130 s, and
            // drain 30 gives 90 s.
            if (order.Key != "flood") return Window;
            float drain; return Mathf.Max(Window, (order.Numbers.TryGetValue("drain", out drain) ? drain : FinalAscentFlood.DrainSeconds) + LogEvery);
        }
        // The order a name means right now, or none.
        private static Order Snap(string key)
        {
            // The checks run in order. An active Setting for this name wins first. Then, if
            // FinalAscentWeather.DiceHolds reports the name, no order answers. Otherwise Lookup
            // answers with Alive required.
            if (key == null || (_now == null && Gone.Count == 0)) return null;
            if (_settingKey != null && _settingKey == key) return _settingApi ? Lookup(key, any: true, old: _settingOld) : null;
            if (FinalAscentWeather.DiceHolds(key)) return null;
            return Lookup(key, any: false);
        }
        private static Order Lookup(string key, bool any, bool old = false)
        {
            // With old asked, the Gone record answers unless _now holds this name: an ended _now of
            // this name is the order that is ending. Otherwise a Gone record is only returned when
            // _now is not this name, or when _now does not count.
            Gone.TryGetValue(key, out Order elder);
            if (old && elder != null && (_now == null || _now.Key != key)) return elder;
            // A _now of this name that counts beats the Gone record of the same name. Shift leaves
            // such a record when a second order of one name replaces the first.
            if (_now != null && _now.Key == key && (any || Alive(_now))) return _now;
            return elder == null || (!any && !Alive(elder)) ? null : elder;
        }
        /// <summary>
        /// True when TFA currently has the name applied, either as its own weather or as the API
        /// one.
        /// </summary>
        internal static bool Runs(string key) { return !string.IsNullOrEmpty(key) && (FinalAscentWeather.Applied == key || FinalAscentWeather.AppliedApi == key); }
        /// <summary>
        /// Wanted either by a running order or by TFA's dice choice.
        /// </summary>
        internal static bool Wants(string key) { return !string.IsNullOrEmpty(key) && (WantedKey == key || FinalAscentWeather.Chosen == key); }
        /// <summary>
        /// Empty unless an order is running; an ended order still in its window does not count.
        /// </summary>
        internal static string WantedKey { get { return _now != null && _now.Running ? _now.Key : ""; } }
        internal static int WantedSeq { get { return _now != null && _now.Running ? _now.Seq : 0; } }
        /// <summary>
        /// Prefers a _now of that name, then the Gone record, and gives an empty string for
        /// neither. Alive is not checked.
        /// </summary>
        internal static string OwnerOf(string key) { return _now != null && _now.Key == key ? _now.Owner : (Gone.TryGetValue(key, out Order elder) ? elder.Owner : ""); }
        internal static double RunningFor(string key)                    // -1 where the order does not know its start
        {
            // Without an order this uses TFA's own timer. With one it returns seconds since Stamp,
            // never below zero: Stamp 200 at clock 245 gives 45.
            Order order = Snap(key);
            if (order == null) return FinalAscentWeatherCycle.RunningFor();
            if (!(order.Stamp > 0d)) return -1d;
            return System.Math.Max(0d, FinalAscentWeatherCycle.Gap(order.Stamp, Now));
        }
        internal static float SpanOf(string key)                          // the order's own span, or TFA's
        {
            Order order = Snap(key);
            // A span of 0 means the order runs until stopped.
            return order == null ? FinalAscentWeather.Span : order.Span;
        }
        internal static int SeqOf(string key)                             // the order's own number, or TFA's
        {
            Order order = Snap(key);
            return order == null ? FinalAscentWeather.Seq : SeqBase + order.Seq;
        }
        internal static void StopKey(string key, string why)
        {
            // Host only. A running order of this name is ended first; only when there is none is
            // TFA's dice weather of that name stopped. End leaves the order in _now with its end
            // time, so its window still applies.
            if (!Host || string.IsNullOrEmpty(key)) return;
            if (_now != null && _now.Running && _now.Key == key) End(_now, why);
            else if (FinalAscentWeather.Chosen == key)
            {                                                  // TFA's own dice weather, not an API order
                Plugin.Log.LogInfo("[FinalAscent] Weather '" + key + "' ends: " + why + ".");
                FinalAscentWeather.Stop();
            }
        }
        // Another mod holding this weather.
        internal static bool Blocks(string key) { return Holder(key) != null || PhaseHolder(key) != null; }
        internal static string PhaseHolder(string key)
        {
            // Only answers for the two phase weathers. Either key reports whichever phase is
            // API-owned and running, checking shroomrain first, and returns the owner of that
            // order.
            if (key != Shroom && key != Cactus) return null;
            bool size = PhaseIsApi(Shroom) && SizePhase();
            bool ball = PhaseIsApi(Cactus) && BallPhase();
            if (!(size || ball)) return null;
            return OwnerOf(size ? Shroom : Cactus);
        }
        internal static string Holder(string key)
        {
            // Checked in order: the queued order, even before it starts, then a live _now, then
            // any Gone record still alive. The first whose weather conflicts with the name gives
            // the owner.
            if (string.IsNullOrEmpty(key)) return null;
            if (_queued != null && FinalAscentWeatherCatalogue.Conflicts(key, _queued.Key)) return _queued.Owner;
            if (_now != null && Alive(_now) && FinalAscentWeatherCatalogue.Conflicts(key, _now.Key)) return _now.Owner;
            foreach (Order order in Gone.Values)                                               // a just-ended order's window still counts
                if (Alive(order) && FinalAscentWeatherCatalogue.Conflicts(key, order.Key)) return order.Owner;
            return null;
        }
        internal static bool PhaseIsApi(string key)
        {
            // Reads the room's phase owner through Fresh, so a change is seen from the next frame.
            if (_now == null && Gone.Count == 0) return false;                 // no order at all
            Fresh();
            return _phaseOwner.Length > 0 && _phaseOwner == key;
        }
        /// <summary>
        /// Returns the key itself when an order claims it, otherwise an empty string.
        /// </summary>
        internal static string PhaseOwner(string key) { return Owns(key) ? key : ""; }
        /// <summary>
        /// All of these must hold: the order is running, it holds the clock, TFA has applied
        /// exactly this key as the API weather, and a run or the airport is open.
        /// </summary>
        internal static bool HoldsClock { get { Order order = _now; return order != null && order.Running && order.Clock && FinalAscentWeather.AppliedApi == order.Key && RunOpen; } }
        // The level the order shows: its own tier, else the room's.
        internal static ApoLevel Shown(string key) { Order order = Snap(key); return order != null ? TierOf(order.Tier) : FinalAscentApoLevel.Shown; }
        /// <summary>
        /// Tiers 1-5 map onto the ladder and out-of-range tiers are clamped, so a parsed 7 becomes
        /// 5. Tier 0 uses the room's base level, or Normal when the base is unset.
        /// </summary>
        private static ApoLevel TierOf(int tier) { return tier > 0 ? (ApoLevel)Mathf.Clamp(tier, 1, 5) : (FinalAscentApoLevel.Base != default(ApoLevel) ? FinalAscentApoLevel.Base : ApoLevel.Normal); }
        /// <summary>
        /// Level passes the shown level through FinalAscentApoLevel.Rules; Nightmare alone tests
        /// the shown level before that mapping.
        /// </summary>
        internal static ApoLevel Level(string key) { return FinalAscentApoLevel.Rules(Shown(key)); }
        internal static bool Relaxed(string key) { return Level(key) == ApoLevel.Relaxed; }
        internal static bool Extreme(string key) { return Level(key) == ApoLevel.Extreme; }
        internal static bool Impossible(string key) { return Level(key) == ApoLevel.Impossible; }
        internal static bool Nightmare(string key) { return Shown(key) == ApoLevel.Nightmare; }
        /// <summary>
        /// An unset level is never at least anything; otherwise the enum values are compared.
        /// </summary>
        internal static bool AtLeast(string key, ApoLevel level) { ApoLevel now = Level(key); return now != default(ApoLevel) && !(now < level); }
        internal static bool Has(string key, string name)
        {
            // True only when the order itself carries the name, either given by the mod or filled
            // in like a default flood Level; a catalogue default does not count.
            Order order = Snap(key);
            return order != null && name != null && (order.Numbers.ContainsKey(name) || order.Words.ContainsKey(name));
        }
        internal static float F(string key, string name, float normal)
        {
            Order order = Snap(key);
            return order != null && name != null && order.Numbers.TryGetValue(name, out float value) ? value : normal;
        }
        internal static int I(string key, string name, int normal)
        {
            Order order = Snap(key);
            // Uses Math.Round's default rounding to even: 2.5 gives 2 and 3.5 gives 4.
            return order != null && name != null && order.Numbers.TryGetValue(name, out float value) ? (int)System.Math.Round((double)value) : normal;
        }
        internal static bool B(string key, string name, bool normal)
        {
            Order order = Snap(key);
            return order != null && name != null && order.Numbers.TryGetValue(name, out float value) ? value != 0f : normal;   // any nonzero reads as true
        }
        internal static string S(string key, string name, string normal)
        {
            Order order = Snap(key);
            // Reads Words only, so a Choice value; asking for a number by name returns the
            // fallback.
            return order != null && name != null && order.Words.TryGetValue(name, out string value) ? value : normal;
        }
        /// <summary>
        /// False without an order, so TFA's own weather keeps its sound.
        /// </summary>
        internal static bool Muted(string key) { return Snap(key)?.Mute == true; }
        internal static bool Harmless(string key) { return Snap(key)?.Harmless == true; }
        internal static bool Warned(string key, bool normal)
        {
            // An explicit Warn on the order wins. When Warn is 0, a weather whose book entry has
            // no banner gets the caller's default, and one with a banner follows whether the order
            // was announced.
            Order order = Snap(key);
            if (order == null) return normal;
            if (order.Warn != 0) return order.Warn > 0;
            WeatherEntry entry = FinalAscentWeatherBook.Of(key);
            if (entry == null || !entry.Warns) return normal;
            return order.Announced;
        }
        // Seconds left of the 3 s announcement lead.
        internal static float LeadOf(string key)
        {
            // Measured from Stamp, which Commit sets when the order begins: 1.2 s after it gives
            // 1.8. With no Stamp the full 3 s is reported.
            Order order = Snap(key);
            if (order == null || !order.Announced) return 0f;
            double since = order.Stamp > 0d ? FinalAscentWeatherCycle.Gap(order.Stamp, Now) : 0d;
            return Mathf.Max(0f, 3f - (float)since);
        }
        internal static bool UnderWater(Character who) { return who != null && FinalAscentFlood.Covers(who.Center); }
        /// <summary>
        /// Someone under the flood's water is spared other weathers' harm; flood and tsunami still
        /// reach them.
        /// </summary>
        internal static bool Immune(Character who, string key) { return key != "flood" && key != "tsunami" && UnderWater(who); }
        /// <summary>
        /// Any one of three spares the character: the order is harmless, the immersion rule
        /// applies, or the rest pause spares this character.
        /// </summary>
        internal static bool Spares(Character who, string key) { return Harmless(key) || Immune(who, key) || FinalAscentRestPause.Spares(who); }
        internal static bool AddStatus(string key, CharacterAfflictions who, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // Returns false when the character is spared, without touching the afflictions.
            // Otherwise the status is added inside a SourceScope, so harm code reads Source as
            // this key until the using ends.
            if (who == null || Spares(who.character, key)) return false;
            using var source = From(key);
            return who.AddStatus(type, amount, false, true, true, false, false);
        }
        internal static void Inflict(string key, CharacterAfflictions who, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // Same sparing rule as AddStatus. The harm goes through FinalAscentWeatherHarm with
            // Source set to this key.
            if (who == null || Spares(who.character, key)) return;
            using var source = From(key);
            FinalAscentWeatherHarm.Inflict(who, type, amount);
        }
        internal static SourceScope From(string key) { return new SourceScope(key); }
        internal static string Source { get { return _source; } }
        internal static void Mark(string key, float seconds)
        {
            // Bone harm is always marked, with nightmare taken from the shown level. A claim
            // window is only opened when an API order owns the name.
            FinalAscentBoneHarm.Mark(seconds, Nightmare(key));
            if (Owns(key)) Blame(key, seconds);
        }
        internal static void Blame(string key, float seconds)   // a claim window for this weather's harm
        {
            if (string.IsNullOrEmpty(key) || seconds <= 0f) return;
            float end = Time.time + seconds;
            float held;
            // Keeps the later end. A 5 s blame at time 100 sets 105, and a 2 s blame at 101 leaves
            // it at 105.
            if (!Windows.TryGetValue(key, out held) || held < end) Windows[key] = end;
        }
        internal static bool Claims(CharacterAfflictions.STATUSTYPE type)
        {
            // True when a current, harmful order of a fitting weather exists, whether in _now or
            // in Gone, or when any unexpired blame window fits the status type.
            if (Claimed(_now, type)) return true;
            foreach (Order order in Gone.Values) if (Claimed(order, type)) return true;
            if (Windows.Count == 0) return false;
            float now = Time.time;
            foreach (KeyValuePair<string, float> item in Windows)
                if (item.Value > now && FinalAscentWeatherHarm.Fits(item.Key, type)) return true;
            return false;
        }
        private static bool Claimed(Order order, CharacterAfflictions.STATUSTYPE type)
        {
            // Snap(order.Key) == order makes sure the name currently means this very record. An
            // older Gone record shadowed by a newer _now of the same name therefore claims
            // nothing.
            return order != null && !order.Harmless && Snap(order.Key) == order
                && FinalAscentWeatherHarm.Fits(order.Key, type);
        }
        internal static bool ClaimsFaint
        {
            get
            {
                // Like Claims but without the status filter and without blame windows: any current
                // harmful order claims a faint.
                if (_now != null && !_now.Harmless && Snap(_now.Key) == _now) return true;
                foreach (Order order in Gone.Values)
                    if (!order.Harmless && Snap(order.Key) == order) return true;
                return false;
            }
        }
        internal static void Deed(string key, int slot, float many = 1f)
        {
            // For TFA's own weather the deed goes to TFA's harm stats. For an API order, only
            // positive amounts during an active apocalypse reach the badge tracker.
            if (Snap(key) == null) { FinalAscentWeatherHarm.Deed(key, slot, many); return; }
            if (many > 0f && FinalAscentApocalypse.Active) FinalAscentBadgeWeather.Deed(key, slot, many);
        }
        internal static void DeedMax(string key, int slot, float value)
        {
            // This hook and the three below record only when no API order claims the name; with
            // one, nothing is recorded.
            if (Snap(key) == null) FinalAscentWeatherHarm.DeedMax(key, slot, value);
        }
        internal static void Drained(string key, float amount)
        {
            if (Snap(key) == null) FinalAscentWeatherHarm.Drained(key, amount);
        }
        internal static void Gained(string key, float amount)
        {
            if (Snap(key) == null) FinalAscentWeatherHarm.Gained(key, amount);
        }
        internal static void Healed(string key, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (Snap(key) == null) FinalAscentWeatherHarm.Healed(type, amount);
        }
        // 2-24 lowercase letters and digits.
        private static bool GoodOwner(string owner)
        {
            // Example: 'mymod2' passes, while 'MyMod', 'a' and 'my-mod' fail.
            if (owner == null || owner.Length < 2 || owner.Length > 24) return false;
            foreach (char c in owner)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9')) return false;
            return true;
        }
        private static string Closed(bool hostOnly = true)
        {
            if (!FinalAscentPlace.InPlay()) return "no run or airport";
            if (!FinalAscentPlace.AtAirport() && FinalAscentDaily.Running) return "daily map";
            if (hostOnly && (_over || FinalAscentWeatherEncore.Showing)) return "run over";
            return null;
        }
        // The weather start: every refusal is answered with a result and a log line.
        internal static TfaWeatherResult Start(string owner, string key, TfaWeatherParams p)
        {
            // Checks run in this order: owner format; a weather known to the catalogue, the book
            // and TFA's list; place; host; run over.
            if (!GoodOwner(owner)) return Say(owner, TfaWeatherResult.BadOwner,
                "Owner id must be 2-24 lowercase letters or digits");
            if (!FinalAscentWeatherCatalogue.Known(key) || FinalAscentWeatherBook.Of(key) == null || FinalAscentWeather.Find(key) == null)
                return Say(owner, TfaWeatherResult.UnknownWeather, "no weather '" + key + "'");
            // Seen and _used are recorded before the place and host checks, so a follower's call
            // still counts the mod as present when TakeOver later looks for it.
            Seen.Add(owner);
            _used = true;
            string refusal = Closed(hostOnly: false);
            if (refusal != null) return Say(owner, TfaWeatherResult.NotAllowed, refusal + " ('" + key + "')");
            // Returned quietly, without a Say line.
            if (!Host) return TfaWeatherResult.NotHost;
            refusal = Closed();
            if (refusal != null) return Say(owner, TfaWeatherResult.NotAllowed, refusal + " ('" + key + "')");
            TfaWeatherParams given = p ?? new TfaWeatherParams();
            // The same owner asking for the same weather, queued or running, retunes it instead of
            // restarting. Any other owner with a queued or running order gets Busy.
            Order existing = Mine(owner, key);
            if (existing != null) return Update(existing, FinalAscentWeatherBook.Of(key), given);
            string theirs = OtherOwner(owner);
            if (theirs != null) return Say(owner, TfaWeatherResult.Busy, "Owner '" + theirs + "' has the mod weather ('" + key + "')");
            string clash = "", bump = "";
            // With the apocalypse active, a conflicting dice weather gives way, except when both
            // are size weathers. In that case Start refuses, because the dice weather's end brings
            // the size/ball phase.
            if (FinalAscentApocalypse.Active)                      // a running dice weather makes way for the mod's
            {
                if ((key == Shroom || key == Cactus)
                    && (SizePhase() || BallPhase()))
                    return Say(owner, TfaWeatherResult.Busy, "a size or ball phase is running ('" + key + "')");
                // clash is a conflicting chosen or applied dice weather and bump a conflicting
                // pending one; either one triggers GiveWay below.
                clash = Colliding(key, FinalAscentWeather.Chosen) ?? Colliding(key, FinalAscentWeather.Applied) ?? "";
                if (clash.Length > 0 && FinalAscentWeatherCatalogue.BothSize(key, clash)) return Say(owner, TfaWeatherResult.Busy,
                    "dice weather '" + clash + "' is running, its end brings the size/ball phase");
                bump = Colliding(key, FinalAscentWeatherCycle.PendingKey) ?? "";
            }
            else if ((key == Shroom || key == Cactus)
                     && (SizePhase() || BallPhase()))
                return Say(owner, TfaWeatherResult.Busy, "a size or ball phase is running ('" + key + "')");
            List<string> notes = new List<string>();
            // fresh: true lets Build fill in a default flood Level. The span needs the built tier,
            // so it is computed after Build.
            Order order = Build(owner, key, FinalAscentWeatherBook.Of(key), given, notes, fresh: true);
            ApoLevel shown = TierOf(order.Tier);
            order.Span = SpanFor(key, FinalAscentWeatherBook.Of(key), given, shown, order, notes);
            // Only weathers with a banner are announced: the mod's Warn when given, otherwise the
            // book's rule for the shown level.
            bool announced = FinalAscentWeatherBook.Of(key).Warns ? given.Warn ?? FinalAscentWeatherBook.WarnsAt(FinalAscentWeatherBook.Of(key), shown) : false;
            order.Announced = announced;
            Note(owner, notes);
            if (clash.Length > 0 || bump.Length > 0)
            {
                Plugin.Log.LogInfo("[FinalAscent] Mod weather '" + owner + "' takes over: dice weather '"
                    + (clash.Length > 0 ? clash : bump) + "' makes way for '" + key + "'.");
                FinalAscentWeatherCycle.GiveWay(key, clear: !announced);
            }
            // Drops any queued announcement. Only this owner can have one here, since another
            // owner's queue returned Busy above. Example: a mod with storm queued that asks for
            // snow replaces the storm announcement.
            _queued = null;
            if (announced)
            {
                _queued = order;                               // 3 s of banner first, then the weather itself
                // Frame commits the order once the cycle clock reaches this time and the rest
                // pause is off.
                _queuedAt = Now + 3d;
                FinalAscentWeather.AnnounceApi(FinalAscentWeatherBook.Of(key));
                Probe("announces", order);
                return TfaWeatherResult.Started;
            }
            Commit(order);
            return TfaWeatherResult.Started;
        }
        private static string Colliding(string key, string dice)     // the running dice weather a mod would overlay
        {
            if (string.IsNullOrEmpty(dice) || !FinalAscentWeatherCatalogue.Conflicts(key, dice)) return null;
            return dice;
        }
        private static Order Mine(string owner, string key)
        {
            // A queued order is matched before the running one. A running match must still be
            // Running, so an ended order in its window is started anew rather than retuned.
            if (_queued != null && _queued.Owner == owner && _queued.Key == key) return _queued;
            return _now != null && _now.Running && _now.Owner == owner && _now.Key == key ? _now : null;
        }
        private static string OtherOwner(string owner)
        {
            if (_queued != null && _queued.Owner != owner) return _queued.Owner;
            return _now != null && _now.Running && _now.Owner != owner ? _now.Owner : null;
        }
        private static Order Build(string owner, string key, WeatherEntry entry, TfaWeatherParams p, List<string> notes, bool fresh = false)
        {
            // Asked, AskedSeconds and AskedWarn keep the raw request, so Update can tell when
            // start-only requests change.
            Order order = new Order { Owner = owner, Key = key, Asked = true, AskedSeconds = p.Seconds, AskedWarn = p.Warn };
            if (p.Tier != null)
            {
                // Example: Tier 9 becomes 5 with a note, and Tier 0 becomes 1.
                int tier = Mathf.Clamp(p.Tier.Value, 1, 5);
                if (tier != p.Tier.Value) notes.Add(string.Format("Tier {0} clamped to {1}", p.Tier.Value, tier));
                order.Tier = tier;
            }
            if (p.Warn != null)
            {
                // 'watch' accepts Warn = true despite having no banner. Any other bannerless
                // weather notes and ignores it, while Warn = false is always stored.
                if (p.Warn.Value && !entry.Warns && key != "watch")
                    notes.Add("Warn = true ignored ('" + key + "' has no banner)");
                else order.Warn = p.Warn.Value ? 1 : -1;
            }
            if (!p.Sound)
            {
                if (FinalAscentWeatherCatalogue.HasSound(key)) order.Mute = true;
                else notes.Add("Sound = false ignored ('" + key + "')");
            }
            if (!p.Harm)
            {
                if (FinalAscentWeatherCatalogue.HasHarm(key)) order.Harmless = true;
                else notes.Add("Harm = false ignored ('" + key + "': use " + (key == Cactus ? "balls = 0" : "pack = 0") + " instead)");
            }
            if (p.Values != null) foreach (KeyValuePair<string, object> value in p.Values) Put(order, value.Key, value.Value, notes);
            // Only at a fresh start, and only when neither Level nor a Values entry gave the
            // level. AutoLevel lets Update keep this filled-in level across retunes.
            if (fresh && key == "flood")
            {
                if (p.Level == null && !order.Numbers.ContainsKey("Level"))
                {
                    float? placed = FinalAscentFlood.DefaultLevel();
                    if (placed != null)
                    {
                        Put(order, "Level", placed.Value, notes);
                        order.AutoLevel = true;
                    }
                }
            }
            // An explicit Level overrides a Values entry of the same name, because it is put
            // afterwards.
            if (p.Level != null)
            {
                if (key == "flood") Put(order, "Level", p.Level.Value, notes);
                else notes.Add("Level ignored ('" + key + "')");
            }
            // Under the NightUnlessSnow rule the clock is only held when it is not day. Every rule
            // also needs the book's HoldsClock for the current place.
            order.Clock = FinalAscentWeatherBook.HoldsClock(key, FinalAscentPlace.Current()) && (entry.Clock != ClockRule.NightUnlessSnow || !FinalAscentPlace.IsDay());
            return order;
        }
        private static void Put(Order order, string name, object raw, List<string> notes)   // one Values entry on a weather
        {
            // Each refusal below adds a note and leaves the value unset, so the weather keeps its
            // own default.
            WeatherValue value = FinalAscentWeatherCatalogue.Find(order.Key, name);
            if (value == null) { notes.Add("'" + name + "' does not exist for '" + order.Key + "'"); return; }
            if (value.Kind == WeatherValueKind.Choice)
            {
                // Choices are trimmed and lowercased before comparing: ' Left ' matches 'left'.
                string word = (raw as string)?.Trim().ToLowerInvariant();
                if (word == null || Array.IndexOf(value.Choices, word) < 0)
                {
                    notes.Add("'" + name + "' needs " + string.Join("/", value.Choices));
                    return;
                }
                order.Words[value.Name] = word;
                return;
            }
            if (value.Kind == WeatherValueKind.Bool)
            {
                // Bool values need a real bool; 1 or "true" are refused.
                if (!(raw is bool flag)) { notes.Add("'" + name + "' needs true/false"); return; }
                order.Numbers[value.Name] = flag ? 1f : 0f;
                return;
            }
            // NaN and infinities are treated as not numbers.
            if (!Numeric(raw, out double number) || double.IsNaN(number) || double.IsInfinity(number))
            {
                notes.Add("'" + name + "' needs a number");
                return;
            }
            // Only the note is written here; the stored number is whatever
            // FinalAscentWeatherCatalogue.Clean returns.
            if (value.Kind == WeatherValueKind.Int && Math.Abs(number - Math.Round(number)) > 0.0001)
                notes.Add("'" + name + "' rounded to a whole number");
            float stored = FinalAscentWeatherCatalogue.Clean(value, (float)number, out bool clamped);
            if (clamped) notes.Add("'" + name + "' " + number.ToString(CultureInfo.InvariantCulture) + " clamped to " + FinalAscentWeatherCatalogue.Number(stored));
            order.Numbers[value.Name] = stored;
        }
        private static bool Numeric(object raw, out double number)
        {
            // Accepts only the boxed types listed. Numeric strings and types such as uint, ulong,
            // sbyte and ushort are refused.
            switch (raw)
            {
                case float value: number = value; return true;
                case double value: number = value; return true;
                case int value: number = value; return true;
                case long value: number = value; return true;
                case short value: number = value; return true;
                case byte value: number = value; return true;
                case decimal value: number = (double)value; return true;
                default: number = 0; return false;
            }
        }
        private static float SpanFor(string key, WeatherEntry entry, TfaWeatherParams p, ApoLevel shown, Order order, List<string> notes)
        {
            // Example: Seconds 120 gives WithLead(key, 120). Seconds 5000 is cut to 3600 before
            // WithLead and noted. Seconds -1 or NaN is noted, and the span is rolled between the
            // book's least and most for the shown level.
            float span;
            if (p.Seconds != null && !float.IsNaN(p.Seconds.Value) && p.Seconds.Value >= 0f)
                span = FinalAscentWeatherBook.WithLead(key, Mathf.Min(p.Seconds.Value, MostSeconds));
            else
            {
                if (p.Seconds != null) notes.Add("Seconds invalid - using TFA's duration");
                FinalAscentWeatherBook.SpanAt(entry, shown, out float least, out float most);
                span = FinalAscentWeatherBook.WithLead(key, UnityEngine.Random.Range(least, most));
                // A floorlava hold lengthens a rolled span by hold - 10, so hold 40 adds 30. A
                // span from given Seconds is not adjusted.
                if (key == "floorlava" && order.Numbers.TryGetValue("hold", out float hold))
                    span += hold - LogEvery;
            }
            if (p.Seconds != null && p.Seconds.Value > MostSeconds)
                notes.Add(string.Format("Seconds clamped to {0:0}", MostSeconds));
            // The final clamp also bounds whatever WithLead added.
            return Mathf.Clamp(span, 0f, MostSeconds);
        }
        // A start for a weather that already runs from the same mod retunes it in place;
        // values that only apply at the start need a stop and a new start.
        private static TfaWeatherResult Update(Order had, WeatherEntry entry, TfaWeatherParams p)
        {
            List<string> notes = new List<string>();
            // fresh: false means no default flood Level is filled in here, so a previous auto
            // level is carried over below.
            Order built = Build(had.Owner, had.Key, entry, p, notes, fresh: false);
            // A flood level filled in by default is kept unless the retune names one.
            const string calmed = "Level";
            if (had.AutoLevel && !built.Numbers.ContainsKey(calmed) && had.Numbers.TryGetValue(calmed, out float carry)) built.Numbers[calmed] = carry;
            else if (built.Numbers.ContainsKey(calmed)) had.AutoLevel = false;
            // changed covers what a retune may alter: tier, mute, harm and live values. ended
            // covers start-only values and a different Seconds or Warn request.
            bool changed = had.Tier != built.Tier || had.Mute != built.Mute || had.Harmless != built.Harmless
                || !Same(had, built, starting: false);
            bool ended = !Same(had, built, starting: true)
                || (had.Asked && (had.AskedSeconds != built.AskedSeconds || had.AskedWarn != built.AskedWarn));
            Note(had.Owner, notes);
            // Example: a retune changing both the tier and Seconds applies the tier, logs that
            // start values were ignored, and returns Updated.
            if (changed && ended) Say(had.Owner, "Value", "'" + had.Key + "': start values ignored - stop and start", info: true);
            if (!changed) return ended ? Say(had.Owner, TfaWeatherResult.Unchanged, "'" + had.Key + "': only start values changed - stop and start") : TfaWeatherResult.Unchanged;
            had.Tier = built.Tier;
            had.Mute = built.Mute;
            had.Harmless = built.Harmless;
            Adopt(had, built, starting: false);
            // Only the running order is written, re-aimed and announced to listeners. A queued
            // order is changed silently and commits with the new values.
            if (had == _now) { _dirty = true; Direct(had); RaiseRetuned(had.Key); }
            Probe("retunes", had);
            return TfaWeatherResult.Updated;
        }
        private static bool Same(Order a, Order b, bool starting)
        {
            // Compares only the values whose When matches starting. A value present on one side
            // and missing on the other counts as a difference.
            foreach (WeatherValue value in FinalAscentWeatherCatalogue.Of(a.Key))
            {
                if ((value.When == WeatherValueWhen.Start) != starting) continue;
                bool has = a.Numbers.TryGetValue(value.Name, out float left);
                bool other = b.Numbers.TryGetValue(value.Name, out float right);
                if (has != other || (has && left != right)) return false;
                has = a.Words.TryGetValue(value.Name, out string leftWord);
                other = b.Words.TryGetValue(value.Name, out string rightWord);
                if (has != other || (has && leftWord != rightWord)) return false;
            }
            return true;
        }
        private static void Adopt(Order into, Order from, bool starting)
        {
            foreach (WeatherValue value in FinalAscentWeatherCatalogue.Of(into.Key))
            {
                // Each matching value is removed first, so one that the new request leaves out
                // falls back to its default.
                if ((value.When == WeatherValueWhen.Start) != starting) continue;
                into.Numbers.Remove(value.Name);
                into.Words.Remove(value.Name);
                if (from.Numbers.TryGetValue(value.Name, out float number)) into.Numbers[value.Name] = number;
                if (from.Words.TryGetValue(value.Name, out string word)) into.Words[value.Name] = word;
            }
        }
        private static void Direct(Order order)
        {
            // Only storm, snow and sand take a direction; any value other than 'left' sets the
            // other side.
            if (order.Running && (order.Key == "storm" || order.Key == "snow" || order.Key == "sand")
                && order.Words.TryGetValue("direction", out string direction))
                FinalAscentWeather.SetDirection(direction == "left");
        }
        // Extra room-property fields written together with the next order.
        private static Hashtable _stopWith;
        /// <summary>
        /// When these are set, Commit writes at once so they go out in the same SetCustomProperties
        /// call as the new order. Write always clears them.
        /// </summary>
        internal static void StopWith(Hashtable fields) { _stopWith = fields; }
        // Host only: commits what Start decided.
        private static void Commit(Order order)
        {
            int top = Parse(RoomString(OrderKey))?.Seq ?? 0;       // a new host continues its room's count
            // Example: a room string with Seq 7 and a local _seq of 5 gives order 8.
            _seq = Math.Max(_seq, top) + 1;
            order.Seq = _seq;
            // Stamp and every later end check use the cycle clock.
            order.Stamp = Now;
            order.Running = true;
            // Shift runs before Direct and ApplyApi, so _now already names the new order when they
            // read it.
            Shift(order);
            _dirty = true;
            _orphanAt = -1d;
            Direct(order);
            if (_stopWith != null) Write();            // the stop and the start share one packet
            Probe("starts", order);
            FinalAscentWeather.ApplyApi();
        }
        // The previous order keeps its record in Gone for its window.
        private static void Shift(Order order)
        {
            // A running previous order is ended at this clock time; one already ended keeps its
            // end. Either way it replaces any Gone record of the same name.
            if (_now != null)
            {
                if (_now.Running) { _now.Running = false; _now.Ended = Now; }
                Gone[_now.Key] = _now;
            }
            _now = order;
            // The record just moved in ended this instant, so it is inside its window and survives
            // this prune.
            PruneGone();
        }
        private static void PruneGone()
        {
            if (Gone.Count == 0) return;
            List<string> dead = null;
            foreach (KeyValuePair<string, Order> item in Gone)
                if (!Alive(item.Value) && item.Key != FinalAscentWeather.AppliedApi)
                    (dead ?? (dead = new List<string>())).Add(item.Key);
            if (dead != null) foreach (string key in dead) Gone.Remove(key);
        }
        private static void End(Order order, string why)
        {
            // _now is not cleared: the order stays there with Ended set, so Alive keeps it for its
            // window, and _dirty sends the E state to followers.
            if (order == null || !order.Running) return;
            order.Running = false;
            order.Ended = Now;
            _dirty = true;
            Plugin.Log.LogInfo("[FinalAscent] Mod weather '" + order.Owner + "': '" + order.Key + "' ends (" + why + ").");
            FinalAscentWeather.ApplyApi();
        }
        internal static TfaWeatherResult Stop(string owner)
        {
            // Cancels this owner's announcement and ends its running order; another owner's order
            // is left alone. Unlike Start, it is not gated by place or run state.
            if (!GoodOwner(owner)) return Say(owner, TfaWeatherResult.BadOwner, "Owner id must be 2-24 lowercase letters or digits");
            Seen.Add(owner);
            if (!Host) return TfaWeatherResult.NotHost;                          // only the host ends an order
            bool any = false;
            if (_queued != null && _queued.Owner == owner)                      // still announcing: cancel it
            {
                Plugin.Log.LogInfo("[FinalAscent] Mod weather '" + owner + "': announcement '" + _queued.Key + "' cancelled.");
                _queued = null;
                any = true;
            }
            if (_now != null && _now.Running && _now.Owner == owner) { End(_now, "Stop"); any = true; }
            return any ? TfaWeatherResult.Stopped : TfaWeatherResult.NothingToStop;
        }
        /// <summary>
        /// True on the host while a running order will end on its own, by span or orphan deadline,
        /// and the run was not won.
        /// </summary>
        internal static bool Finishing { get { return Host && !_won && _now != null && _now.Running && (_now.Span > 0f || _orphanAt > 0d); } }
        // --- the host's clock ----------------------------------------------------
        internal static void Frame()
        {
            if (!Host) return;
            // The queued order is committed once its 3 s are up; if the place has closed by then
            // it is dropped. A pending write is then flushed at most every WriteEvery seconds.
            if (_queued != null && !FinalAscentRestPause.Paused && FinalAscentWeatherCycle.Reached(Now, _queuedAt))
            {
                Order begins = _queued;
                _queued = null;
                if (Closed() == null) Commit(begins);
            }
            if (_dirty && Time.unscaledTime - _wroteAt >= WriteEvery) Write();
        }
        private static void Write()
        {
            // State is cleared before the room check, so outside a room the change is dropped
            // rather than retried.
            _dirty = false;
            _wroteAt = Time.unscaledTime;
            Hashtable stopping = _stopWith;
            _stopWith = null;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            // An empty string is sent when there is no order; Sync reads that as the end of the
            // order.
            Hashtable fields = new Hashtable { { OrderKey, _now != null ? Pack(_now) : "" } }, bundled = fields;
            if (stopping != null) foreach (System.Collections.DictionaryEntry kept in stopping) bundled[kept.Key] = kept.Value;
            if (_now != null && _now.Running && (_now.Key == "storm" || _now.Key == "snow" || _now.Key == "sand") && _now.Words.TryGetValue("direction", out string direction))
            {
                bool left = direction == "left";
                // The direction goes out as a bool next to the order, and TFA is told locally as
                // well.
                bundled["APOWD"] = left;
                FinalAscentWeather.NoteDirection(left);
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(bundled);
        }
        internal static void Tick()
        {
            // Runs on every client; followers only record their role.
            PruneGone();
            if (!Host)
            {
                _role = 2;
                return;
            }
            if (_role != 1)
            {
                // A switch from follower to host means the previous host left, so TakeOver adopts
                // the room's order. A first tick as host from role 0 does not take over.
                bool handedOff = _role == 2;
                _role = 1;
                if (handedOff) TakeOver();
            }
            Order firm = _now;
            if (firm != null && firm.Running && !_won)
            {
                // Example: Stamp 100 and Span 60 end once the cycle clock reaches 160. Span 0
                // never ends by time.
                if (firm.Span > 0f && FinalAscentWeatherCycle.Reached(Now, firm.Stamp + firm.Span)) End(firm, "duration elapsed");
                else if (_orphanAt > 0d && FinalAscentWeatherCycle.Reached(Now, _orphanAt))
                {
                    _orphanAt = -1d;
                    // The orphan deadline ends the order only if its mod still has not called
                    // Start or Stop on this client.
                    if (!Seen.Contains(firm.Owner)) End(firm, "host without mod '" + firm.Owner + "'");
                }
            }
            // Retried every 5 unscaled seconds until the room's warm flag reads true.
            if (_used && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && !WarmAll && Time.unscaledTime - _warmAt > 5f)
            {
                _warmAt = Time.unscaledTime;
                Room room = PhotonNetwork.CurrentRoom;
                room.SetCustomProperties(new Hashtable { { WarmKey, true } });
            }
            Prune();
        }
        private static void TakeOver()
        {
            // An order different from the local one goes through Shift, so the old one keeps its
            // window; the same order is replaced by the room's copy. _seq is raised so the next
            // Commit continues above it.
            Order firm = Parse(RoomString(OrderKey));
            if (firm == null) return;
            if (_now == null || _now.Seq != firm.Seq || _now.Owner != firm.Owner || _now.Key != firm.Key) Shift(firm);
            else _now = firm;
            _seq = Math.Max(_seq, firm.Seq);
            Plugin.Log.LogInfo("[FinalAscent] Mod weather taken over from the previous host: '" + firm.Owner + "' '" + firm.Key + "' (" + (firm.Running ? "running" : "tail") + ").");
            if (firm.Running && !Seen.Contains(firm.Owner))
            {
                _orphanAt = Now + OrphanGrace;         // give the mod a moment to show up before its weather ends
                Plugin.Log.LogInfo(string.Format("{0} Host without mod '{1}' - '{2}' ends in {3:0} s.", Tag, firm.Owner, firm.Key, OrphanGrace));
            }
        }
        // --- the followers' ---------------------------------------------------
        internal static void Sync()
        {
            if (Host) return;
            _role = 2;
            string raw = RoomString(OrderKey);
            // Sync costs one string compare while the room string is unchanged.
            if (raw == _parsed) return;
            _parsed = raw;
            Order firm = Parse(raw);
            if (firm == null)
            {
                // An empty string ends the local order at this client's clock. A non-empty string
                // that fails to parse changes nothing, though _parsed still remembers it.
                if (raw.Length == 0 && _now != null && _now.Running) { _now.Running = false; _now.Ended = Now; }
                return;
            }
            // The same seq, owner and key mean the same order rewritten, and it is replaced whole.
            // Retuned fires only if the order still runs and something a retune may change did
            // change; an arriving end just replaces it with Running false.
            if (_now != null && _now.Seq == firm.Seq && _now.Owner == firm.Owner && _now.Key == firm.Key)
            {
                bool retuned = firm.Running && (_now.Tier != firm.Tier || _now.Mute != firm.Mute || _now.Harmless != firm.Harmless
                    || !Same(_now, firm, starting: false));
                _now = firm;
                if (retuned) RaiseRetuned(firm.Key);
                return;
            }
            // A new order: the previous one moves to Gone with its window.
            Shift(firm);
        }
        // --- run over ------------------------------------------------------------
        internal static void RunEnded(bool won)
        {
            // _over and _won are set on every client. On the host any queued order is dropped; a
            // lost run also ends the running order, while a won run leaves it running and Tick
            // stops ending it by time.
            _over = true;
            _won = won;
            if (!Host) return;
            _queued = null;
            if (!won && _now != null && _now.Running) End(_now, "run lost");
        }
        // --- world load ----------------------------------------------------------
        internal static void Reset(string why)
        {
            // Local state is cleared on every client, but only the host clears the room keys. had
            // only decides whether to log.
            bool had = _now != null || Gone.Count > 0 || _queued != null;
            _now = null;
            Gone.Clear();
            _stopWith = null;
            _queued = null;
            _parsed = null;
            _dirty = false;
            _warmAt = -10f;
            _orphanAt = -1d;
            _over = false;
            _won = false;
            _role = 0;
            _settingKey = null;
            _source = null;
            FinalAscentClockJump.Forget();
            Windows.Clear();
            _frame = -1;                               // next read re-measures
            _sizeFrame = -1;
            _ballFrame = -1;
            if (Host && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom?.CustomProperties != null)
            {
                // One packet clears every mod key, so the next run starts with no order.
                Hashtable cleared = new Hashtable();
                // Only keys actually present are nulled; in Photon, setting a custom property to
                // null removes it.
                foreach (string key in new[] { OrderKey, WarnKey, WarmKey, PhaseOwnerKey, "APOVO", "APOAVS" })
                    if (PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(key)) cleared[key] = null;
                if (cleared.Count > 0) PhotonNetwork.CurrentRoom.SetCustomProperties(cleared);
            }
            if (had) Plugin.Log.LogInfo("[FinalAscent] Mod weather reset (" + why + ").");
        }
        // --- wire format ----------------------------------------------------------
        // "1|owner|key|R/E|seq|stamp|span|ended|toggles|tier|k=v,...": one room key.
        private static string Pack(Order order)
        {
            StringBuilder toggles = new StringBuilder();
            if (order.Announced) toggles.Append('A');
            if (order.Warn > 0) toggles.Append('W');
            if (order.Warn < 0) toggles.Append('w');
            if (order.Mute) toggles.Append('S');
            if (order.Harmless) toggles.Append('H');
            if (order.Clock) toggles.Append('C');
            StringBuilder text = new StringBuilder();
            // Always eleven fields with the values last, and Parse rejects fewer. A running, muted
            // storm from 'mymod', order 3, started at 12.5, never ended, tier 0 and direction left
            // packs as 1|mymod|storm|R|3|12.5|<span>|0|S|0|direction=left.
            text.Append("1|").Append(order.Owner).Append('|').Append(order.Key).Append('|')
                .Append(order.Running ? 'R' : 'E').Append('|')
                .Append(order.Seq.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(order.Stamp.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
                .Append(FinalAscentWeatherCatalogue.Number(order.Span)).Append('|')
                .Append(order.Ended.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
                .Append(toggles).Append('|')
                .Append(order.Tier.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Values(order));
            return text.ToString();
        }
        // From the catalogue, so a new value rides the next sync by being there.
        private static string Values(Order order)
        {
            // Walks the catalogue's list rather than the order's dictionaries, so the output order
            // is stable and names the catalogue does not list are left out. Probe uses the same
            // text.
            StringBuilder text = new StringBuilder();
            foreach (WeatherValue value in FinalAscentWeatherCatalogue.Of(order.Key))
            {
                string raw = null;
                if (order.Numbers.TryGetValue(value.Name, out float number)) raw = FinalAscentWeatherCatalogue.Number(number);
                else if (order.Words.TryGetValue(value.Name, out string word)) raw = word;
                if (raw == null) continue;
                if (text.Length > 0) text.Append(',');
                text.Append(value.Name).Append('=').Append(raw);
            }
            return text.ToString();
        }
        private static Order Parse(string raw)
        {
            // Returns null for an empty or short string, a version other than 1, an unknown
            // weather, or any bad number in fields 4-7 or 9. A bad value pair is skipped instead.
            // The owner is not re-checked, and Asked stays false.
            if (string.IsNullOrEmpty(raw)) return null;
            string[] split = raw.Split('|');
            if (split.Length < 11 || split[0] != "1" || !FinalAscentWeatherCatalogue.Known(split[2])) return null;
            Order order = new Order { Owner = split[1], Key = split[2], Running = split[3] == "R" };
            NumberStyles styles = NumberStyles.Float;
            CultureInfo info = CultureInfo.InvariantCulture;
            if (!int.TryParse(split[4], NumberStyles.Integer, info, out order.Seq)
                || !double.TryParse(split[5], styles, info, out order.Stamp)
                || !float.TryParse(split[6], styles, info, out order.Span)
                || !double.TryParse(split[7], styles, info, out order.Ended)
                || !int.TryParse(split[9], NumberStyles.Integer, info, out order.Tier)) return null;
            string tog = split[8];
            order.Announced = tog.IndexOf('A') >= 0;
            order.Warn = tog.IndexOf('W') >= 0 ? 1 : tog.IndexOf('w') >= 0 ? -1 : 0;
            order.Mute = tog.IndexOf('S') >= 0;
            order.Harmless = tog.IndexOf('H') >= 0;
            order.Clock = tog.IndexOf('C') >= 0;
            if (split[10].Length == 0) return order;
            foreach (string pair in split[10].Split(','))
            {
                int equal = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped.
                if (equal <= 0) continue;
                WeatherValue value = FinalAscentWeatherCatalogue.Find(order.Key, pair.Substring(0, equal));
                string text = pair.Substring(equal + 1);
                if (value == null) continue;
                // Choice values are stored as the text given; other kinds are parsed as floats,
                // and one that fails to parse is skipped.
                if (value.Kind == WeatherValueKind.Choice)
                    order.Words[value.Name] = text;
                else if (float.TryParse(text, styles, info, out float number))
                    order.Numbers[value.Name] = number;
            }
            return order;
        }
    }
}
