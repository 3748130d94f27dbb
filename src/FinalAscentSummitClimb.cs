using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// The recording half of the <see cref="FinalAscentDailyDeaths"/> graph. Every player is sampled about
/// once a second for the whole climb, and a death or a lit campfire adds a mark. <see cref="Build"/>
/// gathers what is pending, and <see cref="Delivered"/> lets go of what the host has received.
/// </summary>
/// <remarks>
/// The middle of the character rather than <c>Character.Head</c>. Read-only: never reset, zeroed or altered.
/// </remarks>
internal static class FinalAscentSummitClimb
{
    private const float Every = 1f;
    private const int MostPending = 120;
    private const int MostMarks = 20;

    private static RunManager _run;
    private static List<FinalAscentDailyDeaths.Band> _bands;
    private static float _next;

    /// <summary>Sample this climb at all: host, a run, mid-climb.</summary>
    private static bool Wanted => FinalAscentSummitFire.Host && FinalAscentSummitFire.Current() != null && RunManager.Instance != null &&
                                  FinalAscentPlace.InRun() && !LoadingScreenHandler.loading &&
                                  (!FinalAscentBuilder.Awaited || FinalAscentBuilder.Ready);

    private static double Now => Math.Round(RunManager.Instance.TimeSinceRunStarted, 1);

