using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

// Extreme weather. An extreme weather uses its base key with the "x." prefix. After a weather
// ends, a chance roll may queue the next weather as extreme.
internal static class FinalAscentFierce
{
    /// <summary>
    /// Prefix on every log line of this feature.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    internal const string Prefix = "x.";
    internal const string ModKey = "extreme";
    internal const string RunKey = "APOEW";
    internal const string PendingKey = "APOEP";
    internal const string MemoKey = "APOEC";
    internal const string WarnKey = "APOEN";
    internal const string RoomPrefix = "APXE";
    internal const float RollDelay = 3f;
    internal const float RollGap = 60f;
    internal const float AfterExtreme = 120f;
    internal const float HoldSeconds = 10f;

    private const float WarnLate = 5f;

    // Timing of the warning banner and its thunder crack.
    private const float WarnCrackDelay = 2f;
    private const float WarnCrackLoud = 0.6f;
    private const float WarnShow = 7.5f;
    private const float WarnHold = 3f;
    private const float WarnHoldAt = 1.5f;

    // Whether the last weather that ended was extreme.
    private static bool _lastWas;

    internal static bool IsX(string key)
    {
        return key != null && key.StartsWith(Prefix, StringComparison.Ordinal);
    }

    internal static string Of(string key)
    {
        // Null and empty give "". A key that is already x is returned unchanged. "rain" gives
        // "x.rain".
        return !string.IsNullOrEmpty(key) && !IsX(key) ? Prefix + key : key ?? "";
    }

    internal static string Base(string key)
    {
        // Null gives "". A key without the prefix is returned as it is.
        return IsX(key) ? key.Substring(Prefix.Length) : key ?? "";
    }

    internal static ApoLevel LevelOf(string key)
    {
        var level = FinalAscentWeatherApi.Shown(Base(key));
        // Anything below Extreme reads Normal.
        return level >= ApoLevel.Extreme ? level : ApoLevel.Normal;
    }

    internal static float Pick(string key, float normal, float hard, float brutal, float nightmare)
    {
        return Pick(LevelOf(key), normal, hard, brutal, nightmare);
    }

    internal static float Pick(ApoLevel level, float normal, float hard, float brutal, float nightmare)
    {
        // A key whose level reads Normal (see LevelOf) takes the normal value.
        switch (level)
        {
            case ApoLevel.Extreme:
                return hard;
            case ApoLevel.Impossible:
                return brutal;
            case ApoLevel.Nightmare:
                return nightmare;
            default:
                return normal;
        }
    }

    internal static bool NightmareOf(string key)
    {
        return LevelOf(key) == ApoLevel.Nightmare;
    }

    internal static bool AtLeastOf(string key, ApoLevel level)
    {
        return LevelOf(key) >= level;
    }

    internal static bool Has(string key)
    {
        // Icefog has an extreme only with other players in the room. Solo it reads as having none.
        return Versioned(key) && (Base(key) != "icefog" || !Alone());
    }

    internal static bool Versioned(string key)
    {
        return !string.IsNullOrEmpty(key) && Versions.ContainsKey(Base(key));
    }

    private static bool Alone()
    {
        // Outside a room, or alone in one, counts as alone.
        return !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1;
    }

    internal static float Span(string key, float span)
    {
        // A non-positive span, or a key with no extreme version, passes through unchanged.
        if (span <= 0f || !Versions.TryGetValue(Base(key ?? ""), out var mul))
        {
            return span;
        }
        if (Base(key) == "sand")
        {
            // Sand ignores the given span and takes the haboob's own span.
            return FinalAscentHaboob.SpanNow();
        }

        // At nightmare the moon keeps its normal duration.
        if (Base(key) == "moon" && NightmareOf(key))
        {
            mul = 1f;
        }

        // The floor applies after the multiplier. For example, a storm span of 20 s gives 20 × 2 =
        // 40, which is raised to the 60 s floor. A rain span of 100 s gives 300.
        return Mathf.Max(span * mul, Least.TryGetValue(Base(key), out var floor) ? floor : 0f);
    }

