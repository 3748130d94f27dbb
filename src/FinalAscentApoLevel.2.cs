/*
 * Holds the round's apocalypse level, the manual toggle and its autopilot. Each live reader checks
 * the current Photon room's custom properties first and falls back to the menu's own fields when
 * offline or when the key is missing, so every player in a lobby reads the host's published
 * values. Levels pass through a chain: Base (room value or menu pick, Off while the apocalypse is
 * inactive), then Shown (ghost vote shift applied), then Level (Nightmare treated as Impossible).
 * Publish sends level, manual and a reset autopilot together at round start; Switch and SetAuto
 * send only their own keys mid-run.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

// The custom apocalypse level: Off, Relaxed, Normal, Extreme, Impossible and
// Nightmare. In online lobbies it is published as a room property that every
// player reads the same. Offline the menu's own choice is used.
internal static class FinalAscentApoLevel
{
    const string Tag = "[FinalAscent]";

    internal const string RoomKey = "APOL";                             // the level

    // The manual toggle.
    internal const string ManualKey = "APOM";

    static bool _manual;

    internal const string AutoKey = "APOMA";

    static bool _auto;

    /// <summary>
    /// The menu's pick only; it is saved on each real change and ignores the room, unlike Manual
    /// below.
    /// </summary>
    internal static bool ManualWanted
    {
        get => _manual;
        set
        {
            if (_manual == value) return;
            _manual = value;
            FinalAscentSetupMemory.Save();
            Plugin.Log.LogInfo($"[FinalAscent] Manual mode {(value ? "ON" : "OFF")} chosen.");
        }
    }

    internal static bool AutoManual
    {
        get
        {
            // A room value wins even when it is false, so a host's off overrides a local on.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { } am
                && am.CustomProperties != null && am.CustomProperties.TryGetValue(AutoKey, out var av) && av is bool ab)
                return ab;
            return _auto;
        }
    }

    // The autopilot's rest phase, in seconds.
    internal const string AutoRestKey = "APOMR";
    internal const float AutoRestLeast = 5f;              // no less than five seconds of rest
    internal const float AutoRestMost = 300f;             // no more than five minutes
    const float AutoRestDefault = 60f;
    static float _autoRest = AutoRestDefault;

    internal static float AutoRest
    {
        get
        {
            // The room value is clamped again here, since it comes from another client; the local
            // field is already clamped by SetAuto.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { } v
                && v.CustomProperties != null && v.CustomProperties.TryGetValue(AutoRestKey, out var vv) && vv is float vr)
                return Mathf.Clamp(vr, AutoRestLeast, AutoRestMost);
            return _autoRest;
        }
    }

    // Changes the autopilot and its rest phase mid-run.
    internal static void SetAuto(bool on, float rest)
    {
        bool wasOn = _auto;
        float wasRest = _autoRest;
        _auto = on;
        // Out-of-range rests are pulled into range: 2 becomes 5 and 600 becomes 300.
        _autoRest = Mathf.Clamp(rest, AutoRestLeast, AutoRestMost);
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { } ar)
        {
            var aro = new Hashtable();
            aro.Add(AutoKey, _auto);
            aro.Add(AutoRestKey, _autoRest);
            ar.SetCustomProperties(aro);
        }
        // Logs only on an actual change; the float compare is approximate so a rounding difference
        // does not log.
        if (wasOn != _auto || !Mathf.Approximately(wasRest, _autoRest))
            Plugin.Log.LogInfo($"{Tag} Manual mode: autopilot {(_auto ? "ON" : "OFF")}, rest phase {_autoRest:0} s.");
    }

    internal static void RestoreManual(bool on) => _manual = on;

    internal static bool Manual
    {
        get
        {
            // Outside an active apocalypse manual mode reads off whatever was picked or published.
            if (!FinalAscentApocalypse.Active) return false;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { } m
                && m.CustomProperties != null && m.CustomProperties.TryGetValue(ManualKey, out var mv) && mv is bool mb)
                return mb;
            return _manual;
        }
    }

    static ApoLevel _chosen = ApoLevel.Normal;

    // What the player picked before the round - normal by default.
    internal static ApoLevel Chosen
    {
        get => _chosen;
        set
        {
            // Every stored choice goes through Clamp, so Off can never be the chosen level.
            var v = Clamp((int)value);
            if (v == _chosen) return;
            _chosen = v;
            FinalAscentSetupMemory.Save();
            Plugin.Log.LogInfo($"{Tag} Apocalypse level chosen: {v}.");
        }
    }

    // Restores the saved level, clamped to the known range.
    internal static void Restore(int raw) => _chosen = Clamp(raw);

    /// <summary>
    /// Raw values below Relaxed become Relaxed and values above Nightmare become Nightmare; Off
    /// only appears through Base when the apocalypse is inactive.
    /// </summary>
    static ApoLevel Clamp(int raw) => (ApoLevel)Mathf.Clamp(raw, (int)ApoLevel.Relaxed, (int)ApoLevel.Nightmare);

    internal static readonly Color OffColor = FinalAscentUiKit.ChalkDim;
    internal static readonly Color RelaxedColor = new(0f, 0.6f, 1f, 1f);
    internal static readonly Color NormalColor = FinalAscentUiKit.Orange;
    internal static readonly Color ExtremeColor = FinalAscentUiKit.Accent;
    internal static readonly Color ImpossibleColor = new(0.72f, 0f, 1f, 1f);
    internal static Color NightmareColor => AscentTitle.NightInk;

    /// <summary>The level as it acts - Nightmare acts as Impossible.</summary>
    internal static ApoLevel Level => Rules(Shown);

    /// <summary>The level with the permanent shift applied - zero keeps the base level.</summary>
    internal static ApoLevel Shown
    {
        get
        {
            var baseLevel = Base;
            int shift = FinalAscentGhostVote.Shift;
            // Off and a zero shift return unchanged, so a shift never brings an inactive round to
            // life.
            if (baseLevel == ApoLevel.Off || shift == 0) return baseLevel;
            // A non-Nightmare base is capped at Impossible, so a positive shift cannot create
            // Nightmare; a Nightmare base may shift down but never past Nightmare, and nothing
            // drops below Relaxed.
            int high = baseLevel == ApoLevel.Nightmare ? (int)ApoLevel.Nightmare : (int)ApoLevel.Impossible;
            return (ApoLevel)Mathf.Clamp((int)baseLevel + shift, (int)ApoLevel.Relaxed, high);
        }
    }

    /// <summary>Any level as the acting rules see it - Nightmare as Impossible.</summary>
    internal static ApoLevel Rules(ApoLevel level) =>
        level == ApoLevel.Nightmare ? ApoLevel.Impossible : level;

    /// <summary>The level before any permanent shift.</summary>
    internal static ApoLevel Base
    {
        get
        {
            if (!FinalAscentApocalypse.Active) return ApoLevel.Off;
            // A published level is clamped the same way as a local one.
            return FromRoom(out int value) ? Clamp(value) : _chosen;
        }
    }

    internal static bool Relaxed => Level == ApoLevel.Relaxed;
    internal static bool Extreme => Level == ApoLevel.Extreme;
    internal static bool Impossible => Level == ApoLevel.Impossible;
    internal static bool Nightmare => Shown == ApoLevel.Nightmare;

    /// <summary>Whether the round was chosen as Nightmare, before any shift.</summary>
    internal static bool NightmareRun => Base == ApoLevel.Nightmare;

    internal static bool AtLeast(ApoLevel level)
    {
        var current = Level;
        // Off fails every check, including AtLeast(Off).
        return current != ApoLevel.Off && current >= level;
    }

    internal static bool FromRoom(out int value)
    {
        value = 0;
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
        var properties = PhotonNetwork.CurrentRoom.CustomProperties;
        if (properties == null) return false;
        // Only a boxed int counts; any other type leaves the caller on the menu's choice.
        if (!properties.TryGetValue(RoomKey, out var level) || level is not int v) return false;
        value = v;
        return true;
    }

    internal static void Publish()
    {
        // The autopilot is reset before the room check, so it goes back to off and the default
        // rest offline as well.
        _auto = false;
        _autoRest = AutoRestDefault;
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        var room = PhotonNetwork.CurrentRoom;
        var props = new Hashtable();
        props.Add(RoomKey, (int)_chosen);
        props.Add(ManualKey, _manual);
        // Off is sent rather than _auto so a stale room value from a previous round is
        // overwritten.
        props.Add(AutoKey, false);
        props.Add(AutoRestKey, _autoRest);
        room.SetCustomProperties(props);
    }

    internal static void Switch(ApoLevel level)
    {
        // The setter clamps and saves; the room then receives the clamped _chosen, not the raw
        // argument.
        Chosen = level;
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            var room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomKey, (int)_chosen);
            room.SetCustomProperties(props);
        }
        Plugin.Log.LogInfo($"{Tag} Apocalypse level switched during the run: {level}.");
    }

    /// <summary>
    /// Off and any value outside the five named levels fall to the dim chalk colour.
    /// </summary>
    internal static Color ColorOf(ApoLevel level) => level switch
    {
        ApoLevel.Relaxed => RelaxedColor,
        ApoLevel.Normal => NormalColor,
        ApoLevel.Extreme => ExtremeColor,
        ApoLevel.Impossible => ImpossibleColor,
        ApoLevel.Nightmare => NightmareColor,
        _ => OffColor,
    };

    /// <summary>The live ink - Nightmare takes the title's current colour.</summary>
    internal static Color InkNow(ApoLevel level) =>
        level == ApoLevel.Nightmare ? AscentTitle.NightNow() : ColorOf(level);

    /// <summary>The legible ink - Normal uses the kit's ink colour.</summary>
    internal static Color InkOf(ApoLevel level) => level == ApoLevel.Normal ? FinalAscentUiKit.Ink : ColorOf(level);

    /// <summary>
    /// Like ColorOf, anything not named falls back to the Off title.
    /// </summary>
    internal static string TitleOf(ApoLevel level) => level switch
    {
        ApoLevel.Relaxed => FinalAscentText.Get("apo.level.relaxed"),
        ApoLevel.Normal => FinalAscentText.Get("apo.level.normal"),
        ApoLevel.Extreme => FinalAscentText.Get("apo.level.extreme"),
        ApoLevel.Impossible => FinalAscentText.Get("apo.level.impossible"),
        ApoLevel.Nightmare => FinalAscentText.Get("apo.level.nightmare"),
        _ => FinalAscentText.Get("apo.level.off"),
    };
}