    internal static void Frame()
    {
        if (!Wanted) return;
        Fresh();
        // Sampling is paced on run time, not frame time, so a paused or stalled run adds no
        // samples.
        if (RunManager.Instance.TimeSinceRunStarted < _next) return;
        _next = RunManager.Instance.TimeSinceRunStarted + Every;
        // Rounded to a tenth of a second. It is used both as the key that Delivered compares
        // against and, formatted with "0.#", as the text stamp: 12.34 becomes "12.3" and 12.0
        // becomes "12".
        double now = Now;
        string stamp = now.ToString("0.#", CultureInfo.InvariantCulture);
        foreach (Character one in Character.AllCharacters)
        {
            int id = IdOf(one); // also catches a bot, whose PhotonView has no owner
            if (id <= 0 || one.data == null) continue;
            if (!Pending.TryGetValue(id, out List<KeyValuePair<double, string>> list))
            {
                list = new List<KeyValuePair<double, string>>();
                Pending[id] = list;
            }

            // Dropped oldest-first rather than refused, so collecting never stops.
            if (list.Count >= MostPending) list.RemoveAt(0);
            list.Add(new KeyValuePair<double, string>(now,
                stamp + "," + (one.data.dead ? "x" : Mathf.RoundToInt(FinalAscentTrace.GraphY(one.Center)).ToString(CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>A run starting over finds nothing from the last one.</summary>
    private static void Fresh()
    {
        // Reference comparison: a new RunManager means a new run, so every buffer, the cached
        // bands and the sampling clock start over.
        if (RunManager.Instance == _run) return;
        _run = RunManager.Instance;
        _runKey = "";
        _bands = null;
        Pending.Clear();
        Deaths.Clear();
        Fires.Clear();
        // Zero lets the first Frame of a new run sample at once instead of waiting for the old
        // run's clock.
        _next = 0f;
    }

    /// <summary>
    /// The seed the world was grown from wins, hashed. Without one, a random id is made once and
    /// kept for this run.
    /// </summary>
    private static string RunKey()
    {
        string seed = FinalAscentRunIdKeep.Text;
        // A seed yields the same key on every machine that grew the same world, so the graphs from
        // one world line up.
        if (seed.Length > 0) return Fnv(seed);
        // The random id is made once and kept until Fresh clears it. This keeps the key stable
        // across every Build in the run.
        return _runKey.Length > 0 ? _runKey : _runKey = Fnv(Guid.NewGuid().ToString("N"));
    }

    private static string Fnv(string text)
    {
        ulong hash = 14695981039346656037UL;
        // FNV-1a over the UTF-8 bytes. The result is always 16 lowercase hex digits.
        foreach (byte n in System.Text.Encoding.UTF8.GetBytes(text)) hash = unchecked((hash ^ n) * 1099511628211UL);
        return hash.ToString("x16");
    }

    private static List<FinalAscentDailyDeaths.Band> Bands()
    {
        // An empty list is treated as not yet loaded and fetched again on the next call.
        if (_bands == null || _bands.Count == 0)
            _bands = FinalAscent.Active ? FinalAscentDailyDeaths.Bands() : FinalAscentApoDeaths.VanillaBands();
        return _bands;
    }

    /// <summary>Everything to carry to the host, or null when there is nothing to say.</summary>
    internal static Graph Build(out Sent sent)
    {
        sent = null;
        if (!Wanted) return null;
        Fresh();
        Graph graph = new Graph { run = RunKey(), now = Now, bands = Bands() };
        // The mark counts are taken before the copy below, so they match what the graph holds.
        sent = new Sent { Run = graph.run, Deaths = Deaths.Count, Fires = Fires.Count };
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        foreach (KeyValuePair<int, List<KeyValuePair<double, string>>> one in Pending)
        {
            if (one.Value.Count == 0) continue;
            text.Length = 0;
            foreach (KeyValuePair<double, string> sample in one.Value) text.Append(text.Length > 0 ? ";" : "").Append(sample.Value);
            graph.lines.Add(new Line { id = one.Key, samples = text.ToString() });
            // Records the newest sample time per player, so that Delivered can release exactly
            // what this graph carried.
            sent.Samples[one.Key] = one.Value[one.Value.Count - 1].Key;
        }
        graph.deaths.AddRange(Deaths);
        graph.fires.AddRange(Fires);
        return graph;
    }

    /// <summary>The host has it, so it is no longer ours to hold.</summary>
    internal static void Delivered(Sent sent)
    {
        // A receipt from another run would drop samples that were never sent, so it is ignored.
        if (sent == null || sent.Run != RunKey()) return;
        foreach (KeyValuePair<int, double> line in sent.Samples)
            if (Pending.TryGetValue(line.Key, out List<KeyValuePair<double, string>> list)) list.RemoveAll(sample => sample.Key <= line.Value);
        // Marks are only ever appended, so the first Count entries are the ones that were sent.
        // Min guards against a Fresh that ran between Build and Delivered.
        Deaths.RemoveRange(0, Math.Min(sent.Deaths, Deaths.Count));
        Fires.RemoveRange(0, Math.Min(sent.Fires, Fires.Count));
    }

    internal static void Died(Character who)
    {
        int id = IdOf(who);
        // After 20 pending deaths, further deaths are dropped until the host takes delivery of
        // some.
        if (!Wanted || id <= 0 || Deaths.Count >= MostMarks) return;
        Fresh();
        Deaths.Add(new Mark { id = id, t = Now, y = Mathf.Round(FinalAscentTrace.GraphY(who.Center)), cause = FinalAscentDailyDeaths.Cause(who) });
    }

    /// <summary>A campfire that has just been lit, not one already burning.</summary>
    internal static void Lit(Campfire fire, float burningFor)
    {
        // A positive burningFor means the fire was already lit, so only the moment of lighting is
        // marked.
        if (!Wanted || fire == null || burningFor > 0f || Fires.Count >= MostMarks) return;
        Fresh();
        Fires.Add(new Mark { t = Now, y = Mathf.Round(FinalAscentTrace.GraphY(fire.transform.position)) });
    }

    internal static int IdOf(Character one)
    {
        // Anything that is not player-controlled, or that has no owner, gives 0, and callers skip
        // ids of 0 or below.
        return one != null && one.IsPlayerControlled && one.photonView != null && one.photonView.Owner != null ? one.photonView.Owner.ActorNumber : 0;
    }

    [Serializable]
    internal sealed class Graph
    {
        public double now;
        public string run = "";
        public List<FinalAscentDailyDeaths.Band> bands = new List<FinalAscentDailyDeaths.Band>();
        public List<Line> lines = new List<Line>();
        public List<Mark> deaths = new List<Mark>();
        public List<Mark> fires = new List<Mark>();
    }

    /// <summary>Samples as "t,y" pairs joined by ';'; y is "x" while the character is dead.</summary>
    [Serializable]
    internal sealed class Line
    {
        public int id;
        public string samples = "";
    }

    [Serializable]
    internal sealed class Mark
    {
        public int id; // 0 for a fire
        public double t;
        public float y;
        public string cause = "";
    }

    internal sealed class Sent
    {
        internal string Run;
        internal readonly Dictionary<int, double> Samples = new Dictionary<int, double>();
        internal int Deaths;
        internal int Fires;
    }

    private static readonly Dictionary<int, List<KeyValuePair<double, string>>> Pending = new Dictionary<int, List<KeyValuePair<double, string>>>();
    private static readonly List<Mark> Deaths = new List<Mark>();
    private static readonly List<Mark> Fires = new List<Mark>();
    private static string _runKey = "";
}

/// <summary>
/// Which version was each player running? One property, <c>"FAver"</c>. <c>APOKBV</c> is written too,
/// so other mods can see this one is present.
/// </summary>
internal static class FinalAscentVersions
{
    private const string Tag = "[FinalAscent]";
    internal const string Key = "FAver";

    private static string _announcedIn;
    private static float _checkAt;
    private static readonly HashSet<string> Warned = new HashSet<string>();
    private static readonly Dictionary<string, float> FirstSeen = new Dictionary<string, float>();
    private static readonly HashSet<string> NoModTold = new HashSet<string>();
    private static string _noModRoom;
    private const float JoinGrace = 8f;

    internal static void Frame()
    {
        // Forgetting the room when we are out of one makes a rejoin to the same room announce
        // again.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null) { _announcedIn = null; return; }
        if (_announcedIn != PhotonNetwork.CurrentRoom.Name) { _announcedIn = PhotonNetwork.CurrentRoom.Name; Announce("3.0.4"); }
        if (Time.unscaledTime < _checkAt) return;
        // Players are checked every two seconds of unscaled time, so pausing does not stop the
        // checks.
        _checkAt = Time.unscaledTime + 2f;
        foreach (Player one in PhotonNetwork.PlayerList)
        {
            string version = VersionOf(one);
            NoteWithoutMod(one, version);
            // Told once per remote and version, and never about ourselves: every player holds this.
            if (one == null || one.IsLocal || version.Length == 0 || !Older(version, "3.0.4")) continue;
            // The key holds both actor and version, so a player who announces another older
            // version is warned about again.
            if (!Warned.Add(one.ActorNumber + "|" + version)) continue;
            string who = FinalAscentMapTransfer.PlayerName(one.NickName);
            Plugin.Log.LogWarning(Tag + " " + who + " is running the older version " + version + " (here 3.0.4).");
            if (one.IsMasterClient) FinalAscentRunToast.Warn("version.oldhost", version);
            else FinalAscentRunToast.Warn("version.old", who, version);
        }
    }

    /// <summary>Host only: a remote player who has announced no version for a grace period after
    /// first being seen is said to have joined without the mod, once per player and room.</summary>
    private static void NoteWithoutMod(Player one, string theirs)
    {
        if (_noModRoom != PhotonNetwork.CurrentRoom.Name)
        {
            _noModRoom = PhotonNetwork.CurrentRoom.Name;
            FirstSeen.Clear();
            NoModTold.Clear();
        }

        // Only the host reports missing mods. A player who has announced any version is never
        // reported.
        if (one == null || one.IsLocal || !PhotonNetwork.IsMasterClient || theirs.Length > 0) return;
        string key = one.ActorNumber + "|" + one.UserId;
        if (NoModTold.Contains(key)) return;

        // The first sighting only starts the grace clock, because properties can arrive after the
        // player appears.
        if (!FirstSeen.TryGetValue(key, out float seen)) { FirstSeen[key] = Time.unscaledTime; return; }
        // Eight seconds of unscaled time since first seen must pass before a player counts as
        // being without the mod.
        if (Time.unscaledTime - seen < JoinGrace) return;

        NoModTold.Add(key);
        string who = FinalAscentMapTransfer.PlayerName(one.NickName);
        Plugin.Log.LogInfo(Tag + " " + who + " joined without True Final Ascent.");
        FinalAscentRunToast.Warn("join.notfa", who);
    }

    internal static string VersionOf(Player one)
    {
        return one?.CustomProperties != null && one.CustomProperties.TryGetValue(Key, out object value) && value is string text ? text : "";
    }

    /// <summary>Whether a player runs at least <paramref name="least"/>. The local player always does;
    /// a remote who never announced a version does not.</summary>
    internal static bool AtLeast(Player one, string least)
    {
        if (one == null) return false;
        if (one.IsLocal) return true;
        string theirs = VersionOf(one);
        // An empty version is treated as too old here, but AnyOlder skips it.
        return theirs.Length > 0 && !Older(theirs, least);
    }

    /// <summary>Whether any remote here announced a version older than <paramref name="least"/>.</summary>
    internal static bool AnyOlder(string least)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) return false;
        foreach (Player one in PhotonNetwork.PlayerList)
        {
            string theirs = VersionOf(one);
            if (one != null && !one.IsLocal && theirs.Length > 0 && Older(theirs, least)) return true;
        }
        return false;
    }

    private static bool Older(string theirs, string mine)
    {
        // If either string fails to parse, the result is "not older", so an unreadable version
        // never triggers a warning.
        return Version.TryParse(theirs, out Version one) && Version.TryParse(mine, out Version ours) && one < ours;
    }

    internal static void Announce(string version)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
        Player mine = PhotonNetwork.LocalPlayer;
        Hashtable properties = new Hashtable
        {
            { Key, version ?? "?" },
            { "APOKBV", true },
            // The crew protocol number.
            { "FAbk", 41 },
            // The mods this copy can see that change what they are playing.
            { "FAmb", FinalAscentModBiomes.Advertised() },
            // What this machine could give the world when it builds it.
            { "FAram", Mathf.Max(0, SystemInfo.systemMemorySize) },
            { "FAvram", Mathf.Max(0, SystemInfo.graphicsMemorySize) }
        };
        mine.SetCustomProperties(properties);
    }

    /// <summary>Five seconds later, once the room has settled.</summary>
    internal static void ReportLater(string mine)
    {
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Delayed(mine));
    }

    private static System.Collections.IEnumerator Delayed(string mine)
    {
        // Realtime wait, so a paused time scale does not delay the report.
        yield return new WaitForSecondsRealtime(5f);
        Report(mine);
    }

    /// <summary>Named in the log.</summary>
    internal static void Report(string mine)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) return;
        List<string> who = new List<string>();
        HashSet<string> versions = new HashSet<string>();
        int without = 0;
        foreach (Player one in PhotonNetwork.PlayerList)
        {
            if (one == null) continue;
            string theirs = one.CustomProperties != null && one.CustomProperties.TryGetValue(Key, out object value)
                ? value as string : null;
            // Our own property may not have come back from the server yet, so the version passed
            // in stands for it.
            if (string.IsNullOrEmpty(theirs) && one.IsLocal) theirs = mine;
            if (string.IsNullOrEmpty(theirs))
            {
                without++;
                // A missing or non-string version counts as "without" and forces the
                // mixed-versions warning below.
                who.Add(one.NickName + ": unknown (no mod or older version)");
            }
            else
            {
                versions.Add(theirs);
                who.Add(one.NickName + ": " + theirs + (one.IsMasterClient ? " (Host)" : "") + (one.IsLocal ? " (me)" : ""));
            }
        }

        // A single version and no unknowns means the room agrees.
        if (versions.Count <= 1 && without == 0)
        {
            Plugin.Log.LogInfo(Tag + " All " + who.Count + " players run the same version (" + mine + ").");
            return;
        }

        Plugin.Log.LogWarning(Tag + " DIFFERENT VERSIONS IN THE ROOM - findings from this run are to be read with caution:");
        foreach (string text in who) Plugin.Log.LogWarning(Tag + "   " + text);
    }
}
