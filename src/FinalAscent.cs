/*
 * Records the local player's route through a listed daily run and sends it to the scoreboard
 * service in two ways: as one-minute parts posted during the run, and as one full report at the
 * end screen. Frame runs each frame. It resets everything on a new ticket, drives Live (retries,
 * held parts, cutting parts), gathers state bits and writes one sample per second into both the
 * whole-route buffer and the open part. Game hooks such as Died, Warped, Boosted, Thrown and the
 * jetpack postfix add events through Add and Keep, which fill the same two buffers under separate
 * caps. Send runs once per ticket, cuts the last part and posts the full report with mod, patch
 * and player-property lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;
using Newtonsoft.Json;
using Photon.Pun;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Daily map: records the route of a listed run and reports it in parts and as a whole.
    internal static class FinalAscentTrace
    {
        private const string Tag = "[FinalAscent]";

        // state bits of a route sample
        private const int Dead = 1, PassedOut = 2, Carried = 4, Hooked = 8, Cannon = 16;
        /// <summary>
        /// Each bit is its own power of two, so one sample's state can combine several; climbing on
        /// a handle inside the nadir gives 32 + 4096 + 1024 = 5152.
        /// </summary>
        private const int Climbing = 32, Rope = 64, Gliding = 128, Balloon = 256;
        private const int Knocked = 512, InNadir = 1024, Grounded = 2048, Handle = 4096, Ball = 8192;

        // Editorial constant, not computed: the web coordinate of the nadir is its engine height minus this depth.
        internal const float NadirDepth = 1560f;

        /// <summary>
        /// The cap counts samples, not seconds: once _count reaches it Frame stops sampling, while
        /// events still go on being kept.
        /// </summary>
        private const int MostSamples = 6 * 60 * 60; // one sample per second for six hours of recording
        /// <summary>
        /// Measured in unscaled time since the local character object last changed; a warp inside
        /// this window with no Cause set is tagged spawn.
        /// </summary>
        private const float SpawnGrace = 30f;        // warps right after the map opens are run setup

        // Every minute a part of the route closes and leaves on its own.
        private const string PartPath = "/v1/daily/trace/part";
        /// <summary>
        /// Live cuts on this period only while shipping is possible; the two size caps below force
        /// a cut regardless.
        /// </summary>
        private const float PartEvery = 60f;
        /// <summary>
        /// Sends per part, the first one included: the retries wait 15 s and then 30 s, and a
        /// failure on the third send gives up.
        /// </summary>
        private const int PartTries = 3;
        /// <summary>
        /// Reaching this many samples or MostPartEvents events in the open part forces an immediate
        /// cut in Live, even without a session.
        /// </summary>
        private const int MostPartSamples = 300;
        private const int MostPartEvents = 200;
        /// <summary>
        /// A part whose computed index reaches this value is emptied in Cut without sending, while
        /// the whole-route buffers keep recording.
        /// </summary>
        private const int MostParts = 400;                // ~6 h at one part per minute
        private const float ScaleEvery = 10f;             // at most one timescale event in ten seconds
        /// <summary>
        /// Cap of the whole-route event list only; the open part has its own cap, so parts can
        /// still collect events after this list is full.
        /// </summary>
        private const int MostEvents = 1000;

        private const float BoostEvery = 3f;              // the same boost type is noted at most this often
        /// <summary>
        /// With MostEvents at 1000, Boosted stops once 800 events are kept.
        /// </summary>
        private const int BoostReserve = 200;             // keeps room for warps and deaths after the boosts
        /// <summary>
        /// Bit n is set the first time boost type n is noted; BoostAt's length limits the types to
        /// 0 to 31.
        /// </summary>
        private static int _boostSeen;                    // first occurrence of each boost type, per ticket, one log line only
        /// <summary>
        /// Set when the boost limit is hit, so its notice is logged once per ticket.
        /// </summary>
        private static bool _boostFull;
        /// <summary>
        /// Next unscaled time ScanMenus may run; it runs at most every five seconds.
        /// </summary>
        private static float _menuScanAt;
        /// <summary>
        /// Cap of the whole-route log for Note; NoteKept ignores it.
        /// </summary>
        private const int MostLog = 4000;
        private const int MostPartLog = 300;        // part budget of the log

        /// <summary>
        /// Samples written for the current ticket; Send skips a ticket that has none.
        /// </summary>
        private static int _count;
        /// <summary>
        /// Unscaled time of the next allowed sample, one second after the last one.
        /// </summary>
        private static float _nextSample;

        /// <summary>
        /// All numbers are written in the invariant culture so decimals use a dot whatever the
        /// player's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // the next time each boost type may be noted again
        private static readonly float[] BoostAt = new float[32];

        // affliction types (by game number) that count as boosts
        private static readonly int[] BoostTypes = { 1, 2, 10, 16, 17, 20, 23, 24, 25 };

        // ----- location at recording resolution -----

        // The web coordinate of a world position: inside the nadir, NadirDepth is taken off the height.
        internal static float GraphY(Vector3 at)
        {
            // Nadir membership comes from the map handler at call time, not from the position; a
            // missing handler counts as outside.
            return GraphYOf(at.y, Singleton<MapHandler>.Instance != null && Singleton<MapHandler>.Instance.inNadir);
        }

        /// <summary>
        /// Example: y = 200 inside the nadir gives 200 - 1560 = -1360; outside it stays 200.
        /// </summary>
        internal static float GraphYOf(float y, bool inNadir)
        {
            if (!inNadir) return y;

            return y - NadirDepth;
        }

        /// <summary>
        /// Every five unscaled seconds, finds players whose Photon custom properties hold one of
        /// MenuKeys. Each hit becomes a nick|key|id entry in the Menus set, so repeats collapse,
        /// and the set stops growing at 40.
        /// </summary>
        private static void ScanMenus()
        {
            if (Time.unscaledTime < _menuScanAt) return;
            if (PhotonNetwork.PlayerList == null) return;

            _menuScanAt = Time.unscaledTime + 5f;
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                if (player?.CustomProperties == null) continue;
                foreach (string key in MenuKeys)
                {
                    if (!player.CustomProperties.ContainsKey(key) || Menus.Count >= 40) continue;

                    // The id comes from the FAdid property when it is a string; otherwise the
                    // entry ends in an empty field.
                    string id = player.CustomProperties.TryGetValue("FAdid", out object raw) ? raw as string ?? "" : "";
                    // Pipes in the cleaned nickname become slashes so the pipe stays a field
                    // separator.
                    Menus.Add(FinalAscentMapTransfer.Clean(player.NickName ?? "").Replace("|", "/") + "|" + key + "|" + id);
                }
            }
        }

        /// <summary>
        /// Gate for every event and note: the run must be running, listed and ranked, and Frame
        /// must already have adopted a ticket.
        /// </summary>
        private static bool Recording =>
            FinalAscentDaily.Running && FinalAscentScoreboard.Listed && !FinalAscentAllowList.Unranked && _ticket.Length > 0;

        /// <summary>
        /// Per-frame driver. A ticket change resets the buffers before Live can cut anything. Live
        /// runs even after the route is sent so retries still drain, and sampling comes last.
        /// </summary>
        internal static void Frame()
        {
            if (!FinalAscentDaily.Running || !FinalAscentScoreboard.Listed || FinalAscentAllowList.Unranked) return;

            string ticket = FinalAscentDailyRun.Ticket;
            double? start = FinalAscentDailyRun.Start;
            if (ticket.Length == 0 || !start.HasValue) return;

            // a new ticket starts a new route
            if (ticket != _ticket)
            {
                // Route buffers, mod log and boost throttles all belong to one ticket and are
                // cleared together; ResetLive also drops queued parts of other tickets.
                _ticket = ticket;
                Samples.Length = 0;
                Events.Clear();
                Log.Clear();
                FinalAscentModLog.Reset();
                Menus.Clear();
                _count = 0;
                _nextSample = 0f;
                Array.Clear(BoostAt, 0, BoostAt.Length);
                _boostSeen = 0;
                _boostFull = false;
                ResetLive();
                Plugin.Log.LogInfo(string.Format("{0} Trace: new ticket - recording from {1:0.#} s run time, parts every {2:0} s.", Tag, Now(), PartEvery));
            }

            // Called before the character checks, so retries and held parts still go out while the
            // character is missing or after Send.
            Live();
            FinalAscentModLog.Frame();

            Character me = Character.localCharacter;
            // Once Send has set _sent to this ticket, nothing more is sampled or recorded from the
            // character.
            if (me == null || me.data == null || _sent == ticket) return;

            // A new local character object restarts the spawn grace window used by Warped.
            if (me != _me)
            {
                _me = me;
                _spawnedAt = Time.unscaledTime;
            }

            // Bits are ORed every frame and cleared only after a sample, so a sample carries every
            // state seen since the previous one, even a single-frame one.
            _state |= StateOf(me);

            // _item is the held-item cache refreshed by StateOf just above; holding the cannon
            // scroll raises a warning toast.
            if (_item != null && _item.GetComponent<Action_ConstructableScoutCannonScroll>() != null)
                FinalAscentRunToast.Warn("daily.toast.cannon");

            // Only the rising edge of launchedByCannon adds a cannon event, so one launch gives
            // one event.
            bool launched = me.data.launchedByCannon;
            if (launched && !_wasCannon) Add("cannon", me.Center, me.Center, me.data.dead, "");
            _wasCannon = launched;

            WatchScale();
            ScanMenus();

            // At most one sample per unscaled second, and none after MostSamples.
            if (Time.unscaledTime < _nextSample || _count >= MostSamples) return;
            _nextSample = Time.unscaledTime + 1f;
            // The timer above still advances, but once Seconds has a value no further samples are
            // written.
            if (FinalAscentDailyRun.Seconds.HasValue) return;

            Vector3 at = me.Center;
            // The stored height is the web coordinate, so nadir samples are shifted down by
            // NadirDepth.
            at.y = GraphY(at);
            CharacterData data = me.data;
            CharacterMovement movement = me.refs != null ? me.refs.movement : null;
            CharacterClimbing climbing = me.refs != null ? me.refs.climbing : null;
            double now = Now();

            // Line layout: run time, rounded x, y, z, state bits, stamina, extra stamina, movement
            // modifier, climb speed modifier; a missing component writes 1. Example:
            // 12.3,104,-1360,55,34,0.8,0,1,1 where 34 is Climbing plus PassedOut.
            Line.Length = 0;
            Line.Append(now.ToString("0.#", Inv)).Append(',')
                .Append(Mathf.RoundToInt(at.x).ToString(Inv)).Append(',')
                .Append(Mathf.RoundToInt(at.y).ToString(Inv)).Append(',')
                .Append(Mathf.RoundToInt(at.z).ToString(Inv)).Append(',')
                .Append(_state.ToString(Inv)).Append(',')
                .Append(Two(data.currentStamina)).Append(',')
                .Append(Two(data.extraStamina)).Append(',')
                .Append(Two(movement != null ? movement.movementModifier : 1f)).Append(',')
                .Append(Two(climbing != null ? climbing.climbSpeedMod : 1f));
            string line = Line.ToString();

            // Samples are joined by semicolons, so the whole route is one string; the same line
            // also goes into the open part.
            if (Samples.Length > 0) Samples.Append(';');
            Samples.Append(line);

            // The first item of a part, sample or event, sets _partFrom, which Cut turns into the
            // part's minute index.
            if (PartSamples.Length > 0) PartSamples.Append(';');
            else if (PartEvents.Count == 0) _partFrom = now;
            PartSamples.Append(line);

            _partCount++;
            _count++;
            // Clearing here limits the gathered bits to one sample interval.
            _state = 0;
        }

        /// <summary>
        /// At most two decimals; NaN or infinity is written as 0 so the comma-separated line still
        /// parses.
        /// </summary>
        private static string Two(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return "0";
            return value.ToString("0.##", Inv);
        }

        /// <summary>
        /// Logs each change of Time.timeScale. While the scale differs from 1, it also keeps a
        /// timescale event at most every ten unscaled seconds. A zero scale in offline mode counts
        /// as a pause and is ignored. A scale of 2 held for 25 s yields events at 0, 10 and 20 s.
        /// </summary>
        private static void WatchScale()
        {
            float scale = Time.timeScale;
            bool paused = scale == 0f && PhotonNetwork.OfflineMode;

            if (scale != _scaleSeen && !paused)
            {
                Plugin.Log.LogInfo(string.Format("{0} Trace: time scale {1} -> {2} at {3:0.#} s.",
                    Tag, _scaleSeen.ToString("0.###", Inv), scale.ToString("0.###", Inv), Now()));
                _scaleSeen = scale;
            }

            if (scale == 1f || paused || Time.unscaledTime < _scaleAt || FinalAscentDailyRun.Seconds.HasValue) return;

            _scaleAt = Time.unscaledTime + ScaleEvery;
            // The scale travels in the event's x field.
            Keep(new Event { t = Math.Round(Now(), 1), kind = "timescale", x = (float)Math.Round(scale, 3) });
        }

        // ticket, route, player log are reset together with a new ticket
        private static string _ticket = "";
        /// <summary>
        /// Ticket whose full route was already sent or given up; while it equals _ticket, sampling
        /// and part cutting stop.
        /// </summary>
        private static string _sent = "";

        /// <summary>
        /// Whole-route sample string, read once by Send.
        /// </summary>
        private static readonly StringBuilder Samples = new StringBuilder();
        private static readonly List<Event> Events = new List<Event>();
        private static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Reused builder for one sample line, emptied before each use.
        /// </summary>
        private static readonly StringBuilder Line = new StringBuilder();

        // the part that is not yet closed
        private static readonly StringBuilder PartSamples = new StringBuilder();
        private static readonly List<Event> PartEvents = new List<Event>();
        private static readonly List<string> PartLog = new List<string>();
        /// <summary>
        /// Samples in the open part; reaching MostPartSamples forces a cut.
        /// </summary>
        private static int _partCount;
        /// <summary>
        /// Run time of the open part's first sample or event.
        /// </summary>
        private static double _partFrom;
        /// <summary>
        /// Lowest index the next part may take; Cut keeps indices strictly rising.
        /// </summary>
        private static int _partIndex;
        /// <summary>
        /// Unscaled time of the next timed cut.
        /// </summary>
        private static float _partAt;
        /// <summary>
        /// Live does its work at most once per unscaled second.
        /// </summary>
        private static float _liveAt;
        /// <summary>
        /// Set when the end-of-run part is cut, so that happens only once.
        /// </summary>
        private static bool _goalCut;
        /// <summary>
        /// Set when MostParts is reached, so its notice is logged once.
        /// </summary>
        private static bool _partsFull;

        // a part that is waiting to be sent
        private sealed class Pending
        {
            /// <summary>
            /// Payload, send count, retry due time and last failure reason of one part.
            /// </summary>
            public Part Body;
            public int Count, Tries;
            public float Due;
            public string Error = "";
        }

        /// <summary>
        /// Reply callbacks only enqueue here; Live drains the queue and decides between retry, give
        /// up and drop. A concurrent queue lets that enqueue happen without a lock.
        /// </summary>
        private static readonly ConcurrentQueue<Pending> Failed = new ConcurrentQueue<Pending>();
        /// <summary>
        /// Parts waiting for their Due time; Live sends them only while CanShip holds.
        /// </summary>
        private static readonly List<Pending> Retries = new List<Pending>();

        // parts cut while the client was still without a Steam session or without participation: they wait in line
        // and leave one by one in order once both are in place
        private static readonly List<Pending> Held = new List<Pending>();
        /// <summary>
        /// Held parts go out one every four seconds, oldest first.
        /// </summary>
        private const float HeldEvery = 4f;
        private static float _heldAt;
        /// <summary>
        /// Set after the first waiting notice so a backlog is logged once; cleared when the backlog
        /// empties.
        /// </summary>
        private static bool _heldLogged;

        /// <summary>
        /// Resets the open part and the part timers for the ticket just adopted. Queued retries and
        /// held parts of any other ticket are dropped; Failed entries of old tickets are dropped
        /// later in Live.
        /// </summary>
        private static void ResetLive()
        {
            PartSamples.Length = 0;
            PartEvents.Clear();
            PartLog.Clear();
            _partCount = 0;
            _partFrom = 0d;
            _partIndex = 0;
            // The first timed cut comes one PartEvery after the ticket starts.
            _partAt = Time.unscaledTime + PartEvery;
            _liveAt = 0f;
            _goalCut = false;
            _partsFull = false;
            _scaleAt = 0f;
            _heldAt = 0f;
            _heldLogged = false;

            int dropped = Retries.RemoveAll(p => p.Body.ticket != _ticket) + Held.RemoveAll(p => p.Body.ticket != _ticket);
            if (dropped > 0)
                Plugin.Log.LogInfo(string.Format("{0} Trace: {1} open part(s) of the previous ticket dropped.", Tag, dropped));
        }

        /// <summary>
        /// Shipping needs a session, confirmed participation and a run ticket that still equals the
        /// recorded one.
        /// </summary>
        private static bool CanShip()
        {
            return FinalAscentAuth.Session.Length > 0 && FinalAscentDailyRun.Joined && FinalAscentDailyRun.Ticket == _ticket;
        }

        /// <summary>
        /// Once per second, sorts failed parts, sends due retries and at most one held part, then
        /// decides whether to cut. Cutting stops after Send, but retries and held parts keep going.
        /// </summary>
        private static void Live()
        {
            if (Time.unscaledTime < _liveAt) return;
            _liveAt = Time.unscaledTime + 1f;

            bool canShip = CanShip();

            while (Failed.TryDequeue(out Pending failed))
            {
                if (failed.Body.ticket != _ticket)
                {
                    Plugin.Log.LogInfo(string.Format("{0} Trace: part {1} of a previous ticket did not arrive ({2}) - dropped.", Tag, failed.Body.index, failed.Error));
                }
                else if (failed.Tries >= PartTries)
                {
                    Plugin.Log.LogWarning(string.Format("{0} Trace: part {1} given up after {2} tries ({3}).", Tag, failed.Body.index, failed.Tries, failed.Error));
                }
                else
                {
                    // Tries already counts the failed send: after send 1 the wait is 15 s, after
                    // send 2 it is 30 s.
                    float wait = 15f * failed.Tries;
                    failed.Due = Time.unscaledTime + wait;
                    Retries.Add(failed);
                    Plugin.Log.LogInfo(string.Format("{0} Trace: part {1} did not arrive ({2}), try {3}/{4} - next in {5:0} s.",
                        Tag, failed.Body.index, failed.Error, failed.Tries, PartTries, wait));
                }
            }

            // Walks backwards so RemoveAt does not shift entries not yet visited; due retries go
            // out in reverse list order.
            for (int i = Retries.Count - 1; i >= 0 && canShip; i--)
            {
                if (Time.unscaledTime < Retries[i].Due) continue;
                Pending retry = Retries[i];
                Retries.RemoveAt(i);
                Ship(retry);
            }

            if (canShip && Held.Count > 0 && Time.unscaledTime >= _heldAt)
            {
                _heldAt = Time.unscaledTime + HeldEvery;
                Pending held = Held[0];
                Held.RemoveAt(0);
                Plugin.Log.LogInfo(string.Format("{0} Trace: held part {1} sent (session and participation ready, ", Tag, held.Body.index)
                    + string.Format("{0} still waiting).", Held.Count));
                if (Held.Count == 0) _heldLogged = false;
                Ship(held);
            }

            if (_sent == _ticket) return;

            // When Seconds gets a value, the open part is cut once with a reason and Live returns,
            // so that pass does no timed cut.
            if (!_goalCut && FinalAscentDailyRun.Seconds.HasValue)
            {
                _goalCut = true;
                Cut("Ziel");
                return;
            }

            // A timed cut needs CanShip, but a full part is cut anyway and then waits in Held.
            if ((canShip && Time.unscaledTime >= _partAt) || _partCount >= MostPartSamples || PartEvents.Count >= MostPartEvents)
                Cut("");
        }

        /// <summary>
        /// Closes the open part into a Pending and ships or holds it; the next timed cut is
        /// rescheduled even when nothing is cut.
        /// </summary>
        private static void Cut(string why)
        {
            _partAt = Time.unscaledTime + PartEvery;

            if (PartSamples.Length == 0 && PartEvents.Count == 0)
            {
                if (why.Length > 0) Plugin.Log.LogInfo(Tag + " Trace: no last part (" + why + ") - nothing new.");
                return;
            }

            // Index is the run minute of the part's first item, never below the next free index.
            // Example: _partFrom 185.3 s gives minute 3; if parts 0 to 4 are already cut,
            // _partIndex is 5 and the part gets 5.
            int index = Math.Max(_partIndex, (int)Math.Max(0d, _partFrom / 60d));
            if (index >= MostParts)
            {
                if (!_partsFull)
                {
                    _partsFull = true;
                    Plugin.Log.LogInfo(string.Format("{0} Trace: {1} parts reached - further ones only in the final trace.", Tag, MostParts));
                }
                PartSamples.Length = 0;
                PartEvents.Clear();
                PartLog.Clear();
                _partCount = 0;
                return;
            }

            _partIndex = index + 1;
            // The part gets copies of the lists, so emptying the open buffers below leaves it
            // intact.
            var part = new Pending
            {
                Body = new Part
                {
                    ticket = _ticket,
                    index = index,
                    samples = PartSamples.ToString(),
                    events = new List<Event>(PartEvents),
                    log = new List<string>(PartLog)
                },
                Count = _partCount
            };
            PartSamples.Length = 0;
            PartEvents.Clear();
            PartLog.Clear();
            _partCount = 0;

            if (why.Length > 0)
                Plugin.Log.LogInfo(string.Format("{0} Trace: last part {1} ({2}) with {3} samples and {4} events.", Tag, index, why, part.Count, part.Body.events.Count));

            // While any part is held, a new one joins the back of Held, so parts leave in the
            // order they were cut.
            if (Held.Count > 0 || !CanShip())
            {
                Held.Add(part);
                if (!_heldLogged)
                {
                    _heldLogged = true;
                    Plugin.Log.LogInfo(string.Format("{0} Trace: part {1} waiting - ", Tag, index)
                        + (FinalAscentAuth.Session.Length == 0 ? "no Steam session" : "participation not yet confirmed")
                        + "; parts are held until both are in place.");
                }
                return;
            }

            Ship(part);
        }

        /// <summary>
        /// Counts the attempt before posting. No reply, or one without a nonzero accepted value,
        /// stores a reason and puts the part into Failed for Live.
        /// </summary>
        private static void Ship(Pending part)
        {
            part.Tries++;
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>(PartPath, part.Body, (reply, error) =>
            {
                if (reply != null && reply.accepted != 0)
                {
                    Plugin.Log.LogInfo(string.Format("{0} Trace: part {1} accepted ({2} samples, {3} events, try {4}).",
                        Tag, part.Body.index, part.Count, part.Body.events.Count, part.Tries));
                    return;
                }
                part.Error = reply == null ? error ?? "unknown" : "not accepted";
                Failed.Enqueue(part);
            }, false);
        }

        /// <summary>
        /// Run time in seconds from the run's start to the current Photon network time, via
        /// FinalAscentDailyRun.Between; 0 while no start is known.
        /// </summary>
        private static double Now()
        {
            double? start = FinalAscentDailyRun.Start;
            if (!start.HasValue) return 0d;
            return FinalAscentDailyRun.Between(start.Value, PhotonNetwork.Time);
        }

        /// <summary>
        /// Builds this frame's state bits from the character data and the timed windows.
        /// </summary>
        private static int StateOf(Character me)
        {
            CharacterData data = me.data;
            int state = 0;

            if (data.dead || data.zombified) state |= Dead;
            if (data.passedOut || data.fullyPassedOut) state |= PassedOut;
            if (data.isCarried || data.carrier != null || data.carrierCondor != null) state |= Carried;
            // Hooked, JetUntil and LavaUntil are compared against Time.time, the scaled clock.
            if (Time.time < _hookedUntil) state |= Hooked;
            if (data.launchedByCannon) state |= Cannon;
            if (data.isClimbing || data.currentClimbHandle != null) state |= Climbing;
            // A climb handle sets both Climbing and Handle.
            if (data.currentClimbHandle != null) state |= Handle;
            if (data.isRopeClimbing || data.isVineClimbing) state |= Rope;

            // Glider and parasol components are looked up only when the held item changes.
            if (data.currentItem != _item)
            {
                _item = data.currentItem;
                _glider = _item != null ? _item.GetComponent<Glider>() : null;
                _parasol = _item != null ? _item.GetComponent<Parasol>() : null;
            }
            if (!data.isGrounded && (_glider != null || (_parasol != null && _parasol.isOpen))) state |= Gliding;

            if (me.refs.balloons != null && me.refs.balloons.currentBalloonCount > 0) state |= Balloon;

            // Knocked gathers movement other than walking: falling, ragdoll control below 0.9, a
            // bounce in the last two seconds, rocket, low gravity, the jetpack and lava windows
            // and antigravity.
            if (data.fallSeconds > 0f || data.currentRagdollControll < 0.9f || Time.time - data.lastBouncedTime < 2f
                || (me.refs.movement != null && me.refs.movement.rocketActive)
                || LowGrav(data) > 0 || Time.time < JetUntil || Time.time < LavaUntil
                || data.timeInAntigrav > 0f || FinalAscentAntigrav.Carries(me))
                state |= Knocked;

            if (Singleton<MapHandler>.Instance != null && Singleton<MapHandler>.Instance.inNadir) state |= InNadir;
            if (data.isGrounded) state |= Grounded;
            if (FinalAscentBallBody.IsBall(me)) state |= Ball;

            return state;
        }

        /// <summary>
        /// Adds a shroom event at the local character's position; Add drops it unless recording.
        /// </summary>
        internal static void Thrown()
        {
            Character me = Character.localCharacter;
            if (me != null) Add("shroom", me.Center, me.Center, false, "");
        }

        /// <summary>
        /// Records only the local character's deaths, at the web height, with the cause as given.
        /// </summary>
        internal static void Died(Character who, string cause)
        {
            if (who == null || !who.IsLocal) return;
            Vector3 at = who.Center;
            at.y = GraphY(at);
            Add("death", at, at, false, cause);
        }

        private static bool IsBoost(Affliction.AfflictionType type)
        {
            return Array.IndexOf(BoostTypes, (int)type) >= 0;
        }

        /// <summary>
        /// Notes a boost affliction as an event, throttled per type and stopped once only
        /// BoostReserve event slots are left. The rounded duration goes in x and the lead time in
        /// y.
        /// </summary>
        internal static void Boosted(Affliction.AfflictionType type, float seconds, float delay)
        {
            if (!Recording || !IsBoost(type) || FinalAscentDailyRun.Seconds.HasValue) return;

            int slot = (int)type;
            // The type number is both the slot in BoostAt and the bit in _boostSeen.
            if (slot < 0 || slot >= BoostAt.Length || Time.unscaledTime < BoostAt[slot]) return;

            if (Events.Count >= MostEvents - BoostReserve)
            {
                if (!_boostFull)
                {
                    _boostFull = true;
                    Plugin.Log.LogInfo(string.Format("{0} Trace: {1} events - further boosts no longer noted (room for warps and deaths).", Tag, Events.Count));
                }
                return;
            }

            BoostAt[slot] = Time.unscaledTime + BoostEvery;
            float length = Duration(seconds);
            float lead = Duration(delay);
            string name = type.ToString();

            if ((_boostSeen & (1 << slot)) == 0)
            {
                _boostSeen |= 1 << slot;
                Plugin.Log.LogInfo(string.Format("{0} Trace: first boost {1} ({2} s, lead time {3} s) at {4:0.#} s - ",
                        Tag, name, length.ToString("0.#", Inv), lead.ToString("0.#", Inv), Now())
                    + string.Format("same type at most every {0:0} s.", BoostEvery));
            }

            Keep(new Event { t = Math.Round(Now(), 1), kind = "boost", cause = name, x = length, y = lead });
        }

        /// <summary>
        /// Negative, NaN or infinite values become 0; others are rounded to one decimal, so 12.46
        /// gives 12.5.
        /// </summary>
        private static float Duration(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) return 0f;
            return (float)Math.Round(value, 1);
        }

        /// <summary>
        /// Builds a positional event rounded to whole units; from and to match for point events and
        /// differ for warps.
        /// </summary>
        private static void Add(string kind, Vector3 from, Vector3 to, bool dead, string cause)
        {
            if (!Recording) return;

            Keep(new Event
            {
                t = Math.Round(Now(), 1),
                kind = kind,
                cause = cause ?? "",
                dead = dead,
                x = Mathf.Round(from.x),
                y = Mathf.Round(from.y),
                z = Mathf.Round(from.z),
                x2 = Mathf.Round(to.x),
                y2 = Mathf.Round(to.y),
                z2 = Mathf.Round(to.z)
            });
        }

        /// <summary>
        /// Lets other code test the same gate the recorder uses.
        /// </summary>
        internal static bool Noting => Recording;

        internal static double RunTime => Now();

        /// <summary>
        /// A note that is kept past the log's cap: the patch watch caps its own lines (300 per
        /// ticket), so its lines always reach the route's log while recording.
        /// </summary>
        internal static void NoteKept(string line)
        {
            if (!Recording || string.IsNullOrEmpty(line)) return;
            Log.Add(line);
            if (PartLog.Count < MostPartLog) PartLog.Add(line);
        }

        /// <summary>
        /// The whole-route log is capped at MostLog and the part log at MostPartLog; a line past
        /// either cap is dropped there.
        /// </summary>
        internal static void Note(string line)
        {
            if (!Recording || string.IsNullOrEmpty(line)) return;

            if (Log.Count < MostLog) Log.Add(line);
            if (PartLog.Count < MostPartLog) PartLog.Add(line);
        }

        /// <summary>
        /// Adds the event to the whole route and to the open part under separate caps; an event
        /// opening an empty part sets its start time.
        /// </summary>
        private static void Keep(Event one)
        {
            if (!Recording) return;

            if (Events.Count < MostEvents) Events.Add(one);

            if (PartEvents.Count < MostPartEvents)
            {
                if (PartEvents.Count == 0 && PartSamples.Length == 0) _partFrom = one.t;
                PartEvents.Add(one);
            }
        }

        /// <summary>
        /// Local warps only. A Cause set by an item effect wins; otherwise a warp within SpawnGrace
        /// seconds of the character appearing is tagged spawn.
        /// </summary>
        internal static void Warped(Character who, Vector3 to)
        {
            if (who == null || !who.IsLocal || who.data == null) return;

            string cause = Cause ?? (Time.unscaledTime - _spawnedAt < SpawnGrace ? "spawn" : "");
            Add("warp", who.Center, to, who.data.dead, cause);
        }

        internal static void Revived(Character who)
        {
            if (who != null && who.IsLocal) Add("revive", who.Center, who.Center, false, "");
        }

        internal static void GroupWarp(string cause)
        {
            Character me = Character.localCharacter;
            if (me != null) Add("groupwarp", me.Center, me.Center, false, cause);
        }

        /// <summary>
        /// Opens a two-second Hooked window on the scaled clock, read by StateOf.
        /// </summary>
        internal static void HookedNow()
        {
            _hookedUntil = Time.time + 2f;
        }

        /// <summary>
        /// Builds owner|Type.Method entries for every owner of every patched method, except this
        /// mod's own id, up to 3000 entries. If reading fails, the entries gathered so far are
        /// returned.
        /// </summary>
        internal static List<string> ForeignPatches()
        {
            var patches = new List<string>();
            try
            {
                foreach (MethodBase method in HarmonyX.GetAllPatchedMethods())
                {
                    Patches info = HarmonyX.GetPatchInfo(method);
                    if (info == null) continue;

                    string name = (method.DeclaringType != null ? method.DeclaringType.FullName : "?") + "." + method.Name;
                    foreach (string owner in info.Owners)
                    {
                        if (owner != "com.DortaTra.peak.truefinalascent" && patches.Count < 3000)
                            patches.Add(owner + "|" + name);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo(Tag + " Daily map: patch list unreadable (" + e.Message + ").");
            }
            return patches;
        }

        /// <summary>
        /// Sends the whole route once per ticket. _sent is set before the lost-run check, so a run
        /// without an end time is never reported and Frame stops sampling it.
        /// </summary>
        internal static void Send()
        {
            if (!Recording || _sent == _ticket || _count == 0) return;

            _sent = _ticket;
            if (!FinalAscentDailyRun.Seconds.HasValue)
            {
                Plugin.Log.LogInfo(Tag + " Daily map: run lost - route and last part not reported.");
                return;
            }

            // The mod log is closed and the last part cut before the report copies the buffers.
            FinalAscentModLog.Close();
            Cut("Endbildschirm");

            var report = new Report
            {
                ticket = _ticket,
                steamId = AscentTitle.SteamId() ?? "",
                name = FinalAscentMapTransfer.PlayerName(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.NickName : ""),
                modVersion = "3.0.4",
                color = _me != null && _me.refs != null && _me.refs.customization != null
                    ? "#" + ColorUtility.ToHtmlStringRGB(_me.refs.customization.PlayerColor)
                    : "",
                samples = Samples.ToString(),
                events = new List<Event>(Events),
                mods = FinalAscentScoreboard.LoadedMods(),
                patches = ForeignPatches(),
                plugins = FinalAscentScoreboard.PluginDetails(),
                menus = new List<string>(Menus),
                assemblies = FinalAscentScoreboard.AssemblyDetails(),
                game = FinalAscentScoreboard.GameDetails(),
                log = new List<string>(Log)
            };

            // Plugin files and ticket are captured now, so the reply callback uses this run's
            // values even if a new ticket starts before the reply.
            var files = FinalAscentScoreboard.PluginFiles();
            string ticket = report.ticket;
            FinalAscentScoreboard.Post<FinalAscentScoreboard.Reply>("/v1/daily/trace", report, (reply, error) =>
            {
                if (reply == null)
                {
                    Plugin.Log.LogInfo(Tag + " Daily map: route not reported (" + error + ").");
                    return;
                }
                Plugin.Log.LogInfo(string.Format("{0} Daily map: route arrived (accepted: {1}) - mod fingerprints are being compared.", Tag, reply.accepted));
                FinalAscentModPrints.Ask(files, ticket);
            }, true);

            // These counts are logged when the post starts, not when it is answered.
            Plugin.Log.LogInfo(string.Format("{0} Daily map: route with {1} samples, {2} events and {3} moderation lines reported.", Tag, _count, Events.Count, Log.Count));
        }

        /// <summary>
        /// One route event. Non-positional kinds reuse x and y: timescale puts the scale in x,
        /// boost puts duration in x and lead time in y.
        /// </summary>
        [Serializable]
        internal sealed class Event
        {
            /// <summary>
            /// Run time in seconds, rounded to one decimal.
            /// </summary>
            public double t;
            public float x, y, z, x2, y2, z2;
            public bool dead;
            public string kind = "";
            public string cause = "";
        }

        /// <summary>
        /// Full route posted by Send: whole-route buffers plus mod, patch, plugin, menu, assembly
        /// and game details.
        /// </summary>
        [Serializable]
        internal sealed class Report
        {
            public string ticket = "", steamId = "", name = "", modVersion = "", color = "", samples = "";
            public List<Event> events = new List<Event>();
            public List<string> mods = new List<string>();
            public List<string> patches = new List<string>();
            public List<string> plugins = new List<string>();
            public List<string> menus = new List<string>();
            public List<string> assemblies = new List<string>();
            public string game = "";
            public List<string> log = new List<string>();
        }

        /// <summary>
        /// One part; index orders parts within a ticket.
        /// </summary>
        [Serializable]
        internal sealed class Part
        {
            public int index;
            public string ticket = "", samples = "";
            public List<Event> events = new List<Event>();
            public List<string> log = new List<string>();
        }

        /// <summary>
        /// Last logged time scale; starting at 1 keeps normal speed out of the log.
        /// </summary>
        private static float _scaleSeen = 1f;
        /// <summary>
        /// Next unscaled time a timescale event may be kept; ResetLive clears it.
        /// </summary>
        private static float _scaleAt;

        // ----- state bits that PEAK keeps apart but the web model does not -----

        private static readonly AccessTools.FieldRef<CharacterData, int> LowGrav =
            AccessTools.FieldRefAccess<CharacterData, int>("lowGravAmount");

        /// <summary>
        /// State bits gathered since the last sample.
        /// </summary>
        private static int _state;
        /// <summary>
        /// Cannon flag of the previous frame, for edge detection.
        /// </summary>
        private static bool _wasCannon;
        /// <summary>
        /// Last local character seen; Send also takes the player color from it.
        /// </summary>
        private static Character _me;
        private static float _spawnedAt;
        internal static string Cause;     // item effects set this around their teleport calls
        internal static float JetUntil;   // the jetpack flies the rider for a moment after each burn
        internal static float LavaUntil;  // the lava launch flies the rider for the start of its flight

        // held item, checked cheaply: gliding counts only while the item may glide
        private static Item _item;
        private static Glider _glider;
        private static Parasol _parasol;

        /// <summary>
        /// End of the Hooked window set by HookedNow.
        /// </summary>
        private static float _hookedUntil;

        // ----- player properties set by mods that bring their own menus, for the review -----
        private static readonly string[] MenuKeys =
        {
            "CherryUser", "CherryOwner",
            "AtlUser", "AtlOwner",
        };

        /// <summary>
        /// Entries found by ScanMenus, cleared on each new ticket and copied into the report.
        /// </summary>
        private static readonly HashSet<string> Menus = new HashSet<string>();
    }

    /// <summary>
    /// Postfix on the jetpack RPC: a burn with fuel left by the local rider sets JetUntil one
    /// second ahead, which StateOf counts as Knocked. Exceptions are caught and dropped so the
    /// trace never interrupts the RPC.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement), "JetpackRPC")]
    internal static class FinalAscentTraceJetpack
    {
        private static void Postfix(CharacterMovement __instance, float fuel)
        {
            try
            {
                Character rider = __instance != null ? Owner(__instance) : null;
                if (fuel > 0f && rider != null && rider.IsLocal) FinalAscentTrace.JetUntil = Time.time + 1f;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the movement component's private character field to find the rider.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterMovement, Character> Owner =
            AccessTools.FieldRefAccess<CharacterMovement, Character>("character");
    }
}
