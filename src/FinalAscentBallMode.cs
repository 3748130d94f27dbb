using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// The Cactus Ball phase: when Cactus Rain is over, a few seconds of thorns follow, and then a random
/// 60 to 90 s in which every eligible player rolls as a Cactus Ball. The phase is timed on the network
/// clock and handed to every client through the room's properties (solo play keeps it locally).
/// In the whole-run ball mode there is no phase: everyone rolls for the whole run once landed.
/// </summary>
internal static partial class FinalAscentBallMode
{
    private const string Tag = "[FinalAscent]";

    internal enum Stage { None, Thorns, Balls }

    private static double _localStart = -1d;
    private static float _localSpan;
    private static string _localScene = "";
    private static string _rainScene = "";
    /// <summary>
    /// Start time of the last phase this master cleared, so one phase is only wiped from the room
    /// once.
    /// </summary>
    private static double _clearedStart = -1d;
    /// <summary>Set when the run ends (RPCEndGame); cleared on a scene change.</summary>
    internal static bool Ended;

    /// <summary>Clock for the phase: the network time in a room, else the local time.</summary>
    internal static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

    internal const string StartKey = "APOKB";   // double: network-time start of the ball phase
    internal const string SpanKey = "APOKBD";   // float: its length
    internal const float ThornSeconds = 3f;
    private const float SpanLeast = 60f;
    private const float SpanMost = 90f;
    internal const string SceneKey = "APOKBN";   // string: scene the phase was made for
    internal const string PlayerKey = "APOKBP";  // bool: this player is rolling as a ball
    internal const string KnowsKey = "APOKBV";   // bool: this player's build knows the ball phase
    internal const string Since = "2.9.0";

    /// <summary>Whole-run ball mode: no timed phase, every player rolls for the whole run.</summary>
    internal static bool Whole => FinalAscentSize.BallRun;

    private static string SceneName => FinalAscentPlace.ActiveSceneName();

