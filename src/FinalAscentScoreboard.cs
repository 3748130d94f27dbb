using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TrueFinalAscent
{
    // The daily map's leaderboard on the web (config [Daily Map] Leaderboard Server, Plugin.ScoreboardUrl):
    // the player's consent to go online and to be listed, the requests to the board, and the facts the
    // reports carry.
    // Every request is JSON over HTTP, sent with UnityWebRequest from a coroutine on the plug-in, and
    // only while the player has turned online on and the address is a safe one. The Steam session
    // (FinalAscentAuth) rides along in a header. An answer that is not a success gives an error: the
    // board's own word for it when its JSON names one ("maintenance", "missing"), else "HTTP <status>",
    // or what kept the request from arriving.
    internal static class FinalAscentScoreboard
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>Where the report of a finished daily run goes; kept in the outbox until it arrives.</summary>
        private const string SubmitPath = "/v1/daily/submit";

        /// <summary>Seconds a request may take before it counts as failed.</summary>
        private const int Timeout = 30;

        /// <summary>The session states the board may answer with; anything else means the session was refused.</summary>
        private const string SessionGood = "ok";

        // ---------------------------------------------------------------- consent

        /// <summary>The player's answer to "go online": null while not asked yet.</summary>
        internal static bool? Online { get; private set; }

        /// <summary>Whether the player's runs may be listed on the board: null while not asked yet.</summary>
        internal static bool? Joined { get; private set; }

        /// <summary>The question was put off for this session of the game.</summary>
        internal static bool Later { get; private set; }

        /// <summary>Online features are on: the player said yes.</summary>
        internal static bool Allowed => Online == true;

        /// <summary>The player's runs are listed on the board: online, and ticked for the board.</summary>
        internal static bool Listed => Allowed && Joined == true;

        /// <summary>The answer of the online window: both choices at once, saved.</summary>
        internal static void Decide(bool online, bool joined)
        {
            Online = online;
            Joined = joined;
            Later = false;
            Plugin.Log.LogInfo($"{Tag} Online: {(online ? "on" : "off")}, leaderboard {(joined ? "on" : "off")}.");
            FinalAscentSetupMemory.Save();
        }

        /// <summary>The window is closed without an answer: asked again in the next session.</summary>
        internal static void Postpone() => Later = true;

        /// <summary>The online box of the log panel.</summary>
        internal static void ChooseOnline(bool on)
        {
            Online = on;
            Plugin.Log.LogInfo($"{Tag} Online: {(on ? "on" : "off")}.");
            FinalAscentSetupMemory.Save();
        }

        /// <summary>The leaderboard box of the log panel.</summary>
        internal static void Choose(bool on)
        {
            Joined = on;
            Plugin.Log.LogInfo($"{Tag} Leaderboard: {(on ? "on" : "off")}.");
            FinalAscentSetupMemory.Save();
        }

        // The saved setup keeps each answer as "1", "0" or "" (not asked yet).
        internal static string SerializeOnline() => Word(Online);

        internal static void RestoreOnline(string value) => Online = Answer(value);

        internal static string Serialize() => Word(Joined);

        internal static void Restore(string value) => Joined = Answer(value);

        private static string Word(bool? answer) => answer == null ? "" : answer.Value ? "1" : "0";

        private static bool? Answer(string value)
        {
            string v = (value ?? "").Trim();
            return v == "1" ? true : v == "0" ? false : (bool?)null;
        }

        // ---------------------------------------------------------------- address

        /// <summary>The configured address without whitespace and trailing slashes.</summary>
        private static string Base => (Plugin.ScoreboardUrl?.Value ?? "").Trim().TrimEnd('/');

        /// <summary>
        /// The configured address is one the mod may talk to: https anywhere, or plain http to this
        /// machine (a board run locally).
        /// </summary>
        internal static bool SafeBase
        {
            get
            {
                if (!Uri.TryCreate(Base, UriKind.Absolute, out Uri address)) return false;
                if (address.Scheme == Uri.UriSchemeHttps) return address.Host.Length > 0;
                return address.Scheme == Uri.UriSchemeHttp && address.IsLoopback;
            }
        }

        // ---------------------------------------------------------------- developer keys

        private static bool _developer;
        private static float _developerAt = float.NegativeInfinity;

        /// <summary>
        /// Developer keys are on while a file "developer.txt" lies in the mod's data folder; looked
        /// for again every few seconds, so removing it takes the keys away.
        /// </summary>
        internal static bool Developer
        {
            get
            {
                float now = Time.unscaledTime;
                if (now >= _developerAt && now - _developerAt < 5f) return _developer;
                _developerAt = now;
                try
                {
                    _developer = File.Exists(FinalAscentStore.State("developer.txt"));
                }
                catch (Exception)
                {
                    _developer = false;
                }
                return _developer;
            }
        }

        // ---------------------------------------------------------------- requests

        /// <summary>Reads a JSON answer from the board, e.g. a day's board or the allowed mods.</summary>
        internal static void Get<T>(string route, Action<T, string> done) where T : class
        {
            Request(UnityWebRequest.kHttpVerbGET, route, null, null, (status, text, error) => Deliver(route, status, text, error, done, false));
        }

        /// <summary>
        /// Sends a body as JSON and reads the answer as T. With `outbox` the report is kept on disk
        /// and sent again until it arrives (FinalAscentOutbox); otherwise it is tried once. With
        /// `showErrors` a failure is written to the log as well.
        /// </summary>
        internal static void Post<T>(string path, object body, Action<T, string> done, bool outbox = false, bool showErrors = true) where T : class
        {
            string json;
            try
            {
                json = JsonConvert.SerializeObject(body);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Online: {path} not sent - body not serializable ({e.Message}).");
                done?.Invoke(null, "not serializable");
                return;
            }
            Action<int, string, string> answer = (status, text, error) => Deliver(path, status, text, error, done, showErrors);
            if (outbox)
            {
                FinalAscentOutbox.Add(path, json, answer);
            }
            else
            {
                Request(UnityWebRequest.kHttpVerbPOST, path, json, null, answer);
            }
        }

        /// <summary>The daily board of a seed (the day's map): its top runs, ranked by the run's time.</summary>
        internal static void Fetch(int seed, Action<Board, string> done)
        {
            Get("/v1/daily/" + seed.ToString(CultureInfo.InvariantCulture), done);
        }

        /// <summary>The report of a finished daily run; kept in the outbox until it arrives.</summary>
        internal static void Send(Submission report, Action<Result, string> done)
        {
            Post(SubmitPath, report, done, true);
        }

        /// <summary>
        /// One POST of a ready JSON text, with the Steam session of `account` when there is one (the
        /// signed-in account's when null). The answer: the status (0 without one), the body, and the
        /// error (null on success).
        /// </summary>
        internal static void Transmit(string path, string json, Action<int, string, string> done, string account = null)
        {
            Request(UnityWebRequest.kHttpVerbPOST, path, string.IsNullOrEmpty(json) ? "{}" : json, account, done);
        }

        private static void Request(string method, string path, string json, string account, Action<int, string, string> done)
        {
            string refused = !Allowed ? "online off" : !SafeBase ? "server address not allowed" : Plugin.Instance == null ? "not started" : null;
            if (refused != null)
            {
                Hand(path, done, 0, null, refused);
                return;
            }
            string session = account == null ? FinalAscentAuth.Session : FinalAscentAuth.SessionFor(account);
            Plugin.Instance.StartCoroutine(Exchange(method, Base + path, path, json, session, done));
        }

        private static IEnumerator Exchange(string method, string url, string path, string json, string session, Action<int, string, string> done)
        {
            int status;
            string text;
            string error;
            string state;
            using (var request = new UnityWebRequest(url, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                request.SetRequestHeader("Accept", "application/json");
                if (!string.IsNullOrEmpty(session)) request.SetRequestHeader(FinalAscentAuth.Header, session);
                request.timeout = Timeout;
                yield return request.SendWebRequest();
                while (!request.isDone) yield return null;

                status = (int)request.responseCode;
                text = request.downloadHandler != null ? request.downloadHandler.text : null;
                state = request.GetResponseHeader(FinalAscentAuth.StateHeader);
                if (request.result == UnityWebRequest.Result.Success && status >= 200 && status < 300)
                {
                    error = null;
                }
                else if (status > 0)
                {
                    error = ErrorWord(text) ?? "HTTP " + status.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    error = string.IsNullOrEmpty(request.error) ? "no answer" : request.error;
                }
            }
            // A session the board no longer takes is thrown away, so the next exchange fetches a fresh one.
            if (!string.IsNullOrEmpty(session) && (status == 401 || (!string.IsNullOrEmpty(state) && state != SessionGood)))
            {
                FinalAscentAuth.Invalidate(session, path);
            }
            Hand(path, done, status, text, error);
        }

        // The board's own name for a failure: the "error" of a JSON answer.
        private static string ErrorWord(string text)
        {
            string body = (text ?? "").TrimStart();
            if (!body.StartsWith("{", StringComparison.Ordinal)) return null;
            try
            {
                string word = JObject.Parse(body).Value<string>("error");
                return string.IsNullOrEmpty(word) ? null : word;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Hand(string path, Action<int, string, string> done, int status, string text, string error)
        {
            if (done == null) return;
            try
            {
                done(status, text, error);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Online: answer from {path} not handled ({e.Message}).");
            }
        }

        private static void Deliver<T>(string path, int status, string text, string error, Action<T, string> done, bool showErrors) where T : class
        {
            T answer = null;
            if (error == null)
            {
                try
                {
                    answer = JsonConvert.DeserializeObject<T>(text ?? "");
                    if (answer == null) error = "empty answer";
                }
                catch (Exception e)
                {
                    error = "unreadable answer (" + e.Message + ")";
                }
            }
            if (error != null && showErrors)
            {
                Plugin.Log.LogInfo($"{Tag} Online: {path} failed ({error}).");
            }
            done?.Invoke(error == null ? answer : null, error);
        }

        // ---------------------------------------------------------------- facts for the reports

        /// <summary>The GUIDs of the plug-ins loaded, this one included, sorted.</summary>
        internal static List<string> LoadedMods()
        {
            var mods = new List<string>(Chainloader.PluginInfos.Keys);
            mods.Sort(StringComparer.Ordinal);
            return mods;
        }

        /// <summary>"guid|name version" of every loaded plug-in, sorted.</summary>
        internal static List<string> PluginDetails()
        {
            var details = new List<string>();
            foreach (KeyValuePair<string, PluginInfo> one in Chainloader.PluginInfos)
            {
                BepInPlugin meta = one.Value?.Metadata;
                details.Add(one.Key + "|" + (meta != null ? meta.Name + " " + meta.Version : one.Key));
            }
            details.Sort(StringComparer.Ordinal);
            return details;
        }

        /// <summary>The plug-ins' DLLs by the SHA-256 of their bytes: guid, version and where the file lies.</summary>
        internal static Dictionary<string, (string Guid, string Version, string Location)> PluginFiles()
        {
            var files = new Dictionary<string, (string Guid, string Version, string Location)>();
            foreach (KeyValuePair<string, PluginInfo> one in Chainloader.PluginInfos)
            {
                string location = one.Value?.Location;
                if (string.IsNullOrEmpty(location) || !File.Exists(location)) continue;
                try
                {
                    BepInPlugin meta = one.Value.Metadata;
                    files[Sha(File.ReadAllBytes(location))] = (one.Key, meta != null ? meta.Version.ToString() : "", location);
                }
                catch (Exception e)
                {
                    Plugin.Detail($"{Tag} Online: {location} not read ({e.Message}).");
                }
            }
            return files;
        }

        /// <summary>"name version" of every assembly loaded in the game, sorted.</summary>
        internal static List<string> AssemblyDetails()
        {
            var details = new List<string>();
            foreach (Assembly one in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName name = one.GetName();
                details.Add(name.Name + " " + name.Version);
            }
            details.Sort(StringComparer.Ordinal);
            return details;
        }

        /// <summary>The game's version and the engine's.</summary>
        internal static string GameDetails() => Application.version + " (Unity " + Application.unityVersion + ")";

        /// <summary>Each climber's colour by the name the board shows: "#rrggbb".</summary>
        internal static Dictionary<string, string> Palette()
        {
            var palette = new Dictionary<string, string>();
            foreach (Character one in Character.AllCharacters)
            {
                if (one == null || one.photonView == null || one.photonView.Owner == null) continue;
                if (one.refs == null || one.refs.customization == null) continue;
                string name = FinalAscentMapTransfer.PlayerName(one.photonView.Owner.NickName);
                palette[name] = "#" + ColorUtility.ToHtmlStringRGB(one.refs.customization.PlayerColor);
            }
            return palette;
        }

        private static string Sha(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] sum = sha.ComputeHash(bytes);
                var text = new StringBuilder(sum.Length * 2);
                foreach (byte b in sum) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        // ---------------------------------------------------------------- what goes over the wire

        /// <summary>The plain answer of the board: how much it took (0 for nothing).</summary>
        internal sealed class Reply
        {
            public int accepted;
            public string reason;
        }

        /// <summary>The answer to a daily report: accepted with its rank among the day's runs, or why not.</summary>
        internal sealed class Result
        {
            public bool accepted;
            public string reason;
            public int rank;
            public int of;
        }

        /// <summary>How much of one affliction a climber took in a run.</summary>
        internal sealed class Affliction
        {
            public string type = "";
            public float amount;
        }

        /// <summary>One climber of a reported run, and of a board's row.</summary>
        internal sealed class Member
        {
            public string name = "";
            public string steamId = "";
            public bool host;
            public int style;
            public bool alive;
            public int passOuts;
            public int deaths;
            public List<Affliction> afflictions = new List<Affliction>();
        }

        /// <summary>Someone in the room who agreed to be named.</summary>
        internal sealed class Crew
        {
            public string steamId = "";
            public string name = "";
        }

        /// <summary>Something worth a moderator's look, at run time t.</summary>
        internal sealed class Note
        {
            public double t;
            public string kind = "";
            public string detail = "";
        }

        /// <summary>The run time a stage was reached.</summary>
        internal sealed class Split
        {
            public int stage;
            public double t;
            public string name = "";
        }

        /// <summary>A mark the board sets on a run; the mod carries none of its own.</summary>
        internal sealed class Flag
        {
            public string kind = "";
            public string detail = "";
        }

        /// <summary>One player's part of a lobby report.</summary>
        internal sealed class LobbyEntry
        {
            public string steamId = "";
            public string name = "";
            public bool ticked;
            public double joined;
            public double left;
            public int deaths;
            public int petrify;
            public double own;
            public double carried;
            public double present;
        }

        /// <summary>The request for a run ticket at the start of a daily run.</summary>
        internal sealed class TicketStart
        {
            public int seed;
            public int gen;
            public string modVersion = "";
            public double elapsed;
            public string runId = "";
        }

        /// <summary>The run ticket, or why there is none.</summary>
        internal sealed class TicketReply
        {
            public string ticket;
            public string reason;
        }

        /// <summary>A player taking part in a ticket's run.</summary>
        internal sealed class Join
        {
            public string ticket = "";
            public bool listed;
            public double ownElapsed;
            public double roomElapsed;
            public string modVersion = "";
        }

        /// <summary>A stage reached (-1: the summit), stamped on the ticket.</summary>
        internal sealed class Checkpoint
        {
            public string ticket = "";
            public int stage;
            public double elapsed;
            public int attempt;
        }

        /// <summary>The report of a finished daily run.</summary>
        internal sealed class Submission
        {
            public string steamId = "";
            public string name = "";
            public int seed;
            public string runId = "";
            public string ticket = "";
            public double seconds;
            public int grade;
            public string gradeTitle = "";
            public string modVersion = "";
            public int gen;
            public List<string> mods = new List<string>();
            public List<string> plugins = new List<string>();
            public List<Member> players = new List<Member>();
            public List<Split> splits = new List<Split>();
            public List<Crew> crew = new List<Crew>();
            public List<Note> notes = new List<Note>();
        }

        /// <summary>A day's, a week's or the all-time board.</summary>
        internal sealed class Board
        {
            public List<Entry> top = new List<Entry>();
            public int count;
            public int week;
            public string monday = "";
        }

        /// <summary>One row of a board: a group's best run.</summary>
        internal sealed class Entry
        {
            public int rank;
            public double seconds;
            public int grade;
            public string gradeTitle = "";
            public string day = "";
            public int runs;
            /// <summary>On the all-time board, which of the players the row stands for; -1 for none.</summary>
            public int me = -1;
            public List<Member> players = new List<Member>();
            public List<Try> tries = new List<Try>();
        }

        /// <summary>One of a group's runs behind a row.</summary>
        internal sealed class Try
        {
            public double seconds;
            public int grade;
            public string gradeTitle = "";
            public string day = "";
            public string at = "";
        }
    }
}
