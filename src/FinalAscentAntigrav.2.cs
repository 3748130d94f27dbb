/*
 * Runs one persistent component that eases two levels toward their targets every frame: Lift
 * follows the sky target, and a private power follows the field target. Pull maps the part of
 * power above one half onto 0..1. Run(true) sets both targets to 1. Run(false) starts a blink
 * sequence that ends with both targets at 0, the rope and balloon restores and a soft-landing
 * window. Each physics step with Pull above Idle pushes characters, ground items and cached mobs
 * toward an upward speed, and advances a four-step sweep that refreshes the item and mob caches
 * and calls the rope and spool sweeps.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Antigravity: under Run the field builds and lifts bodies, ground items and beasts toward a steady
    /// rise, eased by the balloons each body carries; turned off, the sky blinks, the field fades out and a
    /// soft landing follows. At nightmare a low ceiling over a carried body stings; at impossible the
    /// stamina is held at zero.
    /// </summary>
    internal sealed class FinalAscentAntigrav : MonoBehaviour
    {
        internal const string Key = "antigrav";
        private const string Tag = "[FinalAscent]";
        private const float FadeIn = 5f;
        private const float FadeOut = 1.4f;
        private const int Blinks = 3;
        private const float BlinkHold = 0.5f;
        private const float BlinkFade = 0.12f;
        /// <summary>
        /// Power threshold: Full is true at or above it, and Pull maps power from here to 1 onto
        /// 0..1, so power 0.75 gives pull 0.5.
        /// </summary>
        private const float Half = 0.5f;
        private const float RiseBase = 1.2f;
        /// <summary>
        /// Gain that turns a vertical speed gap into acceleration; wanting 1.2 while at rest gives
        /// 14.4, inside the MaxA clamp of 26.
        /// </summary>
        internal const float Chase = 12f;
        internal const float MaxA = 26f;
        /// <summary>
        /// Share of the rise each balloon removes: with base rise 1.2, two balloons give 0.6, four
        /// give 0 and five go negative.
        /// </summary>
        private const float BalloonBite = 0.25f;
        private const float SinkCap = 3.5f;
        private const float SinkPush = 10f;
        /// <summary>
        /// Balloon count from which the end of the field pops owned balloons.
        /// </summary>
        private const int Enough = 5;
        /// <summary>
        /// Seconds of unscaled time between the starts of sweep cycles; a cycle runs steps Gather
        /// through Phases on successive frames.
        /// </summary>
        private const float Sweep = 2f;
        private const int Gather = 1;
        private const int Phases = 4;
        /// <summary>
        /// A pull at or below this counts as off: FixedUpdate does nothing and the stamina drain is
        /// not armed.
        /// </summary>
        private const float Idle = 0.01f;
        private const float SoftLanding = 10f;
        internal const float SoftFall = 0.5f;
        internal const float HardFall = 1.5f;
        private const float CeilingBite = 0.025f;
        private const float CeilingEvery = 1f;
        private const float CeilingReach = 0.8f;
        /// <summary>
        /// Seconds spent under a ceiling since the last sting; set back to zero whenever any
        /// ceiling condition fails.
        /// </summary>
        private float _ceiling;

        /// <summary>
        /// True from Run(true) until the blink sequence finishes, so it stays true through the
        /// blinks while the field still lifts.
        /// </summary>
        internal static bool Wanted;
        /// <summary>
        /// Eased toward _sky at _skyRate per second in Update, so it dips to 0 and back on each
        /// blink.
        /// </summary>
        internal static float Lift;
        /// <summary>
        /// Field strength eased toward _field; Full, Pull and Lifting all derive from it.
        /// </summary>
        private static float _power;
        /// <summary>
        /// Set to Time.time plus SoftLanding when the blink sequence ends; -1 until then.
        /// </summary>
        internal static float SoftUntil = -1f;

        /// <summary>
        /// Live balance seam for the rise number.
        /// </summary>
        private static float Rise
            => FinalAscentWeatherApi.F(Key, "rise", RiseBase);

        /// <summary>
        /// The single component, created on the first Run(true) and kept across scene loads;
        /// Run(false) before that does nothing.
        /// </summary>
        private static FinalAscentAntigrav _instance;
        /// <summary>
        /// _sky and _field are the targets that Lift and _power move toward.
        /// </summary>
        private float _sky;
        private float _field;
        /// <summary>
        /// Whether the on sound has played, so On and Off fire once per crossing of Half.
        /// </summary>
        private bool _lifted;
        /// <summary>
        /// The running blink coroutine, or null; it guards against starting the shutdown twice and
        /// lets Run(true) cancel it.
        /// </summary>
        private Coroutine _flicker;
        /// <summary>
        /// Latched once the pull passes Idle during a run; from then on the drain repeats every
        /// frame until Wanted drops, even if the pull falls back.
        /// </summary>
        private bool _drained;

        /// <summary>
        /// The fraction of the rise that anchored ropes carry.
        /// </summary>
        internal static float RopeRise
            => Rise * 0.55f;

        internal static bool Full
            => _power >= Half;

        /// <summary>
        /// True starts or restarts the field; false begins the shutdown sequence.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on && _instance == null)
            {
                var host = new GameObject("FA_Antigrav");
                Object.DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentAntigrav>();
            }
            if (_instance == null)
                return;
            if (on)
            {
                // Turning on mid-blink cancels the shutdown, so Wanted stays true and no landing,
                // restores or pops follow.
                if (_instance._flicker != null)
                {
                    _instance.StopCoroutine(_instance._flicker);
                    _instance._flicker = null;
                }
                Wanted = true;
                _instance._sky = 1f;
                // A rate of 1/FadeIn carries a level from 0 to 1 in 5 seconds.
                _instance._skyRate = 1f / FadeIn;
                _instance._field = 1f;
                _instance._fieldRate = 1f / FadeIn;
                _instance._lifted = false;
                _instance._drained = false;
                // Resets the sweep cycle to idle; a new cycle starts as soon as _nextSweep has
                // passed.
                _instance._sweepStep = 0;
                Plugin.Log.LogInfo($"{Tag} Antigravity level {FinalAscentWeatherApi.Level(Key)}: {Twist()}.");
                return;
            }
            // Off is ignored when the field is not running or is already blinking, so repeated
            // calls don't restart the sequence.
            if (!Wanted || _instance._flicker != null)
                return;
            _instance._flicker = _instance.StartCoroutine(_instance.Flicker());
        }

        private System.Collections.IEnumerator Flicker()
        {
            // A fast sky rate makes each blink near instant: 1/0.12 covers the full range in 0.12
            // s.
            _skyRate = 1f / BlinkFade;
            // Three blinks of 0.5 s off and 0.5 s on take 3 s, during which the field stays full
            // and bodies keep rising.
            for (int i = 0; i < Blinks; i++)
            {
                _sky = 0f;
                FinalAscentAntigravSound.Blink();
                yield return new WaitForSeconds(BlinkHold);
                _sky = 1f;
                yield return new WaitForSeconds(BlinkHold);
            }
            _sky = 0f;
            // Only now do both targets drop; at 1/FadeOut the field falls from 1 to 0 in 1.4 s,
            // and Pull reaches zero once power falls to Half, about 0.7 s in.
            _skyRate = 1f / FadeOut;
            _field = 0f;
            _fieldRate = 1f / FadeOut;
            Wanted = false;
            _flicker = null;
            // The window counts from the moment the fade begins and covers the 10 s after it.
            SoftUntil = Time.time + SoftLanding;
            // In harmless mode the local movement's CapFallDamage gets 0 and the same span;
            // otherwise Mark is called with that span.
            if (FinalAscentWeatherApi.Harmless(Key))
            {
                var me = Character.localCharacter;
                if (me != null && me.refs != null && me.refs.movement != null)
                    me.refs.movement.CapFallDamage(0f, SoftLanding);
            }
            else
            {
                FinalAscentWeatherApi.Mark(Key, SoftLanding);
            }
            FinalAscentAntiRopes.Restore();
            Burst();
            FinalAscentAntigravBalloons.Restore();
        }

        private static void Burst()
        {
            var me = Character.localCharacter;
            // Below five balloons on the local body nothing pops; from five, every TiedBalloon
            // found in the scene whose PhotonView IsMine is popped.
            if (me == null || me.refs == null || me.refs.balloons == null
                || me.refs.balloons.currentBalloonCount < Enough)
                return;
            foreach (var balloon in Object.FindObjectsByType<TiedBalloon>(FindObjectsSortMode.None))
            {
                if (balloon != null && balloon.photonView != null && balloon.photonView.IsMine)
                    balloon.Pop();
            }
        }

        private void Update()
        {
            // MoveTowards never overshoots, so each level stops exactly at its target.
            Lift = Mathf.MoveTowards(Lift, _sky, Time.deltaTime * _skyRate);
            _power = Mathf.MoveTowards(_power, _field, Time.deltaTime * _fieldRate);
            // The sounds fire only when power crosses Half in either direction, tracked by
            // _lifted.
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
            FinalAscentAntigravSound.Hold(Pull());
            // The drain is armed only after the pull has actually started, not at the moment
            // Run(true) sets the targets.
            if (Wanted && Pull() > Idle)
                _drained = true;
            if (Wanted && _drained)
                Drain();
            // Ceiling runs every frame regardless of Wanted; it checks Carries itself, which needs
            // Pull above Half.
            Ceiling();
        }

        /// <summary>
        /// At nightmare, while the local body is carried and low cover is right over its head, it takes a
        /// little injury every CeilingEvery.
        /// </summary>
        private void Ceiling()
        {
            var me = Character.localCharacter;
            // Any failing condition resets the timer, so a sting needs one unbroken second under
            // cover.
            if (!FinalAscentWeatherApi.Nightmare(Key) || FinalAscentWeatherApi.Harmless(Key) || !Carries(me)
                || me.data == null || me.data.dead || me.refs == null || me.refs.afflictions == null
                || !UnderCeiling(me))
            {
                _ceiling = 0f;
                return;
            }
            _ceiling += Time.deltaTime;
            if (_ceiling < CeilingEvery)
                return;
            // Subtracting instead of zeroing keeps the leftover time, so a long frame still counts
            // toward the next sting.
            _ceiling -= CeilingEvery;
            FinalAscentWeatherApi.Mark(Key, CeilingEvery);
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions,
                CharacterAfflictions.STATUSTYPE.Injury, CeilingBite);
        }

        private static bool UnderCeiling(Character me)
        {
            // With MapHandler.Exists the ray hits only terrain; otherwise it hits any
            // non-character physics and counts only hits with no Rigidbody or a kinematic one, so
            // loose dynamic objects overhead don't sting.
            if (MapHandler.Exists)
                return Physics.Raycast(Top(me), Vector3.up, CeilingReach, HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore);
            return Physics.Raycast(Top(me), Vector3.up, out var hit, CeilingReach,
                HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)
                && (hit.rigidbody == null || hit.rigidbody.isKinematic);
        }

        private static Vector3 Top(Character me)
        {
            // When the body is rolled in a ball, the ray starts at the top of the ball's sphere;
            // otherwise it starts at the head.
            var body = FinalAscentBallBody.Rolled(me);
            return body != null ? body.Middle + Vector3.up * body.Radius : me.Head;
        }

        /// <summary>
        /// Impossible: the local body's stamina is held at empty every frame, except while struggling
        /// inside a ball.
        /// </summary>
        private static void Drain()
        {
            if (!FinalAscentWeatherApi.Impossible(Key))
                return;
            var me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.view == null
                || !me.refs.view.IsMine || FinalAscentWeatherApi.Spares(me, Key))
                return;
            // Returning when both values are already empty avoids refreshing the stamina bar every
            // frame.
            if (me.data.currentStamina <= 0f && me.data.extraStamina <= 0f)
                return;
            if (me.refs.afflictions != null && me.refs.afflictions.isStruggling && FinalAscentBallBody.IsBall(me))
                return;
            me.data.currentStamina = 0f;
            me.data.extraStamina = 0f;
            if (GUIManager.instance != null && GUIManager.instance.bar != null)
                GUIManager.instance.bar.ChangeBar();
        }

        /// <summary>
        /// The twist text for the antigrav note.
        /// </summary>
        private static string Twist()
        {
            // Used only for the log line in Run; levels other than the three listed fall through
            // to "as built".
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    return $"after the end {SoftLanding:0} s of {50f:0} % fall damage";
                case ApoLevel.Extreme:
                    return $"all stamina use x{2f:0.#}, "
                        + $"while the field carries (wall additionally x{2f:0.#})";
                case ApoLevel.Impossible:
                    return "stamina at zero from lift start, held there until the end";
                default:
                    return "as built";
            }
        }

        /// <summary>
        /// Maps power 0.5..1 onto 0..1 and clamps: power 0.4 gives 0, 0.75 gives 0.5 and 1 gives 1,
        /// so Lifting needs power above 0.75.
        /// </summary>
        internal static float Pull()
            => Mathf.InverseLerp(Half, 1f, _power);

        private void FixedUpdate()
        {
            var pull = Pull();
            if (pull <= Idle)
                return;
            var sweep = 0;
            // FixedUpdate can run several times, or not at all, in one rendered frame; the frame
            // check lets the sweep advance at most one step per frame, and later calls in the same
            // frame see sweep 0.
            if (_sweepFrame != Time.frameCount)
            {
                // A cycle starts only from step 0, and only once Sweep seconds of unscaled time
                // have passed since the last start.
                if (_sweepStep == 0 && Time.unscaledTime >= _nextSweep)
                {
                    _nextSweep = Time.unscaledTime + Sweep;
                    _sweepStep = 1;
                }
                sweep = _sweepStep;
                if (sweep > 0)
                {
                    // Steps run 1, 2, 3, 4 on successive frames and then return to 0: 1 gathers
                    // items, 2 gathers mobs, and 3 and 4 sweep ropes and spools while Wanted.
                    _sweepStep = sweep >= Phases ? 0 : sweep + 1;
                    _sweepFrame = Time.frameCount;
                }
            }
            if (sweep == Gather)
                GatherItems();
            else if (sweep == Gather + 1)
                GatherMobs();
            // Adding minus gravity cancels gravity, so the chase term alone sets the vertical
            // acceleration.
            var up = -Physics.gravity;
            Bodies(up, pull);
            Things(up, pull);
            Beasts(up, pull);
            FinalAscentAntiRopes.Carry(up, pull);
            if (sweep == Gather + 2 && Wanted)
                FinalAscentAntiRopes.SweepRopes();
            else if (sweep == Gather + 3 && Wanted)
                FinalAscentAntiRopes.SweepSpools();
        }

        private static void Bodies(Vector3 up, float pull)
        {
            var all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                var body = all[i];
                if (body == null || body.data == null || body.data.dead
                    || body.refs == null || body.refs.ragdoll == null || body.refs.ragdoll.partList == null
                    || FinalAscentWeatherApi.Immune(body, Key))
                    continue;
                var balloons = Balloons(body);
                var want = Want(balloons);
                // sinceGrounded is held at or under SoftFall while the field acts.
                body.data.sinceGrounded = Mathf.Min(body.data.sinceGrounded, SoftFall);
                // A body sinking under many balloons at strong pull has its fall timer reset each
                // step.
                if (want < 0f && pull > Half)
                    body.data.fallSeconds = 0f;
                var ball = FinalAscentBallBody.Rolled(body);
                // A body rolled in a ball hands the lift to the ball and gets no per-part forces.
                if (ball != null)
                {
                    ball.Lift(up, want, pull);
                    continue;
                }
                var vel = body.data.avarageVelocity.y;
                // g is 1 at zero ragdoll control and the movement drag at full control; check is
                // (1-g)/fixedDeltaTime, so vel*check is zero when there is no control.
                var g = Mathf.Lerp(1f, body.refs.movement.drag, body.data.currentRagdollControll);
                var check = (1f - g) / Time.fixedDeltaTime;
                // Chases want: with want 1.2, vel 0.2 and g 1, this gives (1.2-0.2)*12 = 12; the
                // clamp keeps it within 26 either way.
                var all2 = Mathf.Clamp((want - vel) * Chase + vel * check, -MaxA, MaxA);
                foreach (var part in body.refs.ragdoll.partList)
                {
                    var rig = part != null ? part.Rig : null;
                    if (rig == null || rig.isKinematic)
                        continue;
                    // Parts that don't use gravity get no cancelling term, only the chase.
                    var force = Vector3.up * all2;
                    if (rig.useGravity)
                        force += up;
                    // Scaling by pull fades every force in and out with the field.
                    rig.AddForce(force * pull, ForceMode.Acceleration);
                }
            }
        }

        internal static int Balloons(Character who)
            => who != null && who.refs != null && who.refs.balloons != null
                ? who.refs.balloons.currentBalloonCount
                : 0;

        /// <summary>
        /// The lift target: the rise, eased by each balloon; below zero it sinks SinkPush times as hard,
        /// down to SinkCap.
        /// </summary>
        private static float Want(int balloons)
        {
            // With base rise 1.2: 0 balloons give 1.2, 2 give 0.6, 4 give 0; 5 give -0.3, scaled
            // to -3; 6 give -0.6, scaled to -6 and capped at -3.5.
            var want = Rise * (1f - balloons * BalloonBite);
            if (want >= 0f)
                return want;
            return Mathf.Max(want * SinkPush, -SinkCap);
        }

        /// <summary>
        /// A body with four or more balloons (want at or below 0) is not carried, nor is any body
        /// while Pull is at or below Half.
        /// </summary>
        internal static bool Carries(Character who)
            => who != null && Lifting && Want(Balloons(who)) > 0f
                && !FinalAscentWeatherApi.Immune(who, Key);

        /// <summary>
        /// Whether the held lift is on: past the middle of the pull.
        /// </summary>
        internal static bool Lifting
            => Pull() > Half;

        private void Things(Vector3 up, float pull)
        {
            // Walks the cache backward so that removing destroyed entries skips none.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                var item = _items[i];
                if (item == null || item.rig == null)
                {
                    _items.RemoveAt(i);
                    continue;
                }
                // Items in any state other than Ground are not pushed.
                if (item.itemState == ItemState.Ground)
                    Push(item.rig, up, Rise, pull);
            }
            // Active items missing from the cache, such as those appearing since the last gather,
            // are still pushed; _known keeps a cached item from being pushed twice.
            var all = Item.ALL_ACTIVE_ITEMS;
            for (int i = 0; i < all.Count; i++)
            {
                var item = all[i];
                if (item == null || item.rig == null || _known.Contains(item))
                    continue;
                if (item.itemState == ItemState.Ground)
                    Push(item.rig, up, Rise, pull);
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
                // Push skips mobs with no Rigidbody or a kinematic one.
                Push(mob.GetComponent<Rigidbody>(), up, Rise, pull);
            }
        }

        private static void Push(Rigidbody rig, Vector3 up, float want, float pull)
        {
            if (rig == null || rig.isKinematic)
                return;
            // Unlike Bodies, the gravity cancel is always added and there is no drag term; items
            // and mobs chase Rise itself, unaffected by balloons.
            var need = Mathf.Clamp((want - rig.linearVelocity.y) * Chase, -MaxA, MaxA);
            rig.AddForce((up + Vector3.up * need) * pull, ForceMode.Acceleration);
        }

        /// <summary>
        /// Rebuilds both caches from every item, keeping only active ones that have a Rigidbody.
        /// </summary>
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
            // Without a MobManager the mob cache stays empty until a later gather.
            if (mobs == null)
                return;
            foreach (var mob in mobs.mobs)
            {
                if (mob != null && mob.isActiveAndEnabled)
                    _mobs.Add(mob);
            }
        }

        /// <summary>
        /// Per-second rates for the two eases; FadeIn by default, changed by Flicker and set back
        /// by Run(true).
        /// </summary>
        private float _skyRate = 1f / FadeIn;
        private float _fieldRate = 1f / FadeIn;
        private readonly List<Item> _items = new();
        /// <summary>
        /// Mirrors _items so Things can look items up quickly.
        /// </summary>
        private readonly HashSet<Item> _known = new();
        private readonly List<Mob> _mobs = new();
        /// <summary>
        /// Frame of the last sweep step; -1 lets the first frame qualify.
        /// </summary>
        private int _sweepFrame = -1;
        private float _nextSweep;
        /// <summary>
        /// 0 means idle; 1 through Phases is the next step to run.
        /// </summary>
        private int _sweepStep;
    }
}