    /// <summary>The running phase's start time and length, if the current room/client has one for this scene.</summary>
    internal static bool Read(out double start, out float span)
    {
        start = -1d;
        span = 0f;
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null)
        {
            Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
            if (!props.TryGetValue(StartKey, out object value) || !(value is double at)) { return false; }
            start = at;
            span = props.TryGetValue(SpanKey, out value) && value is float length ? length : 0f;
            // A phase stored for another scene does not count, though start and span are still
            // handed out.
            return props.TryGetValue(SceneKey, out value) && value is string scene && scene == SceneName;
        }
        if (_localStart < 0d || _localScene != SceneName) { return false; }
        start = _localStart;
        span = _localSpan;
        return true;
    }

    internal static Stage Current
    {
        get
        {
            // Reached is used for all three edges, so with a 70 s span the stages run thorns for
            // 0-3 s, balls for 3-73 s, then none.
            if ((!FinalAscentApocalypse.Active && !FinalAscentWeatherApi.RunOpen) || !Read(out double start, out float span)
                || !FinalAscentWeatherCycle.Reached(Now, start))
            { return Stage.None; }
            if (!FinalAscentWeatherCycle.Reached(Now, start + ThornSeconds)) { return Stage.Thorns; }
            if (FinalAscentWeatherCycle.Reached(Now, start + ThornSeconds + span)) { return Stage.None; }
            return Stage.Balls;
        }
    }

    /// <summary>Seconds into the phase (-1 when it has none).</summary>
    internal static float SinceStart =>
        Read(out double start, out _) ? (float)FinalAscentWeatherCycle.Gap(start, Now) : -1f;

    /// <summary>No phase running right now.</summary>
    internal static bool Over => Current == Stage.None;

    /// <summary>Cactus Rain began: remember its scene and get the look and the driver ready.</summary>
    internal static void RainStarted()
    {
        _rainScene = SceneName;
        FinalAscentBallLook.Prepare();
        FinalAscentBallDriver.Ensure();
    }

    /// <summary>Cactus Rain over: the master (or a solo client) draws the phase's length and starts it.
    /// Returns the phase's start on the shared clock, or -1 when no phase was started here.</summary>
    internal static double RainEnded()
    {
        if (Whole) { Plugin.Log.LogInfo(Tag + " Cactus Ball mode: Cactus Rain is over - no ball phase, everyone rolls anyway."); return -1d; }
        // Rain ended at a campfire: this once no ball phase follows (SkipNext / KeepNext).
        if (Skipping) { Plugin.Log.LogInfo(Tag + " Cactus mode: Cactus Rain ended at the campfire - no ball phase."); return -1d; }
        // Rain that began in another scene makes no phase here.
        if (SceneName != _rainScene) { return -1d; } // Rain belongs to the scene it came in
        if (!FinalAscentApocalypse.Active && !FinalAscentWeatherApi.RunOpen || !FinalAscentPlace.InRun() || FinalAscentWeatherCycle.RunOver) { return -1d; }
        if (FinalAscentSize.Wanted != FinalAscentSize.Special) { Plugin.Log.LogInfo(Tag + " Cactus mode: size mode after Shroom Rain still running - no ball phase."); return -1d; }
        // Only the master draws the length, so all clients share one start and span through the
        // room.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) { return -1d; }
        double start = Now;
        // The float overload of Random.Range can give anything from 60 to 90.
        float span = Random.Range(SpanLeast, SpanMost);
        // Rain's own timing may set the ball phase's length (cactusrain_balltime, 0 seconds skips it).
        string active = "cactusrain";
        if (FinalAscentWeatherApi.Has(active, "balltime"))
        {
            float seconds = FinalAscentWeatherApi.F(active, "balltime", span);
            // A configured balltime of zero or less skips the phase entirely.
            if (seconds <= 0f) { Plugin.Log.LogInfo(Tag + " Cactus mode: Cactus Rain is over - no ball phase (balltime 0)."); return -1d; }
            span = seconds;
        }
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            Room room = PhotonNetwork.CurrentRoom;
            // Start is on the network clock, so every client computes the same stages from it.
            room.SetCustomProperties(new Hashtable { { StartKey, start }, { SpanKey, span }, { SceneKey, SceneName }, { "APOWO", FinalAscentWeatherApi.PhaseOwner(active) } });
        }
        else { _localStart = start; _localSpan = span; _localScene = SceneName; }
        FinalAscentBallDriver.Ensure();
        Plugin.Log.LogInfo(string.Format("{0} Cactus mode: Cactus Rain is over - {1:0} s of thorns, then {2:0} s of Cactus Balls.", Tag, ThornSeconds, span));
        return start;
    }

    /// <summary>Forget the phase: locally, and on the master in the room's properties (once per phase).</summary>
    internal static void Clear(string why)
    {
        _localStart = -1d;
        // The local start is always dropped, but only the master touches the room's properties.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) { return; }
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(StartKey, out object value) || !(value is double start)) { return; }
        // Guards against writing the same clear again on each Update while the old start still
        // sits in the room.
        if (start == _clearedStart) { return; }
        _clearedStart = start;
        Room room = PhotonNetwork.CurrentRoom;
        // Null values delete these keys from the room's properties.
        room.SetCustomProperties(new Hashtable { { StartKey, null }, { SpanKey, null }, { SceneKey, null }, { "APOWO", "" } });
        Plugin.Log.LogInfo(Tag + " Cactus mode: ended (" + why + ").");
    }

    /// <summary>Every other player with the mod knows the ball mode; else the start is refused with a warning.</summary>
    internal static bool AllKnow()
    {
        if (FinalAscentSize.SpecialChosen != FinalAscentSize.Mode.Ball || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) { return true; }
        string old = "";
        foreach (Player each in PhotonNetwork.PlayerList)
        {
            string version = FinalAscentVersions.VersionOf(each);
            // Players whose version is unknown (empty) are not counted as old.
            if (each != null && !each.IsLocal && version.Length != 0 && !Knows(each))
            {
                old = old + (old.Length > 0 ? ", " : "") + FinalAscentMapTransfer.PlayerName(each.NickName) + " (" + version + ")";
            }
        }
        if (old.Length == 0) { return true; }
        Plugin.Log.LogWarning(Tag + " Cactus Ball mode: start refused - older version at " + old + " (needed from " + Since + ").");
        FinalAscentRunToast.WarnAgain("ball.oldplayers", new object[] { old, Since });
        return false;
    }

    private static bool Knows(Player one) =>
        one.CustomProperties != null && one.CustomProperties.TryGetValue(KnowsKey, out object value) && value is bool yes && yes;

    /// <summary>
    /// Also requires the character to be its owner's player character, which leaves out any other
    /// character that owner may have.
    /// </summary>
    internal static bool Eligible(Character who) => FinalAscentSize.Eligible(who) && who.photonView != null
        && who.photonView.Owner != null && PlayerHandler.GetPlayerCharacter(who.photonView.Owner) == who;

    /// <summary>Wants itself rolled right now: the phase's cactus balls, or - with the whole-run mode set - any time of the run.</summary>
    internal static bool WantsLocal(Character me)
    {
        if (!Eligible(me) || !me.data.fullyConscious || me.data.dead || me.data.carrier != null) { return false; }
        // Whole-run mode ignores the phase and waits for landing; otherwise only the balls stage
        // counts, not the thorns.
        return Whole ? FinalAscentPlace.InRun() && !Ended && Settled(me) : Current == Stage.Balls && FinalAscentPlace.InRun();
    }

    /// <summary>A scene just changed: the landing counts again from the new start.</summary>
    internal static void Unsettle() => _settledScene = null;

    /// <summary>
    /// The scene in which the local player has landed: on the ground, not falling, not passed out and not
    /// warping. Until then the whole-run mode does not make a ball.
    /// </summary>
    private static string _settledScene;

    private static bool Settled(Character me)
    {
        // Once landed in a scene, later falls or jumps no longer stop the ball.
        if (_settledScene == FinalAscentSize.Scene) { return true; }
        if (me.data.passedOutOnTheBeach > 0f || me.data.fallSeconds > 0f || !me.data.isGrounded || me.warping) { return false; }
        _settledScene = FinalAscentSize.Scene;
        Plugin.Log.LogInfo(Tag + " Cactus Ball mode: landed - Cactus Ball from now on.");
        return true;
    }

    /// <summary>Rolled up right now (the owner's player flag)?</summary>
    internal static bool Flagged(Character who)
    {
        // Outside any phase and outside an active whole-run, a stale player flag is ignored.
        if (Current == Stage.None && !(Whole && !Ended && FinalAscentPlace.InRun())) { return false; }
        if (!Eligible(who) || who.data.dead) { return false; }
        return who.photonView.Owner.CustomProperties != null && who.photonView.Owner.CustomProperties.ContainsKey(PlayerKey)
            && who.photonView.Owner.CustomProperties[PlayerKey] is bool yes && yes;
    }

    internal static void Announce(bool ball)
    {
        Player local = PhotonNetwork.LocalPlayer;
        if (local == null) { return; }
        // Solo play has no room to sync through, so the flag is just removed locally whatever the
        // value.
        if (PhotonNetwork.InRoom) { local.SetCustomProperties(new Hashtable { { PlayerKey, ball } }); }
        else if (local.CustomProperties != null) { local.CustomProperties.Remove(PlayerKey); }
    }

    /// <summary>Remove my own flag if it is set.</summary>
    internal static void Unflag()
    {
        Player local = PhotonNetwork.LocalPlayer;
        if (local != null && local.CustomProperties != null && local.CustomProperties.ContainsKey(PlayerKey)
            && local.CustomProperties[PlayerKey] is bool was && was) { Announce(false); }
    }
}

