namespace TrueFinalAscent;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Holds the mountain's hazards while the round is frozen.
///
/// Covered are spore and heat clouds, radon geysers with their countdowns,
/// tumbleweeds, ghost balls and tornados. Tornados that already exist are
/// ended, tumbleweeds are shattered, and unarmed ghost balls are faded.
/// Tumbleweeds that could only be hidden locally are shown again the moment
/// the hold ends.
/// </summary>
internal static class FinalAscentShockFrostHazards
{
    private const string Tag = "[FinalAscent] Flash Freeze:";
    private const int Up = 3;

    internal const byte NoKind = 0, SporeKind = 1, HeatKind = 2;
    /// <summary>
    /// Int keys here and in the sets below are Unity instance IDs.
    /// </summary>
    private static readonly Dictionary<int, bool> Geysers = new();
    private static readonly Dictionary<int, bool> WeedSpawners = new();
    private static readonly Dictionary<int, byte> Emitters = new();
    private static readonly Dictionary<int, bool> StillParts = new();
    private static readonly HashSet<int> Ended = new();
    private static readonly HashSet<int> Shattered = new();
    private static readonly HashSet<int> Faded = new();
    private static readonly HashSet<int> Stilled = new();
    private static readonly Dictionary<TumbleWeed, Hid> Hidden = new();
    private static readonly List<TimeEvent> HeldTimers = new();

    private static readonly AccessTools.FieldRef<GhostBall, bool> BallReady =
        FinalAscentShockFrost.SafeRef<GhostBall, bool>("_readyToExplode");
    private static readonly AccessTools.FieldRef<GhostBall, bool> BallExploding =
        FinalAscentShockFrost.SafeRef<GhostBall, bool>("exploding");
    private static readonly AccessTools.FieldRef<GhostBall, float> BallFuse =
        FinalAscentShockFrost.SafeRef<GhostBall, float>("explosionTick");
    private static readonly AccessTools.FieldRef<GhostBall, float> BallAge =
        FinalAscentShockFrost.SafeRef<GhostBall, float>("tickUntilDespawn");
    private static readonly MethodInfo BallDestroy = AccessTools.Method(typeof(GhostBall), "DestroyInASec");

    private static bool _listening, _holding, _weedThrew;
    private static int _tornados, _weeds, _balls, _geysers, _countdowns;

    /// <summary>Joins the round's phase changes once, whenever this is first touched.</summary>
    internal static void Listen()
    {
        // Guards against subscribing OnPhase twice, which would run every transition twice.
        if (_listening) return;
        _listening = true;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
    }

    private static void OnPhase(FrostPhase from, FrostPhase to)
    {
        // Counters reset only when a hold starts, so the end log reports that hold alone.
        if (FinalAscentShockFrost.Holds && !_holding)
        {
            _holding = true;
            _tornados = _weeds = _balls = _geysers = _countdowns = 0;
        }
        else if (!FinalAscentShockFrost.Holds && _holding)
        {
            _holding = false;

            /* Tumbleweeds that were hidden locally are shown again here:
               in place, exactly as they were. */
            Plugin.Log.LogInfo(
                $"{Tag} hazards back - {_tornados} tornado(s) ended, {_weeds} tumbleweed(s) shattered, "
                + $"{_balls} ghost ball(s) faded, {_geysers} geyser trigger(s) and {_countdowns} countdown(s) held, "
                + $"{Stilled.Count} spore cloud(s) stilled.");

            // Copy the keys first, because UnhideWeed removes entries from Hidden and changing a
            // dictionary while enumerating it throws.
            foreach (var weed in new List<TumbleWeed>(Hidden.Keys)) UnhideWeed(weed);
            Hidden.Clear();
            foreach (var timer in HeldTimers) if (timer != null) timer.enabled = true;
            HeldTimers.Clear();
            Ended.Clear();
            Shattered.Clear();
            Faded.Clear();
            Stilled.Clear();
        }

        /* A new map: the next hazards are new objects. */
        if (to == FrostPhase.Off)
        {
            Geysers.Clear();
            WeedSpawners.Clear();
            Emitters.Clear();
            StillParts.Clear();
        }
    }

    /// <summary>True when this part is one of the mountain's geysers.</summary>
    internal static bool IsGeyser(Component part) => part != null && IsGeyser(part.gameObject);

