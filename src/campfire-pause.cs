/*
 * Marks the rolling weather cycle as paused while players gather at a freshly lit camp fire, and
 * lifts the pause once enough of them walk away. A Harmony patch on Campfire.Light_Rpc sends first
 * lightings to Lit. There the host records the fire's centre and morale radius, publishes them as
 * a room property, and has FinalAscentCampfireCalm end the harmful running weather. Frame must run
 * repeatedly on the host; every 0.25 s it counts living players and ends the pause once the leave
 * share has held for 0.75 s. Other clients learn of the pause only through the room property,
 * which Paused, Covers and FollowHost read. Per-frame caches keep repeated reads to one
 * computation per frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal static class FinalAscentCampfirePause
{
    private const string Tag = "[FinalAscent]";
    internal const string RoomKey = "FAcf";
    /// <summary>
    /// Share of living players who must be outside the radius to end the pause; Needed turns it
    /// into a head count.
    /// </summary>
    internal const float LeaveShare = 0.30f;
    /// <summary>
    /// Seconds between host censuses in Frame.
    /// </summary>
    private const float Checking = 0.25f;
    /// <summary>
    /// Seconds the leave share must hold without a break before End runs; any census under the
    /// share restarts this clock.
    /// </summary>
    private const float Settle = 0.75f;

    /// <summary>
    /// _on is the host's own pause flag, and _at, _radius and _name describe the fire that set it.
    /// _overSince is when the leave share was first met (-1 while unmet), and _due is the next
    /// census time.
    /// </summary>
    private static bool _on = false;
    private static Vector3 _at;
    private static float _radius;
    private static string _name = "";
    private static float _overSince = -1f;
    private static float _due = 0f;
    /// <summary>
    /// Per-frame caches: a stored frame equal to Time.frameCount means the cached value is current,
    /// and -1 forces a recompute.
    /// </summary>
    private static int _pausedFrame = -1;
    private static bool _pausedNow = false;
    private static int _roomFrame = -1;
    private static bool _room = false;
    /// <summary>
    /// Client copy of the fire parsed from the room property, refreshed at most once per frame by
    /// Fire.
    /// </summary>
    private static int _fireFrame = -1;
    private static bool _fireOk = false;
    private static Vector3 _fireAt;
    private static float _fireRadius;

    /// <summary>
    /// Offline play counts as host, so the pause also runs without Photon.
    /// </summary>
    private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    internal static bool Relevant => FinalAscentApocalypse.Active && !FinalAscentApoLevel.Manual
        && !FinalAscentPerma.Active && FinalAscentPlace.InRun();

    /// <summary>
    /// Unlike Paused, this ignores Relevant and the room property: it is true only on the host
    /// while its own pause is on.
    /// </summary>
    internal static bool Holds => _on && Host;

    internal static bool Paused {
        get {
            // The host answers from _on and clients from Room, both only while Relevant. The
            // result is reused for the rest of the frame unless _pausedFrame is reset, as Lit,
            // End, FollowHost and PausedFresh do.
            if (_pausedFrame == Time.frameCount) return _pausedNow;
            _pausedFrame = Time.frameCount;
            _pausedNow = Relevant && (Host ? _on : Room());
            return _pausedNow;
        }
    }

    internal static bool PausedFresh {
        // Drops both frame caches first, so the value reflects changes made earlier in the same
        // frame.
        get { _pausedFrame = -1; _roomFrame = -1; return Paused; }
    }

    /// <summary>
    /// Rounds the share up and never goes below one: 4 living gives ceil(1.2) = 2, and 0 living
    /// gives 1. The 1e-4 keeps a product that lands a hair above a whole number, because 0.30f is
    /// not exact, from costing an extra player, so 10 gives 3.
    /// </summary>
    internal static int Needed(int living) => Math.Max(1, (int)Math.Ceiling(living * LeaveShare - 1e-4));

    internal static void SelfTest(Action<string, bool, string> check)
    {
        // Each label pair is living -> Needed(living), and all seven must match for the check to
        // pass.
        check("campfire pause: 30 % outside ends it (1->1, 2->1, 3->1, 4->2, 7->3, 10->3, 11->4)",
            Needed(1) == 1 && Needed(2) == 1 && Needed(3) == 1 && Needed(4) == 2 && Needed(7) == 3
            && Needed(10) == 3 && Needed(11) == 4, null);
    }

    internal static void Forget()
    {
        // Resets local state without publishing, so a room property set earlier stays; _at and
        // _radius keep their last values.
        _on = false; _name = ""; _overSince = -1f; _due = 0f; _pausedFrame = -1; _roomFrame = -1;
        _fireFrame = -1;
    }

    /// <summary>
    /// A client that is now host resumes the pause only if the room property still parses, and
    /// takes centre and radius from it. A non-host drops its flag, and the leave timer restarts
    /// either way.
    /// </summary>
    internal static void FollowHost(bool host)
    {
        _pausedFrame = -1;
        _overSince = -1f;
        _due = 0f;
        _on = host && Parse(out _at, out _radius);
        if (_on) {
            // The room property carries no fire name, so a resumed pause has none.
            _name = "";
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Campfire pause: new host continues the pause at ({1:0}, {2:0}, {3:0}) r {4:0.0}.",
                Tag, _at.x, _at.y, _at.z, _radius));
        }
    }

    /// <summary>
    /// Ignores fires that are not lit, rest grills, rest parts, names containing Stovetop, and any
    /// lighting while not Relevant. The rest-pause follow runs on every client before the host-only
    /// part.
    /// </summary>
    internal static void Lit(Campfire fire)
    {
        if (fire == null || fire.state != Campfire.FireState.Lit || !Relevant
            || FinalAscentRestGrill.Is(fire) || FinalAscentGrow.IsRestPart(fire.transform)
            || fire.name.IndexOf("Stovetop", StringComparison.Ordinal) >= 0) return;
        FinalAscentRestPause.FollowHost();
        if (!Host) return;
        float radius = fire.moraleBoostRadius;
        // Written as !(radius > 0f), so NaN is rejected along with zero and negatives.
        if (!(radius > 0f)) {
            Plugin.Log.LogInfo(Tag + " Campfire pause: '" + fire.name + "' has no radius - no pause.");
            return;
        }
        // _due = 0 makes the first Frame census run at once.
        _on = true;
        _at = fire.transform.position;
        _radius = radius;
        _name = fire.name;
        _overSince = -1f;
        _due = 0f;
        _pausedFrame = -1;
        // Publishing lets clients' Paused and Covers see the fire; Settle itself acts only on the
        // host or offline.
        Publish();
        FinalAscentCampfireCalm.Settle();
        // This census only feeds the log. If the share is already met, the pause still starts, and
        // Frame ends it about 0.75 s later.
        Census(out int living, out int outside);
        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0} Campfire pause ON at '{1}' (radius {2:0.0}): {3} living, {4} outside, ends at {5} outside (30 %) - the weather cycle holds{6}.",
            Tag, _name, _radius, living, outside, Needed(living),
            (FinalAscentWeatherCycle.Finishing || FinalAscentWeatherApi.Finishing) ? " once the running weather has ended" : ""));
        FinalAscentRestPause.Recheck();
    }

    /// <summary>
    /// Leaving Relevant ends a host pause at once. Example: with 7 living, 3 must be outside; 3
    /// outside at censuses at 0, 0.25, 0.5 and 0.75 s ends the pause at the fourth.
    /// </summary>
    internal static void Frame()
    {
        if (!Relevant) {
            if (_on && Host) End(0, 0, "no rolling weather cycle");
            return;
        }
        FinalAscentRestPause.FollowHost();
        if (!_on || !Host) return;
        float now = Time.time;
        if (now < _due) return;
        _due = now + Checking;
        Census(out int living, out int outside);
        // With nobody living, this test is false, so an empty party counts as having left.
        if (living > 0 && outside < Needed(living)) {
            _overSince = -1f;
            FinalAscentRestPause.Recheck();
            return;
        }
        if (_overSince < 0f) _overSince = now;
        if (now - _overSince < Settle) {
            FinalAscentRestPause.Recheck();
            return;
        }
        End(living, outside, "left the fire");
    }

    /// <summary>
    /// Publishes the cleared state, and resets _pausedFrame so Paused on this client changes within
    /// the same frame.
    /// </summary>
    private static void End(int living, int outside, string why)
    {
        _on = false;
        _overSince = -1f;
        _pausedFrame = -1;
        Publish();
        Plugin.Log.LogInfo(Tag + " Campfire pause OFF (" + why + "): " + outside + " of " + living
            + " living player(s) outside the fire's " + "radius, needed " + Needed(living) + " - the weather cycle goes on.");
        FinalAscentRestPause.Recheck();
    }

    /// <summary>
    /// The boundary counts as covered. On a client, Paused can be true while the room value fails
    /// to parse; then nothing is covered.
    /// </summary>
    internal static bool Covers(Vector3 at)
    {
        if (!Paused || !Fire(out var centre, out var radius)) return false;
        return (at - centre).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// The host reports its own fields and _on, while clients parse the room property at most once
    /// per frame.
    /// </summary>
    private static bool Fire(out Vector3 centre, out float radius)
    {
        if (Host) { centre = _at; radius = _radius; return _on; }
        if (_fireFrame != Time.frameCount) {
            _fireFrame = Time.frameCount;
            _fireOk = Parse(out _fireAt, out _fireRadius);
        }
        centre = _fireAt;
        radius = _fireRadius;
        return _fireOk;
    }

    /// <summary>
    /// Skips dead players, bots, zombies and the scoutmaster. A player counts as outside only when
    /// strictly farther than the radius, compared as squared distances against the host's _at and
    /// _radius.
    /// </summary>
    private static void Census(out int living, out int outside)
    {
        living = 0;
        outside = 0;
        float r2 = _radius * _radius;
        foreach (Character c in Character.AllCharacters) {
            if (c == null || c.data == null || c.data.dead || c.isBot || c.isZombie || c.isScoutmaster) continue;
            living++;
            if ((c.Center - _at).sqrMagnitude > r2) outside++;
        }
    }

    private static void Publish()
    {
        // Nothing is sent offline. The R format writes round-trip floats so Parse restores the
        // same values, and a stopped pause is published as null.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        string v = _on
            ? string.Format(CultureInfo.InvariantCulture, "{0:R}|{1:R}|{2:R}|{3:R}", _at.x, _at.y, _at.z, _radius)
            : null;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomKey, v } });
    }

    /// <summary>
    /// Accepts only exactly four invariant-culture floats with a positive radius; any failure
    /// returns false with zero centre and radius.
    /// </summary>
    private static bool Parse(out Vector3 at, out float radius)
    {
        at = Vector3.zero;
        radius = 0f;
        Hashtable ps = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
        if (ps == null || !ps.TryGetValue(RoomKey, out object raw) || !(raw is string s)) return false;
        string[] parts = s.Split('|');
        if (parts.Length != 4 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
            || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) || !(radius > 0f)) return false;
        at = new Vector3(x, y, z);
        return true;
    }

    /// <summary>
    /// Clients treat any non-empty string under the key as a running pause, without parsing it.
    /// </summary>
    private static bool Room()
    {
        if (_roomFrame == Time.frameCount) return _room;
        _roomFrame = Time.frameCount;
        _room = PhotonNetwork.InRoom
            && PhotonNetwork.CurrentRoom?.CustomProperties is Hashtable h
            && h.TryGetValue(RoomKey, out object raw) && raw is string s && s.Length > 0;
        return _room;
    }
}

// Settles the weather at a freshly lit camp fire: harmful kinds end, the rest is kept.
internal static class FinalAscentCampfireCalm
{
    private const string Tag = "[FinalAscent]";
    private const string Spores = "spores";
    private const string Shroom = "shroomrain";

    /// <summary>Kinds the camp fire ends.</summary>
    private static readonly string[] Ends = { "storm", "snow", "sand", "sun", "icefog", "sleepfog", "poison", "quake", "antigrav", "blood",
        "petrify", "watch", "tsunami", "flood", "avalanche", "volcano", "floorlava", "cactusrain", "spores" };
    /// <summary>Ended as well on the nightmare difficulty.</summary>
    private static readonly string[] EndsOnNightmare = { "wisps", "moon" };

    /// <summary>
    /// Exact, case-sensitive lookup; the EndsOnNightmare list applies only on nightmare.
    /// </summary>
    internal static bool Harms(string key)
        => Array.IndexOf(Ends, key) >= 0 || (FinalAscentApoLevel.Nightmare && Array.IndexOf(EndsOnNightmare, key) >= 0);

    // a paused cycle never settles itself - so settle when the fire is lit
    internal static void Settle()
    {
        // Skipped on non-master clients, while FinalAscentContinue.Restoring, or under
        // FinalAscentPerma. An exception cuts the steps short, but the summary is still logged
        // with whatever was gathered.
        if ((PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            || FinalAscentContinue.Restoring || FinalAscentPerma.Active) return;
        var ended = new List<string>();
        var kept = new List<string>();
        try {
            Dice(ended, kept);
            Size(ended, kept);
            // An API weather in flight is only listed as kept, never ended here.
            string inflight = FinalAscentWeather.AppliedApi;
            if (inflight.Length > 0) kept.Add("API '" + inflight + "'");
        } catch (Exception e) {
            Plugin.Log.LogWarning(Tag + " Campfire pause: weather at the fire not settled (" + e.Message + ").");
        }
        Plugin.Log.LogInfo(Tag + " Campfire pause: weather at the fire - ended: " + (ended.Count > 0 ? string.Join(", ", ended) : "none")
            + "; kept: " + (kept.Count > 0 ? string.Join(", ", kept) : "none") + ".");
    }

    /// <summary>The dice's running kind.</summary>
    private static void Dice(List<string> ended, List<string> kept)
    {
        // An empty kind means nothing runs; a harmless kind is kept, with notes for thunder and
        // hayfever.
        string running = FinalAscentWeather.Chosen;
        if (running.Length == 0) return;
        if (!Harms(running)) {
            kept.Add(running + (running == "thunder" ? " (aims at nobody at the fire)"
                : running == "hayfever" ? " (no recoil at the fire)" : ""));
            return;
        }
        // Spores and cactusrain hand EndForFire a release action, and the avalanche's slide is
        // read before ending, for the log.
        Action release = running == Spores ? FinalAscentSporeCloud.Hush
            : running == "cactusrain" ? FinalAscentBallMode.SkipNext : null;
        bool slid = running == "avalanche" && FinalAscentAvalanche.Sliding;
        double ran;
        bool done = FinalAscentWeatherCycle.EndForFire(running, release, out ran);
        // These two calls run whether or not the end succeeded.
        FinalAscentSporeCloud.Unhush();
        FinalAscentBallMode.KeepNext();
        // A false result means the kind was not the cycle's running weather, so it is reported as
        // kept.
        if (done) {
            ended.Add(running + (running == Spores ? " (no zombies)" : running == "cactusrain" ? " (no Cactus mode)"
                : slid ? " (sliding avalanche stopped)" : ""));
            Report(running, ran);
        } else kept.Add(running + " (not the cycle's running weather)");
    }

    /// <summary>A weather ended within ten seconds of its start is dropped from the weather report when the
    /// tally allows it.</summary>
    private static void Report(string key, double ran)
    {
        // Only times from 0 up to, but not including, 10 s qualify; NaN or negative times skip it.
        // So 4.2 s qualifies and 10.0 s does not.
        if (!(ran >= 0) || ran >= 10) return;
        if (FinalAscentWeatherTally.Uncount(key, out int cut))
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Campfire pause: '{1}' ran only {2:0.0} s - removed from the weather report ({3} s of runtime dropped).",
                Tag, key, ran, cut));
        else Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "{0} Campfire pause: '{1}' ran only {2:0.0} s but stays in the weather report (already knocked out or killed someone, or counted by an earlier host).",
            Tag, key, ran));
    }

    /// <summary>Cactus mode and the Mini/Mega of the running kind.</summary>
    private static void Size(List<string> ended, List<string> kept)
    {
        // Cactus mode is kept for a whole Cactus Ball run or an API-owned cactusrain phase;
        // otherwise it is cleared.
        var c = FinalAscentBallMode.Current;
        if (c != FinalAscentBallMode.Stage.None) {
            if (FinalAscentBallMode.Whole) kept.Add("Cactus mode (Cactus Ball run)");
            else if (FinalAscentWeatherApi.PhaseIsApi("cactusrain")) kept.Add("Cactus mode (API)");
            else {
                FinalAscentBallMode.Clear("at a lit campfire");
                ended.Add("Cactus mode (" + c + ")");
            }
        }
        // A special size or a ball run leaves sizes untouched.
        if (FinalAscentSize.Special != default || FinalAscentSize.BallRun) return;
        var wanted = FinalAscentSize.Wanted;
        if (wanted != FinalAscentSize.Mode.None) {
            // a size the API picked is the API's to keep
            if (FinalAscentWeatherApi.PhaseIsApi(Shroom)) { kept.Add(wanted + " phase (API)"); return; }
            FinalAscentSize.Set(FinalAscentSize.Mode.None, 0f);
            ended.Add(wanted + " phase");
        } else if (FinalAscentShroomFinale.SizeAhead && !FinalAscentWeatherApi.Owns(Shroom)) {
            // With no size phase wanted but one ahead from the shroom finale, the pending bang is
            // spared, unless the API owns shroomrain.
            FinalAscentSize.SpareNextBang();
            ended.Add("Mini/Mega of the pending bang");
        }
    }
}

[HarmonyPatch(typeof(Campfire), nameof(Campfire.Light_Rpc))]
internal static class FinalAscentCampfirePauseLit
{
    /// <summary>
    /// Records, before the RPC changes the state, whether this call is a first lighting with
    /// updateSegment set. First priority places this ahead of other patches' prefixes.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Campfire __instance, bool updateSegment, out bool __state)
    {
        __state = updateSegment && __instance != null && __instance.state != Campfire.FireState.Lit;
    }

    private static void Postfix(Campfire __instance, bool __state)
    {
        // Only a first lighting proceeds, and errors from Lit are logged rather than escaping the
        // patched RPC.
        if (!__state) return;
        try { FinalAscentCampfirePause.Lit(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Campfire pause: lighting not handled (" + e.Message + ")."); }
    }
}