/// <summary>The ball phase's clock: watches the scene, flashes when the thorns start, and once the phase has run out the master (or a solo client) clears it.</summary>
internal sealed class FinalAscentBallDriver : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    private string _scene = "";
    private int _sceneHandle;
    private FinalAscentBallMode.Stage _was;
    private static FinalAscentBallDriver _instance;

    internal static void Ensure()
    {
        if (_instance != null) { return; }
        GameObject go = new GameObject("FA_BallMode");
        // Survives scene loads, so it can see the scene change and clear the phase.
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<FinalAscentBallDriver>();
        _instance._scene = FinalAscentPlace.ActiveSceneName();
        _instance._sceneHandle = SceneManager.GetActiveScene().handle;
    }

    private void Update()
    {
        int handle = SceneManager.GetActiveScene().handle;
        // Both the handle and the name are compared: reloading the same scene name keeps the
        // phase.
        if (handle != _sceneHandle)
        {
            _sceneHandle = handle;
            string now = FinalAscentPlace.ActiveSceneName();
            if (now != _scene)
            {
                _scene = now;
                FinalAscentBallMode.Clear("Szenenwechsel");
                // A new scene lifts the run-end mark, so whole-run mode can roll again.
                FinalAscentBallMode.Ended = false;
                FinalAscentBallMode.Unsettle(); // the lands count from the new start
            }
        }
        if (FinalAscentBallMode.Whole) { FinalAscentBallLook.Prepare(); }
        FinalAscentBallLook.Tick();
        FinalAscentBallMode.Stage stage = FinalAscentBallMode.Current;
        if (stage != _was)
        {
            if (stage == FinalAscentBallMode.Stage.Thorns) { FinalAscentBallLook.Flash(); }
            if (_was == FinalAscentBallMode.Stage.Balls && stage == FinalAscentBallMode.Stage.None) { Plugin.Log.LogInfo(Tag + " Cactus mode: the ball phase has expired."); }
            _was = stage;
        }
        if (stage == FinalAscentBallMode.Stage.None && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
        {
            // Stage None with a start already reached means the phase has run out, so it is
            // cleared; a start still ahead is left alone.
            if (FinalAscentBallMode.Read(out double start, out _) && FinalAscentWeatherCycle.Reached(FinalAscentBallMode.Now, start)) { FinalAscentBallMode.Clear("abgelaufen"); }
        }
    }

}
