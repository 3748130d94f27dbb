using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The final forecast's built rest stops. The rule is 70 %: once at least that share of the
    // living players stand in a rest area, the fog, the rising fields and the weather clock hold,
    // and the living mushroom zombies die. The host owns the decision and publishes it in the
    // room properties, so every client holds the same way. Only on the finished run.
    internal static class FinalAscentRestPause
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Room property names shared by every client: the pause flag, the held total and the start
        /// of the open hold.
        /// </summary>
        internal const string RoomKey = "FArp";
        internal const string HeldKey = "FArh";
        internal const string SinceKey = "FArt";
        /// <summary>
        /// Seconds between the host's census checks.
        /// </summary>
        private const float Checking = 0.25f;
        private const float Settle = 0.75f;     // the count stays changed this long before the hold follows - no flicker at the border
        private static float _useDue;           // the next time the used stops are scanned

        // Each area is a cylinder.
        private static readonly List<FinalAscentRestArea> Areas = new List<FinalAscentRestArea>();
        // The stops players have stood on while the pause held.
        private static readonly HashSet<FinalAscentRestArea> Used = new HashSet<FinalAscentRestArea>();
        private static FinalAscentRestDriver _driver;

        private static bool _decided;              // the master's last decision
        /// <summary>
        /// The latest census result. It becomes _decided only after staying unchanged for Settle
        /// seconds.
        /// </summary>
        private static bool _candidate;
        private static float _candidateSince;
        private static float _due;
        private static bool _wasHost;
        /// <summary>
        /// The frame caches use -1 to mean stale. Setting a frame to -1 forces the next read to
        /// recompute.
        /// </summary>
        private static int _roomFrame = -1;
        private static bool _room;
        // The time the weather clock has stood still during earlier holds.
        private static double _held;
        private static double _since = -1d;        // raw time the current hold started, < 0 when none
        private static bool _ownClock;             // the current host owns a clock of its own; a new host reads the room's
        private static int _clockFrame = -1;
        private static double _roomHeld;
        private static double _roomSince = -1d;
        private static int _pausedFrame = -1;
        private static bool _pausedNow;
        private static double _heldAtOn;            // the clock when the rest began
        private static bool _finishBroken;         // the finish check failed once - keep it simple after that

        // The rule: this share of living players inside a stop pauses everything on it.
        internal const int SharePercent = 70;

        // The decision behind the pause (SelfTest checks it): at least SharePercent of the
        // living inside a rest area, and at least one.
        internal static bool Decide(int living, int inside)
        {
            // Integer arithmetic, so there is no float rounding at the border. 3 of 4 gives 300 >=
            // 280 and pauses; 2 of 3 gives 200 < 210 and does not. Nobody living, or nobody
            // inside, never pauses.
            return living > 0 && inside > 0 && inside * 100 >= living * SharePercent;
        }

        // Whether a point lies in a cylinder: within the radius, and between `below` metres
        // under and `above` metres over the centre.
        internal static bool Inside(Vector3 centre, float radius, float below, float above, Vector3 at)
        {
            float dx = at.x - centre.x, dz = at.z - centre.z;
            float dy = at.y - centre.y;
            // Both ends are inclusive: exactly on the radius or on a band edge counts as inside.
            // (9, 0, 9) from the centre is about 12.73 out, so it misses a radius of 12.
            return dx * dx + dz * dz <= radius * radius && dy >= -below && dy <= above;
        }

        // The least head count at which Decide pauses.
        internal static int Needed(int living)
        {
            // Ceiling of living * 70 / 100, the least head count Decide accepts. With 4 living,
            // (280 + 99) / 100 = 3; with 10 living, 799 / 100 = 7.
            return (living * SharePercent + 99) / 100;
        }

        // The weather clock as seen through the holds: it stands at the start of an open hold,
        // otherwise it runs minus everything held before.
        internal static double Frozen(double raw, double held, double since)
        {
            // With a hold open the result does not depend on raw, so the clock stands. With held
            // 12.5 and since 100 it reads 87.5 at any raw.
            return since >= 0d ? since - held : raw - held;
        }

        /// <summary>
        /// The held total once an open hold closes at raw. With no hold open it is unchanged.
        /// </summary>
        internal static double Closed(double held, double since, double raw)
        {
            // Gap measures the hold forward across the clock's wrap, as ClockSelfTest expects. Max
            // keeps a negative gap from shrinking the held total.
            return since >= 0d ? held + Math.Max(0d, FinalAscentWeatherCycle.Gap(since, raw)) : held;
        }

        // One check's bookkeeping: the hold starts the moment it is wanted and no weather is
        // finishing, and stops as soon as it is wanted no longer - the held time joins the clock at once.
        internal static void Step(bool rest, bool finishing, double raw, ref double held, ref double since)
        {
            // Finishing only blocks opening a hold. A hold that is no longer wanted always closes.
            bool wanted = rest && !finishing;
            // Opening returns at once, so one call never opens and closes together.
            if (wanted && since < 0d) { since = raw; return; }
            // -1 is the "no hold" sentinel that Frozen and Holding test with >= 0.
            if (!wanted && since >= 0d) { held = Closed(held, since, raw); since = -1d; }
        }

        internal static void SelfTest(Action<string, bool, string> check)
        {
            ClockSelfTest(check);
            FinishSelfTest(check);
            bool rule = true;
            // For every n, Needed(n) pauses and one fewer does not.
            for (int n = 1; n <= 8; n++) rule = rule && Decide(n, Needed(n)) && !Decide(n, Needed(n) - 1);
            check("rest hud: Needed(n) is the least that pauses (n 1..8)", rule, null);
            check("rest pause: 70 % of the living inside pauses (1/1, 2/2, 3/3, 3/4, 4/5, 7/10), less does not (1/2, 2/3, 2/4, 3/5, 6/10), nobody alive never",
                Decide(1, 1) && Decide(2, 2) && Decide(3, 3) && Decide(4, 3) && Decide(5, 4) && Decide(10, 7)
                && !Decide(2, 1) && !Decide(3, 2) && !Decide(4, 2) && !Decide(5, 3) && !Decide(10, 6)
                && !Decide(1, 0) && !Decide(0, 0) && !Decide(0, 1)
                && Needed(3) == 3 && Needed(4) == 3 && Needed(10) == 7, null);
            Vector3 c = new Vector3(10f, 500f, -20f);
            check("rest area: cylinder radius and height band",
                Inside(c, 12f, 3f, 9f, c + new Vector3(11.9f, 8.9f, 0f))
                && !Inside(c, 12f, 3f, 9f, c + new Vector3(9f, 0f, 9f))
                && !Inside(c, 12f, 3f, 9f, c + new Vector3(0f, -3.1f, 0f))
                && !Inside(c, 12f, 3f, 9f, c + new Vector3(0f, 9.1f, 0f)), null);
        }

        // The hold arithmetic across the clock's wrap: an open hold stands, closing it is continuous,
        // and the clock never runs backwards across open, close or the wrap.
        private static void ClockSelfTest(Action<string, bool, string> check)
        {
            const double day = 4294967.296;      // the wrap
            const double start = 4294965.0;      // just under the wrap
            double held = 12.5, raw = start, direct = Frozen(raw, held, raw);
            bool alone = Frozen(raw + 5, held, raw) == direct && Frozen(raw + 500 - day, held, raw) == direct
                         && Frozen(4294960.0, held, -1) == 4294960.0 - held;
            // A hold open across the wrap, closed after it.
            double end = 3, forward = Closed(held, raw, end);
            // The hold opens at 4294965 and closes at 3 after the wrap, so held must grow by 3 +
            // 4294967.296 - 4294965 = 5.296.
            bool bridged = Math.Abs(FinalAscentWeatherCycle.Gap(direct, Frozen(end, forward, -1))) < 1e-6
                           && Math.Abs(forward - held - (end + day - raw)) < 1e-6 && Closed(held, -1, end) == held;
            // A walk in steps of 7 through the wrap while two holds come and go.
            double walkHeld = 0, walkSince = -1, walk = 4294900.0, direct2 = Frozen(walk, walkHeld, walkSince), runs = direct2;
            bool settled = true;
            for (int t = 1; t <= 16; t++)
            {
                walk += 7;
                if (walk >= day) walk -= day;
                if (t == 3 || t == 9) walkSince = walk;                          // a hold opens
                else if (t == 6 || t == 12) { walkHeld = Closed(walkHeld, walkSince, walk); walkSince = -1; }
                double now = Frozen(walk, walkHeld, walkSince);
                settled = settled && FinalAscentWeatherCycle.Gap(runs, now) >= -1e-6;   // never counted backwards
                runs = now;
            }
            // 16 steps of 7 s, 6 of them held: 70 s counted, 42 s held.
            bool conserved = Math.Abs(FinalAscentWeatherCycle.Gap(direct2, runs) - 70) < 1e-6
                             && Math.Abs(walkHeld - 42) < 1e-6;
            check("rest clock: raw - held without a hold, an open hold stands (+5 and +500 alike), closing is continuous, never backwards across open/close and the wrap",
                alone && bridged && settled && conserved,
                FormattableString.Invariant($"still {alone} joined {bridged} forward {settled} total {conserved} held {walkHeld:0.###}"));
        }

        // A running weather ends on its own duration during the rest, the next one waits until the
        // rest is over, and without a rest nothing is held.
        private static void FinishSelfTest(Action<string, bool, string> check)
        {
            double held = 0, since = -1;
            bool waited = true, calm = true;
            double target = double.MaxValue, ended = -1, started = -1;
            // The hold does not open at 130, because the weather is still finishing (waited). It
            // opens at 160 and closes at 400, so 240 s are held. The clock then reaches 160 + 50 =
            // 210 at raw 450.
            for (double now = 100; now <= 600 && started < 0; now++)
            {
                // Resting from 130 to 400, the weather's decision at clock 160, the next run 50 s later.
                bool rest = now >= 130 && now < 400;
                double clock = Frozen(now, held, since);
                // `waited` doubles as the finishing flag passed to Step below.
                if (waited && clock >= 160) { waited = false; ended = now; target = clock + 50; }
                else if (!waited && clock >= target) { started = now; calm = calm && !rest; }
                Step(rest, waited, now, ref held, ref since);
            }
            double leftHeld = 0, leftSince = -1;
            Step(true, false, 10, ref leftHeld, ref leftSince);   // resting, no weather finishing: held open
            double calmHeld = 0, calmSince = -1;
            Step(false, true, 5, ref calmHeld, ref calmSince);    // no rest: nothing
            Step(false, false, 9, ref calmHeld, ref calmSince);   // nothing to hold: still nothing
            bool noWeather = leftSince == 10 && calmHeld == 0 && calmSince < 0;
            check("rest clock: a running weather ends on its own duration during the rest, nothing new starts while resting, the wait goes on after it; no rest, no hold",
                ended == 160 && started == 450 && calm && Math.Abs(held - 240) < 1e-6 && noWeather,
                FormattableString.Invariant($"ended {ended:0} started {started:0} held {held:0.###} calm {calm} plain {noWeather}"));
        }

        /// <summary>
        /// Unlike Forget, this also drops the registered areas.
        /// </summary>
        internal static void Reset()
        {
            Areas.Clear();
            Used.Clear();
            _decided = false;
            _candidate = false;
            // A client-mode rebuild neither claims the clock nor drops the room's properties.
            ClearClock(FinalAscentDelivery.ClientMode);
            FinalAscentRestGrill.Reset();   // the grill dies on host, save and lobby the same way as the area
        }

        // Leaving the run back to a menu / the next run: the hold is over at once.
        internal static void Leave()
        {
            _decided = false;
            _candidate = false;
            // On leaving, a host always takes its own clock back and clears the room's pause
            // properties.
            ClearClock(false);
        }

        // Every clock value dies with the run. The host (unless rebuilt as a client) owns the clock
        // from here and drops the room's pause properties.
        private static void ClearClock(bool rebuilt)
        {
            _held = 0; _since = -1; _pausedFrame = -1; _clockFrame = -1;
            // Offline, or master, and not a client-mode rebuild.
            bool alone = (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) && !rebuilt;
            _ownClock = alone;
            FinalAscentCampfirePause.Forget();
            Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            // The room is written only when one of the keys exists. A null value removes a key
            // from Photon room properties, so "FAcf" goes together with the three pause keys.
            if (alone && props != null && (props.ContainsKey(RoomKey) || props.ContainsKey(HeldKey) || props.ContainsKey(SinceKey)
                                           || props.ContainsKey("FAcf")))
            {
                Room room = PhotonNetwork.CurrentRoom;
                Hashtable drop = new Hashtable();
                drop.Add(RoomKey, null);
                drop.Add(HeldKey, null);
                drop.Add(SinceKey, null);
                drop.Add("FAcf", null);
                room.SetCustomProperties(drop);
            }
        }

        // The used rest stops for the save: their registration index and label.
        internal static void ExportUsed(List<int> at, List<string> labels)
        {
            // Save marks still waiting for the build are applied first, so they are exported too.
            ApplyCarry();
            for (int i = 0; i < Areas.Count; i++)
                if (Areas[i] != null && Used.Contains(Areas[i]))
                {
                    // The index is the registration order. ApplyCarry matches a save back by the
                    // same index and label.
                    at.Add(i);
                    labels.Add(Areas[i].Label);
                }
        }

        // A restored run's marks from the save. They wait until the stops are built.
        private static List<int> _carryAt;
        private static List<string> _carryLabels;
        internal static void Carry(List<int> at, List<string> labels)
        {
            _carryAt = at; _carryLabels = labels;
            ApplyCarry();
        }

        private static void ApplyCarry()
        {
            // The carry is kept until areas exist and the builder has finished.
            if (_carryAt == null || Areas.Count == 0 || FinalAscentBuilder.Building) return;
            int n = 0;
            for (int i = 0; i < _carryAt.Count; i++)
            {
                int at = _carryAt[i];
                // The index must be in range. The label must match unless no label is stored for
                // that entry. Used.Add is false for a stop already marked, so n counts only new
                // marks.
                if (at >= 0 && at < Areas.Count && Areas[at] != null && (_carryLabels == null || i >= _carryLabels.Count
                    || _carryLabels[i] == Areas[at].Label) && Used.Add(Areas[at])) n++;
            }
            // The carry is applied once, whether or not anything matched.
            _carryAt = null; _carryLabels = null;
            Plugin.Log.LogInfo($"{Tag} Continue: {n} used rest stop(s) of the saved run marked again.");
        }

        internal static int UsedCount { get { ApplyCarry(); return Used.Count; } }

        // The build's stops for the post-adventure page: where each one stands and whether it
        // was used, sorted by height. Null without any stop.
        internal static List<FinalAscentApoRun.RestStop> Stops()
        {
            ApplyCarry();
            List<FinalAscentApoRun.RestStop> list = new List<FinalAscentApoRun.RestStop>(Areas.Count);
            foreach (FinalAscentRestArea a in Areas)
                if (a != null)
                    list.Add(new FinalAscentApoRun.RestStop
                    {
                        at = a.Place,
                        used = Used.Contains(a),
                        height = Math.Round(a.transform.position.y * CharacterStats.unitsToMeters),
                    });
            // Heights are rounded to whole metres. List.Sort is unstable, so stops of equal height
            // have no fixed order.
            list.Sort((a, b) => a.height.CompareTo(b.height));
            return list.Count > 0 ? list : null;
        }

        // While the pause holds, every stop a living player stands in is marked used - once used
        // always used. Scanned twice a second until all stops are marked.
        private static void NoteUse()
        {
            // Scanning stops for good once every stop is marked.
            if (Used.Count >= Areas.Count || Time.time < _useDue || !FinalAscentScoreboard.Listed) return;
            // The next time is set before the Paused test, so the scan stays at twice a second
            // even while nothing holds.
            _useDue = Time.time + 0.5f;
            if (!Paused) return;
            foreach (Character p in Character.AllCharacters)
            {
                // Same filter as Census: only living, non-bot, non-zombie, non-Scoutmaster
                // characters count.
                if (p == null || p.data == null || p.data.dead || p.isBot || p.isZombie || p.isScoutmaster) continue;
                Vector3 at = p.Center;
                foreach (FinalAscentRestArea a in Areas)
                    if (a != null && !Used.Contains(a) && a.Holds(at)) Used.Add(a);
            }
        }

        internal static void Register(FinalAscentRestArea area)
        {
            if (area == null) return;
            Areas.Add(area);
            // One driver for all areas, made at the first registration.
            if (_driver == null)
            {
                GameObject go = new GameObject("FA_RestPause");
                _driver = go.AddComponent<FinalAscentRestDriver>();
            }
        }

        // A new run starting (road build or replay): the hold starts over.
        internal static void Forget()
        {
            Used.Clear();
            _decided = false;
            _candidate = false;
            _candidateSince = 0;
            _due = 0;
            // Records the current role so FollowHost does not take the first Tick for a change of
            // host.
            _wasHost = (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) && !FinalAscentDelivery.ClientMode;
            _roomFrame = -1;
            ClearClock(FinalAscentDelivery.ClientMode);
            if (Areas.Count > 0)
                Plugin.Log.LogInfo($"{Tag} Rest stops: {Areas.Count} area(s) - {Describe()}. Fog, rising fields and weather pause while " +
                                   $"at least {SharePercent} % of the living players stand in one; hunger pauses only for each player standing in one.");
        }

        private static string Describe()
        {
            List<string> list = new List<string>();
            foreach (FinalAscentRestArea a in Areas)
                if (a != null)
                {
                    Vector3 p = a.transform.position;
                    list.Add(FormattableString.Invariant($"{a.Label} at ({p.x:0}, {p.y:0}, {p.z:0}) r {a.Radius:0}"));
                }
            return string.Join("; ", list);
        }

        // Whether the pause holds: the host's decision, or the room's on a client.
        internal static bool Paused
        {
            get
            {
                if (Areas.Count == 0) return false;
                // Cached per frame. A changed decision resets _pausedFrame so the new value shows
                // in the same frame.
                if (_pausedFrame == Time.frameCount) return _pausedNow;
                _pausedFrame = Time.frameCount;
                // The conditional binds looser than ||: offline or master reads _decided, a client
                // reads the room.
                _pausedNow = FinalAscent.Active && FinalAscentBuilder.ChainBuild
                             && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ? _decided : Room());
                return _pausedNow;
            }
        }

        // The weather clock with the holds taken out: the own clock on the owning host, the room's elsewhere.
        internal static double WeatherClock(double raw)
        {
            // A master without its own clock reads the room's until Adopt takes over.
            if (!PhotonNetwork.InRoom || (PhotonNetwork.IsMasterClient && _ownClock)) return Frozen(raw, _held, _since);
            RoomClock();
            return Frozen(raw, _roomHeld, _roomSince);
        }

        // Whether the weather clock currently stands.
        internal static bool Holding
        {
            get
            {
                if (!PhotonNetwork.InRoom || (PhotonNetwork.IsMasterClient && _ownClock)) return _since >= 0;
                RoomClock();
                return _roomSince >= 0;
            }
        }

        private static void RoomClock()
        {
            if (_clockFrame == Time.frameCount) return;
            _clockFrame = Time.frameCount;
            _roomHeld = 0;
            _roomSince = -1;
            Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            if (props == null) return;
            // Only non-negative doubles are taken. Anything else leaves 0 held and no open hold.
            if (props.TryGetValue(HeldKey, out object held) && held is double d && d >= 0) _roomHeld = d;
            if (props.TryGetValue(SinceKey, out object since) && since is double t && t >= 0) _roomSince = t;
        }

        // The first area, in registration order, whose cylinder holds the point, or null.
        internal static FinalAscentRestArea AreaAt(Vector3 at)
        {
            foreach (FinalAscentRestArea a in Areas)
                if (a != null && a.Holds(at)) return a;
            return null;
        }

        internal static bool Any { get { return Areas.Count > 0; } }

        internal static IReadOnlyList<FinalAscentRestArea> All { get { return Areas; } }

        // Whether a living character stands inside any rest stop on an active run. Computed once
        // per frame and character.
        private static readonly Dictionary<int, bool> ShelterNow = new Dictionary<int, bool>();
        private static int _shelterFrame = -1;
        internal static bool Shelters(Character who)
        {
            if (Areas.Count == 0 || who == null || who.data == null || who.data.dead || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild) return false;
            // A new frame clears the cache, keyed by instance id.
            if (_shelterFrame != Time.frameCount) { _shelterFrame = Time.frameCount; ShelterNow.Clear(); }
            int id = who.GetInstanceID();
            if (!ShelterNow.TryGetValue(id, out bool now))
            {
                now = AreaAt(who.Center) != null;
                ShelterNow[id] = now;
            }
            return now;
        }

        // The run is paused, or the character stands in a stop.
        internal static bool Spares(Character who) { return Paused || Shelters(who); }

        // The room's pause flag. Falls back to "not paused" anywhere the property is missing.
        private static bool Room()
        {
            if (_roomFrame == Time.frameCount) return _room;
            _roomFrame = Time.frameCount;
            _room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom?.CustomProperties != null
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) && v is int n && n == 1;
            return _room;
        }

        internal static void Tick()
        {
            if (Areas.Count == 0) return;
            NoteUse();
            FollowHost();
            // Clients only follow the room; the census and decision are the host's.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            float now = Time.time;
            if (now < _due) return;
            _due = now + Checking;

            bool want = false;
            int living = 0, inside = 0;
            if (FinalAscent.Active && FinalAscentBuilder.ChainBuild)
            {
                Census(out living, out inside);
                want = Decide(living, inside);
            }
            // Each change of the census result restarts the settle timer. If the share is reached
            // at 10.0 s, the hold follows at the first check from 10.75 s, and only if it stayed
            // reached.
            if (want != _candidate) { _candidate = want; _candidateSince = now; }
            if (_candidate != _decided && now - _candidateSince >= Settle)
            {
                _decided = _candidate;
                _pausedFrame = -1;
                // Taken before Publish closes or opens the hold, so the OFF log reports only this
                // rest's standing time.
                if (_decided) _heldAtOn = _held;
                Publish(FinalAscentWeatherCycle.Raw());
                Plugin.Log.LogInfo($"{Tag} Rest pause {(_decided ? "ON" : "OFF")}: {inside} of {living} living player(s) in a rest area " +
                                   $"(needed {Needed(living)})"
                                   + (!_decided ? $" - everything goes on (hunger still holds for players in a rest area), the weather clock stood {_held - _heldAtOn:0} s"
                                       + (FinalAscentCampfirePause.Holds ? "; the campfire pause still holds the weather cycle" : "") + "."
                                     : _since >= 0 ? " - fog, rising fields and weather hold (hunger only for players in a rest area)."
                                     : " - fog and rising fields hold (hunger only for players in a rest area); the running weather ends first, then the weather clock stands."));
                // Zombies die only when the pause comes on, and only on the host.
                if (_decided) Plugin.Log.LogInfo($"{Tag} Rest pause ON: {Slay()} living mushroom zombie(s) die.");
            }
            else Recheck();
        }

        // Either hold stops the clock.
        private static bool Resting { get { return _decided || FinalAscentCampfirePause.Holds; } }

        // Whether the clock should stand. Never while a weather is finishing: that run has to end on its
        // own duration.
        private static bool HoldWanted() { return Resting && !Finishing(); }

        // A machine that becomes host adopts what the room says, then keeps watching the census itself.
        internal static void FollowHost()
        {
            bool host = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            if (host == _wasHost) return;
            _wasHost = host;
            // A new host adopts the room's flag. A machine that went offline starts unpaused.
            _decided = host && PhotonNetwork.InRoom && Room();
            _candidate = _decided;
            // The settle timer restarts, so the census must hold Settle seconds before this host
            // changes anything.
            _candidateSince = Time.time;
            _pausedFrame = -1;
            FinalAscentCampfirePause.FollowHost(host);
            Adopt(host);
        }

        // On the host: opens or closes the clock's hold as soon as it is wanted or no longer wanted.
        internal static void Recheck()
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            bool should = HoldWanted();
            // Parses as should == (_since >= 0). Publish runs only when the hold's open state must
            // change.
            if (should == _since >= 0) return;
            Publish(FinalAscentWeatherCycle.Raw());
            string what = _decided ? "Rest pause" : FinalAscentCampfirePause.Holds ? "Campfire pause" : "Weather hold";
            Plugin.Log.LogInfo($"{Tag} {what}: " + (should ? "the running weather has ended - the weather clock stands."
                                                    : Resting ? "a timed weather runs - the weather clock runs until it ends."
                                                    : "released - the weather clock runs on."));
        }

        // Whether a running weather is finishing - when the check throws once, the clock simply
        // stands in the rest from then on.
        private static bool Finishing()
        {
            // Once broken it stays broken for the rest of the session; nothing shown resets
            // _finishBroken.
            if (_finishBroken) return false;
            try { return FinalAscentWeatherCycle.Finishing || FinalAscentWeatherApi.Finishing; }
            catch (Exception e)
            {
                _finishBroken = true;
                Plugin.Log.LogWarning($"[FinalAscent] Rest pause: running weather unknown, the clock stands at once: {e.Message}");
                return false;
            }
        }

        // Every living mushroom zombie dies the moment the hold comes: its state is set directly
        // where the view is ours, through RPC_SyncState otherwise, and its body turns to a skeleton.
        private static int Slay()
        {
            int n = 0;
            try
            {
                List<Character> alive = new List<Character>();
                foreach (Character p in Character.AllCharacters)
                {
                    MushroomZombie m = p != null && p.isZombie ? p.GetComponent<MushroomZombie>() : null;
                    if (m != null && m.currentState != MushroomZombie.State.Dead) alive.Add(p);
                }
                foreach (Character p in alive)
                {
                    MushroomZombie m = p.GetComponent<MushroomZombie>();
                    PhotonView view = m.photonView;
                    // With no view, or our own view, the state is set here. Otherwise every client
                    // is told through the RPC.
                    if (view == null || view.IsMine) m.currentState = MushroomZombie.State.Dead;
                    else view.RPC("RPC_SyncState", RpcTarget.All, new object[] { (int)MushroomZombie.State.Dead, false, 10f, true });
                    if (p.data != null) p.data.SetSkeleton(true);
                    n++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Rest pause: zombies could not all be released: {e.Message}"); }
            return n;
        }

        // The whole living census: total, and how many of them stand in a rest area.
        internal static void Census(out int living, out int inside)
        {
            living = 0;
            inside = 0;
            foreach (Character p in Character.AllCharacters)
            {
                if (p == null || p.data == null || p.data.dead || p.isBot || p.isZombie || p.isScoutmaster) continue;
                living++;
                if (AreaAt(p.Center) != null) inside++;
            }
        }

        // The host's fresh answer onto the weather clock and into the room.
        private static void Publish(double raw)
        {
            bool on = Resting;
            // Finishing is asked only while a hold is wanted.
            Step(on, on && Finishing(), raw, ref _held, ref _since);
            // Whoever publishes owns the clock from then on.
            _ownClock = true;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable props = new Hashtable();
            // Null removes the key, so clients read not paused. Since is removed when no hold is
            // open; held is always written.
            props.Add(RoomKey, _decided ? 1 : (object)null);
            props.Add(SinceKey, _since >= 0 ? _since : (object)null);
            props.Add(HeldKey, _held);
            room.SetCustomProperties(props);
        }

        // The host took the room over (or lost it): a new host picks the clock up from the room.
        private static void Adopt(bool host)
        {
            // A machine that lost the host role reads the room's clock from now on.
            if (!host) { _ownClock = false; return; }
            _clockFrame = -1;
            RoomClock();
            // The held total and the open hold continue from what the room last said. _heldAtOn
            // restarts there.
            _held = _roomHeld;
            _since = _roomSince;
            _heldAtOn = _held;
            _ownClock = true;
            // Publishes only when the room's hold state differs from what this host wants now.
            if (HoldWanted() != _since >= 0) Publish(FinalAscentWeatherCycle.Raw());
        }

        // Holds a rising field for one frame: a started one does not travel on, and on the host a
        // waiting one in the current segment does not count down to its start.
        internal static void Hold(LavaRising field)
        {
            float dt = Time.deltaTime;
            // Subtracts this frame's delta from timeTraveled.
            if (field.started && !field.ended) field.timeTraveled -= dt;
            else if (!field.started && PhotonNetwork.IsMasterClient && field.risingFieldType != LavaRising.RisingFieldType.Eruptive
                     && field.secondsWaitedToStart > dt && Singleton<MapHandler>.Instance != null
                     && Singleton<MapHandler>.Instance.GetCurrentSegment() == field.requiredSegment)
                field.secondsWaitedToStart -= dt;
        }
    }
}
