using System.Collections;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using GameHandler = Photon.Pun.PhotonNetwork;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

/// <summary>
/// Darkness without a torch:
///
///   without light     - after the gaze time (shorter on Extreme) the Scoutmaster starts
///                       WATCHING. From then on light no longer resets the clock and his
///                       static fades in.
///   while watched     - after a short stare he rolls once a second, 5 % each, and comes
///                       when he has no other target.
///   he comes          - he is forced onto the player and renewed every few seconds. A
///                       torch beam held on him long enough drives him off.
///   afterwards        - on Extreme the clock runs again after a pause (also after the
///                       player wakes up again); below that he is done for this Darkness.
/// </summary>
internal sealed class FinalAscentScoutHunt : MonoBehaviour
{
    const string Tag = "[FinalAscent]";
    const string Key = "dark";

    // The clock, overridable per weather through the "gaze" setting.
    internal const float Gaze = 20f;     // without light before he watches
    internal const float GazeHard = 10f; // ... on Extreme, and the pause before the clock runs again
    const float Respite = 10f;
    const float DozeEvery = 2f;  // seconds without light per drowsiness bite
    const float DozeEveryNightmare = 1f;
    const float DozeBite = 0.025f;
    internal const float Clears = 2f;
    internal const float Stare = 3f;   // watching until he rolls
    internal const float Odds = 0.05f; // a roll
    internal const float Blind = 4f;   // seconds into the beam before he retreats

    const float Shared = 3f;
    const float Forced = 8f;   // the hold on the target
    const float Renew = 3f;    // re-assert slightly before it runs out
    const float Torchlight = 35f;
    const float ConeHalf = 30f;
    const float Hiss = 0.28f;  // while he is watching
    const float HissIn = 3f;
    const float Prey = 0.22f;  // while chasing
    const float Chill = 30f;   // the teleport's hold

    internal static bool Chased { get; private set; }

    enum Phase { Idle, Watched, Hunted, Rest, Down, Done }
    Phase _phase;
    float _dark;
    float _lit;
    float _roll;
    float _beam;
    float _renew;
    float _hiss;
    float _watched;
    float _rest;
    float _doze;
    bool _sighted;
    bool _gripped;

    static FinalAscentScoutHunt _instance;
    static bool _moaned;

    // The host brings its own Scoutmaster for the duration when none is present. Its view
    // number travels in the room properties so a new host can adopt it, and it is removed
    // again when the level ends.
    const string RoomKey = "FAsmH";
    static int _brought = -1;
    static bool _on;

    const float FetchFrom = 60f;

    static readonly int StrengthKey = Shader.PropertyToID("_Strength");
    static readonly int GrainKey = Shader.PropertyToID("_GrainMult");

    internal static float GazeNow()
    {
        return FinalAscentWeatherApi.F(Key, "gaze", FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? GazeHard : Gaze);
    }

    // A non-positive "gaze" setting, or a relaxed level without one, means no hunt at all.
    internal static bool NoHunt()
    {
        return FinalAscentWeatherApi.Has(Key, "gaze")
            ? FinalAscentWeatherApi.F(Key, "gaze", 0f) <= 0f
            : FinalAscentWeatherApi.Relaxed(Key);
    }