    internal static string Title(string key)
    {
        if (!IsX(key))
        {
            return FinalAscentText.Get("weather." + key);
        }
        // An authored extreme title wins over the composed one.
        var loud = "weather." + key;
        var own = FinalAscentText.Get(loud);
        // Get returns its key when no text exists, so a result different from the key means an
        // authored title.
        if (own != loud)
        {
            return own;
        }

        var body = FinalAscentText.Get("weather." + Base(key));
        try
        {
            // The composed title drops the base title into the "weather.extreme" format. A format
            // that does not fit falls back to the plain base title.
            return string.Format(FinalAscentText.Get("weather.extreme"), body);
        }
        catch (FormatException)
        {
            return body;
        }
    }

    internal static Color InkOf(string key, Color normal)
    {
        // An x banner wears its own ink: every extreme is red, no exceptions.
        return IsX(key) ? Ink : normal;
    }

    // The key a roll is tallied under: a base key is tallied under its x-key when its
    // fall counts as extreme.
    internal static string Tallied(string key)
    {
        if (string.IsNullOrEmpty(key) || IsX(key))
        {
            return key ?? "";
        }
        // For example, "rain" is tallied as "x.rain" while its fall counts as extreme.
        return TalliesX(key) ? Prefix + key : key;
    }

    // Whether this key's fall counts as extreme.
    internal static bool TalliesX(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        if (IsX(key))
        {
            return true;
        }
        // The applied weather answers with its own extremity; cactusrain also counts while
        // High Noon owns the balls.
        if (key == FinalAscentWeather.Applied)
        {
            // The applied weather's own flag decides, even when the tally says otherwise.
            return FinalAscentWeather.AppliedExtreme;
        }
        return FinalAscentWeatherTally.LeftExtreme(key) || key == "cactusrain" && FinalAscentHighNoon.OwnsBalls;
    }

    // The chance that a roll queues an extreme weather, by level: 1, 2, 3 and 5 percent.
    internal static float Chance(ApoLevel level)
    {
        switch (level)
        {
            case ApoLevel.Normal:
                return 0.01f;
            case ApoLevel.Extreme:
                return 0.02f;
            case ApoLevel.Impossible:
                return 0.03f;
            case ApoLevel.Nightmare:
                return 0.05f;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Only the master client inside a room writes room properties.
    /// </summary>
    private static bool Writer => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient;

    internal static bool Pending => _pending.Length > 0;

    internal static bool LastWasExtreme => _lastWas;

    /// <summary>
    /// Every end records whether it was extreme. Only an extreme end restarts the AfterExtreme
    /// wait.
    /// </summary>
    internal static void Ended(double now, bool wasExtreme)
    {
        _lastWas = wasExtreme;
        if (wasExtreme)
        {
            _lastEnd = now;
        }
        // The roll follows after a short delay; perma weather schedules none.
        _rollAt = FinalAscentPerma.Active ? double.NaN : now + RollDelay;
        WriteMemo();
    }

    internal static void NoteLast(bool wasExtreme)
    {
        _lastWas = wasExtreme;
        WriteMemo();
    }

    internal static void RollIfDue(double now)
    {
        FinalAscentThunderSound.Warm();
        if (double.IsNaN(_rollAt) || !FinalAscentWeatherCycle.Reached(now, _rollAt))
        {
            return;
        }

        // The schedule is cleared before any check, so each end gets at most one roll attempt,
        // even when the roll is skipped.
        _rollAt = double.NaN;
        if (_pending.Length > 0 || FinalAscentPerma.Active)
        {
            return;
        }

        // _lastEnd moves only when an extreme weather ends (see Ended), so this gap counts from
        // the last extreme, not from any end.
        if (FinalAscentWeatherCycle.Gap(_lastEnd, now) < AfterExtreme)
        {
            Plugin.Detail($"{Tag} Extreme weather roll skipped: an extreme weather ended less than {AfterExtreme:0} s ago.");
            return;
        }

        if (FinalAscentWeatherCycle.Gap(_lastRoll, now) < RollGap)
        {
            Plugin.Detail($"{Tag} Extreme weather roll skipped: the last roll was less than {RollGap:0} s ago.");
            return;
        }

        var level = FinalAscentApoLevel.Base;
        var chance = Chance(level);
        // The roll time is stamped before the draw, so RollGap also spaces out misses.
        _lastRoll = now;
        // A level outside the table has chance 0 and never hits. At Normal, 0.01 gives about one
        // hit per hundred rolls.
        var hit = chance > 0f && UnityEngine.Random.value < chance;
        Plugin.Log.LogInfo($"{Tag} Extreme weather roll: {(hit ? "hit" : "miss")} (chance {chance * 100f:0.#} %, level {level}).");
        WriteMemo();
        if (hit)
        {
            Queue("roll", now);
        }
    }

    internal static void Queue(string source, double now)
    {
        var wasEmpty = _pending.Length == 0;
        // The stored form is "source|time", for example "roll|123.5". Any non-empty value means a
        // queued extreme.
        _pending = source + "|" + now.ToString("0.###", CultureInfo.InvariantCulture);
        // Only the master client in a room publishes. Elsewhere the queue stays local.
        if (Writer)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { PendingKey, _pending } });
        }
        // Only the queue that finds the key unset shows the banner: a refresh of _pending
        // must not warn twice. A replay of the stored memory (Adopt) bypasses this path.
        if (wasEmpty)
        {
            Warn(source, now);
        }

