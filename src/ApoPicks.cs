using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

// The custom apocalypse picks for a round: which weathers take part in the
// rolls. The picks sit in the room's properties, so that all players get the
// same rolls; offline they come from the menu.
internal static class FinalAscentApoPicks
{
    const string Tag = "[FinalAscent]";

    internal const string RoomKey = "APOX";             // the rolls not taking part, comma separated

    // Whether a weather takes part in the round's rolls.
    internal static bool Enabled(string key)
    {
        // Cactus rain is dropped from the pool while a ball round runs.
        if (key == "cactusrain" && FinalAscentSize.BallRun) return false;
        // When the room has picks they fully replace the menu's, so a client's own switches have
        // no effect online.
        if (FromRoom(out var packed)) return !Contains(packed, key);
        return !_off.Contains(key);
    }

    // The menu's own stored pick.
    internal static bool Wanted(string key) => !_off.Contains(key);

    // A pick that would empty the pool is refused while no size mode is
    // chosen - at least one weather must take part.
    internal static bool Set(string key, bool on)
    {
        if (on)
        {
            if (_off.Remove(key)) FinalAscentSetupMemory.Save();
            return true;
        }
        // Counts the weathers that would remain on once this key is off; an already-off key is
        // skipped like the others.
        int left = 0;
        foreach (var entry in FinalAscentWeatherBook.All)
            if (entry.Key != key && !_off.Contains(entry.Key)) left++;
        // With a size mode chosen the pool may be emptied, because the size mode replaces the
        // weather rolls.
        if (left == 0 && FinalAscentSize.SpecialChosen == FinalAscentSize.Mode.None)
        {
            Plugin.Log.LogInfo($"[FinalAscent] '{key}' stays on - at least one weather must take part.");
            return false;
        }
        if (_off.Add(key)) FinalAscentSetupMemory.Save();
        return true;
    }

    internal static void AllOn()
    {
        if (_off.Count > 0)
        {
            _off.Clear();
            FinalAscentSetupMemory.Save();
        }
    }

    // The pool needs something in it: if all switches are off, they are all
    // on again.
    internal static void EnsureOne()
    {
        // Returns as soon as one weather is on; only an empty pool gets every switch turned back
        // on.
        foreach (var entry in FinalAscentWeatherBook.All)
            if (!_off.Contains(entry.Key)) return;
        _off.Clear();
        FinalAscentSetupMemory.Save();
        Plugin.Log.LogInfo("[FinalAscent] No weather was on - without a permanent mode all are on again.");
    }

    internal static string Serialize()
    {
        var sb = new StringBuilder();
        foreach (var key in _off)
        {
            // Keys are joined with commas and no spaces; Contains and Restore trim each part, so
            // spaces from other sources still match.
            if (sb.Length > 0) sb.Append(',');
            sb.Append(key);
        }
        return sb.ToString();
    }

    internal static void Restore(string packed)
    {
        _off.Clear();
        if (string.IsNullOrEmpty(packed)) return;
        foreach (var part in packed.Split(','))
        {
            var key = part.Trim();
            // Empty parts from doubled or trailing commas are skipped.
            if (key.Length > 0) _off.Add(key);
        }
    }

    static bool Contains(string packed, string key)
    {
        // A null or empty string means no weather is off.
        if (string.IsNullOrEmpty(packed)) return false;
        foreach (var part in packed.Split(','))
            if (part.Trim() == key) return true;
        return false;
    }

    internal static bool FromRoom(out string packed)
    {
        packed = "";
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
        var props = PhotonNetwork.CurrentRoom.CustomProperties;
        if (props == null) return false;
        if (!props.TryGetValue(RoomKey, out var value) || value is not string s) return false;
        packed = s;
        return true;
    }

    internal static void Publish()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        string packed = Serialize();
        // a ball round publishes cactus rain as off, so late joiners read the
        // same picks
        if (FinalAscentSize.SpecialChosen == FinalAscentSize.Mode.Ball
            && !_off.Contains("cactusrain"))
        {
            packed = packed.Length > 0 ? packed + ",cactusrain" : "cactusrain";
        }
        var room = PhotonNetwork.CurrentRoom;
        var props = new Hashtable();
        props.Add(RoomKey, packed);
        room.SetCustomProperties(props);
    }

    static readonly HashSet<string> _off = new();
}