    static bool Returns() { return FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme); }

    // The one sentence describing the numbers in effect.
    internal static string Plan()
    {
        if (NoHunt()) return "no clock, no static, no hunt";
        string cost = $"clock {GazeNow():0}s, after driving him off: "
            + (Returns() ? $"{GazeHard:0}s pause (also after waking up), then start over" : "Ruhe");
        if (FinalAscentWeatherApi.Impossible(Key)) cost += $", without light every {DozeEvery:0}s {DozeBite*100:0.#} drowsiness";
        return cost;
    }

    internal static void Run(bool on)
    {
        _on = on;
        if (on && _instance == null)
        {
            var go = new GameObject("FA_ScoutHunt");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentScoutHunt>();
        }
        // Nothing survives a level: release him and send him away before clearing.
        if (!on) { Retreat(); Away(); }
        if (_instance != null) _instance.Clear();
        Chased = false;
        // _moaned is reset per level so each level logs its one "disabled" or "no Scoutmaster"
        // note at most once.
        if (on) { _moaned = false; if (!NoHunt()) Bring(); }
        else Send();
    }

    void Clear()
    {
        _phase = Phase.Idle;
        _dark = 0f;
        _lit = 0f;
        _roll = 0f;
        _beam = 0f;
        _renew = 0f;
        _hiss = 0f;
        _watched = 0f;
        _rest = 0f;
        _doze = 0f;
        _sighted = false;
        Hush();
    }

    void Update()
    {
        if (!FinalAscentDarkSky.Wanted || !FinalAscentDarkSky.Full)
        {
            // Out of full darkness with the sky still wanted, the state is frozen, not cleared; it
            // is only reset once darkness is no longer wanted.
            if (!FinalAscentDarkSky.Wanted && _phase != Phase.Idle) { Clear(); Chased = false; }
            return;
        }

        Character me = Character.localCharacter;
        if (me == null || me.data == null) return;

        // A dead player stops the watching and any dark time gathered in Idle, but a running hunt
        // keeps going so Hunt can see the death and move to Down or Done.
        if (me.data.dead && _phase != Phase.Hunted)
        {
            if (_phase == Phase.Watched || (_phase == Phase.Idle && _dark > 0f)) Clear();
            Chased = false;
            return;
        }

        if (NoHunt())
        {
            // There is no approach: nothing accumulates.
            _dark = 0f;
            _lit = 0f;
            _doze = 0f;
            Chased = false;
            return;
        }

        _sighted = Seen();
        Doze(me);
        if (BlockedFor(Key))
        {
            if (!_moaned)
            {
                _moaned = true;
                Plugin.Log.LogInfo($"{Tag} Darkness: the Scoutmaster is disabled in this run "
                    + $"(custom run {RunSettings.IsCustomRun}, ascent "
                    + $"{Ascents.currentAscent}) - no clock, no static, no hunt.");
            }
            _dark = 0f;
            _lit = 0f;
            Chased = false;
            return;
        }
        if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) || him == null)
        {
            if (!_moaned)
            {
                _moaned = true;
                Plugin.Log.LogInfo($"{Tag} Darkness: no Scoutmaster available - it stays dark and harmless.");
            }
            return;
        }
        Chased = Aimed(him, me);
        Clock();
        switch (_phase)
        {
            case Phase.Idle:
                if (_dark >= GazeNow())
                {
                    _phase = Phase.Watched;
                    _roll = 0f;
                    _watched = 0f;
                    Plugin.Log.LogInfo($"{Tag} Darkness: too long without light ({GazeNow():0}s) - he "
                        + $"is watching. Light no longer helps. {State(him, me)}");
                }
                break;

            case Phase.Rest:
                _rest -= Time.deltaTime;
                if (_rest <= 0f)
                {
                    _phase = Phase.Idle;
                    _dark = 0f;
                    _lit = 0f;
                    Plugin.Log.LogInfo($"{Tag} Darkness: the pause is over - the clock runs again "
                        + $"({GazeNow():0}s). {State(him, me)}");
                }
                break;

            case Phase.Down:
                // He got the player: once conscious again the pause starts on Extreme,
                // otherwise he is done for this Darkness.
                if (me.data.fullyConscious)
                {
                    _phase = Returns() ? Phase.Rest : Phase.Done;
                    // _rest is set on both branches, but it is only counted down in Rest, so on
                    // Done the value is never used.
                    _rest = GazeHard;
                    Plugin.Log.LogInfo($"{Tag} Darkness: conscious again - in {GazeHard:0}s "
                        + "the clock runs again.");
                }
                break;

            case Phase.Watched:
                // Watching drives the Scoutmaster's static in while the dice roll.
                _watched += Time.deltaTime;
                _hiss = Mathf.MoveTowards(_hiss, Hiss, Time.deltaTime / HissIn);
                Static(him, _hiss);
                if (_watched >= Stare)
                {
                    // Leftover time carries over by subtracting 1, so at 60 fps the roll still
                    // lands about once per second, each with a 5 % chance.
                    _roll += Time.deltaTime;
                    if (_roll >= 1f)
                    {
                        _roll -= 1f;
                        // A roll is spent even when he already has a target or the player is
                        // spared; only a free Scoutmaster can be sent.
                        if (him.currentTarget == null && !FinalAscentWeatherApi.Spares(me, Key) && Random.value < Odds) Attack(him, me);
                    }
                }
                break;

            case Phase.Hunted:
                Hunt(him, me);
                break;
        }
    }

    // ------------------------------------------------------------------
    // The clock: dark time accumulates, enough continuous light resets it.
    // ------------------------------------------------------------------

    void Clock()
    {
        // The clock only runs in Idle: once he watches, light no longer resets anything, and in
        // Rest and Down the dark time is not gathered.
        if (_phase != Phase.Idle) return;

        if (_sighted)
        {
            _lit += Time.deltaTime;
            // Light must be held for Clears seconds in a row; a single dark frame sets _lit back
            // to 0 before the next lit frame.
            if (_lit >= Clears) _dark = 0f;
        }
        else
        {
            _lit = 0f;
            // Dark time keeps adding up while lit only until Clears is reached, so short flickers
            // of light do not erase it.
            _dark += Time.deltaTime;
            FinalAscentWeatherApi.Deed(Key, 205, Time.deltaTime);
        }
    }

    // Without light, drowsiness from the dark - only where the weather is Impossible, and
    // not for a player it spares.
    void Doze(Character me)
    {
        // Any lit frame or spared state sets the drowsiness timer to 0, so a bite needs a full
        // period of unbroken darkness.
        if (!FinalAscentWeatherApi.Impossible(Key) || _sighted || FinalAscentWeatherApi.Spares(me, Key)) { _doze = 0f; return; }
        _doze += Time.deltaTime;
        float every = FinalAscentWeatherApi.Nightmare(Key) ? DozeEveryNightmare : DozeEvery;
        if (_doze < every) return;
        // Subtracting the period keeps the remainder, so with DozeEvery 2 and a 0.5 s frame step
        // each bite still falls every 2 s.
        _doze -= every;
        if (me.refs != null && me.refs.afflictions != null)
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, DozeBite);
    }

    // Lit by the torch, protected by a gloom safe zone, or standing right beside a lit one.
    bool Seen()
    {
        if (FinalAscentFlashlight.Lit) return true;

        Character me = Character.localCharacter;
        if (me != null)
        {
            if (Peak.GloomSafeZone.CharacterProtectedFromStatus(me, out _, out _)) return true;

            var zones = Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
            for (int i = 0; i < zones.Count; i++)
            {
                var z = zones[i];
                if (z == null || !z.isLit) continue;
                // Standing within 3 m of a lit safe zone counts as light even outside its
                // protected area.
                if (Vector3.Distance(z.transform.position, me.Center) <= 3f) return true;
            }
        }
        return false;
    }

    void Attack(Scoutmaster him, Character me)
    {
        if (BlockedFor(Key))
        {
            _phase = Phase.Done;
            Hush();
            Plugin.Log.LogWarning($"{Tag} Darkness: the Scoutmaster is DISABLED in this run "
                + $"(custom run {RunSettings.IsCustomRun}, ascent {Ascents.currentAscent}) - "
                + $"no hunt, and in this Darkness no further one either.");
            return;
        }
        _phase = Phase.Hunted;
        FinalAscentWeatherApi.Deed(Key, 206, 1f);
        _beam = 0f;
        _renew = 0f;
        _gripped = false;
        // The target is forced at once; _renew starts at 0, so Hunt forces it again on the first
        // hunted frame as well.
        Force(him, me);
        Fetch(him, me);
        Plugin.Log.LogInfo($"{Tag} Darkness: the Scoutmaster is coming. " + State(him, me));
    }

    void Hunt(Scoutmaster him, Character me)
    {
        // Keep at least the chasing static on him.
        if (him.mat != null && him.mat.GetFloat(StrengthKey) < Prey) Static(him, Prey);

        // While he holds the player (or is throwing at the airport) the grip is noted;
        // once it ends he has thrown and lets go.
        bool ballFrame = FinalAscentBallBody.IsBall(me);
        // && binds tighter than ||, so this reads as (ball frame and grabbed) or (at the airport
        // and throwing); any other airport state falls through to the release branch once a grip
        // was noted.
        if (ballFrame && FinalAscentBallBody.GrabberOf(me) != null || FinalAscentPlace.AtAirport() && Get(him, "isThrowing") is bool thrown && thrown)
        {
            _gripped = true;
        }
        else if (_gripped)
        {
            // He threw: let go and leave.
            _gripped = false;
            bool returns = Returns();
            _phase = returns ? Phase.Rest : Phase.Done;
            _rest = GazeHard;
            Loose();
            Plugin.Log.LogInfo($"{Tag} Darkness: he threw {(ballFrame ? "the ball" : "you")}" + (returns ? $" - the clock runs again in {GazeHard:0}s." : "."));
            return;
        }

        // Passing out or dying ends the hunt before the beam check, so a downed player cannot
        // drive him off.
        if (me.data.fullyPassedOut || me.data.dead)
        {
            bool returns = Returns();
            // On Extreme he waits in Down until the player is conscious again, and only then the
            // pause starts.
            _phase = returns ? Phase.Down : Phase.Done;
            Loose();
            Plugin.Log.LogInfo($"{Tag} Darkness: he got him" + (returns ? " - he comes back after waking up." : "."));
            return;
        }

        if (Shining(him, me))
        {
            _beam += Time.deltaTime;
            // Blind counts continuous beam time; looking away for one frame sets _beam back to 0.
            if (_beam >= Blind)
            {
                bool returns = Returns();
                _phase = returns ? Phase.Rest : Phase.Done;
                _rest = GazeHard;
                Loose();
                Plugin.Log.LogInfo($"{Tag} Darkness: {Blind:0}s in the beam - he retreats"
                    + (returns ? $", the clock runs again in {GazeHard:0}s." : "."));
                return;
            }
        }
        else
        {
            _beam = 0f;
        }

        _renew -= Time.deltaTime;
        if (_renew <= 0f)
        {
            // Renew (3 s) is shorter than Forced (8 s), so the forced target is set again well
            // before it runs out.
            _renew = Renew;
            Force(him, me);
            Fetch(him, me);
        }
    }

    // ------------------------------------------------------------------
    // At the airport, when he is farther than FetchFrom from the hunted player, he is
    // warped to an indoor floor spot between Gaze and Torchlight metres away from them.
    // ------------------------------------------------------------------
    static void Fetch(Scoutmaster him, Character me)
    {
        if (!FinalAscentPlace.AtAirport()) return;
        Character target = him.GetComponent<Character>();
        if (target == null || target.refs == null || target.refs.view == null) return;
        // He is moved only when at least FetchFrom (60 m) away; closer than that he keeps his own
        // path.
        if (Vector3.Distance(target.Center, me.Center) < FetchFrom) return;
        // Indoor may fail for a random direction, so up to 24 directions are tried before giving
        // up.
        for (int attempt = 0; attempt < 24; attempt++)
        {
            if (Indoor(me, Gaze, Torchlight, 4f, out Vector3 at))
            {
                target.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, at, false);
                target.refs.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
                return;
            }
        }
        // The failure is logged only once per session; _saidFetch is never reset.
        if (!_saidFetch)
        {
            _saidFetch = true;
            Plugin.Log.LogInfo($"{Tag} Darkness: airport - no floor found near the hunted player, the Scoutmaster has to find his own way.");
        }
    }

    // A random direction and distance from the player, shortened before any wall, then
    // down onto a floor no more than 'rise' above or below the player.
    internal static bool Indoor(Character heart, float min, float max, float rise, out Vector3 spot)
    {
        spot = Vector3.zero;
        if (heart == null) return false;

        Vector3 flat = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
        Vector3 from = heart.Center + Vector3.up;
        // Fetch passes Gaze and Torchlight here as the distance range, so the spot lies 20 to 35 m
        // out.
        float step = Random.Range(min, max);
        var wall = HelperFunctions.LineCheck(from, from + flat * step, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        if (wall.transform != null)
        {
            // The step stops 1 m short of the wall; when that leaves less than half of min (10 m
            // for min 20) the attempt fails.
            step = wall.distance - 1f;
            if (step < min * 0.5f) return false;
        }
        Vector3 floor = from + flat * step;
        // The downward ray reaches rise + 3 m below the point so a floor slightly under the
        // player's level is still hit.
        var down = HelperFunctions.LineCheck(floor, floor + Vector3.down * (rise + 3f), HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        // Floors more than rise metres above or below the player's centre are rejected, which
        // keeps the spot on the player's level.
        if (down.transform == null || Mathf.Abs(down.point.y - heart.Center.y) > rise) return false;
        spot = down.point + Vector3.up;          // a metre above the floor
        return true;
    }

    static bool Shining(Scoutmaster him, Character me)
    {
        if (!FinalAscentFlashlight.Lit) return false;
        Character target = him.GetComponent<Character>();
        if (target == null) return false;
        Vector3 eye = me.Head;
        Vector3 to = target.Center - eye;
        float dist = to.magnitude;
        // Beyond torch range or almost on top of the eye counts as not lit; the small lower bound
        // avoids an angle with a zero vector.
        if (dist > Torchlight || dist < 0.01f) return false;
        if (Vector3.Angle(FinalAscentTorches.AimOf(me), to) > ConeHalf) return false;
        // Any terrain between head and Scoutmaster blocks the beam.
        return HelperFunctions.LineCheck(eye, target.Center, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null;
    }

    // His view number, owner, target, distance, forced-target deadline and chill, for the log.
    internal static string State(Scoutmaster him, Character me)
    {
        if (him == null) return "no Scoutmaster";
        PhotonView hv = him.GetComponent<PhotonView>();
        Character hc = him.GetComponent<Character>();
        float dist = hc != null && me != null ? Vector3.Distance(hc.Center, me.Center) : -1f;
        object forcedUntil = Get(him, "targetForcedUntil");
        object chill = Get(him, "chillForSeconds");
        return $"number {(hv != null ? hv.ViewID : -1)}, "
            + $"belongs to {(hv != null && hv.IsMine ? "me" : "someone else")}, "
            + $"target {(him.currentTarget != null ? him.currentTarget.name : "none")}"
            + (him.currentTarget == me ? " (ME)" : "") + ", "
            + $"{dist:0}m, deadline {(forcedUntil is float fu ? fu - Time.time : -1f):0.0}s, "
            + $"chill {(chill is float ch ? ch : -1f):0.0}s";
    }

    /// <summary>
    /// Private fields are reached by name; a missing field gives null, which callers treat as
    /// unknown.
    /// </summary>
    static object Get(Scoutmaster him, string field)
    {
        FieldInfo f = AccessTools.Field(typeof(Scoutmaster), field);
        return f != null ? f.GetValue(him) : null;
    }

    static bool Aimed(Scoutmaster him, Character me)
    {
        return him.currentTarget != null && him.currentTarget == me;
    }

    static void Force(Scoutmaster him, Character me)
    {
        // The game's own target RPC, with the mod's hold.
        PhotonView view = him.GetComponent<PhotonView>();
        if (view == null || me.photonView == null) return;
        view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, me.photonView.ViewID, Forced);
    }

    void Loose()
    {
        _hiss = 0f;
        // Everyone releases him at once through the mod's RPC; without a local view only
        // this machine does.
        Character me = Character.localCharacter;
        if (me != null && me.refs != null && me.refs.view != null)
            me.refs.view.RPC("RPC_FinalAscentScoutOff", RpcTarget.All, me.refs.view.ViewID);
        else
            Retreat();
    }

    internal static void Retreat(Character chased = null)
    {
        if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) || him == null) return;

        // Clear the hold and the target directly, and drop his static.
        Set(him, "targetForcedUntil", 0f);
        // The backing field is set directly, which clears the target without a target RPC.
        Set(him, "_currentTarget", null);
        if (him.mat != null) him.mat.SetFloat(StrengthKey, 0f);
        // Only the owner makes him let go of a grabbed player.
        PhotonView pv = him.GetComponent<PhotonView>();
        // The hold, target and static above are cleared on every machine; the grab release and
        // discovered are only done by the owner.
        if (pv == null || !pv.IsMine) return;
        Character c = him.GetComponent<Character>();
        if (c != null && c.data != null && c.data.grabJoint != null && c.refs != null && c.refs.view != null)
        {
            c.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            Plugin.Log.LogInfo($"{Tag} Darkness: he lets go.");
        }
        if (chased != null) him.discovered = chased;
    }

    static void Away()
    {
        if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) || him == null) return;
        PhotonView view = him.GetComponent<PhotonView>();
        if (view == null || !view.IsMine) return;
        // The game's own way out, with the mod's chill.
        Set(him, "chillForSeconds", Chill);
        // Together with the chill this has the game's own teleport move him far away, on the
        // owning machine only.
        Set(him, "tpCounter", 10f);
        him.TeleportFarAway();
    }

    static void Set(Scoutmaster him, string field, object value)
    {
        FieldInfo f = AccessTools.Field(typeof(Scoutmaster), field);
        if (f != null) f.SetValue(him, value);
    }

    // The Scoutmaster's static effect, driven directly through his material; the grain is
    // off for photosensitive players.
    static void Static(Scoutmaster him, float much)
    {
        if (him.mat == null) return;
        // The grain is set again every time the static is set, so a photosensitivity change takes
        // effect on the next call.
        him.mat.SetFloat(GrainKey, GUIManager.instance != null && GUIManager.instance.photosensitivity ? 0f : 1f);
        him.mat.SetFloat(StrengthKey, much);
    }

    void Hush()
    {
        _hiss = 0f;
        if (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) && him != null && him.mat != null)
        {
            him.mat.SetFloat(StrengthKey, 0f);
        }
    }

    // ------------------------------------------------------------------
    // Gating. In a custom run the Scoutmaster setting decides; otherwise a negative
    // Ascent disables him.
    // ------------------------------------------------------------------

    internal static bool Blocked()
    {
        try
        {
            if (RunSettings.IsCustomRun)
                return RunSettings.GetValue(RunSettings.SETTINGTYPE.Scoutmaster, false) == 0;
            return Ascents.currentAscent < 0;
        }
        catch (System.Exception)
        {
            // If the run settings cannot be read, he is treated as allowed.
            return false;
        }
    }

    // A weather that owns the key decides for itself.
    internal static bool BlockedFor(string key)
    {
        return !FinalAscentWeatherApi.Owns(key) && Blocked();
    }

    internal static void Prepare()
    {
        // No preload when the hunt cannot happen, unless everything is warmed.
        if (_prefabLoad != null || (!FinalAscentWeatherApi.WarmAll && (NoHunt() || Blocked()))) return;
        _prefabLoad = Resources.LoadAsync<GameObject>("Character_Scoutmaster");
        _prefabLoad.completed += (_) =>
        {
            _prefab = _prefabLoad.asset as GameObject;
            Plugin.Log.LogInfo($"{Tag} Darkness: Scoutmaster prefab "
                + (_prefab != null ? "preloaded" : "not found") + ".");
        };
    }

    static void Bring()
    {
        if (!GameHandler.IsMasterClient || BlockedFor(Key)) return;
        // Only one is spawned, and only by the host when no Scoutmaster exists yet; an existing
        // one is used as is.
        if (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster there) && there != null) return;
        // Spawn one as a room object away from the host and remember its view number.
        Character local = Character.localCharacter;
        if (local == null) return;
        // 300 m along +Z from the host, so he does not show up right next to the players.
        Vector3 near = local.Center + new Vector3(0f, 0f, 300f);
        GameObject mon = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", near, Quaternion.identity);
        if (mon == null)
        {
            Plugin.Log.LogWarning($"{Tag} Darkness: Scoutmaster could not be placed.");
            return;
        }
        Character monCh = mon.GetComponent<Character>();
        if (monCh != null && monCh.data != null) monCh.data.spawnPoint = mon.transform;
        PhotonView grafted = mon.GetComponentInChildren<PhotonView>(true);
        // The view number goes to the room properties so a later host can find and remove this
        // one.
        _brought = grafted != null ? grafted.ViewID : -1;
        FinalAscentBroughtScout.Remember(RoomKey, _brought);
        Plugin.Log.LogInfo($"{Tag} Darkness: Scoutmaster placed for the duration (number {_brought}).");
    }

    // A new host takes over the brought Scoutmaster while the hunt runs, and removes it otherwise.
    internal static void Adopt()
    {
        int view = FinalAscentBroughtScout.Recall(RoomKey);
        // A negative number means nothing was brought, or it has been forgotten already.
        if (view < 0) return;
        if (_on) { _brought = view; Plugin.Log.LogInfo($"{Tag} Darkness: adopted the Scoutmaster brought by the old host (number {view})."); }
        else Vanish(view);
    }

    // When the hunt ends the host removes the brought Scoutmaster after a short delay.
    static void Send()
    {
        if (_brought < 0) return;
        int view = _brought;
        // The number is cleared before the host check, so non-hosts drop it too and never try to
        // remove it.
        _brought = -1;
        if (!GameHandler.IsMasterClient) return;
        if (_instance != null) _instance.StartCoroutine(Leave(view));
        else Vanish(view);
    }

    static IEnumerator Leave(int view)
    {
        // The 3 s delay lets the release and teleport from Run finish before the object is
        // destroyed.
        yield return new WaitForSeconds(3f);
        Vanish(view);
    }

    static void Vanish(int view)
    {
        PhotonView pv = PhotonView.Find(view);
        if (pv != null)
        {
            PhotonNetwork.Destroy(pv.gameObject);
            Plugin.Log.LogInfo($"{Tag} Darkness: brought Scoutmaster removed - after he let go and was gone.");
        }
        // The room entry is forgotten even when the view is already gone, so a later host does not
        // try again.
        FinalAscentBroughtScout.Forget(RoomKey, view);
    }

    static bool _saidFetch;

    static ResourceRequest _prefabLoad;
    static GameObject _prefab;

    const float Leaving = 3f;
}
