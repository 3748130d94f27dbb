// Stand-in of the daily map's leaderboard server: the daily map's routes (tickets, stamps, reports and the
// boards of a day, of the week and of all time), written from the mod's callers in src/ (FinalAscentDailyRun,
// FinalAscentDailyPage, FinalAscent, FinalAscentMapDigest, FinalAscentModPrints, FinalAscentDailyDeaths).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Leaderboard
{
    public sealed partial class RunningBoard
    {
        private const int FinishStage = -1;
        private const int MostTries = 10;

        internal static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        // POST /v1/daily/start {seed, gen, modVersion, elapsed, runId} -> {ticket} or {reason}
        private string Start(Call call)
        {
            int seed = call.Int("seed");
            int gen = call.Int("gen");
            string version = call.Str("modVersion");
            string refused = !Settings.VersionOk(version) ? "mod version not allowed"
                : gen != 1 ? "other generation"
                : !Daily.IsCurrent(seed, Now) ? "not a current daily seed"
                : null;
            if (refused != null) return Json(new { ticket = "", reason = refused });
            var row = new TicketRow
            {
                ticket = Hex(16),
                seed = seed,
                gen = gen,
                runId = call.Str("runId"),
                modVersion = version,
                steamId = call.Who ?? "",
                issued = Now,
                elapsed = call.Num("elapsed")
            };
            Store.tickets[row.ticket] = row;
            call.Changed = true;
            return Json(new { ticket = row.ticket });
        }

        // POST /v1/daily/join {ticket, listed, ownElapsed, roomElapsed, modVersion} -> {accepted}
        private string JoinRun(Call call)
        {
            if (!Store.tickets.TryGetValue(call.Str("ticket"), out TicketRow ticket)) return Json(new { accepted = false, reason = "no run ticket" });
            if (call.Who == null) return Json(new { accepted = false, reason = "steam unverified" });
            ticket.joins[call.Who] = new JoinRow
            {
                listed = call.Flag("listed"),
                ownElapsed = call.Num("ownElapsed"),
                roomElapsed = call.Num("roomElapsed"),
                modVersion = call.Str("modVersion"),
                at = Now
            };
            call.Changed = true;
            return Json(new { accepted = true });
        }

        // POST /v1/daily/checkpoint {ticket, stage, elapsed, attempt} -> {accepted}
        private string Checkpoint(Call call)
        {
            if (!Store.tickets.TryGetValue(call.Str("ticket"), out TicketRow ticket)) return Json(new { accepted = false, reason = "no run ticket" });
            int stage = call.Int("stage");
            if (!ticket.stamps.ContainsKey(stage))
            {
                ticket.stamps[stage] = new StampRow { elapsed = call.Num("elapsed"), attempt = call.Int("attempt"), steamId = call.Who ?? "", at = Now };
                call.Changed = true;
            }
            return Json(new { accepted = true });
        }

        // POST /v1/daily/submit (FinalAscentScoreboard.Submission) -> {accepted, reason, rank, of}
        private string Submit(Call call)
        {
            JObject body = call.Body;
            int seed = call.Int("seed");
            string steamId = call.Str("steamId");
            string ticketText = call.Str("ticket");
            double seconds = call.Num("seconds");
            List<MemberRow> players = body["players"] is JArray list ? list.ToObject<List<MemberRow>>() ?? new List<MemberRow>() : new List<MemberRow>();
            DateTime day = Daily.DayOfSeed(seed, Now) ?? Daily.DayOf(Now);
            string dayText = Daily.Text(day);

            Store.tickets.TryGetValue(ticketText, out TicketRow ticket);
            // A ticket reported once answers as "already reported" (rank 0) however often it comes again.
            if (ticket != null && Store.runs.Exists(one => one.ticket == ticketText))
            {
                return Json(new { accepted = true, reason = (string)null, rank = 0, of = Rows(Store.runs.Where(one => one.seed == seed)).Count });
            }
            string refused = null;
            if (!Settings.VersionOk(call.Str("modVersion"))) refused = "mod version not allowed";
            else if (call.Int("gen") != 1) refused = "other generation";
            else if (!Daily.IsCurrent(seed, Now)) refused = "not a current daily seed";
            else if (ticket == null || ticket.seed != seed) refused = "no run ticket";
            else if (call.Who != null && steamId.Length > 0 && call.Who != steamId) refused = "steam unverified";
            else if (body["mods"] is JArray mods && mods.Values<string>().Any(guid => !Settings.Allows(guid ?? ""))) refused = "mods not allowed";
            else if (ticket.stamps.TryGetValue(FinishStage, out StampRow summit) && Math.Abs(summit.elapsed - seconds) > Settings.stampSlack) refused = "timing mismatch";
            else if (seconds <= 0 || !players.Exists(one => one.alive)) refused = "nobody at the summit";
            else if (steamId.Length > 0 && Store.runs.Count(one => one.steamId == steamId && one.day == dayText) >= Settings.dailyLimit) refused = "too many submissions";
            if (refused != null) return Json(new { accepted = false, reason = refused, rank = 0, of = 0 });

            var run = new DailyRun
            {
                day = dayText,
                seed = seed,
                ticket = ticketText,
                runId = call.Str("runId"),
                steamId = steamId,
                name = call.Str("name"),
                seconds = seconds,
                grade = call.Int("grade"),
                gradeTitle = call.Str("gradeTitle"),
                modVersion = call.Str("modVersion"),
                at = Now,
                verifiedBy = call.Who ?? "",
                players = players,
                report = body
            };
            Store.runs.Add(run);
            call.Changed = true;
            List<Row> rows = Rows(Store.runs.Where(one => one.seed == seed));
            string group = run.Group;
            int rank = 1 + rows.Count(row => row.Group != group && row.Best.seconds < run.seconds);
            return Json(new { accepted = true, reason = (string)null, rank, of = rows.Count });
        }

        /// <summary>A board's row: a group (or, on the all-time board, a climber) with its best run and all its runs.</summary>
        private sealed class Row
        {
            public string Group;
            public DailyRun Best;
            public List<DailyRun> Runs;
            public int Me = -1;
            public int Rank;
        }

        private static int Faster(DailyRun a, DailyRun b)
        {
            int by = a.seconds.CompareTo(b.seconds);
            return by != 0 ? by : a.at.CompareTo(b.at);
        }

        /// <summary>Each group's best run, fastest first, ranked 1, 2, 2, 4 on equal times.</summary>
        private static List<Row> Rows(IEnumerable<DailyRun> runs)
        {
            var rows = new List<Row>();
            foreach (IGrouping<string, DailyRun> group in runs.GroupBy(one => one.Group))
            {
                List<DailyRun> all = group.ToList();
                all.Sort(Faster);
                rows.Add(new Row { Group = group.Key, Best = all[0], Runs = all });
            }
            return Ranked(rows);
        }

        private static List<Row> Ranked(List<Row> rows)
        {
            rows.Sort((a, b) => Faster(a.Best, b.Best));
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Rank = i > 0 && rows[i].Best.seconds == rows[i - 1].Best.seconds ? rows[i - 1].Rank : i + 1;
            }
            return rows;
        }

        private static object Entry(Row row) => new
        {
            rank = row.Rank,
            seconds = row.Best.seconds,
            grade = row.Best.grade,
            gradeTitle = row.Best.gradeTitle,
            day = row.Best.day,
            runs = row.Runs.Count,
            me = row.Me,
            players = row.Best.players,
            tries = row.Runs.Take(MostTries).Select(one => new
            {
                seconds = one.seconds,
                grade = one.grade,
                gradeTitle = one.gradeTitle,
                day = one.day,
                at = one.at.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            }).ToList()
        };

        private static string BoardOf(List<Row> rows, int limit, int week, string monday) => Json(new
        {
            top = rows.Take(limit).Select(Entry).ToList(),
            count = rows.Count,
            week,
            monday
        });

        // GET /v1/daily/{seed}?limit=N -> the day's board, or 404 {"error":"missing"} for a seed that is no day's
        private string Day(Call call, int seed, out int status)
        {
            status = 200;
            List<DailyRun> runs = Store.runs.Where(one => one.seed == seed).ToList();
            if (runs.Count == 0 && Daily.DayOfSeed(seed, Now) == null)
            {
                status = 404;
                return Json(new { error = "missing" });
            }
            return BoardOf(Rows(runs), Limit(call), 0, "");
        }

        // GET /v1/daily/week?limit=N -> the current week's board (Monday to Sunday of the daily day)
        private string Week(int limit)
        {
            DateTime monday = Daily.MondayOf(Daily.DayOf(Now));
            var days = new HashSet<string>();
            for (int i = 0; i < 7; i++) days.Add(Daily.Text(monday.AddDays(i)));
            List<Row> rows = Rows(Store.runs.Where(one => days.Contains(one.day)));
            return BoardOf(rows, limit, ISOWeek.GetWeekOfYear(monday), Daily.Text(monday));
        }

        // GET /v1/alltime -> each climber who reached the summit, by their best run, top 50
        private string AllTime(int limit)
        {
            var rows = new List<Row>();
            foreach (IGrouping<string, (DailyRun Run, MemberRow Member)> climber in Store.runs
                .SelectMany(run => run.players.Where(one => one.alive).Select(one => (Run: run, Member: one)))
                .GroupBy(pair => pair.Member.Identity))
            {
                List<DailyRun> all = climber.Select(pair => pair.Run).Distinct().ToList();
                all.Sort(Faster);
                DailyRun best = all[0];
                rows.Add(new Row { Group = climber.Key, Best = best, Runs = all, Me = best.players.FindIndex(one => one.Identity == climber.Key) });
            }
            return BoardOf(Ranked(rows), Math.Min(limit, 50), 0, "");
        }

        // POST /v1/daily/trace (the run's route and moderation facts) -> {accepted}
        private string Trace(Call call)
        {
            string ticket = call.Str("ticket");
            if (!Store.tickets.ContainsKey(ticket)) return Json(new { accepted = 0, reason = "no run ticket" });
            Store.traces[ticket] = call.Body;
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/daily/trace/part {index, ticket, samples, events, log} -> {accepted}
        private string TracePart(Call call)
        {
            string ticket = call.Str("ticket");
            if (!Store.tickets.ContainsKey(ticket)) return Json(new { accepted = 0, reason = "no run ticket" });
            if (!Store.traceParts.TryGetValue(ticket, out SortedDictionary<int, JObject> parts))
            {
                Store.traceParts[ticket] = parts = new SortedDictionary<int, JObject>();
            }
            parts[call.Int("index")] = call.Body;
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/daily/map {ticket, seed, print, props, decor, cells, minhash} -> {accepted}
        private string MapDigest(Call call)
        {
            string ticket = call.Str("ticket");
            if (!Store.tickets.TryGetValue(ticket, out TicketRow row)) return Json(new { accepted = 0, reason = "no run ticket" });
            if (row.seed != call.Int("seed")) return Json(new { accepted = 0, reason = "other seed" });
            Store.maps[ticket] = call.Body;
            call.Changed = true;
            return Json(new { accepted = 1 });
        }

        // POST /v1/daily/prints/ask {ticket, shas} -> {missing: the DLLs the board has no fingerprint of, texts: the
        // changed methods of those it has}
        private string PrintsAsk(Call call)
        {
            var missing = new List<string>();
            var texts = new List<object>();
            if (call.Body["shas"] is JArray shas)
            {
                foreach (string sha in shas.Values<string>())
                {
                    if (!string.IsNullOrEmpty(sha) && !Store.prints.ContainsKey(sha) && !missing.Contains(sha)) missing.Add(sha);
                    else if (!string.IsNullOrEmpty(sha) && Store.prints.TryGetValue(sha, out JObject held) && Changed(held) is object want) texts.Add(want);
                }
            }
            return Json(new { missing, texts });
        }

        // POST /v1/daily/prints {ticket, items: [{sha, guid, version, data}]} -> {accepted, texts: the changed methods}
        private string Prints(Call call)
        {
            int accepted = 0;
            var texts = new List<object>();
            foreach (JObject item in Items(call))
            {
                string sha = item.Value<string>("sha") ?? "";
                if (sha.Length == 0) continue;
                item["ticket"] = call.Str("ticket");
                Store.prints[sha] = item;
                accepted++;
                if (Changed(item) is object want) texts.Add(want);
            }
            call.Changed = accepted > 0;
            return Json(new { accepted, texts });
        }

        // The methods of a print whose checksums differ from those of another print the board holds for the same
        // plug-in and version, and whose texts it lacks: {sha, sigs}, or null.
        private object Changed(JObject print)
        {
            string sha = print.Value<string>("sha");
            Dictionary<string, string> mine = Methods(print);
            var sigs = new List<string>();
            foreach (JObject held in Store.prints.Values)
            {
                if (held.Value<string>("sha") == sha || held.Value<string>("guid") != print.Value<string>("guid")
                    || held.Value<string>("version") != print.Value<string>("version")) continue;
                foreach (KeyValuePair<string, string> method in Methods(held))
                {
                    if (mine.TryGetValue(method.Key, out string sum) && sum != method.Value && !sigs.Contains(method.Key)
                        && !Store.printTexts.ContainsKey(sha + " " + method.Key)) sigs.Add(method.Key);
                }
            }
            return sigs.Count == 0 ? null : new { sha, sigs };
        }

        // A print's data, gzipped "signature<TAB>checksum" lines in base64: checksum by signature.
        private static Dictionary<string, string> Methods(JObject print)
        {
            var methods = new Dictionary<string, string>();
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(print.Value<string>("data") ?? "")), CompressionMode.Decompress);
            foreach (string line in new StreamReader(gzip).ReadToEnd().Split('\n'))
            {
                int tab = line.LastIndexOf('\t');
                if (tab > 0) methods[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
            return methods;
        }

        // POST /v1/daily/prints/texts {ticket, items: [{sha, sig, text}]} -> {accepted}
        private string PrintTexts(Call call)
        {
            int accepted = 0;
            foreach (JObject item in Items(call))
            {
                string sha = item.Value<string>("sha") ?? "";
                string sig = item.Value<string>("sig") ?? "";
                if (sha.Length == 0 || sig.Length == 0) continue;
                Store.printTexts[sha + " " + sig] = item;
                accepted++;
            }
            call.Changed = accepted > 0;
            return Json(new { accepted });
        }

        private static IEnumerable<JObject> Items(Call call) =>
            call.Body["items"] is JArray items ? items.OfType<JObject>() : Enumerable.Empty<JObject>();

        // POST /v1/daily/deaths, /v1/apocalypse/deaths, /v1/vanilla/deaths {deaths, bands, steamId, pass, ...} -> {accepted: deaths taken}
        private string Deaths(Call call, string kind)
        {
            int count = call.Body["deaths"] is JArray list ? list.Count : 0;
            if (count == 0) return Json(new { accepted = 0, reason = "no deaths" });
            if (!Store.deaths.TryGetValue(kind, out List<JObject> batches))
            {
                batches = new List<JObject>();
            }
            JObject batch = call.Body;
            batch["verifiedBy"] = call.Who ?? "";
            batch["at"] = Now;
            batches.Add(batch);
            // A kind's list stands in the store once it holds its batch, whole.
            Store.deaths[kind] = batches;
            call.Changed = true;
            return Json(new { accepted = count });
        }
    }
}