    /* A geyser is the radon vent: gated by the radon pools run setting and
       driven by a TimeEvent. */
    private static bool IsGeyser(GameObject go)
    {
        int id = go.GetInstanceID();
        if (Geysers.TryGetValue(id, out bool is_geyser)) return is_geyser;
        var gate = go.GetComponent<DisableBasedOnRunSettings>();
        is_geyser = gate != null && gate.disableIfSettingDisabled == RunSettingsEnum.RadonPools
                    && go.GetComponent<TimeEvent>() != null;
        Geysers[id] = is_geyser;
        return is_geyser;
    }

    /// <summary>True for a spawner whose object is a tumbleweed.</summary>
    internal static bool IsWeedSpawner(NetworkedObjectSpawner spawner)
    {
        int id = spawner.GetInstanceID();
        if (WeedSpawners.TryGetValue(id, out bool is_weed)) return is_weed;
        is_weed = spawner.objToSpawn != null && spawner.objToSpawn.GetComponent<TumbleWeed>() != null;
        WeedSpawners[id] = is_weed;
        return is_weed;
    }

    /// <summary>The part's family, decided once: a cloud, or a geyser's.</summary>
    internal static byte EmitterKind(StatusEmitter one)
    {
        int id = one.GetInstanceID();
        if (Emitters.TryGetValue(id, out byte kind)) return kind;
        var where = one.transform.parent;
        // Spores are tested first, so a spore emitter under a geyser counts as a cloud, not heat.
        kind = IsSpores(one) ? SporeKind
               : where != null && IsGeyser(where.gameObject) ? HeatKind : NoKind;
        Emitters[id] = kind;
        return kind;
    }

    /// <summary>
    /// A zero or negative amount is not treated as a spore cloud.
    /// </summary>
    private static bool IsSpores(StatusEmitter one) => one != null
        && one.statusType == CharacterAfflictions.STATUSTYPE.Spores && one.amount > 0f;

    /// <summary>True when the part or one of its near parents is a geyser or a spore cloud.</summary>
    internal static bool Stills(Transform t)
    {
        if (t == null) return false;
        int id = t.GetInstanceID();
        if (StillParts.TryGetValue(id, out bool still)) return still;
        still = false;
        var step = t;
        // Levels 0 to 3 cover the part itself and up to three parents, four objects in all.
        for (int level = 0; level <= 3 && step != null; level++, step = step.parent)
        {
            if (IsGeyser(step.gameObject)
                || IsSpores(step.GetComponent<StatusEmitter>()))
            {
                still = true;
                break;
            }
        }

        StillParts[id] = still;
        return still;
    }

    internal static void GeyserHeld() => _geysers++;

    internal static void CountdownHeld() => _countdowns++;

    internal static void TimerHeld(TimeEvent timer) => HeldTimers.Add(timer);

    internal static void SporeStilled(StatusEmitter one) => Stilled.Add(one.GetInstanceID());

    /// <summary>A tornado ended by the hold: counted once.</summary>
    internal static void TornadoEnded(Tornado one)
    {
        if (Ended.Add(one.GetInstanceID())) _tornados++;
    }

    /* Plays the shatter sound, then the tumbleweed is gone. One owned here
       is destroyed over the network; one owned elsewhere cannot be destroyed
       by a non-owner, so it is hidden locally - renderers and colliders off,
       standing where it shattered - and handed back at the hold's end. */
    internal static void ShatterWeed(TumbleWeed weed)
    {
        // Shattered.Add fails for a weed already handled in this hold, so each weed gets one sound
        // and one count.
        if (weed == null || !Shattered.Add(weed.GetInstanceID())) return;
        _weeds++;
        try
        {
            FinalAscentShockFrostAudio.Shatter(weed.transform.position);
            var view = weed.GetComponent<PhotonView>();
            bool ours = view != null && view.IsMine;
            var hid = ours ? null : new Hid();
            foreach (var look in weed.GetComponentsInChildren<Renderer>())
            {
                // Only renderers that were on at shatter time are recorded, so handing the weed
                // back never turns on one that was already off.
                if (look.enabled && hid != null) hid.Looks.Add(look);
                look.enabled = false;
            }

            foreach (var solid in weed.GetComponentsInChildren<Collider>())
            {
                if (solid.enabled && hid != null) hid.Solids.Add(solid);
                solid.enabled = false;
            }

            if (hid != null) Hidden[weed] = hid; /* hid stays null for our own weeds: those are destroyed below */
            // Only the owner may network-destroy. Its parts were switched off above so it vanishes
            // at once on this client.
            if (ours) PhotonNetwork.Destroy(view);
        }
        catch (System.Exception e)
        {
            // _weedThrew is never reset, so only the first failure in a session is logged.
            if (!_weedThrew)
            {
                _weedThrew = true;
                Plugin.Log.LogWarning($"{Tag} tumbleweed shatter failed: {e.Message}");
            }
        }
    }

