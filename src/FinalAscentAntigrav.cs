/*
 * Drives an antigravity weather effect from one persistent component that Run creates on the first
 * switch-on. Run sets two targets: _sky for the visual Lift and _field for the physical _power.
 * Update eases Lift and _power toward those targets at per-second rates, and FixedUpdate pushes
 * characters' ragdoll parts, grounded items and mobs upward in proportion to Pull. Switching off
 * runs the Flicker coroutine, which blinks the sky before Settle fades the field and opens a
 * soft-landing window. The extreme level hands control to the warp zone instead, and Warp(false)
 * runs a sky-only flicker. Static fields such as Wanted, Lift, Blue and _power are read by other
 * classes.
 */
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentAntigrav : MonoBehaviour
    {
        internal const string Key = "antigrav";

        /// <summary>
        /// Target upward speed comes from the weather API's "rise" setting and falls back to
        /// RiseBase. With the default 1.2, RopeRise below is 0.66.
        /// </summary>
        static float Rise => FinalAscentWeatherApi.F(Key, "rise", RiseBase);

        internal static float RopeRise =>
            Rise * 0.55f;

        /// <summary>
        /// Full flips at _power 0.5. Update watches this edge to play the on and off sounds once
        /// per crossing.
        /// </summary>
        internal static bool Full => _power >= Half;

        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Rates are 1/FadeIn and 1/FadeOut per second, so MoveTowards takes 5 s to go from 0 to 1
        /// and 1.4 s to go back.
        /// </summary>
        private const float FadeIn = 5f;

        private const float FadeOut = 1.4f;

        /// <summary>
        /// Each blink holds the sky dark for 0.5 s and then lit for 0.5 s, so three blinks take 3
        /// s. Each toggle ramps over 0.12 s because the rate becomes 1/BlinkFade.
        /// </summary>
        private const int Blinks = 3;

        private const float BlinkHold = 0.5f;

        private const float BlinkFade = 0.12f;

        internal const float Half = 0.5f;

        const float RiseBase = 1.2f;

        internal const float Chase = 12f;

        internal const float MaxA = 26f;

        /// <summary>
        /// Each balloon cuts the target rise by 25%, so four balloons give zero. Any further
        /// balloons give a sink, multiplied by SinkPush and capped at SinkCap.
        /// </summary>
        const float BalloonBite = 0.25f;

        const float SinkCap = 3.5f;

        const float SinkPush = 10f;

        /// <summary>
        /// Balloon count at or above which Burst pops the local player's balloons on Settle.
        /// </summary>
        const int Enough = 5;

        const float Sweep = 2f;

        /// <summary>
        /// Sweep step ids are handed out one per frame in FixedUpdate. A step of 0 means the sweep
        /// is idle until the next 2 s tick.
        /// </summary>
        const int STEP_ITEMS = 1;

        const int STEP_MOBS = 2;

        const int STEP_ROPE = 3;

        const int STEP_SPOOL = 4;

        const int STEPS = 4;

        /// <summary>
        /// Length in seconds of the soft-landing window Settle opens when the field ends.
        /// </summary>
        const float SoftLanding = 10f;

        internal const float SoftFall = 0.5f;

        internal const float HardFall = 1.5f;

        private float _skyRate = 1f / FadeIn;

        private float _fieldRate = 1f / FadeIn;

        private readonly List<Item> _items = new List<Item>();

        /// <summary>
        /// Mirrors _items as a set, so Things can skip active items already pushed from the cached
        /// list without a linear search.
        /// </summary>
        private readonly HashSet<Item> _known = new HashSet<Item>();

        private readonly List<Mob> _mobs = new List<Mob>();

        /// <summary>
        /// Frame count of the last sweep step. It stops FixedUpdate from advancing more than one
        /// step per rendered frame when several physics steps run in that frame.
        /// </summary>
        private int _sweepFrame = -1;

        /// <summary>
        /// Under a ceiling in the nightmare level, each full second within 0.8 m of the top of the
        /// character adds 0.025 Injury.
        /// </summary>
        const float CeilingBite = 0.025f;

        const float CeilingEvery = 1f;

        const float CeilingReach = 0.8f;

        private float _ceiling;

        /// <summary>
        /// Set while the field is requested. Settle and Warp(true) clear it, and it gates Drain and
        /// the rope sweeps.
        /// </summary>
        internal static bool Wanted;

        internal static float Lift;

        /// <summary>
        /// Physical field strength from 0 to 1, eased toward _field. Pull rescales its upper half.
        /// </summary>
        private static float _power;
        private static FinalAscentAntigrav _instance;

        private bool _warping;

        private bool _warpEnd;

        private bool _warpEntered;

        internal static bool Blue;

        private float _sky;

        private float _field;

        private bool _lifted;

        /// <summary>
        /// A non-null handle means a blink sequence is running, and Run uses it to avoid starting a
        /// second one.
        /// </summary>
        private Coroutine _flicker;

        internal static bool Warping => _instance != null && _instance._warping;

        internal static bool WarpFlickering => _instance != null && _instance._warpEnd;

        /// <summary>
        /// Stays true after the warp has ended while Blue remains set and either the exit flicker
        /// runs or Lift has not yet fallen to zero.
        /// </summary>
        internal static bool WarpTail =>
            _instance != null && !_instance._warping && Blue
            && (_instance._warpEnd || Lift > 0f);

        /// <summary>
        /// Latches once Pull exceeds 0.01 while Wanted. After that Drain runs every frame until
        /// Wanted clears, even if Pull drops.
        /// </summary>
        private bool _drained;

        private float _nextSweep;

        private int _sweepStep;

        const float SurfaceSplash = 0.6f;

        const float PeakDepth = 25f;

        const float PeakReach = 60f;

        /// <summary>
        /// Switching on cancels any running flicker. If that flicker was a normal switch-off (not a
        /// warp exit) and the new run warps, Settle runs first so the old field's cleanup still
        /// happens. Switching off a warp calls Warp(false). Otherwise it starts a flicker only when
        /// the field is wanted and no flicker is running yet.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on && _instance == null)
            {
                var go = new GameObject("FA_Antigrav");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentAntigrav>();
            }
            if (_instance == null)
            {
                return;
            }
            if (on)
            {
                FinalAscentWarpZone.Install();
                var warped = FinalAscentWeather.RunsExtreme(Key);
                if (_instance._flicker is not null)
                {
                    _instance.StopCoroutine(_instance._flicker);
                    _instance._flicker = null;
                    // _warpEnd is true only for the warp-exit flicker, so hadEnded tells the two
                    // kinds of flicker apart.
                    var hadEnded = _instance._warpEnd;
                    _instance._warpEnd = false;
                    if (warped && !hadEnded)
                    {
                        _instance.Settle();
                    }
                }
                if (warped)
                {
                    _instance.Warp(true);
                    return;
                }
                _instance._warping = false;
                Blue = false;
                Wanted = true;
                // Both targets go to 1 and fade in over FadeIn. Lift and _power are not reset, so
                // a restart continues from their current values.
                _instance._sky = 1f;
                _instance._skyRate = 1f / FadeIn;
                _instance._field = 1f;
                _instance._fieldRate = 1f / FadeIn;
                _instance._lifted = false;
                _instance._drained = false;
                _instance._sweepStep = 0;
                Plugin.Log.LogInfo(
                    $"{Tag} Antigravity level {FinalAscentWeatherApi.Level(Key)}: {Twist()}.");
                return;
            }
            if (_instance._warping)
            {
                _instance.Warp(false);
                return;
            }
            if (!Wanted || _instance._flicker is not null)
            {
                return;
            }
            _instance._flicker = _instance.StartCoroutine(_instance.Flicker(false));
        }

        /// <summary>
        /// Entering a warp zeroes _power at once, so physical pushing stops immediately, while the
        /// sky still fades toward 1 with Blue set. Leaving starts the sky-only flicker with
        /// _warpEnd set.
        /// </summary>
        private void Warp(bool on)
        {
            _warping = on;
            if (on)
            {
                _sky = 1f;
                _skyRate = 1f / FadeIn;
                _warpEntered = false;
                Blue = true;
                Wanted = false;
                _field = 0f;
                _fieldRate = 1f / FadeOut;
                _power = 0f;
                _lifted = false;
            }
            FinalAscentWarpZone.Run(on);
            if (!on)
            {
                _warpEnd = true;
                _flicker = StartCoroutine(Flicker(true));
            }
        }

        /// <summary>
        /// After the blinks the sky fades to zero over FadeOut. The warp variant clears its own
        /// flags and stops without Settle, and it skips the blink sound when the key is muted. The
        /// normal variant ends in Settle.
        /// </summary>
        private IEnumerator Flicker(bool warp = false)
        {
            _skyRate = 1f / BlinkFade;
            for (var i = 0; i < Blinks; i++)
            {
                _sky = 0f;
                if (!warp || !FinalAscentWeatherApi.Muted(Key))
                {
                    FinalAscentAntigravSound.Blink();
                }
                yield return new WaitForSeconds(BlinkHold);
                _sky = 1f;
                yield return new WaitForSeconds(BlinkHold);
            }
            _sky = 0f;
            _skyRate = 1f / FadeOut;
            if (warp)
            {
                _warpEnd = false;
                _flicker = null;
                yield break;
            }
            Settle();
        }

        /// <summary>
        /// Fades the field out and opens the SoftUntil window. It then either caps the local
        /// player's fall damage or marks the key for SoftLanding seconds, depending on the Harmless
        /// setting. Finally it restores ropes, pops balloons if there are enough, and restores
        /// balloons.
        /// </summary>
        private void Settle()
        {
            _field = 0f;
            _fieldRate = 1f / FadeOut;
            Wanted = false;
            _flicker = null;
            SoftUntil = Time.time + SoftLanding;
            if (FinalAscentWeatherApi.Harmless(Key))
            {
                var me = Character.localCharacter;
                if (me != null && me.refs is not null && me.refs.movement != null)
                {
                    me.refs.movement.CapFallDamage(0f, SoftLanding);
                }
            }
            else
            {
                FinalAscentWeatherApi.Mark(Key, SoftLanding);
            }
            FinalAscentAntiRopes.Restore();
            Burst();
            FinalAscentAntigravBalloons.Restore();
        }

        internal static float SoftUntil = -1f;

        /// <summary>
        /// Runs only when the local character has at least Enough balloons. It then pops every
        /// TiedBalloon whose photon view is owned by this client.
        /// </summary>
        static void Burst()
        {
            var me = Character.localCharacter;
            if (me == null || me.refs is null || me.refs.balloons == null
                || me.refs.balloons.currentBalloonCount < Enough)
            {
                return;
            }
            foreach (var balloon in Object.FindObjectsByType<TiedBalloon>(FindObjectsSortMode.None))
            {
                if (balloon != null && balloon.photonView != null && balloon.photonView.IsMine)
                {
                    balloon.Pop();
                }
            }
        }

        /// <summary>
        /// Holds characters last seen covered by the flood. It is cleared whole once it passes 64
        /// entries to bound its size.
        /// </summary>
        static readonly HashSet<Character> Soaked = new HashSet<Character>();

        /// <summary>
        /// Runs in this order: ease both levels, fire the sound edges, announce warp entry once
        /// Lift reaches Half, and set the hum from the larger of Pull and the warp hum. Then it
        /// latches and applies the stamina drain and checks the ceiling.
        /// </summary>
        private void Update()
        {
            Lift = Mathf.MoveTowards(Lift, _sky, Time.deltaTime * _skyRate);
            _power = Mathf.MoveTowards(_power, _field, Time.deltaTime * _fieldRate);
            if (Full && !_lifted)
            {
                _lifted = true;
                FinalAscentAntigravSound.On();
            }
            else if (!Full && _lifted)
            {
                _lifted = false;
                FinalAscentAntigravSound.Off();
            }
            if (_warping && !_warpEntered && Lift >= Half)
            {
                _warpEntered = true;
                FinalAscentWarpZone.Entered();
            }
            FinalAscentAntigravSound.Hold(Mathf.Max(Pull(), FinalAscentWarpZone.Hum));
            if (Wanted && Pull() > 0.01f)
            {
                _drained = true;
            }
            if (Wanted && _drained)
            {
                Drain();
            }
            Ceiling();
        }

        /// <summary>
        /// Any failed condition resets the accumulator, so the one-second timer restarts.
        /// Subtracting CeilingEvery keeps the remainder: at 60 fps, 60 frames of about 0.0167 s
        /// trigger one hit, and the leftover carries on.
        /// </summary>
        private void Ceiling()
        {
            var me = Character.localCharacter;
            if (!FinalAscentWeatherApi.Nightmare(Key) || FinalAscentWeatherApi.Harmless(Key)
                || !Carries(me) || me.data == null || me.data.dead
                || me.refs is null || me.refs.afflictions == null
                || !UnderCeiling(me))
            {
                _ceiling = 0f;
                return;
            }
            _ceiling += Time.deltaTime;
            if (_ceiling < CeilingEvery)
            {
                return;
            }
            _ceiling -= CeilingEvery;
            // A character spared by a rest pause still uses up that second, so no injury is stored
            // for later.
            if (FinalAscentRestPause.Spares(me))
            {
                return;
            }
            FinalAscentWeatherApi.Mark(Key, CeilingEvery);
            using (FinalAscentWeatherApi.From(Key))
            {
                me.refs.afflictions.AddStatus(
                    CharacterAfflictions.STATUSTYPE.Injury, CeilingBite);
            }
        }

        internal static bool Submerged(Character who) =>
            FinalAscentWeatherApi.HeadUnder(who);

        internal static bool Spared(Character who) =>
            FinalAscentWeatherApi.Harmless(Key) || Submerged(who) || FinalAscentRestPause.Spares(who);

        /// <summary>
        /// With a map handler present, only terrain counts as a ceiling. Otherwise any
        /// non-character collider counts, but a dynamic rigidbody hit is ignored, so loose props do
        /// not bite.
        /// </summary>
        static bool UnderCeiling(Character me)
        {
            if (MapHandler.Exists)
            {
                return Physics.Raycast(
                    Top(me), Vector3.up, CeilingReach,
                    (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            }
            return Physics.Raycast(
                Top(me), Vector3.up, out var hit, CeilingReach,
                (int)HelperFunctions.AllPhysicalExceptCharacter,
                QueryTriggerInteraction.Ignore)
                   && (hit.rigidbody == null || hit.rigidbody.isKinematic);
        }

        /// <summary>
        /// Measures from the top of the rolled ball when the character is one, and otherwise from
        /// the head.
        /// </summary>
        static Vector3 Top(Character me)
        {
            var ball = FinalAscentBallBody.Rolled(me);
            return ball != null ? ball.Middle + Vector3.up * ball.Radius : me.Head;
        }

        /// <summary>
        /// Applies only at the impossible level. It zeroes both stamina pools each frame for the
        /// local, owned, unspared character, and refreshes the bar. It skips when both pools are
        /// already empty, and when a struggling ball character would otherwise be stuck.
        /// </summary>
        static void Drain()
        {
            if (!FinalAscentWeatherApi.Impossible(Key))
            {
                return;
            }
            var me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs is null
                || me.refs.view == null || !me.refs.view.IsMine || Spared(me))
            {
                return;
            }
            if (me.data.currentStamina <= 0f && me.data.extraStamina <= 0f)
            {
                return;
            }
            if (me.refs.afflictions != null && me.refs.afflictions.isStruggling
                && FinalAscentBallBody.IsBall(me))
            {
                return;
            }
            me.data.currentStamina = 0f;
            me.data.extraStamina = 0f;
            if (GUIManager.instance != null && GUIManager.instance.bar != null)
            {
                GUIManager.instance.bar.ChangeBar();
            }
        }

        /// <summary>
        /// Text for the log line in Run that describes the current level's extra rule.
        /// </summary>
        static string Twist()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    return $"after the end {SoftLanding:0} s of {SoftFall * 100f:0} % fall damage";
                case ApoLevel.Extreme:
                    return $"all stamina use x{2f:0.#}, "
                        + $"while the field carries (wall additionally x"
                        + $"{2f:0.#})";
                case ApoLevel.Impossible:
                    return "stamina at zero from lift start, held there until the end";
                default:
                    return "as built";
            }
        }

        /// <summary>
        /// Maps _power from 0.5–1 onto 0–1: 0.75 gives 0.5, and anything at or below 0.5 gives 0.
        /// </summary>
        internal static float Pull() => Mathf.InverseLerp(Half, 1f, _power);

        internal static int Balloons(Character who)
        {
            if (who.refs is null || who.refs.balloons == null)
            {
                return 0;
            }
            return who.refs.balloons.currentBalloonCount;
        }

        /// <summary>
        /// With a Rise of 1.2: two balloons give 1.2 × 0.5 = 0.6. Six balloons give −0.6, pushed to
        /// −6 and capped at −3.5.
        /// </summary>
        static float Want(int balloons)
        {
            float each = Rise * (1f - balloons * BalloonBite);
            return each < 0f ? Mathf.Max(each * SinkPush, -SinkCap) : each;
        }

        /// <summary>
        /// A character counts as carried only when strong lift is on and the balloon-adjusted
        /// target is positive. It must also not be submerged or anchored, so four or more balloons
        /// exclude them.
        /// </summary>
        internal static bool Carries(Character who) =>
            who != null && Lifting && Want(Balloons(who)) > 0f && !Submerged(who)
            && !FinalAscentSpikeBoots.Anchored(who);

        /// <summary>
        /// True only when Pull exceeds 0.5, that is, when _power is above 0.75.
        /// </summary>
        internal static bool Lifting => Pull() > Half;

        /// <summary>
        /// Every 2 unscaled seconds a sweep starts at step 1 and then advances 1→2→3→4→0, one step
        /// per frame. Steps 1 and 2 regather items and mobs. Steps 3 and 4 sweep ropes and spools
        /// only while Wanted. Pushes run every physics step whenever Pull exceeds 0.01.
        /// </summary>
        private void FixedUpdate()
        {
            float share = Pull();
            if (share <= 0.01f)
            {
                return;
            }
            int handed = 0;
            if (_sweepFrame != Time.frameCount)
            {
                if (_sweepStep == 0 && Time.unscaledTime >= _nextSweep)
                {
                    _nextSweep = Time.unscaledTime + Sweep;
                    _sweepStep = STEP_ITEMS;
                }
                handed = _sweepStep;
                if (handed > 0)
                {
                    _sweepStep = handed >= STEPS ? 0 : handed + 1;
                    _sweepFrame = Time.frameCount;
                }
            }
            if (handed == STEP_ITEMS)
            {
                GatherItems();
            }
            else if (handed == STEP_MOBS)
            {
                GatherMobs();
            }
            // Adding this acceleration cancels gravity, and the chase term then steers toward the
            // target speed.
            var up = -Physics.gravity;
            Bodies(up, share);
            Things(up, share);
            Beasts(up, share);
            FinalAscentAntiRopes.Carry(up, share);
            if (handed == STEP_ROPE && Wanted)
            {
                FinalAscentAntiRopes.SweepRopes();
            }
            else if (handed == STEP_SPOOL && Wanted)
            {
                FinalAscentAntiRopes.SweepSpools();
            }
        }

        /// <summary>
        /// First pushes the cached items, dropping destroyed ones. It then pushes active items
        /// missing from _known, which catches items spawned since the last gather. Only grounded
        /// items below the peak area are moved.
        /// </summary>
        private void Things(Vector3 up, float pull)
        {
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                var item = _items[i];
                if (item == null || item.rig == null)
                {
                    _items.RemoveAt(i);
                    continue;
                }
                if (item.itemState != ItemState.Ground || OnPeak(item.rig.position))
                {
                    continue;
                }
                Push(item.rig, up, Rise, pull);
            }
            var active = Item.ALL_ACTIVE_ITEMS;
            for (int i = 0; i < active.Count; i++)
            {
                var item = active[i];
                if (item == null || item.rig == null || _known.Contains(item))
                {
                    continue;
                }
                if (item.itemState != ItemState.Ground || OnPeak(item.rig.position))
                {
                    continue;
                }
                Push(item.rig, up, Rise, pull);
            }
        }

        /// <summary>
        /// Anything lower than 25 m under the summit is never on the peak. Without a PeakHandler,
        /// anything higher counts as on it. Otherwise it must lie within 60 m horizontally of the
        /// handler.
        /// </summary>
        static bool OnPeak(Vector3 at)
        {
            if (at.y < FinalAscentHeights.Summit - PeakDepth)
            {
                return false;
            }
            var peak = Singleton<PeakHandler>.Instance;
            if (peak == null)
            {
                return true;
            }
            var offset = at - peak.transform.position;
            offset.y = 0f;
            return offset.sqrMagnitude <= PeakReach * PeakReach;
        }

        private void GatherItems()
        {
            _items.Clear();
            _known.Clear();
            var all = Item.ALL_ITEMS;
            for (int i = 0; i < all.Count; i++)
            {
                var item = all[i];
                if (item != null && item.rig != null && item.gameObject.activeInHierarchy)
                {
                    _items.Add(item);
                    _known.Add(item);
                }
            }
        }

        private void GatherMobs()
        {
            _mobs.Clear();
            var mobs = MobManager.instance;
            if (mobs == null)
            {
                return;
            }
            foreach (Mob mob in mobs.mobs)
            {
                if (mob != null && mob.isActiveAndEnabled)
                {
                    _mobs.Add(mob);
                }
            }
        }

        /// <summary>
        /// Remembers characters covered by the flood. When one leaves the water while pull exceeds
        /// Half and they are alive, it makes a splash of 0.6 at their center.
        /// </summary>
        static void Surface(Character one, float pull)
        {
            if (FinalAscentFlood.Covers(one.Center))
            {
                if (Soaked.Count > 64)
                {
                    Soaked.Clear();
                }
                Soaked.Add(one);
                return;
            }
            if (Soaked.Remove(one) && pull > Half && !one.data.dead)
            {
                FinalAscentFlood.Plunge(one.Center, SurfaceSplash);
            }
        }

        private void Beasts(Vector3 up, float pull)
        {
            for (int i = _mobs.Count - 1; i >= 0; i--)
            {
                var mob = _mobs[i];
                if (mob == null)
                {
                    _mobs.RemoveAt(i);
                    continue;
                }
                Push(mob.GetComponent<Rigidbody>(), up, Rise, pull);
            }
        }

        /// <summary>
        /// Acceleration is gravity cancel plus (want − vy) × 12, clamped to ±26, all scaled by
        /// pull. For example, want 1.2 at rest gives a correction of 14.4.
        /// </summary>
        private static void Push(Rigidbody rig, Vector3 up, float want, float pull)
        {
            if (rig == null || rig.isKinematic)
            {
                return;
            }
            float correction = Mathf.Clamp(
                (want - rig.linearVelocity.y) * Chase, -MaxA, MaxA);
            rig.AddForce((up + Vector3.up * correction) * pull, ForceMode.Acceleration);
        }

        /// <summary>
        /// The flood surface check runs for every character with a hip, dead or submerged included.
        /// Lift skips dead, submerged and anchored characters. It caps sinceGrounded at SoftFall
        /// and resets fallSeconds while sinking under strong pull. Rolled characters are handed to
        /// the ball.
        /// </summary>
        private static void Bodies(Vector3 up, float pull)
        {
            var people = Character.AllCharacters;
            for (int i = 0; i < people.Count; i++)
            {
                var one = people[i];
                if (one != null && one.data != null && one.refs is not null
                    && one.refs.ragdoll != null && one.refs.ragdoll.partDict != null
                    && one.refs.ragdoll.partDict.TryGetValue(BodypartType.Hip, out var hip)
                    && hip != null)
                {
                    Surface(one, pull);
                }
                if (one == null || one.data == null || one.data.dead
                    || one.refs is null || one.refs.ragdoll == null
                    || one.refs.ragdoll.partList == null
                    || Submerged(one)
                    || FinalAscentSpikeBoots.Anchored(one))
                {
                    continue;
                }
                float want = Want(Balloons(one));
                one.data.sinceGrounded = Mathf.Min(one.data.sinceGrounded, SoftFall);
                if (want < 0f && pull > Half)
                {
                    one.data.fallSeconds = 0f;
                }
                var ball = FinalAscentBallBody.Rolled(one);
                if (ball != null)
                {
                    ball.Lift(up, want, pull);
                    continue;
                }
                float currentY = one.data.avarageVelocity.y;
                // With no ragdoll control the drag is 1 and brakeGain is 0. With full control, the
                // brake term adds back the velocity that movement drag removes in one physics
                // step.
                float drag = Mathf.Lerp(1f, one.refs.movement.drag, one.data.currentRagdollControll);
                float brakeGain = (1f - drag) / Time.fixedDeltaTime;
                float pull_accel = Mathf.Clamp(
                    (want - currentY) * Chase + currentY * brakeGain, -MaxA, MaxA);
                foreach (var part in one.refs.ragdoll.partList)
                {
                    var rig = part != null ? part.Rig : null;
                    if (rig == null || rig.isKinematic)
                    {
                        continue;
                    }
                    var push = Vector3.up * pull_accel;
                    // Gravity is cancelled only on parts that use gravity, because the others
                    // receive only the chase term.
                    if (rig.useGravity)
                    {
                        push += up;
                    }
                    rig.AddForce(push * pull, ForceMode.Acceleration);
                }
            }
        }
    }
}
