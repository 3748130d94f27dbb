/*
 * Keeps one shared, ranked daily run consistent across a Photon room. The host writes the start,
 * finish, run ticket and result verdict into room custom properties. Every client records stage
 * splits, its own affliction, pass-out and death counts, and its consent and online flags in
 * properties that Frame maintains. Frame runs once per frame and drives the pipeline in order:
 * room and host checks, publishing own flags, pushing stats, relaying verdicts, watching splits
 * and guarding the host's own values, then the ticket request, the participation join and the
 * checkpoint stamp queue. HTTP callbacks only enqueue answers into concurrent queues, which the
 * next Frame drains. ResetRun clears per-run state whenever a new run begins, and Submit builds
 * the host's final leaderboard report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// All state is static and per process; it belongs to one room and one run until ResetRun
    /// clears it, and most entry points return early unless FinalAscentDaily.Running is true.
    /// </summary>
    internal static class FinalAscentDailyRun
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Room property keys for the host's run start and finish, both stored as
        /// PhotonNetwork.Time doubles.
        /// </summary>
        internal const string StartKey = "FAdt0";
        internal const string EndKey = "FAdt1";
        /// <summary>
        /// Each split is a room property named from this prefix plus the stage number, so stage 3
        /// is stored under "FAds3" and the Nadir under the prefix plus 127.
        /// </summary>
        private const string SplitPrefix = "FAds";
        private const string VerdictKey = "FAdres";

        /// <summary>
        /// Values the host writes under VerdictKey; the two prefixed forms take a reason code
        /// appended, e.g. Rejected plus "timing" gives "rejected:timing".
        /// </summary>
        internal const string Sending = "sending";
        internal const string Sent = "sent";
        internal const string Rejected = "rejected:";
        internal const string UnrankedVerdict = "unranked";
        internal const string UnrankedBecause = "unranked:";

        internal const string TicketKey = "FAdtk";

        /// <summary>
        /// AskTicket stops requesting a ticket once more than this many seconds of run time have
        /// passed since the start.
        /// </summary>
        private const double TicketWindow = 60.0;
        private static bool _ticketAsking;
        private static float _ticketNextTry;
        private static float _ticketTickAt;

        /// <summary>
        /// This machine's own start and finish, set only while it is the host; they take precedence
        /// over the room values in Start and End.
        /// </summary>
        private static double? _ownT0;
        private static double? _ownT1;
        /// <summary>
        /// Time.unscaledTime of the last own write or restore of each guarded value; Hold waits its
        /// grace periods from these moments.
        /// </summary>
        private static float _ownT0At;
        private static float _ownT1At;
        /// <summary>
        /// Number of game ends seen in the current run; a finish read from the room only counts
        /// once at least one has been seen.
        /// </summary>
        private static int _endsSeen;
        private static float _ownTicketAt;
        /// <summary>
        /// PhotonNetwork.Time of this machine's first biome title; it is reported to the server as
        /// the participation reference.
        /// </summary>
        private static double? _ownTitleAt;

        /// <summary>
        /// Hold writes each own room value back at most three times per run; it waits HoldGrace
        /// seconds after a write before comparing, and a missing value is only treated as a
        /// deviation after MissingGrace seconds.
        /// </summary>
        private const int MostRestores = 3;
        private const float HoldGrace = 3.0f;
        private const float MissingGrace = 10f;
        private static int _restoredT0;
        private static int _restoredT1;
        private static int _restoredTicket;

        private static float _watchAt;

        /// <summary>
        /// The room name and the away flag let RoomCheck tell a new room from a return to the same
        /// room. _stateStart and _stateRunId remember which run the kept state belongs to.
        /// </summary>
        private static string _roomName;
        private static double? _stateStart;
        private static bool _away;
        private static bool _recheck;

        /// <summary>
        /// Whether the run was started through NewRun and whether this machine was host at that
        /// moment; TitleShown and TicketFrame use both to decide who owns the start.
        /// </summary>
        private static bool _fromLoad;
        private static bool _hostAtLoad;
        private static bool _ownStartWaitLogged;

        /// <summary>
        /// A room start no more than this many seconds from the own first title is adopted as the
        /// own start instead of being overwritten.
        /// </summary>
        private const double StartTolerance = 2.0;
        /// <summary>
        /// Note caps: at most 32 notes of ordinary kinds in total, at most three of each frequent
        /// kind, and one of each always kind.
        /// </summary>
        private const int MostNotes = 32;
        private const int MostPerFrequent = 3;
        private const string ForcedWinNote = "forcedwin";
        private const string TakeoverNote = "takeover";

        /// <summary>
        /// After the backoff table runs out, a failed join is retried every 30 s; ten refusals
        /// under the same ticket stop further attempts.
        /// </summary>
        private const float JoinEvery = 30f;
        private const int JoinMostRefusals = 10;
        private static bool _joinedListed;
        private static bool _joinWantListed;
        private static int _joinRefusals;
        private static bool _joinStopLogged;

        private static int _joinFails;
        private static float _joinNextAt;
        private static int _joinSeq;
        private static bool _joinBusy;
        private static bool _joinGaveUp;
        private static bool _joinWaitLogged;

        /// <summary>
        /// Join waits after the first, second and third failure; from the fourth failure on the
        /// wait is JoinEvery.
        /// </summary>
        private static readonly float[] JoinBackoff = { 1.0f, 3.0f, 10.0f };
        /// <summary>
        /// Filled by HTTP callbacks and drained only in JoinFrame.
        /// </summary>
        private static readonly ConcurrentQueue<JoinAnswer> JoinAnswers = new ConcurrentQueue<JoinAnswer>();
        /// <summary>
        /// _joinedFor is the ticket the server confirmed participation for; _joinWantTicket is the
        /// ticket the current attempt series targets.
        /// </summary>
        private static string _joinedFor = "";
        private static string _joinWantTicket = "";

        /// <summary>
        /// The stage number used for the finish stamp; LegacyStamps skips negative split keys so
        /// the finish is queued only from End.
        /// </summary>
        private const int Finish = -1;
        /// <summary>
        /// A stamp expires 30 s after its event, gets at most three sends, and waits 1 s after a
        /// failed answer before it is sent again.
        /// </summary>
        private const float StampLate = 30f;
        private const int StampTries = 3;
        private const float StampAgainAfter = 1f;
        private static bool _noSessionLogged;

        private static readonly List<StampJob> StampJobs = new List<StampJob>();
        private static readonly ConcurrentQueue<StampAnswer> StampAnswers = new ConcurrentQueue<StampAnswer>();
        /// <summary>
        /// Stages already queued under the current stamp ticket; QueueStamp refuses a stage found
        /// here, so each stage is sent at most once per ticket.
        /// </summary>
        private static readonly HashSet<int> StampedStages = new HashSet<int>();
        private static string _stampTicket = "";
        /// <summary>
        /// The ticket LegacyStamps last prepared for; when it changes, earlier splits of an adopted
        /// ticket are marked as stamped.
        /// </summary>
        private static string _legacyFor = "";

        // how far up this machine has itself sent a stamp
        private static int _ownTop = -1;

        /// <summary>
        /// Player property keys: packed stats, consent flag, published Steam id and online flag.
        /// </summary>
        internal const string StatsKey = "FAdst";
        internal const string ConsentKey = "FAdok";
        internal const string SteamKey = "FAdid";
        internal const string OnlineKey = "FAon";
        /// <summary>
        /// Stats are pushed at most once every 5 s while they change.
        /// </summary>
        private const float PushEvery = 5f;
        private static int _passOuts;
        private static int _deaths;
        private static bool _dirty;
        private static float _pushAt;
        private static bool _sharedConsent;
        /// <summary>
        /// Nullable so the first comparison in Frame never matches and the flags are always
        /// published once.
        /// </summary>
        private static bool? _consentShown;
        private static bool? _onlineShown;
        /// <summary>
        /// Counts Reshare calls; only the first five are logged.
        /// </summary>
        private static int _reshared;
        /// <summary>
        /// Set by the first biome title; Fits rejects every split time until then.
        /// </summary>
        private static bool _titleSeen;

        /// <summary>
        /// Seconds of tolerance beyond the run length within which a split time still fits.
        /// </summary>
        private const double SplitSlack = 5.0;
        private const int NadirKey = 127;
        /// <summary>
        /// Caps applied by Tidy: 32 afflictions, amounts clamped to 0..500, pass-outs and deaths
        /// clamped to 0..500.
        /// </summary>
        private const int MostAfflictions = 32;
        private const float MostBars = 500.0f;
        private const int MostCount = 500;

        /// <summary>
        /// Verdicts and tickets arrive from HTTP callbacks keyed by the run start they were
        /// requested for, so a late answer for an earlier run can be recognised and dropped.
        /// </summary>
        private static readonly ConcurrentQueue<KeyValuePair<double, string>> Verdicts = new ConcurrentQueue<KeyValuePair<double, string>>();
        private static readonly ConcurrentQueue<KeyValuePair<double, string>> Tickets = new ConcurrentQueue<KeyValuePair<double, string>>();
        private static string _ownTicket = "";
        /// <summary>
        /// First-seen split time per stage, in seconds since the start; later room changes of the
        /// same split are only logged.
        /// </summary>
        private static readonly Dictionary<int, double> SeenSplits = new Dictionary<int, double>();
        /// <summary>
        /// Stages whose room split changed after being seen; each is logged once.
        /// </summary>
        private static readonly HashSet<int> ChangedSplits = new HashSet<int>();
        private static Guid _stateRunId = Guid.Empty;
        /// <summary>
        /// Actor number of the last known host, -1 while outside a room; MasterCheck compares
        /// against it.
        /// </summary>
        private static int _masterActor = -1;
        private static readonly List<FinalAscentScoreboard.Note> Notes = new List<FinalAscentScoreboard.Note>();
        private static readonly HashSet<string> NotesCapped = new HashSet<string>();
        private static readonly Dictionary<CharacterAfflictions.STATUSTYPE, float> Status = new Dictionary<CharacterAfflictions.STATUSTYPE, float>();
        /// <summary>
        /// _for is the start the stat counters belong to; _submitted is the start of the run
        /// already submitted, which blocks a second submission.
        /// </summary>
        private static double _for = -1;
        private static double _submitted = -1;

        [Serializable]
        internal sealed class Accepted { public bool accepted; }

        /// <summary>
        /// One answer to a join post; Seq is compared to _joinSeq so only the answer to the latest
        /// request is applied.
        /// </summary>
        private sealed class JoinAnswer
        {
            internal int Seq;
            internal string Ticket;
            internal bool Listed;
            internal bool Ok;
            internal bool Refused;
            internal string Error;
        }

        /// <summary>
        /// One queued checkpoint: Elapsed is run time in seconds, At is Time.unscaledTime of the
        /// event, Busy is true while a post is in flight, and Legacy marks stamps the host sends
        /// without a verified session.
        /// </summary>
        private sealed class StampJob
        {
            internal int Stage;
            internal double Elapsed;
            internal float At;
            internal int Attempts;
            internal float NextAt;
            internal bool Busy;
            internal bool Legacy;
        }

        /// <summary>
        /// Answer to a checkpoint post; it carries the job object itself so StampAnswered can find
        /// it in StampJobs.
        /// </summary>
        private sealed class StampAnswer
        {
            internal StampJob Job;
            internal bool Ok;
            internal string Error;
        }

        /// <summary>
        /// The room's verdict string; a missing key or a non-string value gives "".
        /// </summary>
        internal static string Verdict
        {
            get
            {
                object value;
                return Room != null && Room.TryGetValue(VerdictKey, out value) ? value as string ?? "" : "";
            }
        }

        /// The server-assigned run ticket: this machine's own one, otherwise the one in the room.
        internal static string Ticket
        {
            get { return _ownTicket.Length > 0 ? _ownTicket : RoomTicket; }
        }

        private static string RoomTicket
        {
            get
            {
                object value;
                return Room != null && Room.TryGetValue(TicketKey, out value) ? value as string ?? "" : "";
            }
        }

        /// This machine's server confirmation of participation under the current ticket.
        internal static bool Joined
        {
            get { return _joinedFor.Length > 0 && _joinedFor == Ticket; }
        }

        /// <summary>
        /// Maps a server rejection reason to the short code appended to Rejected; null or unknown
        /// text gives "other", e.g. "closed" gives "closed" and "steam unverified" gives
        /// "unverified".
        /// </summary>
        private static string ReasonCode(string reason)
        {
            switch (reason ?? "")
            {
                case "timing mismatch": return "timing";
                case "timing unverified":
                case "steam unverified":
                case "no run ticket": return "unverified";
                case "mod version not allowed": return "version";
                case "closed": return "closed";
                case "mods not allowed": return "mods";
                case "other generation":
                case "not a current daily seed": return "seed";
                case "too many submissions": return "rate";
                default: return "other";
            }
        }

        /// <summary>
        /// Accepts a split time only after the own first title, with a known start, and when it is
        /// non-negative and no later than the run length plus 5 s. Before the finish the limit is
        /// the time elapsed so far. Example: a 600 s run accepts splits up to 605 s.
        /// </summary>
        private static bool Fits(double t)
        {
            var start = Start;
            if (!_titleSeen || !start.HasValue || t < 0) return false;
            var seconds = Seconds;
            var limit = seconds.HasValue ? seconds.Value : Between(start.Value, PhotonNetwork.Time);
            return t <= limit + SplitSlack;
        }

        /// <summary>
        /// Null outside a room, so every reader of room properties treats "not in a room" like "no
        /// value".
        /// </summary>
        private static Hashtable Room
        {
            get { return !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ? null : PhotonNetwork.CurrentRoom.CustomProperties; }
        }

        /// <summary>
        /// Only double values count; a key holding null or another type reads as null.
        /// </summary>
        private static double? Read(string key)
        {
            var room = Room;
            object value;
            if (room != null && room.TryGetValue(key, out value) && value is double) return (double)value;
            return null;
        }

        internal static double? Start
        {
            // The own start wins over the room's, so a start rewritten by another client does not
            // change this host's clock.
            get { return _ownT0.HasValue ? _ownT0 : Read(StartKey); }
        }

        private static double? End
        {
            get
            {
                // A finish in the room counts only after EndSeen has recorded a game end, so a
                // finish left over before the end is ignored.
                if (_ownT1.HasValue) return _ownT1;
                return _endsSeen <= 0 ? null : Read(EndKey);
            }
        }

        /// <summary>
        /// Run length from start to finish, null while either is missing.
        /// </summary>
        internal static double? Seconds
        {
            get
            {
                var start = Start;
                var end = End;
                if (!start.HasValue || !end.HasValue) return null;
                return Between(start.Value, end.Value);
            }
        }

        /// <summary>
        /// Host-only reset of the run's room values; setting a custom property to null removes it,
        /// and every split key found in the room is cleared too.
        /// </summary>
        internal static void ClearClock()
        {
            var room = Room;
            if (room == null) return;
            if (!PhotonNetwork.IsMasterClient) return;
            var clear = new Hashtable { { StartKey, null }, { EndKey, null }, { TicketKey, null }, { VerdictKey, null } };
            foreach (var key in room.Keys)
            {
                if (key is string name && name.StartsWith(SplitPrefix, StringComparison.Ordinal)) clear[name] = null;
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(clear);
        }

        /// <summary>
        /// Elapsed seconds between two PhotonNetwork.Time readings, allowing for the clock wrapping
        /// at 4294967.296 s. Example: from 4294960.0 to 5.0 the raw difference is -4294955.0, and
        /// adding the wrap period gives 12.296 s.
        /// </summary>
        internal static double Between(double from, double to)
        {
            var d = to - from;
            return d < 0 ? d + 4294967.296 : d;
        }

        /// <summary>
        /// ResetRun clears _fromLoad and _hostAtLoad, so they are set only afterwards; this marks
        /// the run as started by this machine's load.
        /// </summary>
        internal static void NewRun()
        {
            ResetRun("new run");
            _fromLoad = true;
            _hostAtLoad = PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// Clears all per-run state: clock, ticket, splits, notes, join and stamp progress. The
        /// stat counters are not cleared here; Counting resets them when the start changes.
        /// </summary>
        private static void ResetRun(string why)
        {
            _fromLoad = false;
            _hostAtLoad = false;
            _ownStartWaitLogged = false;
            _stateStart = null;
            _stateRunId = Guid.Empty;
            _recheck = false;
            _titleSeen = false; _ownTitleAt = null;
            _ownT0 = null;
            _ownT1 = null; _endsSeen = 0;
            _ownTicket = "";
            SeenSplits.Clear();
            ChangedSplits.Clear();
            _restoredT0 = 0;
            _restoredT1 = 0;
            _restoredTicket = 0;
            Notes.Clear();
            NotesCapped.Clear();
            _joinedFor = "";
            _joinWantTicket = "";
            _joinWantListed = false;
            _joinRefusals = 0;
            _joinStopLogged = false;
            _joinFails = 0;
            _joinNextAt = 0;
            _joinSeq++; // no old async answer confuses the next start.
            _joinBusy = false;
            _joinGaveUp = false; _joinWaitLogged = false;
            StampJobs.Clear();
            StampedStages.Clear();
            _stampTicket = "";
            _legacyFor = "";
            _ownTop = -1;
            _noSessionLogged = false;
            Plugin.Log.LogInfo(Tag + " Daily map: run state cleared (" + why + ").");
        }

        /// <summary>
        /// Only the first biome title of a run counts. It sets the participation reference and, for
        /// a host that loaded the run itself, decides the run start.
        /// </summary>
        internal static void TitleShown(string text)
        {
            var first = !_titleSeen;
            _titleSeen = true;
            if (!first || !FinalAscentDaily.Running) return;
            _ownTitleAt = PhotonNetwork.Time;
            Plugin.Log.LogInfo(Tag + " Daily map: own first biome title '" + text + "' - participation measures from here.");
            // Late joiners, runs not started via NewRun, non-hosts and a host that already has its
            // own start keep the existing start.
            if (FinalAscentRoom.JoinedLate || !_fromLoad || !PhotonNetwork.IsMasterClient || _ownT0.HasValue) return;
            var now = PhotonNetwork.Time;
            var rooms = Read(StartKey);
            // A start already in the room when this machine was not host at load belongs to the
            // previous host and is kept as is.
            if (rooms.HasValue && !_hostAtLoad)
            {
                Plugin.Log.LogInfo(Tag + " Daily map: host post inherited before the own first title - room start applies "
                    + "(" + string.Format("{0:0.##}", Apart(rooms.Value, now)) + " s apart), no own clock.");
                return;
            }
            _ownT0At = Time.unscaledTime;
            // A room start within 2 s of now is taken over as the own start instead of being
            // rewritten.
            if (rooms.HasValue && Apart(rooms.Value, now) <= StartTolerance)
            {
                _ownT0 = rooms.Value;
                Plugin.Log.LogInfo(Tag + " Daily map: clock runs from '" + text + "' - room start already existed and fits "
                    + "(" + string.Format("{0:0.##}", Apart(rooms.Value, now)) + " s apart), adopted.");
                return;
            }
            // Otherwise the own start is now; if the room held a different start, that value was
            // not written by this machine, which is recorded as a note.
            _ownT0 = now;
            var room = PhotonNetwork.CurrentRoom;
            var write = new Hashtable { { StartKey, now } };
            room.SetCustomProperties(write);
            if (!rooms.HasValue) { Plugin.Log.LogInfo(Tag + " Daily map: clock runs from '" + text + "'."); return; }
            AddNote("roomwrite", "key=FAdt0");
            Plugin.Log.LogWarning(Tag + " Daily map: clock runs from '" + text + "' - the room already had a start "
                + "" + string.Format("{0:0.#}", Apart(rooms.Value, now)) + " s off (not self-written), own one written back.");
        }

        /// <summary>
        /// Circular distance between two clock readings, the shorter way around the wrap. Example:
        /// 10.0 and 4294967.0 give Between 4294957.0, and the minimum with 4294967.296 minus that
        /// is 10.296 s.
        /// </summary>
        private static double Apart(double a, double b) { var d = Between(a, b); return Math.Min(d, 4294967.296 - d); }

        /// <summary>
        /// Writes a stage split into the room unless a fitting split for that stage already exists
        /// there. Nothing is written once the run has an end.
        /// </summary>
        internal static void StageReached(int key)
        {
            var start = Start;
            var room = Room;
            if (!FinalAscentDaily.Running || !start.HasValue || room == null || End.HasValue) return;
            var name = SplitPrefix + key;
            if (room.TryGetValue(name, out var stored) && stored is double done && Fits(done)) return;
            var now = Between(start.Value, PhotonNetwork.Time);
            // An earlier own sighting is kept unless it no longer fits, so SeenSplits holds the
            // first valid time.
            if (!SeenSplits.TryGetValue(key, out var seen) || !Fits(seen)) SeenSplits[key] = now;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { name, now } });
        }

        /// <summary>
        /// Only the host writes the Nadir split.
        /// </summary>
        internal static void NadirReached() { if (PhotonNetwork.IsMasterClient) StageReached(NadirKey); }

        internal static void OwnNadir() { OwnStage(NadirKey, false); }

        /// <summary>
        /// Queues this machine's own checkpoint stamp for a stage. Stamps only move upward: a stage
        /// at or below the highest already handled is ignored.
        /// </summary>
        internal static void OwnStage(int key, bool needAlive = true)
        {
            if (!FinalAscentDaily.Running || !FinalAscentScoreboard.Listed || FinalAscentAllowList.Unranked) return;
            var run = Start;
            if (!run.HasValue || End.HasValue) return;
            if (key <= _ownTop)
            {
                Plugin.Detail(Tag + " Daily map: stage " + key + " already experienced (up to " + _ownTop + ") - no second stamp.");
                return;
            }
            // _ownTop is raised before the alive check, so a stage reached while dead is not
            // stamped later either.
            _ownTop = key;
            var mine = Character.localCharacter;

            if (needAlive && (mine == null || mine.data == null || mine.data.dead))
            {
                Plugin.Log.LogInfo(Tag + " Daily map: " + StageName(key) + " reached, own character dead - no own stamp.");
                return;
            }
            // Aligns the stamp queue with the current ticket before queuing, so the job is not
            // discarded by a ticket switch.
            SyncStampTicket(Ticket);
            QueueStamp(key, Between(run.Value, PhotonNetwork.Time), false);
        }

        /// <summary>
        /// Queues the own finish stamp; unlike OwnStage it does not require Running, an unfinished
        /// run or a living character.
        /// </summary>
        private static void OwnFinish() { var start = Start; if (!FinalAscentScoreboard.Listed || FinalAscentAllowList.Unranked || !start.HasValue) return;
            SyncStampTicket(Ticket);
            QueueStamp(Finish, Between(start.Value, PhotonNetwork.Time), false); }

        /// <summary>
        /// Host-only: writes the finish into the room once per run, from the first game end that
        /// has a winner.
        /// </summary>
        internal static void Finished()
        {
            if (!FinalAscentDaily.Running || !PhotonNetwork.IsMasterClient) return;
            if (!Start.HasValue || _ownT1.HasValue) return;
            // With more than one game end seen and a finish already in the room, the earlier
            // finish is kept.
            if (_endsSeen > 1 && Read(EndKey).HasValue)
            {
                Plugin.Log.LogInfo(Tag + " Daily map: another game end - the first one's finish stays.");
                return;
            }
            var now = PhotonNetwork.Time;
            _ownT1 = now;
            _ownT1At = Time.unscaledTime;
            var room = PhotonNetwork.CurrentRoom;
            var write = new Hashtable { { EndKey, now } };
            room.SetCustomProperties(write);
            Plugin.Log.LogInfo(Tag + " Daily map: finish after " + Clock(Between(Start.Value, now)) + ".");
        }

        /// <summary>
        /// Counts game ends; on the first one, a finish already present in the room becomes valid
        /// through End.
        /// </summary>
        internal static void EndSeen() { if (FinalAscentDaily.Running) _endsSeen++; if (FinalAscentDaily.Running && _endsSeen == 1 && !_ownT1.HasValue) { if (Read(EndKey).HasValue) Plugin.Log.LogInfo(Tag + " Daily map: finish was already in the room before the game end - valid only now."); } }

        /// <summary>
        /// Handles a game end. The forced-win check runs before Finished sets the own finish, so a
        /// forced win is only ignored when the own finish came from an earlier game end.
        /// </summary>
        internal static void GameEnded(bool forced, int winners, int atPeak, bool mine)
        {
            if (!FinalAscentDaily.Running) return;
            Plugin.Log.LogInfo(Tag + " Daily map: game end - " + winners + " winners, " + atPeak + " of them really at the finish, own character " + (mine ? "at the finish" : "not at the finish") + (forced ? ", FORCED win." : "."));
            if (forced && _ownT1.HasValue)
            {
                var start = Start;
                Plugin.Log.LogWarning(Tag + " Daily map: forced win after the own finish" + (start.HasValue ? " (" + Clock(Between(start.Value, _ownT1.Value)) + ")" : "") + " - ignored, no note.");
            }
            else if (forced)
                AddNote(ForcedWinNote, "winners=" + winners.ToString(CultureInfo.InvariantCulture) + " atpeak=" + atPeak.ToString(CultureInfo.InvariantCulture));
            // The own finish stamp is queued before the host records the finish.
            if (mine) OwnFinish();
            if (winners > 0) Finished();
        }

        /// <summary>
        /// A living character counts as a real winner in a mini run, while in the Nadir, when
        /// hanging on a helicopter rope, or when MountainProgressHandler reports it at the peak.
        /// </summary>
        internal static bool ReallyWon(Character c)
        {
            if (c == null || c.data == null || c.data.dead) return false;
            MapHandler map = Singleton<MapHandler>.Instance;
            if (RunSettings.isMiniRun || (map != null && map.inNadir)) return true;
            if (c.data.isRopeClimbing && c.data.heldRope != null && c.data.heldRope.isHelicopterRope) return true;
            MountainProgressHandler mountain = Singleton<MountainProgressHandler>.Instance;
            return mountain != null && mountain.IsAtPeak(c.Center);
        }

        internal static void RunIdRefused(string guid)
        {
            Plugin.Log.LogWarning(Tag + " RunId call to the host refused (received " + Short(guid) + ", own " + Short(FinalAscentRunIdKeep.Text) + ") - the host assigns that itself.");
            if (FinalAscentDaily.Running) AddNote("runid", "got=" + Short(guid));
        }
        /// <summary>
        /// Shortens an id for logs: dashes are removed and at most 8 characters are kept, e.g.
        /// "1a2b3c4d-5e6f" gives "1a2b3c4d"; an empty or null id gives "-".
        /// </summary>
        private static string Short(string id) { id = (id ?? "").Replace("-", ""); return id.Length == 0 ? "-" : (id.Length <= 8 ? id : id.Substring(0, 8)); }

        /// <summary>
        /// Records a run note unless an identical kind and detail already exists. Always kinds are
        /// kept once, frequent kinds up to three times each, and all other kinds share a limit of
        /// 32. Each cap is logged once, using "" in NotesCapped for the shared limit.
        /// </summary>
        internal static void AddNote(string kind, string detail)
        {
            kind = kind ?? ""; detail = detail ?? "";
            var same = 0; var rest = 0;
            foreach (var one in Notes)
            {
                if (one.kind == kind) { if (one.detail == detail) return; same++; }
                if (!Always(one.kind) && !Frequent(one.kind)) rest++;
            }
            if (Always(kind) ? same > 0 : Frequent(kind) ? same >= MostPerFrequent
                : rest >= MostNotes)
            {
                if (!Always(kind) && !Frequent(kind) && NotesCapped.Add(""))
                    Plugin.Log.LogWarning(Tag + " Daily map: " + MostNotes + " other notes reached - further ones are no longer recorded.");
                else if (Frequent(kind) && NotesCapped.Add(kind))
                    Plugin.Log.LogWarning(Tag + " Daily map: " + MostPerFrequent + " '" + kind + "' notes reached - further ones of this kind " + "are no longer recorded.");
                return;
            }
            var run = Start;
            // Note time is run time rounded to 0.1 s, or -1 without a start or outside a room.
            var now = run.HasValue && PhotonNetwork.InRoom
                ? Math.Round(Between(run.Value, PhotonNetwork.Time), 1) : -1;
            Notes.Add(new FinalAscentScoreboard.Note { t = now, kind = kind, detail = detail });
            Plugin.Log.LogInfo(Tag + " Daily map: note '" + kind + "' (" + detail + ") recorded at run time " + now + " s.");
        }
        private static bool Always(string kind) { return kind == ForcedWinNote || kind == TakeoverNote; }
        private static bool Frequent(string kind) { return kind == "foreignprops" || kind == "roomwrite" || kind == "runid"; }

        /// A foreign hand rewrote this machine's own player properties; they are written again.
        internal static void Reshare(string why)
        {
            _sharedConsent = false;
            _dirty = true;
            _pushAt = 0;
            _reshared++;
            if (_reshared <= 5)
                Plugin.Log.LogWarning(Tag + " Own player properties written by a foreign hand (" + why + ") - will be rewritten.");
        }

        /// <summary>
        /// Sums affliction amounts per type for the current run, leaving out Weight; like every
        /// other counter it only counts while Counting allows.
        /// </summary>
        internal static void Noted(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (type == CharacterAfflictions.STATUSTYPE.Weight || !Counting()) return;
            Status.TryGetValue(type, out var had);
            Status[type] = had + amount;
            _dirty = true;
        }

        internal static void PassedOut() { if (Counting()) { _passOuts++; _dirty = true; } }
        internal static void Died() { if (Counting()) { _deaths++; _dirty = true; } }

        /// <summary>
        /// Counting runs between a known start and the finish. A new start value resets the
        /// counters first, e.g. counters gathered under start 1200.5 are cleared the first time
        /// start 1350.0 is seen.
        /// </summary>
        private static bool Counting()
        {
            var start = Start;
            if (!FinalAscentDaily.Running || !start.HasValue || End.HasValue) return false;
            if (start.Value != _for)
            {
                _for = start.Value;
                Status.Clear();
                _passOuts = 0;
                _deaths = 0;
            }
            return true;
        }

        /// <summary>
        /// Per-frame driver; the steps run in a fixed order so verdicts, tickets and stamps see the
        /// room state checked in the same frame.
        /// </summary>
        internal static void Frame()
        {
            // Outside a room, the away flag makes RoomCheck treat the next room frame as a return,
            // and the consent flags are published again.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null || PhotonNetwork.CurrentRoom == null)
            {
                _sharedConsent = false;
                _masterActor = -1;
                _away = true;
                return;
            }
            RoomCheck();
            MasterCheck();
            var listed = FinalAscentScoreboard.Listed;
            var allowed = FinalAscentScoreboard.Allowed;
            // Own flags are published once after joining and again whenever consent or online
            // permission changes; the Steam id is shared only while online is allowed.
            if (!_sharedConsent || _consentShown != listed || _onlineShown != allowed)
            {
                _sharedConsent = true;
                _consentShown = listed;
                _onlineShown = allowed;
                var steamId = allowed ? AscentTitle.SteamId() ?? "" : "";
                var write = new Hashtable { { ConsentKey, listed }, { SteamKey, steamId }, { OnlineKey, allowed } };
                // Withdrawing consent also removes the stats property.
                if (!listed) write[StatsKey] = null;
                PhotonNetwork.LocalPlayer.SetCustomProperties(write);
            }
            if (_dirty && listed && Time.unscaledTime >= _pushAt) Push();
            while (Verdicts.TryDequeue(out var verdict))
            {
                // Only the host writes a verdict, and only if the run it was computed for is still
                // the current start.
                if (PhotonNetwork.IsMasterClient && Start == verdict.Key)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { VerdictKey, verdict.Value } });
            }
            Watch();
            SyncStampTicket(Ticket);
            TicketFrame();
            JoinFrame();
            StampFrame();
        }

        /// <summary>
        /// Detects a different room or a return to the same room and decides whether the run state
        /// still applies.
        /// </summary>
        private static void RoomCheck()
        {
            var name = PhotonNetwork.CurrentRoom.Name ?? "";
            var back = _away;
            _away = false;
            if (name != _roomName)
            {
                _roomName = name;
                ResetRun("other room");
                return;
            }
            // On return, a cleared room start, or one that differs by more than 1 ms from the
            // remembered start, means a new run.
            if (back && _stateStart.HasValue)
            {
                var rooms = Read(StartKey);
                if (!rooms.HasValue || Apart(rooms.Value, _stateStart.Value) > 0.001)
                {
                    ResetRun(!rooms.HasValue ? "back in the room, the room clock has been cleared meanwhile - new run"
                        : string.Format("back in the room, room start differs by {0:0.#} s - new run", Apart(rooms.Value, _stateStart.Value)));
                    return;
                }
            }
            if (back)
            {
                // A RunId remembered before leaving is compared once the scene reports one; until
                // then RoomCheck returns early every frame.
                _recheck = _stateRunId != Guid.Empty;
                if (_stateStart.HasValue || _recheck)
                    Plugin.Log.LogInfo(Tag + " Daily map: back in the room - room start " + (_stateStart.HasValue ? "fits" : "unknown") + (_recheck ? ", RunId is compared once the scene knows it." : "."));
            }
            var runId = RunManager.Instance != null ? RunManager.Instance.RunId : Guid.Empty;
            if (_recheck)
            {
                if (runId == Guid.Empty) return;
                _recheck = false;
                if (runId != _stateRunId)
                {
                    ResetRun("back in the room, different RunId - new run");
                    return;
                }
                Plugin.Log.LogInfo(Tag + " Daily map: back in the room, same run - run state stays.");
                return;
            }
            // Remembers the run this state belongs to: the own start, otherwise the first room
            // start seen.
            if (_ownT0.HasValue) _stateStart = _ownT0;
            else if (!_stateStart.HasValue) _stateStart = Read(StartKey);
            // The RunId is bound to the state only once a ticket exists, so a run that never got
            // one is compared by start alone.
            if (_stateRunId == Guid.Empty && runId != Guid.Empty && Ticket.Length > 0) _stateRunId = runId;
        }

        /// <summary>
        /// Detects a change of host: a new host after the old one left is logged only, while a
        /// change with the old host still active in the room is recorded as a takeover note.
        /// </summary>
        private static void MasterCheck()
        {
            var master = PhotonNetwork.MasterClient;
            var actor = master != null ? master.ActorNumber : -1;
            if (actor <= 0 || actor == _masterActor) return;
            var old = _masterActor;
            _masterActor = actor;
            // The first host seen in a room is just remembered, not treated as a change.
            if (old <= 0) return;
            var players = PhotonNetwork.CurrentRoom.Players;
            var oldStays = players != null && players.TryGetValue(old, out var previous) && previous != null && !previous.IsInactive;
            var local = master.IsLocal ? "local=new" : PhotonNetwork.LocalPlayer.ActorNumber == old ? "local=old" : "local=other";
            if (!oldStays)
            {
                Plugin.Log.LogInfo(Tag + " Host change from actor " + old + " to " + actor + " - the old one left (" + local + "), no note.");
                if (master.IsLocal && FinalAscentDaily.Running)
                {
                    var ticket = Ticket;
                    Plugin.Log.LogInfo(Tag + " Daily map: host post inherited - start " + (_ownT0.HasValue ? "own" : "from the room")
                        + ", ticket " + (_ownTicket.Length > 0 ? "own" : ticket.Length > 0 ? "from the room" : "missing")
                        + ", participation " + (Joined ? "confirmed" : "open") + " - own stamps continue.");
                }
                return;
            }
            Plugin.Log.LogWarning(Tag + " Host change from actor " + old + " to " + actor + " while the old one is still in the room - takeover (" + local + ").");
            if (FinalAscentDaily.Running) AddNote(TakeoverNote, "old master still in room, " + local);
        }

        /// <summary>
        /// Runs at most once per second. Every client records room splits it has not seen yet; the
        /// host then writes back its own start, finish and ticket if the room deviates.
        /// </summary>
        private static void Watch()
        {
            if (!FinalAscentDaily.Running || Time.unscaledTime < _watchAt) return;
            _watchAt = Time.unscaledTime + 1f;
            var room = Room;
            if (room == null) return;
            foreach (var key in room.Keys)
            {
                if (key is string name && name.StartsWith(SplitPrefix, StringComparison.Ordinal)
                    && int.TryParse(name.Substring(SplitPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stage)
                    && room[key] is double done && Fits(done))
                {
                    // A split already seen keeps its first value; a later different room value is
                    // only logged, once per stage.
                    if (!SeenSplits.TryGetValue(stage, out var seen)) SeenSplits[stage] = done;
                    else if (Math.Abs(seen - done) > 0.001 && ChangedSplits.Add(stage))
                        Plugin.Log.LogInfo(Tag + " Daily map: split " + stage + " in the room changed afterwards (" + string.Format("{0:0.###} -> {1:0.###}", seen, done) + " s) - the one seen first applies.");
                }
            }
            if (!PhotonNetwork.IsMasterClient) return;
            Hashtable fix = null;
            Hold(room, StartKey, _ownT0, ref _ownT0At, ref _restoredT0, ref fix);
            Hold(room, EndKey, _ownT1, ref _ownT1At, ref _restoredT1, ref fix);
            Hold(room, TicketKey, _ownTicket.Length > 0 ? _ownTicket : null, ref _ownTicketAt, ref _restoredTicket, ref fix);
            if (fix != null) PhotonNetwork.CurrentRoom.SetCustomProperties(fix);
        }

        /// <summary>
        /// Compares one own value with the room and queues a write-back into fix. Example: own
        /// start written at 100 s; at 102 s nothing is checked; at 104 s a missing value is still
        /// tolerated; at 111 s it is noted and restored (1/3), and the grace starts again from 111
        /// s.
        /// </summary>
        private static void Hold(Hashtable room, string key, object own, ref float since, ref int restored, ref Hashtable fix)
        {
            if (own == null || Time.unscaledTime - since < HoldGrace) return;
            room.TryGetValue(key, out var value);
            if (object.Equals(own, value) || (value == null && Time.unscaledTime - since < MissingGrace)) return;
            AddNote("roomwrite", "key=" + key);
            // The note is recorded even after the restore limit is reached, subject to the
            // per-kind cap in AddNote.
            if (restored >= MostRestores) return;
            restored++;
            since = Time.unscaledTime;
            if (fix == null) fix = new Hashtable();
            fix[key] = own;
            Plugin.Log.LogWarning(Tag + " Daily map: room value " + key + " deviates from the own (" + (value == null ? "missing" : "different") + ") - written back (" + restored + "/" + MostRestores + ").");
        }

        /// <summary>
        /// Host-side ticket handling, once per second: takes received tickets into the room,
        /// requests one while none applies, and prepares host stamps when no session exists.
        /// </summary>
        private static void TicketFrame()
        {
            if (!FinalAscentDaily.Running || !PhotonNetwork.IsMasterClient || !FinalAscentScoreboard.Listed || FinalAscentAllowList.Unranked) return;
            if (Time.unscaledTime < _ticketTickAt) return;
            _ticketTickAt = Time.unscaledTime + 1f;
            var start = Start;
            if (!start.HasValue || Room == null) return;
            // A host that loaded the run but has not seen its own title waits, so the ticket is
            // requested for its own start and not for a start left in the room.
            if (!_ownT0.HasValue && _fromLoad && _hostAtLoad && !_titleSeen && !FinalAscentRoom.JoinedLate)
            {
                if (!_ownStartWaitLogged)
                {
                    _ownStartWaitLogged = true;
                    Plugin.Log.LogWarning(Tag + " Daily map: room start is before the own first title (not self-written) - run ticket waits for the own start.");
                }
                return;
            }
            var ownStart = _ownT0.HasValue;
            while (Tickets.TryDequeue(out var got))
            {
                // A ticket is taken only for the current start and only while none applies. With
                // an own start only an own ticket counts, so a room ticket from an earlier host is
                // replaced.
                if (got.Key == start.Value && (ownStart ? _ownTicket : Ticket).Length == 0)
                {
                    _ownTicket = got.Value;
                    _ownTicketAt = Time.unscaledTime;
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { TicketKey, got.Value } });
                    Plugin.Log.LogInfo(Tag + " Daily map: run ticket received and put into the room " + string.Format("({0:0.#} s after the start).", Between(start.Value, PhotonNetwork.Time)));
                    continue;
                }
                Plugin.Log.LogInfo(Tag + " Daily map: late run ticket discarded - " + (got.Key != start.Value ? "belongs to another run." : "one already applies."));
            }
            var ticket = Ticket;
            // Without an applicable ticket, AskTicket decides whether a request is due.
            if ((ownStart ? _ownTicket : ticket).Length == 0)
            {
                AskTicket(start.Value);
                return;
            }
            SyncStampTicket(ticket);
            LegacyStamps(ticket, start.Value);
        }

        /// <summary>
        /// Without a verified session the host stamps splits and the finish itself. Only events
        /// from the last 30 s are queued; on an adopted ticket all earlier splits are marked as
        /// already stamped.
        /// </summary>
        private static void LegacyStamps(string ticket, double start)
        {
            if (FinalAscentAuth.Session.Length > 0) return;
            if (_legacyFor != ticket)
            {
                _legacyFor = ticket;
                if (ticket != _ownTicket)
                {
                    foreach (var stage in SeenSplits.Keys) StampedStages.Add(stage);
                    if (End.HasValue) StampedStages.Add(Finish);
                    Plugin.Log.LogInfo(Tag + " Daily map: adopted ticket - " + SeenSplits.Count + " earlier splits are not stamped retroactively.");
                }
            }
            var now = Between(start, PhotonNetwork.Time);
            List<KeyValuePair<int, double>> due = null;
            foreach (var split in SeenSplits)
            {
                // Example: a split at 100 s is queued while run time is below 130 s; at 131 s it
                // is skipped.
                if (split.Key >= 0 && !StampedStages.Contains(split.Key) && now - split.Value < StampLate)
                {
                    if (due == null) due = new List<KeyValuePair<int, double>>();
                    due.Add(split);
                }
            }
            if (due != null)
                foreach (var split in due) QueueStamp(split.Key, split.Value, true);
            var end = End;
            // The finish is queued only within 30 s of the finish, with its run time measured from
            // the start.
            if (end.HasValue && !StampedStages.Contains(Finish) && Between(end.Value, PhotonNetwork.Time) < StampLate)
                QueueStamp(Finish, Between(start, end.Value), true);
        }

        /// <summary>
        /// When the ticket changes, all open stamps and the stamped stages belong to the old ticket
        /// and are dropped; an empty ticket changes nothing.
        /// </summary>
        private static void SyncStampTicket(string ticket)
        {
            if (ticket.Length == 0 || ticket == _stampTicket) return;
            if (_stampTicket.Length > 0)
            {
                Plugin.Log.LogInfo(Tag + " Daily map: different run ticket - " + StampJobs.Count + " open stamps discarded.");
                StampJobs.Clear();
                StampedStages.Clear();
                _legacyFor = "";
            }
            _stampTicket = ticket;
        }

        /// <summary>
        /// Adds a stamp job. Without a session, a non-host may only stamp under a ticket it
        /// obtained itself as host; the first refusal is logged once.
        /// </summary>
        private static void QueueStamp(int stage, double elapsed, bool legacy)
        {
            if (!legacy && FinalAscentAuth.Session.Length == 0 && !PhotonNetwork.IsMasterClient
                && (_ownTicket.Length == 0 || _ownTicket != Ticket))
            {
                if (!_noSessionLogged)
                {
                    _noSessionLogged = true;
                    Plugin.Log.LogInfo(Tag + " Daily map: no own stamps in this run without a verified session (first " + StageName(stage) + ").");
                }
                return;
            }
            // HashSet.Add returns false for a stage already queued, which blocks a second stamp.
            if (!StampedStages.Add(stage))
            {
                Plugin.Detail(Tag + " Daily map: " + StageName(stage) + " already stamped - not twice.");
                return;
            }
            // Run time is rounded to hundredths before sending.
            StampJobs.Add(new StampJob { Stage = stage, Elapsed = Math.Round(elapsed, 2), At = Time.unscaledTime, Legacy = legacy });
            Plugin.Log.LogInfo(Tag + " Daily map: " + (legacy ? "host stamp" : "own stamp") + " " + StageName(stage) + " " + string.Format("queued (run time {0:0.##} s).", elapsed));
        }

        /// <summary>
        /// Label used in the log lines only.
        /// </summary>
        private static string StageName(int stage)
        {
            if (stage == Finish) return "Ziel";
            if (stage == NadirKey) return "Nadir";
            return "Stage " + stage.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drains stamp answers, then walks the jobs backwards so RemoveAt keeps the remaining
        /// indexes valid.
        /// </summary>
        private static void StampFrame()
        {
            while (StampAnswers.TryDequeue(out var answer)) StampAnswered(answer);
            if (StampJobs.Count == 0) return;
            var ticket = Ticket;
            var now = Time.unscaledTime;
            // Own stamps need the ticket to be confirmed by a join, to be the own ticket, or, for
            // a host without a session, just to exist.
            var canSend = ticket.Length > 0
                && (_joinedFor == ticket || (_ownTicket.Length > 0 && _ownTicket == ticket)
                    || (PhotonNetwork.IsMasterClient && FinalAscentAuth.Session.Length == 0));
            for (var i = StampJobs.Count - 1; i >= 0; i--)
            {
                var job = StampJobs[i];
                if (job.Busy) continue;
                // Busy jobs are skipped, so a job waiting for an answer never expires. Example: a
                // job queued at 100 s is removed at 130.1 s, or earlier once three sends have
                // failed.
                var why = now - job.At > StampLate
                    ? (job.Attempts == 0 ? "never sent (participation or ticket was missing)" : "30 s over")
                    : job.Attempts >= StampTries ? "three attempts failed" : null;
                if (why != null)
                {
                    StampJobs.RemoveAt(i);
                    if (job.Attempts == 0) Plugin.Log.LogInfo(Tag + " Daily map: stamp " + StageName(job.Stage) + " expired - " + why + ".");
                    else Plugin.Log.LogWarning(Tag + " Daily map: stamp " + StageName(job.Stage) + " given up - " + why + ".");
                }
                else if (now >= job.NextAt && ticket.Length != 0 && (job.Legacy || canSend) && FinalAscentDaily.Running)
                {
                    job.Attempts++;
                    job.Busy = true;
                    SendStamp(ticket, job);
                }
            }
        }

        /// <summary>
        /// The callback may run outside the frame loop, so it only enqueues the result for
        /// StampFrame.
        /// </summary>
        private static void SendStamp(string ticket, StampJob job)
        {
            Plugin.Log.LogInfo(Tag + " Daily map: " + (job.Legacy ? "host stamp" : "own stamp") + " " + StageName(job.Stage) + " "
                + string.Format("sending (run time {0:0.##} s, attempt {1}, {2:0.#} s after the event).", job.Elapsed, job.Attempts, Time.unscaledTime - job.At));
            FinalAscentScoreboard.Post<Accepted>("/v1/daily/checkpoint",
                new FinalAscentScoreboard.Checkpoint { ticket = ticket, stage = job.Stage, elapsed = job.Elapsed, attempt = job.Attempts },
                (reply, error) => StampAnswers.Enqueue(new StampAnswer
                {
                    Job = job,
                    Ok = reply != null && reply.accepted,
                    Error = reply == null ? error : reply.accepted ? null : "not accepted"
                }), false);
        }

        /// <summary>
        /// An answer for a job no longer in the list, e.g. after a ticket change cleared it, is
        /// ignored.
        /// </summary>
        private static void StampAnswered(StampAnswer answer)
        {
            var job = answer.Job;
            if (!StampJobs.Contains(job)) return;
            job.Busy = false;
            if (answer.Ok)
            {
                StampJobs.Remove(job);
                Plugin.Log.LogInfo(Tag + " Daily map: stamp " + StageName(job.Stage) + " accepted (attempt " + job.Attempts + ", "
                    + string.Format("{0:0.#} s after the event).", Time.unscaledTime - job.At));
                return;
            }
            // A failed job is sent again after 1 s; StampFrame gives it up after the third
            // attempt.
            job.NextAt = Time.unscaledTime + StampAgainAfter;
            Plugin.Log.LogInfo(Tag + " Daily map: stamp " + StageName(job.Stage) + " not accepted (" + answer.Error + ") - attempt " + job.Attempts + "/" + StampTries + ".");
        }

        /// <summary>
        /// Keeps the server's participation record in step with the current ticket and tick state,
        /// one request at a time.
        /// </summary>
        private static void JoinFrame()
        {
            while (JoinAnswers.TryDequeue(out var answer)) JoinAnswered(answer);
            if (!FinalAscentDaily.Running || !FinalAscentScoreboard.Allowed) return;
            var ticket = Ticket;
            if (ticket.Length == 0) return;
            var listed = FinalAscentScoreboard.Listed;
            // Nothing to do while the confirmed ticket and tick state match the current ones.
            if (_joinedFor == ticket && _joinedListed == listed) return;
            // A new ticket or tick state starts a fresh series of attempts with cleared counters.
            if (ticket != _joinWantTicket || listed != _joinWantListed)
            {
                _joinWantTicket = ticket;
                _joinWantListed = listed;
                _joinFails = 0;
                _joinRefusals = 0;
                _joinNextAt = 0;
                _joinGaveUp = false;
            }
            if (_joinBusy || _joinGaveUp || Time.unscaledTime < _joinNextAt) return;
            // Once the run is reported, participation is no longer sent, even if only the tick
            // changed.
            if (Reported())
            {
                _joinGaveUp = true;
                if (!_joinStopLogged)
                {
                    _joinStopLogged = true;
                    Plugin.Log.LogInfo(Tag + " Daily map: run is reported - no more participation (" + (_joinedFor == ticket ? "confirmed, only the tick changed" : "never confirmed") + ").");
                }
                return;
            }
            // Participation needs a verified session; the wait is logged once.
            if (FinalAscentAuth.Session.Length == 0)
            {
                if (!_joinWaitLogged)
                {
                    _joinWaitLogged = true;
                    Plugin.Log.LogInfo(Tag + " Daily map: participation waits for a Steam-verified session.");
                }
                return;
            }
            SendJoin(ticket, listed);
        }

        /// <summary>
        /// A finished run counts as reported once this machine submitted it, or once the room holds
        /// any verdict other than Sending.
        /// </summary>
        private static bool Reported()
        {
            var start = Start;
            if (!start.HasValue || !Seconds.HasValue) return false;
            if (_submitted == start.Value) return true;
            var verdict = Verdict;
            return verdict.Length > 0 && verdict != Sending;
        }

        /// <summary>
        /// Each request takes a new sequence number, so an answer to an older request is ignored.
        /// Elapsed values are -1 when the reference point is missing.
        /// </summary>
        private static void SendJoin(string ticket, bool listed)
        {
            var now = PhotonNetwork.Time;
            var roomStart = Read(StartKey);
            var join = new FinalAscentScoreboard.Join
            {
                ticket = ticket,
                listed = listed,
                ownElapsed = _ownTitleAt.HasValue ? Math.Round(Between(_ownTitleAt.Value, now), 1) : -1,
                roomElapsed = roomStart.HasValue ? Math.Round(Between(roomStart.Value, now), 1) : -1,
                modVersion = "3.0.4"
            };
            var seq = ++_joinSeq;
            _joinBusy = true;
            Plugin.Log.LogInfo(Tag + " Daily map: reporting participation (attempt " + (_joinFails + 1) + ", tick " + (listed ? "on" : "off")
                + ", since own title " + join.ownElapsed + " s, since room start " + join.roomElapsed + " s).");
            FinalAscentScoreboard.Post<Accepted>("/v1/daily/join", join,
                (reply, error) => JoinAnswers.Enqueue(new JoinAnswer
                {
                    Seq = seq,
                    Ticket = ticket,
                    Listed = listed,
                    Ok = reply != null && reply.accepted,
                    Refused = reply != null && !reply.accepted,
                    Error = reply == null ? error : reply.accepted ? null : "not accepted"
                }), false);
        }

        /// <summary>
        /// Applies only the answer to the latest request; success records the ticket and tick state
        /// it was sent with.
        /// </summary>
        private static void JoinAnswered(JoinAnswer answer)
        {
            if (answer.Seq != _joinSeq) return;
            _joinBusy = false;
            if (answer.Ok)
            {
                _joinedFor = answer.Ticket;
                _joinedListed = answer.Listed;
                Plugin.Log.LogInfo(Tag + " Daily map: participation confirmed (attempt " + (_joinFails + 1) + ", tick " + (answer.Listed ? "on" : "off") + ").");
                return;
            }
            _joinFails++;
            // A 404 stops all attempts for this ticket.
            if (answer.Error == "HTTP 404")
            {
                _joinGaveUp = true;
                Plugin.Log.LogInfo(Tag + " Daily map: server does not know participation (older version) - no further attempts.");
                return;
            }
            // Refusals count only for the targeted ticket; the tenth stops further attempts.
            if (answer.Refused && answer.Ticket == _joinWantTicket && ++_joinRefusals >= JoinMostRefusals)
            {
                _joinGaveUp = true;
                Plugin.Log.LogWarning(Tag + " Daily map: server refused participation " + _joinRefusals + " times - ticket counts as closed, no further attempts.");
                return;
            }
            // Backoff by failure count: first 1 s, second 3 s, third 10 s, fourth and later 30 s.
            var wait = _joinFails <= JoinBackoff.Length ? JoinBackoff[_joinFails - 1] : JoinEvery;
            _joinNextAt = Time.unscaledTime + wait;
            Plugin.Log.LogInfo(string.Format("{0} Daily map: participation not accepted ({1}) - new attempt in {2:0} s.", Tag, answer.Error, wait));
        }

        /// <summary>
        /// Players with online permission; at least 1, so the result is never zero.
        /// </summary>
        internal static int Players()
        {
            var count = 0;
            foreach (var who in PhotonNetwork.PlayerList ?? new Photon.Realtime.Player[0])
                if (IsOnline(who)) count++;
            return Math.Max(count, 1);
        }

        /// <summary>
        /// All players in the room; at least 1.
        /// </summary>
        internal static int Everyone()
        {
            var list = PhotonNetwork.PlayerList;
            return Math.Max(list != null ? list.Length : 0, 1);
        }

        /// <summary>
        /// Players who consent to listing; at least 1.
        /// </summary>
        internal static int ListedPlayers()
        {
            var count = 0;
            foreach (var who in PhotonNetwork.PlayerList ?? new Photon.Realtime.Player[0])
                if (Consents(who)) count++;
            return Math.Max(count, 1);
        }

        /// <summary>
        /// Requests a run ticket: one request at a time, at most every 15 s, and only within the
        /// first 60 s of run time. Up to 10 s it waits for the scene's RunId before asking without
        /// one.
        /// </summary>
        private static void AskTicket(double start)
        {
            var since = Between(start, PhotonNetwork.Time);
            if (_ticketAsking || Time.unscaledTime < _ticketNextTry || since > TicketWindow) return;
            var runId = RunManager.Instance != null ? RunManager.Instance.RunId : Guid.Empty;
            if (runId == Guid.Empty && since < 10) return;
            _ticketAsking = true;
            _ticketNextTry = Time.unscaledTime + 15f;
            var id = runId == Guid.Empty ? "" : runId.ToString("N");
            Plugin.Log.LogInfo(Tag + " Daily map: requesting run ticket (" + string.Format("{0:0.#}", since) + " s after the start, RunId " + Short(id) + ").");
            FinalAscentScoreboard.Post<FinalAscentScoreboard.TicketReply>("/v1/daily/start",
                new FinalAscentScoreboard.TicketStart { seed = FinalAscent.Seed, gen = 1, modVersion = "3.0.4", elapsed = Math.Round(since, 1), runId = id },
                (reply, error) =>
                {
                    // _ticketAsking is cleared in the callback. The ticket is queued with the
                    // start it was asked for, so TicketFrame drops it if the run changed
                    // meanwhile.
                    _ticketAsking = false;
                    if (reply != null && !string.IsNullOrEmpty(reply.ticket))
                    {
                        Tickets.Enqueue(new KeyValuePair<double, string>(start, reply.ticket));
                        return;
                    }
                    Plugin.Log.LogWarning(Tag + " Daily map: no run ticket (" + (error ?? reply?.reason) + ").");
                }, false);
        }

        /// <summary>
        /// Publishes the current stats and holds back the next push for PushEvery seconds.
        /// </summary>
        private static void Push()
        {
            _dirty = false;
            _pushAt = Time.unscaledTime + PushEvery;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { StatsKey, Pack() } });
        }

        /// <summary>
        /// Packs the stats as "name=amount" pairs joined with ';', then '|', pass-outs, '|',
        /// deaths, e.g. "A=0.25;B=1|2|0", before handing the text to FinalAscentStatsCarry.Stamp.
        /// </summary>
        private static string Pack()
        {
            var text = new StringBuilder();
            foreach (var one in Status)
            {
                if (text.Length > 0) text.Append(';');
                text.Append(one.Key).Append('=').Append(one.Value.ToString("0.###", CultureInfo.InvariantCulture));
            }
            return FinalAscentStatsCarry.Stamp(text + "|" + _passOuts.ToString(CultureInfo.InvariantCulture) + "|" + _deaths.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The start in round-trip format identifies the run exactly; it is "" without a start.
        /// </summary>
        internal static string Run
        {
            get
            {
                var start = Start;
                return start.HasValue ? start.Value.ToString("R", CultureInfo.InvariantCulture) : "";
            }
        }

        /// <summary>
        /// Splits on '|', reads the first part as ';'-separated "name=amount" pairs and skips
        /// entries without a name or with an unparsable amount. The counts are read only when there
        /// are at least three parts, and a failed parse leaves 0.
        /// </summary>
        private static FinalAscentScoreboard.Member Unpack(string packed, FinalAscentScoreboard.Member into)
        {
            if (string.IsNullOrEmpty(packed)) return into;
            var parts = packed.Split('|');
            foreach (var one in parts[0].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = one.IndexOf('=');
                if (at > 0 && float.TryParse(one.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
                    into.afflictions.Add(new FinalAscentScoreboard.Affliction { type = one.Substring(0, at), amount = amount });
            }
            if (parts.Length >= 3)
            {
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out into.passOuts);
                int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out into.deaths);
            }
            return into;
        }

        /// <summary>
        /// Host first, then by ascending actor number.
        /// </summary>
        internal static List<Photon.Realtime.Player> Ordered()
        {
            var list = new List<Photon.Realtime.Player>(PhotonNetwork.PlayerList);
            list.Sort((a, b) => a.IsMasterClient == b.IsMasterClient ? a.ActorNumber.CompareTo(b.ActorNumber) : a.IsMasterClient ? -1 : 1);
            return list;
        }

        /// <summary>
        /// Consent to be listed: the local player uses its own setting, while a player flagged by
        /// FinalAscentPropGuard.Foreign or without a true bool flag does not consent.
        /// </summary>
        internal static bool Consents(Photon.Realtime.Player who)
        {
            if (who == null) return false;
            if (who.IsLocal) return FinalAscentScoreboard.Listed;
            if (FinalAscentPropGuard.Foreign(who)) return false;
            return who.CustomProperties != null && who.CustomProperties.TryGetValue(ConsentKey, out var value) && value is bool && (bool)value;
        }

        internal static bool Ranked { get { return FinalAscentDaily.Running && RankedRun(); } }

        /// <summary>
        /// A run is ranked when the allow list permits it and the host consents; a remote host's
        /// published flag decides, otherwise this machine's own setting.
        /// </summary>
        internal static bool RankedRun()
        {
            if (FinalAscentAllowList.Unranked) return false;
            var master = PhotonNetwork.MasterClient;
            return master != null && !master.IsLocal ? Consents(master) : FinalAscentScoreboard.Listed;
        }

        /// <summary>
        /// Online permission, read the same way as consent but from OnlineKey.
        /// </summary>
        internal static bool IsOnline(Photon.Realtime.Player who)
        {
            if (who == null) return false;
            if (who.IsLocal) return FinalAscentScoreboard.Allowed;
            if (FinalAscentPropGuard.Foreign(who)) return false;
            return who.CustomProperties != null && who.CustomProperties.TryGetValue(OnlineKey, out var value) && value is bool && (bool)value;
        }

        /// <summary>The run clock: seconds since the run's start on the room's clock, null without a start or a room.</summary>
        internal static double? RunNow
        {
            get
            {
                var start = Start;
                if (!start.HasValue || !PhotonNetwork.InRoom) return null;
                return Between(start.Value, PhotonNetwork.Time);
            }
        }

        /// <summary>The Steam id a player shows in the lobby (the one published with their online flag), "" when none.</summary>
        internal static string LobbyIdOf(Photon.Realtime.Player who)
        {
            return IdOf(who);
        }

        /// <summary>
        /// The id is given only for players who consent to listing.
        /// </summary>
        internal static string SteamOf(Photon.Realtime.Player who)
        {
            return Consents(who) ? IdOf(who) : "";
        }
        /// <summary>
        /// The local id comes from AscentTitle; a remote id counts only if the player is online and
        /// it passes IsSteamId.
        /// </summary>
        private static string IdOf(Photon.Realtime.Player who)
        {
            if (who == null) return "";
            if (who.IsLocal) return FinalAscentScoreboard.Allowed ? AscentTitle.SteamId() ?? "" : "";
            var id = IsOnline(who) && who.CustomProperties.TryGetValue(SteamKey, out var value) ? value as string ?? "" : "";
            return IsSteamId(id) ? id : "";
        }
        /// <summary>
        /// Accepts 5 to 20 ASCII digits only.
        /// </summary>
        private static bool IsSteamId(string id)
        {
            if (id.Length < 5 || id.Length > 20) return false;
            foreach (var c in id) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Drops null, NaN and infinite entries, keeps the first 32 and clamps the values. Example:
        /// an amount of 612.5 becomes 500 and -3 deaths become 0.
        /// </summary>
        internal static void Tidy(List<FinalAscentScoreboard.Affliction> afflictions, ref int passOuts, ref int deaths)
        {
            afflictions.RemoveAll(one => one == null || float.IsNaN(one.amount) || float.IsInfinity(one.amount));
            if (afflictions.Count > MostAfflictions) afflictions.RemoveRange(MostAfflictions, afflictions.Count - MostAfflictions);
            foreach (var one in afflictions) one.amount = Mathf.Clamp(one.amount, 0f, MostBars);
            passOuts = Mathf.Clamp(passOuts, 0, MostCount);
            deaths = Mathf.Clamp(deaths, 0, MostCount);
        }

        /// The crew, in the room's order (host first).
        internal static List<FinalAscentScoreboard.Crew> Crew()
        {
            var crew = new List<FinalAscentScoreboard.Crew>();
            foreach (var who in Ordered())
            {
                var id = IdOf(who);
                if (id.Length > 0) crew.Add(new FinalAscentScoreboard.Crew { steamId = id, name = FinalAscentMapTransfer.PlayerName(who.NickName) });
            }
            return crew;
        }

        /// <summary>
        /// Runs once per finished run. Every client pushes its final stats; the host alone builds
        /// and sends the report and publishes the verdict in the room.
        /// </summary>
        internal static void Submit()
        {
            var run = Start;

            // _submitted holds the start of the last submitted run, so each run is processed at
            // most once.
            if (!FinalAscentDaily.Running || !run.HasValue || End == null || _submitted == run.Value) return;

            // Unranked runs are closed locally; the host publishes why, with "version" when the
            // allow list is outdated.
            if (FinalAscentAllowList.Unranked)
            {
                _submitted = run.Value;
                if (PhotonNetwork.IsMasterClient)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { VerdictKey, FinalAscentAllowList.Outdated ? UnrankedBecause + "version" : UnrankedVerdict } });
                Plugin.Log.LogInfo(Tag + " Daily map: unranked - time not reported, stored locally only.");
                return;
            }

            // Listed clients push their final stats so the host reads current values.
            if (FinalAscentScoreboard.Listed) Push();
            if (!PhotonNetwork.IsMasterClient) return;

            // A host that is not listed reports nothing and marks the run as unranked because of
            // the host.
            if (!FinalAscentScoreboard.Listed)
            {
                _submitted = run.Value;
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { VerdictKey, "unranked:host" } });
                return;
            }

            var order = Ordered();
            // Marked as submitted before sending, so a failed send is not repeated for this run.
            _submitted = run.Value;

            var ticket = Ticket;
            var ownStart = _ownT0.HasValue ? "own" : "room";
            var ownFinish = _ownT1.HasValue ? "own" : "room";
            var ownTicket = _ownTicket.Length > 0 ? "own" : (ticket.Length > 0 ? "room" : "none");

            // Any start, finish or ticket not written by this machine is recorded as a handover
            // note.
            if (!_ownT0.HasValue || !_ownT1.HasValue || _ownTicket.Length == 0)
                                AddNote("handover", "t0=" + ownStart + " t1=" + ownFinish + " ticket=" + ownTicket);
            var report = new FinalAscentScoreboard.Submission
            {
                steamId = AscentTitle.SteamId() ?? "",
                name = FinalAscentMapTransfer.PlayerName(PhotonNetwork.LocalPlayer.NickName),
                seed = FinalAscent.Seed,
                runId = FinalAscentRunIdKeep.Text,
                ticket = ticket,
                seconds = Math.Round(Seconds.Value, 3),
                grade = Ascents.currentAscent, gradeTitle = FinalAscentDifficulty.CustomTitle(Ascents.currentAscent),
                modVersion = "3.0.4", gen = 1,
                mods = FinalAscentScoreboard.LoadedMods(), plugins = FinalAscentScoreboard.PluginDetails()
            };
            foreach (var who in order)
            {
                if (!Consents(who)) continue;
                var name = FinalAscentMapTransfer.PlayerName(who.NickName);
                var member = new FinalAscentScoreboard.Member
                {
                    name = name.Length > 64 ? name.Substring(0, char.IsHighSurrogate(name[63]) ? 63 : 64) : name,
                    steamId = IdOf(who),
                    host = who.IsMasterClient,
                    style = (int)StyleOf(who),
                    alive = AliveAtGoal(who)
                };
                who.CustomProperties.TryGetValue(StatsKey, out var stored);
                // The local player's stats are packed fresh, since its published property may lag
                // behind.
                var packed = who.IsLocal ? Pack() : stored as string;
                Unpack(packed, member);
                FinalAscentStatsCarry.AddEarlier(StatsKey, Run, who, packed, member.afflictions, ref member.passOuts, ref member.deaths);
                Tidy(member.afflictions, ref member.passOuts, ref member.deaths);
                report.players.Add(member);
            }

            // Without a consenting member alive and marked as won, the run is unranked for "goal"
            // and no report is sent.
            if (!report.players.Exists(one => one.alive))
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { VerdictKey, UnrankedBecause + "goal" } });
                Plugin.Log.LogInfo(Tag + " Daily map: nobody ticked alive at the summit - no report.");
                return;
            }
            report.splits = Splits();
            report.crew = Crew();
            report.notes = new List<FinalAscentScoreboard.Note>(Notes);
            Plugin.Log.LogInfo(Tag + " Daily map: report " + Clock(Seconds.Value)
                                + " - start " + ownStart + ", finish " + ownFinish + ", ticket " + ownTicket
                + ", " + report.splits.Count + " splits, " + report.players.Count + " members, " + report.notes.Count + " notes"
                + (report.notes.Count > 0 ? " (" + string.Join(",", report.notes.ConvertAll(one => one.kind).ToArray()) + ")." : "."));
            // Sending marks the report as under way; Reported does not treat it as final.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { VerdictKey, Sending } });

            // The start is captured so Frame writes the verdict only while that run is still
            // current.
            var sentFor = run.Value;
            FinalAscentScoreboard.Send(report, (result, error) =>
            {
                Verdicts.Enqueue(new KeyValuePair<double, string>(sentFor,
                    result == null ? Rejected + "other" : result.accepted ? Sent : Rejected + ReasonCode(result.reason)));
                if (result == null) Plugin.Log.LogWarning(Tag + " Daily map: report to the leaderboard failed (" + error + ").");
                else Plugin.Log.LogInfo(result.accepted
                    ? (result.rank > 0 ? Tag + " Daily map reported: rank " + result.rank + " of " + result.of + "." : "[FinalAscent] Daily map: this run was already reported.")
                    : "[FinalAscent] Daily map not accepted: " + result.reason + ".");
            });
        }

        /// <summary>
        /// Name style of the player's character, Plain when the player has no character.
        /// </summary>
        internal static NameStyle StyleOf(Photon.Realtime.Player who)
        {
            foreach (var child in Character.AllCharacters)
            {
                if (child != null && child.photonView != null && child.photonView.Owner == who) return AscentNameColor.StyleOf(child);
            }
            return NameStyle.Plain;
        }

        /// <summary>
        /// Judges the first character owned by the player: it must be marked as won and not dead.
        /// </summary>
        private static bool AliveAtGoal(Photon.Realtime.Player who)
        {
            foreach (var child in Character.AllCharacters)
            {
                if (child == null || child.photonView == null || child.photonView.Owner != who) continue;
                return child.refs?.stats != null && child.refs.stats.won && (child.data == null || !child.data.dead);
            }
            return false;
        }

        /// <summary>
        /// Builds the split list: own first-seen times win, and room splits fill only stages not
        /// seen; only fitting times count.
        /// </summary>
        internal static List<FinalAscentScoreboard.Split> Splits()
        {
            var splits = new List<FinalAscentScoreboard.Split>();
            var times = new Dictionary<int, double>();
            foreach (var dropped in SeenSplits)
            {
                if (Fits(dropped.Value)) times[dropped.Key] = dropped.Value;
            }
            var room = Room;
            if (room != null)
            {
                foreach (var key in room.Keys)
                {
                    if (key is string name && name.StartsWith(SplitPrefix, StringComparison.Ordinal)
                        && int.TryParse(name.Substring(SplitPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stage)
                        && room[key] is double done && Fits(done) && !times.ContainsKey(stage)) times[stage] = done;
                }
            }
            if (times.Count == 0) return splits;
            var names = new Dictionary<int, string>();
            // Display names come from the stage list, the Nadir key is added, and unnamed stages
            // become "Stage " plus the key.
            foreach (var dropped in FinalAscentSegments.AllStages()) names[FinalAscentSegments.KeyOf(dropped)] = BiomeName(dropped);
            names[NadirKey] = "Nadir";
            foreach (var dropped in times)
            {
                splits.Add(new FinalAscentScoreboard.Split { stage = dropped.Key, t = Math.Round(dropped.Value, 3), name = names.TryGetValue(dropped.Key, out var one) ? one : "Stage " + dropped.Key });
            }
            // Sorted by stage number.
            splits.Sort((a, b) => a.stage.CompareTo(b.stage));
            return splits;
        }

        /// <summary>
        /// Display name of a stage: the Nadir chain first, then Caldera split into Kiln and Caldera
        /// by chain kind, then the remaining biome types.
        /// </summary>
        internal static string BiomeName(FinalAscentStage stage)
        {
            if (stage.Kind == ChainKind.Nadir) return "Nadir";
            if (stage.Type == Biome.BiomeType.Caldera) return stage.Kind == ChainKind.Kiln ? "Kiln" : "Caldera";
            switch (stage.Type)
            {
                case Biome.BiomeType.Shore: return "Shore";
                case Biome.BiomeType.Tropics: return "Tropics";
                case Biome.BiomeType.Roots: return "Roots";
                case Biome.BiomeType.Alpine: return "Alpine";
                case Biome.BiomeType.Mesa: return "Mesa";
                case Biome.BiomeType.Caldera: return "Caldera";
                case Biome.BiomeType.Glacier: return "Gloom";
                case Biome.BiomeType.Peak: return "Citadel";
                default: return stage.Type.ToString();
            }
        }

        /// <summary>
        /// Formats run time as m:ss.fff, or h:mm:ss.fff from one hour on; negative input shows as
        /// zero. Example: 75.5 s gives "1:15.500", and 3725.25 s gives "1:02:05.250".
        /// </summary>
        internal static string Clock(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0.0, seconds));
            var tenths = time.ToString(@"ss\.fff", CultureInfo.InvariantCulture);
            return time.TotalHours >= 1.0
                ? ((int)time.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + time.ToString(@"mm", CultureInfo.InvariantCulture) + ":" + tenths
                : ((int)time.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + tenths;
        }
    }
}