    /// <summary>Hands a not-owned tumbleweed back in the state it was in: every look and solid it had.</summary>
    internal static void UnhideWeed(TumbleWeed weed)
    {
        // The empty check skips the lookup on every frame when nothing is hidden. A weed that is
        // not in Hidden, or was already handed back, is left alone.
        if (Hidden.Count == 0 || weed == null || !Hidden.TryGetValue(weed, out var hid)) return;
        Hidden.Remove(weed);
        foreach (var look in hid.Looks) if (look != null) look.enabled = true;
        foreach (var solid in hid.Solids) if (solid != null) solid.enabled = true;
    }

    private sealed class Hid
    {
        internal readonly List<Renderer> Looks = new();
        internal readonly List<Collider> Solids = new();
    }

    /* A ball is committed once it is exploding or its fuse has passed the
       point of no return. If the fields cannot be read, every ball counts
       as committed. */
    internal static bool Committed(GhostBall ball) =>
        BallExploding == null || BallFuse == null
            ? true
            : BallExploding(ball) || BallFuse(ball) >= ball.timeBeforeNoGoingBackImGonnaExplode;

    /// <summary>Disarms an uncommitted ball and pushes it to the end of its life; below its chase height it is removed.</summary>
    internal static void FadeBall(GhostBall ball)
    {
        // If any field reference could not be made, nothing is touched. A committed ball is left
        // to finish its explosion.
        if (BallReady == null || BallFuse == null || BallAge == null || Committed(ball)) return;
        BallReady(ball) = false;
        BallFuse(ball) = 0f;
        // Max keeps the age from moving backwards: age 2 with lifetime 10 becomes 10, and age 12
        // stays 12.
        BallAge(ball) = Mathf.Max(BallAge(ball), ball.lifetime);
        // This runs every frame the hold lasts. Disarming repeats, but counting and removal happen
        // once per ball.
        if (!Faded.Add(ball.GetInstanceID())) return;
        _balls++;
        if (ball.transform.position.y < ball.chaseHeight && BallDestroy != null)
        {
            // DestroyInASec is taken as a coroutine here, so its result is cast to IEnumerator and
            // run on the ball.
            try { ball.StartCoroutine((System.Collections.IEnumerator)BallDestroy.Invoke(ball, null)); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"{Tag} ghost ball removal failed: {e.Message}"); }
        }
    }
}

/* No tornado is spawned while the round holds. */
[HarmonyPatch(typeof(TornadoSpawner), "Update")]
internal static class FinalAscentShockFrostTornadoSpawn
{
    private static bool Prefix() => !FinalAscentShockFrost.Holds;
}

/* A tornado owned here that is not already dying gets its lifetime cut,
   so it ends through the game's own path. */
[HarmonyPatch(typeof(Tornado), "Update")]
internal static class FinalAscentShockFrostTornadoEnd
{
    private static void Prefix(Tornado __instance, PhotonView ___view, ref float ___lifeTime, bool ___dying)
    {
        if (!FinalAscentShockFrost.Holds || ___dying) return;
        // Only the owner cuts the lifetime; other clients wait for the owner's end.
        if (___view == null || !___view.IsMine) return;
        // A lifetime already below zero is left as it is. TornadoEnded counts each tornado only
        // once through Ended.
        if (___lifeTime >= 0f) ___lifeTime = -1f;
        FinalAscentShockFrostHazards.TornadoEnded(__instance);
    }
}

/* Tornados neither attract nor capture characters while the round holds. */
[HarmonyPatch]
[HarmonyPriority(Priority.First)]
internal static class FinalAscentShockFrostTornadoPull
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var targets = new[]
        {
            AccessTools.Method(typeof(Tornado), "AttractCharacters"),
            AccessTools.Method(typeof(Tornado), "CapturedCharacter"),
        };
        // Methods that cannot be found are left out, so the rest are still patched.
        foreach (var target in targets) if (target != null) yield return target;
    }

    private static bool Prefix() => !FinalAscentShockFrost.Holds;
}

