/*
 * Drives the game's Scoutmaster as a weather effect that hunts climbers who stray from the party.
 * Run turns it on or off: turning on resets all shared static state and, on the master, places a
 * Scoutmaster when none exists; turning off either starts the Salute coroutine or warps him away,
 * and then removes the one that was placed. On every frame Drive gives the owning machine Steer,
 * which collects the living players, picks prey by the Wrath, Nightmare, group or solo rule and
 * then runs Hunt or Watch; every machine runs Show for the hiss. All state is static and shared,
 * and the single host GameObject only runs coroutines and carries the salute AudioSource. Wire
 * must succeed before any steering delegate is used, because Run refuses to turn on without it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Watch: the Scoutmaster hunts whoever strays from the party. Apart long enough, he
    /// picks the one furthest from everyone and closes in; far from everyone he arrives near
    /// them. A lone climber is hunted after a calm spell and drives him off by staring at him.
    /// When the weather ends he may come to salute and leave something behind.
    ///
    /// Steering runs only on the machine that owns him; the hiss is shown on every machine.
    /// </summary>
    internal sealed class FinalAscentScoutWatch : MonoBehaviour
    {
        /// <summary>
        /// Identifier this effect hands to the weather API, the place checks and the rest checks;
        /// every level, option and ownership lookup goes through it.
        /// </summary>
        internal const string Key = "watch";
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Seconds a Relaxed grab lasts before Steer releases the player; the same value is also
        /// one of the choices passed to FinalAscentFierce.Pick for WrathGrace.
        /// </summary>
        private const float HoldOnly = 1.5f;
        /// <summary>
        /// Added to the near-hiss target on Impossible, so 0.22 becomes 0.32 and 0.28 becomes 0.38.
        /// </summary>
        private const float HissHard = 0.1f;
        /// <summary>
        /// Fallback reach of a lit fire whose moraleBoostRadius is not positive.
        /// </summary>
        private const float FireReach = 8f;
        private const float Lead = 10f;
        /// <summary>
        /// Hiss targets in Show: near him while he has no target, near him while he hunts someone
        /// else, and the floor for the prey, which ramps further toward 1 as he closes in.
        /// </summary>
        private const float HissWatch = 0.22f;
        private const float HissHunt = 0.28f;
        private const float HissPrey = 0.45f;
        private const float HissPace = 0.5f;
        /// <summary>
        /// Values written to the viewer's myersDistance when near him but not the prey: 45 while he
        /// has no target, 20 while he hunts someone else.
        /// </summary>
        private const float MusicQuiet = 45f;
        private const float MusicLoud = 20f;
        /// <summary>
        /// Largest height difference Spot accepts between a candidate ground point and the
        /// climber's centre.
        /// </summary>
        private const float SaluteRise = 3f;
        /// <summary>
        /// Ring of 20 to 30 m used when the salute warps him closer, and the walk toward the
        /// climber is cut off after 15 s at most.
        /// </summary>
        private const float ApproachMin = 20f;
        private const float ApproachMax = 30f;
        private const float ApproachFor = 15f;
        /// <summary>
        /// The approach ends within 3.5 m of the climber, and Spot searches at this radius in front
        /// of them.
        /// </summary>
        private const float SaluteAt = 3.5f;
        /// <summary>
        /// Length of the salute, also reused as the delay in Vanish before a placed Scoutmaster is
        /// destroyed.
        /// </summary>
        private const float SaluteFor = 3f;
        /// <summary>
        /// Room key under which the placed Scoutmaster's view id is remembered through
        /// FinalAscentBroughtScout, so Adopt on a new host can recall it.
        /// </summary>
        private const string RoomKey = "FAsmW";
        /// <summary>
        /// Wrath's apart threshold is this fraction of ApartNow; with the normal 30 m a player
        /// counts as apart beyond 18 m.
        /// </summary>
        private const float WrathApart = 0.6f;
        /// <summary>
        /// Huddle radii with hysteresis: a group must come within 6 m of its mean to count as
        /// huddled, and only stops when someone goes past 8 m.
        /// </summary>
        private const float HuddleAt = 6f;
        private const float HuddleLeave = 8f;
        /// <summary>
        /// Wrath hops wait a random 12 to 20 s; a failed hop is retried after 2 s.
        /// </summary>
        private const float HopMin = 12f;
        private const float HopMax = 20f;
        private const float HopRetry = 2f;

        /// <summary>
        /// Set when someone is grabbed while at least two players are alive; on Relaxed this alone
        /// denies the salute.
        /// </summary>
        private static bool _thrownEver;
        /// <summary>
        /// Time.time at which a Relaxed grab is released, set on the first frame of the grab.
        /// </summary>
        private static float _letGoAt;
        /// <summary>
        /// Countdown before a lone climber is hunted; it only runs while _backoff is zero and is
        /// redrawn from CalmNow after each driving off.
        /// </summary>
        private static float _soloWait;
        /// <summary>
        /// Seconds of staring accumulated by the lone prey; reaching StareNow drives him off.
        /// </summary>
        private static float _stare;
        /// <summary>
        /// Seconds he keeps extra distance after a grab or being driven off; it only counts down
        /// inside Watch.
        /// </summary>
        private static float _backoff;
        /// <summary>
        /// True from the first frame of a grab until he is off the grab and no longer throwing.
        /// </summary>
        private static bool _held;
        /// <summary>
        /// Marks the first Steer after Run, which snaps tpCounter, drops any grab and clears the
        /// target.
        /// </summary>
        private static bool _fresh;
        /// <summary>
        /// Makes Sleep act once per sleep; the first Steer frame that is not excluded clears it so
        /// a later sleep sends him away again.
        /// </summary>
        private static bool _away;
        /// <summary>
        /// Set when a hunt starts while more than one player character exists; outside Relaxed it
        /// denies the salute.
        /// </summary>
        private static bool _huntedEver;
        /// <summary>
        /// Next Time.time at which Excluded re-reads the current place.
        /// </summary>
        private static float _placeAt;
        /// <summary>
        /// Seconds left before he starts choosing prey after the watch begins.
        /// </summary>
        private static float _startIn;
        /// <summary>
        /// During the finale, the climber he walks to or faces; Drive reads it every frame on the
        /// owner.
        /// </summary>
        private static Character _faceTo;
        /// <summary>
        /// True while Salute wants him to walk toward _faceTo rather than only look.
        /// </summary>
        private static bool _approach;
        /// <summary>
        /// Earliest Time.time for the next Arrive warp.
        /// </summary>
        private static float _leapAt;
        /// <summary>
        /// The running Salute coroutine, kept so turning the watch back on can stop it.
        /// </summary>
        private static Coroutine _finale;
        /// <summary>
        /// Current hiss strength, eased toward Show's target and written to his material.
        /// </summary>
        private static float _hiss;
        /// <summary>
        /// Previous frame's prey flag, so the deed in Show fires once each time the viewer becomes
        /// prey.
        /// </summary>
        private static bool _wasPrey;
        private static FinalAscentScoutWatch _instance;
        /// <summary>
        /// Wire tries reflection once; later calls report the cached outcome through whether _walk
        /// is set.
        /// </summary>
        private static bool _wired;
        /// <summary>
        /// Delegates and field references to private Scoutmaster members, bound by Wire and used by
        /// every steering method.
        /// </summary>
        private static Action<Scoutmaster, Vector3, float> _walk;
        private static Action<Scoutmaster, Vector3, float> _climb;
        private static Action<Scoutmaster, Vector3> _look;
        private static Action<Scoutmaster> _reset;
        private static Action<Scoutmaster> _hold;
        private static AccessTools.FieldRef<Scoutmaster, float> _tpCounter;
        private static AccessTools.FieldRef<Scoutmaster, bool> _throwing;
        private static AccessTools.FieldRef<Scoutmaster, float> _forcedUntil;
        private static AccessTools.FieldRef<Scoutmaster, float> _chill;
        /// <summary>
        /// Cached result of the place check, refreshed at most once per PlaceEvery.
        /// </summary>
        private static bool _excluded;
        /// <summary>
        /// Whether this run started as Extreme; Wrath prefers the weather's applied flag when this
        /// key is the applied weather.
        /// </summary>
        private static bool _wrath;
        /// <summary>
        /// Wrath state: huddle hysteresis, whether the prey currently freezes him, which end of the
        /// pack the next hop targets, and seconds until that hop.
        /// </summary>
        private static bool _huddled;
        private static bool _frozen;
        private static bool _hopFront;
        private static float _hopIn;

        /// <summary>
        /// Id of a grabbed player mapped to the Time.time of the grab; Safe reads it to spare them
        /// for SafeNow seconds. Cleared only when the watch turns on.
        /// </summary>
        private static readonly Dictionary<int, float> Thrown = new();
        /// <summary>
        /// Id mapped to seconds a player has been continuously apart; any frame back within range
        /// resets it to zero, and a Wrath huddle clears it.
        /// </summary>
        private static readonly Dictionary<int, float> Aside = new();
        /// <summary>
        /// Alive and AliveAt are parallel lists rebuilt by Collect; Gap, Huddled and Ends index
        /// AliveAt with the same index as Alive.
        /// </summary>
        private static readonly List<Character> Alive = new();
        private static readonly List<Vector3> AliveAt = new();
        /// <summary>
        /// Scratch list reused by GroupPrey and WrathPrey to test whether the current target is
        /// still a candidate.
        /// </summary>
        private static readonly List<Character> Candidates = new();
        /// <summary>
        /// Shader property ids looked up once for the hiss strength and the grain multiplier.
        /// </summary>
        private static readonly int StrengthKey = Shader.PropertyToID("_Strength");
        private static readonly int GrainKey = Shader.PropertyToID("_GrainMult");

        /// <summary>
        /// On is true while the watch runs; Finale is true only while the salute is underway.
        /// </summary>
        internal static bool On { get; private set; }
        internal static bool Finale { get; private set; }

        internal static void Run(bool on)
        {
            // A failed Wire leaves On unchanged and nothing else is touched, so the effect stays
            // off.
            if (on && !Wire())
            {
                Plugin.Log.LogWarning(Tag + " Watch: vanilla's Scoutmaster no longer fits - the weather stays silent.");
                return;
            }

            // The host is created once and survives scene loads; it only runs coroutines and later
            // holds the salute AudioSource.
            if (_instance == null)
            {
                GameObject host = new("FA_ScoutWatch");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentScoutWatch>();
            }

            // Whether a primary Scoutmaster exists right now, decided before any branch below.
            bool had = Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) && him != null;
            if (!on)
            {
                // On is captured before clearing so only a real on-to-off change with a
                // Scoutmaster present ends visibly; otherwise only the placed Scoutmaster is
                // removed.
                bool was = On;
                On = false;
                Mute();
                if (!was || !had)
                {
                    Send();
                    return;
                }
                // Only the master runs the salute, and only when Worthy agrees; Send is left to
                // End when the coroutine finishes.
                if (PhotonNetwork.IsMasterClient && Worthy())
                {
                    Finale = true;
                    _finale = _instance.StartCoroutine(Salute(him));
                    Plugin.Log.LogInfo(Tag + " Watch over - he comes to salute.");
                    return;
                }

                // Without a salute he is warped away at once; Leave steers only where his view is
                // owned, but silences the hiss everywhere.
                Leave(him);
                Send();
                Plugin.Log.LogInfo(Tag + " Watch over - the Scoutmaster leaves.");
                return;
            }

            // Turning on during a salute stops it; its End never runs, so the finale fields are
            // cleared here instead.
            if (_finale != null)
            {
                _instance.StopCoroutine(_finale);
                _finale = null;
            }
            Finale = false;
            _faceTo = null;
            _approach = false;
            _leapAt = 0f;
            // Every per-run record starts empty: grabs, apart time, stare, backoff and the salute
            // flags.
            Thrown.Clear();
            _thrownEver = false;
            _letGoAt = 0f;
            Aside.Clear();
            // The first calm spell for a lone climber is drawn by level, e.g. 25 to 50 s on the
            // default level.
            _soloWait = CalmNow();
            _stare = 0f;
            _backoff = 0f;
            _held = false;
            // Makes the first Steer frame snap tpCounter to 10 and drop any grab before anything
            // else.
            _fresh = true;
            _away = false;
            _huntedEver = false;
            _placeAt = 0f;
            var running = FinalAscentWeatherApi.RunningFor(Key);
            // Start delay shortens if the weather has already been running: after 3.5 s it is 6.5
            // s, after 12 s it is 0, and a fresh start waits the full 10 s.
            _startIn = running > 0 ? Mathf.Max(0f, 10f - (float)running) : 10f;
            _hiss = 0f;
            _wasPrey = false;
            // The Wrath flag is taken at turn-on; WrathReset arms the first hop toward the
            // front-most player.
            _wrath = FinalAscentWeather.RunsExtreme(Key);
            WrathReset();
            if (had)
            {
                // Clears the forced-target timer on an existing Scoutmaster so the new run starts
                // without it.
                _forcedUntil(him) = 0f;
            }
            On = true;
            // Bring runs after On is set, and on the master only places a Scoutmaster when none
            // exists.
            Bring();

            // The warning shows only when no encore is showing, the hunt is not blocked, the
            // weather started under 10 s ago and Warned allows it; Wrath swaps the text key and
            // ink.
            if (!FinalAscentWeatherEncore.Showing && !FinalAscentScoutHunt.BlockedFor(Key) &&
                running < 10.0 && FinalAscentWeatherApi.Warned(Key, true))
            {
                FinalAscentBanner.Show(FinalAscentText.Get(_wrath ? "warn.x.watch" : "watch.warn"),
                    _wrath ? FinalAscentFierce.Ink : WarnInk,
                    FinalAscentLarder.Sound(WarnSound), null, 0f, true, WarnDark, null, null);
            }

            // The logged arrival time is the fixed 10 s, not _startIn, and the apart, grace and
            // stare figures come from the current level and options.
            Plugin.Log.LogInfo(Tag + $" Watch begins ({FinalAscentWeatherApi.Level(Key)}{(_wrath ? ", Wrath" : "")}) - " +
                $"he arrives in {10f:0} s; when apart by {ApartNow():0} m for {GraceNow():0} s, " +
                $"{StareNow():0} s of staring drives him off.");
        }

        /// <summary>
        /// Apart distance: an "apart" option overrides the level default of 40 m Relaxed, 25 m
        /// Extreme, 20 m Impossible and 30 m otherwise.
        /// </summary>
        private static float ApartNow() => FinalAscentWeatherApi.F(Key, "apart", ApartOfLevel());

        private static float ApartOfLevel() => FinalAscentWeatherApi.Level(Key) switch
        {
            ApoLevel.Relaxed => FromAbove,
            ApoLevel.Extreme => DropMax,
            ApoLevel.Impossible => Far,
            _ => ApproachMax,
        };

        /// <summary>
        /// Seconds apart before a player becomes a candidate: a "grace" option overrides 8, 4, 3 or
        /// 5 s by level.
        /// </summary>
        private static float GraceNow() => FinalAscentWeatherApi.F(Key, "grace", GraceOfLevel());

        private static float GraceOfLevel() => FinalAscentWeatherApi.Level(Key) switch
        {
            ApoLevel.Relaxed => 8f,
            ApoLevel.Extreme => 4f,
            ApoLevel.Impossible => 3f,
            _ => 5f,
        };

        /// <summary>
        /// How long a grabbed player is spared: 45 s on Extreme, 20 s on Impossible, and
        /// float.MaxValue otherwise, so on other levels a grabbed player is never chosen again in
        /// that run.
        /// </summary>
        private static float SafeNow() => FinalAscentWeatherApi.Level(Key) switch
        {
            ApoLevel.Extreme => 45f,
            ApoLevel.Impossible => 20f,
            _ => float.MaxValue,
        };

        /// <summary>
        /// Calm spell before a lone climber is hunted, drawn anew each time: 40 to 70 s Relaxed, 20
        /// to 40 s Extreme, 15 to 30 s Impossible, 25 to 50 s otherwise.
        /// </summary>
        private static float CalmNow() => FinalAscentWeatherApi.Level(Key) switch
        {
            ApoLevel.Relaxed => UnityEngine.Random.Range(FromAbove, HuntLost),
            ApoLevel.Extreme => UnityEngine.Random.Range(20f, FromAbove),
            ApoLevel.Impossible => UnityEngine.Random.Range(15f, ApproachMax),
            _ => UnityEngine.Random.Range(DropMax, 50f),
        };

        /// <summary>
        /// Seconds of staring that drive him off a lone climber; unlike apart and grace there is no
        /// option override.
        /// </summary>
        private static float StareNow() => FinalAscentWeatherApi.Level(Key) switch
        {
            ApoLevel.Relaxed => 2f,
            ApoLevel.Extreme => 4f,
            ApoLevel.Impossible => 5f,
            _ => 3f,
        };

        private static bool Wire()
        {
            // Only the first call does reflection; a failure leaves _walk null and every later
            // call returns false.
            if (_wired) return _walk != null;
            _wired = true;
            // AccessTools throws when a member cannot be bound; the catch logs the message and
            // nulls _walk so the failure is remembered.
            try
            {
                var type = typeof(Scoutmaster);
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
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(Tag + " Watch: " + exception.Message);
                _walk = null;
                return false;
            }
        }

        /// <summary>
        /// Called from the Scoutmaster's own update on every machine. Only the machine that owns
        /// him steers him; every machine shows the hiss.
        /// </summary>
        internal static void Drive(Scoutmaster him)
        {
            // Nothing runs until a local player exists, and only for the primary Scoutmaster, so a
            // second one is never steered.
            if (Player.localPlayer == null) return;
            if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster current) || current != him) return;
            var body = him.GetComponent<Character>();
            var view = him.GetComponent<PhotonView>();
            if (body == null || body.data == null || view == null) return;

            // During the finale normal steering and the hiss are skipped entirely; Salute decides
            // where he goes through _faceTo and _approach.
            if (Finale)
            {
                // During the salute he walks toward the climber, or just faces them.
                if (view.IsMine)
                {
                    // Inputs are cleared every frame, so he only does what this frame asks.
                    _reset(him);
                    if (_faceTo != null && _approach)
                    {
                        if (body.data.isClimbing) _climb(him, _faceTo.Head, 1f);
                        else
                        {
                            _walk(him, _faceTo.Head, 1f);
                            // He sprints while more than 8 m away on the horizontal plane,
                            // ignoring height.
                            body.input.sprintIsPressed = Flat(body.Center, _faceTo.Center) > 8f;
                        }
                    }
                    else if (_faceTo != null) _look(him, _faceTo.Head);
                }
                return;
            }

            // Calm weather or a hunt block puts him to sleep; Show then eases the hiss to zero.
            bool asleep = FinalAscentWeatherCalm.Now || FinalAscentScoutHunt.BlockedFor(Key);
            if (view.IsMine)
            {
                if (asleep) Sleep(him, body);
                else Steer(him, body);
            }
            // Show runs on every machine, the owner included, after the owner has steered.
            Show(him, body, asleep);
        }

        /// <summary>
        /// The hiss: rises toward its target while he hunts or is near, and falls back to
        /// nothing otherwise. The one being hunted hears it strongest.
        /// </summary>
        private static void Show(Scoutmaster him, Character body, bool asleep)
        {
            // The hiss is judged for the character this machine views through, and only while that
            // character is alive.
            var viewer = FinalAscentViewer.Viewer;
            float target = 0f;
            bool prey = false;
            if (!asleep && viewer != null && viewer.data != null && !viewer.data.dead)
            {
                float near = Vector3.Distance(body.Center, viewer.Center);
                var locked = him.currentTarget;
                prey = locked == viewer;
                float pace = 0f;
                if (prey)
                {
                    // As prey the target is at least 0.45 and rises linearly from 50 m to 5 m: at
                    // 20 m it is (50-20)/45 ≈ 0.67, at 5 m or closer 1.
                    target = Mathf.Max(HissPrey, Mathf.InverseLerp(50f, 5f, near));
                    // The prey's myersDistance follows his real distance, clamped to 1 to 20 m.
                    pace = Mathf.Clamp(near, 1f, 20f);
                }
                else if (near < Presence)
                {
                    // Within 150 m without being prey: 0.28 if he hunts someone else, 0.22
                    // otherwise, plus 0.1 on Impossible.
                    target = (locked != null ? HissHunt : HissWatch) +
                             (FinalAscentWeatherApi.Impossible(Key) ? HissHard : 0f);
                    pace = locked != null ? MusicLoud : MusicQuiet;
                }
                // myersDistance is written only in those two cases, so far away it is left as the
                // game sets it.
                if (pace > 0f) viewer.data.myersDistance = pace;
            }
            // The deed is recorded only for this machine's own character, on the frame it first
            // becomes prey.
            if (prey && !_wasPrey && viewer == Character.localCharacter)
                FinalAscentWeatherApi.Deed(Key, 206, 1f);
            _wasPrey = prey;
            // The hiss moves at 0.5 per second, so rising from 0 to the 0.45 prey floor takes 0.9
            // s.
            _hiss = Mathf.MoveTowards(_hiss, target, Time.deltaTime * 0.5f);
            if (him.mat != null)
            {
                // Grain is switched off when the game's photosensitivity setting is on; strength
                // always follows the eased hiss.
                him.mat.SetFloat(GrainKey, GUIManager.instance != null && GUIManager.instance.photosensitivity ? 0f : 1f);
                him.mat.SetFloat(StrengthKey, _hiss);
            }
        }

        /// <summary>
        /// One update for the machine that owns him: choose the prey, then hunt it or watch.
        /// </summary>
        private static void Steer(Scoutmaster him, Character body)
        {
            float dt = Time.deltaTime;
            // tpCounter advances with time; it is forced to 10 on the first frame and on Sleep,
            // and to 0 in Leave.
            _tpCounter(him) += dt;
            _reset(him);

            // First frame of a run: any grab is released on all machines and the target cleared
            // before prey is chosen.
            if (_fresh)
            {
                _fresh = false;
                _tpCounter(him) = 10f;
                if (body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
                Aim(him, null);
            }

            // In excluded places he is sent away once through Sleep and steering stops for the
            // frame.
            if (Excluded()) { Sleep(him, body); return; }
            _away = false;

            // During the start delay no players are collected and no target is chosen.
            if (_startIn > 0f)
            {
                _startIn -= dt;
                return;
            }

            Collect();
            var locked = him.currentTarget;
            // With nobody alive any target is dropped.
            if (Alive.Count == 0)
            {
                if (locked != null) Aim(him, null);
                return;
            }

            // Carrying someone: he holds on, or on Relaxed lets go after HoldOnly.
            if (body.data.grabJoint != null)
            {
                // The grabbed character becomes the target if it is not already.
                var carrier = Held(body);
                if (carrier != null && carrier != locked)
                {
                    Aim(him, carrier);
                    locked = carrier;
                }
                if (locked != null)
                {
                    // First frame of a grab: the grab time protects the player through Safe,
                    // _thrownEver is set only in a group, the Relaxed release time is armed, and
                    // Impossible sends a sync with the player's id.
                    if (!_held)
                    {
                        _held = true;
                        Thrown[Id(locked)] = Time.time;
                        if (Alive.Count >= 2) _thrownEver = true;
                        _letGoAt = Time.time + HoldOnly;
                        if (FinalAscentWeatherApi.Impossible(Key)) FinalAscentScoutWatchSync.Send(2, Id(locked));
                        Plugin.Detail(Tag + " Watch: " + locked.characterName + " grabbed.");
                    }
                    // Outside Relaxed he keeps holding every frame; on Relaxed, 1.5 s after the
                    // grab, he lets go on all machines and the player is made to fall.
                    if (!FinalAscentWeatherApi.Relaxed(Key)) _hold(him);
                    else if (Time.time >= _letGoAt)
                    {
                        body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
                        locked.refs.view.RPC("RPCA_Fall", RpcTarget.All, 2f, 0f);
                    }
                }
                return;
            }

            // Back on his feet, he stays away for a while before choosing again.
            if (_held && !_throwing(him))
            {
                _held = false;
                _backoff = Backoff;
                _soloWait = CalmNow();
                Aim(him, null);
                return;
            }

            // Prey rule precedence: Wrath first, then Nightmare, then the group rule for two or
            // more living players, else the solo rule; Alive[0] is safe since the list is
            // non-empty here.
            bool wrath = Wrath;
            var prey = wrath ? WrathPrey(him, body, dt)
                : FinalAscentWeatherApi.Nightmare(Key) ? NightPrey(him, body)
                : Alive.Count >= 2 ? GroupPrey(him, dt)
                : SoloPrey(him, body, Alive[0], dt);

            // A change of prey is announced to all machines through Aim; _huntedEver counts every
            // player character, not only the living.
            if (prey != locked)
            {
                if (locked != null) Plugin.Detail(Tag + " Watch: hunt on " + locked.characterName + " over.");
                if (prey != null)
                {
                    Plugin.Detail(Tag + " Watch: hunt on " + prey.characterName + ".");
                    if (PlayerHandler.GetAllPlayerCharacters().Count > 1) _huntedEver = true;
                }
                Aim(him, prey);
                locked = prey;
            }

            // In Wrath a staring prey freezes him instead of the hunt, and WrathWatch may replace
            // Watch; Watch runs whenever WrathWatch returns false.
            if (locked != null) { if (!wrath || !WrathFrozen(him, body, locked)) Hunt(him, body, locked); }
            else if (!wrath || !WrathWatch(him, body, dt)) Watch(him, body, dt);
        }

        /// <summary>
        /// Who he is after in a group: whoever has been apart from everyone long enough, the
        /// furthest apart first. A current target stays while still a candidate.
        /// </summary>
        private static Character GroupPrey(Scoutmaster him, float dt)
        {
            Candidates.Clear();
            Character leader = null;
            float heaviest = 0f;
            for (int i = 0; i < Alive.Count; i++)
            {
                var who = Alive[i];
                int id = Id(who);
                float gap = Gap(i);
                Aside.TryGetValue(id, out float kept);
                // Apart time grows while the nearest other player is beyond ApartNow and resets at
                // once otherwise: with 30 m and 5 s, a player 35 m from everyone for 5 s becomes a
                // candidate, but stepping within 30 m for one frame restarts the count.
                Aside[id] = gap > ApartNow() ? kept + dt : 0f;
                // Recently grabbed players, players short of the grace, those at a fire and spared
                // ones stay out, though their apart time keeps counting.
                if (Safe(id) || Aside[id] < GraceNow()) continue;
                if (AtFire(who) || Spared(who)) continue;
                Candidates.Add(who);
                // Furthest apart wins; near-ties go to the higher climber.
                if (leader == null || gap > heaviest + 0.5f ||
                    (Mathf.Abs(gap - heaviest) <= 0.5f && who.Center.y > leader.Center.y))
                {
                    leader = who;
                    heaviest = gap;
                }
            }
            // A target still among the candidates is kept even when someone else is now further
            // apart, so he does not switch mid-hunt.
            if (him.currentTarget != null && Candidates.Contains(him.currentTarget))
                return him.currentTarget;
            return leader;
        }

        /// <summary>
        /// A lone climber: hunted after a calm spell, until stared at long enough or at a fire.
        /// </summary>
        private static Character SoloPrey(Scoutmaster him, Character body, Character me, float dt)
        {
            // A spared lone climber is never hunted and any stare is dropped.
            if (Spared(me))
            {
                _stare = 0f;
                return null;
            }

            // While hunted, staring adds time and looking away bleeds it off at the same rate; on
            // Impossible looking away resets it to zero.
            if (him.currentTarget == me)
            {
                // On Impossible looking away resets the stare at once.
                _stare = Stared(body, me) ? _stare + dt
                    : FinalAscentWeatherApi.Impossible(Key) ? 0f : Mathf.Max(0f, _stare - dt);
                bool fire = AtFire(me);
                // He keeps hunting until the stare reaches StareNow or the climber reaches a fire:
                // on the default 3 s, staring 2 s, looking away 1 s, then 2 s more drives him off.
                if (_stare < StareNow() && !fire) return me;
                // Driven off: 8 s of backoff and a fresh calm spell before he can hunt again.
                _stare = 0f;
                _backoff = Backoff;
                _soloWait = CalmNow();
                Plugin.Detail(Tag + " Watch: " + (fire ? "at the fire" : "stared at") + " - he keeps his distance again.");
                return null;
            }

            // Not hunted: the calm spell pauses during backoff, then counts down; once it is spent
            // it stays spent, so leaving a fire starts the hunt immediately.
            _stare = 0f;
            if (_backoff > 0f) return null;
            _soloWait -= dt;
            return _soloWait <= 0f && !AtFire(me) ? me : null;
        }

        /// <summary>
        /// Nightmare's way: nothing while anyone stares at him; otherwise the current target
        /// stays, or the nearest one not safe nor spared is taken.
        /// </summary>
        private static Character NightPrey(Scoutmaster him, Character body)
        {
            // Anyone staring at him means no target at all this frame, so Steer clears it.
            for (int i = 0; i < Alive.Count; i++)
                if (Stared(body, Alive[i])) return null;
            var locked = him.currentTarget;
            // The current target stays while alive, not recently grabbed and not spared, even if
            // someone else is nearer.
            if (locked != null && Alive.Contains(locked) && !Safe(Id(locked)) && !Spared(locked)) return locked;
            Character nearest = null;
            float closest = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                var who = Alive[i];
                if (Safe(Id(who)) || Spared(who)) continue;
                // Otherwise the nearest eligible player is taken; no one eligible gives no target.
                float dist = (body.Center - who.Center).magnitude;
                if (dist < closest) { closest = dist; nearest = who; }
            }
            return nearest;
        }

        /// <summary>
        /// Spared either by the weather API's own rule or by resting through
        /// FinalAscentScoutmasterSafe.
        /// </summary>
        private static bool Spared(Character who)
            => FinalAscentWeatherApi.Spares(who, Key) || FinalAscentScoutmasterSafe.InRest(who);

        /// <summary>
        /// Protected while the grab is younger than SafeNow: grabbed at 100 s on Extreme, safe
        /// until 145 s.
        /// </summary>
        private static bool Safe(int id) => Thrown.TryGetValue(id, out float at) && Time.time - at < SafeNow();

        /// <summary>
        /// Someone within a lit fire's reach is not hunted. Impossible ignores fires.
        /// </summary>
        private static bool AtFire(Character who)
        {
            if (FinalAscentWeatherApi.Impossible(Key) || who == null) return false;
            var fires = FinalAscentFlood.Fires();
            for (int i = 0; i < fires.Count; i++)
            {
                var fire = fires[i];
                if (fire == null || !fire.Lit) continue;
                // The fire's reach is its morale radius capped at 15 m, or 8 m when that radius is
                // not positive; unlit or null fires are skipped.
                float reach = fire.moraleBoostRadius > 0f ? Mathf.Min(fire.moraleBoostRadius, 15f) : FireReach;
                if (Vector3.Distance(fire.transform.position, who.Center) <= reach) return true;
            }
            return false;
        }

        /// <summary>
        /// If the grabbed one is this machine's character, the held item is dropped through the
        /// game's own DropItemRpc.
        /// </summary>
        internal static void Dropped(int id)
        {
            // Acts only when the id is this machine's own character and it holds an item in a
            // selected slot.
            Character local = Character.localCharacter;
            if (local == null || local.photonView == null || local.photonView.ViewID != id ||
                local.data == null || local.refs == null || local.refs.items == null ||
                local.player == null || local.data.currentItem == null) return;

            var slot = local.refs.items.currentSelectedSlot;
            if (!slot.IsSome) return;
            ItemSlot itemSlot = local.player.GetItemSlot(slot.Value);
            // Items whose prefab forbids dropping are kept; a slot with no prefab is still
            // dropped.
            if (itemSlot == null || (itemSlot.prefab != null && !itemSlot.prefab.UIData.canDrop)) return;

            // The drop is sent to all machines through the game's DropItemRpc with the item's
            // current position and rotation and the slot's data.
            local.refs.view.RPC("DropItemRpc", RpcTarget.All, new object[]
            {
                0f, slot.Value, local.data.currentItem.transform.position, Vector3.zero,
                local.data.currentItem.transform.rotation, itemSlot.data, false
            });
            // Afterwards no slot is equipped, so the character is left empty-handed.
            local.refs.items.EquipSlot(Optionable<byte>.None);
        }

        /// <summary>
        /// With no prey: far from everyone he arrives near the group; too close he backs off;
        /// otherwise he watches and walks nearer.
        /// </summary>
        private static void Watch(Scoutmaster him, Character body, float dt)
        {
            // Watch measures against the nearest living player, but teleports relative to the
            // group through Anchor.
            var prey = Closest(body, out float distance);
            if (prey == null) return;
            // Beyond 45 m he warps 15 to 25 m from the player nearest the group's mean, at most
            // every 0.5 s through Arrive.
            if (distance > Lost) { Arrive(body, Anchor(), DropMin, DropMax); return; }

            // During backoff he keeps 35 m and sprints away; afterwards he keeps 10 m and walks,
            // and each Watch frame spends dt of the backoff.
            bool ready = _backoff > 0f;
            _backoff = Mathf.Max(0f, _backoff - dt);
            float wanted = ready ? ShyAt : Near;
            if (distance < wanted)
            {
                // Retreat aims at a point 10 m further along the line from the player through him.
                Vector3 direction = (body.Center - prey.Center).normalized;
                Vector3 away = body.Center + direction * 10f;
                if (body.data.isClimbing) _climb(him, away, 1f);
                else
                {
                    _walk(him, away, 1f);
                    body.input.sprintIsPressed = ready;
                }
                return;
            }

            // Past the wanted distance he watches the player; beyond 20 m he also walks closer, so
            // with backoff over he settles between 10 and 20 m.
            _look(him, prey.Head);
            if (distance > Far) _walk(him, prey.Head, 1f);
        }

        /// <summary>
        /// The hunt: too far and he arrives near the prey; otherwise he closes in and grabs.
        /// </summary>
        private static void Hunt(Scoutmaster him, Character body, Character prey)
        {
            float gap = Vector3.Distance(body.Center, prey.Center);
            // Beyond 70 m he warps 35 to 45 m from the prey, rate-limited like every Arrive.
            if (gap > HuntLost) { Arrive(body, prey, HuntDropMin, HuntDropMax); return; }

            if (body.data.isClimbing)
            {
                _climb(him, prey.Head, 1f);
                // With the prey below and in clear line he stops climbing.
                if (prey.Center.y < body.Center.y &&
                    HelperFunctions.LineCheck(body.Center, prey.Center, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null)
                    body.refs.climbing.StopClimbing();
                return;
            }

            _look(him, prey.Head);
            _walk(him, prey.Head, 1f);
            // Sprint under 15 m; the grab input goes out under 3 m only when grounded for over a
            // second since climbing and the prey is not spared.
            body.input.sprintIsPressed = gap < SprintAt;
            if (gap < GrabAt && body.data.sinceClimb > 1f && body.data.isGrounded && !Spared(prey))
                body.input.useSecondaryIsPressed = true;
        }

        /// <summary>
        /// Sent far away, vanilla's own way, once per sleep.
        /// </summary>
        private static void Sleep(Scoutmaster him, Character body)
        {
            // Only the first call of a sleep acts; steering is skipped while asleep, so _away
            // stays set until a waking Steer clears it.
            if (_away) return;
            _away = true;
            _held = false;
            // Any grab is released and the target cleared on all machines before the game's own
            // TeleportFarAway runs.
            if (body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            if (him.currentTarget != null) Aim(him, null);
            _tpCounter(him) = 10f;
            him.TeleportFarAway();
        }

        /// <summary>
        /// Off the floor altogether: the hiss is silenced, then he is warped far away.
        /// </summary>
        private static void Leave(Scoutmaster him, bool poof = false)
        {
            // The hiss is silenced on whichever machine calls this; the rest acts only on the
            // machine that owns his view.
            _hiss = 0f;
            if (him.mat != null) him.mat.SetFloat(StrengthKey, 0f);
            var view = him.GetComponent<PhotonView>();
            var body = him.GetComponent<Character>();
            if (view == null || !view.IsMine || body == null) return;
            if (body.data != null && body.data.grabJoint != null)
                body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            Aim(him, null);
            // His chill field is set to 30 and tpCounter to 0 before the warp.
            _chill(him) = ApproachMax;
            _tpCounter(him) = 0f;
            if (poof) FinalAscentScoutWatchSync.Puff(body.Center);
            // He is warped to a fixed point far along z on all machines and made to stop climbing,
            // optionally with a poof where he stood.
            body.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(0f, 0f, 5000f), false);
            body.refs.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
            him.discovered = null;
        }

        /// <summary>
        /// Silences vanilla's fear music.
        /// </summary>
        private static void Mute()
        {
            // The fear music volume is zeroed on every ambience found, so the effect's end does
            // not leave it playing.
            foreach (var screamer in UnityEngine.Object.FindObjectsByType<MyresAmbience>(FindObjectsSortMode.None))
                if (screamer != null && screamer.fearMusic != null) screamer.fearMusic.volume = 0f;
        }

        /// <summary>
        /// Whether the party has earned the salute.
        /// </summary>
        private static bool Worthy()
        {
            // A "gift" option that exists and is false denies the salute.
            if (FinalAscentWeatherApi.Has(Key, "gift") && !FinalAscentWeatherApi.B(Key, "gift", true)) return false;
            // Nightmare, an encore, a hunt block or an excluded place, checked without the cache,
            // also deny it.
            if (FinalAscentWeatherApi.Nightmare(Key) || FinalAscentWeatherEncore.Showing ||
                FinalAscentScoutHunt.BlockedFor(Key) || Excluded(now: true)) return false;
            // A lone player always earns it; a group on Relaxed must never have been grabbed, and
            // on other levels never hunted. Adopt sets both flags after a handover with a group.
            if (PlayerHandler.GetAllPlayerCharacters().Count <= 1) return true;
            return FinalAscentWeatherApi.Relaxed(Key) ? !_thrownEver : !_huntedEver;
        }

        /// <summary>
        /// The salute: he comes near the party's centre, faces them, salutes and leaves a gift.
        /// </summary>
        private static IEnumerator Salute(Scoutmaster him)
        {
            // The salute is aimed at the player nearest the party's mean; no body or no one alive
            // ends it at once without a poof.
            var body = him != null ? him.GetComponent<Character>() : null;
            Collect();
            var heart = Alive.Count > 0 ? Anchor() : null;
            if (body == null || heart == null) { End(him, poof: false); yield break; }

            // Any grab is dropped and his target cleared so normal steering has nothing left to
            // act on.
            if (body.data.grabJoint != null) body.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
            Aim(him, null);
            _faceTo = heart;
            // From more than 45 m he is warped 20 to 30 m from the climber, preferring ground
            // nobody can see.
            if (Vector3.Distance(body.Center, heart.Center) > 45f &&
                (Ground(heart, ApproachMin, ApproachMax, DropHeight, true, false, out Vector3 away) ||
                 Ground(heart, ApproachMin, ApproachMax, DropHeight, false, false, out away)))
                Warp(body, away, false);
            // A short pause after the warp before Drive starts walking him toward the climber.
            yield return new WaitForSeconds(0.4f);
            _approach = true;
            float left = ApproachFor;
            // He walks for up to 15 s or until within 3.5 m; a destroyed Scoutmaster or climber
            // ends the loop and then the salute.
            while (left > 0f && him != null && heart != null && Vector3.Distance(body.Center, heart.Center) > SaluteAt)
            {
                left -= Time.deltaTime;
                yield return null;
            }
            _approach = false;
            if (him == null || heart == null) { End(him, poof: false); yield break; }

            // Still more than 5.5 m away, he is put in front of the climber with a poof and given
            // half a second to land.
            if (Vector3.Distance(body.Center, heart.Center) > 5.5f && Spot(heart, out Vector3 spot))
            {
                Warp(body, spot, true);
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(0.3f);
            if (him == null) { End(null, poof: false); yield break; }

            // Sends code 1 with his view id through FinalAscentScoutWatchSync, then waits out the
            // salute's length.
            FinalAscentScoutWatchSync.Send(1, body.refs.view.ViewID);
            yield return new WaitForSeconds(SaluteFor);
            if (him == null) { End(null, poof: false); yield break; }
            // A gift is left where he stands unless on Impossible, then he leaves with a poof.
            if (!FinalAscentWeatherApi.Impossible(Key)) Gift(body.Center);
            End(him, poof: true);
        }

        private static void End(Scoutmaster him, bool poof)
        {
            // Clears the finale state; Leave runs only if he still exists, and Send then removes
            // the Scoutmaster this watch placed.
            _faceTo = null;
            _approach = false;
            _finale = null;
            Finale = false;
            if (him != null) Leave(him, poof);
            Send();
        }

        /// <summary>
        /// Ground close in front of the climber, at about their height and in their sight.
        /// </summary>
        private static bool Spot(Character heart, out Vector3 spot)
        {
            // The climber's look direction is flattened; looking almost straight up or down falls
            // back to world forward.
            var facing = heart.data.lookDirection;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            facing.Normalize();
            // Directions are tried straight ahead first, then widening to both sides, and behind
            // last.
            var angles = new float[] { 0f, 40f, -40f, 80f, -80f, 130f, -130f, 180f };
            for (int i = 0; i < angles.Length; i++)
            {
                var dir = Quaternion.Euler(0f, angles[i], 0f) * facing;
                // Each try casts down 80 m from 40 m above a point 3.5 m out, accepts ground
                // within 3 m of the climber's height, and needs a clear line from their head.
                var top = heart.Center + dir * SaluteAt + Vector3.up * 40f;
                var hit = HelperFunctions.LineCheck(top, top + Vector3.down * 80f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null || Mathf.Abs(hit.point.y - heart.Center.y) > SaluteRise) continue;
                var fair = hit.point + Vector3.up;
                if (HelperFunctions.LineCheck(heart.Head, fair + Vector3.up * 0.5f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null) continue;
                spot = fair;
                return true;
            }
            // If no direction fits, a random ring of 3.5 to 7 m with 3 m of height play is tried,
            // still requiring the climber's sight.
            return Ground(heart, SaluteAt, 7f, 3f, false, true, out spot);
        }

        /// <summary>
        /// Leaves a random item from the statue loot pool on the ground where he stood.
        /// </summary>
        private static void Gift(Vector3 where)
        {
            // The gift sits on ground up to 6 m below him, or at his own position if none is
            // found, raised half a metre.
            var floor = HelperFunctions.LineCheck(where + Vector3.up, where + Vector3.down * 6f,
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            var placed = (floor.transform != null ? floor.point : where) + Vector3.up * 0.5f;
            string sent = "?";
            try
            {
                // A random item of the NeverSpawn pool is passed through FinalAscentBallLoot.Swap;
                // a null result logs and places nothing.
                var swapped = FinalAscentBallLoot.Swap(LootData.GetRandomItem(SpawnPool.NeverSpawn, false), SpawnPool.NeverSpawn);
                if (swapped == null) { Plugin.Log.LogWarning(Tag + " Watch: the statue bag is empty."); return; }
                sent = swapped.name;
                // Placed as a room item with a random yaw; any failure is logged with the item's
                // name, or "?" if not yet known.
                PhotonNetwork.InstantiateItemRoom(swapped.name, placed, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), true);
                Plugin.Log.LogInfo(Tag + " Watch: saluted - left '" + swapped.name + "' behind.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(Tag + " Watch: '" + sent + "' could not be placed (" + exception.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Every machine's half of the salute: the sound for those near, and the salute itself.
        /// </summary>
        internal static void Saluted(int id)
        {
            // Runs on each machine for the given view id; nothing happens if the view or the host
            // is gone.
            var found = PhotonView.Find(id);
            var body = found != null ? found.GetComponent<Character>() : null;
            if (body == null || _instance == null) return;
            var echo = FinalAscentLarder.Sound(SaluteSound);
            // The sound plays only within 150 m of this machine's ear, through one 2D source
            // created on first use.
            if (echo != null && Vector3.Distance(FinalAscentViewer.Ear, body.Center) < Presence)
            {
                if (_voice == null)
                {
                    _voice = _instance.gameObject.AddComponent<AudioSource>();
                    _voice.spatialBlend = 0f;
                    _voice.playOnAwake = false;
                    _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                }
                _voice.PlayOneShot(echo);
            }
            // The salute itself starts on every machine regardless of distance.
            FinalAscentScoutSalute.Begin(_instance, body, SaluteFor);
        }

        /// <summary>
        /// The poof where he appears or leaves: tinted particles and the character's poof sounds.
        /// </summary>
        internal static void Poofed(Vector3 at)
        {
            // The poof clones this machine's character poof particles, tints them and destroys
            // them after 4 s; it also plays each of its poof sounds at the spot.
            FinalAscentScoutSalute.Poofed(at);
            Character local = Character.localCharacter;
            if (local == null || local.refs == null || local.refs.poof == null) return;
            var poof = UnityEngine.Object.Instantiate(local.refs.poof, at, Quaternion.identity);
            var shape = poof.main;
            shape.startColor = PoofInk;
            poof.Play(true);
            UnityEngine.Object.Destroy(poof.gameObject, 4f);
            if (local.poofSFX != null)
                for (int i = 0; i < local.poofSFX.Length; i++)
                    if (local.poofSFX[i] != null) local.poofSFX[i].Play(at);
        }

        private static readonly Color PoofInk = new(0.52f, 0.48f, 0.30f, 1f);

        private static readonly Color WarnInk = new(0.58f, 0.22f, 0.88f, 1f);
        private static readonly Color WarnDark = new(0.06f, 0.02f, 0.10f, 1f);

        // Some places are off limits for him; the check is refreshed once a second.
        private static bool Excluded(bool now = false)
        {
            // When this weather owns the run he is never excluded.
            if (FinalAscentWeatherApi.Owns(Key)) { _excluded = false; return false; }
            // The place is re-read at most once a second unless a fresh answer is demanded.
            if (now || Time.time >= _placeAt)
            {
                _placeAt = Time.time + PlaceEvery;
                var at = FinalAscentPlace.Current();
                // Four places count as excluded; anywhere else he may act.
                _excluded = at is Place.Kiln or Place.Gloom or Place.Citadel or Place.Nadir;
            }
            return _excluded;
        }

        private static void Collect()
        {
            Alive.Clear();
            AliveAt.Clear();
            var list = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < list.Count; i++)
            {
                var player = list[i];
                // Dead, fully passed out and view-less characters are skipped; positions are
                // snapshotted once per call.
                if (player == null || player.data == null || player.data.dead ||
                    player.data.fullyPassedOut || player.photonView == null) continue;
                Alive.Add(player);
                AliveAt.Add(player.Center);
            }
        }

        /// <summary>
        /// Distance from one living player to the nearest other: others at 10 m and 25 m give 10 m;
        /// squared distances are compared and one square root taken.
        /// </summary>
        private static float Gap(int index)
        {
            Vector3 at = AliveAt[index];
            float nearest = float.MaxValue;
            for (int i = 0; i < AliveAt.Count; i++)
                if (i != index) nearest = Mathf.Min(nearest, (AliveAt[i] - at).sqrMagnitude);
            // A player with no one else alive gets float.MaxValue.
            return nearest < float.MaxValue ? Mathf.Sqrt(nearest) : float.MaxValue;
        }

        /// <summary>
        /// Returns the nearest living player; with none it returns null and float.MaxValue.
        /// </summary>
        private static Character Closest(Character body, out float far)
        {
            Character nearest = null;
            far = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                float distance = Vector3.Distance(Alive[i].Center, body.Center);
                if (distance < far) { far = distance; nearest = Alive[i]; }
            }
            return nearest;
        }

        /// <summary>
        /// The mean of all living positions, then the real player nearest it; callers make sure
        /// Alive is non-empty.
        /// </summary>
        private static Character Anchor()
        {
            Vector3 mean = Vector3.zero;
            for (int i = 0; i < Alive.Count; i++) mean += Alive[i].Center;
            mean /= Alive.Count;
            Character nearest = null;
            float closest = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                float distance = Vector3.Distance(Alive[i].Center, mean);
                if (distance < closest) { closest = distance; nearest = Alive[i]; }
            }
            return nearest;
        }

        /// <summary>
        /// Looking at him: close enough, facing him, and nothing in the way.
        /// </summary>
        private static bool Stared(Character body, Character me)
        {
            // Staring means within 80 m, looking within 20 degrees of the direction to him, and no
            // terrain between their head and his centre.
            var toMe = body.Center - me.Head;
            return toMe.magnitude <= StareReach && Vector3.Angle(me.data.lookDirection, toMe) <= StareCone &&
                   HelperFunctions.LineCheck(me.Head, body.Center, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null;
        }

        /// <summary>
        /// Warps him to ground near the given climber, preferably out of everyone's sight.
        /// </summary>
        private static void Arrive(Character body, Character heart, float min, float max)
        {
            // Warps are rate-limited to one try every 0.5 s, even when the try finds no ground.
            if (heart == null || Time.time < _leapAt) return;
            _leapAt = Time.time + LeapEvery;
            // Ground hidden from everyone is tried first, then any ground.
            if (Ground(heart, min, max, DropHeight, true, false, out Vector3 spot) ||
                Ground(heart, min, max, DropHeight, false, false, out spot))
                Warp(body, spot, false);
        }

        private static bool Ground(Character heart, float min, float max, float rise, bool hidden, bool shown, out Vector3 spot)
        {
            // When this weather owns the run and the party is at the airport, the indoor search is
            // tried before the open ground.
            bool impossible = FinalAscentWeatherApi.Owns(Key);
            if (impossible && FinalAscentPlace.AtAirport() && Indoors(heart, min, max, rise, hidden, out spot))
                return true;
            // Up to 24 random directions and radii, each cast down 80 m from 40 m above and
            // accepted within the allowed height of the climber.
            for (int tries = 0; tries < LeapTries; tries++)
            {
                var dir = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                var from = heart.Center + dir * UnityEngine.Random.Range(min, max) + Vector3.up * 40f;
                var hit = HelperFunctions.LineCheck(from, from + Vector3.down * 80f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null || Mathf.Abs(hit.point.y - heart.Center.y) > rise) continue;
                var at = hit.point + Vector3.up;
                // Hidden rejects spots any living player sees; shown rejects spots the climber
                // cannot see.
                if (hidden && Seen(at)) continue;
                if (shown && HelperFunctions.LineCheck(heart.Head, at + Vector3.up * 0.5f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null) continue;
                spot = at;
                return true;
            }
            // When this weather owns the run, the indoor search is also the last resort.
            if (impossible && Indoors(heart, min, max, rise, hidden, out spot)) return true;
            spot = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Ground found by the hunt's indoor search, up to twelve draws.
        /// </summary>
        private static bool Indoors(Character heart, float min, float max, float rise, bool hidden, out Vector3 spot)
        {
            // Up to twelve draws from FinalAscentScoutHunt.Indoor; spots that are seen are
            // rejected when hidden is asked.
            for (int tries = 0; tries < 12; tries++)
            {
                if (FinalAscentScoutHunt.Indoor(heart, min, max, rise, out Vector3 found))
                {
                    if (hidden && Seen(found)) continue;
                    spot = found;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        private static bool Seen(Vector3 pos)
        {
            for (int i = 0; i < Alive.Count; i++)
            {
                var player = Alive[i];
                // A spot counts as seen when some living player looks roughly toward it and no
                // terrain lies between their head and it.
                if (Vector3.Angle(pos - player.Head, player.data.lookDirection) >= StareReach) continue;
                if (HelperFunctions.LineCheck(player.Head, pos, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null)
                    return true;
            }
            return false;
        }

        private static void Warp(Character body, Vector3 spot, bool poof)
        {
            // The poof plays at the destination before the warp, and climbing stops on all
            // machines.
            if (poof) FinalAscentScoutWatchSync.Puff(spot);
            body.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
            body.refs.view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
        }

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// The character owning the body his grab joint is attached to, or null.
        /// </summary>
        private static Character Held(Character body)
        {
            var mine = body.data.grabJoint != null ? body.data.grabJoint.connectedBody : null;
            return mine != null ? mine.GetComponentInParent<Character>() : null;
        }

        /// <summary>
        /// The Photon view id when present, else the local instance id, which other machines do not
        /// share.
        /// </summary>
        private static int Id(Character who) => who.photonView != null ? who.photonView.ViewID : who.GetInstanceID();

        /// <summary>
        /// A player who joins mid-hunt is told the current target.
        /// </summary>
        internal static int CatchUp(Photon.Realtime.Player to)
        {
            // Sends the current target only to the joining player; returns 1 when sent and 0
            // otherwise.
            if (!On || to == null || !Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) ||
                him == null || him.currentTarget == null || him.currentTarget.photonView == null) return 0;
            var view = him.GetComponent<PhotonView>();
            if (view == null) return 0;
            view.RPC("RPCA_SetCurrentTarget", to, new object[] { him.currentTarget.photonView.ViewID, 0f });
            return 1;
        }

        /// <summary>
        /// Sets his target on every machine through vanilla's own RPC.
        /// </summary>
        private static void Aim(Scoutmaster him, Character who)
        {
            var view = him.GetComponent<PhotonView>();
            // Sent to all machines; no character is sent as -1.
            if (view != null) view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, who == null ? -1 : who.photonView.ViewID, 0f);
        }

        /// <summary>
        /// On the master, places a Scoutmaster as a room object when none exists yet, and
        /// remembers it so it can be removed afterwards.
        /// </summary>
        private static void Bring()
        {
            // Master only, not while the hunt is blocked, and only when no Scoutmaster exists yet.
            if (!PhotonNetwork.IsMasterClient || FinalAscentScoutHunt.BlockedFor(Key)) return;
            if (Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster existing) && existing != null) return;
            var local = Character.localCharacter;
            if (local == null) return;
            // Placed as a room object 300 m along z from the master's character, with its spawn
            // point set to itself.
            var view = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", local.Center + new Vector3(0f, 0f, 300f), Quaternion.identity);
            if (view == null) { Plugin.Log.LogWarning(Tag + " Watch: Scoutmaster could not be placed."); return; }
            var body = view.GetComponent<Character>();
            if (body != null && body.data != null) body.data.spawnPoint = view.transform;
            // The first PhotonView in its children, inactive ones included, is remembered in the
            // room so a new host can find it.
            var found = view.GetComponentInChildren<PhotonView>(true);
            _brought = found != null ? found.ViewID : -1;
            FinalAscentBroughtScout.Remember(RoomKey, _brought);
            Plugin.Detail($"{Tag} Watch: Scoutmaster placed for the duration (number {_brought}).");
        }

        /// <summary>
        /// A new host takes over the Scoutmaster the old host brought, or removes it when the
        /// Watch is no longer on.
        /// </summary>
        internal static void Adopt()
        {
            // After a handover with a group both flags are set, so Worthy denies the salute.
            if (On && PlayerHandler.GetAllPlayerCharacters().Count > 1)
            {
                _huntedEver = true;
                _thrownEver = true;
            }
            int view = FinalAscentBroughtScout.Recall(RoomKey);
            // Nothing remembered means nothing to take over.
            if (view < 0) return;
            // While on the new host keeps the old Scoutmaster; otherwise it is removed after the
            // delay, or at once if there is no host object.
            if (On) { _brought = view; Plugin.Log.LogInfo($"{Tag} Watch: took over the Scoutmaster brought by the old host (number {view})."); }
            else if (_instance != null) _instance.StartCoroutine(Vanish(view));
            else if (PhotonView.Find(view) != null) { PhotonNetwork.Destroy(PhotonView.Find(view).gameObject); FinalAscentBroughtScout.Forget(RoomKey, view); }
        }

        /// <summary>
        /// Removes the Scoutmaster this Watch brought, on the master only.
        /// </summary>
        private static void Send()
        {
            // _brought is cleared first, so repeated calls do nothing; only the master with a host
            // object destroys it.
            if (_brought < 0) return;
            int view = _brought;
            _brought = -1;
            if (PhotonNetwork.IsMasterClient && _instance != null)
                _instance.StartCoroutine(Vanish(view));
        }

        private static IEnumerator Vanish(int id)
        {
            // Waits SaluteFor seconds, destroys the view only if this machine is still master, and
            // forgets the room entry in any case.
            yield return new WaitForSeconds(SaluteFor);
            var found = PhotonView.Find(id);
            if (found != null && PhotonNetwork.IsMasterClient)
                PhotonNetwork.Destroy(found.gameObject);
            FinalAscentBroughtScout.Forget(RoomKey, id);
        }

        private const string WarnSound = "Au_CurseHit";

        private const string SaluteSound = "Au_Scoutmaster_Respect";
        private static AudioSource _voice;

        /// <summary>
        /// -1 means this machine has placed no Scoutmaster for the current watch.
        /// </summary>
        private static int _brought = -1;

        /// <summary>
        /// Wrath: he will not approach a huddled group, freezes while his prey looks at him,
        /// and with no prey hops between the front-most and the last player.
        /// </summary>
        private static float WrathGrace => FinalAscentFierce.Pick(Key, 2f, HoldOnly, 1f, 1f);
        /// <summary>
        /// True only while on; when this key is the applied weather its applied flag wins over the
        /// one taken at turn-on.
        /// </summary>
        internal static bool Wrath => On && (FinalAscentWeather.Applied == Key ? FinalAscentWeather.AppliedExtreme : _wrath);

        private static void WrathReset()
        {
            _huddled = false;
            _frozen = false;
            _hopFront = true;
            // Each run starts with a hop toward the front-most player after 12 to 20 s.
            _hopIn = UnityEngine.Random.Range(HopMin, HopMax);
        }

        private static Character WrathPrey(Scoutmaster him, Character body, float dt)
        {
            // With one player alive there is no calm and no stare: they are hunted at once unless
            // recently grabbed, at a fire or spared.
            if (Alive.Count < 2) { _huddled = false; var only = Alive[0]; return Safe(Id(only)) || AtFire(only) || Spared(only) ? null : only; }
            bool huddled = Huddled();
            if (huddled != _huddled) { _huddled = huddled; Plugin.Detail(Tag + " Wrath: the group " + (huddled ? "huddles - he hesitates" : "spreads out - he moves again") + "."); }
            // A huddle clears all apart time, so each player must stay apart the full grace again
            // after it breaks.
            if (huddled) { Aside.Clear(); return null; }
            // Thresholds are tighter than the group rule: 30 m apart becomes 18 m, with WrathGrace
            // seconds of grace.
            float apart = ApartNow() * WrathApart, grace = WrathGrace;
            Candidates.Clear();
            Character leader = null;
            float heaviest = 0f;
            for (int i = 0; i < Alive.Count; i++)
            {
                var who = Alive[i];
                int id = Id(who);
                float gap = Gap(i);
                Aside.TryGetValue(id, out float kept);
                Aside[id] = gap > apart ? kept + dt : 0f;
                if (Aside[id] < grace || Safe(id) || AtFire(who) || Spared(who)) continue;
                Candidates.Add(who);
                // The furthest apart wins outright, with no height tie-break.
                if (leader == null || gap > heaviest) { leader = who; heaviest = gap; }
            }
            if (him.currentTarget != null && Candidates.Contains(him.currentTarget)) return him.currentTarget;
            return leader;
        }

        private static bool WrathFrozen(Scoutmaster him, Character body, Character prey)
        {
            // While the prey stares he freezes: Hunt is skipped and his inputs stay cleared for
            // the frame.
            bool met = Stared(body, prey);
            if (met != _frozen) { _frozen = met; Plugin.Detail(Tag + " Wrath: " + prey.characterName + " " + (met ? "looks at him - he freezes" : "looks away - he moves") + "."); }
            if (met) return true;
            return false;
        }

        private static bool WrathWatch(Scoutmaster him, Character body, float dt)
        {
            // Returns true when this frame is handled here; false hands the frame to Watch.
            _frozen = false;
            if (_huddled)
            {
                var near = Closest(body, out float far);
                // During a huddle he only looks from 10 m or more; closer, Watch takes over and
                // backs him off.
                if (near == null || far < 10f) return near == null;
                _look(him, near.Head);
                return true;
            }
            if (Alive.Count < 2) return false;
            // With fewer than two alive, or before the hop is due, the normal Watch runs.
            _hopIn -= dt;
            if (_hopIn > 0f) return false;
            Ends(out Character front, out Character last);
            var toward = _hopFront ? front : last;
            if (toward == null) { _hopIn = HopRetry; return false; }
            // Already within reach: this hop counts as done.
            if (Vector3.Distance(body.Center, toward.Center) <= DropMax)
            {
                _hopFront = !_hopFront;
                _hopIn = UnityEngine.Random.Range(HopMin, HopMax);
                return false;
            }
            // The hop warps him 15 to 25 m from that player, hidden ground first; no ground means
            // another try in 2 s.
            if (Ground(toward, DropMin, DropMax, DropHeight, true, false, out Vector3 spot) || Ground(toward, DropMin, DropMax, DropHeight, false, false, out spot))
            {
                Warp(body, spot, false);
                Plugin.Detail(Tag + " Wrath: leaps to the " + (_hopFront ? "front-most" : "last") + " player, " + toward.characterName + ".");
                _hopFront = !_hopFront;
                _hopIn = UnityEngine.Random.Range(HopMin, HopMax);
                return true;
            }
            _hopIn = HopRetry;
            return false;
        }

        /// <summary>
        /// All living players within 6 m of their mean - an already huddled group within 8 m,
        /// so the state does not flicker at the edge.
        /// </summary>
        private static bool Huddled()
        {
            // AliveAt holds at least two entries here, since WrathPrey returns earlier for a
            // single player.
            Vector3 mean = Vector3.zero;
            for (int i = 0; i < AliveAt.Count; i++) mean += AliveAt[i];
            mean /= AliveAt.Count;
            // Entering needs everyone within 6 m of the mean; staying needs only 8 m, so a player
            // at 7 m keeps an existing huddle but does not form one.
            float radius = _huddled ? HuddleLeave : HuddleAt;
            for (int i = 0; i < AliveAt.Count; i++)
                if ((AliveAt[i] - mean).sqrMagnitude > radius * radius) return false;
            return true;
        }

        /// <summary>
        /// The two ends of the pack measured along the climb: the biome's progress where it is
        /// known, height otherwise.
        /// </summary>
        private static void Ends(out Character front, out Character last)
        {
            front = null;
            last = null;
            // Front is the largest value along the climb, last the smallest; with one player both
            // are the same.
            float up = float.MinValue, down = float.MaxValue;
            for (int i = 0; i < Alive.Count; i++)
            {
                float along = Along(AliveAt[i]);
                if (along > up) { up = along; front = Alive[i]; }
                if (along < down) { down = along; last = Alive[i]; }
            }
        }

        private static float Along(Vector3 at)
        {
            try
            {
                // Biome progress when it is zero or more; a negative result or any exception falls
                // back to height.
                var biome = FinalAscentApoDeaths.GroundBiome(at);
                float got = FinalAscentApoDeaths.Progress(at, biome);
                return got >= 0f ? got : at.y;
            }
            catch (Exception)
            {
                return at.y;
            }
        }

        /// <summary>
        /// Distances in metres used by Watch, Hunt and Stared: keep 10 m, walk beyond 20 m, warp
        /// beyond 45 m, stare within 80 m and 20 degrees, grab under 3 m.
        /// </summary>
        private const float Near = 10f;
        private const float Far = 20f;
        private const float Lost = 45f;
        private const float Backoff = 8f;
        private const float ShyAt = 35f;
        private const float DropMin = 15f;
        private const float DropMax = 25f;
        private const float DropHeight = 12f;
        private const float StareCone = 20f;
        private const float StareReach = 80f;
        private const float SprintAt = 15f;
        private const float GrabAt = 3f;
        /// <summary>
        /// Hunt warps beyond 70 m to 35 to 45 m; the hiss and the salute sound reach 150 m.
        /// </summary>
        private const float HuntLost = 70f;
        private const float HuntDropMin = 35f;
        private const float HuntDropMax = 45f;
        private const float Presence = 150f;
        private const float PlaceEvery = 1f;
        private const float LeapEvery = 0.5f;
        private const int LeapTries = 24;

        /// <summary>
        /// 40 m is reused as the Relaxed apart distance and as a bound of the calm spells.
        /// </summary>
        private const float FromAbove = 40f;
    }
}
