using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Reports the game still owes the board: the run's final time, the daily trace and others.
    // Each report is written to disk first, with its address and everything needed to repeat it, and
    // is taken off only once the server has clearly received it. Anything else is tried again later,
    // with growing gaps.
    // The writer's account goes on each report from the start. Reports under the signed-in account
    // may wait for the Steam session, at most MostHold after they were made.
    internal static class FinalAscentOutbox
    {
        private const string Tag = "[FinalAscent]";
        private const int MaxTries = 12;
        private const string SubmitPath = "/v1/daily/submit";
        private const string TracePath = "/v1/daily/trace";

        // The gaps between tries, in seconds. Once the list runs out, the last one is used again.
        private static readonly int[] Waits = { 20, 60, 180, 600, 1800, 3600 };

        // Reports older than this are given up.
        private static readonly TimeSpan MaxAge = TimeSpan.FromHours(30);

        // How long a submit or trace report waits for a Steam session before it goes out without one.
        private static readonly TimeSpan MostHold = TimeSpan.FromMinutes(10);

        // Guards the outbox state. Answers arrive in callbacks.
        private static readonly object Gate = new object();

        [Serializable]
        private sealed class Letter
        {
            public string id = "";
            public string path = "";
            public string json = "";
            public int tries;
            public long due;

            // When the report was made.
            public long made;

            // The Steam id the report was made under.
            public string account = "";
        }

        private static string FilePath => FinalAscentStore.State("TrueFinalAscent.Ausgang.json");

        private static List<Letter> _letters;
        private static float _checkAt;

        // The callers' answer handlers, per letter.
        private static readonly Dictionary<string, Action<int, string, string>> Waiting = new Dictionary<string, Action<int, string, string>>();

        // The letters with a post still out on them.
        private static readonly HashSet<string> Flying = new HashSet<string>();

        // Letters that are waiting for the Steam session. Each is announced once.
        private static readonly HashSet<string> Held = new HashSet<string>();

        internal static void Add(string path, string json, Action<int, string, string> answer)
        {
            var tick = DateTime.UtcNow.Ticks;
            // The account is fixed when the report is made, so a later account switch does not
            // move the report to another account's session.
            var letter = new Letter { id = Guid.NewGuid().ToString("N"), path = path, json = json, due = tick, made = tick, account = AscentTitle.SteamId() ?? "" };
            lock (Gate)
            {
                Load();
                _letters.Add(letter);
                if (answer != null) Waiting[letter.id] = answer;
                Save();
            }
            // Try runs outside the lock because it takes the lock itself and may post at once.
            Try(letter);
        }

        internal static void Frame()
        {
            // Checks at most every five seconds of unscaled time, so pausing or slowing the game
            // does not delay retries.
            if (Time.unscaledTime < _checkAt) return;
            _checkAt = Time.unscaledTime + 5f;
            var ready = new List<Letter>();
            lock (Gate)
            {
                Load();
                if (_letters.Count == 0) return;
                if (!FinalAscentScoreboard.Allowed)
                {
                    // With the board switched off, pending reports are dropped.
                    Plugin.Log.LogInfo($"{Tag} Online off: {_letters.Count} pending report(s) dropped.");
                    // Answer handlers are dropped with the letters, so callers waiting on a
                    // dropped report are never called.
                    _letters.Clear();
                    Waiting.Clear();
                    Held.Clear();
                    Save();
                    return;
                }

                // Flying letters wait for their answer: a double post would score one run twice.
                var now = DateTime.UtcNow.Ticks;
                // A letter in flight is never given up here, even when too old or over MaxTries;
                // its answer decides its fate first.
                var given_up = _letters.RemoveAll(l => !Flying.Contains(l.id) && (now - l.made > MaxAge.Ticks || l.tries >= MaxTries));
                if (given_up > 0) { Plugin.Log.LogWarning($"{Tag} Online: {given_up} report(s) given up after too many tries."); Save(); }
                // Due is compared in UTC ticks, so a letter loaded from disk with a past due time
                // goes out on the first check.
                foreach (var letter in _letters) if (letter.due <= now && !Flying.Contains(letter.id)) ready.Add(letter);
            }
            foreach (var letter in ready) Try(letter);
        }

        private static void Try(Letter letter)
        {
            // A held letter stays pending with its tries unchanged, so waiting for the session
            // never uses up retries.
            if (Hold(letter)) return;

            bool had_session;
            lock (Gate)
            {
                // Add fails when a post is already out for this letter, which keeps Add and Frame
                // from sending it twice.
                if (!Flying.Add(letter.id)) return;
                // Held only holds letters that were waiting, so the log below is written only for
                // reports that were held first.
                had_session = Held.Remove(letter.id);
            }
            if (had_session)
            {
                var how = FinalAscentAuth.SessionFor(letter.account ?? "").Length > 0 ? "with Steam session"
                        : Important(letter) && Age(letter) >= MostHold
                            ? $"without Steam session - {MostHold.TotalMinutes:0} min since creation are up"
                            : "without Steam session";
                Plugin.Log.LogInfo($"{Tag} Online: {letter.path} sent after waiting ({how}).");
            }
            FinalAscentScoreboard.Transmit(letter.path, letter.json, (status, text, error) =>
            {
                // Delivered: an answer from 200 up to 499, except 408 and 429, whose body is JSON, or a 404 from
                // the builder route. Everything else is tried again later.
                bool delivered = status >= 200 && status < 500 && status != 408 && status != 429
                                 && (Json(text) || Unknown(letter.path, status));
                Action<int, string, string> answer = null;
                lock (Gate)
                {
                    Flying.Remove(letter.id);
                    if (delivered)
                    {
                        // Removal is by id because the letter object may have been replaced after
                        // the list was loaded again.
                        _letters.RemoveAll(l => l.id == letter.id);
                        Waiting.TryGetValue(letter.id, out answer);
                        Waiting.Remove(letter.id);
                    }
                    else
                    {
                        letter.tries++;
                        // After the first failure tries is 1, so the wait is Waits[0] = 20 s; from
                        // the sixth failure on it stays at 3600 s.
                        letter.due = DateTime.UtcNow.AddSeconds(Waits[Math.Min(letter.tries - 1, Waits.Length - 1)]).Ticks;
                    }
                    // Saving after each answer keeps the tries and due time on disk, so a restart
                    // does not reset the backoff.
                    Save();
                }
                if (!delivered)
                {
                    // The status is only shown when there is no error text, for example "HTTP
                    // 503".
                    Plugin.Log.LogInfo($"{Tag} Online: {letter.path} did not arrive ({error ?? "HTTP " + status.ToString()}), retrying later.");
                    return;
                }
                // The handler runs outside the lock, so it may call Add again without a deadlock.
                if (answer != null)
                    answer(status, text, error);
                else
                    Plugin.Log.LogInfo($"{Tag} Online: pending report to {letter.path} delivered afterwards (HTTP {status}).");
            }, letter.account ?? "");
        }

        // A report from the signed-in account waits while a login is in progress. Otherwise, a submit or
        // trace report waits for the Steam session while Steam is up, no session exists yet and the
        // report is younger than MostHold.
        private static bool Hold(Letter letter)
        {
            // Reports made under another account, or with none, are never held, since no session
            // of theirs is expected here.
            if (string.IsNullOrEmpty(letter.account) || letter.account != (AscentTitle.SteamId() ?? "")) return false;
            var giving_up = false;
            // While a login is in progress every report under the signed-in account is held,
            // whatever its path or age.
            if (!FinalAscentAuth.Busy)
            {
                if (!Important(letter) || !FinalAscentScoreboard.Allowed || !FinalAscentAuth.SteamUp
                    || FinalAscentAuth.SessionFor(letter.account).Length > 0 || Age(letter) >= MostHold)
                    return false;
                giving_up = true;
            }
            bool first_hold;
            // Held.Add is true only the first time, so the waiting message is logged once per
            // letter.
            lock (Gate) { first_hold = Held.Add(letter.id); }
            if (first_hold)
                Plugin.Log.LogInfo($"{Tag} Online: {letter.path} waiting for the Steam session" +
                    (giving_up ? $" (Steam running, exchange still open - at most until {MostHold.TotalMinutes:0} min after creation)." : "."));
            return true;
        }

        // The reports that may wait for a session: the daily submit and the daily trace.
        private static bool Important(Letter letter)
            => string.Equals(letter.path, SubmitPath, StringComparison.Ordinal)
            || string.Equals(letter.path, TracePath, StringComparison.Ordinal);

        /// <summary>
        /// Clamped at zero so a clock set back does not give a negative age.
        /// </summary>
        private static TimeSpan Age(Letter letter) => TimeSpan.FromTicks(Math.Max(0, DateTime.UtcNow.Ticks - letter.made));

        // A 404 from the builder route counts as received.
        private static bool Unknown(string path, int status)
            => status == 404 && string.Equals(path, "/v1/builder/submit", StringComparison.Ordinal);

        // An answer that is not JSON is not the board's.
        private static bool Json(string text)
        {
            var body = text?.TrimStart() ?? "";
            return body.StartsWith("{", StringComparison.Ordinal) || body.StartsWith("[", StringComparison.Ordinal);
        }

        private static void Load()
        {
            // The list is loaded from disk once; after that the list in memory is the source of
            // truth.
            if (_letters != null) return;
            _letters = new List<Letter>();
            try
            {
                if (File.Exists(FilePath))
                {
                    _letters = JsonConvert.DeserializeObject<List<Letter>>(File.ReadAllText(FilePath)) ?? new List<Letter>();
                    // Entries without a path or body cannot be sent again, so they are dropped
                    // when loaded.
                    _letters.RemoveAll(l => l == null || string.IsNullOrEmpty(l.path) || string.IsNullOrEmpty(l.json));
                }
            }
            catch (Exception e)
            {
                // A broken file leaves an empty list, and the next Save overwrites the file.
                Plugin.Log.LogWarning($"{Tag} Online: outbox unreadable, started anew ({e.Message}).");
            }
        }

        private static void Save()
        {
            try
            {
                // An empty outbox removes the file, so no stale file is left behind.
                if (_letters.Count == 0)
                {
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    return;
                }
                var path = FilePath + ".tmp";
                // Writing to a temporary file first means a crash mid-write leaves the old outbox
                // intact.
                File.WriteAllText(path, JsonConvert.SerializeObject(_letters));
                // File.Replace swaps an existing file in place; File.Move cannot overwrite here.
                if (File.Exists(FilePath)) File.Replace(path, FilePath, null);
                else File.Move(path, FilePath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Online: outbox not saved ({e.Message}).");
            }
        }
    }
}
