// Stand-in of the daily map's leaderboard server: what it stores (board.json) and its settings (settings.json),
// written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Leaderboard
{
    /// <summary>Everything posted to the board and everything it handed out; kept in board.json of the data folder.</summary>
    public sealed class BoardStore
    {
        public const string FileName = "board.json";

        /// <summary>Steam sessions handed out at /v1/auth, by session.</summary>
        public Dictionary<string, SessionRow> sessions = new Dictionary<string, SessionRow>();

        /// <summary>Steam web-API tickets already exchanged (a ticket counts once).</summary>
        public HashSet<string> steamTickets = new HashSet<string>();

        /// <summary>Daily run tickets handed out at /v1/daily/start, by ticket.</summary>
        public Dictionary<string, TicketRow> tickets = new Dictionary<string, TicketRow>();

        /// <summary>Accepted daily runs, in the order they arrived.</summary>
        public List<DailyRun> runs = new List<DailyRun>();

        /// <summary>Daily traces (/v1/daily/trace) by ticket, and their parts by ticket and index.</summary>
        public Dictionary<string, JObject> traces = new Dictionary<string, JObject>();
        public Dictionary<string, SortedDictionary<int, JObject>> traceParts = new Dictionary<string, SortedDictionary<int, JObject>>();

        /// <summary>Map digests (/v1/daily/map) by ticket.</summary>
        public Dictionary<string, JObject> maps = new Dictionary<string, JObject>();

        /// <summary>Mod fingerprints by the SHA-256 of their DLL, and method texts by "sha sig".</summary>
        public Dictionary<string, JObject> prints = new Dictionary<string, JObject>();
        public Dictionary<string, JObject> printTexts = new Dictionary<string, JObject>();

        /// <summary>Death batches by kind ("daily", "apocalypse", "vanilla").</summary>
        public Dictionary<string, List<JObject>> deaths = new Dictionary<string, List<JObject>>();

        /// <summary>Vanilla level layouts by "levelIndex:scene".</summary>
        public Dictionary<string, JObject> vanillaMaps = new Dictionary<string, JObject>();

        /// <summary>Apocalypse and Builder chronicles, numbered by arrival.</summary>
        public List<ChronicleRow> apocalypse = new List<ChronicleRow>();
        public List<ChronicleRow> builder = new List<ChronicleRow>();

        /// <summary>Live runs (/v1/live/alive, /v1/apocalypse/alive) by "kind:session".</summary>
        public Dictionary<string, LiveRow> live = new Dictionary<string, LiveRow>();

        /// <summary>Run passes by run id.</summary>
        public Dictionary<string, PassRow> passes = new Dictionary<string, PassRow>();

        /// <summary>Badge states by Steam account.</summary>
        public Dictionary<string, BadgeRow> badges = new Dictionary<string, BadgeRow>();

        /// <summary>Summit fires by code.</summary>
        public Dictionary<string, FireRow> fires = new Dictionary<string, FireRow>();

        public static BoardStore Load(string folder)
        {
            if (folder == null) return new BoardStore();
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, FileName);
            if (!File.Exists(file)) return new BoardStore();
            return JsonConvert.DeserializeObject<BoardStore>(File.ReadAllText(file)) ?? new BoardStore();
        }

        public void Save(string folder)
        {
            if (folder == null) return;
            string file = Path.Combine(folder, FileName);
            string temp = file + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented));
            File.Move(temp, file, true);
        }
    }

    public sealed class SessionRow
    {
        public string steamId = "";
        public DateTime expires;
    }

    public sealed class TicketRow
    {
        public string ticket = "";
        public int seed;
        public int gen;
        public string runId = "";
        public string modVersion = "";
        /// <summary>The Steam account of the session that asked, "" without one.</summary>
        public string steamId = "";
        public DateTime issued;
        /// <summary>Seconds since the run's start when the ticket was asked for.</summary>
        public double elapsed;
        public Dictionary<string, JoinRow> joins = new Dictionary<string, JoinRow>();
        /// <summary>Stamps by stage (-1: the summit), the first one of each kept.</summary>
        public Dictionary<int, StampRow> stamps = new Dictionary<int, StampRow>();
    }

    public sealed class JoinRow
    {
        public bool listed;
        public double ownElapsed;
        public double roomElapsed;
        public string modVersion = "";
        public DateTime at;
    }

    public sealed class StampRow
    {
        public double elapsed;
        public int attempt;
        public string steamId = "";
        public DateTime at;
    }

    /// <summary>One climber of a run, as the mod reports it and the boards show it.</summary>
    public sealed class MemberRow
    {
        public string name = "";
        public string steamId = "";
        public bool host;
        public int style;
        public bool alive;
        public int passOuts;
        public int deaths;
        public List<AfflictionRow> afflictions = new List<AfflictionRow>();

        /// <summary>Who this is across runs: the Steam account, else the name.</summary>
        [JsonIgnore]
        public string Identity => string.IsNullOrEmpty(steamId) ? "name:" + name : steamId;
    }

    public sealed class AfflictionRow
    {
        public string type = "";
        public float amount;
    }

    /// <summary>An accepted daily run.</summary>
    public sealed class DailyRun
    {
        public string day = "";
        public int seed;
        public string ticket = "";
        public string runId = "";
        public string steamId = "";
        public string name = "";
        public double seconds;
        public int grade;
        public string gradeTitle = "";
        public string modVersion = "";
        public DateTime at;
        /// <summary>The account of the session the report came with, "" for an unverified one.</summary>
        public string verifiedBy = "";
        public List<MemberRow> players = new List<MemberRow>();
        /// <summary>The whole report as posted (splits, crew, notes, mods, plugins...).</summary>
        public JObject report;

        /// <summary>The group the run belongs to: its climbers, in a fixed order.</summary>
        [JsonIgnore]
        public string Group
        {
            get
            {
                var ids = players.ConvertAll(one => one.Identity);
                ids.Sort(StringComparer.Ordinal);
                return string.Join("|", ids);
            }
        }
    }

    public sealed class ChronicleRow
    {
        public int id;
        public string runId = "";
        public string verifiedBy = "";
        public DateTime at;
        public JObject run;
    }

    public sealed class LiveRow
    {
        public string kind = "";
        public string session = "";
        public bool ended;
        public DateTime first;
        public DateTime last;
        public JObject ping;
    }

    public sealed class PassRow
    {
        public string pass = "";
        public string steamId = "";
        public bool verified;
        public DateTime at;
    }

    public sealed class BadgeRow
    {
        public List<string> owned = new List<string>();
        public List<string> missing = new List<string>();
        public string modVersion = "";
        public DateTime at;
    }

    public sealed class FireRow
    {
        public string code = "";
        public string key = "";
        public string mode = "";
        public string creator = "";
        public DateTime lit;
        public int beats;
        public JObject beat;
        /// <summary>Until when each opening of the fire's page counts as a viewer.</summary>
        public List<DateTime> watched = new List<DateTime>();
        /// <summary>The votes cast on the fire's page by round: three weather columns, then three modifier columns.</summary>
        public Dictionary<int, int[]> votes = new Dictionary<int, int[]>();
    }

    /// <summary>One allowed mod: a GUID, or a GUID prefix ending in '*'.</summary>
    public sealed class AllowedMod
    {
        public string pattern = "";
        public string name = "";
        public string package = "";
    }

    /// <summary>The board's settings; settings.json of the data folder, written with these values when missing.</summary>
    public sealed class BoardSettings
    {
        public const string FileName = "settings.json";

        /// <summary>The oldest mod version whose runs count (the version the mod's callers send).</summary>
        public string minVersion = "3.0.4";

        /// <summary>The mods a ranked run may have loaded: the mod itself and the item library it depends on.</summary>
        public List<AllowedMod> allowed = new List<AllowedMod>
        {
            new AllowedMod { pattern = "com.DortaTra.peak.truefinalascent", name = "True Final Ascent", package = "TrueFinalAscent" },
            new AllowedMod { pattern = "com.github.PEAKModding.PEAKLib.*", name = "PEAKLib", package = "PEAKLib" }
        };

        /// <summary>While true every route answers 503 {"error":"maintenance"}.</summary>
        public bool maintenance;

        /// <summary>Whether summit fires may be lit.</summary>
        public bool summitOpen = true;

        /// <summary>Seconds a Steam session lasts.</summary>
        public double sessionLife = 86400;

        /// <summary>How many runs one account may report per day.</summary>
        public int dailyLimit = 30;

        /// <summary>How far (seconds) a reported time may be off the summit stamp of its ticket.</summary>
        public double stampSlack = 5;

        public static BoardSettings Load(string folder)
        {
            if (folder == null) return new BoardSettings();
            string file = Path.Combine(folder, FileName);
            if (File.Exists(file))
            {
                return JsonConvert.DeserializeObject<BoardSettings>(File.ReadAllText(file), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })
                    ?? new BoardSettings();
            }
            var settings = new BoardSettings();
            File.WriteAllText(file, JsonConvert.SerializeObject(settings, Formatting.Indented));
            return settings;
        }

        /// <summary>A GUID matches a pattern whole, or by prefix where the pattern ends in '*'; case is ignored.</summary>
        public bool Allows(string guid)
        {
            foreach (AllowedMod one in allowed)
            {
                string pattern = (one?.pattern ?? "").Trim();
                if (pattern.Length == 0) continue;
                bool match = pattern.EndsWith("*", StringComparison.Ordinal)
                    ? guid.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : guid.Equals(pattern, StringComparison.OrdinalIgnoreCase);
                if (match) return true;
            }
            return false;
        }

        /// <summary>A mod version at or above minVersion (any version when no minimum is set).</summary>
        public bool VersionOk(string version)
        {
            if (!Version.TryParse((minVersion ?? "").Trim(), out Version minimum)) return true;
            return Version.TryParse((version ?? "").Trim(), out Version given) && given >= minimum;
        }
    }

    /// <summary>The daily map's days and seeds, as the mod reckons them (FinalAscentDaily).</summary>
    public static class Daily
    {
        /// <summary>The day changes at 17:00 UTC: 17:30 UTC on the 3rd already counts as the 4th.</summary>
        public static DateTime DayOf(DateTime utc) => utc.AddHours(7.0).Date;

        public static string Text(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>FNV-1a over "TFA daily yyyy-MM-dd", 1..999998.</summary>
        public static int SeedOf(DateTime day)
        {
            uint hash = 2166136261;
            string text = "TFA daily " + Text(day);
            for (int i = 0; i < text.Length; i++)
            {
                hash = unchecked((hash ^ text[i]) * 16777619u);
            }
            return 1 + (int)(hash % 999998u);
        }

        /// <summary>A seed of today or yesterday (a run started just before the change still counts).</summary>
        public static bool IsCurrent(int seed, DateTime utc)
        {
            DateTime today = DayOf(utc);
            return SeedOf(today) == seed || SeedOf(today.AddDays(-1)) == seed;
        }

        /// <summary>The day a seed belongs to, from tomorrow back about two years; null for none.</summary>
        public static DateTime? DayOfSeed(int seed, DateTime utc)
        {
            DateTime today = DayOf(utc);
            for (int back = -1; back <= 800; back++)
            {
                DateTime day = today.AddDays(-back);
                if (SeedOf(day) == seed) return day;
            }
            return null;
        }

        /// <summary>The Monday of a day's week.</summary>
        public static DateTime MondayOf(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
    }
}
