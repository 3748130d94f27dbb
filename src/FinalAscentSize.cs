using System;
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// The size state: a timed mini or mega size rolled by the host, and an
// optional permanent size, both shared with the room through its custom
// properties.
internal static class FinalAscentSize
{
    const string Tag = "[FinalAscent]";

    internal enum Mode { None, Mini, Mega, Ball }

    // The permanent size, published under this key.
    internal const string SpecialKey = "APOSB";

    internal static bool VoiceAsIs;

    static Mode _special;
    internal static Mode SpecialChosen
    {
        get => _special;
        set
        {
            // An unchanged value skips the save and the log.
            if (_special == value) return;
            _special = value;
            FinalAscentSetupMemory.Save();
            // Clearing the permanent size makes sure at least one pick stays.
            if (value == Mode.None) FinalAscentApoPicks.EnsureOne();
            Plugin.Log.LogInfo($"{Tag} Permanent mode chosen: {value}.");
        }
    }

    // Restores the saved choice.
    internal static void RestoreSpecial(int raw) => _special = raw >= 1 && raw <= 3
        ? (Mode)raw : Mode.None;

    // The permanent size only counts under Apocalypse; in a room the room's
    // value wins over the local choice.
    static Mode SpecialAny => !FinalAscentApocalypse.Active ? Mode.None
        : PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
          && PhotonNetwork.CurrentRoom.CustomProperties != null
          && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(SpecialKey, out object naming)
          && naming is int raw
            ? raw is >= 1 and <= 3 ? (Mode)raw : Mode.None
            : _special;

    // mini/mega only; Ball is reported by `BallRun`.
    internal static Mode Special
    {
        get { Mode any = SpecialAny; return any == Mode.Ball ? Mode.None : any; }
    }

    // True when the permanent size is the Ball.
    internal static bool BallRun => SpecialAny == Mode.Ball;

    internal static string SpecialTag => BallRun ? "ball"
        : Special == Mode.Mini ? "mini" : Special == Mode.Mega ? "mega" : "";

    // Publishes the permanent size to the room.
    internal static void PublishSpecial()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            // Numeric, not a boxed enum.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                { [SpecialKey] = (int)_special });
    }

    internal const string RoomKey = "APOSZ";
    internal const string EndKey = "APOSZE";
    // The scene the size was set in; a size from another scene does not count.
    internal const string SceneKey = "APOSZN";

    internal static string Scene = "";

    // How long a rolled size lasts, in seconds.
    internal const float LastsLeast = 90f;
    internal const float LastsMost = 150f;

    // The body scale the current size asks for.
    internal static float Wants(Character who)
    {
        // Bots, zombies and the scoutmaster always keep scale 1.
        if (!Eligible(who) || !FinalAscentApocalypse.Active && !FinalAscentWeatherApi.RunOpen) return 1f;
        switch (Wanted)
        {
            case Mode.Mega: return 3f;
            case Mode.Mini: return 0.3f;
            default: return 1f;
        }
    }

    static Mode _local;
    static double _localEnd;

    // Whoever hosts (or played alone) keeps this record; everyone else just
    // reads it back out of their own copy of the room.
    internal static Mode Wanted
    {
        get
        {
            // A Ball permanent size blocks any timed size.
            if (BallRun) return Mode.None;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null)
            {
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                // Only 1 and 2 (mini, mega) count; a missing key, a non-int value or 0 means no
                // size.
                if (!props.TryGetValue(RoomKey, out object naming) || !(naming is int raw) || raw != 1 && raw != 2)
                    return Mode.None;
                // A size set in another scene is left behind.
                if (props.TryGetValue(SceneKey, out object named) && !(named is string scene && scene == Scene))
                    return Mode.None;
                return (Mode)raw;
            }
            return _local;
        }
    }
    internal static double End
    {
        get
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null)
                return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(EndKey, out object naming)
                    && naming is double until ? until : 0d;
            return _localEnd;
        }
    }

    // The room's clock in a room, the local one outside.
    internal static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

    internal static bool MiniOn => (FinalAscentApocalypse.Active || FinalAscentWeatherApi.RunOpen) && Wanted == Mode.Mini;
    internal static bool MegaOn => (FinalAscentApocalypse.Active || FinalAscentWeatherApi.RunOpen) && Wanted == Mode.Mega;
    internal static bool Mini(Character who) => MiniOn && Eligible(who);
    internal static bool Mega(Character who) => MegaOn && Eligible(who);

    internal static bool Eligible(Character who) =>
        who != null && who.data != null && who.refs != null
        && !who.isBot && !who.isZombie && !who.isScoutmaster;

    // Sets the size locally and, in a room, for everyone.
    internal static void Set(Mode mode, float seconds)
    {
        // Size never switches to Ball.
        if (mode == Mode.Ball) mode = Mode.None;
        // Zero seconds or less means no end, stored as 0.
        double end = seconds > 0f ? Now + seconds : 0;
        _local = mode;
        _localEnd = end;
        // The local copy is set as well, so the size holds when playing alone or after leaving the
        // room.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            {
                { RoomKey, (int)mode },
                { EndKey, end },
                { SceneKey, Scene },
                { "APOWO", mode != Mode.None ? FinalAscentWeatherApi.PhaseOwner("shroomrain") : "" }
            });
        Plugin.Log.LogInfo(mode == Mode.None ? $"{Tag} Size: back to normal." :
            $"{Tag} Size: {mode}"
            + (seconds > 0f ? $" for {seconds:0} s." : " until further notice.")
            + (mode == Mode.Mega ? " - three times as large." : ""));
    }

    // The finale's outcome rolls a timed size; only the host (or a solo
    // player) decides. A permanent size or a running Cactus mode keeps the
    // size as it is.
    // Set when the pending bang's Mini/Mega is to be skipped (a campfire pause ended it); used up by After.
    static bool _spareBang;

    /// <summary>The next bang leaves the size as it is.</summary>
    internal static void SpareNextBang() => _spareBang = true;

    internal static void After(FinalAscentShroomFinale.Aftermath what)
    {
        if (_spareBang)
        {
            _spareBang = false;
            Plugin.Log.LogInfo($"{Tag} Bang rolls {what} - spared, the size stays.");
            return;
        }
        if (!(FinalAscentApocalypse.Active || FinalAscentWeatherApi.RunOpen)
            || PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        Mode asked = what == FinalAscentShroomFinale.Aftermath.Mega ? Mode.Mega
            : what == FinalAscentShroomFinale.Aftermath.Mini ? Mode.Mini : Mode.None;
        if (asked == Mode.None) return;
        if (Special != Mode.None || BallRun)
        {
            Plugin.Log.LogInfo($"{Tag} Bang rolls {asked} - permanent mode {SpecialAny} keeps the size.");
            return;
        }
        if (FinalAscentBallMode.Current != FinalAscentBallMode.Off)
        {
            Plugin.Log.LogInfo($"{Tag} Bang rolls {asked} - Cactus mode is running, size stays.");
            return;
        }
        // Rounded to whole seconds: between 90 and 150 s.
        float duration = Mathf.Round(UnityEngine.Random.Range(LastsLeast, LastsMost));
        Plugin.Log.LogInfo($"{Tag} Bang rolls {asked} - duration rolled: {duration:0} s "
                           + $"(between {LastsLeast:0} and {LastsMost:0} s).");
        Set(asked, duration);
    }
}