/* A tumbleweed spawner inside the held area spawns nothing while the round holds. */
[HarmonyPatch(typeof(NetworkedObjectSpawner), "Update")]
internal static class FinalAscentShockFrostWeedSpawn
{
    private static bool Prefix(NetworkedObjectSpawner __instance)
    {
        if (!FinalAscentShockFrost.Holds) return true;
        // Outside the held area, and for any spawner that is not a tumbleweed spawner, the update
        // runs.
        return !FinalAscentShockFrostHazards.IsWeedSpawner(__instance)
               || !FinalAscentShockFrost.HoldsAt(__instance.transform.position);
    }
}

/* No ghost ball is spawned while the round holds; the spawner resumes when it thaws. */
[HarmonyPatch(typeof(GhostBallSpawner), "Update")]
internal static class FinalAscentShockFrostBallSpawn
{
    private static bool Prefix() => !FinalAscentShockFrost.Holds;
}

/* While the round holds, a player-owned ball only runs its explosion update once it is committed. */
[HarmonyPatch(typeof(GhostBall), "UpdateExplosion_Host")]
internal static class FinalAscentShockFrostBallArm
{
    private static bool Prefix(GhostBall __instance)
    {
        if (!FinalAscentShockFrost.Holds) return true;
        var view = __instance.photonView;
        // Balls with no view or owned by the room always run. Only player-owned balls that are not
        // yet committed are held.
        return view == null || view.IsRoomView || FinalAscentShockFrostHazards.Committed(__instance);
    }
}

/// <summary>
/// While the round holds, each ball owned here by a player, not by the room, is faded every frame.
/// </summary>
[HarmonyPatch(typeof(GhostBall), "Update")]
internal static class FinalAscentShockFrostBallFade
{
    private static void Prefix(GhostBall __instance)
    {
        if (!FinalAscentShockFrost.Holds) return;
        var view = __instance.photonView;
        // Only the owner writes the ball's fields; room-owned balls are left to run.
        if (view != null && view.IsMine && !view.IsRoomView) FinalAscentShockFrostHazards.FadeBall(__instance);
    }
}

/* A geyser's countdown inside the held area is switched off and counted. */
[HarmonyPatch(typeof(TimeEvent), "Update")]
internal static class FinalAscentShockFrostGeyserTimer
{
    private static bool Prefix(TimeEvent __instance)
    {
        if (!FinalAscentShockFrost.Holds || !FinalAscentShockFrostHazards.IsGeyser(__instance)
            || !FinalAscentShockFrost.HoldsAt(__instance.transform.position)) return true;
        // Unity does not call Update on a disabled behaviour, so each timer is counted once when
        // switched off.
        __instance.enabled = false;
        FinalAscentShockFrostHazards.TimerHeld(__instance);
        FinalAscentShockFrostHazards.CountdownHeld();
        return false;
    }
}

/* Inside the held area a spore cloud runs its update with
   emitterDisabledByWind set, and the flag is cleared again right after if
   it was set here; a geyser's heat emitter skips its update entirely. */
[HarmonyPatch(typeof(StatusEmitter), "Update")]
internal static class FinalAscentShockFrostSporeCloud
{
    private static bool Prefix(StatusEmitter __instance, out bool __state)
    {
        __state = false;
        if (!FinalAscentShockFrost.Holds) return true;
        byte kind = FinalAscentShockFrostHazards.EmitterKind(__instance);
        if (kind == FinalAscentShockFrostHazards.NoKind
            || !FinalAscentShockFrost.HoldsAt(__instance.transform.position)) return true;
        if (kind == FinalAscentShockFrostHazards.HeatKind)
        {
            // Returning false skips the heat emitter's whole update for this frame.
            return false;
        }

        // The flag is only set, and later cleared, when it was off, so a flag the wind had set
        // survives.
        if (!__instance.emitterDisabledByWind)
        {
            __instance.emitterDisabledByWind = true;
            __state = true;
            FinalAscentShockFrostHazards.SporeStilled(__instance);
        }

        return true;
    }

    private static void Finalizer(StatusEmitter __instance, bool __state)
    {
        // A finalizer runs even when Update throws, so a flag set in the prefix is always cleared.
        if (__state && __instance != null) __instance.emitterDisabledByWind = false;
    }
}