// The permanent weather for the round, chosen before climbing starts and
// published like the picks, so that all in a networked lobby have the same
// round. Offline it comes from the menu.
internal static class FinalAscentPerma
{
    const string Tag = "[FinalAscent]";

    internal const string RoomKey = "APOP";             // the permanent weather (a key, or empty)

    internal const float ShroomRestart = 10f;

    static string _chosen = "";

    // The permanent weather chosen in the menu; unknown keys fall back to off.
    internal static string Chosen
    {
        get => _chosen;
        set
        {
            var v = value ?? "";
            // Unknown keys are stored as empty, so Chosen is always empty or a key the weather
            // book knows.
            if (v.Length > 0 && FinalAscentWeatherBook.Of(v) == null) v = "";
            if (v == _chosen) return;
            _chosen = v;
            FinalAscentSetupMemory.Save();
            Plugin.Log.LogInfo($"[FinalAscent] Perma weather chosen: '{(v.Length > 0 ? v : "off")}'.");
        }
    }

    // Restores a saved pick; unknown keys are cleared.
    internal static void Restore(string key) =>
        _chosen = key != null && FinalAscentWeatherBook.Of(key) != null ? key : "";

    /// <summary>The weather of a running round: the room's choice wins, so late joiners land in it as well.</summary>
    internal static string Key
    {
        get
        {
            if (!FinalAscentApocalypse.Active) return "";
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props != null && props.TryGetValue(RoomKey, out var value) && value is string s)
                    return FinalAscentWeatherBook.Of(s) != null && WeatherAllowed(s) ? s : "";
            }
            return WeatherAllowed(_chosen) ? _chosen : "";
        }
    }

    // Cactus rain is no permanent weather while a ball round runs.
    static bool WeatherAllowed(string key) =>
        key != "cactusrain" || !FinalAscentSize.BallRun;

    internal static bool Active => Key.Length > 0;

    internal static bool Is(string key) =>
        !string.IsNullOrEmpty(key) && Key == key && !FinalAscentWeatherApi.Owns(key);

    // The weathers that loop.
    internal static bool Looped(string key) =>
        key == "spores" || key == "poison" || key == "antigrav"
        || key == "petrify" || key == "shroomrain" || key == "volcano"
        || key == "cactusrain" || key == "foodfrenzy" || key == "floorlava";

    /// <summary>The permanent weather's clock: 1 for night, -1 for day, 0 otherwise.</summary>
    internal static int Clock
    {
        get
        {
            var entry = FinalAscentWeatherBook.Of(Key);
            // An empty or unknown key gives 0, the same as a weather with neither rule.
            if (entry == null) return 0;
            if (entry.Clock == ClockRule.Night) return 1;
            return entry.Clock == ClockRule.Day ? -1 : 0;
        }
    }

    internal static void Publish()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            var room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomKey, _chosen);
            room.SetCustomProperties(props);
        }
    }
}

// The chaos mode: a round choice, published like the picks.
internal static class FinalAscentChaos
{
    internal const string RoomKey = "APOCH";

    static bool _chosen;

    // Forces the chaos mode on while set.
    internal static bool Rolling;

    internal static bool Chosen
    {
        get => _chosen;
        set
        {
            if (value == _chosen) return;
            _chosen = value;
            FinalAscentSetupMemory.Save();
            Plugin.Log.LogInfo($"[FinalAscent] Chaos {(value ? "on" : "off")}.");
        }
    }

    internal static void Restore(bool on) => _chosen = on;

    internal static bool Active
    {
        get
        {
            // Rolling wins even when the apocalypse is inactive.
            if (Rolling) return true;
            if (!FinalAscentApocalypse.Active) return false;
            // A Nightmare round always runs the chaos mode.
            if (FinalAscentApoLevel.NightmareRun) return true;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                if (props != null && props.TryGetValue(RoomKey, out var value) && value is bool b) return b;
            }
            return _chosen;
        }
    }

    internal static void Publish()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            var room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomKey, _chosen);
            room.SetCustomProperties(props);
        }
    }
}

/// <summary>The round's special modes as the menu sets them - each setter keeps
/// the others consistent.</summary>
internal static class FinalAscentSpecialModes
{
    internal static bool Manual => FinalAscentApoLevel.ManualWanted;
    internal static FinalAscentSize.Mode Size => FinalAscentSize.SpecialChosen;
    internal static string Perma => FinalAscentPerma.Chosen;
    internal static bool Chaos => FinalAscentChaos.Chosen;

