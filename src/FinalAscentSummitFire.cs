using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// The Summit fire for the current room: light it, keep watch, put it out. The room's host
/// asks the scoreboard for a short code, shares it on the custom properties of the room, and
/// from then on regularly reports where the party is. Everyone in the room reads the
/// code off the properties.
/// </summary>
internal static class FinalAscentSummitFire
{
    /// <summary>
    /// Prefix for every log line from this class.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    internal const string RoomKey = "SF";
    private const string ViewersKey = "SFV";
    internal const string Together = "together";
    internal const string Each = "each";
    /// <summary>
    /// Used while the last reply counted no viewers, in seconds.
    /// </summary>
    private const float BeatEvery = 10f;        // how often the host reports while nobody watches
    private const float BeatWatched = 1f;       // and once a second while somebody does
    private const float PlaceCheckEvery = 1f;   // how often the place and biome are compared with the last report
    private const float OpenRetry = 60f;        // ask again soon while there was no answer...
    private const float ClosedRetry = 1800f;    // ...and check in rarely once the site has answered
    private const string ShowCodePref = "TFA.SummitShowCode";

    internal sealed class Fire
    {
        public string Code;
        public string Key;     // what the host proves the fire with
        public string Mode;    // "together" or "each"
        public string Creator; // user id of the player who lit it (informational)
        public bool Listed;
        public bool Hud;
    }

    [Serializable]
    private sealed class LightBody
    {
        public string mode = Together;
        public string modVersion = "";
    }

    [Serializable]
    private sealed class KeyBody
    {
        public string code = "";
        public string key = "";
    }

    [Serializable]
    private sealed class Scout
    {
        public int id;              // Photon actor number
        public string color = "";   // hex, "" when the body is not found
        public string name = "";
        public int style = 1;
        public bool host;
        public bool dead;
        public bool fainted;
        public float stamina;  // 0..1 of the full bar
        public float extra;    // 0..1 of the temporary part of it
        public Dictionary<string, int> statuses; // every status with an amount, 0..100, name = CharacterAfflictions.STATUSTYPE
    }

    [Serializable]
    private sealed class Beat
    {
        public string code = "";
        public string key = "";
        public string place = "";
        public string biome = "";
        public string climb = "";           // "peak" or "finalascent"
        public string weather = "";
        public string chain;
        public int level;                   // Apocalypse level, only in one
        public string mode = Together;
        public List<Scout> scouts = new List<Scout>();
        public string phase = "";           // the weather cycle's own phase, only in the Apocalypse
        public int rollIn = -1;             // seconds until the next roll, only in the Apocalypse
        public string modifier = "";        // the active ghost modifier, only while there is one
        public string modifierTone = "";
        public string modifierStatus = "";
        public VoteInfo vote;               // the ghost vote, only while a round is open
        public bool manual;
        public bool listed;
        public FinalAscentSummitClimb.Graph graph;
    }

    [Serializable]
    private sealed class VoteInfo
    {
        public int id;
        public List<string> weathers = new List<string>();
        public List<string> weatherTones = new();
        public List<string> mods = new List<string>();
        public List<string> modTones = new();
        public List<string> modStatus = new();
        public float left;
        public float total;
        public bool rerolled;
        public List<VoteGhost> ghosts = new List<VoteGhost>();
    }

    [Serializable]
    private sealed class VoteGhost
    {
        public string color = "";
        public int weather = -1;
        public int mod = -1;
    }

    /// <summary>
    /// How the current round is doing, three of each, as counted by the site.
    /// Main thread only. Null when no round is running.
    /// </summary>
    [Serializable]
    internal sealed class FireTally
    {
        public int round;
        public int[] weather = new int[3];
        public int[] mod = new int[3];
    }

    [Serializable]
    private sealed class Reply
    {
        public int accepted;
        public string reason;
        public string code;
        public string key;
        public int viewers;
        public FireTally fire;
    }

