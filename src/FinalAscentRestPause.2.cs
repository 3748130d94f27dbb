/*
 * Decides on the host whether enough living players stand in the registered rest areas to pause
 * the climb, and shares that decision and a pausable weather clock with the other clients through
 * three room custom properties. Tick counts players every quarter second and flips the decision
 * only after a changed answer has settled. Publish then steps the held total and the hold start
 * and writes them to the room. Clients read these back through Room and RoomClock, each cached
 * once per frame, and WeatherClock turns a raw clock reading into one that stands while a hold is
 * open. FinalAscentRestGrill and three Harmony patches keep campfires inside rest areas from
 * changing the resting flag or the fake-mountain shader global.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Rest areas: while at least half of the living players stand in one, fog, rising fields, hunger and weather wait.
    /// </summary>
    internal static class FinalAscentRestPause
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Room property keys: RoomKey carries int 1 while the pause is on and is removed
        /// otherwise, HeldKey carries the held total, and SinceKey carries the raw time the open
        /// hold began, removed while no hold is open.
        /// </summary>
        internal const string RoomKey = "FArp";
        internal const string HeldKey = "FArh";
        internal const string SinceKey = "FArt";
        /// <summary>
        /// Seconds between two census checks on the host.
        /// </summary>
        private const float Checking = 0.25f;
        /// <summary>
        /// Seconds a changed census answer must stay unchanged before the decision follows it.
        /// </summary>
        private const float Settle = 0.75f;

        /// <summary>
        /// Kept in registration order; AreaAt returns the first match, so where areas overlap the
        /// earliest registered one wins.
        /// </summary>
        private static readonly List<FinalAscentRestArea> Areas = new List<FinalAscentRestArea>();
        /// <summary>
        /// Areas where a counted player stood while paused; cleared by Reset and Forget, and
        /// reported through Stops and UsedCount.
        /// </summary>
        private static readonly HashSet<FinalAscentRestArea> Used = new HashSet<FinalAscentRestArea>();
        /// <summary>
        /// Per-frame cache for Shelters keyed by character instance ID, emptied on the first call
        /// of a new frame.
        /// </summary>
        private static readonly Dictionary<int, bool> ShelterNow = new Dictionary<int, bool>();

        /// <summary>
        /// Time.time before which NoteUse does not scan again.
        /// </summary>
        private static float _useDue;
        private static FinalAscentRestDriver _driver;
        /// <summary>
        /// The host's settled decision, which Paused reports on the host and Publish writes to the
        /// room.
        /// </summary>
        private static bool _decided;
        /// <summary>
        /// The latest census answer; _candidateSince is when it last changed, and _due is the time
        /// of the next census.
        /// </summary>
        private static bool _candidate;
        private static float _candidateSince;
        private static float _due;
        /// <summary>
        /// Whether this client was host at the previous Tick; a change triggers Adopt.
        /// </summary>
        private static bool _wasHost;
        /// <summary>
        /// Cached result of Room and the frame it was read in.
        /// </summary>
        private static bool _room;
        private static int _roomFrame = -1;
        /// <summary>
        /// This client's own held total and hold start; a negative _since means no hold is open.
        /// </summary>
        private static double _held;
        private static double _since = -1;
        /// <summary>
        /// Whether this master's own totals are authoritative; ClearClock clears it for clients and
        /// after a rebuild, and Publish and Adopt set it.
        /// </summary>
        private static bool _ownClock;
        private static int _clockFrame = -1;
        /// <summary>
        /// The room's published totals as read by RoomClock, refreshed once per _clockFrame.
        /// </summary>
        private static double _roomHeld;
        private static double _roomSince = -1;
        /// <summary>
        /// Paused cache; setting _pausedFrame to -1 forces a fresh answer within the same frame.
        /// </summary>
        private static int _pausedFrame = -1;
        private static bool _pausedNow;
        // Recorded at rest-on, so the rest-off log can say how long the weather clock stood.
        private static double _heldAtOn;
        /// <summary>
        /// Set by the first exception from Finishing; from then on no weather counts as finishing.
        /// </summary>
        private static bool _finishBroken;
        private static int _shelterFrame = -1;

        /// <summary>The pause holds once at least half of the living players are inside; nobody alive never pauses.</summary>
        internal static bool Decide(int living, int inside)
        {
            // With 3 living, 2 inside gives 4 >= 3 and pauses, while 1 inside gives 2 < 3 and does
            // not; zero inside never pauses, even with zero living.
            return living > 0 && inside > 0 && inside * 2 >= living;
        }

        /// <summary>A point inside an upright cylinder: within the radius horizontally and within the band below and above the centre.</summary>
        internal static bool Inside(Vector3 centre, float radius, float below, float above, Vector3 at)
        {
            float dx = at.x - centre.x;
            float dz = at.z - centre.z;
            float dy = at.y - centre.y;
            // Compares squared horizontal distances, so no square root is needed; all edges are
            // inclusive.
            return dx * dx + dz * dz <= radius * radius && dy >= -below && dy <= above;
        }

        /// <summary>The fewest players inside that pause for this many living.</summary>
        internal static int Needed(int living)
        {
            // Rounds half up: 1 gives 1, 3 gives 2, 4 gives 2. This matches Decide's inside * 2 >=
            // living, which SelfTest checks for 1 to 8.
            return (living + 1) / 2;
        }

        /// <summary>The weather clock: the raw clock less the held total, standing at the hold's start while a hold is open.</summary>
        internal static double Frozen(double raw, double held, double since)
        {
            // While open, the raw reading is ignored: with held 10 and a hold opened at raw 200,
            // raw 250 still yields 190.
            if (since >= 0)
            {
                return since - held;
            }
            return raw - held;
        }

        /// <summary>The held total once an open hold is closed at this raw time.</summary>
        internal static double Closed(double held, double since, double raw)
        {
            if (since >= 0)
            {
                // A negative gap adds nothing, so the held total never shrinks. With held 10,
                // since 200 and raw 260 the total becomes 70, and Frozen(260, 70, -1) is 190, the
                // value the open hold stood at, so the clock does not jump.
                return held + Math.Max(0, FinalAscentWeatherCycle.Gap(since, raw));
            }
            return held;
        }

        /// <summary>Opens a hold when resting with no weather finishing, and closes an open one otherwise.</summary>
        internal static void Step(bool rest, bool finishing, double raw, ref double held, ref double since)
        {
            // While a weather finishes during rest nothing opens; a later call opens the hold once
            // it has ended.
            bool hold = rest && !finishing;
            if (hold && since < 0)
            {
                since = raw;
                // Returning here keeps repeated calls during an open hold from moving its start.
                return;
            }
            // With no hold open and none wanted, nothing changes.
            if (!hold && since >= 0)
            {
                held = Closed(held, since, raw);
                since = -1;
            }
        }

        /// <summary>
        /// Runs the clock and finish tests, then checks that Needed and Decide agree, the Decide
        /// table and the cylinder test, reporting each result as check(name, passed, detail).
        /// </summary>
        internal static void SelfTest(Action<string, bool, string> check)
        {
            ClockSelfTest(check);
            FinishSelfTest(check);
            // For each n, Needed(n) must pause and one fewer must not.
            bool least = true;
            for (int count = 1; count <= 8; count++)
            {
                least &= Decide(count, Needed(count)) && !Decide(count, Needed(count) - 1);
            }
            check("rest hud: Needed(n) is the least that pauses (n 1..8)", least, null);
            check("rest pause: half of the living inside pauses (1/1, 1/2, 2/4, 2/3), less does not (0/1, 1/3, 1/4), nobody alive never",
                Decide(1, 1) && Decide(2, 1) && Decide(4, 2) && Decide(3, 2)
                && !Decide(1, 0) && !Decide(3, 1) && !Decide(4, 1) && !Decide(0, 0) && !Decide(0, 1), null);
            // Radius 12, 3 below, 9 above: the first point sits 11.9 out and 8.9 up, inside. (9,
            // 0, 9) is about 12.73 out, and -3.1 and 9.1 lie just outside the band.
            Vector3 centre = new Vector3(10f, 500f, -20f);
            check("rest area: cylinder radius and height band",
                Inside(centre, 12f, 3f, 9f, centre + new Vector3(11.9f, 8.9f, 0f))
                && !Inside(centre, 12f, 3f, 9f, centre + new Vector3(9f, 0f, 9f))
                && !Inside(centre, 12f, 3f, 9f, centre + new Vector3(0f, -3.1f, 0f))
                && !Inside(centre, 12f, 3f, 9f, centre + new Vector3(0f, 9.1f, 0f)), null);
        }

        private static void ClockSelfTest(Action<string, bool, string> check)
        {
            // In this test the raw clock wraps at this value, and start sits 2.296 below it.
            double wrap = 4294967.296;
            double start = 4294965.0;
            double heldBefore = 12.5;
            // standing is start - 12.5; while since equals start, any raw reading gives the same
            // value, even one past the wrap.
            double standing = Frozen(start, heldBefore, start);
            bool still = Frozen(start + 5, heldBefore, start) == standing
                && Frozen(start + 500 - wrap, heldBefore, start) == standing
                && Frozen(4294960.0, heldBefore, -1) == 4294960.0 - heldBefore;

            double afterWrap = 3.0;
            // Closing just after the wrap adds afterWrap + wrap - start, which is 5.296, and the
            // clock continues from standing.
            double closedTotal = Closed(heldBefore, start, afterWrap);
            bool joined = Math.Abs(FinalAscentWeatherCycle.Gap(standing, Frozen(afterWrap, closedTotal, -1))) < 1e-6
                && Math.Abs(closedTotal - heldBefore - (afterWrap + wrap - start)) < 1e-6
                && Closed(heldBefore, -1, afterWrap) == heldBefore;

            // Sixteen steps of 7 s cross the wrap, with holds from step 3 to 6 and from step 9 to
            // 12 of 21 s each. held therefore ends at 42 and the clock moves 112 - 42 = 70, never
            // backwards.
            double held = 0;
            double since = -1;
            double raw = 4294900.0;
            double first = Frozen(raw, held, since);
            double last = first;
            bool forward = true;
            for (int step = 1; step <= 16; step++)
            {
                raw += 7;
                if (raw >= wrap)
                {
                    raw -= wrap;
                }
                if (step == 3 || step == 9)
                {
                    since = raw;
                }
                else if (step == 6 || step == 12)
                {
                    held = Closed(held, since, raw);
                    since = -1;
                }
                double clock = Frozen(raw, held, since);
                forward &= FinalAscentWeatherCycle.Gap(last, clock) >= -1e-6;
                last = clock;
            }
            bool total = Math.Abs(FinalAscentWeatherCycle.Gap(first, last) - 70) < 1e-6 && Math.Abs(held - 42) < 1e-6;

            check("rest clock: raw - held without a hold, an open hold stands (+5 and +500 alike), closing is continuous, never backwards across open/close and the wrap",
                still && joined && forward && total,
                string.Format(CultureInfo.InvariantCulture, "still {0} joined {1} forward {2} total {3} held {4:0.###}", still, joined, forward, total, held));
        }

        private static void FinishSelfTest(Action<string, bool, string> check)
        {
            // Simulates one-second steps: a weather runs until the clock reaches 160, the next
            // starts 50 clock seconds later, and players rest from raw 130 to 399.
            double held = 0;
            double since = -1;
            bool running = true;
            double nextStart = double.MaxValue;
            double ended = -1;
            double started = -1;
            bool calm = true;
            for (double raw = 100; raw <= 600 && started < 0; raw++)
            {
                bool resting = raw >= 130 && raw < 400;
                // The clock is read before Step, so the step that opens or closes a hold still
                // sees the old totals.
                double clock = Frozen(raw, held, since);
                if (running && clock >= 160)
                {
                    running = false;
                    ended = raw;
                    nextStart = clock + 50;
                }
                else if (!running && clock >= nextStart)
                {
                    started = raw;
                    calm &= !resting;
                }
                // Running at raw 130 blocks the hold. It opens at raw 160 when the weather ends,
                // stands at 160 until raw 400 closes it with 240 held, and the clock then reaches
                // 210 at raw 450, after the rest.
                Step(resting, running, raw, ref held, ref since);
            }

            double openHeld = 0;
            double openSince = -1;
            // An open Step at 10 records 10; a finishing-only step and an idle step leave a plain
            // clock untouched.
            Step(true, false, 10, ref openHeld, ref openSince);
            double plainHeld = 0;
            double plainSince = -1;
            Step(false, true, 5, ref plainHeld, ref plainSince);
            Step(false, false, 9, ref plainHeld, ref plainSince);
            bool plain = openSince == 10 && plainHeld == 0 && plainSince < 0;

            check("rest clock: a running weather ends on its own duration during the rest, nothing new starts while resting, the wait goes on after it; no rest, no hold",
                ended == 160 && started == 450 && calm && Math.Abs(held - 240) < 1e-6 && plain,
                string.Format(CultureInfo.InvariantCulture, "ended {0:0} started {1:0} held {2:0.###} calm {3} plain {4}", ended, started, held, calm, plain));
        }

        /// <summary>
        /// Also forgets the areas and the campfire cache. Passing ClientMode keeps a client-mode
        /// rebuild from wiping the room's clock or owning it.
        /// </summary>
        internal static void Reset()
        {
            Areas.Clear();
            Used.Clear();
            _decided = false;
            _candidate = false;
            ClearClock(FinalAscentDelivery.ClientMode);
            FinalAscentRestGrill.Reset();
        }

        /// <summary>
        /// Keeps the registered areas and clears the clock as not rebuilt.
        /// </summary>
        internal static void Leave()
        {
            _decided = false;
            _candidate = false;
            ClearClock(false);
        }

        /// <summary>Clears the clock and, where this client owns it, the room's pause flag, held total and hold start.</summary>
        private static void ClearClock(bool rebuilt)
        {
            _held = 0;
            _since = -1;
            _pausedFrame = -1;
            _clockFrame = -1;
            // Only a host that did not just rebuild may reset the wire.
            bool owns = (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) && !rebuilt;
            // With _ownClock false, WeatherClock and Holding read the room's totals even on the
            // master.
            _ownClock = owns;
            Hashtable room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            // Writes only when one of the keys is present, so an empty room sees no property
            // update.
            if (owns && room != null && (room.ContainsKey(RoomKey) || room.ContainsKey(HeldKey) || room.ContainsKey(SinceKey)))
            {
                // A null value removes the property from the Photon room.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, null }, { HeldKey, null }, { SinceKey, null } });
            }
        }

        internal static int UsedCount => Used.Count;

        /// <summary>
        /// One stop per live area, with height in meters rounded to a whole number; the list is
        /// sorted ascending, and null is returned in place of an empty list.
        /// </summary>
        internal static List<FinalAscentApoRun.RestStop> Stops()
        {
            List<FinalAscentApoRun.RestStop> list = new List<FinalAscentApoRun.RestStop>(Areas.Count);
            foreach (FinalAscentRestArea area in Areas)
            {
                if (area != null)
                {
                    list.Add(new FinalAscentApoRun.RestStop
                    {
                        at = area.Place,
                        used = Used.Contains(area),
                        height = Math.Round(area.transform.position.y * CharacterStats.unitsToMeters)
                    });
                }
            }
            list.Sort((FinalAscentApoRun.RestStop a, FinalAscentApoRun.RestStop b) => a.height.CompareTo(b.height));
            return list.Count > 0 ? list : null;
        }

        private static void NoteUse()
        {
            // Stops once every area is marked, when the scoreboard is not listed, and at most
            // every half second.
            if (Used.Count >= Areas.Count || Time.time < _useDue || !FinalAscentScoreboard.Listed)
            {
                return;
            }
            // The timer is set before the Paused check, so calls while unpaused also wait out the
            // half second.
            _useDue = Time.time + 0.5f;
            if (!Paused)
            {
                return;
            }
            foreach (Character hiker in Character.AllCharacters)
            {
                // Uses the same filter as Census, so only players who count toward the pause mark
                // an area.
                if (hiker == null || hiker.data == null || hiker.data.dead || hiker.isBot || hiker.isZombie || hiker.isScoutmaster)
                {
                    continue;
                }
                Vector3 at = hiker.Center;
                foreach (FinalAscentRestArea area in Areas)
                {
                    // A player standing where areas overlap marks each of them.
                    if (area != null && !Used.Contains(area) && area.Holds(at))
                    {
                        Used.Add(area);
                    }
                }
            }
        }

        internal static void Register(FinalAscentRestArea area)
        {
            // Null is ignored; registering the same area twice lists it twice.
            if (area == null)
            {
                return;
            }
            Areas.Add(area);
            // Created once, on the first registration, and kept in _driver.
            if (_driver == null)
            {
                _driver = new UnityEngine.GameObject("FA_RestPause").AddComponent<FinalAscentRestDriver>();
            }
        }

        /// <summary>
        /// Clears use and decision state for a new run but keeps Areas; _due = 0 lets the next Tick
        /// count players at once.
        /// </summary>
        internal static void Forget()
        {
            Used.Clear();
            _decided = false;
            _candidate = false;
            _candidateSince = 0;
            _due = 0;
            // Basis for Tick's host-change detection.
            _wasHost = (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) && !FinalAscentDelivery.ClientMode;
            _roomFrame = -1;
            ClearClock(FinalAscentDelivery.ClientMode);
            if (Areas.Count > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Rest stops: {Areas.Count} area(s) - {Describe()}. Fog, rising fields, hunger and weather " +
                    "pause while at least half of the living players stand in one.");
            }
        }

        /// <summary>
        /// One log entry per live area: label, position rounded to whole units and radius, joined
        /// by "; ".
        /// </summary>
        private static string Describe()
        {
            List<string> parts = new List<string>();
            foreach (FinalAscentRestArea area in Areas)
            {
                if (area != null)
                {
                    Vector3 p = area.transform.position;
                    parts.Add(string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0}, {2:0}, {3:0}) r {4:0}", area.Label, p.x, p.y, p.z, area.Radius));
                }
            }
            return string.Join("; ", parts);
        }

        internal static bool Paused
        {
            get
            {
                // False whenever no area is registered, FinalAscent is inactive or the chain build
                // is off.
                if (Areas.Count == 0)
                {
                    return false;
                }
                if (_pausedFrame == Time.frameCount)
                {
                    return _pausedNow;
                }
                _pausedFrame = Time.frameCount;
                // The conditional binds looser than ||, so offline or on the master it reports
                // _decided, and elsewhere it reports the room flag.
                _pausedNow = FinalAscent.Active && FinalAscentBuilder.ChainBuild && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ? _decided : Room());
                return _pausedNow;
            }
        }

        /// <summary>The weather's raw-clock reading: frozen from the moment the rest pause holds.</summary>
        internal static double WeatherClock(double raw)
        {
            // Offline, or on a master that owns its totals, the own clock is used; any other
            // client, including a master that has cleared ownership, follows the room.
            if (!PhotonNetwork.InRoom || (PhotonNetwork.IsMasterClient && _ownClock))
            {
                return Frozen(raw, _held, _since);
            }
            RoomClock();
            return Frozen(raw, _roomHeld, _roomSince);
        }

        /// <summary>Whether the weather clock stands this very frame.</summary>
        internal static bool Holding
        {
            get
            {
                if (!PhotonNetwork.InRoom || (PhotonNetwork.IsMasterClient && _ownClock))
                {
                    return _since >= 0;
                }
                RoomClock();
                return _roomSince >= 0;
            }
        }

        /// <summary>Reads the held total and hold start the room publishes. Refreshed once a frame.</summary>
        private static void RoomClock()
        {
            if (_clockFrame == Time.frameCount)
            {
                return;
            }
            _clockFrame = Time.frameCount;
            // Defaults are restored every frame, so removed keys read as no hold and a zero held
            // total.
            _roomHeld = 0;
            _roomSince = -1;
            Hashtable room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            if (room == null)
            {
                return;
            }
            // Only non-negative doubles are accepted; any other value keeps the default.
            if (room.TryGetValue(HeldKey, out object held) && held is double total && total >= 0)
            {
                _roomHeld = total;
            }
            if (room.TryGetValue(SinceKey, out object since) && since is double raw && raw >= 0)
            {
                _roomSince = raw;
            }
        }

        /// <summary>The rest area this point stands in.</summary>
        internal static FinalAscentRestArea AreaAt(Vector3 at)
        {
            // The first match in registration order; null when the point is in no area.
            foreach (FinalAscentRestArea area in Areas)
            {
                if (area != null && area.Holds(at))
                {
                    return area;
                }
            }
            return null;
        }

        internal static bool Any => Areas.Count > 0;

        /// <summary>Every registered rest area.</summary>
        internal static IReadOnlyList<FinalAscentRestArea> All => Areas;

        /// <summary>Whether this living player stands in a rest area; worked out once per frame.</summary>
        internal static bool Shelters(Character who)
        {
            // These cases return false without touching the per-frame cache.
            if (Areas.Count == 0 || who == null || who.data == null || who.data.dead || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild)
            {
                return false;
            }
            if (_shelterFrame != Time.frameCount)
            {
                _shelterFrame = Time.frameCount;
                ShelterNow.Clear();
            }
            // Keyed by instance ID, so a character queried several times in one frame costs one
            // AreaAt.
            int who0 = who.GetInstanceID();
            if (!ShelterNow.TryGetValue(who0, out bool now))
            {
                now = AreaAt(who.Center) != null;
                ShelterNow[who0] = now;
            }
            return now;
        }

        /// <summary>True while the weather is frozen or this player shelters in a rest area.</summary>
        internal static bool Spares(Character who)
        {
            return Paused || Shelters(who);
        }

        /// <summary>
        /// True only for int 1, the value Publish writes; an absent key or any other type reads as
        /// false. Cached once per frame.
        /// </summary>
        private static bool Room()
        {
            if (_roomFrame == Time.frameCount)
            {
                return _room;
            }
            _roomFrame = Time.frameCount;
            _room = PhotonNetwork.InRoom
                && PhotonNetwork.CurrentRoom?.CustomProperties is Hashtable props
                && props.TryGetValue(RoomKey, out object value)
                && value is int v
                && v == 1;
            return _room;
        }

        internal static void Tick()
        {
            if (Areas.Count == 0)
            {
                return;
            }
            // NoteUse runs on every client, before the host check.
            NoteUse();
            // Only the host decides.
            bool host = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            // A new host in a room takes the room flag as both decision and candidate, so the
            // pause does not wait out Settle; a client that loses host gets false. Adopt then
            // takes over or drops the clock.
            if (host != _wasHost)
            {
                _wasHost = host;
                _decided = host && PhotonNetwork.InRoom && Room();
                _candidate = _decided;
                _candidateSince = Time.time;
                _pausedFrame = -1;
                Adopt(host);
            }
            if (!host)
            {
                return;
            }
            float now = Time.time;
            if (now < _due)
            {
                return;
            }
            _due = now + Checking;
            bool wanted = false; int living = 0; int inside = 0;
            // When inactive, wanted stays false, and a pause that is on is released after Settle.
            if (FinalAscent.Active && FinalAscentBuilder.ChainBuild)
            {
                Census(out living, out inside);
                wanted = Decide(living, inside);
            }
            // Any change restarts the settle timer, so a flicker shorter than Settle never flips
            // the decision.
            if (wanted != _candidate)
            {
                _candidate = wanted;
                _candidateSince = now;
            }
            // Example: the census turns true at 10.0; checks at 10.25 and 10.5 leave it, and the
            // first check at 10.75 or later flips it.
            if (_candidate != _decided && now - _candidateSince >= Settle)
            {
                _decided = _candidate;
                _pausedFrame = -1;
                if (_decided)
                {
                    // Kept so the OFF log can report how long this pause held the clock.
                    _heldAtOn = _held;
                }
                // Turning on opens a hold only when no weather is finishing; turning off closes
                // the hold and adds its length to _held.
                Publish(FinalAscentWeatherCycle.Raw());
                Plugin.Log.LogInfo($"{Tag} Rest pause {(_decided ? "ON" : "OFF")}: {inside} of {living} living player(s) in a rest area"
                    + (!_decided ? string.Format(CultureInfo.InvariantCulture, " - everything goes on, the weather clock stood {0:0} s.", _held - _heldAtOn) : _since >= 0
                        ? " - fog, rising fields, hunger and weather hold."
                        : " - fog, rising fields and hunger hold; the running weather ends first, then the weather clock stands."));
                if (_decided)
                {
                    // Zombies are released only when the pause turns on.
                    Plugin.Log.LogInfo($"{Tag} Rest pause ON: {Slay()} living mushroom zombie(s) die.");
                }
            }
            else
            {
                // Inside a settled pause a timed weather that ends or starts stands or frees the clock.
                bool hold = HoldWanted();
                // Inside a pause, a weather that ended opens the hold and one still finishing
                // closes it; nothing happens while the pause is off.
                if (_decided && hold != _since >= 0)
                {
                    Publish(FinalAscentWeatherCycle.Raw());
                    Plugin.Log.LogInfo($"{Tag} Rest pause: " + (hold
                        ? "the running weather has ended - the weather clock stands."
                        : "a timed weather runs - the weather clock runs until it ends."));
                }
            }
        }

        /// <summary>Whether the weather clock should stand: the rest pause is on and no running weather is finishing its own duration.</summary>
        private static bool HoldWanted()
        {
            return _decided && !Finishing();
        }

        /// <summary>
        /// Either weather source finishing counts. After the first exception it always answers
        /// false, so the hold opens as soon as the pause does.
        /// </summary>
        private static bool Finishing()
        {
            if (_finishBroken)
            {
                return false;
            }
            try
            {
                return FinalAscentWeatherCycle.Finishing || FinalAscentWeatherApi.Finishing;
            }
            catch (Exception e)
            {
                _finishBroken = true;
                Plugin.Log.LogWarning($"{Tag} Rest pause: running weather unknown, the clock stands at once: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Collects the live zombies first and changes them afterwards, so AllCharacters is not
        /// enumerated while their state changes. An exception stops the loop, and the count covers
        /// those already handled.
        /// </summary>
        private static int Slay()
        {
            int count = 0;
            try
            {
                List<Character> dying = new List<Character>();
                foreach (Character zombie in Character.AllCharacters)
                {
                    MushroomZombie mind = zombie != null && zombie.isZombie ? zombie.GetComponent<MushroomZombie>() : null;
                    if (mind != null && mind.currentState != MushroomZombie.State.Dead)
                    {
                        dying.Add(zombie);
                    }
                }
                foreach (Character zombie in dying)
                {
                    MushroomZombie mind = zombie.GetComponent<MushroomZombie>();
                    PhotonView view = mind.photonView;
                    // Zombies owned here or without a view are set directly; the others get the
                    // state through an RPC to all.
                    if (view == null || view.IsMine)
                    {
                        mind.currentState = MushroomZombie.State.Dead;
                    }
                    else
                    {
                        view.RPC("RPC_SyncState", RpcTarget.All, new object[] { (int)MushroomZombie.State.Dead, false, 10f, true });
                    }
                    if (zombie.data != null)
                    {
                        zombie.data.SetSkeleton(true);
                    }
                    count++;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Rest pause: zombies could not all be released: {e.Message}");
            }
            return count;
        }

        /// <summary>
        /// Living excludes the dead, bots, zombies and the scoutmaster; inside counts those whose
        /// Center lies in any area.
        /// </summary>
        internal static void Census(out int living, out int inside)
        {
            living = 0;
            inside = 0;
            foreach (Character hiker in Character.AllCharacters)
            {
                if (hiker == null || hiker.data == null || hiker.data.dead || hiker.isBot || hiker.isZombie || hiker.isScoutmaster)
                {
                    continue;
                }
                living++;
                if (AreaAt(hiker.Center) != null)
                {
                    inside++;
                }
            }
        }

        private static void Publish(double raw)
        {
            // The own totals first, then the room's copy of them.
            Step(_decided, _decided && Finishing(), raw, ref _held, ref _since);
            // Marks this master's totals as authoritative for WeatherClock and Holding.
            _ownClock = true;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            // RoomKey and SinceKey are removed through null when off; HeldKey is written every
            // time.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                { RoomKey, _decided ? (object)1 : null },
                { SinceKey, _since >= 0 ? (object)_since : null },
                { HeldKey, _held }
            });
        }

        /// <summary>A new master adopts the weather clock the room publishes and republishes it where the hold it wants differs; a client stops owning a clock.</summary>
        private static void Adopt(bool host)
        {
            if (!host)
            {
                // A former host stops owning and follows the room from now on.
                _ownClock = false;
                return;
            }
            // Resetting the frame forces a fresh read now, so the new master continues the clock
            // from the values the room last published.
            _clockFrame = -1;
            RoomClock();
            _held = _roomHeld;
            _since = _roomSince;
            // The OFF log then counts the held time from the adoption on.
            _heldAtOn = _held;
            _ownClock = true;
            // Republishes only when the hold it wants differs from the one the room shows.
            if (HoldWanted() != _since >= 0)
            {
                Publish(FinalAscentWeatherCycle.Raw());
            }
        }

        /// <summary>Holds a rising field for this frame: a started field gives back its travel; an unbegun one, on the master in its own segment, its wait.</summary>
        internal static void Hold(LavaRising field)
        {
            float dt = Time.deltaTime;
            // A started field loses this frame's delta from its travel time.
            if (field.started && !field.ended)
            {
                field.timeTraveled -= dt;
                return;
            }
            // An unbegun field waits only on the master, only when it is not water and only while
            // in its required segment; the wait must exceed dt, so it never goes negative.
            if (!field.started && PhotonNetwork.IsMasterClient && field.risingFieldType != LavaRising.RisingFieldType.Water && field.secondsWaitedToStart > dt
                && Singleton<MapHandler>.Instance != null && Singleton<MapHandler>.Instance.GetCurrentSegment() == field.requiredSegment)
            {
                field.secondsWaitedToStart -= dt;
            }
        }
    }

    /// <summary>Keeps the campfires inside rest areas apart from the resting flag and the fake-mountain shader global the game sets when a fire is lit or put out.</summary>
    internal static class FinalAscentRestGrill
    {
        /// <summary>
        /// Name of the shader global the game changes when a fire is lit.
        /// </summary>
        private const string FakeMountain = "FakeMountainEnabled";
        /// <summary>
        /// Whether each campfire, keyed by instance ID, is part of a rest area; emptied by
        /// FinalAscentRestPause.Reset.
        /// </summary>
        private static readonly Dictionary<int, bool> Known = new Dictionary<int, bool>();
        /// <summary>
        /// Set by the first exception in any guard; from then on every guard method does nothing.
        /// </summary>
        private static bool _broken;

        internal static void Reset() { Known.Clear(); }

        /// <summary>Whether this campfire stands in a rest area; each fire is tested once.</summary>
        internal static bool Is(Campfire fire)
        {
            // No registered area means no rest fire, and the answer is not cached.
            if (fire == null || !FinalAscentRestPause.Any)
            {
                return false;
            }
            int ins = fire.GetInstanceID();
            if (!Known.TryGetValue(ins, out bool rest))
            {
                rest = FinalAscentGrow.IsRestPart(fire.transform);
                Known[ins] = rest;
            }
            return rest;
        }

        /// <summary>The resting flag before the game touches it for a rest fire: 1 or 0, -1 where the fire is not a rest fire.</summary>
        internal static int SaveFlag(Campfire fire)
        {
            if (_broken)
            {
                return -1;
            }
            try
            {
                // -1 tells the postfix to leave the flag alone, also when no OrbFogHandler exists.
                OrbFogHandler orbs = Is(fire) ? Singleton<OrbFogHandler>.Instance : null;
                return orbs != null ? (orbs.PlayersAreResting ? 1 : 0) : -1;
            }
            catch (Exception e)
            {
                Break(e);
                return -1;
            }
        }

        /// <summary>Puts the saved resting flag back. -1 leaves it alone.</summary>
        internal static void RestoreFlag(int saved)
        {
            if (saved < 0 || _broken)
            {
                return;
            }
            try
            {
                OrbFogHandler orbs = Singleton<OrbFogHandler>.Instance;
                if (orbs != null)
                {
                    orbs.PlayersAreResting = saved == 1;
                }
            }
            catch (Exception e)
            {
                Break(e);
            }
        }

        /// <summary>The global "FakeMountainEnabled" before a rest fire is lit; NaN where the fire is not a rest fire.</summary>
        internal static float SaveMountain(Campfire fire)
        {
            if (_broken)
            {
                return float.NaN;
            }
            try
            {
                // NaN marks a fire that is not a rest fire, so the postfix leaves the global
                // alone.
                return Is(fire) ? Shader.GetGlobalFloat(FakeMountain) : float.NaN;
            }
            catch (Exception e)
            {
                Break(e);
                return float.NaN;
            }
        }

        /// <summary>Puts the saved global back; NaN leaves it alone.</summary>
        internal static void RestoreMountain(float saved)
        {
            if (!float.IsNaN(saved) && !_broken)
            {
                Shader.SetGlobalFloat(FakeMountain, saved);
            }
        }

        /// <summary>Takes the forced lighting off a campfire in a rest area.</summary>
        internal static void Unforce(Campfire fire)
        {
            if (_broken || fire == null || !FinalAscentRestPause.Any)
            {
                return;
            }
            try
            {
                // Tests with IsRestPart directly, not the cache in Is.
                if (FinalAscentGrow.IsRestPart(fire.transform))
                {
                    fire.forceLit = false;
                }
            }
            catch (Exception e)
            {
                Break(e);
            }
        }

        /// <summary>Keeps an unlit campfire in a rest area cold and quiet.</summary>
        internal static void Hush(Campfire fire)
        {
            if (_broken || fire == null || !FinalAscentRestPause.Any || fire.Lit)
            {
                return;
            }
            try
            {
                if (FinalAscentGrow.IsRestPart(fire.transform))
                {
                    Chill(fire);
                }
            }
            catch (Exception e)
            {
                Break(e);
            }
        }

        /// <summary>Puts a campfire back to unlit in place, without the network.</summary>
        internal static void Cold(Campfire fire)
        {
            // Chills whatever fire it is given, with no rest-area test.
            if (_broken)
            {
                return;
            }
            try
            {
                Chill(fire);
            }
            catch (Exception e)
            {
                Break(e);
            }
        }

        private static void Chill(Campfire fire)
        {
            // Switches the lit and unlit objects back. enableWhenLit is skipped when it is the
            // fire's own object, since deactivating it would switch off the campfire itself.
            fire.forceLit = false;
            fire.state = Campfire.FireState.Unlit;
            if (fire.enableWhenLit != null && fire.enableWhenLit != fire.gameObject)
            {
                fire.enableWhenLit.SetActive(false);
            }
            if (fire.disableWhenLit != null)
            {
                fire.disableWhenLit.SetActive(true);
            }
            // Every particle system a campfire has: stopped, cleared and kept from playing on awake.
            foreach (ParticleSystem ps in new ParticleSystem[] { fire.smokeParticlesOff, fire.smokeParticlesLit, fire.fireParticles })
            {
                if (ps == null)
                {
                    continue;
                }
                var main = ps.main;
                // Keeps a reactivated object from starting the particles again.
                main.playOnAwake = false;
                // Clears particles already alive, children included.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>Lights an unlit rest fire for everyone. A client that has just arrived leaves the lighting to the master and reports it as done.</summary>
        internal static bool LightAlone(Campfire fire)
        {
            if (_broken)
            {
                return false;
            }
            try
            {
                // Only an unlit rest fire is lit; for any other fire false is returned.
                if (!Is(fire) || fire.state != Campfire.FireState.Unlit || fire.Lit)
                {
                    return false;
                }
                // A client that has just arrived sends nothing but answers true.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && FinalAscentCatchUp.JustArrived)
                {
                    return true;
                }
                PhotonView view = fire.GetComponent<PhotonView>();
                if (view == null)
                {
                    return false;
                }
                // Lights the fire on every client through the game's own RPC.
                view.RPC("Light_Rpc", RpcTarget.All, new object[] { false, 0f });
                return true;
            }
            catch (Exception e)
            {
                Break(e);
                return false;
            }
        }

        /// <summary>Keeps the flame of a lit rest fire playing.</summary>
        internal static void Flame(Campfire fire)
        {
            if (_broken)
            {
                return;
            }
            try
            {
                // Only a lit rest fire's flame is restarted, and only when it is not already
                // playing.
                ParticleSystem flame = Is(fire) && fire.Lit ? fire.fireParticles : null;
                if (flame != null && !flame.isPlaying)
                {
                    flame.Play(true);
                }
            }
            catch (Exception e)
            {
                Break(e);
            }
        }

        /// <summary>True for a rest fire that is no longer unlit.</summary>
        internal static bool Refuse(Campfire fire)
        {
            if (_broken)
            {
                return false;
            }
            try
            {
                return Is(fire) && fire.state != Campfire.FireState.Unlit;
            }
            catch (Exception e)
            {
                Break(e);
                return false;
            }
        }

        /// <summary>On the master: sends a late joiner Extinguish_Rpc for every lit campfire in the rest areas; returns how many were sent.</summary>
        internal static int CatchUp(Photon.Realtime.Player to)
        {
            // Only the master sends, and only to a given player.
            if (_broken || to == null || !PhotonNetwork.IsMasterClient)
            {
                return 0;
            }
            int vouched = 0;
            try
            {
                foreach (FinalAscentRestArea area in FinalAscentRestPause.All)
                {
                    if (area == null)
                    {
                        continue;
                    }
                    // Includes inactive children, so fires under disabled objects are covered too.
                    foreach (Campfire fire in area.GetComponentsInChildren<Campfire>(true))
                    {
                        PhotonView view = fire != null && fire.state == Campfire.FireState.Lit ? fire.GetComponent<PhotonView>() : null;
                        if (view != null)
                        {
                            view.RPC("Extinguish_Rpc", to);
                            vouched++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After an exception the count of messages already sent is returned.
                Break(e);
            }
            return vouched;
        }

        private static void Break(Exception ex)
        {
            // Only the first failure is logged.
            if (!_broken)
            {
                _broken = true;
                Plugin.Log.LogWarning($"[FinalAscent] Rest grill guard failed and stays off: {ex.Message}");
            }
        }
    }

    /// <summary>Keeps the resting flag as it was around ApplyCampfireProtection for a rest fire.</summary>
    [HarmonyPatch(typeof(global::Campfire), "ApplyCampfireProtection")]
    internal static class FinalAscentRestGrillProtection
    {
        /// <summary>
        /// Harmony passes __state from this Prefix to the Postfix of the same call; -1 makes the
        /// Postfix do nothing.
        /// </summary>
        private static void Prefix(Campfire __instance, out int __state)
        {
            __state = FinalAscentRestGrill.SaveFlag(__instance);
        }

        private static void Postfix(int __state)
        {
            FinalAscentRestGrill.RestoreFlag(__state);
        }
    }

    /// <summary>Keeps the resting flag as it was around Extinguish_Rpc for a rest fire.</summary>
    [HarmonyPatch(typeof(global::Campfire), "Extinguish_Rpc")]
    internal static class FinalAscentRestGrillOut
    {
        /// <summary>
        /// Same save and restore around Extinguish_Rpc; a non-rest fire yields -1 and is left
        /// alone.
        /// </summary>
        private static void Prefix(Campfire __instance, out int __state)
        {
            __state = FinalAscentRestGrill.SaveFlag(__instance);
        }

        private static void Postfix(int __state)
        {
            FinalAscentRestGrill.RestoreFlag(__state);
        }
    }

    /// <summary>Keeps the fake-mountain global as it was around Light_Rpc for a rest fire, and its flame playing.</summary>
    [HarmonyPatch(typeof(global::Campfire), "Light_Rpc")]
    internal static class FinalAscentRestGrillLit
    {
        /// <summary>
        /// NaN, for a fire that is not a rest fire, makes the Postfix leave the global untouched.
        /// </summary>
        private static void Prefix(Campfire __instance, out float __state)
        {
            __state = FinalAscentRestGrill.SaveMountain(__instance);
        }

        private static void Postfix(Campfire __instance, float __state)
        {
            // The global is put back first, then the flame is kept playing.
            FinalAscentRestGrill.RestoreMountain(__state);
            FinalAscentRestGrill.Flame(__instance);
        }
    }
}