    /// <summary>Manual mode turns the permanent weather and chaos off.</summary>
    internal static void SetManual(bool on)
    {
        // Perma and chaos are cleared before manual is set, so manual mode never coexists with
        // either.
        if (on) { FinalAscentPerma.Chosen = ""; FinalAscentChaos.Chosen = false; }
        FinalAscentApoLevel.ManualWanted = on;
        Settle();
    }

    /// <summary>A ball round clears a permanent cactus rain.</summary>
    internal static void SetSize(FinalAscentSize.Mode mode)
    {
        // A ball round and a permanent cactus rain exclude each other, whichever is set last wins.
        if (mode == FinalAscentSize.Mode.Ball && FinalAscentPerma.Chosen == "cactusrain")
            FinalAscentPerma.Chosen = "";
        FinalAscentSize.SpecialChosen = mode;
        Settle();
    }

    /// <summary>A permanent weather turns manual mode and chaos off; a
    /// permanent cactus rain ends a ball round.</summary>
    internal static void SetPerma(string key)
    {
        key = key ?? "";
        if (key.Length > 0)
        {
            FinalAscentApoLevel.ManualWanted = false;
            FinalAscentChaos.Chosen = false;
        }
        if (key == "cactusrain" && FinalAscentSize.SpecialChosen == FinalAscentSize.Mode.Ball)
            FinalAscentSize.SpecialChosen = FinalAscentSize.Mode.None;
        FinalAscentPerma.Chosen = key;
        Settle();
    }

    internal static void SetChaos(bool on)
    {
        if (on)
        {
            FinalAscentApoLevel.ManualWanted = false;
            FinalAscentPerma.Chosen = "";
        }
        FinalAscentChaos.Chosen = on;
        Settle();
    }

    /// <summary>A size mode replaces the weather picks entirely - only
    /// without one must the rolls keep a minimum of one weather.</summary>
    static void Settle()
    {
        // With no size mode the pool must hold at least one weather, so an empty pool is refilled.
        if (Size == FinalAscentSize.Mode.None) FinalAscentApoPicks.EnsureOne();
    }

    /// <summary>Whether the menu's setup differs from the default.</summary>
    internal static bool ChosenModified
    {
        get
        {
            if (Manual || Size != FinalAscentSize.Mode.None || Perma.Length > 0 || Chaos
                || FinalAscentApoLevel.Chosen < ApoLevel.Normal) return true;
            foreach (var entry in FinalAscentWeatherBook.All)
                if (!FinalAscentApoPicks.Wanted(entry.Key)) return true;
            return false;
        }
    }

    /// <summary>Whether the running round differs from the default.</summary>
    internal static bool ActiveModified
    {
        get
        {
            // Reads the round's live values, from the room where online, unlike ChosenModified,
            // which reads the menu.
            if (FinalAscentApoLevel.Manual || FinalAscentSize.Special != FinalAscentSize.Mode.None
                || FinalAscentSize.BallRun || FinalAscentPerma.Active || FinalAscentChaos.Active
                || FinalAscentApoLevel.Base < ApoLevel.Normal) return true;
            foreach (var entry in FinalAscentWeatherBook.All)
                if (!FinalAscentApoPicks.Enabled(entry.Key)) return true;
            return false;
        }
    }

    /// <summary>Reset: the modes off, every weather back on, the level back to Normal.</summary>
    internal static void Reset()
    {
        FinalAscentApoLevel.ManualWanted = false;
        FinalAscentPerma.Chosen = "";
        FinalAscentChaos.Chosen = false;
        FinalAscentSize.SpecialChosen = FinalAscentSize.Mode.None;
        FinalAscentApoPicks.AllOn();
        FinalAscentApoLevel.Chosen = ApoLevel.Normal;
        Plugin.Log.LogInfo("[FinalAscent] Apocalypse settings reset to default.");
    }

    /// <summary>
    /// Saved setups that combine modes are brought back in line when the
    /// picker comes up.
    /// </summary>
    internal static void Normalize()
    {
        if (Size == FinalAscentSize.Mode.Ball && Perma == "cactusrain") FinalAscentPerma.Chosen = "";
        // SetManual(true) clears perma and chaos; otherwise perma wins over chaos. Both paths end
        // in Settle.
        if (Manual && (Perma.Length > 0 || Chaos))
            SetManual(true);
        else if (Perma.Length > 0 && Chaos)
            SetPerma(Perma);
        else
            Settle();
    }
}
