/*
 * Builds and uploads a fingerprint of the island package for each run ticket. Frame is called
 * repeatedly, runs at most once per second and drives the work from counting to sending to
 * finished. Count hands the package bytes to a background task running Compute. That result, and
 * each server reply from Send, come back through concurrent queues that only Frame drains. The
 * static state fields are therefore written only along Frame's call path. Begin resets that state
 * when the ticket changes, and Take, Heard and Failed move it forward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

/// <summary>
/// Inventory digest of the island package this run actually unpacked. It holds a sorted set of
/// grid-snapped prop positions for each section, plus a 64-way MinHash over all of them.
/// The package is counted off-thread only when its print matches the room's manifest.
/// The digest is posted once per run ticket, with up to three attempts.
/// </summary>
internal static class FinalAscentMapDigest
{
    const string Tag = "[FinalAscent]";
    const string Route = "/v1/daily/map";

    const int KeyLength = 80;
    const int Hashes = 64;
    const long MaxText = 96L * 1024 * 1024;
    const int MaxTries = 3;

    /// <summary>
    /// Wait after a failed attempt, picked by attempt number in Failed: 20 s after the first and 60
    /// s after the second. Later values clamp to the last entry.
    /// </summary>
    static readonly float[] Backoff = { 20f, 60f };

    const float FirstDelay = 10f;
    const float AnswerPatience = 90f;
    const uint FnvOffset = 2166136261u;
    const uint FnvPrime = 16777619u;

    /// <summary>
    /// Filled by the background task in Count and by the Post callback in Send. Collect drains both
    /// queues so results are applied on Frame's path.
    /// </summary>
    static readonly ConcurrentQueue<Outcome> Outcomes = new();
    static readonly ConcurrentQueue<Answer> Answers = new();
    /// <summary>
    /// Keys of wait messages already logged for the current ticket. Begin clears it, so each
    /// message appears once per ticket.
    /// </summary>
    static readonly HashSet<string> Said = new();
    static readonly byte[][] Digits = MakeDigits();

    static string _ticket = "";
    static float _seenAt;
    static bool _finished;
    static bool _counting;
    static bool _sending;
    static float _sentAt;
    static int _tries;
    static float _nextTry;
    static Body _body;
    /// <summary>
    /// Package array that last failed to count. Count compares by reference and skips that same
    /// array, so a bad or mismatched package is not recounted every second.
    /// </summary>
    static byte[] _refused;
    /// <summary>
    /// Earliest time of the next Frame pass. This turns every-frame calls into one pass per second.
    /// </summary>
    static float _tickAt;

    internal static void Frame()
    {
        var now = Time.unscaledTime;
        if (now < _tickAt) return;
        _tickAt = now + 1f;
        // Collect runs before the gate below, so queued results are still drained while the run is
        // not eligible.
        Collect(now);
        var ticket = FinalAscentDailyRun.Ticket;
        if (ticket.Length == 0 || !FinalAscentDaily.Running || !FinalAscentScoreboard.Listed || FinalAscentAllowList.Unranked) return;
        if (ticket != _ticket)
            Begin(ticket, now);
        if (_finished) return;
        // With no body yet, Count starts at most one background job. The _counting flag stays set
        // until Take receives that job's outcome.
        if (_body == null) { if (!_counting) Count(); return; }
        if (_sending || now < _nextTry) return;
        if (string.IsNullOrEmpty(FinalAscentAuth.Session)) { Once("session", "Map digest waiting for the Steam session."); return; }
        if (!FinalAscentDailyRun.Joined) { Once("join", "Map digest waiting for confirmed participation in the ticket."); return; }
        Send(now);
    }

    static void Begin(string ticket, float now)
    {
        _ticket = ticket;
        _seenAt = now;
        _finished = false;
        _counting = false;
        _sending = false;
        _tries = 0;
        _nextTry = 0f;
        _body = null;
        _refused = null;
        Said.Clear();
        Plugin.Log.LogInfo($"{Tag} Map digest: new run ticket (seed {FinalAscent.Seed}) - digest follows once the map is built.");
    }

    static bool Built()
    {
        if (!FinalAscentBuilder.Done || !FinalAscentBuilder.Ready
            || FinalAscentBuilder.Building || FinalAscentBuilder.Aborted)
            return false;
        var scene = SceneManager.GetActiveScene();
        return scene.name == "WilIsland";
    }

    static void Count()
    {
        if (!Built()) { Once("build", "Map digest waiting for the map to be built."); return; }
        var seed = FinalAscent.Seed;
        var package = FinalAscentDelivery.CurrentPackage(seed);
        if (package == null)
        {
            Once("package", $"Map digest: no island package for seed {seed} on this machine "
                          + "(own fallback generation?) - no digest.");
            return;
        }
        // Same package that already failed, so wait silently until a different package array
        // appears.
        if (package == _refused) return;
        var roomPrint = FinalAscentDelivery.RoomPrint(seed);
        if (roomPrint == null)
        {
            Once("manifest", $"Map digest: no manifest for seed {seed} in the room - "
                           + "unclear which map applies; no digest.");
            return;
        }
        _counting = true;
        // The ticket is captured so that Take can drop the result if a new ticket starts while the
        // task is still running.
        var ticket = _ticket;
        Plugin.Log.LogInfo($"{Tag} Map digest: counting the island package (seed {seed}, "
                         + $"{package.Length / 1024} KB) in the background.");
        Task.Run(() =>
        {
            Outcome outcome;
            try { outcome = Compute(package, roomPrint, ticket, seed); }
            catch (Exception error) { outcome = new Outcome { Ticket = ticket, Package = package, Error = error.Message }; }
            Outcomes.Enqueue(outcome);
        });
    }

    static void Collect(float now)
    {
        while (Outcomes.TryDequeue(out var got)) Take(got, now);
        while (Answers.TryDequeue(out var one)) Heard(one, now);
        // A send that gets no answer within 90 s counts as a failed attempt, so the retry schedule
        // goes on without a reply.
        if (_sending && !_finished && now - _sentAt > AnswerPatience)
        {
            _sending = false;
            Failed(now, _tries, $"no answer in {AnswerPatience:F0} s");
        }
    }

    static void Take(Outcome got, float now)
    {
        // Results from an earlier ticket are ignored. Their counting flag was already reset by
        // Begin.
        if (got.Ticket != _ticket) return;
        _counting = false;
        if (got.Error != null)
        {
            // Both a print mismatch (Stale) and an unreadable or oversized package end here. No
            // body is set, so Frame keeps calling Count, and the refusal makes it skip this array.
            _refused = got.Package;
            Plugin.Log.LogWarning(got.Stale
                ? $"{Tag} Map digest: package does not match the room ({got.Error}) - no digest from another map."
                : $"{Tag} Map digest: package unreadable ({got.Error}) - no digest.");
            return;
        }
        _body = got.Body;
        // The first send happens no sooner than 10 s after the ticket was seen. For example, a
        // ticket seen at 100 s and a body ready at 103 s give a first try at 110 s.
        _nextTry = Math.Max(now, _seenAt + FirstDelay);
        Plugin.Log.LogInfo($"{Tag} Map digest seed {_body.seed}: {got.Sections} sections, " +
                           $"{_body.props} props, {_body.decor} decor, " +
                           $"{got.Tokens} positions, print {_body.print}; " +
                           $"{got.Chars / 1024} KB text in {got.Millis} ms" +
                           (got.Merged + got.Orphans + got.Bad > 0
            ? $" (duplicate headers {got.Merged}, lines without section {got.Orphans}, unreadable positions {got.Bad})."
            : "."));
    }

    static void Send(float now)
    {
        _sending = true;
        _sentAt = now;
        _tries++;
        // Attempt and ticket are copied for the callback, so a late reply can be matched to the
        // attempt and run it belongs to.
        var attempt = _tries;
        var ticket = _ticket;
        Plugin.Log.LogInfo($"{Tag} Map digest: attempt {attempt}/{MaxTries}, {now - _seenAt:F0} s after the ticket " +
                           $"({_body.cells.Count} sections, {_body.props} props).");
        FinalAscentScoreboard.Post<MapReply>(Route, _body, (reply, error) => Answers.Enqueue(new Answer
        {
            Ticket = ticket,
            Attempt = attempt,
            Accepted = reply != null && reply.accepted > 0,
            Why = reply != null ? reply.reason ?? "not accepted" : error ?? "no answer"
        }), false);
    }

    static void Heard(Answer one, float now)
    {
        // An acceptance counts even if it arrives after its attempt timed out or a retry was
        // scheduled.
        if (one.Ticket != _ticket || _finished) return;
        if (one.Accepted)
        {
            _finished = true;
            _sending = false;
            Plugin.Log.LogInfo($"{Tag} Map digest accepted (attempt {one.Attempt}/{MaxTries}).");
            return;
        }
        // A rejection only counts if it belongs to the attempt in flight. A late reply to an
        // attempt that already timed out is ignored, so it cannot cause a second failure.
        if (!_sending || one.Attempt != _tries) return;
        _sending = false;
        Failed(now, one.Attempt, one.Why);
    }

    static void Failed(float now, int attempt, string why)
    {
        if (attempt >= MaxTries)
        {
            _finished = true;
            Plugin.Log.LogWarning($"{Tag} Map digest abandoned after {attempt} attempts ({why}).");
            return;
        }
        // Example: attempt 1 selects index 0 (20 s) and attempt 2 selects index 1 (60 s). Attempt
        // 3 never gets here, because the check above abandons it.
        var wait = Backoff[Math.Min(Math.Max(attempt - 1, 0), Backoff.Length - 1)];
        _nextTry = now + wait;
        Plugin.Log.LogInfo($"{Tag} Map digest attempt {attempt}/{MaxTries} not accepted ({why}) - retrying in {wait:F0} s.");
    }

    static void Once(string what, string text)
    {
        if (Said.Add(what))
            Plugin.Log.LogInfo($"[FinalAscent] {text}");
    }

    static Outcome Compute(byte[] package, string roomPrint, string ticket, int seed)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The print is checked before decompressing, so a package for another map costs no
        // parsing.
        var outcome = new Outcome { Ticket = ticket, Package = package, Print = FinalAscentMapCache.PrintOf(package) };
        if (outcome.Print != roomPrint)
        {
            // A package whose print differs from the room's is another map: no digest.
            outcome.Stale = true;
            outcome.Error = $"local {outcome.Print}, in room {roomPrint}";
            return outcome;
        }
        var names = new Dictionary<string, Section>(StringComparer.Ordinal);
        var order = new List<Section>();
        // One running minimum per hash slot, starting at the largest value so the first token sets
        // every slot.
        var least = new uint[Hashes];
        for (var i = 0; i < Hashes; i++) least[i] = uint.MaxValue;
        Section current = null;
        using (var stream = new MemoryStream(package, false))
        using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
        using (var reader = new StreamReader(gzip, Encoding.UTF8))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // One is added per line for the newline that ReadLine strips. The cap applies to
                // unpacked characters, not to the compressed size.
                outcome.Chars += line.Length + 1;
                if (outcome.Chars > MaxText) { outcome.Error = $"unpacked over {MaxText / 1024 / 1024} MB"; return outcome; }
                if (line.Length == 0) continue;
                var first = line[0];
                if (first == '@')
                {
                    var key = KeyOf(line.Substring(1));
                    // A repeated header reopens the earlier section instead of making a new one.
                    // Its later lines add to the same counts and tokens.
                    if (names.TryGetValue(key, out current)) outcome.Merged++;
                    else { current = new Section { Key = key }; names[key] = current; order.Add(current); }
                    continue;
                }
                // Lines with these prefixes are skipped before the section check, so they never
                // count as orphans.
                if (Special(first)) continue;
                if (current == null) { outcome.Orphans++; continue; }
                if (first == '>') { current.Decor++; continue; }
                // Props is counted before parsing, so lines whose position cannot be read still
                // count as props, and also as Bad.
                current.Props++;
                var token = TokenOf(line);
                if (token == null) { outcome.Bad++; continue; }
                current.Tokens.Add(token);
                Mix(token, least);
                outcome.Tokens++;
            }
        }
        var body = new Body
        {
            ticket = ticket,
            seed = seed,
            print = outcome.Print
        };
        foreach (var section in order)
        {
            // Ordinal sorting makes the section hash independent of line order within the section.
            section.Tokens.Sort(StringComparer.Ordinal);
            var key = FnvOffset;
            for (var i = 0; i < section.Tokens.Count; i++)
            {
                // Byte 10 separates tokens, so splitting a token differently cannot give the same
                // byte stream. A section with no tokens keeps the unchanged offset basis as its
                // hash.
                if (i > 0) key = Feed(key, 10);
                key = Feed(key, Encoding.UTF8.GetBytes(section.Tokens[i]));
            }
            // Cells follow the order in which headers first appear.
            body.cells.Add(new Cell { k = section.Key, n = section.Props, d = section.Decor, h = key.ToString("x8", CultureInfo.InvariantCulture) });
            body.props += section.Props;
            body.decor += section.Decor;
        }
        // The cast keeps the 32 bits, so minimums above int.MaxValue are sent as negative numbers.
        for (var i = 0; i < Hashes; i++) body.minhash.Add((int)least[i]);
        outcome.Sections = order.Count;
        outcome.Body = body;
        outcome.Millis = timer.ElapsedMilliseconds;
        return outcome;
    }

    static bool Special(char first)
    {
        return first == '!' || first == '%' || first == '*' || first == '~' || first == '&' || first == '^' || first == '$' || first == '=';
    }

    static string KeyOf(string header)
    {
        if (header.Length <= KeyLength) return header;
        var hash = Feed(FnvOffset, Encoding.UTF8.GetBytes(header)).ToString("x8", CultureInfo.InvariantCulture);
        // Long headers are shortened to 80 characters: their last 71 characters, a tilde, and 8
        // hex digits hashed from the full header. For example, a 100-character header becomes 71 +
        // 1 + 8 = 80 characters.
        return header.Substring(header.Length - 71) + "~" + hash;
    }

    /// <summary>
    /// Reads name|x|y|z[|...] and keeps the name plus the three snapped coordinates.
    /// If any coordinate does not parse, the line counts as unreadable.
    /// </summary>
    static string TokenOf(string line)
    {
        var first = line.IndexOf('|');
        // If the line starts with a pipe (an empty name), first is 0, so the token is rejected as
        // unreadable.
        var second = first > 0 ? line.IndexOf('|', first + 1) : -1;
        var third = second > 0 ? line.IndexOf('|', second + 1) : -1;
        if (third < 0) return null;
        var fourth = line.IndexOf('|', third + 1);
        // Fields after z are ignored.
        if (fourth < 0) fourth = line.Length;
        if (!Rounded(line.Substring(first + 1, second - first - 1), out var x)) return null;
        if (!Rounded(line.Substring(second + 1, third - second - 1), out var y)) return null;
        if (!Rounded(line.Substring(third + 1, fourth - third - 1), out var z)) return null;
        // Example: "Rock|3.1|-5|10.9|x" becomes "Rock|4,-6,10".
        return line.Substring(0, first) + "|" + x.ToString(CultureInfo.InvariantCulture)
            + "," + y.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to the nearest even metre.
    /// </summary>
    static bool Rounded(string text, out long value)
    {
        value = 0;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e7)
            return false;
        // Halving, rounding and doubling gives even values. A tie rounds away from zero, so -5
        // becomes -2.5, then -3, then -6.
        value = (long)Math.Round(number / 2, MidpointRounding.AwayFromZero) * 2;
        return true;
    }

    static void Mix(string token, uint[] least)
    {
        // Each token is hashed once. Each of the 64 slots then continues from that state with its
        // own decimal suffix, so one token costs a single pass over its bytes.
        var one = Feed(Feed(FnvOffset, Encoding.UTF8.GetBytes(token)), (byte)'#');
        for (var k = 0; k < Hashes; k++)
        {
            var candidate = Feed(one, Digits[k]);
            // Only the minimum over all tokens is kept, so repeated tokens, including those found
            // in several sections, do not change the signature.
            if (candidate < least[k]) least[k] = candidate;
        }
    }

    /// <summary>
    /// One FNV-1a step. The multiplication wraps modulo 2^32 in the default unchecked context.
    /// </summary>
    static uint Feed(uint hash, byte one) => (hash ^ one) * FnvPrime;

    static uint Feed(uint hash, byte[] bytes)
    {
        foreach (var one in bytes) hash = Feed(hash, one);
        return hash;
    }

    static byte[][] MakeDigits()
    {
        var all = new byte[Hashes][];
        // The ASCII digits of 0 to 63 are built once, so Mix does not format numbers for each
        // token.
        for (var k = 0; k < Hashes; k++) all[k] = Encoding.ASCII.GetBytes(k.ToString(CultureInfo.InvariantCulture));
        return all;
    }

    [Serializable]
    internal sealed class Body
    {
        public string ticket = "";
        public int seed;
        public string print = "";
        public int props;
        public int decor;
        public List<Cell> cells = new();
        public List<int> minhash = new();
    }
    [Serializable]
    internal sealed class Cell
    {
        public string k = "";
        public int n;
        public int d;
        public string h = "";
    }
    [Serializable]
    internal sealed class MapReply { public int accepted; public string reason; }

    sealed class Outcome
    {
        public string Ticket;
        public byte[] Package;
        public Body Body;
        public string Print, Error;
        public bool Stale;
        public int Sections, Merged, Orphans, Bad, Tokens;
        public long Chars, Millis;
    }
    sealed class Answer
    {
        public string Ticket;
        public int Attempt;
        public bool Accepted;
        public string Why;
    }
    sealed class Section
    {
        public string Key;
        public int Props, Decor;
        public readonly List<string> Tokens = new();
    }
}