    [Serializable]
    private sealed class OpenReply
    {
        public bool open;
    }

    private static volatile bool _open;

    internal static bool Open => _open;
    /// <summary>
    /// A request is on its way: the answer lands on a worker thread and is handled on the main
    /// thread when it does.
    /// </summary>
    internal static bool Busy => _busy;
    /// <summary>People watching the current fire's climb, as the host counted them. 0 where there is none.</summary>
    internal static int Viewers => Host ? _viewers : RoomViewers();
    /// <summary>
    /// The viewer count the host shared; reads 0 outside a room or when the value is missing or not
    /// an int.
    /// </summary>
    private static int RoomViewers() => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
        && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ViewersKey, out object v) && v is int n
        ? n : 0;
    /// <summary>True on the host while somebody watches the current fire.</summary>
    internal static bool Seated => Host && _viewers > 0 && Current() != null;

    /// <summary>This round's tally, three of each, or null while nobody carries a fire.</summary>
    internal static FireTally TallyFor(int round)
    {
        FireTally t = _tally;
        // Given only for the round asked about and only while a fire is carried, so a stale tally
        // from an earlier round or fire is never shown.
        return t != null && t.round == round && Current() != null ? t : null;
    }

    /// <summary>True on the machine that carries the current fire.</summary>
    internal static bool Host => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && PhotonNetwork.IsMasterClient;

    /// <summary>True on the host's machine once there is something (an open site, or a fire already carried) to put on the host menu.</summary>
    internal static bool MenuShown => Host && (Open || Current() != null);

    // The lighter's stored preference for what the fire shows, used while no fire is carried.
    private static bool? _showCode;
    private static bool ShowCode
    {
        get
        {
            // Read from PlayerPrefs once and cached; 1 means on, any other stored value means off.
            if (_showCode == null) _showCode = PlayerPrefs.GetInt(ShowCodePref, 0) == 1;
            return (bool)_showCode;
        }
        set
        {
            _showCode = value;
            PlayerPrefs.SetInt(ShowCodePref, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    /// <summary>The current fire's setting, or the lighter's preference while there is none.</summary>
    internal static bool Hud => Current()?.Hud ?? ShowCode;

    /// <summary>
    /// Stores the preference and, on the host, republishes the current fire with it.
    /// </summary>
    internal static void SetHud(bool on)
    {
        ShowCode = on;
        Fire f = Current();
        // The preference is always stored; the fire is republished only on the host and only when
        // the setting actually changes.
        if (f == null || !Host || f.Hud == on) return;
        Publish(new Fire { Code = f.Code, Key = f.Key, Mode = f.Mode, Creator = f.Creator, Listed = f.Listed, Hud = on });
    }

    /// <summary>The lighter's vote setting for this fire.</summary>
    internal static string Mode => Current()?.Mode ?? _wantedMode;

    /// <summary>
    /// The listed choice holds only for the room it was made in; in any other room it reads as off.
    /// </summary>
    private static bool WantedListed => _wantedListed && _wantedListedRoom == RoomName;

    /// <summary>
    /// Whether the fire is listed; off keeps it out of the fire list (the code still works).
    /// </summary>
    internal static bool Listed => Current()?.Listed ?? WantedListed;

    /// <summary>Latest line for the menu ("" while there is nothing to say).</summary>
    internal static string Status =>
        _statusKey.Length == 0 || Time.unscaledTime > _statusUntil ? ""
        : _statusArg.Length > 0 ? FinalAscentText.Format(_statusKey, _statusArg) : FinalAscentText.Get(_statusKey);

    /// <summary>
    /// Stores the string-table key rather than text, so Status resolves it in the current language.
    /// Null keys and args become "".
    /// </summary>
    private static void Say(string key, string arg = "", float seconds = 6f)
    {
        _statusKey = key ?? "";
        _statusArg = arg ?? "";
        _statusUntil = Time.unscaledTime + seconds;
    }

    private static void Refused(string reason, string error)
    {
        Plugin.Log.LogInfo(Tag + " Summit fire: request refused (" + (reason ?? error ?? "no answer") + ").");
        // Known reasons get their own line; anything else, including no reply at all, shows the
        // generic failure.
        switch (reason ?? "")
        {
            case "steam unverified":
                Say("summit.need.steam");
                break;
            case "unknown":
            case "out":
                Say("summit.gone");
                break;
            case "closed":
            case "unavailable":
                Say("summit.failed", FinalAscentText.Get("summit.reason." + reason));
                break;
            default:
                Say("summit.failed", FinalAscentText.Get("summit.reason.other"));
                break;
        }
    }

    // A read can come right after the room property has been set locally but before the
    // round trip delivers it back; for a few seconds the value just sent is trusted instead.
    private static Fire _sent;
    private static bool _sentPending;
    private static float _sentUntil;
    private static string _sentRoom = "";

    internal static Fire Current()
    {
        Fire f = FromRoom();
        // The value just published wins only while all hold: it is under five seconds old, this is
        // still the same room, and the room property does not match it yet. Once the property
        // catches up, or any condition fails, the pending flag is cleared and the room value is
        // used from then on.
        return _sentPending && Time.unscaledTime < _sentUntil
            && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.Name == _sentRoom
            && !Same(f, _sent) ? _sent : (_sentPending = false, f).f;
    }

    // Parsed once and kept while the replicated string is the same object we parsed last.
    private static string _parsedRaw;
    private static Fire _parsed;

    private static Fire FromRoom()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
            || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object o) || !(o is string s)) return null;
        // Compared by reference, not by value: Photon hands back the same string object until the
        // property is replaced, so a cheap identity check skips re-splitting every frame. A new
        // but equal string is simply parsed again.
        if ((object)s == (object)_parsedRaw) return _parsed;
        _parsedRaw = s;
        string[] p = s.Split('|');
        // A well-formed value has at least four fields, a five-character code and a 64-character
        // key; anything else reads as no fire. A mode other than "each" falls back to "together",
        // and missing listed/hud fields read as off, so a four-field value still parses.
        _parsed = p.Length >= 4 && p[0].Length == 5 && p[1].Length == 64
            ? new Fire { Code = p[0], Key = p[1], Mode = p[2] == Each ? Each : Together, Creator = p[3], Listed = p.Length > 4 && p[4] == "1", Hud = p.Length > 5 && p[5] == "1" }
            : null;
        return _parsed;
    }

    private static bool Still(string room) => Host && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Name == room;
    private static string RoomName => PhotonNetwork.CurrentRoom == null ? "" : PhotonNetwork.CurrentRoom.Name;
    /// <summary>
    /// The key is left out of the comparison, so a fire with a new key but the same code, mode and
    /// flags counts as already delivered.
    /// </summary>
    private static bool Same(Fire a, Fire b) =>
        a == null ? b == null : b != null && a.Code == b.Code && a.Mode == b.Mode && a.Listed == b.Listed && a.Hud == b.Hud;

    // Anyone can read the fire back; only the master client writes it.
    private static void Publish(Fire fire)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
        // Field order here must match what FromRoom splits: code|key|mode|creator|listed|hud. Null
        // clears the property, which puts the fire out for everyone.
        string v = fire == null ? null : fire.Code + "|" + fire.Key + "|" + fire.Mode + "|" + fire.Creator + "|" + (fire.Listed ? "1" : "0") + "|" + (fire.Hud ? "1" : "0");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, v } });
        // Remembered so Current() can answer with this fire until the round trip delivers it back.
        _sent = fire;
        _sentPending = true;
        _sentUntil = Time.unscaledTime + 5f;
        _sentRoom = PhotonNetwork.CurrentRoom.Name;
    }
    private static readonly ConcurrentQueue<Action> Main = new();

    /// <summary>Empty while a fire may be lit, else the string table key of what to do first.</summary>
    internal static string Blocker()
    {
        if (!Host) return "summit.hostonly";
        if (!FinalAscentScoreboard.Allowed) return "summit.need.online";
        if (!FinalAscentAuth.Ready) return "summit.need.steam";
        return "";
    }

    // What the lighter chose while no fire was carried.
    private static string _wantedMode = Together;
    private static bool _wantedListed;
    private static string _wantedListedRoom = "";

    internal static void Light()
    {
        string block = Blocker();
        if (block.Length > 0) { Say(block); return; }
        // Guards against a second request while one is out and against lighting over an existing
        // fire.
        if (_busy || Current() != null) return; // the menu only offers this while there is none
        _busy = true;
        Say("summit.busy", "", 15f);
        // Captured now so the answer publishes what was chosen when the request went out, even if
        // the choice changes meanwhile.
        string mode = _wantedMode;
        bool listed = WantedListed;
        bool hud = ShowCode;
        string room = RoomName;
        FinalAscentScoreboard.Post<Reply>("/v1/summit/light", new LightBody { mode = mode, modVersion = "3.0.4" },
            (reply, error) => Main.Enqueue(() =>
            {
                _busy = false;
                if (reply == null || reply.accepted != 1 || string.IsNullOrEmpty(reply.code) || string.IsNullOrEmpty(reply.key))
                {
                    Refused(reply?.reason, error);
                    return;
                }
                // The room changed or mastership moved while the request was out, so the fresh
                // code has nowhere to live and is put out at once instead of being left running on
                // the site.
                if (!Still(room)) { PostOut(reply.code, reply.key); return; }
                Publish(new Fire { Code = reply.code, Key = reply.key, Mode = mode, Creator = PhotonNetwork.LocalPlayer.UserId, Listed = listed,
                                  Hud = hud });
                _nextBeat = 0f;
                _viewers = 0;
                Say("summit.lit");
                Plugin.Log.LogInfo(Tag + " Summit fire lit (vote " + mode + ").");
            }), showErrors: false);
    }

    internal static void Douse()
    {
        Fire f = Current();
        // Ignored while a request is out, so a reroll answer cannot bring back a fire that was
        // just put out.
        if (!Host || f == null || _busy) return;
        Publish(null);
        // The room is cleared first, so the fire goes out locally even if this post fails.
        PostOut(f.Code, f.Key);
        _viewers = 0;
        Say("summit.doused");
        Plugin.Log.LogInfo(Tag + " Summit fire put out.");
    }

    internal static void Reroll()
    {
        Fire old = Current();
        if (!Host || old == null || _busy) return;
        _busy = true;
        Say("summit.busy", "", 15f);
        string room = RoomName;
        FinalAscentScoreboard.Post<Reply>("/v1/summit/reroll", new KeyBody { code = old.Code, key = old.Key }, (reply, error) => Main.Enqueue(() =>
            {
                _busy = false;
                if (reply == null || reply.accepted != 1 || string.IsNullOrEmpty(reply.code) || string.IsNullOrEmpty(reply.key))
                {
                    Refused(reply?.reason, error);
                    return;
                }
                if (!Still(room)) { PostOut(reply.code, reply.key); return; }
                Fire cur = Current();
                // Mode, listed and hud are taken from the fire as it is now, if there still is
                // one, so a toggle made while the reroll was pending is kept. Creator always stays
                // that of the first fire.
                Publish(new Fire { Code = reply.code, Key = reply.key, Mode = cur?.Mode ?? old.Mode, Creator = old.Creator,
                                   Listed = cur != null ? cur.Listed : old.Listed, Hud = cur != null ? cur.Hud : old.Hud });
                _nextBeat = 0f;
                _viewers = 0;
                Say("summit.rerolled");
                Plugin.Log.LogInfo(Tag + " Summit fire: new code.");
            }), showErrors: false);
    }

    internal static void SetMode(string mode)
    {
        // Any value other than "each" becomes "together".
        mode = mode == Each ? Each : Together;
        Fire f = Current();
        // With no fire yet the choice is only remembered, on any machine, and is used by the next
        // Light().
        if (f == null) { _wantedMode = mode; return; }
        // _wantedMode is updated only on the host once a fire exists, so a non-host cannot drift
        // from the room's setting.
        if (!Host || f.Mode == mode) return;
        _wantedMode = mode;
        Publish(new Fire { Code = f.Code, Key = f.Key, Mode = mode, Creator = f.Creator, Listed = f.Listed, Hud = f.Hud });
        _nextBeat = 0f; // put the change on the site with the next report
    }

    /// <summary>
    /// Listed or code-only: remembered for this room and, on the host, republished with the current fire.
    /// </summary>
    internal static void SetListed(bool on)
    {
        _wantedListed = on;
        _wantedListedRoom = RoomName;
        Fire f = Current();
        if (f == null || !Host || f.Listed == on) return;
        Publish(new Fire { Code = f.Code, Key = f.Key, Mode = f.Mode, Creator = f.Creator, Listed = on, Hud = f.Hud });
        _nextBeat = 0f;
    }

    internal static void CopyCode()
    {
        Fire f = Current();
        if (f != null) { GUIUtility.systemCopyBuffer = f.Code; Say("summit.copied", "", 2.5f); }
    }

    /// <summary>Copies the link to the current fire's page.</summary>
    internal static void CopyLink()
    {
        Fire f = Current();
        if (f != null) { GUIUtility.systemCopyBuffer = Link(f.Code); Say("summit.copied", "", 2.5f); }
    }

    /// <summary>The scoreboard's host without the scheme, followed by "/fire/". Cached per URL.</summary>
    internal static string ShortSite()
    {
        string url = Plugin.ScoreboardUrl?.Value ?? "https://tfa.example";
        if (_shortSite != null && url == _shortFor) return _shortSite;
        string site = url.TrimEnd('/');
        int scheme = site.IndexOf("://", StringComparison.Ordinal);
        _shortFor = url;
        _shortSite = (scheme >= 0 ? site.Substring(scheme + 3) : site) + "/fire/";
        return _shortSite;
    }

    private static string _shortFor;
    private static string _shortSite;

    internal static string Link(string code) =>
        (Plugin.ScoreboardUrl?.Value ?? "https://tfa.example").TrimEnd('/') + "/fire/" + code;

    private static void PostOut(string code, string key)
    {
        // Best effort only: the answer is ignored.
        FinalAscentScoreboard.Post<Reply>("/v1/summit/out", new KeyBody { code = code, key = key }, (reply, error) => { }, showErrors: false);
    }

    internal static void Frame()
    {
        while (Main.TryDequeue(out Action todo)) todo();
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
        {
            // Leaving the room, or going offline, while alone with a live fire: nobody else can
            // put it out, so the site is told here.
            if (_solo != null) { PostOut(_solo.Code, _solo.Key); _solo = null; }
            _viewers = 0;
            _lastPlace = "";
            return;
        }
        Fire fire = Current();
        if (fire == null) _tally = null;
        // Remembered only while the master is alone in the room, for the exit path above.
        _solo = fire != null && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom.PlayerCount <= 1 ? fire : null;
        // How many are watching the climb right now, shared with the room.
        if (Host && fire != null && RoomViewers() != _viewers)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { ViewersKey, _viewers } });
        if (!Host || !FinalAscentScoreboard.Allowed) return;
        AskOpen();
        // No report while one is still in flight or while auth is busy or not ready; _nextBeat is
        // left as it is, so the report goes out as soon as that clears.
        if (fire == null || _beating || FinalAscentAuth.Busy || !FinalAscentAuth.Ready) return;
        float now = Time.unscaledTime;
        if (now >= _nextPlaceCheck)
        {
            _nextPlaceCheck = now + PlaceCheckEvery;
            // a change of place or biome is reported at once
            string where = PlaceName() + ":" + BiomeName();
            if (where != _lastPlace) { _lastPlace = where; _nextBeat = 0f; }
        }
        // a new ghost vote round is reported at once
        FinalAscentGhostVote.Round round = FinalAscentGhostVote.Current;
        int rid = round != null ? round.Id : 0;
        if (rid != _beatRound) { _beatRound = rid; _nextBeat = 0f; }
        if (now < _nextBeat) return;
        _beating = true;
        // The next report is scheduled before sending; a change of place or vote round can still
        // pull it forward by resetting _nextBeat to 0.
        _nextBeat = now + (_viewers > 0 ? BeatWatched : BeatEvery);
        Beat beat = Build(fire);
        beat.graph = FinalAscentSummitClimb.Build(out FinalAscentSummitClimb.Sent sent);
        beat.vote = VoteOf();
        FinalAscentScoreboard.Post<Reply>("/v1/summit/beat", beat, (reply, error) => Main.Enqueue(() =>
            {
                _beating = false;
                // Min keeps an earlier pending beat, such as one forced by a place change, from
                // being pushed back. Otherwise a transport failure retries within three seconds.
                if (reply == null) { _nextBeat = Mathf.Min(_nextBeat, Time.unscaledTime + 3f); return; } // transport failure stays quiet and retries
                if (reply.accepted == 1)
                {
                    _viewers = reply.viewers;
                    // A tally missing either array is dropped whole, so readers never index a null
                    // array.
                    _tally = reply.fire != null && reply.fire.weather != null && reply.fire.mod != null ? reply.fire : null;
                    FinalAscentSummitClimb.Delivered(sent);
                    return;
                }
                if (reply.reason == "out" || reply.reason == "unknown")
                {
                    // the site let it go - so the room does too
                    Fire now = Current();
                    // Cleared only if the room still carries the same code, so a reroll or relight
                    // that landed in the meantime is not put out by a stale answer.
                    if (now != null && now.Code == fire.Code) { Publish(null); Say("summit.gone"); Plugin.Log.LogInfo(Tag + " Summit fire: server no longer knows it (" + reply.reason + ") - out."); }
                }
                // anything else: try again at the next tick
            }), showErrors: false);
    }

    private static void AskOpen()
    {
        // Once the site has said open, it is never asked again in this session.
        if (_open || _asking || Time.unscaledTime < _askAgain || FinalAscentAuth.Busy) return;
        _asking = true;
        // Set before sending, so a request with no reply is retried after OpenRetry (60 s). Any
        // reply at all pushes the next check out to ClosedRetry (1800 s).
        _askAgain = Time.unscaledTime + OpenRetry;
        FinalAscentScoreboard.Post<OpenReply>("/v1/summit/open", new KeyBody(), (reply, error) => Main.Enqueue(() =>
            {
                _open = reply != null && reply.open;
                _asking = false;
                if (reply != null) _askAgain = Time.unscaledTime + ClosedRetry;
            }), showErrors: false);
    }

    private static bool _asking;
    private static float _askAgain;
    private static bool _busy;
    private static bool _beating;
    private static float _nextBeat;
    private static float _nextPlaceCheck;
    private static string _lastPlace = "";
    private static Fire _solo;          // the fire while this room has only the host in it
    private static string _statusKey = "";  // resolved on read, so a language change shows in the current language
    private static string _statusArg = ""; // one {0} value, "" when the line has none
    private static float _statusUntil;
    private static int _viewers;
    private static FireTally _tally;
    private static int _beatRound;  // the round in progress, a report goes at once when it changes

    // Every status type, in the order of the enum.
    private static readonly CharacterAfflictions.STATUSTYPE[] StatusTypes =
        (CharacterAfflictions.STATUSTYPE[])Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));

    private static Beat Build(Fire fire)
    {
        string where = PlaceName();
        var beat = new Beat { code = fire.Code, key = fire.Key, place = where };
        // The biome is only meaningful on the island; at the airport or while loading it is sent
        // empty.
        beat.biome = where == "island" ? BiomeName() : "";
        beat.climb = FinalAscent.Active ? "finalascent" : "peak";
        beat.chain = FinalAscentChain.Token;
        // Level and weather are sent only during the Apocalypse; otherwise they are 0 and "".
        beat.level = FinalAscentApocalypse.Active ? (int)FinalAscentApoLevel.Base : 0;
        beat.weather = FinalAscentApocalypse.Active ? FinalAscentWeather.Applied ?? "" : "";
        beat.mode = fire.Mode;
        // The cycle's own clock, only while the Apocalypse runs.
        beat.phase = FinalAscentApocalypse.Active ? FinalAscentWeatherCycle.PhaseName : "";
        beat.rollIn = FinalAscentApocalypse.Active ? FinalAscentWeatherCycle.SecondsToRoll() : -1;
        // Reported as manual only when the cycle is manual and not piloted, and only during the
        // Apocalypse.
        beat.manual = FinalAscentApocalypse.Active && FinalAscentWeatherCycle.Manual && !FinalAscentWeatherCycle.Piloted;
        beat.listed = fire.Listed;
        string mod = FinalAscentApocalypse.Active ? FinalAscentGhostVote.ActiveMod : "";
        if (mod.Length > 0)
        {
            GhostMod gm = FinalAscentGhostVote.ModOf(mod);
            int sn = FinalAscentGhostVote.ModStatus(mod);
            beat.modifier = mod;
            beat.modifierTone = gm != null ? gm.Tone.ToString().ToLowerInvariant() : "";
            beat.modifierStatus = sn >= 0 ? ((CharacterAfflictions.STATUSTYPE)sn).ToString() : "";
        }
        foreach (Player p in PhotonNetwork.PlayerList ?? new Player[0])
        {
            if (p == null) continue;
            Character body = CharacterOf(p);
            CharacterData data = body != null ? body.data : null;
            beat.scouts.Add(new Scout
            {
                id = p.ActorNumber,
                color = Ink(body),
                name = FinalAscentMapTransfer.PlayerName(p.NickName),
                style = Math.Max(1, (int)FinalAscentDailyRun.StyleOf(p)),
                host = p.IsMasterClient,
                dead = data != null && data.dead,
                fainted = data != null && !data.dead && data.passedOut,
                stamina = data != null ? Mathf.Round(Mathf.Clamp01(data.currentStamina) * 1000f) / 1000f : 0f,
                extra = data != null ? Mathf.Round(Mathf.Clamp01(data.extraStamina) * 1000f) / 1000f : 0f,
                statuses = Statuses(body),
            });
        }
        return beat;
    }

    /// <summary>The round in progress: three choices of each kind, their tones, the ballots and the time left.</summary>
    private static VoteInfo VoteOf()
    {
        FinalAscentGhostVote.Round r = FinalAscentGhostVote.Current;
        if (r == null || !FinalAscentApocalypse.Active) return null;
        // total is a fixed 20 seconds; left never goes below 0, even once the round's end has
        // passed.
        var v = new VoteInfo { id = r.Id, left = Mathf.Max(0f, (float)FinalAscentWeatherCycle.Left(r.End)), total = 20f, rerolled = r.Rerolled };
        // Exactly three choices of each kind are read, so Weathers and Mods must each hold at
        // least three entries.
        for (int i = 0; i < 3; i++)
        {
            string w = r.Weathers[i] ?? "";
            WeatherEntry we = w.Length > 0 ? FinalAscentWeatherBook.Of(w) : null;
            v.weathers.Add(w);
            v.weatherTones.Add(we == null || we.Cluster == WeatherCluster.Normal ? "normal"
                : we.Cluster == WeatherCluster.Rare ? "rare" : "special");
            string m = r.Mods[i] ?? "";
            GhostMod g = FinalAscentGhostVote.ModOf(m);
            int sn = FinalAscentGhostVote.ModStatus(m);
            v.mods.Add(m);
            v.modTones.Add(g != null ? g.Tone.ToString().ToLowerInvariant() : "");
            v.modStatus.Add(sn >= 0 ? ((CharacterAfflictions.STATUSTYPE)sn).ToString() : "");
        }
        foreach (KeyValuePair<Player, FinalAscentGhostVote.Ballot> pair in FinalAscentGhostVote.Voters(r))
        {
            // Ballots from an older round, and ballots with neither choice made (both -1), are
            // skipped.
            if (pair.Value.Round != r.Id || (pair.Value.Weather < 0 && pair.Value.Mod < 0)) continue;
            Color c = FinalAscentGhostVoteWindow.PlayerInk(FinalAscentGhostVote.CharacterOf(pair.Key));
            v.ghosts.Add(new VoteGhost { color = "#" + ColorUtility.ToHtmlStringRGB(c), weather = pair.Value.Weather, mod = pair.Value.Mod });
        }
        return v;
    }

    /// <summary>Every status with a measurable amount, percent 0..100. Petrify is kept separately on the body but it is a bar like the rest.</summary>
    private static Dictionary<string, int> Statuses(Character body)
    {
        var list = new Dictionary<string, int>();
        CharacterAfflictions aff = body != null && body.refs != null ? body.refs.afflictions : null;
        if (aff == null || body.data == null) return list;
        foreach (CharacterAfflictions.STATUSTYPE t in StatusTypes)
        {
            // Petrify is stored on 0..100 and divided down to match the 0..1 bars of the other
            // statuses, so both end up as percent; for example 0.374 becomes 37. Amounts that
            // round to 0 are left out.
            int p = Mathf.RoundToInt((t == CharacterAfflictions.STATUSTYPE.Petrify ? body.data.petrifyAmount / 100f : aff.GetCurrentStatus(t)) * 100f);
            if (p > 0) list[t.ToString()] = p;
        }
        return list;
    }

    private static string Ink(Character body)
    {
        return body != null && body.refs != null && body.refs.customization != null
            ? "#" + ColorUtility.ToHtmlStringRGB(body.refs.customization.PlayerColor)
            : "";
    }

    private static Character CharacterOf(Player who)
    {
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.IsPlayerControlled && c.photonView != null && c.photonView.Owner == who) return c;
        return null;
    }

    private static string PlaceName()
    {
        bool run = FinalAscentPlace.InRun();
        // A run whose build has been awaited but is not ready counts as loading, as does the
        // loading screen.
        if (LoadingScreenHandler.loading || (run && FinalAscentBuilder.Awaited && !FinalAscentBuilder.Ready))
            return "loading";
        return run ? "island" : "airport";
    }

    // The biome the party is in: Nadir and Peak first, then a staged segment's own name,
    // else the segment name table.
    private static string BiomeName()
    {
        MapHandler mh = Singleton<MapHandler>.Instance;
        // With no map handler, or a segment index outside the name table, the biome reads as
        // "Shore".
        if (mh == null) return "Shore";
        if (mh.inNadir) return "Nadir";
        if (FinalAscentPlace.Current() == Place.Peak) return "Peak";
        if (FinalAscent.Active)
        {
            FinalAscentStage staged = FinalAscentSegments.CurrentStage;
            if (staged != null) return FinalAscentDailyRun.BiomeName(staged);
        }
        List<string> names = FinalAscentApoDeaths.SegmentNames();
        int seg = (int)mh.GetCurrentSegment();
        return seg >= 0 && seg < names.Count && names[seg] != null
            ? names[seg]
            : "Shore";
    }
}