        Plugin.Log.LogInfo($"{Tag} Extreme weather queued ({source}): the next weather is extreme.");
    }

    // The queued choice resolves at the NEXT weather beginning, whichever key begins it.
    internal static bool Take()
    {
        // Empty means nothing is queued. Take then changes nothing.
        if (_pending.Length == 0)
        {
            return false;
        }

        _pending = "";
        if (Writer)
        {
            // A null value removes the room property, so other clients stop seeing the queue.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { PendingKey, null } });
        }

        return true;
    }

    // Whether an extreme weather is pending, locally or in the room.
    internal static bool Expected()
    {
        // A local queue is trusted only offline or on the master. Other clients go by the room
        // property.
        if (_pending.Length > 0 && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
        {
            return true;
        }

        var props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
        if (props == null)
        {
            return false;
        }

        if (props.TryGetValue(PendingKey, out var p) && p is string pending && pending.Length > 0)
        {
            return true;
        }

        // A warning queued from the menu still counts for 18 s.
        if (props.TryGetValue(WarnKey, out var w) && w is string warn
            && warn.StartsWith("menu|", StringComparison.Ordinal)
            && double.TryParse(warn.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out var at))
        {
            return FinalAscentWeatherCycle.Elapsed(at) < 18.0;
        }

        return false;
    }

    // The extreme form of a weather's warning line: its authored key when the key has one and
    // an extreme is expected for this weather (a solitary icefog has none). Empty lines pass through.
    internal static string WarnText(string key, string normal)
    {
        if (string.IsNullOrEmpty(normal) || !Has(key))
        {
            return normal;
        }

        var expected = FinalAscentPerma.Active ? FinalAscentPerma.Extreme && FinalAscentPerma.Is(Base(key)) : Expected();
        if (!expected)
        {
            return normal;
        }

        // This returns the key, not its text, and only when text exists for it. Otherwise the
        // normal line stands.
        var authored = "warn.x." + Base(key);
        return FinalAscentText.Get(authored) != authored ? authored : normal;
    }

    internal static bool Offered()
    {
        // Offering requires that a weather has ended, nothing is queued, perma mode is off and the
        // post-extreme wait has passed.
        return FinalAscentWeatherCycle.HadEnd
            && _pending.Length == 0
            && !FinalAscentPerma.Active
            && FinalAscentWeatherCycle.Elapsed(_lastEnd) >= AfterExtreme;
    }

    internal static void Force()
    {
        if (FinalAscentPerma.Active)
        {
            Plugin.Log.LogInfo($"{Tag} Tool: no extreme weather in perma weather mode.");
            return;
        }

        // The tool queues like a roll hit but skips the chance and both gaps.
        Queue("tool", FinalAscentWeatherCycle.Now());
    }

    private static double _rollAt = double.NaN;
    private static double _lastRoll = double.MinValue;
    private static double _lastEnd = double.MinValue;
    private static string _pending = "";
    private static string _memoSent = "";

    private static void WriteMemo()
    {
        if (!Writer)
        {
            return;
        }

        var culture = CultureInfo.InvariantCulture;
        // The memo is "lastRoll|lastEnd|lastWas". An empty field means never. "R" round-trips the
        // doubles, so Adopt reads back the same values.
        var value = (_lastRoll > double.MinValue ? _lastRoll.ToString("R", culture) : "") + "|"
            + (_lastEnd > double.MinValue ? _lastEnd.ToString("R", culture) : "") + "|"
            + (_lastWas ? "1" : "0");
        // An unchanged memo is not resent.
        if (value == _memoSent)
        {
            return;
        }

        _memoSent = value;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { MemoKey, value } });
    }

    internal static void Adopt()
    {
        // Adopting cancels any locally scheduled roll. The room's timeline takes over.
        _rollAt = double.NaN;
        var props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
        if (props == null)
        {
            return;
        }

        // The pending queue is restored without Warn, so adopting never shows the banner.
        _pending = props.TryGetValue(PendingKey, out var p) && p is string pending ? pending : "";
        if (!props.TryGetValue(MemoKey, out var m) || !(m is string memo))
        {
            return;
        }

        var parts = memo.Split('|');
        // A malformed memo leaves the previous roll and end times in place.
        if (parts.Length != 3)
        {
            return;
        }

        const NumberStyles style = NumberStyles.Float;
        var culture = CultureInfo.InvariantCulture;
        if (double.TryParse(parts[0], style, culture, out var roll))
        {
            _lastRoll = roll;
        }

        if (double.TryParse(parts[1], style, culture, out var end))
        {
            _lastEnd = end;
        }

        _lastWas = parts[2] == "1";
        // The adopted memo counts as already sent, so the next WriteMemo sends nothing unless a
        // value changes.
        _memoSent = memo;
    }

    internal static void Reset()
    {
        _rollAt = double.NaN;
        _lastRoll = double.MinValue;
        _lastEnd = double.MinValue;
        _lastWas = false;
        _pending = "";
        _memoSent = "";
        _warnSeen = "";
    }

    internal static void Wipe(Hashtable wipe)
    {
        // These null entries delete the keys once the table is sent as room properties.
        wipe[RunKey] = null;
        wipe[PendingKey] = null;
        wipe[MemoKey] = null;
        wipe[WarnKey] = null;
        // Every room key under the prefix goes too.
        foreach (var key in new List<object>(PhotonNetwork.CurrentRoom?.CustomProperties?.Keys ?? Enumerable.Empty<object>()))
        {
            if (key is string s && s.StartsWith(RoomPrefix, StringComparison.Ordinal))
            {
                wipe[s] = null;
            }
        }
    }

    internal static void WipeForLoad()
    {
        if (!Writer)
        {
            return;
        }

        var wipe = new Hashtable();
        Wipe(wipe);
        // This one prefixed key is kept out of the wipe, so it survives the load.
        wipe.Remove("APXEQGP");
        PhotonNetwork.CurrentRoom.SetCustomProperties(wipe);
        Plugin.Log.LogInfo($"{Tag} Extreme weather: {wipe.Count} room keys of the discarded timeline dropped.");
    }

    // The warning: the banner in the warning ink, published to the room by the writer.
    internal static void Warn(string source, double now)
    {
        var fresh = source + "|" + now.ToString("0.###", CultureInfo.InvariantCulture);
        // The warning is marked as seen before it is published, so Watch does not show it a second
        // time when the property comes back.
        _warnSeen = fresh;
        Show();
        if (Writer)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { WarnKey, fresh } });
        }
    }

    // Every client catches the warning from the synced property. Warnings older than 5 s are
    // ignored, so a client that just adopted a stored queue stays quiet.
    internal static void Watch()
    {
        FinalAscentThunderSound.Warm();
        var props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
        if (props == null || !props.TryGetValue(WarnKey, out var w) || !(w is string warn) || warn.Length == 0
            || warn == _warnSeen)
        {
            return;
        }

        _warnSeen = warn;
        var bar = warn.IndexOf('|');
        // A bar at index 0, or no bar at all, is rejected. The absolute value also rejects stamps
        // more than 5 s ahead.
        if (bar <= 0 || !double.TryParse(warn.Substring(bar + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var at)
            || Math.Abs(FinalAscentWeatherCycle.Elapsed(at)) > 5.0)
        {
            return;
        }

        Show();
    }

    private static void Show()
    {
        // While the encore marquee shows, no second banner and no thunder.
        // The queue itself is unaffected.
        if (FinalAscentWeatherEncore.Showing)
        {
            return;
        }

        var gui = GUIManager.instance;
        FinalAscentBanner.Show(
            FinalAscentText.Get("warn.extreme"),
            WarnInk,
            null,
            gui != null ? gui.lavaRises : null,
            WarnShow,
            true,
            null,
            WarnRamp(),
            // The storm text dress plus a pause of the banner's motion from 1.5 s to 4.5 s.
            banner =>
            {
                FinalAscentStormText.Dress(banner);
                var motion = banner.GetComponent<Animator>();
                if (motion != null)
                {
                    banner.AddComponent<WarnPause>().Motion = motion;
                }
            });
        Sound();
    }

    // A flat warning colour across the whole ramp.
    private static Gradient WarnRamp()
    {
        var ramp = new Gradient();
        ramp.SetKeys(
            new[] { new GradientColorKey(WarnInk, 0f), new GradientColorKey(WarnInk, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        return ramp;
    }

    // Holds the banner's animator still for a while, then releases it. The component dies
    // with the banner.
    private sealed class WarnPause : MonoBehaviour
    {
        internal Animator Motion;
        private float _age;

        private void Update()
        {
            if (Motion == null)
            {
                return;
            }

            // The motion is frozen from 1.5 s to 4.5 s.
            _age += Time.unscaledDeltaTime;
            // Unscaled time keeps the pause the same length when game time is slowed or stopped.
            // 4.5 s is WarnHoldAt plus WarnHold.
            Motion.speed = _age >= WarnHoldAt && _age < 4.5f ? 0f : 1f;
        }
    }

    // The warning thunder, its crack delayed.
    private static void Sound()
    {
        // The thunder crack comes 2 s after the banner, at 0.6 loudness.
        FinalAscentThunderSound.Warning(WarnCrackDelay, WarnCrackLoud);
    }

    // Span multipliers of the extreme weathers, keyed by base key.
    private static readonly Dictionary<string, float> Versions = new()
    {
        { "rain", 3f },
        { "sand", 1f },
        { "snow", 2f },
        { "storm", 2f },
        { "sun", 0.6f },
        { "cactusrain", 1f },
        { "poison", 1.5f },
        { "shroomrain", 1f },
        { "sleepfog", 0.9f },
        { "spores", 3f },
        { "antigrav", 1.5f },
        { "dark", 0.8f },
        { "floorlava", 1f },
        { "foodfrenzy", 1.5f },
        { "hayfever", 1f },
        { "wisps", 1.25f },
        { "avalanche", 1f },
        { "blood", 1.5f },
        { "flood", 1.25f },
        { "icefog", 1.25f },
        { "moon", 1.25f },
        { "petrify", 1.25f },
        { "quake", 1f },
        { "shockfrost", 1f },
        { "thunder", 1f },
        { "tsunami", 1f },
        { "volcano", 1.5f },
        { "watch", 1f }
    };

    // Span floors.
    private static readonly Dictionary<string, float> Least = new() { { "storm", 60f } };

    internal static readonly Color Ink = new(1f, 0.03f, 0.03f, 1f);

    // The ink of the extreme warning banner.
    private static readonly Color WarnInk = new(0.42f, 0.47f, 0.56f, 1f);

    // The last warning already shown or seen.
    private static string _warnSeen = "";
}
