/*
 * Schedules random sneezes for the local Scout while the hay-fever hazard runs, and turns each one
 * into a push, a stamina cost, a torn-off hold or nothing at all. Run starts or stops the hazard
 * and resets the shared static state. Update then arms a due time in _next, starts the tingle
 * TingleSeconds before it, tracks covering during the tingle, and at the due time calls Sneeze.
 * Sneeze picks a kind, announces it through Send and applies it with Fling, Launch and Push.
 * Caught and Breath only move _next earlier, though Breath may also arm it, and FixedUpdate
 * carries a push on for a short window through the _carry fields.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Pollen Season: the local Scout sneezes at random intervals after a short tingle and is pushed away from where he looks.
    // Holding the secondary button with an empty hand during the tingle covers the sneeze. Each client times the sneezes of
    // its own character and sends them to everyone; a character that cannot sneeze at that moment sends a cancel.
    [DefaultExecutionOrder(-50)]
    internal sealed class FinalAscentHayFever : MonoBehaviour
    {
        /// <summary>
        /// Passed as the hazard's name to every FinalAscentWeatherApi call here and shown in the
        /// start log.
        /// </summary>
        internal const string Key = "hayfever";
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Default bounds, in seconds, of the gap between sneezes outside the storm; Pace hands
        /// them to F for "least" and "most", and the storm uses 3 and 10 instead.
        /// </summary>
        private const float EveryLeast = 4f;
        private const float EveryMost = 20f;
        /// <summary>
        /// The tingle starts this many seconds before a sneeze is due. It is also how long a strong
        /// sneeze knocks him down, and with half a second added it is the least time Caught and
        /// Breath leave before a sneeze.
        /// </summary>
        internal const float TingleSeconds = 2.5f;

        // Straight-up height of a sneeze in meters, by level; the Pollen Storm raises it by Airborne.
        private const float HeightRelaxed = 5f;
        private const float HeightNormal = 9f;
        private const float HeightHard = 13f;
        private const float HeightBrutal = 17f;
        private const float Crouch = 0.5f;

        // A push on the ground gets at least this much upward part.
        private const float Hop = 0.3f;

        // Factor for a push in mid-air and for the storm's height.
        private const float Airborne = 1.5f;

        // A push whose direction climbs less than this knocks him down when strong or at Impossible.
        private const float Upward = 0.5f;

        /// <summary>
        /// Knock-down time for a normal flat push at Impossible; a strong sneeze uses TingleSeconds
        /// instead.
        /// </summary>
        private const float KnockSeconds = 2f;
        /// <summary>
        /// Length in physics seconds of the carry window after a push; Push adds one fixed step to
        /// it.
        /// </summary>
        private const float Carry = 0.25f;
        /// <summary>
        /// Cap on the acceleration FixedUpdate gives each limb while carrying.
        /// </summary>
        private const float MaxCarry = 300f;
        /// <summary>
        /// Stamina taken by a Strained sneeze. The same value is the storm's chance of a strong
        /// sneeze and the recently-grounded window that lets a push count as a jump.
        /// </summary>
        private const float WallStamina = 0.2f;
        /// <summary>
        /// Length and radius of the terrain probe in Behind, both scaled by the Scout's size.
        /// </summary>
        private const float Probe = 0.7f;
        private const float ProbeRadius = 0.25f;

        // Below this horizontal share the sneeze is swallowed.
        private const float Faint = 0.08f;

        // No sneeze in the first seconds of a run.
        private const float Grace = 8f;

        // A sneeze seen up close brings one's own forward.
        private const float CatchRange = 4f;
        /// <summary>
        /// Largest angle, in degrees, between the sneezer's look and the line to this Scout for
        /// Caught to count the sneeze.
        /// </summary>
        private const float CatchCone = 35f;
        /// <summary>
        /// Caught and Breath keep this share of the time left, so with 10 s left the sneeze moves
        /// to 5 s away.
        /// </summary>
        private const float CatchShare = 0.5f;
        /// <summary>
        /// Speed of an item flung from the hand; backpacks drop with no speed.
        /// </summary>
        private const float FlingSpeed = 4f;

        /// <summary>
        /// Sneeze kinds sent with RPC_FinalAscentSneeze. Sneeze picks exactly one per sneeze,
        /// testing in the order Covered, Swallowed, Strained, then TornOff or Shoved.
        /// </summary>
        internal const byte Swallowed = 0;
        internal const byte Shoved = 1;
        internal const byte Strained = 2;
        internal const byte TornOff = 3;
        internal const byte Covered = 4;
        /// <summary>
        /// Holder of the one GameObject that drives Update and FixedUpdate; Ensure creates it and
        /// keeps it across scene loads.
        /// </summary>
        private static FinalAscentHayFever _instance;
        /// <summary>
        /// Set only through Run; Update, Caught, Breath and the Covering and Tingling tests all
        /// check it.
        /// </summary>
        internal static bool Wanted;

        /// <summary>
        /// True from the tingle's start until the sneeze is due or Drop clears it.
        /// </summary>
        private static bool _tingling;
        /// <summary>
        /// Time the next sneeze is due; a value below zero means unarmed, and the next active
        /// Update arms it.
        /// </summary>
        private static float _next = -1f;
        /// <summary>
        /// Start of the current activation, used to keep each scheduled sneeze at least Grace
        /// seconds after it.
        /// </summary>
        private static float _startedAt;
        /// <summary>
        /// Last time the local Scout was not immune, or was fed by Breath. The start value lies far
        /// in the past, so immunity from the very first frame drops the schedule at once.
        /// </summary>
        private static float _airAt = -100f;
        /// <summary>
        /// Whether the tingle under way ends in a strong sneeze; it is rolled at the tingle's start
        /// and ignored if he covers.
        /// </summary>
        private static bool _strong;

        private const float Dip = 1f;
        /// <summary>
        /// Whether the local Scout is covering right now; it always matches the last cover RPC
        /// sent.
        /// </summary>
        private static bool _cover;
        /// <summary>
        /// Sneezes performed since the hazard started, swallowed and covered ones included but
        /// cancelled ones not; it is logged when the hazard stops.
        /// </summary>
        private static int _sneezes;

        /// <summary>
        /// Launch cache per slot, with slot 0 for normal and slot 1 for strong sneezes: the height
        /// last solved and its speed. The start value -1 never equals a height, because heights are
        /// never negative.
        /// </summary>
        private static readonly float[] _launchFor = { -1f, -1f };
        private static readonly float[] _launch = new float[2];

        /// <summary>
        /// Only a change of state does more than store the flag, so repeated calls with the same
        /// value leave the schedule and counters alone.
        /// </summary>
        internal static void Run(bool on)
        {
            Ensure();
            bool was = Wanted;
            Wanted = on;
            if (on && !was)
            {
                // A fresh start: unarmed timer, no tingle or cover, zero count, and a new grace
                // period from now.
                _next = -1f;
                _tingling = false;
                _cover = false;
                _sneezes = 0;
                _startedAt = Time.time;
                FinalAscentHayFeverLook.Warm();
                FinalAscentHayFeverBerries.Reset();
                // Only this log uses RunsExtreme; pace and height are read again at each roll and
                // push from FinalAscentPollenStorm.Raging.
                bool storm = FinalAscentWeather.RunsExtreme(Key);
                Plugin.Log.LogInfo($"{Tag} {(storm ? "Pollen Storm" : "Pollen Season")} level {FinalAscentWeatherApi.Level(Key)}: "
                    + $"sneezes every {Pace(storm, false):0.#}-{Pace(storm, true):0.#} s, straight up {Height(storm):0.#} m"
                    + (FinalAscentWeatherApi.Nightmare(Key) ? ", never upward (Nightmare)." : "."));
            }
            else if (!on && was)
            {
                // Stopping mid-tingle goes through Drop, which sends a cancel so other clients end
                // the tingle or cover they show.
                Drop();
                Plugin.Log.LogInfo($"{Tag} Pollen Season over - {_sneezes} own sneezes.");
            }
        }

        /// <summary>
        /// Clears the schedule so the next active Update arms it again with a fresh roll. It runs
        /// every frame while the hazard does not apply, but sends a cancel only when a tingle or
        /// cover was under way on an owned character. _startedAt is kept, so a rearm waits for
        /// Grace only while the activation is still young.
        /// </summary>
        private static void Drop()
        {
            Character me = Character.localCharacter;
            if ((_tingling || _cover) && me != null && me.refs != null && me.refs.view != null && me.refs.view.IsMine)
            {
                Send(me, "RPC_FinalAscentSneezeCancel");
            }
            _next = -1f;
            _tingling = false;
            _cover = false;
            _strong = false;
        }

        /// <summary>
        /// Creates the driver object at most once; FinalAscentPollenStorm.Ensure is called only on
        /// that first creation.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject go = new GameObject("FA_HayFever");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentHayFever>();
            FinalAscentPollenStorm.Ensure();
        }

        /// <summary>
        /// Each branch below returns, so one frame advances at most one stage: arming, starting the
        /// tingle, the covered wait, or the sneeze itself.
        /// </summary>
        private void Update()
        {
            // The hazard applies during a run, or at the airport only when
            // FinalAscentWeatherApi.Owns reports this hazard.
            bool home = FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key);
            // The visual side learns each frame whether the hazard is active, before any early
            // return.
            FinalAscentHayFeverLook.Frame(Wanted && home && !FinalAscentWeatherCalm.Now);
            if (!Wanted || !home || FinalAscentWeatherCalm.Now)
            {
                Drop();
                return;
            }
            // A fault in berry growth is logged and does not stop the sneeze timing below.
            try
            {
                FinalAscentHayFeverBerries.Tick(Time.time);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Tag} Pollen Season berries: {ex.Message}");
            }
            Character me = Character.localCharacter;
            // Without an owned local character nothing is scheduled, though the berries above
            // still tick.
            if (me == null || me.data == null || me.refs == null || me.refs.view == null || !me.refs.view.IsMine)
            {
                return;
            }
            float now = Time.time;
            // Immunity shorter than a second changes nothing; only after a full second of it is
            // the schedule dropped, and Breath refreshes _airAt as well.
            if (!FinalAscentWeatherApi.Immune(me, Key))
            {
                _airAt = now;
            }
            else if (now - _airAt > 1f)
            {
                Drop();
                return;
            }
            // Example: started at 0, now 1 and a roll of 5 give max(6, 8) = 8, so the tingle
            // starts at 5.5.
            if (_next < 0f)
            {
                // Armed once, never before the grace time has passed.
                _next = Mathf.Max(now + Roll(), _startedAt + Grace);
                return;
            }
            if (!_tingling)
            {
                if (now < _next - TingleSeconds)
                {
                    return;
                }
                // A tingle that cannot start is put off by a few seconds.
                if (!Able(me))
                {
                    // The new due time leaves a full tingle plus one to three seconds, so the
                    // tingle is tried again only after that extra delay.
                    _next = now + TingleSeconds + UnityEngine.Random.Range(1f, 3f);
                    return;
                }
                _tingling = true;
                // In the storm, one sneeze in five is a strong one.
                _strong = FinalAscentPollenStorm.Raging && UnityEngine.Random.value < WallStamina;
                // Receivers get the time left until the due time, never under half a second.
                Send(me, "RPC_FinalAscentSneezeTingle", Mathf.Max(0.5f, _next - now));
                if (_strong)
                {
                    Send(me, "RPC_FinalAscentSneezeStrong");
                }
                return;
            }
            if (now < _next)
            {
                // Cover is checked every frame of the tingle and can be lifted and raised again;
                // only its state at the due time decides whether the sneeze is covered.
                Cover(me, Able(me) && CanCover(me) && me.input != null && me.input.useSecondaryIsPressed);
                return;
            }
            _tingling = false;
            // The next sneeze is scheduled before this one plays out, so the timer runs on even if
            // this one is cancelled.
            _next = now + Roll();
            bool covered = _cover;
            _cover = false;
            // A covered sneeze is never strong.
            bool strong = _strong && !covered;
            _strong = false;
            // Fitness is checked again at the moment itself; failing it sends a cancel so others
            // end the tingle, and the sneeze is not counted.
            if (Able(me))
            {
                Sneeze(me, covered, strong);
            }
            else
            {
                Send(me, "RPC_FinalAscentSneezeCancel");
            }
        }

        // Covering needs an empty hand and no climbing.
        internal static bool CanCover(Character me)
        {
            CharacterData data = me.data;
            return data.currentItem == null && !data.isClimbingAnything && data.currentClimbHandle == null &&
                   RunSettings.GetValue(RunSettings.SETTINGTYPE.Scale, false) != 1;
        }

        internal static bool Covering(Character who) => _cover && Wanted && who != null && who == Character.localCharacter;

        // Whether the local tingle is running.
        internal static bool Tingling => Wanted && _tingling;

        /// <summary>
        /// Sends only on a change, so holding the button does not resend every frame.
        /// </summary>
        private static void Cover(Character me, bool on)
        {
            if (on == _cover)
            {
                return;
            }
            _cover = on;
            Send(me, "RPC_FinalAscentSneezeCover", on);
        }

        // An uncovered sneeze of another Scout close by and facing this one brings the next own sneeze forward; the range
        // scales with the sneezer's size.
        internal static void Caught(Character who, Vector3 look, byte kind)
        {
            Character me = Character.localCharacter;
            if (kind == Covered || me == null || me == who || !Wanted || _tingling || _next < 0f || me.data == null || me.data.dead)
            {
                return;
            }
            // The sneezer's size, clamped to 0.3..3, scales the range: a Scout of size 2 reaches 8
            // m instead of 4.
            float size = Mathf.Clamp(FinalAscentSizeRange.Of(who), Hop, 3f);
            Vector3 to = me.Head - who.Head;
            // look is the sneezer's view direction, so the angle test asks whether this Scout
            // stands within the cone in front of the sneeze.
            if (to.magnitude > CatchRange / CharacterStats.unitsToMeters * size || Vector3.Angle(look, to) > CatchCone)
            {
                return;
            }
            float now = Time.time;
            // Example: with 10 s left the sneeze moves to 5 s away; with 4 s left it moves to 3 s
            // away, which still leaves a full tingle.
            float next = Mathf.Max(now + TingleSeconds + 0.5f, _startedAt + Grace, now + (_next - now) * CatchShare);
            // The result never postpones the sneeze; it is applied and logged only when it is
            // earlier.
            if (next < _next)
            {
                Plugin.Log.LogInfo($"{Tag} Pollen Season: sneezed at - next own sneeze {_next - now:0.0} -> {next - now:0.0} s.");
                _next = next;
            }
        }

        // Called while another effect acts on the local Scout: keeps the immunity timer fresh and brings the next sneeze
        // forward. Returns false where the sneeze does not apply.
        internal static bool Breath(Character me)
        {
            bool home = FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key);
            // Same place and calm tests as Update, plus the spared and campfire cases Sneeze uses,
            // so a true result means those cases would not swallow a sneeze here.
            if (!Wanted || !home || FinalAscentWeatherCalm.Now || me == null || me.data == null || me.data.dead ||
                me.refs == null || me.refs.view == null || !me.refs.view.IsMine || FinalAscentWeatherApi.Spares(me, Key) ||
                !FinalAscentWeatherApi.Owns(Key) && FinalAscentCampfirePause.Covers(me.Center))
            {
                return false;
            }
            float now = Time.time;
            // Refreshing _airAt keeps Update from dropping the schedule while the effect lasts,
            // even if the Scout reads as immune.
            _airAt = now;
            if (_tingling)
            {
                return true;
            }
            if (_next < 0f)
            {
                // Armed here too if Update has not done it yet.
                _next = Mathf.Max(now + Roll(), _startedAt + Grace);
            }
            // Each call takes at most half the time left and never goes below 3 s from now. Called
            // every frame, 10 s left becomes 5, then 3, and from there the normal countdown runs.
            _next = Mathf.Min(_next, Mathf.Max(now + TingleSeconds + 0.5f, _startedAt + Grace, now + (_next - now) * CatchShare));
            return true;
        }

        private static float Least => Pace(FinalAscentPollenStorm.Raging, false);
        private static float Most => Pace(FinalAscentPollenStorm.Raging, true);

        /// <summary>
        /// The lower bound is at least 1 s and the upper never below it, so a reversed pair gives a
        /// fixed interval.
        /// </summary>
        private static float Pace(bool storm, bool most)
        {
            float least = Mathf.Max(1f, FinalAscentWeatherApi.F(Key, "least", storm ? 3f : EveryLeast));
            return most ? Mathf.Max(least, FinalAscentWeatherApi.F(Key, "most", storm ? 10f : EveryMost)) : least;
        }

        // The height the sneeze throws him - the level's number with its own default by level.
        private static float HeightNow => Height(FinalAscentPollenStorm.Raging);
        /// <summary>
        /// Default by level: 5 at Relaxed, 17 at Impossible or above, 13 at Extreme, 9 otherwise.
        /// F's result is floored at 0 and raised in the storm, so Extreme in the storm gives 13 x
        /// 1.5 = 19.5 m.
        /// </summary>
        private static float Height(bool storm)
        {
            float relaxed = FinalAscentWeatherApi.Relaxed(Key) ? HeightRelaxed
                : FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Impossible) ? HeightBrutal
                : FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? HeightHard : HeightNormal;
            return Mathf.Max(0f, FinalAscentWeatherApi.F(Key, "height", relaxed)) * (storm ? Airborne : 1f);
        }

        /// <summary>
        /// Never under 3 s, longer than the 2.5 s tingle, so the next tingle starts at least half a
        /// second after a sneeze.
        /// </summary>
        private static float Roll() => Mathf.Max(3f, UnityEngine.Random.Range(Least, Most));

        // The launch speed that reaches that height, found by bisection over Apex and cached per height and factor slot.
        private static float Launch(CharacterMovement m, float factor)
        {
            // The speed is solved again only when the height for a slot changes, as when the storm
            // or level changes; strong sneezes use slot 1 at twice the height.
            float height = HeightNow * factor;
            int slot = factor > 1f ? 1 : 0;
            if (m == null)
            {
                return 0;
            }
            if (Mathf.Approximately(height, _launchFor[slot]))
            {
                return _launch[slot];
            }
            // Apex works in game units, so the height in meters is converted before the search.
            float target = height / CharacterStats.unitsToMeters;
            float lo = 0f;
            float hi = 80f;
            // Bisection assumes the apex grows with speed. Forty halvings of 0..80 leave a
            // negligible error, and a height out of reach converges on 80.
            for (int k = 0; k < 40; k++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Apex(m, mid) < target)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            _launchFor[slot] = height;
            _launch[slot] = (lo + hi) * 0.5f;
            Plugin.Log.LogInfo($"{Tag} Pollen Season: {height:0.#} m apex needs {_launch[slot]:0.0} units/s "
                + $"(computed {Apex(m, _launch[slot]) * CharacterStats.unitsToMeters:0.0} m).");
            return _launch[slot];
        }

        // The rise from a launch speed, stepped at the physics rate: no drag in the first 0.25 s, and gravity read from the
        // jump gravity curve.
        private static float Apex(CharacterMovement m, float speed)
        {
            // Advances one fixed step per iteration, for at most 3000 steps; counting stops at the
            // first step whose velocity is zero or below.
            float step = Time.fixedDeltaTime;
            float v = speed;
            float rise = 0f;
            float t = 0f;
            for (int k = 0; k < 3000; k++)
            {
                // Without a curve, gravity is maxGravity throughout.
                float eval = m.jumpGravityCurve != null ? m.jumpGravityCurve.Evaluate(t * m.gravityCurveSpeed) : 1f;
                float gravity = Mathf.Lerp(m.jumpGravity, m.maxGravity, eval);
                // Drag is a per-step factor on velocity, held off for the first 0.25 s.
                v = v * (t < 0.25f ? 1f : m.drag) + gravity * step;
                rise += v * step;
                t += step;
                if (v <= 0f)
                {
                    break;
                }
            }
            return rise;
        }

        /// <summary>
        /// Any of these blocks starting a tingle, covering and the sneeze itself; Update checks
        /// again at each stage.
        /// </summary>
        private static bool Able(Character me)
        {
            CharacterData data = me.data;
            if (data.dead || data.passedOut || data.fullyPassedOut || data.isSkeleton || data.isCarried ||
                data.fallSeconds > 0f || me.warping)
            {
                return false;
            }
            if (me.refs.afflictions != null && me.refs.afflictions.isStruggling)
            {
                return false;
            }
            // Grabber reads the game's private grabbingPlayer field, so a grabbed Scout cannot
            // sneeze.
            return Grabber == null || Grabber(data) == null;
        }

        private static void Sneeze(Character me, bool covered, bool strong)
        {
            CharacterData data = me.data;
            // The push goes opposite the look; without a usable look, the body's forward is used.
            Vector3 look = data.lookDirection.sqrMagnitude > 0.01f ? data.lookDirection.normalized : me.transform.forward;
            Vector3 dir = -look;
            // Nightmare never pushes upward, and on the ground a push is not aimed into the floor.
            if (FinalAscentWeatherApi.Nightmare(Key) && dir.y > 0f)
            {
                dir.y = 0f;
            }
            bool climbing = data.isClimbingAnything || data.currentClimbHandle != null;
            if (data.isGrounded && !climbing && dir.y < 0f)
            {
                dir.y = 0f;
            }
            // flat is the part of the push left after zeroing. Example: in Nightmare, looking 60
            // degrees down gives dir.y 0.87, which is zeroed, so flat is 0.5; a push left whole
            // has flat 1.
            float flat = dir.magnitude;
            Vector3 side = flat > 1e-3f ? dir / flat : Vector3.zero;
            // Near a campfire the sneeze is spared unless this hazard owns the weather.
            bool safe = !FinalAscentWeatherApi.Owns(Key) && FinalAscentCampfirePause.Covers(me.Center);
            bool spared = safe || FinalAscentWeatherApi.Spares(me, Key);
            if (safe && !covered)
            {
                Plugin.Detail("[FinalAscent] Pollen Season: sneeze at the campfire - no recoil.");
            }
            // The first matching case wins: covered, then swallowed, then a strained climb below
            // Extreme, then torn off a climb or shoved.
            byte kind;
            if (covered)
            {
                // A covered sneeze throws nothing.
                kind = Covered;
            }
            else if (spared || flat < Faint || HeightNow <= 0f || Behind(me, side))
            {
                kind = Swallowed;
            }
            else if (climbing && !FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme))
            {
                kind = Strained;
            }
            else
            {
                kind = climbing ? TornOff : Shoved;
            }
            _sneezes++;
            if (!spared)
            {
                FinalAscentWeatherApi.Deed(Key, 245, 1f);
            }
            // Every kind is announced, swallowed and covered included, so every client sees the
            // sneeze.
            Send(me, "RPC_FinalAscentSneeze", look, kind);
            if ((kind == Shoved || kind == TornOff) && FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Impossible))
            {
                // At Impossible a push also knocks the held item out of his hand.
                Fling(me, look);
            }
            // Covered and Swallowed end here with no effect on the body.
            switch (kind)
            {
                case Strained:
                    UseStamina?.Invoke(me, WallStamina, true, false);
                    return;
                case Shoved:
                case TornOff:
                    if (kind == TornOff && me.refs.climbing != null)
                    {
                        me.refs.climbing.StopAnyClimbing();
                    }
                    bool inAir = !data.isGrounded && !climbing;
                    // force scales the launch speed by flat, the size factor from Push, half when
                    // crouching on the ground and 1.5 in mid-air. Example: flat 1 and a size
                    // factor of 1 in mid-air give 1.5.
                    float force = flat * FinalAscentSizeRange.Push(me) * (data.isCrouching && data.isGrounded ? Crouch : 1f) *
                        (inAir ? Airborne : 1f);
                    Vector3 dv = side;
                    // A grounded shove has its upward part raised and is renormalized, so it stays
                    // a unit vector; Nightmare keeps it flat.
                    if (kind == Shoved && data.isGrounded && dv.y < Hop && !FinalAscentWeatherApi.Nightmare(Key))
                    {
                        dv.y = Hop;
                        dv.Normalize();
                    }
                    // A flat or downward push knocks him down when strong or at Impossible.
                    if (side.y < Upward && (strong || FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Impossible)))
                    {
                        FinalAscentRpcCompat.Fall(me, strong ? TingleSeconds : KnockSeconds, 0f);
                    }
                    // A strong sneeze solves the launch for twice the height, and TornOff lets
                    // Push count an upward push as a jump even off the ground.
                    Push(me, dv * (Launch(me.refs.movement, strong ? 2f : 1f) * force), kind == TornOff);
                    FinalAscentWeatherApi.Mark(Key, 4f);
                    return;
            }
        }

        /// <summary>
        /// Drops the held item for everyone through the game's DropItemRpc and then clears the
        /// selected slot here; it gives up on any missing piece before anything is changed.
        /// </summary>
        private static void Fling(Character me, Vector3 look)
        {
            CharacterItems items = me.refs.items;
            Item item = me.data.currentItem;
            if (items == null || item == null || !items.currentSelectedSlot.IsSome || item.UIData == null ||
                !item.UIData.canDrop || me.player == null)
            {
                return;
            }
            // Not while the item is in use, a throw is charging or a sticky item holds him.
            if (item.progress > 0f || items.isChargingThrow || me.data.currentStickyItem != null)
            {
                return;
            }
            ItemSlot slot = me.player.GetItemSlot(items.currentSelectedSlot.Value);
            if (slot == null)
            {
                return;
            }
            item.CancelUsePrimary();
            item.CancelUseSecondary();
            // Backpacks drop a little higher and with no speed; other items fly along the look,
            // tilted slightly upward, at FlingSpeed.
            Vector3 pos = item.transform.position + (item is Backpack ? 0.25f * Vector3.up : Vector3.zero);
            Vector3 vel = (item is Backpack ? Vector3.zero : (look + Vector3.up * Hop).normalized * FlingSpeed);
            items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, items.currentSelectedSlot.Value, pos, vel,
                item.transform.rotation, slot.data, false);
            items.EquipSlot(Optionable<byte>.None);
            Plugin.Log.LogInfo($"{Tag} Pollen Season: sneeze flung the held {item.name}.");
        }

        // The puff of a grown berry, shown on every client.
        internal static void Bloom(Vector3 at)
        {
            // Without a usable local view the puff is shown only here; otherwise Send spreads it,
            // or shows it locally when offline.
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.view == null)
            {
                FinalAscentHayFeverLook.Bloom(at);
                return;
            }
            Send(me, "RPC_FinalAscentSneezeBloom", at);
        }

        private static bool Behind(Character me, Vector3 dir)
        {
            // A near-zero direction, which is what a faint push leaves in side, counts as blocked.
            if (dir.sqrMagnitude < 0.5f)
            {
                return true;
            }
            float size = Mathf.Clamp(FinalAscentSizeRange.Of(me), Hop, 3f);
            // A terrain hit within the probe length behind him swallows the sneeze.
            return Physics.SphereCast(me.Center, ProbeRadius * size, dir, out _, Probe * size, HelperFunctions.terrainMapMask,
                QueryTriggerInteraction.Ignore);
        }

        private static void Push(Character me, Vector3 dv, bool fromHold)
        {
            if (me.refs.ragdoll == null || me.refs.ragdoll.partList == null || dv.sqrMagnitude < 1e-4f)
            {
                return;
            }
            FinalAscentStandHold.Pushed(me);
            // The total ragdoll mass turns the velocity change into momentum for
            // FinalAscentBallBody, which takes over the push when it returns true.
            float mass = 0f;
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                if (part != null && part.Rig != null)
                {
                    mass += part.Rig.mass;
                }
            }
            if (FinalAscentBallBody.Impulse(me, dv * mass))
            {
                return;
            }
            // A push counts as a jump off the ground, within 0.2 s of leaving it, or when torn
            // from a hold.
            if (dv.y > 0f && (me.data.isGrounded || me.data.sinceGrounded < WallStamina || fromHold))
            {
                // An upward push off the ground or a hold counts as a jump.
                me.data.isJumping = true;
                me.data.sinceJump = 0f;
            }
            // The same velocity change on every limb.
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                if (part != null && part.Rig != null && !part.Rig.isKinematic)
                {
                    // VelocityChange ignores each limb's mass, so the whole body gets the same
                    // change; kinematic limbs are skipped.
                    part.Rig.AddForce(dv, ForceMode.VelocityChange);
                }
            }
            if (GamefeelHandler.instance != null)
            {
                GamefeelHandler.instance.AddPerlinShake(4f, 0.25f, 12f);
            }
            // Starts the carry window read by FixedUpdate; a new push replaces any carry still
            // running.
            _carried = me;
            _carryLive = false;
            _carryDir = dv.normalized;
            _carryFrom = Time.fixedTime;
            _carryUntil = Time.fixedTime + Carry + Time.fixedDeltaTime;
        }

        // For a short while after the push, what drag takes from the limbs' speed along the push is given back, capped.
        private static Character _carried;
        private static Vector3 _carryDir;
        private static bool _carryLive;
        private static float _carryFrom;
        private static float _carryUntil;

        private void FixedUpdate()
        {
            Character me = _carried;
            if (me == null)
            {
                return;
            }
            CharacterData data = me.data;
            // The carry ends on climbing, death, missing parts or the end of the window. Ground
            // contact ends it only after 0.15 s, so touching the ground at launch does not.
            if (data == null || Time.fixedTime > _carryUntil || data.isClimbingAnything || data.currentClimbHandle != null ||
                data.dead || me.refs.movement == null || me.refs.ragdoll == null || me.refs.ragdoll.partList == null ||
                data.isGrounded && Time.fixedTime > _carryFrom + 0.15f)
            {
                _carried = null;
                return;
            }
            // The first step after the push is skipped.
            if (!_carryLive)
            {
                _carryLive = true;
                return;
            }
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                if (part != null && part.Rig != null)
                {
                    sum += part.Rig.linearVelocity;
                    n++;
                }
            }
            // roll is the mean limb speed along the push; once the body stops moving that way, the
            // carry ends.
            float roll = n > 0 ? Vector3.Dot(sum / n, _carryDir) : 0f;
            if (roll <= 0f)
            {
                _carried = null;
                return;
            }
            // slow is the share of speed kept per step, blended between 1 and the movement drag by
            // ragdoll control, and tend gives back what was lost. Example: roll 10, slow 0.9 and a
            // 0.02 s step give 50, adding 1 unit/s per step.
            float slow = Mathf.Lerp(1f, me.refs.movement.drag, data.currentRagdollControll);
            float tend = Mathf.Min(roll * (1f - slow) / Time.fixedDeltaTime, MaxCarry);
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                if (part != null)
                {
                    part.AddForce(_carryDir * tend, ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// Online, the RPC goes to all clients, this one included, through the character's own
        /// view. Offline, the name is routed straight to FinalAscentHayFeverLook, and any name not
        /// listed falls to the sneeze with look and kind, so args must keep that order.
        /// </summary>
        private static void Send(Character me, string rpc, params object[] args)
        {
            if (PhotonNetwork.InRoom)
            {
                me.refs.view.RPC(rpc, RpcTarget.All, args);
            }
            else if (rpc == "RPC_FinalAscentSneezeTingle")
            {
                FinalAscentHayFeverLook.Tingle(me, (float)args[0]);
            }
            else if (rpc == "RPC_FinalAscentSneezeStrong")
            {
                FinalAscentHayFeverLook.Strong(me);
            }
            else if (rpc == "RPC_FinalAscentSneezeCancel")
            {
                FinalAscentHayFeverLook.Cancel(me);
            }
            else if (rpc == "RPC_FinalAscentSneezeCover")
            {
                FinalAscentHayFeverLook.Cover(me, (bool)args[0]);
            }
            else if (rpc == "RPC_FinalAscentSneezeBloom")
            {
                FinalAscentHayFeverLook.Bloom((Vector3)args[0]);
            }
            else
            {
                FinalAscentHayFeverLook.Sneeze(me, (Vector3)args[0], (byte)args[1]);
            }
        }

        // Private members of the game's character types.
        private static readonly AccessTools.FieldRef<CharacterData, Character> Grabber =
            AccessTools.FieldRefAccess<CharacterData, Character>("grabbingPlayer");

        /// <summary>
        /// Bound by reflection to the game's private Character.UseStamina taking a float and two
        /// bools, with the instance passed first; ?. skips the call when the delegate is null.
        /// </summary>
        private static readonly Func<Character, float, bool, bool, bool> UseStamina = AccessTools.MethodDelegate<Func<Character, float, bool, bool, bool>>(
            AccessTools.Method(typeof(Character), "UseStamina", new[] { typeof(float), typeof(bool), typeof(bool) }));
    }
}
