/*
 * Records, for the local client, a height line per player on the run timer, plus deaths,
 * campfires, first arrival at each builder stage, and deaths and faints per stage, so a run report
 * can be built from them. Frame drives everything each tick: it resets on a new RunManager, waits
 * until the room and run are synced, settles the carry-over of saved data, then samples every few
 * seconds of run time. Died, Fainted and Lit add events between samples, and each first calls
 * Fresh and Synced. Export and TakeLoad move the recording to and from JSON in the Saved shape,
 * CutAfter trims it back to a time, and Build turns it into a Route for a given player order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// Records the climb graph of a run: every player's height on the run timer, the deaths, the campfires lit, the
    /// builder stages reached and the deaths and faints per stage. On a continued run the recording waits for the
    /// run's saved report data (or a grace period) and takes it over, adding a resume mark at the time the run went on.
    /// </summary>
    internal static class FinalAscentApoClimb
    {
        // One sample per player every 5 s of run time.
        private const float Every = 5f;
        /// <summary>
        /// Cap on samples per line; at one sample per 5 s this covers 4320 × 5 = 21600 s of run
        /// time before a line either stops growing or is thinned.
        /// </summary>
        private const int MostSamples = 4320;
        /// <summary>
        /// The RunManager the recorded data belongs to; when RunManager.Instance differs, Fresh
        /// drops everything.
        /// </summary>
        private static RunManager run;
        /// <summary>
        /// Unscaled time until which TryCarry keeps waiting for saved data for carryRun.
        /// </summary>
        private static float carryUntil;
        /// <summary>
        /// Unscaled time of the next carry poll; polls run once a second.
        /// </summary>
        private static float carryNext;
        /// <summary>
        /// Run id whose saved data is being waited for; a different id restarts the wait.
        /// </summary>
        private static string carryRun;
        /// <summary>
        /// Set once the carry is decided, either taken over, given up on, or not needed because the
        /// room was not restored.
        /// </summary>
        private static bool carryDone;
        /// <summary>
        /// Set once Synced has let recording begin for this run; syncedAt is fixed at that moment.
        /// </summary>
        private static bool synced;
        private static double syncedAt; // run time the recording resumed at
        // the carry waits this long for the saved report data before the run is recorded without it
        private const float CarryWait = 30f;
        /// <summary>
        /// Run time at which the next sample is due.
        /// </summary>
        private static float next;
        /// <summary>
        /// Set by EndScreenOpened; after it no samples, arrivals, deaths, faints or fires are
        /// recorded.
        /// </summary>
        private static bool ended;
        // a run decided within this many seconds of its start counts as recorded from the start
        private const double StartGrace = 60d;
        /// <summary>
        /// Run time that must pass before FromStart is decided or a restored run counts as synced.
        /// </summary>
        private const double DecideAfter = 1d;
        /// <summary>
        /// True once FromStart holds its final value for this run, whether from the timer or from
        /// carried data.
        /// </summary>
        private static bool decided;
        /// <summary>
        /// Unscaled time of the next stage arrival check in Arrived.
        /// </summary>
        private static float placeAt;
        // sampling pauses this long after the run timer starts again from a still stretch
        private const float ThawHold = 3f;
        /// <summary>
        /// Frames in a row with an unchanged run timer that count as a still stretch.
        /// </summary>
        private const int StillFrames = 30;
        /// <summary>
        /// Frames in a row the run timer has not moved.
        /// </summary>
        private static int still;
        /// <summary>
        /// Unscaled time before which Frame does not sample.
        /// </summary>
        private static float holdUntil;
        /// <summary>
        /// Length, in characters, past which no more lift spans are appended to a line.
        /// </summary>
        private const int MostLifted = 30000;
        private const int MostFires = 1024;
        private const int MostDeaths = 500;

        /// <summary>
        /// True when saved run report data was imported for this run.
        /// </summary>
        internal static bool Carried { get; private set; }
        /// <summary>
        /// Whether the run counts as recorded from its start; decided once per run or taken from
        /// carried data.
        /// </summary>
        internal static bool FromStart { get; private set; }

        /// <summary>
        /// Exposes the same check as Wanted.
        /// </summary>
        internal static bool Recording { get { return Wanted; } }

        /// Whether the recording holds this run's stored data: own it, or have had it carried over.
        internal static bool Ready
        {
            get
            {
                // Besides Wanted, the data must belong to the current RunManager, recording must
                // have begun, and the carry must be settled.
                return Wanted && RunManager.Instance != null && run == RunManager.Instance && synced && carryDone;
            }
        }

        /// <summary>
        /// Recording runs only in an apocalypse run, or inside a chain run, and only while the
        /// scoreboard is listed.
        /// </summary>
        private static bool Wanted
        {
            get
            {
                if (FinalAscentApocalypse.Active || (FinalAscentChain.Active && FinalAscentPlace.InRun()))
                {
                    if (FinalAscentScoreboard.Listed)
                    {
                        return RunManager.Instance != null;
                    }
                }
                return false;
            }
        }

        private static double Now
        {
            // Run time rounded to 0.1 s; samples, deaths, fires, arrivals and resume marks are all
            // stamped with it.
            get { return Math.Round((double)RunManager.Instance.TimeSinceRunStarted, 1); }
        }

        internal static void Frame()
        {
            if (!Wanted)
            {
                return;
            }
            // Fresh comes first so a new RunManager never receives samples into the previous run's
            // lines.
            Fresh();
            if (!Synced())
            {
                return;
            }
            // Polled before the FromStart decision, so an import that sets decided wins over the
            // timer rule below.
            TryCarry();
            if (!decided && RunManager.Instance.TimeSinceRunStarted > DecideAfter)
            {
                decided = true;
                // A restored room never counts as from the start; otherwise the run does if the
                // first check after 1 s falls within 60 s. For example, a first check at 1.2 s
                // gives true, one at 75 s gives false.
                FromStart = !FinalAscentContinue.RoomRestored && RunManager.Instance.TimeSinceRunStarted <= StartGrace;
            }
            Arrived();
            Thaw();
            // next is compared with the run timer, so a stopped timer also stops sampling;
            // holdUntil adds a short wait after the timer starts again.
            if (ended || Time.unscaledTime < holdUntil || RunManager.Instance.TimeSinceRunStarted < next)
            {
                return;
            }
            // The next sample is set from the current time rather than the old due time, so after
            // a stall samples stay 5 s apart instead of catching up.
            next = RunManager.Instance.TimeSinceRunStarted + Every;
            Sample();
        }

        private static void Thaw()
        {
            // Counts frames in which the run timer did not change and, when it moves again after a
            // still stretch, holds sampling for ThawHold seconds.
            double runT = RunManager.Instance.TimeSinceRunStarted;
            if (runT == lastRunT)
            {
                still++;
                return;
            }
            // lastRunT below zero means no reading since the reset, so the first timer change
            // never triggers a hold.
            if (lastRunT >= 0d && still >= StillFrames)
            {
                Hold();
                Plugin.Log.LogInfo(string.Format("[FinalAscent] Climb graph: run timer ran again after {0} still frames - sampling held {1:0} s.", still, ThawHold));
            }
            lastRunT = runT;
            still = 0;
        }

        internal static void Hold()
        {
            // Max keeps a later hold from being shortened by an earlier one.
            holdUntil = Math.Max(holdUntil, Time.unscaledTime + ThawHold);
        }

        private static void Fresh()
        {
            // Resets every part of the recording, the carry and sync state, and the sampling
            // timers whenever RunManager.Instance changes; returns at once for the same instance.
            if (RunManager.Instance == run)
            {
                return;
            }
            run = RunManager.Instance;
            Lines.Clear();
            Deaths.Clear();
            Fires.Clear();
            Resumes.Clear();
            Carried = false;
            carryUntil = 0f;
            carryNext = 0f;
            carryRun = null;
            carryDone = false;
            synced = false;
            syncedAt = 0d;
            Reached.Clear();
            LegDeaths.Clear();
            LegFaints.Clear();
            // The builder climb profile is cleared with the rest so it does not carry over between
            // runs.
            FinalAscentClimbProfile.Clear();
            placeAt = 0f;
            next = 0f;
            ended = false;
            FromStart = false;
            decided = false;
            // -1 marks no timer reading yet, which Thaw checks before holding.
            lastRunT = -1d;
            still = 0;
            holdUntil = 0f;
        }

        private static bool Synced()
        {
            // Once synced, this stays true until Fresh resets it.
            if (synced)
            {
                return true;
            }
            if (!PhotonNetwork.InRoom || RunManager.Instance == null)
            {
                return false;
            }
            if (FinalAscentContinue.RoomRestored)
            {
                // In a restored room, recording waits for a run id and for the timer to pass
                // DecideAfter, so syncedAt marks a real resume time.
                if (RunManager.Instance.RunId == Guid.Empty || RunManager.Instance.TimeSinceRunStarted <= DecideAfter)
                {
                    return false;
                }
            }
            synced = true;
            // syncedAt becomes the resume mark written by Uncarried or Import.
            syncedAt = Now;
            return true;
        }

        /// <summary>
        /// Polls for this run's saved data at most once a second until it arrives or the 30 s wait
        /// for this run id runs out; then Take settles the carry.
        /// </summary>
        private static void TryCarry()
        {
            if (carryDone || Time.unscaledTime < carryNext)
            {
                return;
            }
            carryNext = Time.unscaledTime + 1f;
            // Without a restored room there is nothing to take over, so the carry is settled
            // without a resume mark.
            if (!FinalAscentContinue.RoomRestored)
            {
                carryDone = true;
                return;
            }
            string runId = RunManager.Instance.RunId.ToString();
            if (runId != carryRun)
            {
                carryRun = runId;
                // The 30 s wait starts when the run id is first seen or changes, not when
                // recording started.
                carryUntil = Time.unscaledTime + CarryWait;
            }
            string json = FinalAscentContinue.CarryFor(runId);
            // Once the wait runs out, Take is called with null, which records the run from the
            // resume without saved data.
            if (json != null || Time.unscaledTime >= carryUntil)
            {
                Take(json);
            }
        }

        /// <summary>
        /// Forces the carry to be decided now using whatever saved data is available, without
        /// waiting out the rest of CarryWait. If TryCarry never reached a restored run id, carryRun
        /// is null and the run goes on without saved data.
        /// </summary>
        internal static void Settle()
        {
            if (!synced || carryDone || run != RunManager.Instance)
            {
                return;
            }
            Take(carryRun != null ? FinalAscentContinue.CarryFor(carryRun) : null);
        }

        private static void Take(string json)
        {
            // Missing or unreadable data both end in Uncarried, so the carry is always settled
            // after Take.
            if (json == null)
            {
                Uncarried("no saved run report data");
                return;
            }
            Saved saved = null;
            try
            {
                // A parse error is logged and handled the same as data that deserialized to null.
                saved = JsonConvert.DeserializeObject<Saved>(json, SavedJson);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Continue: saved run report data unreadable (" + e.Message + ").");
            }
            if (saved == null)
            {
                Uncarried("saved run report data unreadable");
                return;
            }
            Import(saved);
        }

        private static void Uncarried(string why)
        {
            // Settles the carry without imported data; the only resume mark is the time recording
            // began.
            carryDone = true;
            Resumes.Add(syncedAt);
            Plugin.Log.LogInfo(string.Format("[FinalAscent] Continue: {0} - climb graph starts at the resume ({1:0}s), no legs.", why, syncedAt));
        }

        private static void Import(Saved saved)
        {
            // Merges the saved recording in front of what was recorded while waiting, so the
            // result stays in time order.
            carryDone = true;
            foreach (SavedLine savedLine in saved.lines ?? new List<SavedLine>())
            {
                // Lines with no key or no samples are skipped; a saved line only counts if it has
                // samples to place.
                if (savedLine == null || string.IsNullOrEmpty(savedLine.key) || string.IsNullOrEmpty(savedLine.samples))
                {
                    continue;
                }
                Recorded line;
                if (!Lines.TryGetValue(savedLine.key, out line))
                {
                    line = new Recorded();
                    Lines[savedLine.key] = line;
                }
                // Saved samples come first, then the ones taken since the resume. For example,
                // saved "0,12;5,14" and own "35,20" become "0,12;5,14;35,20".
                string own = line.Samples.ToString();
                line.Samples.Clear();
                line.Samples.Append(savedLine.samples);
                if (own.Length > 0)
                {
                    line.Samples.Append(';').Append(own);
                }
                if (!string.IsNullOrEmpty(savedLine.lifted))
                {
                    string ownLifted = line.Lifted.ToString();
                    line.Lifted.Clear();
                    line.Lifted.Append(savedLine.lifted);
                    if (ownLifted.Length > 0)
                    {
                        line.Lifted.Append(';').Append(ownLifted);
                    }
                }
                // The sample count is the sum of both parts, and Step is the larger of the two and
                // at least 1, so a thinned saved line keeps its coarser spacing.
                line.Count += savedLine.count;
                line.Step = Mathf.Max(line.Step, Mathf.Max(1, savedLine.step));
            }
            List<KeyValuePair<string, Death>> carriedDeaths = new List<KeyValuePair<string, Death>>();
            foreach (SavedDeath savedDeath in saved.deaths ?? new List<SavedDeath>())
            {
                if (savedDeath != null && savedDeath.death != null)
                {
                    carriedDeaths.Add(new KeyValuePair<string, Death>(savedDeath.key, savedDeath.death));
                }
            }
            // Carried deaths and fires are inserted at the front because they happened before
            // anything recorded since the resume.
            Deaths.InsertRange(0, carriedDeaths);
            Fires.InsertRange(0, saved.fires ?? new List<Fire>());
            for (int i = 0; saved.reachedAt != null && saved.reachedT != null && i < saved.reachedAt.Count && i < saved.reachedT.Count; i++)
            {
                double known;
                // When both sides reached a stage, the earlier time is kept.
                if (!Reached.TryGetValue(saved.reachedAt[i], out known) || known > saved.reachedT[i])
                {
                    Reached[saved.reachedAt[i]] = saved.reachedT[i];
                }
            }
            // Per-stage death and faint counts from the save are added to the ones counted since
            // the resume.
            AddCounts(LegDeaths, saved.deathsAt, saved.deathsN);
            AddCounts(LegFaints, saved.faintsAt, saved.faintsN);
            Resumes.InsertRange(0, saved.resumes ?? new List<double>());
            // The saved resume marks come first, then this resume at syncedAt.
            Resumes.Add(syncedAt);
            FinalAscentStatsCarry.Import(saved.statsRun, saved.stats);
            FinalAscentRestPause.Carry(saved.restsAt, saved.restLabels);
            FinalAscentClimbProfile.Carry(saved.doneAt, saved.doneF);
            // The saved FromStart replaces the timer rule, and decided stops Frame from overriding
            // it.
            FromStart = saved.fromStart;
            decided = true;
            Carried = true;
            Plugin.Log.LogInfo(string.Format("[FinalAscent] Continue: run report data taken over - {0} climb line(s), ", saved.lines?.Count ?? 0)
                + string.Format("{0} death(s), {1} campfire(s), {2} counter line(s), ", carriedDeaths.Count, saved.fires?.Count ?? 0, saved.stats?.Count ?? 0)
                + string.Format("from the start: {0}, resumed at {1:0}s.", FromStart ? "yes" : "no", syncedAt));
        }

        /// <summary>
        /// Replaces the current recording with a stored one; only allowed once Ready holds,
        /// otherwise returns false and nothing changes. The stored stats are tied to the current
        /// run id text, stats already held for that id are forgotten, and each packed stats line is
        /// restamped with session before Import merges everything, adding a resume mark at the load
        /// time.
        /// </summary>
        internal static bool TakeLoad(string json, int session)
        {
            Saved saved = null;
            try
            {
                saved = JsonConvert.DeserializeObject<Saved>(json, SavedJson);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Save link: stored recording unreadable (" + e.Message + ").");
            }
            // Unreadable JSON is logged, then reported as false in the same way as a recording
            // that is not Ready.
            if (saved == null || !Ready)
            {
                return false;
            }
            ClearRecording();
            // syncedAt is moved to now so that Import's resume mark falls at the load time rather
            // than the first resume.
            syncedAt = Now;
            saved.statsRun = FinalAscentRunIdKeep.Text;
            FinalAscentStatsCarry.ForgetRun(saved.statsRun);
            foreach (FinalAscentStatsCarry.Line statsLine in saved.stats ?? new List<FinalAscentStatsCarry.Line>())
            {
                if (statsLine != null)
                {
                    statsLine.packed = FinalAscentStatsCarry.Restamp(statsLine.packed, session);
                }
            }
            Import(saved);
            return true;
        }

        /// <summary>
        /// Clears the recorded data only; sync, carry, FromStart and the sampling hold are kept,
        /// unlike in Fresh.
        /// </summary>
        private static void ClearRecording()
        {
            Lines.Clear();
            Deaths.Clear();
            Fires.Clear();
            Resumes.Clear();
            Reached.Clear();
            LegDeaths.Clear();
            LegFaints.Clear();
            FinalAscentClimbProfile.Clear();
            // next at zero makes the next Frame take a sample right away.
            next = 0f;
            ended = false;
        }

        /// <summary>
        /// Trims the recording back to run time t and adds a resume mark at the current time. A
        /// negative t wipes all data and marks the run as not from the start.
        /// </summary>
        internal static void CutAfter(double t)
        {
            if (!Ready)
            {
                return;
            }
            if (t < 0d)
            {
                ClearRecording();
                FromStart = false;
                decided = true;
                Resumes.Add(Now);
                return;
            }
            next = 0f;
            ended = false;
            foreach (Recorded line in Lines.Values)
            {
                // Keeps only samples whose time parses and is at most t, and recounts them. For
                // example, "0,10;5,12;10,15" cut at t = 7 becomes "0,10;5,12" with Count 2.
                string[] samples = line.Samples.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                line.Samples.Clear();
                line.Count = 0;
                foreach (string sample in samples)
                {
                    int comma = sample.IndexOf(',');
                    double at;
                    // Entries without a comma after the first character or with an unparsable time
                    // are also dropped.
                    if (comma > 0 && double.TryParse(sample.Substring(0, comma), NumberStyles.Float, CultureInfo.InvariantCulture, out at) && at <= t)
                    {
                        if (line.Samples.Length > 0)
                        {
                            line.Samples.Append(';');
                        }
                        line.Samples.Append(sample);
                        line.Count++;
                    }
                }
                // Any open lift span is dropped without being written; Lift opens a new one at the
                // next sample if the player is still lifted.
                line.LiftFrom = -1d;
            }
            // Deaths, fires, resume marks and stage arrivals later than t are removed; entries
            // exactly at t are kept.
            Deaths.RemoveAll(d => d.Value.t > t);
            Fires.RemoveAll(f => f.t > t);
            Resumes.RemoveAll(r => r > t);
            List<int> later = new List<int>();
            foreach (KeyValuePair<int, double> reached in Reached)
            {
                if (reached.Value > t)
                {
                    later.Add(reached.Key);
                }
            }
            foreach (int place in later)
            {
                Reached.Remove(place);
            }
            Resumes.Add(Now);
        }

        /// <summary>
        /// Adds counts into a stage-to-count map, pairing at and counts by index and stopping at
        /// the shorter list; null lists add nothing.
        /// </summary>
        private static void AddCounts(Dictionary<int, int> into, List<int> at, List<int> counts)
        {
            for (int i = 0; at != null && counts != null && i < at.Count && i < counts.Count; i++)
            {
                int known;
                into.TryGetValue(at[i], out known);
                into[at[i]] = known + counts[i];
            }
        }

        /// <summary>
        /// Serializes the recording to the Saved shape for storage. It returns null while recording
        /// is not wanted, for a stale run, or before the carry is settled, so it never returns a
        /// recording that lacks the saved part.
        /// </summary>
        internal static string Export()
        {
            if (!Wanted || run != RunManager.Instance || !carryDone)
            {
                return null;
            }
            Saved saved = new Saved { fromStart = FromStart };
            foreach (KeyValuePair<string, Recorded> line in Lines)
            {
                // Lines with no samples are left out, matching Import, which skips lines without
                // samples.
                if (line.Value.Count > 0)
                {
                    // LiftedText includes a lift that is still open, ending it at the current
                    // time.
                    saved.lines.Add(new SavedLine { key = line.Key, samples = line.Value.Samples.ToString(), count = line.Value.Count, step = line.Value.Step, lifted = LiftedText(line.Value) });
                }
            }
            foreach (KeyValuePair<string, Death> death in Deaths)
            {
                saved.deaths.Add(new SavedDeath { key = death.Key, death = death.Value });
            }
            saved.fires.AddRange(Fires);
            foreach (KeyValuePair<int, double> reached in Reached)
            {
                saved.reachedAt.Add(reached.Key);
                saved.reachedT.Add(reached.Value);
            }
            foreach (KeyValuePair<int, int> legDeaths in LegDeaths)
            {
                saved.deathsAt.Add(legDeaths.Key);
                saved.deathsN.Add(legDeaths.Value);
            }
            foreach (KeyValuePair<int, int> legFaints in LegFaints)
            {
                saved.faintsAt.Add(legFaints.Key);
                saved.faintsN.Add(legFaints.Value);
            }
            saved.resumes.AddRange(Resumes);
            saved.statsRun = FinalAscentRunIdKeep.Text;
            saved.stats = FinalAscentStatsCarry.Export(saved.statsRun, PhotonNetwork.LocalPlayer != null ? FinalAscentStatsCarry.KeyOf("APOST", PhotonNetwork.LocalPlayer) : null, FinalAscentApoStats.OwnLine());
            FinalAscentRestPause.ExportUsed(saved.restsAt, saved.restLabels);
            FinalAscentClimbProfile.Export(saved.doneAt, saved.doneF);
            // The same settings as on load, so lists written here replace the defaults when read
            // back.
            return JsonConvert.SerializeObject(saved, SavedJson);
        }

        /// <summary>
        /// Adds one "time,height" entry per player line, with "x" as the height for a dead player.
        /// All entries in one pass share the same time string.
        /// </summary>
        private static void Sample()
        {
            string now = Now.ToString("0.#", CultureInfo.InvariantCulture);
            foreach (Character one in Character.AllCharacters)
            {
                // Characters without an owner are skipped; characters that share an owner key
                // write to the same line.
                string key = KeyOf(one);
                if (key == null || one.data == null)
                {
                    continue;
                }
                Recorded line;
                if (!Lines.TryGetValue(key, out line))
                {
                    line = new Recorded();
                    Lines[key] = line;
                }
                // Lift is tracked before the landing check, so lift spans are recorded even while
                // the player is not yet settled.
                Lift(line, one);
                if (!Landed(line, one))
                {
                    continue;
                }
                // Wait skips sampling periods after each entry; with Step 2 every other 5 s period
                // is skipped, giving one entry per 10 s.
                if (line.Wait > 0)
                {
                    line.Wait--;
                    continue;
                }
                // At the cap a line either stops growing or, in a scaled chain build, is thinned
                // and keeps going.
                if (line.Count >= MostSamples)
                {
                    if (!Thins)
                    {
                        continue;
                    }
                    Thin(line);
                }
                // Sets how many following periods to skip, so a line samples once every Step
                // periods.
                line.Wait = line.Step - 1;
                if (line.Samples.Length > 0)
                {
                    line.Samples.Append(';');
                }
                line.Samples.Append(now).Append(',').Append(one.data.dead ? "x" : Mathf.RoundToInt(FinalAscentTrace.GraphY(one.Center)).ToString(CultureInfo.InvariantCulture));
                line.Count++;
            }
        }

        /// <summary>
        /// Opens a lift span when a living player is lifted by any of the checked effects and
        /// closes it when they stop. An exception in the checks counts as not lifted.
        /// </summary>
        private static void Lift(Recorded line, Character one)
        {
            bool lifted = false;
            try
            {
                // The flood check also covers 1.5 units below the centre.
                lifted = one.data != null && !one.data.dead && (FinalAscentShockFrost.Effective || FinalAscentAntigrav.Carries(one) || FinalAscentWarpZone.Active
                    || FinalAscentFlood.Covers(one.Center) || FinalAscentFlood.Covers(one.Center + Vector3.down * 1.5f));
            }
            catch (Exception)
            {
            }
            // An already open span stays open; only the move from not lifted to lifted starts one.
            if (lifted && line.LiftFrom < 0d)
            {
                line.LiftFrom = Now;
                return;
            }
            if (!lifted && line.LiftFrom >= 0d)
            {
                CloseLift(line, Now);
            }
        }

        /// <summary>
        /// Writes the open span as "from-until" with 0.1 s precision. Past MostLifted characters
        /// the span is dropped, but it is closed either way.
        /// </summary>
        private static void CloseLift(Recorded line, double until)
        {
            if (line.Lifted.Length < MostLifted)
            {
                if (line.Lifted.Length > 0)
                {
                    line.Lifted.Append(';');
                }
                line.Lifted.Append(line.LiftFrom.ToString("0.#", CultureInfo.InvariantCulture)).Append('-').Append(until.ToString("0.#", CultureInfo.InvariantCulture));
            }
            line.LiftFrom = -1d;
        }

        /// <summary>
        /// Returns the lift spans for export or display and adds an open span ending at the current
        /// time, without closing it in the line.
        /// </summary>
        private static string LiftedText(Recorded line)
        {
            if (line.LiftFrom < 0d)
            {
                return line.Lifted.ToString();
            }
            string open = line.LiftFrom.ToString("0.#", CultureInfo.InvariantCulture) + "-" + Now.ToString("0.#", CultureInfo.InvariantCulture);
            if (line.Lifted.Length <= 0)
            {
                return open;
            }
            return line.Lifted + ";" + open;
        }

        /// <summary>
        /// Returns whether a player's height should be sampled. A new body or a death clears
        /// Settled, so after a respawn a living player is not sampled until they touch ground or a
        /// climbable surface while not warping. Dead players are always sampled, which records the
        /// "x" entries.
        /// </summary>
        private static bool Landed(Recorded line, Character one)
        {
            CharacterData data = one.data;
            if (line.Body != one || data.dead)
            {
                line.Body = one;
                line.Settled = false;
            }
            if (data.dead)
            {
                return true;
            }
            if (!line.Settled && !one.warping)
            {
                if (data.isGrounded || data.isClimbing || data.isRopeClimbing || data.isVineClimbing)
                {
                    line.Settled = true;
                }
            }
            return line.Settled;
        }

        /// <summary>
        /// Thinning is only used in chain builds that have a scale; elsewhere lines stop at
        /// MostSamples.
        /// </summary>
        private static bool Thins
        {
            get { return FinalAscentBuilder.ChainBuild && FinalAscentChain.HasScale(FinalAscentChain.Run); }
        }

        /// <summary>
        /// Keeps entries 0, 2, 4 and so on and doubles Step, halving density across the whole line.
        /// For example, 4320 entries become 2160 and the Step goes from 1 to 2, so later samples
        /// come every 10 s.
        /// </summary>
        private static void Thin(Recorded line)
        {
            string[] samples = line.Samples.ToString().Split(';', StringSplitOptions.None);
            line.Samples.Clear();
            int kept = 0;
            for (int i = 0; i < samples.Length; i += 2)
            {
                if (kept > 0)
                {
                    line.Samples.Append(';');
                }
                line.Samples.Append(samples[i]);
                kept++;
            }
            line.Count = kept;
            line.Step *= 2;
        }

        /// <summary>
        /// Player key: the user id when present, else the nickname, else an empty string.
        /// </summary>
        internal static string KeyOf(Player who)
        {
            if (!string.IsNullOrEmpty(who?.UserId))
            {
                return who.UserId;
            }
            return who?.NickName ?? "";
        }

        /// <summary>
        /// Returns null for a character without a PhotonView owner; callers skip those.
        /// </summary>
        private static string KeyOf(Character one)
        {
            if (one == null || one.photonView == null || one.photonView.Owner == null)
            {
                return null;
            }
            return KeyOf(one.photonView.Owner);
        }

        /// <summary>
        /// Returns the current builder stage's ordinal, or -1 outside a builder chain run or when
        /// the ordinal lies outside the chain's instances.
        /// </summary>
        private static int PlaceNow()
        {
            if (!FinalAscentChain.Active || !FinalAscentBuilder.ChainBuild || !FinalAscentPlace.InRun())
            {
                return -1;
            }
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage == null || stage.Ordinal < 0 || stage.Ordinal >= FinalAscentChain.Instances.Count)
            {
                return -1;
            }
            return stage.Ordinal;
        }

        /// <summary>
        /// Adds one to the count for a stage, starting from zero.
        /// </summary>
        private static void Bump(Dictionary<int, int> count, int place)
        {
            int known;
            count.TryGetValue(place, out known);
            count[place] = known + 1;
        }

        /// <summary>
        /// Checked once a second of unscaled time. It feeds the climb profile with the current
        /// stage, even -1, and records the first time each stage is reached while at least one
        /// living character that is not a bot, zombie or scoutmaster exists.
        /// </summary>
        private static void Arrived()
        {
            if (ended || Time.unscaledTime < placeAt)
            {
                return;
            }
            placeAt = Time.unscaledTime + 1f;
            int place = PlaceNow();
            try
            {
                // A failure in the climb profile is logged and does not stop the arrival check.
                FinalAscentClimbProfile.Track(place);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Builder climb profile: tracking failed (" + e.Message + ").");
            }
            // Only the first arrival at a stage counts; later visits keep the first time.
            if (place < 0 || Reached.ContainsKey(place))
            {
                return;
            }
            foreach (Character one in Character.AllCharacters)
            {
                if (one != null && one.data != null && !one.data.dead && !one.isBot && !one.isZombie && !one.isScoutmaster)
                {
                    Reached[place] = Now;
                    return;
                }
            }
        }

        /// <summary>
        /// Counts a faint against the current stage; bots, zombies and scoutmasters are not
        /// counted.
        /// </summary>
        internal static void Fainted(Character who)
        {
            if (!Wanted || ended || who == null || who.isBot || who.isZombie || who.isScoutmaster)
            {
                return;
            }
            // Fresh and Synced run here too, so an event that comes before Frame is not counted
            // against an earlier run.
            Fresh();
            if (!Synced())
            {
                return;
            }
            int place = PlaceNow();
            if (place >= 0)
            {
                Bump(LegFaints, place);
            }
        }

        /// <summary>
        /// Builds one leg per chain instance with its first arrival time and its death and faint
        /// counts. It returns null outside a chain or before any stage was reached. Stage 0 counts
        /// as reached at time 0 when no arrival was recorded; missing counts come out as 0.
        /// </summary>
        internal static List<FinalAscentApoRun.Leg> Legs()
        {
            if (!FinalAscentChain.Active || Reached.Count == 0)
            {
                return null;
            }
            List<FinalAscentApoRun.Leg> legs = new List<FinalAscentApoRun.Leg>();
            for (int i = 0; i < FinalAscentChain.Instances.Count; i++)
            {
                FinalAscentApoRun.Leg leg = new FinalAscentApoRun.Leg { at = i };
                double reachedAt;
                if (Reached.TryGetValue(i, out reachedAt))
                {
                    leg.reached = reachedAt;
                }
                else if (i == 0)
                {
                    leg.reached = 0d;
                }
                LegDeaths.TryGetValue(i, out leg.deaths);
                LegFaints.TryGetValue(i, out leg.faints);
                legs.Add(leg);
            }
            return legs;
        }

        /// <summary>
        /// Records a death for the graph and counts it against the current stage. Deaths for which
        /// FinalAscentTallyDeath.Before returns 0 are ignored.
        /// </summary>
        internal static void Died(Character who)
        {
            string key = KeyOf(who);
            if (!Wanted || ended || key == null || FinalAscentTallyDeath.Before(who) == 0)
            {
                return;
            }
            Fresh();
            if (!Synced())
            {
                return;
            }
            int place = PlaceNow();
            // Stage death counts leave out bots, zombies and scoutmasters, but these still get a
            // death marker below.
            if (place >= 0 && !who.isBot && !who.isZombie && !who.isScoutmaster)
            {
                Bump(LegDeaths, place);
            }
            // Past MostDeaths markers, stage counts still go up but no more markers are kept.
            if (Deaths.Count >= MostDeaths)
            {
                return;
            }
            Deaths.Add(new KeyValuePair<string, Death>(key, new Death
            {
                t = Now,
                y = Mathf.Round(FinalAscentTrace.GraphY(who.Center)),
                cause = FinalAscentDailyDeaths.Cause(who),
                weather = FinalAscentWeatherTally.Culprit() ?? ""
            }));
        }

        /// <summary>
        /// Records a campfire mark at the fire's graph height when burningFor is not above zero, up
        /// to MostFires marks. Fires for which FinalAscentRestGrill.Is returns true are skipped.
        /// </summary>
        internal static void Lit(Campfire fire, float burningFor)
        {
            if (!Wanted || ended || fire == null || burningFor > 0f || Fires.Count >= MostFires || FinalAscentRestGrill.Is(fire))
            {
                return;
            }
            Fresh();
            if (!Synced())
            {
                return;
            }
            Fires.Add(new Fire { t = Now, y = Mathf.Round(FinalAscentTrace.GraphY(fire.transform.position)) });
            FinalAscentApoRun.AliveSoon();
        }

        /// <summary>
        /// Takes one last sample when the end screen opens, if recording has begun, then stops all
        /// further recording for this run.
        /// </summary>
        internal static void EndScreenOpened()
        {
            if (!Wanted || ended)
            {
                return;
            }
            Fresh();
            if (Synced())
            {
                Sample();
            }
            ended = true;
        }

        /// <summary>
        /// Builds the report route, mapping player keys to their index in players. Lines and deaths
        /// of keys not in the list are left out, and lines without samples are skipped.
        /// </summary>
        internal static Route Build(List<string> players)
        {
            Route route = new Route();
            if (Lines.Count == 0)
            {
                return route;
            }
            // Bands and mod stages come from different sources depending on whether FinalAscent is
            // active.
            route.bands = FinalAscent.Active ? FinalAscentDailyDeaths.Bands() : FinalAscentApoDeaths.VanillaBands();
            route.mods = FinalAscent.Active ? FinalAscentModBiomes.Report() : new List<ModStage>();
            for (int i = 0; i < players.Count; i++)
            {
                Recorded line;
                if (Lines.TryGetValue(players[i], out line) && line.Count > 0)
                {
                    route.lines.Add(new Line { player = i, samples = line.Samples.ToString(), lifted = LiftedText(line) });
                }
            }
            foreach (KeyValuePair<string, Death> death in Deaths)
            {
                int player = players.IndexOf(death.Key);
                if (player >= 0)
                {
                    // The index is written into the stored Death object itself, so a later Build
                    // with a different order overwrites it.
                    death.Value.player = player;
                    route.deaths.Add(death.Value);
                }
            }
            route.campfires.AddRange(Fires);
            route.resumes.AddRange(Resumes);
            return route;
        }

        /// <summary>
        /// Ignore leaves out nulls when writing and skips them when reading, so field defaults
        /// stay. Replace makes lists read from JSON replace the default lists instead of adding to
        /// them.
        /// </summary>
        private static readonly JsonSerializerSettings SavedJson = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };
        // player key -> recorded climb line
        private static readonly Dictionary<string, Recorded> Lines = new Dictionary<string, Recorded>();
        /// <summary>
        /// Death markers by player key, kept in time order; Import inserts carried ones at the
        /// front.
        /// </summary>
        private static readonly List<KeyValuePair<string, Death>> Deaths = new List<KeyValuePair<string, Death>>();
        /// <summary>
        /// Campfire marks in time order; Import inserts carried ones at the front.
        /// </summary>
        private static readonly List<Fire> Fires = new List<Fire>();
        /// <summary>
        /// Run times at which recording resumed after a continue, a load or a cut.
        /// </summary>
        private static readonly List<double> Resumes = new List<double>();
        // builder stage -> run time it was first reached
        private static readonly Dictionary<int, double> Reached = new Dictionary<int, double>();
        /// <summary>
        /// Builder stage -&gt; number of deaths counted there.
        /// </summary>
        private static readonly Dictionary<int, int> LegDeaths = new Dictionary<int, int>();
        /// <summary>
        /// Builder stage -&gt; number of faints counted there.
        /// </summary>
        private static readonly Dictionary<int, int> LegFaints = new Dictionary<int, int>();
        /// <summary>
        /// Last run timer reading seen by Thaw; -1 until the first one after a reset.
        /// </summary>
        private static double lastRunT = -1d;

        [Serializable]
        internal sealed class Route
        {
            public List<FinalAscentDailyDeaths.Band> bands = new List<FinalAscentDailyDeaths.Band>();
            public List<Line> lines = new List<Line>();
            public List<Death> deaths = new List<Death>();
            public List<Fire> campfires = new List<Fire>();
            public List<ModStage> mods = new List<ModStage>();
            public List<double> resumes = new List<double>();
        }

        [Serializable]
        internal sealed class Saved
        {
            public bool fromStart;
            public List<SavedLine> lines = new List<SavedLine>();
            public List<SavedDeath> deaths = new List<SavedDeath>();
            public List<Fire> fires = new List<Fire>();
            public List<int> reachedAt = new List<int>();
            public List<double> reachedT = new List<double>();
            public List<int> deathsAt = new List<int>();
            public List<int> deathsN = new List<int>();
            public List<int> faintsAt = new List<int>();
            public List<int> faintsN = new List<int>();
            public List<double> resumes = new List<double>();
            public string statsRun = "";
            public List<FinalAscentStatsCarry.Line> stats = new List<FinalAscentStatsCarry.Line>();
            public List<int> restsAt = new List<int>();
            public List<string> restLabels = new List<string>();
            public List<int> doneAt = new List<int>();
            public List<float> doneF = new List<float>();
        }

        [Serializable]
        internal sealed class SavedLine
        {
            public int count;
            public string key = "";
            public string samples = "";
            /// <summary>
            /// Defaults to 1; Import still treats any value below 1 as 1.
            /// </summary>
            public int step = 1;
            public string lifted = "";
        }

        [Serializable]
        internal sealed class SavedDeath
        {
            public Death death;
            public string key = "";
        }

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
            public int player;
            public string samples = "";
            public string lifted = "";
        }

        [Serializable]
        internal sealed class Death
        {
            public int player;
            public double t;
            public float y;
            public string cause = "";
            public string weather = "";
        }

        [Serializable]
        internal sealed class Fire
        {
            public double t;
            public float y;
        }

        /// <summary>
        /// Per-player recording state. Samples holds "time,height" entries joined by ';'. Count is
        /// the number of entries, Wait the periods left to skip, and Step the periods between
        /// entries. Body and Settled belong to the landing check, and LiftFrom is the start of an
        /// open lift span, or -1 when none is open.
        /// </summary>
        private sealed class Recorded
        {
            internal int Count;
            internal int Wait;
            internal Character Body;
            internal bool Settled;
            internal readonly StringBuilder Samples = new StringBuilder();
            internal int Step = 1;
            internal readonly StringBuilder Lifted = new StringBuilder();
            internal double LiftFrom = -1d;
        }
    }
}
