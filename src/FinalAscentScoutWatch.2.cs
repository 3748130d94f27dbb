/*
 * Steers the Scoutmaster during the "watch" weather, with every method sharing the static fields
 * below. Run switches the weather on or off. Drive is handed the Scoutmaster on each call: the
 * owner of its view gets the steering, and the Show glow runs on whichever client calls it.
 * Run(true) binds private Scoutmaster members through Harmony, resets the shared state, and on the
 * master client spawns a Scoutmaster if none exists; steering then waits BringIn seconds before
 * acting. Each steering tick gathers living players, handles a grab in progress, picks a target by
 * Nightmare, group or solo rules, and then either hunts that target or keeps watch at a distance,
 * warping in when it is too far away. Run(false) can start a salute coroutine on the master;
 * afterwards the Scoutmaster is sent far off, and any Scoutmaster this client spawned is destroyed
 * three seconds later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Attached once to a persistent object so that coroutines (salute, delayed destroy) have a
    /// host; all behaviour lives in static members.
    /// </summary>
    internal sealed class FinalAscentScoutWatch : MonoBehaviour
    {
        /// <summary>
        /// Weather key passed to every FinalAscentWeatherApi query, so levels, options and
        /// ownership are all looked up under it.
        /// </summary>
        internal const string Key = "watch";
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Seconds a grabbed player is held before release; it is read only on the Relaxed level,
        /// since other levels keep holding.
        /// </summary>
        private const float HoldOnly = 1.5f;
        /// <summary>
        /// Extra glow added to the watching and hunting levels on the Impossible level.
        /// </summary>
        private const float HissHard = 0.1f;
        /// <summary>
        /// Fallback campfire radius, used when a fire reports no positive morale-boost radius.
        /// </summary>
        private const float FireReach = 8f;
        /// <summary>
        /// How far past his own position, directly away from the nearest player, the retreat point
        /// is set.
        /// </summary>
        private const float Lead = 10f;
        /// <summary>
        /// While watching, he retreats when the nearest player is closer than this, and walks
        /// toward them when they are farther than Far.
        /// </summary>
        private const float Near = 10f;
        private const float Far = 20f;
        /// <summary>
        /// Beyond this distance the watcher is warped back near the group; it is also the glow
        /// see-range for a viewer he is not hunting.
        /// </summary>
        private const float Lost = 45f;
        /// <summary>
        /// Seconds of backing off after a release or after being stared down; during backoff the
        /// retreat distance widens to ShyAt and he sprints.
        /// </summary>
        private const float Backoff = 8f;
        private const float ShyAt = 35f;
        /// <summary>
        /// Ring radii (metres from the anchor player) for warping back while watching; DropHeight
        /// is the allowed vertical offset from that player.
        /// </summary>
        private const float DropMin = 15f;
        private const float DropMax = 25f;
        private const float DropHeight = 12f;
        /// <summary>
        /// A player stares him down when he is within StareReach metres and within StareCone
        /// degrees of their look direction, with terrain not in between.
        /// </summary>
        private const float StareCone = 20f;
        private const float StareReach = 80f;
        /// <summary>
        /// While hunting he sprints inside SprintAt metres and tries to grab inside GrabAt metres.
        /// </summary>
        private const float SprintAt = 15f;
        private const float GrabAt = 3f;
        /// <summary>
        /// Hunt equivalents of Lost and the drop ring: a target more than 70 m away makes him warp
        /// to 35 to 45 m from them.
        /// </summary>
        private const float HuntLost = 70f;
        private const float HuntDropMin = 35f;
        private const float HuntDropMax = 45f;
        /// <summary>
        /// Target glow strengths: watching, hunting someone else, and hunting the viewer (the
        /// minimum while prey).
        /// </summary>
        private const float HissWatch = 0.22f;
        private const float HissHunt = 0.28f;
        private const float HissPrey = 0.45f;
        /// <summary>
        /// Glow changes by at most this much per second; going from 0 to HissPrey (0.45) takes 0.9
        /// s.
        /// </summary>
        private const float HissPace = 0.5f;
        private const float MusicQuiet = 45f;
        private const float MusicLoud = 20f;
        /// <summary>
        /// Range in metres for the presence glow and for hearing the salute sound.
        /// </summary>
        private const float Presence = 150f;
        /// <summary>
        /// Seconds between re-checks of the current place in Excluded.
        /// </summary>
        private const float PlaceEvery = 1f;
        /// <summary>
        /// Minimum seconds between warp attempts in Arrive.
        /// </summary>
        private const float LeapEvery = 0.5f;
        /// <summary>
        /// Random downward probes tried by Ground before it falls back.
        /// </summary>
        private const int LeapTries = 24;
        /// <summary>
        /// Probe rays start this far above the target point and run twice as far down, 40 m up to
        /// 40 m below. The value 40 also reappears as a level default in ApartOfLevel and CalmNow.
        /// </summary>
        private const float FromAbove = 40f;
        /// <summary>
        /// Allowed vertical offset of a salute spot from the player being saluted.
        /// </summary>
        private const float SaluteRise = 3f;
        /// <summary>
        /// The salute warps him onto a 20 to 30 m ring when he starts out too far, then walks for
        /// up to ApproachFor seconds.
        /// </summary>
        private const float ApproachMin = 20f;
        private const float ApproachMax = 30f;
        private const float ApproachFor = 15f;
        /// <summary>
        /// Stop distance of the salute walk, and the radius of the fixed spots Spot tries around
        /// the player.
        /// </summary>
        private const float SaluteAt = 3.5f;
        private const float SaluteFor = 3f;
        /// <summary>
        /// Seconds from the weather's start before steering does anything; a late Run(true)
        /// subtracts the time already elapsed.
        /// </summary>
        private const float BringIn = 10f;

        private const string WarnSound = "Au_CurseHit";
        private const string SaluteSound = "Au_Scoutmaster_Respect";
        /// <summary>
        /// Key under which the spawned Scoutmaster's view ID is recorded, so a later master can
        /// recall and remove it.
        /// </summary>
        private const string RoomKey = "FAsmW";
        private static readonly Color PoofInk = new Color(0.52f, 0.48f, 0.3f, 1f);
        private static readonly Color WarnInk = new Color(0.58f, 0.22f, 0.88f, 1f);
        private static readonly Color WarnDark = new Color(0.06f, 0.02f, 0.1f, 1f);

        /// <summary>
        /// View ID to Time.time of the last grab; Safe reads it to keep recently grabbed players
        /// off the target list.
        /// </summary>
        private static readonly Dictionary<int, float> Thrown = new Dictionary<int, float>();
        /// <summary>
        /// View ID to seconds a player has spent continuously farther than ApartNow from their
        /// nearest neighbour; it resets to 0 as soon as they come closer.
        /// </summary>
        private static readonly Dictionary<int, float> Aside = new Dictionary<int, float>();

        // Decision-tick working set; reused every tick, never reallocated.
        private static readonly List<Character> Alive = new List<Character>();
        /// <summary>
        /// Centre positions captured in Collect, index-aligned with Alive; Gap relies on that
        /// alignment.
        /// </summary>
        private static readonly List<Vector3> AliveAt = new List<Vector3>();
        private static readonly List<Character> Candidates = new List<Character>();

        /// <summary>
        /// Shader property IDs cached once so the per-frame SetFloat calls avoid string lookups.
        /// </summary>
        private static readonly int StrengthKey = Shader.PropertyToID("_Strength");
        private static readonly int GrainKey = Shader.PropertyToID("_GrainMult");

        /// <summary>
        /// Set when a grab happened while two or more players were alive; on Relaxed it denies the
        /// gift.
        /// </summary>
        private static bool _thrownEver;
        private static float _letGoAt;
        /// <summary>
        /// Countdown in seconds before a lone player becomes the target; it is refilled from
        /// CalmNow.
        /// </summary>
        private static float _soloWait;
        private static float _stare;
        private static float _backoff;
        /// <summary>
        /// True from the first frame of a grab until the release is observed while not throwing.
        /// </summary>
        private static bool _held;
        /// <summary>
        /// Marks the first Steer after Run(true), which clears any grab and target left from
        /// earlier.
        /// </summary>
        private static bool _fresh;
        /// <summary>
        /// Set by Sleep so the far-away teleport happens once per sleeping spell; Steer clears it.
        /// </summary>
        private static bool _away;
        private static bool _huntedEver;
        /// <summary>
        /// Remaining arrival delay; Steer returns early while it is positive.
        /// </summary>
        private static float _startIn;
        /// <summary>
        /// Player the salute walks to or looks at; read by Drive while Finale is set.
        /// </summary>
        private static Character _faceTo;
        private static bool _approach;
        /// <summary>
        /// Earliest Time.time for the next Arrive warp attempt.
        /// </summary>
        private static float _leapAt;
        private static Coroutine _finale;
        private static FinalAscentScoutWatch _instance;
        /// <summary>
        /// View ID of a Scoutmaster this client spawned, or -1; Send consumes it.
        /// </summary>
        private static int _brought = -1;

        /// <summary>
        /// Wire runs its lookup once; after that, a null _walk is the marker that binding failed.
        /// </summary>
        private static bool _wired;
        private static Action<Scoutmaster, Vector3, float> _walk;
        private static Action<Scoutmaster, Vector3, float> _climb;
        private static Action<Scoutmaster, Vector3> _look;
        private static Action<Scoutmaster> _reset;
        private static Action<Scoutmaster> _hold;
        /// <summary>
        /// Harmony field references into the Scoutmaster's private state; they are read and written
        /// through the instance passed in.
        /// </summary>
        private static AccessTools.FieldRef<Scoutmaster, float> _tpCounter;
        private static AccessTools.FieldRef<Scoutmaster, bool> _throwing;
        private static AccessTools.FieldRef<Scoutmaster, float> _forcedUntil;
        private static AccessTools.FieldRef<Scoutmaster, float> _chill;

        internal static bool On { get; private set; }
        /// <summary>
        /// True while the salute coroutine runs; Drive then skips normal steering.
        /// </summary>
        internal static bool Finale { get; private set; }

        /// <summary>
        /// Turning on needs the reflected members; turning off does not, so a switch-off still
        /// cleans up when binding failed.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on && !Wire()) { Plugin.Log.LogWarning("[FinalAscent] Watch: vanilla's Scoutmaster no longer fits - the weather stays silent."); return; }
            if (_instance == null)
            {
                var go = new GameObject("FA_ScoutWatch");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentScoutWatch>();
            }
            // Unity's overloaded null check, so a destroyed Scoutmaster counts as not found.
            bool found = Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster existing) && existing != null;
            if (!on)
            {
                bool wasOn = On;
                On = false;
                Mute();
                // If the watch was not running or no Scoutmaster exists, nothing needs sending off
                // beyond the spawned one.
                if (!wasOn || !found) { Send(); return; }   // nothing arrived to be sent off
                // The salute starts on the master client alone, and only when Worthy allows it;
                // any other case has him leave at once.
                if (PhotonNetwork.IsMasterClient && Worthy())
                {
                    Finale = true;
                    _finale = _instance.StartCoroutine(Salute(existing));
                    Plugin.Log.LogInfo("[FinalAscent] Watch over - he comes to salute.");
                }
                else { Leave(existing); Send(); Plugin.Log.LogInfo("[FinalAscent] Watch over - the Scoutmaster leaves."); }
                return;
            }
            // A new watch cancels a salute still in progress before the state is reset.
            if (_finale != null) { _instance.StopCoroutine(_finale); _finale = null; }
            Finale = false; _faceTo = null; _approach = false; _leapAt = 0f;
            Thrown.Clear(); _thrownEver = _huntedEver = false; _letGoAt = 0f;
            Aside.Clear();
            _soloWait = CalmNow(); _stare = 0f; _backoff = 0f; _held = false; _fresh = true; _away = false;
            _placeAt = 0f;
            // A weather already running 4 s leaves 10 - 4 = 6 s of arrival delay; running 0 s or
            // less keeps the full 10 s.
            double open = FinalAscentWeatherApi.RunningFor(Key); _startIn = open > 0 ? Mathf.Max(0f, BringIn - (float)open) : BringIn;
            _hiss = 0f; _wasPrey = false;
            // Clears the vanilla forced-target timer on the existing Scoutmaster.
            if (found) _forcedUntil(existing) = 0f;
            On = true;
            Bring();
            // The warning banner shows only when the weather has run less than BringIn seconds, no
            // encore is showing, this key is not blocked, and Warned allows it.
            if (!FinalAscentWeatherEncore.Showing && !FinalAscentScoutHunt.BlockedFor(Key) && open < BringIn && FinalAscentWeatherApi.Warned(Key, true))
                FinalAscentBanner.Show(FinalAscentText.Get("watch.warn"), WarnInk, FinalAscentLarder.Sound(WarnSound), null, 0f, true, WarnDark);
            Plugin.Log.LogInfo($"{Tag} Watch begins ({FinalAscentWeatherApi.Level(Key)}) - he arrives in {BringIn:0} s; " +
                               $"when apart by {ApartNow():0} m for {GraceNow():0} s, {StareNow():0} s of staring drives him off.");
        }

        /// <summary>
        /// Binds private Scoutmaster methods and fields by name. Any lookup failure is logged and
        /// makes this call and every later one return false.
        /// </summary>
        private static bool Wire()
        {
            if (_wired) return _walk != null;
            _wired = true;
            try
            {
                Type type = typeof(Scoutmaster);
                _walk = AccessTools.MethodDelegate<Action<Scoutmaster, Vector3, float>>(AccessTools.Method(type, "WalkTowards"));
                _climb = AccessTools.MethodDelegate<Action<Scoutmaster, Vector3, float>>(AccessTools.Method(type, "ClimbTowards"));
                _look = AccessTools.MethodDelegate<Action<Scoutmaster, Vector3>>(AccessTools.Method(type, "LookAt"));
                _reset = AccessTools.MethodDelegate<Action<Scoutmaster>>(AccessTools.Method(type, "ResetInput"));
                _hold = AccessTools.MethodDelegate<Action<Scoutmaster>>(AccessTools.Method(type, "HoldPlayer"));
                _tpCounter = AccessTools.FieldRefAccess<Scoutmaster, float>("tpCounter");
                _throwing = AccessTools.FieldRefAccess<Scoutmaster, bool>("isThrowing");
                _forcedUntil = AccessTools.FieldRefAccess<Scoutmaster, float>("targetForcedUntil");
                _chill = AccessTools.FieldRefAccess<Scoutmaster, float>("chillForSeconds");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Watch: " + e.Message);
                _walk = null;
                return false;
            }
        }

        private static float ApartNow()
        {
            // The "apart" option if one is set, otherwise the level default; on Extreme that is
            // DropMax, 25 m.
            return FinalAscentWeatherApi.F(Key, "apart", ApartOfLevel());
        }

        /// <summary>
        /// Default separation in metres: Relaxed 40, Extreme 25, Impossible 20, and 30 for other
        /// levels.
        /// </summary>
        private static float ApartOfLevel()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return FromAbove;
                case ApoLevel.Extreme: return DropMax;
                case ApoLevel.Impossible: return ApproachMin;
                default: return ApproachMax;
            }
        }

        /// <summary>
        /// Seconds a player must stay apart before they can be chosen, from the "grace" option or
        /// the level default.
        /// </summary>
        private static float GraceNow()
        {
            return FinalAscentWeatherApi.F(Key, "grace", GraceOfLevel());
        }

        private static float GraceOfLevel()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return 8f;
                case ApoLevel.Extreme: return 4f;
                case ApoLevel.Impossible: return 3f;
                default: return 5f;
            }
        }

        /// <summary>
        /// How long a grabbed player stays off the target list: Extreme 45 s, Impossible 20 s.
        /// float.MaxValue on other levels makes them safe until the next Run(true) clears Thrown.
        /// </summary>
        private static float SafeNow()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Extreme: return 45f;
                case ApoLevel.Impossible: return 20f;
                default: return float.MaxValue;
            }
        }

        /// <summary>
        /// Random wait before a lone player is hunted: Relaxed 40 to 70 s, Extreme 20 to 40 s,
        /// Impossible 15 to 30 s, other levels 25 to 50 s.
        /// </summary>
        private static float CalmNow()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return UnityEngine.Random.Range(FromAbove, HuntLost);
                case ApoLevel.Extreme: return UnityEngine.Random.Range(ApproachMin, FromAbove);
                case ApoLevel.Impossible: return UnityEngine.Random.Range(DropMin, ApproachMax);
                default: return UnityEngine.Random.Range(DropMax, 50f);
            }
        }

        /// <summary>
        /// Seconds of staring needed to drive him off; the harder levels need longer.
        /// </summary>
        private static float StareNow()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return 2f;
                case ApoLevel.Extreme: return 4f;
                case ApoLevel.Impossible: return 5f;
                default: return 3f;
            }
        }

        /// <summary>
        /// Acts only on the primary Scoutmaster and only when its Character, data and PhotonView
        /// exist.
        /// </summary>
        internal static void Drive(Scoutmaster him)
        {
            if (Player.localPlayer == null) return;
            if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster cur) || cur != him) return;
            var body = him.GetComponent<Character>();
            var pv = him.GetComponent<PhotonView>();
            if (body == null || body.data == null || pv == null) return;

            // During the salute only the owner sets input: it climbs or walks to the saluted
            // player's head, sprinting while more than 8 m away horizontally, or just looks at
            // them when not approaching.
            if (Finale)
            {
                if (pv.IsMine)
                {
                    _reset(him);
                    if (_faceTo != null && _approach)
                    {
                        if (body.data.isClimbing) _climb(him, _faceTo.Head, 1f);
                        else { _walk(him, _faceTo.Head, 1f); body.input.sprintIsPressed = Flat(body.Center, _faceTo.Center) > 8f; }
                    }
                    else if (_faceTo != null) _look(him, _faceTo.Head);
                }
                return;
            }
            // Asleep during calm weather or while the hunt blocks this key. The owner then
            // teleports him away, and every client fades the glow to zero.
            bool asleep = FinalAscentWeatherCalm.Now || FinalAscentScoutHunt.BlockedFor(Key);
            if (pv.IsMine)
            {
                if (asleep) Sleep(him, body);
                else Steer(him, body);
            }
            // Runs for every client, not only the owner, so each viewer gets their own glow and
            // see-range.
            Show(him, body, asleep);
        }

        private static float _placeAt;
        private static bool _excluded;

        /// <summary>
        /// Never excluded while this weather owns the run. Otherwise the place is re-read at most
        /// once per PlaceEvery seconds unless now forces a check, and four places count as
        /// excluded.
        /// </summary>
        static bool Excluded(bool now = false)
        {
            if (FinalAscentWeatherApi.Owns(Key)) { _excluded = false; return false; }
            if (now || Time.time >= _placeAt)
            {
                _placeAt = Time.time + PlaceEvery;
                var p = FinalAscentPlace.Current();
                _excluded = p == Place.Kiln || p == Place.Gloom || p == Place.Citadel || p == Place.Nadir;
            }
            return _excluded;
        }

        private static float _hiss;
        private static bool _wasPrey;
        private static AudioSource _voice;

        /// <summary>
        /// Picks a target glow for the current viewer. As prey it is max(0.45, InverseLerp(50, 5,
        /// d)), so d = 27.5 gives 0.5; within Presence it is 0.22 or 0.28, plus 0.1 on Impossible.
        /// It also sets the viewer's myersDistance and eases the material strength toward the
        /// target.
        /// </summary>
        static void Show(Scoutmaster him, Character body, bool asleep)
        {
            var viewer = FinalAscentViewer.Viewer;
            float hiss = 0f;
            bool prey = false;
            if (!asleep && viewer != null && viewer.data != null && !viewer.data.dead)
            {
                float d = Vector3.Distance(body.Center, viewer.Center);
                prey = him.currentTarget == viewer;
                float seeRange = 0f;
                if (prey)
                {
                    hiss = Mathf.Max(HissPrey, Mathf.InverseLerp(50f, 5f, d));
                    // While the viewer is prey, the see-range follows the actual distance, clamped
                    // to 1 to 20 m.
                    seeRange = Mathf.Clamp(d, 1f, 20f);
                }
                else if (d < Presence)
                {
                    hiss = (him.currentTarget != null ? HissHunt : HissWatch) + (FinalAscentWeatherApi.Impossible(Key) ? HissHard : 0f);
                    seeRange = him.currentTarget != null ? 20f : Lost;
                }
                if (seeRange > 0f) viewer.data.myersDistance = seeRange;
            }
            // The deed fires once, on the frame the local player becomes prey, because _wasPrey
            // tracks the previous frame.
            if (prey && !_wasPrey && viewer == Character.localCharacter) FinalAscentWeatherApi.Deed(Key, 206, 1f);
            _wasPrey = prey;
            _hiss = Mathf.MoveTowards(_hiss, hiss, Time.deltaTime * HissPace);
            if (him.mat != null)
            {
                him.mat.SetFloat(StrengthKey, _hiss);
                // Grain is turned off when the game's photosensitivity setting is on.
                him.mat.SetFloat(GrainKey, GUIManager.instance != null && GUIManager.instance.photosensitivity ? 0f : 1f);
            }
        }

        /// <summary>
        /// Owner-side decision tick. Order matters: reset input, first-tick cleanup, exclusion,
        /// arrival delay, collecting players, grab handling, the release check, and only then
        /// target choice.
        /// </summary>
        static void Steer(Scoutmaster him, Character body)
        {
            float dt = Time.deltaTime;
            _tpCounter(him) += dt;
            _reset(him);
            if (_fresh)
            {
                _fresh = false;
                // On the first tick after Run(true), tpCounter is set to 10, any grab is released
                // and the target is cleared.
                _tpCounter(him) = 10f;
                if (body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
                Aim(him, null);
            }
            // An excluded place is treated like sleep, which teleports him away once.
            if (Excluded()) { Sleep(him, body); return; }
            // Cleared so the next Sleep or excluded spell teleports him again.
            _away = false;
            if (_startIn > 0f) { _startIn -= dt; return; }
            Collect();
            Character target = him.currentTarget;
            // With no living, conscious players, the target is dropped and nothing else runs.
            if (Alive.Count == 0)
            {
                if (target != null) Aim(him, null);
                return;
            }
            if (body.data.grabJoint != null)
            {
                // Retargets to whoever is actually in the grab joint if that differs from the
                // current target.
                Character held = Held(body);
                if (held != null && held != target) { Aim(him, held); target = held; }
                if (target != null)
                {
                    // First frame of a grab: the time is stamped in Thrown so Safe excludes this
                    // player, and _thrownEver is set only with two or more alive.
                    if (!_held)
                    {
                        _held = true;
                        Thrown[Id(target)] = Time.time;
                        if (Alive.Count >= 2) _thrownEver = true;
                        _letGoAt = Time.time + HoldOnly;
                        if (FinalAscentWeatherApi.Impossible(Key)) FinalAscentScoutWatchSync.Send(2, Id(target));
                        Plugin.Detail("[FinalAscent] Watch: " + target.characterName + " grabbed.");
                    }
                    // Outside Relaxed he keeps holding through vanilla HoldPlayer each tick. On
                    // Relaxed he unattaches after HoldOnly and makes the target fall.
                    if (!FinalAscentWeatherApi.Relaxed(Key)) { _hold(him); return; }
                    if (Time.time >= _letGoAt)
                    {
                        body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
                        target.refs.view.RPC("RPCA_Fall", RpcTarget.All, 2f, 0f);
                    }
                }
                return;
            }
            // Release seen and not mid-throw: start the backoff, refill the solo wait and clear
            // the target, ending this tick.
            if (_held && !_throwing(him))
            {
                _held = false;
                _backoff = Backoff;
                _soloWait = CalmNow();
                Aim(him, null);
                return;
            }
            // Nightmare uses its own chooser; otherwise two or more living players use the group
            // rule and a single player uses the solo rule.
            Character prey = FinalAscentWeatherApi.Nightmare(Key) ? NightPrey(him, body)
                : Alive.Count >= 2 ? GroupPrey(him, dt)
                : SoloPrey(him, body, Alive[0], dt);
            if (prey != target)
            {
                if (target != null) Plugin.Detail("[FinalAscent] Watch: hunt on " + target.characterName + " over.");
                if (prey != null)
                {
                    Plugin.Detail("[FinalAscent] Watch: hunt on " + prey.characterName + ".");
                    // A hunt counts for Worthy only if more than one player character exists.
                    if (PlayerHandler.GetAllPlayerCharacters().Count > 1) _huntedEver = true;
                }
                Aim(him, prey);
                target = prey;
            }
            if (target != null) { Hunt(him, body, target); return; }
            Watch(him, body, dt);
        }

        /// <summary>
        /// Updates each player's Aside time from their nearest-neighbour gap. A player qualifies
        /// once apart for GraceNow seconds, not safe, not at a fire and not spared. The current
        /// target is kept while it still qualifies; otherwise the widest gap wins.
        /// </summary>
        static Character GroupPrey(Scoutmaster him, float dt)
        {
            Candidates.Clear();
            Character best = null;
            float bestGap = 0f;
            for (int i = 0; i < Alive.Count; i++)
            {
                Character who = Alive[i];
                int id = Id(who);
                float gap = Gap(i);
                Aside.TryGetValue(id, out float aside);
                // For example, on Extreme (apart 25 m, grace 4 s) a player 30 m from everyone
                // qualifies after 4 s, and coming within 25 m resets the count.
                Aside[id] = gap > ApartNow() ? aside + dt : 0f;
                if (Safe(id) || Aside[id] < GraceNow() || AtFire(who) || Spared(who)) continue;
                Candidates.Add(who);
                // Gaps within 0.5 m of each other count as a tie, and the higher player wins it.
                if (best == null || gap > bestGap + 0.5f || Mathf.Abs(gap - bestGap) <= 0.5f && who.Center.y > best.Center.y)
                {
                    best = who;
                    bestGap = gap;
                }
            }
            if (him.currentTarget != null && Candidates.Contains(him.currentTarget)) return him.currentTarget;
            return best;
        }

        /// <summary>
        /// Single player. While hunted, staring adds time; looking away subtracts it, or resets it
        /// on Impossible. Reaching StareNow seconds or standing at a fire ends the hunt with a
        /// backoff and a fresh wait.
        /// </summary>
        static Character SoloPrey(Scoutmaster him, Character body, Character me, float dt)
        {
            if (Spared(me)) { _stare = 0f; return null; }
            if (him.currentTarget == me)
            {
                _stare = Stared(body, me) ? _stare + dt : FinalAscentWeatherApi.Impossible(Key) ? 0f : Mathf.Max(0f, _stare - dt);
                bool fire = AtFire(me);
                if (_stare < StareNow() && !fire) return me;
                _stare = 0f;
                _backoff = Backoff;
                _soloWait = CalmNow();
                Plugin.Detail("[FinalAscent] Watch: " + (fire ? "at the fire" : "stared at") + " - he keeps his distance again.");
                return null;
            }
            _stare = 0f;
            // _backoff is counted down only in Watch, so while it is positive the solo wait is
            // paused.
            if (_backoff > 0f) return null;
            _soloWait -= dt;
            // A wait that has run out while the player stands at a fire stays at or below zero, so
            // the hunt starts as soon as they leave the fire.
            if (_soloWait <= 0f && !AtFire(me)) return me;
            return null;
        }

        /// <summary>
        /// Nightmare rule: any player staring at him clears the target for that tick. Otherwise he
        /// keeps a valid current target or takes the nearest player who is neither safe nor spared;
        /// grace and fires are ignored.
        /// </summary>
        static Character NightPrey(Scoutmaster him, Character body)
        {
            for (int i = 0; i < Alive.Count; i++)
                if (Stared(body, Alive[i])) return null;
            Character cur = him.currentTarget;
            if (cur != null && Alive.Contains(cur) && !Safe(Id(cur)) && !Spared(cur)) return cur;
            Character best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                Character who = Alive[i];
                if (Safe(Id(who)) || Spared(who)) continue;
                float d = Vector3.Distance(body.Center, who.Center);
                if (d < bestDist) { best = who; bestDist = d; }
            }
            return best;
        }

        static bool Spared(Character who)
        {
            return FinalAscentWeatherApi.Spares(who, Key);
        }

        static bool Safe(int id)
        {
            // Safe while less than SafeNow seconds have passed since the last grab; on Impossible,
            // a player grabbed at t = 100 is safe until t = 120.
            return Thrown.TryGetValue(id, out float at) && Time.time - at < SafeNow();
        }

        static bool AtFire(Character who)
        {
            // Fires give no protection on Impossible.
            if (FinalAscentWeatherApi.Impossible(Key) || who == null) return false;
            List<Campfire> fires = FinalAscentFlood.Fires();
            for (int i = 0; i < fires.Count; i++)
            {
                Campfire fire = fires[i];
                if (fire == null || !fire.Lit) continue;
                // The fire's morale radius, capped at 15 m, is used when positive; otherwise
                // FireReach, 8 m.
                float reach = fire.moraleBoostRadius > 0f ? Mathf.Min(fire.moraleBoostRadius, 15f) : FireReach;
                if (Vector3.Distance(fire.transform.position, who.Center) <= reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the client whose local character has this view ID and drops the held item,
        /// unless its slot's prefab marks it as not droppable; then it equips nothing.
        /// </summary>
        internal static void Dropped(int id)
        {
            Character me = Character.localCharacter;
            if (me == null || me.photonView == null || me.photonView.ViewID != id || me.data == null || me.refs == null
                || me.refs.items == null || me.player == null || me.data.currentItem == null) return;
            Optionable<byte> slot = me.refs.items.currentSelectedSlot;
            if (!slot.IsSome) return;
            ItemSlot itemSlot = me.player.GetItemSlot(slot.Value);
            if (itemSlot == null || itemSlot.prefab != null && !itemSlot.prefab.UIData.canDrop) return;
            Item item = me.data.currentItem;
            me.refs.view.RPC("DropItemRpc", RpcTarget.All, 0f, slot.Value, item.transform.position, Vector3.zero, item.transform.rotation, itemSlot.data, false);
            me.refs.items.EquipSlot(Optionable<byte>.None);
        }

        /// <summary>
        /// With no target, keeps the nearest player between Near and Far: beyond Lost he warps back
        /// near the anchor player, too close he moves Lead metres straight away from them, and
        /// beyond Far he walks toward them.
        /// </summary>
        static void Watch(Scoutmaster him, Character body, float dt)
        {
            Character near = Closest(body, out float dist);
            if (near == null) return;
            if (dist > Lost) { Arrive(body, Anchor(), DropMin, DropMax); return; }
            // Backoff is read before being counted down, so a backoff that ends on this tick still
            // widens the retreat distance to ShyAt and sprints once more.
            bool backing = _backoff > 0f;
            _backoff = Mathf.Max(0f, _backoff - dt);
            if (dist < (backing ? ShyAt : Near))
            {
                Vector3 away = (body.Center - near.Center).normalized;
                Vector3 to = body.Center + away * Lead;
                if (body.data.isClimbing) { _climb(him, to, 1f); return; }
                _walk(him, to, 1f);
                body.input.sprintIsPressed = backing;
                return;
            }
            _look(him, near.Head);
            if (dist > Far) _walk(him, near.Head, 1f);
        }

        /// <summary>
        /// Beyond HuntLost he warps onto a 35 to 45 m ring around the target. While climbing he
        /// climbs toward them and lets go when they are below and in clear line; on the ground he
        /// walks, sprints inside 15 m and presses the secondary-use input inside 3 m.
        /// </summary>
        static void Hunt(Scoutmaster him, Character body, Character prey)
        {
            float dist = Vector3.Distance(body.Center, prey.Center);
            if (dist > HuntLost) { Arrive(body, prey, HuntDropMin, HuntDropMax); return; }
            if (body.data.isClimbing)
            {
                _climb(him, prey.Head, 1f);
                if (prey.Center.y < body.Center.y && Clear(body.Center, prey.Center))
                    body.refs.climbing.StopClimbing();
                return;
            }
            _look(him, prey.Head);
            _walk(him, prey.Head, 1f);
            body.input.sprintIsPressed = dist < SprintAt;
            // The press needs more than 1 s since climbing, solid ground, and a target that is not
            // spared.
            if (dist < GrabAt && body.data.sinceClimb > 1f && body.data.isGrounded && !Spared(prey))
                body.input.useSecondaryIsPressed = true;
        }

        /// <summary>
        /// The guard makes this run once per sleeping spell: it releases any grab, clears the
        /// target, sets tpCounter to 10 and uses the vanilla far-away teleport.
        /// </summary>
        static void Sleep(Scoutmaster him, Character body)
        {
            if (_away) return;
            _away = true;
            _held = false;
            if (body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            if (him.currentTarget != null) Aim(him, null);
            _tpCounter(him) = 10f;
            him.TeleportFarAway();
        }

        /// <summary>
        /// Every client zeroes its glow. Only the view's owner then releases, clears the target,
        /// sets chillForSeconds to 30 and tpCounter to 0, optionally puffs, and warps him to (0, 0,
        /// 5000).
        /// </summary>
        static void Leave(Scoutmaster him, bool poof = false)
        {
            _hiss = 0f;
            if (him.mat != null) him.mat.SetFloat(StrengthKey, 0f);
            var pv = him.GetComponent<PhotonView>();
            var body = him.GetComponent<Character>();
            if (pv == null || !pv.IsMine || body == null) return;
            if (body.data != null && body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            Aim(him, null);
            _chill(him) = 30f;
            _tpCounter(him) = 0f;
            if (poof) FinalAscentScoutWatchSync.Puff(body.Center);
            body.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(0f, 0f, 5000f), false);
            body.refs.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
            him.discovered = null;
        }

        static void Mute()
        {
            // Silences the fear music on every MyresAmbience found in the loaded scenes.
            foreach (MyresAmbience ambience in FindObjectsByType<MyresAmbience>(FindObjectsSortMode.None))
            {
                if (ambience != null && ambience.fearMusic != null) ambience.fearMusic.volume = 0f;
            }
        }

        /// <summary>
        /// Decides whether the salute happens. The "gift" option can forbid it, and Nightmare, an
        /// encore, a blocked key or an excluded place (checked immediately) rule it out. A single
        /// player always qualifies; with more, non-Relaxed levels need that nobody was hunted and
        /// Relaxed needs that nobody was grabbed.
        /// </summary>
        static bool Worthy()
        {
            if (FinalAscentWeatherApi.Has(Key, "gift") && !FinalAscentWeatherApi.B(Key, "gift", true)) return false;
            if (FinalAscentWeatherApi.Nightmare(Key) || FinalAscentWeatherEncore.Showing || FinalAscentScoutHunt.BlockedFor(Key) || Excluded(true)) return false;
            if (PlayerHandler.GetAllPlayerCharacters().Count <= 1) return true;
            if (!FinalAscentWeatherApi.Relaxed(Key)) return !_huntedEver;
            return !_thrownEver;
        }

        /// <summary>
        /// Salute sequence: warp within 20 to 30 m if more than Lost away, preferring an unseen
        /// spot. Then approach for up to 15 s, puff-warp to a facing spot if still beyond 5.5 m,
        /// broadcast the salute, wait SaluteFor, and drop a gift except on Impossible.
        /// </summary>
        static IEnumerator Salute(Scoutmaster him)
        {
            Character body = him != null ? him.GetComponent<Character>() : null;
            Collect();
            // The saluted player is the one nearest the group's centre.
            Character heart = Alive.Count > 0 ? Anchor() : null;
            if (body == null || heart == null) { End(him, false); yield break; }
            if (body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            Aim(him, null);
            _faceTo = heart;
            Vector3 spot;
            if (Vector3.Distance(body.Center, heart.Center) > Lost)
            {
                if (Ground(heart, ApproachMin, ApproachMax, DropHeight, true, false, out spot)
                    || Ground(heart, ApproachMin, ApproachMax, DropHeight, false, false, out spot))
                    Warp(body, spot, false);
            }
            yield return new WaitForSeconds(0.4f);
            _approach = true;
            float left = ApproachFor;
            // The walk itself is done by Drive through _faceTo and _approach; this loop only waits
            // for arrival or the time limit.
            while (left > 0f && him != null && heart != null && Vector3.Distance(body.Center, heart.Center) > SaluteAt)
            {
                left -= Time.deltaTime;
                yield return null;
            }
            _approach = false;
            // Each wait can outlive the Scoutmaster or the player, so every step checks again and
            // ends without a puff if either is gone.
            if (him == null || heart == null) { End(him, false); yield break; }
            if (Vector3.Distance(body.Center, heart.Center) > 5.5f && Spot(heart, out spot))
            {
                Warp(body, spot, true);
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(0.3f);
            if (him == null) { End(null, false); yield break; }
            // Sync message 1 carries the Scoutmaster's view ID.
            FinalAscentScoutWatchSync.Send(1, body.refs.view.ViewID);
            yield return new WaitForSeconds(SaluteFor);
            if (him == null) { End(null, false); yield break; }
            if (!FinalAscentWeatherApi.Impossible(Key)) Gift(body.Center);
            End(him, true);
        }

        /// <summary>
        /// Clears the finale state before Leave so Drive stops approaching, then disposes of any
        /// spawned Scoutmaster.
        /// </summary>
        static void End(Scoutmaster him, bool poof)
        {
            _faceTo = null;
            _approach = false;
            _finale = null;
            Finale = false;
            if (him != null) Leave(him, poof);
            Send();
        }

        /// <summary>
        /// Tries eight fixed directions around the player's horizontal look direction, front first,
        /// each SaluteAt metres out. A spot must lie within SaluteRise of their height and be in
        /// clear line from their head; otherwise a random visible spot 3.5 to 7 m away is tried.
        /// </summary>
        static bool Spot(Character heart, out Vector3 spot)
        {
            Vector3 forward = heart.data.lookDirection;
            forward.y = 0f;
            // A look direction nearly straight up or down leaves no horizontal part, so world
            // forward is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            float[] angles = { 0f, 40f, -40f, 80f, -80f, 130f, -130f, 180f };
            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, angles[i], 0f) * forward;
                Vector3 from = heart.Center + dir * SaluteAt + Vector3.up * FromAbove;
                RaycastHit hit = Line(from, from + Vector3.down * FromAbove * 2f);
                if (hit.transform == null || Mathf.Abs(hit.point.y - heart.Center.y) > SaluteRise) continue;
                Vector3 at = hit.point + Vector3.up;
                if (!Clear(heart.Head, at + Vector3.up * 0.5f)) continue;
                spot = at;
                return true;
            }
            return Ground(heart, SaluteAt, 7f, SaluteRise, false, true, out spot);
        }

        static void Gift(Vector3 where)
        {
            // Casts from 1 m above down to 6 m below and places the item 0.5 m above the hit, or
            // 0.5 m above the position when nothing is hit.
            RaycastHit hit = Line(where + Vector3.up, where + Vector3.down * 6f);
            Vector3 at = (hit.transform != null ? hit.point : where) + Vector3.up * 0.5f;
            // Holds "?" until an item is picked, so the failure log always has a name to print.
            string label = "?";
            try
            {
                GameObject item = FinalAscentBallLoot.Swap(LootData.GetRandomItem(SpawnPool.RespawnChest, false), SpawnPool.RespawnChest);
                if (item == null)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Watch: the statue bag is empty.");
                    return;
                }
                label = item.name;
                // Spawned as a room item with a random yaw.
                PhotonNetwork.InstantiateItemRoom(item.name, at, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), true);
                Plugin.Log.LogInfo("[FinalAscent] Watch: saluted - left '" + item.name + "' behind.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Watch: '" + label + "' could not be placed (" + e.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Looks the body up by view ID; without it, or without the host object, nothing happens.
        /// The sound plays through one lazily created 2D source when the listener is within
        /// Presence, and then the salute pose runs for SaluteFor seconds.
        /// </summary>
        internal static void Saluted(int id)
        {
            PhotonView view = PhotonView.Find(id);
            Character body = view != null ? view.GetComponent<Character>() : null;
            if (body == null || _instance == null) return;
            AudioClip clip = FinalAscentLarder.Sound(SaluteSound);
            if (clip != null && Vector3.Distance(FinalAscentViewer.Ear, body.Center) < Presence)
            {
                if (_voice == null)
                {
                    _voice = _instance.gameObject.AddComponent<AudioSource>();
                    _voice.spatialBlend = 0f;
                    _voice.playOnAwake = false;
                    _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                }
                _voice.PlayOneShot(clip);
            }
            FinalAscentScoutSalute.Begin(_instance, body, SaluteFor);
        }

        /// <summary>
        /// Tints a copy of the local character's poof particles with PoofInk, destroys it after 4 s
        /// and plays the local poof sounds at the point.
        /// </summary>
        internal static void Poofed(Vector3 at)
        {
            FinalAscentScoutSalute.Poofed(at);
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.poof == null) return;
            ParticleSystem poof = Instantiate(me.refs.poof, at, Quaternion.identity);
            ParticleSystem.MainModule main = poof.main;
            main.startColor = PoofInk;
            poof.Play(true);
            Destroy(poof.gameObject, 4f);
            if (me.poofSFX != null)
            {
                for (int i = 0; i < me.poofSFX.Length; i++)
                    if (me.poofSFX[i] != null) me.poofSFX[i].Play(at);
            }
        }

        /// <summary>
        /// Alive holds players who exist, are neither dead nor fully passed out, and have a
        /// PhotonView; AliveAt stores their centres at the same indices.
        /// </summary>
        static void Collect()
        {
            Alive.Clear();
            AliveAt.Clear();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.data.dead || who.data.fullyPassedOut || who.photonView == null) continue;
                Alive.Add(who);
                AliveAt.Add(who.Center);
            }
        }

        /// <summary>
        /// Distance from the player at index to their nearest other player, compared squared and
        /// rooted once. It is float.MaxValue when they are alone.
        /// </summary>
        static float Gap(int index)
        {
            Vector3 at = AliveAt[index];
            float best = float.MaxValue;
            for (int i = 0; i < AliveAt.Count; i++)
                if (i != index) best = Mathf.Min(best, (AliveAt[i] - at).sqrMagnitude);
            return best < float.MaxValue ? Mathf.Sqrt(best) : float.MaxValue;
        }

        /// <summary>
        /// Returns null and leaves far at float.MaxValue when Alive is empty.
        /// </summary>
        static Character Closest(Character body, out float far)
        {
            Character best = null;
            far = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                float d = Vector3.Distance(Alive[i].Center, body.Center);
                if (d < far) { far = d; best = Alive[i]; }
            }
            return best;
        }

        /// <summary>
        /// The player nearest the average position of all living players. Callers reach it only
        /// with Alive non-empty, because the average divides by the count.
        /// </summary>
        static Character Anchor()
        {
            Vector3 middle = Vector3.zero;
            for (int i = 0; i < Alive.Count; i++) middle += Alive[i].Center;
            middle /= Alive.Count;
            Character best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                float d = Vector3.Distance(Alive[i].Center, middle);
                if (d < bestDist) { bestDist = d; best = Alive[i]; }
            }
            return best;
        }

        /// <summary>
        /// Staring needs him within 80 m of the player's head, within 20 degrees of their look
        /// direction, and no terrain in between.
        /// </summary>
        static bool Stared(Character body, Character me)
        {
            Vector3 toHim = body.Center - me.Head;
            if (toHim.magnitude > StareReach || Vector3.Angle(me.data.lookDirection, toHim) > StareCone) return false;
            return Clear(me.Head, body.Center);
        }

        /// <summary>
        /// Throttled to one try per LeapEvery; an unseen spot is tried first, then any spot.
        /// </summary>
        static void Arrive(Character body, Character heart, float min, float max)
        {
            if (heart == null || Time.time < _leapAt) return;
            _leapAt = Time.time + LeapEvery;
            if (Ground(heart, min, max, DropHeight, true, false, out Vector3 spot)
                || Ground(heart, min, max, DropHeight, false, false, out spot))
                Warp(body, spot, false);
        }

        /// <summary>
        /// On the airport, when this weather owns the run, indoor spots are tried first. Then 24
        /// random probes each pick a direction and a distance in [min, max], cast down from 40 m
        /// above, and reject no-hit or height offsets over rise. Hidden rejects spots any player
        /// sees; shown requires a clear line from the player's head.
        /// </summary>
        static bool Ground(Character heart, float min, float max, float rise, bool hidden, bool shown, out Vector3 spot)
        {
            bool owns = FinalAscentWeatherApi.Owns(Key);
            if (owns && FinalAscentPlace.AtAirport() && Indoors(heart, min, max, rise, hidden, out spot)) return true;
            for (int i = 0; i < LeapTries; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                Vector3 from = heart.Center + dir * UnityEngine.Random.Range(min, max) + Vector3.up * FromAbove;
                RaycastHit hit = Line(from, from + Vector3.down * FromAbove * 2f);
                if (hit.transform == null || Mathf.Abs(hit.point.y - heart.Center.y) > rise) continue;
                // The spot is 1 m above the hit point so the body is not placed inside the ground.
                Vector3 at = hit.point + Vector3.up;
                if (hidden && Seen(at)) continue;
                if (shown && !Clear(heart.Head, at + Vector3.up * 0.5f)) continue;
                spot = at;
                return true;
            }
            // Indoor spots are a fallback when every probe fails; with no spot at all the result
            // is zero and false.
            if (owns && Indoors(heart, min, max, rise, hidden, out spot)) return true;
            spot = Vector3.zero;
            return false;
        }

        static bool Indoors(Character heart, float min, float max, float rise, bool hidden, out Vector3 spot)
        {
            for (int i = 0; i < 12; i++)
            {
                // Up to 12 attempts from FinalAscentScoutHunt.Indoor, rejecting seen spots when
                // hidden is set.
                if (FinalAscentScoutHunt.Indoor(heart, min, max, rise, out Vector3 at) && (!hidden || !Seen(at)))
                {
                    spot = at;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        static bool Seen(Vector3 pos)
        {
            for (int i = 0; i < Alive.Count; i++)
            {
                Character who = Alive[i];
                // Seen means within 80 degrees of some living player's look direction (a
                // 160-degree cone) and in clear line of their head.
                if (Vector3.Angle(pos - who.Head, who.data.lookDirection) < 80f && Clear(who.Head, pos)) return true;
            }
            return false;
        }

        static void Warp(Character body, Vector3 spot, bool poof)
        {
            if (poof) FinalAscentScoutWatchSync.Puff(spot);
            // The warp and the climb stop go to all clients.
            body.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
            body.refs.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
        }

        static RaycastHit Line(Vector3 from, Vector3 to)
        {
            // Checks only the terrain-map layer and ignores triggers.
            return HelperFunctions.LineCheck(from, to, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        }

        static bool Clear(Vector3 from, Vector3 to)
        {
            return Line(from, to).transform == null;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// The character owning the rigidbody on the other end of the grab joint, or null.
        /// </summary>
        static Character Held(Character body)
        {
            Rigidbody rb = body.data.grabJoint != null ? body.data.grabJoint.connectedBody : null;
            return rb != null ? rb.GetComponentInParent<Character>() : null;
        }

        static int Id(Character who)
        {
            // Falls back to the instance ID when a character has no PhotonView.
            return who.photonView != null ? who.photonView.ViewID : who.GetInstanceID();
        }

        /// <summary>
        /// Sends the current target to a single player; it returns 1 when sent and 0 otherwise.
        /// </summary>
        internal static int CatchUp(Photon.Realtime.Player to)
        {
            if (!On || to == null || !Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) || him == null || him.currentTarget == null || him.currentTarget.photonView == null) return 0;
            PhotonView view = him.GetComponent<PhotonView>();
            if (view == null) return 0;
            view.RPC("RPCA_SetCurrentTarget", to, him.currentTarget.photonView.ViewID, 0f);
            return 1;
        }

        static void Aim(Scoutmaster him, Character who)
        {
            var pv = him.GetComponent<PhotonView>();
            // -1 tells all clients there is no target.
            if (pv != null) pv.RPC("RPCA_SetCurrentTarget", RpcTarget.All, who == null ? -1 : who.photonView.ViewID, 0f);
        }

        /// <summary>
        /// Master client only, not while blocked, and only if no Scoutmaster exists and a local
        /// character does. He spawns 300 m along +z from that character, and his view ID is
        /// recorded under RoomKey for later recall.
        /// </summary>
        static void Bring()
        {
            if (!PhotonNetwork.IsMasterClient || FinalAscentScoutHunt.BlockedFor(Key)) return;
            if (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster found) && found != null || Character.localCharacter == null) return;
            Vector3 home = Character.localCharacter.Center + new Vector3(0f, 0f, 300f);
            GameObject obj = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", home, Quaternion.identity, 0, null);
            if (obj == null) { Plugin.Log.LogWarning("[FinalAscent] Watch: Scoutmaster could not be placed."); return; }
            var body = obj.GetComponent<Character>();
            if (body != null && body.data != null) body.data.spawnPoint = obj.transform;
            var view = obj.GetComponentInChildren<PhotonView>(true);
            _brought = view != null ? view.ViewID : -1;
            FinalAscentBroughtScout.Remember(RoomKey, _brought);
            Plugin.Detail($"{Tag} Watch: Scoutmaster placed for the duration (number {_brought}).");
        }

        /// <summary>
        /// With the watch on and several players, both flags are set, so Worthy denies the salute
        /// for a multiplayer group. The recorded Scoutmaster is kept if the watch is on; otherwise
        /// it is destroyed, through Vanish when a host object exists.
        /// </summary>
        internal static void Adopt()
        {
            if (On && PlayerHandler.GetAllPlayerCharacters().Count > 1)
            {
                _huntedEver = true;
                _thrownEver = true;
            }
            int number = FinalAscentBroughtScout.Recall(RoomKey);
            if (number < 0) return;
            if (On)
            {
                _brought = number;
                Plugin.Log.LogInfo($"{Tag} Watch: took over the Scoutmaster brought by the old host (number {number}).");
                return;
            }
            if (_instance != null) { _instance.StartCoroutine(Vanish(number)); return; }
            PhotonView view = PhotonView.Find(number);
            if (view != null)
            {
                PhotonNetwork.Destroy(view.gameObject);
                FinalAscentBroughtScout.Forget(RoomKey, number);
            }
        }

        /// <summary>
        /// Hands the spawned ID off once; a client that is not the master just forgets it.
        /// </summary>
        static void Send()
        {
            if (_brought < 0) return;
            int number = _brought;
            _brought = -1;
            if (PhotonNetwork.IsMasterClient && _instance != null) _instance.StartCoroutine(Vanish(number));
        }

        /// <summary>
        /// Waits 3 s, destroys the view if this client is still master, and clears the record
        /// either way.
        /// </summary>
        static IEnumerator Vanish(int id)
        {
            yield return new WaitForSeconds(3f);
            PhotonView view = PhotonView.Find(id);
            if (view != null && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(view.gameObject);
            FinalAscentBroughtScout.Forget(RoomKey, id);
        }
    }
}
