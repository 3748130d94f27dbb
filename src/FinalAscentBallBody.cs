/*
 * Turns a character into a physical rolling sphere and back again. Update checks the mode flags
 * and calls Enter or Exit. Enter builds a separate ball object with a Rigidbody, a sphere
 * collider, the shell visuals, a lamp and a rolling sound, then hides the ragdoll's renderers,
 * switches off its colliders and registers the ball in static lookups. For the local player
 * FixedUpdate runs Roll, which uses the ground and wall contacts that Touch gathered during the
 * previous physics step; a mirrored ball instead runs Follow toward the state passed in through
 * Heard. After either mover, Pin drags the ragdoll along with the ball, and LateUpdate handles
 * hiding, sound, size, webs, arrows and tint, while the static helpers let other code find or push
 * a character's ball.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace TrueFinalAscent
{
    // the character as a rolling, climbing hull.
    internal sealed class FinalAscentBallBody : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// The most speed, in m/s, the ball takes over from the body's average velocity on
        /// entering: a body moving at 40 m/s starts the ball at 25 m/s in the same direction,
        /// because Enter applies Vector3.ClampMagnitude.
        /// </summary>
        private const float InheritMost = 25f;

        // everything below is metres per second.
        private const float Speed = 3.8f, WallSpeed = 2.6f;
        /// <summary>
        /// Target speeds that Drive aims for while sprinting, on the ground and on a wall; Roll
        /// multiplies them by the clamped pace factor before passing them in.
        /// </summary>
        private const float SprintSpeed = 6.5f, WallSprintSpeed = 3.8f;
        /// <summary>
        /// Gain that Drive uses to turn a speed shortfall into acceleration: being 1 m/s short
        /// gives 6 m/s², and being 5 m/s short gives 30, which is then cut to Accel.
        /// </summary>
        private const float Grip = 6f;
        /// <summary>
        /// Upper limit on Drive's steering acceleration in m/s²; air steering also uses it, scaled
        /// down by AirControl.
        /// </summary>
        private const float Accel = 20f;
        /// <summary>
        /// Share of Accel used to steer in the air: 20 × 0.15 gives 3 m/s², further scaled by how
        /// far the ball is petrified.
        /// </summary>
        private const float AirControl = 0.15f;
        // pressed into the surface so the shell keeps hold while climbing
        private const float Stick = 18f;
        /// <summary>
        /// Seconds after the last wall contact during which Roll still treats the ball as touching
        /// a wall, so a climb survives short gaps between contacts.
        /// </summary>
        private const float WallGrace = 0.2f;
        /// <summary>
        /// Seconds away from any wall before a slipping ball may grip again.
        /// </summary>
        private const float Regrip = 0.5f;
        // normals tilted off the horizon further than this are walls
        private const float Flat = 0.64f;
        /// <summary>
        /// A grounded ball only starts climbing when its steering points into the wall, meaning the
        /// dot product of steer and wall normal is below -0.3.
        /// </summary>
        private const float Into = 0.3f;
        // from here a surface counts as a roof and steering is turned across it
        private const float RoofFrom = -0.8f, RoofFull = -0.95f;
        /// <summary>
        /// Stamina drained per second while climbing and moving. Roll multiplies it by dt and by
        /// the wall modifier's usage multiplier.
        /// </summary>
        private const float WallDrain = 0.035f;
        private const float WallSprintDrain = 0.07f;
        /// <summary>
        /// Share of the game's own sprintStaminaUsage that sprinting on the ground drains.
        /// </summary>
        private const float SprintShare = 0.7f;
        /// <summary>
        /// Minimum speeds along the steering direction that Drive enforces on the ground and on a
        /// wall. They are scaled by input strength and by the pace factor, which is capped at 1.
        /// </summary>
        private const float LeastClimb = 1.2f, LeastWallClimb = 1f;
        /// <summary>
        /// Stamina regained per second by Recover.
        /// </summary>
        private const float Regen = 0.2f;

        // the loudest the rolling sound gets
        private const float RollLoudest = 0.32f;

        /// <summary>
        /// Normal impact speed, in m/s, needed for an impact sound. Heard also uses it as the fall
        /// speed a mirrored ball must have reported before a landing sound plays.
        /// </summary>
        private const float ImpactSpeed = 2.5f;
        /// <summary>
        /// Minimum seconds between two impact effects, enforced in Bang.
        /// </summary>
        private const float ImpactGap = 0.2f;
        /// <summary>
        /// Falls longer than this many metres send the ball rolling out of control even when they
        /// cause no injury.
        /// </summary>
        private const float WildDrop = 20f;
        /// <summary>
        /// Fall distances in metres that Land maps onto 0..1 before raising the result to the power
        /// 1.5. A 37.5 m fall gives 0.5, then about 0.354.
        /// </summary>
        private const float HurtFrom = 15f, HurtFull = 60f;
        /// <summary>
        /// A wild ball becomes steerable again after staying grounded below 0.5 m/s for 0.5 s in a
        /// row.
        /// </summary>
        private const float CalmSpeed = 0.5f, CalmSeconds = 0.5f;
        /// <summary>
        /// Final multiplier on fall injury in Land.
        /// </summary>
        internal const float FallShare = 0.5f;

        /// <summary>
        /// Seconds a ground contact stays valid. Resting, Ground, Roll and Depth all use this same
        /// window.
        /// </summary>
        private const float ContactGrace = 0.12f;
        internal const float KnockFrom = 2f;
        /// <summary>
        /// Upper limit, in seconds, on how far ahead Knock can set the knocked-down time.
        /// </summary>
        private const float KnockMost = 5f;
        /// <summary>
        /// Seconds after the game's last bounce during which a landing is not judged and the fall's
        /// peak height follows the ball.
        /// </summary>
        private const float BounceGrace = 2.5f;

        /// <summary>
        /// Rate shared by three brakes: holding still on slopes, damping vertical speed under a
        /// balloon, and trimming speed beyond a steady shove.
        /// </summary>
        private const float ScoutDrag = 9f;
        /// <summary>
        /// Window after a steady shove during which Roll limits speed in the shove direction.
        /// </summary>
        private const float SteadyGrace = 0.1f;
        /// <summary>
        /// Range that Roll clamps the movement modifier × wading factor into.
        /// </summary>
        private const float LeastPace = 0.2f, MostPace = 2f;

        // loose, light bodies never count as a wall
        private const float LooseMass = 500f;

        // how a mirrored ball chases the position its owner reports
        private const float FollowGain = 12f, FollowMost = 6f, FollowAccel = 60f;
        /// <summary>
        /// A mirrored ball more than 5 m from its reported position is teleported there.
        /// </summary>
        private const float SnapGap = 5f;
        /// <summary>
        /// A mirrored ball that stays more than 1 m from its predicted position for over 0.5 s is
        /// also teleported.
        /// </summary>
        private const float StuckGap = 1f, StuckSeconds = 0.5f;

        /// <summary>
        /// The local player's ball. Enter sets it and Exit clears it.
        /// </summary>
        internal static FinalAscentBallBody Local;
        // input read by the driver
        internal static Vector2 Steer;
        /// <summary>
        /// Read each physics step by Roll to choose sprint speeds and stamina drain.
        /// </summary>
        internal static bool Sprint;
        /// <summary>
        /// Scroll input. Camera reads it once per call and then resets it to zero.
        /// </summary>
        internal static float ScrollIn;
        internal static bool ScrollCloser, ScrollFarther;

        /// <summary>
        /// Radius of the camera's sphere cast. It is also added to the ball radius to give the
        /// closest the eye may come.
        /// </summary>
        private const float CamProbe = 0.15f;
        // the gap back from an obstacle to where the eye comes to rest, in metres.
        private const float CamGap = 0.1f;
        /// <summary>
        /// Smallest eye distance, in metres, that the terrain check may pull the camera in to.
        /// </summary>
        private const float CamLeast = 0.35f;
        /// <summary>
        /// Rate at which the camera lets back out after an obstacle; pulling in is never eased.
        /// </summary>
        private const float CamEase = 6f;
        // how far the eye is pulled in toward the shell right now
        private static float _camCut;
        /// <summary>
        /// Seconds after leaving the ball that SoftUntil stays in the future.
        /// </summary>
        private const float SoftSeconds = 3f;
        // how long an arrow stays stuck before it falls off
        private const float ArrowSeconds = 120f;
        /// <summary>
        /// Static, so the one-second arrow scan timer is shared by every instance. Only the local
        /// character's instance calls Arrows.
        /// </summary>
        private static float _arrowScanAt;

        /// <summary>
        /// Hop is a one-shot flag that Roll consumes and clears. JumpHeld drives the stuck-rescue
        /// timer.
        /// </summary>
        internal static bool Hop, JumpHeld;

        // how long the jump has to be held while the ball doesn't move before it is freed
        private const float RescueHold = 2f;
        /// <summary>
        /// The rescue only fires if the ball moved less than this many metres while jump was held,
        /// and only searches out to RescueReach metres.
        /// </summary>
        private const float RescueStill = 0.5f;
        private const float RescueReach = 3f;
        private float _rescueFor;
        private Vector3 _rescueFrom;
        internal const float LidSeconds = 5f;
        /// <summary>
        /// Jet acceleration in m/s², the upward speed above which it stops adding lift, and the
        /// seconds it lasts after each Jet call.
        /// </summary>
        private const float JetLift = 15f, JetTop = 5f, JetGrace = 0.1f;
        /// <summary>
        /// Height above the ground added to the ball radius when standing the figure back up or
        /// placing a resized figure's ball.
        /// </summary>
        internal const float StandLift = 0.9f;

        // the most surfaces kept in the lookup before it is cleared
        private const int SurfacesMost = 512;

        // where a grabbed ball is held in front of the one holding it
        private const float HoldAhead = 0.8f, HoldLift = 0.4f;
        /// <summary>
        /// A grabbed ball's velocity is its gap to the target × 10, capped at 15 m/s.
        /// </summary>
        private const float HoldGain = 10f, HoldMost = 15f;

        /// <summary>
        /// Per-second share of speed a fully petrified ball loses on the ground.
        /// </summary>
        private const float StoneDrag = 3f;

        // how big a web draped on the ball may get, relative to the ball
        private const float WebFit = 1.3f;

        // where the held item goes, in front of the shell
        private const float CarryGap = 0.12f;
        /// <summary>
        /// How far above the ball centre the held item is aimed, before the look pitch turns that
        /// offset.
        /// </summary>
        private const float CarryLift = 0.3f;
        /// <summary>
        /// Look pitch, in degrees, is clamped to this range before it aims the held item.
        /// </summary>
        private const float CarryPitchLow = -20f, CarryPitchHigh = 45f;
        /// <summary>
        /// Gap kept between a held item and terrain, and the shrink factor applied to the item's
        /// box for the final overlap test.
        /// </summary>
        private const float CarryMargin = 0.05f, CarryFit = 0.9f;
        /// <summary>
        /// Held-item distance in metres beyond which the item is teleported, the most correction
        /// speed in m/s, and the angular speed limit the item's rigidbody is raised to.
        /// </summary>
        private const float CarrySnap = 2f, CarryMost = 15f, CarrySpin = 100f;

        /// <summary>
        /// Glow constants: the share of the glow colour mixed into the shell, the brightness lift
        /// at full glow, the fade time, the lamp's on threshold and intensity scale, its range, and
        /// its height above the shell top.
        /// </summary>
        private const float GlowShare = 0.35f;
        private const float GlowLift = 1f;
        private const float GlowFade = 0.5f;
        private const float GlowLampFrom = 0.05f;
        private const float GlowLamp = 1.2f;
        private const float GlowReach = 2.5f;
        private const float GlowAbove = 0.15f;

        /// <summary>
        /// The character this component sits on, cached in Awake.
        /// </summary>
        private Character _me;
        /// <summary>
        /// True while the character is a ball; Enter sets it and Exit clears it.
        /// </summary>
        private bool _on;
        private GameObject _ball;
        private Rigidbody _rig;
        private SphereCollider _hull;
        private Transform _shell;
        private float _radius;
        /// <summary>
        /// The character's size component, looked up on the first Enter. SizeNow falls back to 1
        /// when it is missing or no size mode is active.
        /// </summary>
        private FinalAscentSizeBody _sized;

        /// <summary>
        /// Next time Hide may rescan renderers; _heldSeen is the held item at that scan, so a
        /// change of held item forces a rescan at once.
        /// </summary>
        private float _rescanAt;
        private Item _heldSeen;

        /// <summary>
        /// Last position, velocity and grounded flag reported for a mirrored ball, written by
        /// Heard.
        /// </summary>
        private Vector3 _heard;
        private Vector3 _heardVel;
        private bool _heardGrounded;

        /// <summary>
        /// Contact normals summed by Touch during one physics step. Roll turns them into the ground
        /// and wall normals, then clears them for the next step.
        /// </summary>
        private Vector3 _groundSum, _wallSum;
        private bool _groundHit, _wallHit;

        private AudioSource _rollVoice;
        private AudioLowPassFilter _rollLow;
        private AudioHighPassFilter _rollHigh;
        /// <summary>
        /// Last surface kind found under the ball, and the time of the next probe for it.
        /// </summary>
        private FinalAscentBallGround.Kind _surface;
        private float _surfaceAt;
        private bool _rolling;
        /// <summary>
        /// Time of the last impact effect, for the ImpactGap throttle.
        /// </summary>
        private float _impactAt;

        /// <summary>
        /// Position at the previous Roll, used for the distance statistic.
        /// </summary>
        private Vector3 _rolledFrom;
        /// <summary>
        /// _slipping stops wall climbing. _wild blocks steering after a hard landing until _calm
        /// has built up enough grounded, slow time.
        /// </summary>
        private bool _slipping;
        private bool _wild;
        private float _calm;
        /// <summary>
        /// Seconds since the ball last touched ground or wall. _peakY is the highest point reached
        /// during that time.
        /// </summary>
        private float _airTime;
        private float _peakY;
        /// <summary>
        /// Direction and target of steady shoves, and the velocity Drive last asked for; the shove
        /// brake uses both.
        /// </summary>
        private Vector3 _shoveDir;
        private Vector3 _wantVel;
        /// <summary>
        /// Time until which a knocked-down ball cannot steer or climb.
        /// </summary>
        private float _downUntil;
        /// <summary>
        /// Forward push from a glider, applied while Glides is true.
        /// </summary>
        private float _glidePush;
        private bool _floating;
        /// <summary>
        /// Climb surface of the current wall, and the one Touch found during this step, which Roll
        /// promotes to current.
        /// </summary>
        private ClimbModifierSurface _wallMod;
        private ClimbModifierSurface _wallModNext;
        /// <summary>
        /// Who is holding this ball, and the holder's centre at the moment the hold began.
        /// </summary>
        private Character _holdBy;
        private Vector3 _holdAt;
        /// <summary>
        /// Set by Roll only while climbing a wall, and cleared at the start of every local step.
        /// </summary>
        private bool _clinging;
        /// <summary>
        /// Seconds a mirrored ball has been far from its predicted position.
        /// </summary>
        private float _stuckFor;

        /// <summary>
        /// The shell's renderers, tinted by Paint.
        /// </summary>
        private Renderer[] _paint;
        /// <summary>
        /// Petrification and glow values last written into the paint; Shade compares new values
        /// against them before repainting.
        /// </summary>
        private float _stoneWrote;
        private float _glowPeak;
        private float _glowWrote;
        private Light _glowLight;
        private float _lampPeak;

        /// <summary>
        /// The item currently set up to ride in front of the shell, with its local bounds centre
        /// and size and its largest half extent.
        /// </summary>
        private Item _gripped;
        private Vector3 _gripCentre;
        private Vector3 _gripSize;
        /// <summary>
        /// When this slot is selected, Disarm puts the item away even in Whole mode.
        /// </summary>
        private const byte BackpackSlotIndex = 3;

        /// <summary>
        /// Colliders that ignore the hull, each with the time it may collide again.
        /// </summary>
        private readonly List<KeyValuePair<Collider, float>> _spared = new List<KeyValuePair<Collider, float>>();
        private float _scale = 1f;
        /// <summary>
        /// Renderers switched off by Hide. The list keeps the order and the set prevents adding one
        /// twice.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private readonly HashSet<Renderer> _hiddenSet = new HashSet<Renderer>();
        /// <summary>
        /// Renderers of the held item already checked, so Handy is not asked again for the same
        /// renderer.
        /// </summary>
        private readonly HashSet<Renderer> _heldChecked = new HashSet<Renderer>();
        /// <summary>
        /// Ragdoll colliders switched off on entering and switched back on in Exit.
        /// </summary>
        private readonly List<Collider> _quieted = new List<Collider>();

        /// <summary>
        /// -1 means nothing has been heard yet. Follow then aims at the character's own centre.
        /// </summary>
        private float _heardAt = -1f;
        /// <summary>
        /// Start 10 s in the past so no contact or effect window is open on the first step.
        /// </summary>
        private float _groundAt = -10f, _wallAt = -10f;
        private Vector3 _groundNormal = Vector3.up, _wallNormal = Vector3.up;
        private float _heft = 1f;
        private float _shovedAt = -10f;
        private float _chuteAt = -10f;
        private float _glideAt = -10f;
        /// <summary>
        /// Strongest water slowdown reported during the current physics step, and that step's time.
        /// </summary>
        private float _wade = 1f;
        private float _wadeAt = -10f;
        private float _jetAt = -10f;
        /// <summary>
        /// Player colour the shell was last painted in; Hide compares the current colour against
        /// it.
        /// </summary>
        private UnityEngine.Color _dyedAs = UnityEngine.Color.white;
        private UnityEngine.Color _glowTone = UnityEngine.Color.white;
        private float _glowAt = -10f;
        private UnityEngine.Color _lampTone = UnityEngine.Color.white;
        private float _lampAt = -10f;
        /// <summary>
        /// Default half size of a held item, used when Measure finds no renderer.
        /// </summary>
        private float _gripHalf = 0.15f;

        // renderers that stay visible on the ball - webs and arrows draped on it
        private readonly HashSet<Renderer> _shown = new HashSet<Renderer>();
        /// <summary>
        /// Webs that are resized and centred on the ball.
        /// </summary>
        private readonly List<Web> _webs = new List<Web>();
        /// <summary>
        /// Arrows to keep visible on the ball.
        /// </summary>
        private readonly List<ThornOnMe> _arrows = new List<ThornOnMe>();
        /// <summary>
        /// Arrows currently pinned to the shell, with what is needed to restore them.
        /// </summary>
        private readonly List<Stuck> _stuck = new List<Stuck>();

        /// <summary>
        /// Every active ball. Static helpers search it and Pulse, Ground and Remote walk it in
        /// order.
        /// </summary>
        private static readonly List<FinalAscentBallBody> Rolling = new List<FinalAscentBallBody>();
        /// <summary>
        /// Maps each character to its ball.
        /// </summary>
        private static readonly Dictionary<Character, FinalAscentBallBody> ByFigure
            = new Dictionary<Character, FinalAscentBallBody>();
        /// <summary>
        /// Maps each character's items component to its ball; Holder reads it.
        /// </summary>
        private static readonly Dictionary<CharacterItems, FinalAscentBallBody> ByHand
            = new Dictionary<CharacterItems, FinalAscentBallBody>();

        /// <summary>
        /// Target camera distance, kept between balls and clamped to the game's spectate zoom
        /// range.
        /// </summary>
        private static float _zoom = 2.5f;
        /// <summary>
        /// Time until which other code may treat the local figure as just out of the ball.
        /// </summary>
        internal static float SoftUntil = -1f;

        /// <summary>
        /// Access to the ragdoll's private collider list. Enter adds the hull to it and Exit
        /// removes it.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterRagdoll, List<Collider>> Colliders
            = AccessTools.FieldRefAccess<CharacterRagdoll, List<Collider>>("colliderList");
        /// <summary>
        /// The game's static map from colliders to characters, read by reflection. It may be null,
        /// so each use checks it.
        /// </summary>
        private static readonly Dictionary<Collider, Character> Owners
            = AccessTools.Field(typeof(CharacterRagdoll), "COLLIDERS_TO_CHARACTERS")?.GetValue(null) as Dictionary<Collider, Character>;
        /// <summary>
        /// When each arrow was first seen stuck, shared by all instances.
        /// </summary>
        private static readonly Dictionary<ThornOnMe, float> ArrowSince = new Dictionary<ThornOnMe, float>();
        /// <summary>
        /// Shared buffer for overlap queries in Clear and Free. At most 16 colliders are examined
        /// per query.
        /// </summary>
        private static readonly Collider[] RescueHits = new Collider[16];
        /// <summary>
        /// Delegates and reflected members for game members that are not public. Each is null when
        /// the member cannot be found, and every user checks for that.
        /// </summary>
        private static readonly System.Func<Character, float, bool, bool, bool> UseStaminaCall = StaminaUse();
        private static readonly MethodInfo DropCall = AccessTools.Method(typeof(CharacterCarrying), "Drop");
        private static readonly MethodInfo Reweigh = AccessTools.Method(typeof(CharacterAfflictions), "UpdateWeight");
        private static readonly MethodInfo UnstickCall = AccessTools.Method(typeof(StickyItemComponent), "Unstick");
        private static readonly AccessTools.FieldRef<CharacterMovement, float> CapAmount = MoveField("fallDamageCap");
        private static readonly AccessTools.FieldRef<CharacterMovement, float> CapEnd = MoveField("fallDamageCapEndTime");
        private static readonly System.Func<CollisionModifier, Character, bool> CanStand = StandCheck();
        // shared across every ball
        private static readonly Dictionary<Collider, Surface> Surfaces = new Dictionary<Collider, Surface>();
        /// <summary>
        /// Reads who is grabbing a character; null when the field is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterData, Character> Grabber = GrabberField();
        /// <summary>
        /// Colour the shell blends toward as petrification rises.
        /// </summary>
        private static readonly UnityEngine.Color Stone = new UnityEngine.Color(0.55f, 0.55f, 0.52f, 1f);
        /// <summary>
        /// Shader property for the brightness multiplier Paint writes during a glow.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        /// <summary>
        /// Reused scratch list for GetComponentsInChildren in Hide.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>();
        /// <summary>
        /// Shader colour properties Paint writes, grouped by how strongly each is tinted.
        /// </summary>
        private static readonly string[] Speckle = { "_Color1", "_Color3" };
        private static readonly string[] Ribs = { "_Color2" };
        private static readonly string[] Plain = { "_BaseColor" };
        /// <summary>
        /// The shell's base green. Paint divides the target colour by it per channel.
        /// </summary>
        private static readonly UnityEngine.Color ShapeGreen = new UnityEngine.Color(0.5254902f, 0.7372549f, 0.32941177f, 1f);

        /// <summary>
        /// An arrow pinned to the shell. Spot and Turn are its original local pose, Way and Hold
        /// are its direction and rotation in the shell's frame, and Woke records that Spear had to
        /// activate it.
        /// </summary>
        private struct Stuck
        {
            internal ThornOnMe Arrow;
            internal Vector3 Spot;
            internal Quaternion Turn;
            internal Vector3 Way;
            internal Quaternion Hold;
            internal bool Woke;
        }

        /// <summary>
        /// Cached components of a touched collider; either may be null.
        /// </summary>
        private struct Surface
        {
            internal CollisionModifier Mod;
            internal ClimbModifierSurface Climb;
        }

        /// <summary>
        /// A web wrap draped on the ball, with its original local position and scale.
        /// </summary>
        private struct Web
        {
            internal Transform Wrap;
            internal Vector3 Spot;
            internal Vector3 Size;
            internal Vector3 Core;     // mesh centre at unit scale
            internal Vector3 Extent;   // mesh bounds at unit scale
        }

        internal bool On => _on;
        internal Character Who => _me;

        /// <summary>
        /// Zeroes the ball's motion. It is skipped while the body is kinematic.
        /// </summary>
        internal void Calm()
        {
            if (_rig != null && !_rig.isKinematic)
            {
                _rig.linearVelocity = Vector3.zero;
                _rig.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Falls back to the character's centre, then this object's position, when there is no
        /// ball.
        /// </summary>
        internal Vector3 Middle => _ball != null ? _ball.transform.position : _me != null ? _me.Center : transform.position;

        internal Collider Hull => _on ? _hull : null;
        internal float Radius => _radius;

        /// <summary>
        /// The local ball uses its own contact timing; a mirrored one uses the flag its owner
        /// reported.
        /// </summary>
        private bool Resting => _me != null && _me.IsLocal ? Time.time - _groundAt <= ContactGrace : _heardGrounded;
        internal float Scale => _scale;
        internal float Heft => _heft;
        /// <summary>
        /// Guard for every method that changes physics: only the local player's active ball is
        /// pushed directly.
        /// </summary>
        private bool Mine => _on && _rig != null && _me != null && _me.IsLocal;

        internal bool Clinging => _on && _clinging;
        /// <summary>
        /// True only for the local player's ball while it is climbing.
        /// </summary>
        internal static bool Clings(Character who)
            => who != null && Local != null && Local._me == who && Local.Clinging;

        /// <summary>
        /// With no balls active this is the game's average velocity. For the local ball it is the
        /// rigidbody velocity; for a mirrored ball, the last reported velocity.
        /// </summary>
        internal static Vector3 Pace(Character who)
        {
            if (Rolling.Count == 0) return who.data.avarageVelocity;
            if (Local != null && Local._me == who) return Local.Velocity;
            FinalAscentBallBody b = Rolled(who);
            return b != null ? b._heardVel : who.data.avarageVelocity;
        }

        /// <summary>
        /// The b != null test also rejects destroyed components left in the map.
        /// </summary>
        internal static FinalAscentBallBody Rolled(Character who)
            => who != null && ByFigure.TryGetValue(who, out FinalAscentBallBody b) && b != null ? b : null;

        /// <summary>
        /// Returns a ball only in Whole mode, otherwise null.
        /// </summary>
        internal static FinalAscentBallBody Holder(CharacterItems items)
        {
            if (Rolling.Count == 0 || items == null || !ByHand.TryGetValue(items, out FinalAscentBallBody b) || b == null) return null;
            if (!FinalAscentBallMode.Whole) return null;
            return b;
        }

        /// <summary>
        /// Removes this ball from the lookups only where the entries still point to this instance,
        /// so another registration under the same key survives. ReferenceEquals tests for a true
        /// null, so a destroyed character still has its keys removed.
        /// </summary>
        private void Forget()
        {
            if (ReferenceEquals(_me, null)) return;
            if (ByFigure.TryGetValue(_me, out FinalAscentBallBody who) && ReferenceEquals(who, this)) ByFigure.Remove(_me);
            CharacterItems items = _me.refs != null ? _me.refs.items : null;
            if (!ReferenceEquals(items, null) && ByHand.TryGetValue(items, out who) && ReferenceEquals(who, this)) ByHand.Remove(items);
        }

        /// <summary>
        /// Finds the ball whose character uses this customization and starts a glow fading in its
        /// colour. Only the first match is changed.
        /// </summary>
        internal static void Pulse(CharacterCustomization skin, UnityEngine.Color c, float intensity)
        {
            for (int i = 0; i < Rolling.Count; i++)
            {
                FinalAscentBallBody b = Rolling[i];
                if (b != null && b._me != null && b._me.refs.customization == skin)
                {
                    // HDR colours are brought back into range
                    float brightest = c.maxColorComponent;
                    // Example: (2, 1, 0.5) has brightest 2 and becomes (1, 0.5, 0.25), which keeps
                    // the hue.
                    UnityEngine.Color tone = brightest > 1f ? c / brightest : c;
                    tone.a = 1f;
                    b._glowTone = tone;
                    // The new peak never goes below what is still glowing, so overlapping pulses
                    // do not cut each other short.
                    b._glowPeak = Mathf.Max(b.Glow, Mathf.Clamp01(intensity));
                    b._glowAt = Time.time;
                    // The lamp light only joins in while shielding is active.
                    if (FinalAscentBallRules.Shielding > 0)
                    {
                        b._lampTone = tone;
                        b._lampPeak = Mathf.Max(b.LampGlow, Mathf.Clamp01(intensity));
                        b._lampAt = Time.time;
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Falls linearly to zero over GlowFade: 0.25 s after a pulse of 0.8 it reads 0.4.
        /// </summary>
        private float Glow => _glowPeak * Mathf.Clamp01(1f - (Time.time - _glowAt) / GlowFade);
        private float LampGlow => _lampPeak * Mathf.Clamp01(1f - (Time.time - _lampAt) / GlowFade);

        /// <summary>
        /// True only for a rigidbody that belongs to a ball whose character is not local.
        /// </summary>
        internal static bool Remote(Rigidbody rig)
        {
            if (rig == null) return false;
            for (int i = 0; i < Rolling.Count; i++)
            {
                FinalAscentBallBody b = Rolling[i];
                if (b != null && b._rig == rig) return b._me != null && !b._me.IsLocal;
            }
            return false;
        }

        internal static bool AnyRolling => Rolling.Count > 0;
        internal bool Owns(Rigidbody rig) => _on && rig != null && rig == _rig;
        /// <summary>
        /// The lowest point of a character's ball. Returns false, with a zero point, for a
        /// character without one.
        /// </summary>
        internal static bool Bottom(Character who, out Vector3 at)
        {
            FinalAscentBallBody b = Rolled(who);
            at = b != null ? b.Middle - Vector3.up * b._radius : Vector3.zero;
            return b != null;
        }

        /// <summary>
        /// The character grabbing this one, or null when the grab field is missing.
        /// </summary>
        internal static Character GrabberOf(Character who)
            => Grabber != null && who != null && who.data != null ? Grabber(who.data) : null;

        internal Rigidbody Torso => Part(BodypartType.Torso)?.Rig;

        /// <summary>
        /// Divides the impulse by the ragdoll's total mass, so 120 units on a body of mass 60
        /// changes the ball's velocity by 2 m/s. It is not a steady shove, so no braking follows.
        /// </summary>
        internal static bool Impulse(Character who, Vector3 total)
        {
            FinalAscentBallBody b = Rolled(who);
            if (b == null) return false;
            b.Shove(total / b._heft, steady: false);
            return true;
        }

        /// <summary>
        /// Overwrites the grounded state the game sees for the movement component that belongs to a
        /// ball. The ground point is one radius below the centre along the normal, and mirrored
        /// balls use straight up as the normal.
        /// </summary>
        internal static void Ground(CharacterMovement movement)
        {
            for (int i = 0; i < Rolling.Count; i++)
            {
                FinalAscentBallBody b = Rolling[i];
                if (b == null || b._me == null || b._me.refs.movement != movement) continue;
                CharacterData data = b._me.data;
                bool local = b._me.IsLocal;
                data.isGrounded = local ? Time.time - b._groundAt <= ContactGrace : b._heardGrounded;
                if (data.isGrounded && b._rig != null)
                {
                    data.groundNormal = local ? b._groundNormal : Vector3.up;
                    data.groundPos = b._rig.position - data.groundNormal * b._radius;
                }
                return;
            }
        }

        internal static bool IsBall(Character who) => Rolled(who) != null;
        /// <summary>
        /// Finds the component on the character whether or not it is rolling, unlike Rolled, which
        /// goes through the registry.
        /// </summary>
        internal static FinalAscentBallBody Of(Character who) => who != null ? who.GetComponent<FinalAscentBallBody>() : null;

        private void Awake()
        {
            _me = GetComponent<Character>();
        }

        private void OnDestroy()
        {
            // Leaves the ball without a puff, without standing up and without handing the item
            // back.
            if (_on) Exit(false, false, false);
        }

        /// <summary>
        /// Each frame: keep the driver alive while a ball mode is in use, time out arrows for the
        /// local character, release spared colliders, then compare wanted against current state.
        /// </summary>
        private void Update()
        {
            if (_me == null || _me.data == null) return;

            if (FinalAscentBallMode.Current != FinalAscentBallMode.Stage.None || FinalAscentBallMode.Whole)
                FinalAscentBallDriver.Ensure();
            if (_me.IsLocal) Arrows();

            if (_spared.Count > 0) Unspare();

            // The local player asks the mode rules; a mirrored character follows the flag its
            // owner set.
            bool wanted = _me.IsLocal ? FinalAscentBallMode.WantsLocal(_me) : FinalAscentBallMode.Flagged(_me);
            // Entering is held back while a soft landing is still running.
            if (wanted && !_on && _me.IsLocal && FinalAscentSoftLanding.Busy) wanted = false;
            if (wanted && !_on && !_me.warping)
            {
                // The local player also cannot enter while Overfull is true; mirrored characters
                // always follow their flag.
                if (!_me.IsLocal || !FinalAscentBallRules.Overfull(_me)) Enter();
            }
            else if (!wanted && _on)
            {
                // Puff unless the mode has ended, stand the figure up, and hand the item back
                // unless the figure is dead.
                Exit(!FinalAscentBallMode.Ended, true, !_me.data.dead);
            }
        }

        internal void Exit(bool puff, bool stand = true, bool handBack = true)
        {
            // Read before the ball is destroyed, because Middle falls back to the body once _ball
            // is gone.
            Vector3 center = Middle;
            _on = false;
            Rolling.Remove(this);
            Forget();
            _spared.Clear();

            // show the body again
            _rescueFor = 0f;
            // Undoes Hide. The colliders are switched back on before the ragdoll is moved.
            foreach (Renderer r in _hidden)
                if (r != null) r.forceRenderingOff = false;
            _hidden.Clear();
            _hiddenSet.Clear();
            _heldChecked.Clear();

            Uncling();
            foreach (Collider c in _quieted)
                if (c != null) c.enabled = true;
            _quieted.Clear();

            if (_me != null && _me.refs != null && _me.refs.ragdoll != null)
            {
                if (stand && !_me.data.dead)
                {
                    // Moves every rig so the figure's centre lands on the stand spot;
                    // SyncTransforms then makes the moved colliders visible to physics queries
                    // straight away.
                    _me.refs.ragdoll.MoveAllRigsInDirection(StandSpot(center) - _me.Center);
                    Physics.SyncTransforms();
                }
                if (_me.IsStuck()) FinalAscentRpcCompat.Unstick(_me);
                // The ragdoll was made kinematic on entering and is handed back to physics here.
                _me.refs.ragdoll.ToggleKinematic(false);
                _me.refs.ragdoll.HaltBodyVelocity(false);
                Release(handBack);
            }
            if (_hull != null)
            {
                // The hull leaves the collider maps before it is destroyed with the ball, so
                // nothing still maps it to this character.
                Owners?.Remove(_hull);
                if (_me != null && _me.refs != null && _me.refs.ragdoll != null)
                    Colliders(_me.refs.ragdoll)?.Remove(_hull);
            }
            if (_ball != null)
            {
                Destroy(_ball);
                _ball = null;
                _rig = null;
                _hull = null;
                _shell = null;
                _paint = null;
                _glowLight = null;
                _rollVoice = null;
                _rollLow = null;
                _rollHigh = null;
            }

            if (_me != null && _me.IsLocal)
            {
                if (Local == this) Local = null;
                // Opens the SoftUntil window and resets sinceGrounded for the figure that has just
                // left the ball.
                SoftUntil = Time.time + SoftSeconds;
                _me.data.sinceGrounded = 0f;
                FinalAscentBallMode.Announce(false);
                // Recomputes the carried weight when the game method was found.
                Reweigh?.Invoke(_me.refs.afflictions, null);
            }
            if (puff && _me != null) FinalAscentBallLook.WhitePuff(_me, center);

            if (_me != null)
                Plugin.Log.LogInfo($"[FinalAscent] Cactus mode: '{_me.characterName}' is back to normal.");
        }

        // where the figure stands up again when the ball ends
        private Vector3 StandSpot(Vector3 at)
        {
            // The standing centre sits (StandLift + ball radius) × size above the ground. A ball
            // at rest never sinks below its own bottom, in case the ray found a lower surface.
            float size = SizeNow();
            float rise = (StandLift + FinalAscentBallLook.Radius) * size;

            int terrain = (int)HelperFunctions.terrainMapMask;
            bool still = Resting;
            float floor = at.y - _radius;
            if (Physics.Raycast(at, Vector3.down, out RaycastHit hit, Mathf.Max(_radius + 1f, rise), terrain, QueryTriggerInteraction.Ignore))
            {
                float ground = still ? Mathf.Max(hit.point.y, floor) : hit.point.y;
                return new Vector3(at.x, ground + rise, at.z);
            }
            // Nothing below but the ball was resting: stand on the ball's own bottom.
            if (still) return new Vector3(at.x, floor + rise, at.z);
            // Nothing below and nothing overhead: the figure stands up where the ball is.
            if (!Physics.Raycast(at, Vector3.up, rise + 0.6f, terrain, QueryTriggerInteraction.Ignore))
                return at;
            // Something overhead: drop 0.9 × size, but never below ground + rise when ground is
            // found within reach.
            float drop = 0.9f * size;
            Vector3 low = at + Vector3.down * drop;
            if (Physics.Raycast(at, Vector3.down, out hit, drop + rise, terrain, QueryTriggerInteraction.Ignore))
                low.y = Mathf.Max(low.y, hit.point.y + rise);
            return low;
        }

        // 1 where the size mode never wrote it
        private float SizeNow() =>
            _sized != null && FinalAscentSizeBody.Any ? _sized.Factor : 1f;

        /// <summary>
        /// Undoes Clasp only while the gripped item is still the current item.
        /// </summary>
        private void Release(bool handBack)
        {
            Item was = _gripped;
            _gripped = null;
            if (was == null || was.rig == null || _me.data.currentItem != was) return;

            was.rig.excludeLayers = (LayerMask)(1 << LayerMask.NameToLayer("Default"));   // restore the player mask

            // Re-equips the item so it goes back into the figure's hands.
            if (handBack && was.itemState == ItemState.Held && _me.refs.items != null)
                _me.refs.items.Equip(was);
        }

        /// <summary>
        /// Blends the velocity toward want by take, which Lerp clamps to 0..1; take 0.25 moves a
        /// quarter of the way. With flat, the vertical speed is left as it was.
        /// </summary>
        internal void Sweep(Vector3 want, float take, bool flat = false)
        {
            if (!Mine) return;
            Vector3 cur = _rig.linearVelocity;
            Vector3 blend = Vector3.Lerp(cur, want, take);
            if (flat) blend.y = cur.y;
            _rig.linearVelocity = blend;
        }

        /// <summary>
        /// Waits 1 s after stamina was last used, or 2 s when stamina is empty, and stops at the
        /// maximum. Antigravity blocks regaining stamina unless the ball is being held in place.
        /// </summary>
        private void Recover(float dt, bool held = false)
        {
            if (FinalAscentAntigrav.Wanted && !held) return;
            float delay = _me.data.currentStamina > 0f ? 1f : 2f;
            if (_me.data.sinceUseStamina < delay || _me.data.currentStamina >= _me.GetMaxStamina()) return;
            // The flags around AddStamina are set for the call's duration and restored in finally
            // even if it throws.
            FinalAscentBallRules.Own = true;
            FinalAscentSizeStamina.Resting++;
            try { _me.AddStamina(Regen * dt); }
            finally { FinalAscentSizeStamina.Resting--; FinalAscentBallRules.Own = false; }
        }

        private void Drain(float amount)
        {
            // Does nothing when UseStamina could not be bound.
            if (UseStaminaCall == null) return;
            FinalAscentBallRules.Own = true;
            try { UseStaminaCall(_me, amount, true, true); }
            finally { FinalAscentBallRules.Own = false; }
        }

        /// <summary>
        /// Empty only when both the normal and the extra stamina are practically zero.
        /// </summary>
        private bool Empty() => _me.data.currentStamina < 0.005f && _me.data.extraStamina < 0.001f;

        /// <summary>
        /// Places the main camera behind the local ball and returns true, or returns false so the
        /// game keeps control. It returns false when there is no local ball or no look direction.
        /// </summary>
        internal static bool Camera(MainCameraMovement cam)
        {
            FinalAscentBallBody own = Local;
            if (own == null || own._ball == null || own._me == null || own._me.data.lookDirection == Vector3.zero)
                return false;

            // Each scroll unit changes the zoom by half a unit the other way; the zoom keys change
            // it at the game's spectate zoom speed per second.
            _zoom += ScrollIn * -0.5f;
            if (ScrollCloser) _zoom -= cam.spectateZoomButtonSpeed * Time.deltaTime;
            else if (ScrollFarther) _zoom += cam.spectateZoomButtonSpeed * Time.deltaTime;
            _zoom = Mathf.Clamp(_zoom, cam.spectateZoomMin, cam.spectateZoomMax);
            ScrollIn = 0f;
            // The zoom actually used eases toward the target at a rate of 5 per second.
            own._me.data.spectateZoom = Mathf.Lerp(own._me.data.spectateZoom, _zoom, Time.deltaTime * 5f);

            // pulled back along the look direction, measured off the shell
            Transform t = cam.transform;
            Vector3 from = own._ball.transform.position;
            t.rotation = Quaternion.LookRotation(own._me.data.lookDirection);
            // Half a unit up and zoom units back along the look, scaled with the ball's size.
            Vector3 back = t.TransformDirection(new Vector3(0f, 0.5f, -1f * own._me.data.spectateZoom)) * own._scale;
            // Outside Whole mode the eye is not pulled in for terrain.
            if (!FinalAscentBallMode.Whole)
            {
                _camCut = 0f;
                t.position = from + back;
                return true;
            }
            t.position = from + back * Clear(from, back, Mathf.Max(CamLeast, own._radius + CamProbe));

            if (GamefeelHandler.instance != null)
                t.Rotate(GamefeelHandler.instance.GetRotation(), Space.World);
            return true;
        }

        // the share of the pull-back that stays clear of terrain; pulling in is immediate, letting out eases
        private static float Clear(Vector3 from, Vector3 back, float least)
        {
            // Example: span 3, least 0.5, wall hit at 1.2: cut = 3 − max(0.5, 1.1) = 1.9, so 1.1 /
            // 3 ≈ 0.37 of the pull-back is kept.
            float span = back.magnitude;
            if (span < 0.01f) return 1f;
            Vector3 way = back / span;
            least = Mathf.Min(least, span);
            float cut = 0f;
            if (Physics.SphereCast(from, CamProbe, way, out RaycastHit hit, span, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                cut = span - Mathf.Max(least, hit.distance - CamGap);
            // A larger cut applies at once. A smaller one eases in over frames, so the eye does
            // not jump outward when an obstacle clears.
            _camCut = cut >= _camCut ? cut : Mathf.Lerp(_camCut, cut, 1f - Mathf.Exp(-CamEase * Time.deltaTime));
            // The eye never comes closer to the shell than least.
            _camCut = Mathf.Min(_camCut, span - least);
            return (span - _camCut) / span;
        }

        // how far in front of the main camera the local ball sits
        internal static float EyeBack
        {
            // Distance from the camera to the local ball along the camera's forward axis; it is 0
            // when the ball is behind the camera or missing.
            get
            {
                if (Local == null || Local._ball == null || MainCamera.instance == null) return 0f;
                Transform eye = MainCamera.instance.transform;
                return Mathf.Max(0f, Vector3.Dot(Local._ball.transform.position - eye.position, eye.forward));
            }
        }

        internal static float EyeBackOf(Character who)
            => Local != null && who != null && Local._me == who ? EyeBack : 0f;

        // the rolling sound, tuned by the surface under the ball
        private void Voice()
        {
            // Probes the surface under the ball at most every 0.25 s. Water takes precedence over
            // ground, and a failed probe keeps the previous surface.
            if (_rollVoice == null || _rig == null) return;
            if (Time.time >= _surfaceAt)
            {
                _surfaceAt = Time.time + 0.25f;
                FinalAscentBallGround.Kind? under = InWater()
                    ? (FinalAscentBallGround.Kind?)FinalAscentBallGround.Kind.Water
                    : FinalAscentBallGround.Under(_rig.position, _radius + 0.6f);
                if (under.HasValue) _surface = under.Value;
            }
            FinalAscentBallGround.Tint tint = FinalAscentBallGround.Of(_surface);
            Vector3 vel = _me.IsLocal ? _rig.linearVelocity : _heardVel;
            // A mirrored ball counts as rolling while its reported vertical speed stays below 1.5
            // m/s.
            bool rolling = _me.IsLocal ? _rolling : Mathf.Abs(_heardVel.y) < 1.5f;
            // Example: 3.55 m/s gives (3.55 − 0.3) / 6.5 = 0.5, so the volume heads for 0.5 × 0.32
            // × the surface gain.
            float pace = Mathf.Clamp01((vel.magnitude - 0.3f) / SprintSpeed);
            float loud = rolling ? pace * RollLoudest * tint.Gain : 0f;
            float ease = 1f - Mathf.Exp(-Time.deltaTime * 6f);
            // Volume moves at most 2 per second; pitch and filters ease at a rate of 6.
            _rollVoice.volume = Mathf.MoveTowards(_rollVoice.volume, loud, Time.deltaTime * 2f);
            _rollVoice.pitch = Mathf.Lerp(_rollVoice.pitch, tint.Pitch * (0.9f + 0.25f * pace), ease);
            if (_rollLow != null)
                _rollLow.cutoffFrequency = Mathf.Lerp(_rollLow.cutoffFrequency, tint.Low > 0f ? tint.Low : Open, ease);
            if (_rollHigh != null)
                _rollHigh.cutoffFrequency = Mathf.Lerp(_rollHigh.cutoffFrequency, tint.High > 0f ? tint.High : Shut, ease);
        }

        /// <summary>
        /// Any exception while reading the flag counts as not in water.
        /// </summary>
        private bool InWater()
        {
            try { return _me.data.isInWater; }
            catch { return false; }
        }

        internal void Hit(Collision hit)
        {
            // Only the first contact is checked, using the part of the relative velocity along its
            // normal.
            if (hit.contactCount == 0) return;
            if (Mathf.Abs(Vector3.Dot(hit.relativeVelocity, hit.GetContact(0).normal)) >= ImpactSpeed)
                Bang(hit.GetContact(0).point);
        }

        private void Bang(Vector3 at)
        {
            // Impacts within ImpactGap of the last one make no effect.
            if (Time.time - _impactAt < ImpactGap) return;
            _impactAt = Time.time;

            FinalAscentBallLook.Impact(at);
        }

        /// <summary>
        /// Point 0.45 m above the top of the ball.
        /// </summary>
        internal Vector3 TagSpot => Middle + Vector3.up * (_radius + 0.45f);

        /// <summary>
        /// Gives up before changing any state when the shell cannot be made.
        /// </summary>
        private void Enter()
        {
            GameObject shell = FinalAscentBallLook.MakeShell();
            if (shell == null) return;

            _on = true;
            Rolling.Add(this);
            ByFigure[_me] = this;
            if (_me.refs != null && _me.refs.items != null) ByHand[_me.refs.items] = this;
            if (_sized == null) _sized = _me.GetComponent<FinalAscentSizeBody>();
            // Radius grows with the square root of the size: a figure of size 4 gets a ball twice
            // as wide. The size is kept above 0.01.
            _scale = Mathf.Sqrt(Mathf.Max(SizeNow(), 0.01f));
            _radius = FinalAscentBallLook.Radius * _scale;
            Vector3 at = Spawn();

            _ball = new GameObject("FA_CactusBall " + _me.name);
            List<Collider> all = Colliders(_me.refs.ragdoll);
            // Copies the layer of the first ragdoll collider, so the hull collides like the body
            // did.
            _ball.layer = all != null && all.Count > 0 && all[0] != null ? all[0].gameObject.layer : shell.layer;
            _ball.transform.position = at;

            _rig = _ball.AddComponent<Rigidbody>();
            _rig.interpolation = RigidbodyInterpolation.Interpolate;

            _hull = _ball.AddComponent<SphereCollider>();
            _hull.radius = _radius;
            // Every ball hull shares one friction material.
            _hull.sharedMaterial = Grippy();

            _ball.AddComponent<FinalAscentBallTarget>().Owner = _me;
            _ball.AddComponent<FinalAscentBallCarry>().Owner = this;

            _shell = shell.transform;
            _shell.SetParent(_ball.transform, false);
            _shell.localPosition = Vector3.zero;
            _shell.localScale = Vector3.one * _scale;
            _paint = shell.GetComponentsInChildren<Renderer>(true);
            // Resets the glow state so a new ball starts unlit and painted in the player's colour.
            _dyedAs = Color(_me);
            _stoneWrote = 0f;
            _glowPeak = 0f;
            _glowAt = -10f;
            _glowWrote = 0f;
            _lampPeak = 0f;
            _lampAt = -10f;
            Paint();

            _glowLight = MakeLamp();

            AudioClip roll = FinalAscentBallLook.Roll;
            if (roll != null)
            {
                _rollVoice = _ball.AddComponent<AudioSource>();
                _rollVoice.clip = roll;
                _rollVoice.loop = true;
                _rollVoice.playOnAwake = false;
                _rollVoice.spatialBlend = 1f;
                _rollVoice.minDistance = 2f;
                _rollVoice.maxDistance = 25f;
                _rollVoice.rolloffMode = AudioRolloffMode.Linear;
                _rollVoice.volume = 0f;
                _rollVoice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _rollLow = _ball.AddComponent<AudioLowPassFilter>();
                _rollLow.cutoffFrequency = Open;
                _rollHigh = _ball.AddComponent<AudioHighPassFilter>();
                _rollHigh.cutoffFrequency = Shut;
                _rollVoice.Play();
            }

            // Heft is the ragdoll's total mass, at least 1. Impulse divides by it, while the
            // ball's own mass is fixed at 8.
            _heft = 0f;
            foreach (Bodypart part in _me.refs.ragdoll.partList)
                if (part != null && part.Rig != null) _heft += part.Rig.mass;
            _heft = Mathf.Max(_heft, 1f);

            _rig.mass = 8f;

            _ball.AddComponent<FinalAscentBallContact>().Owner = this;

            if (_me.IsLocal)
            {
                _rig.linearDamping = 0.4f;
                _rig.angularDamping = 1.5f;
                _rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

                // the ball inherits the body's motion, capped
                Vector3 hand = _me.data.avarageVelocity;
                // Starts still when the player just arrived or the body's velocity is implausible.
                _rig.linearVelocity = FinalAscentCatchUp.JustArrived || !FinalAscentWorldGuard.Plausible(hand)
                    ? Vector3.zero : Vector3.ClampMagnitude(hand, InheritMost);

                Local = this;
                _rolledFrom = at;
                _slipping = false;
                _wild = false;
                _airTime = 0f;
                _downUntil = 0f;
                _shovedAt = -10f;
                _chuteAt = -10f;
                _wallMod = null;
                _wallModNext = null;
                _holdBy = null;
                _jetAt = -10f;
                _clinging = false;
                _camCut = 0f;
                // Clears the shared surface cache and frees the figure from items, climbing,
                // carried players, reaching, thorns and ticks.
                Surfaces.Clear();
                Disarm();
                Unbug();

                FinalAscentBallMode.Announce(true);
            }
            else
            {
                // a mirrored ball only follows what its owner reports
                _rig.useGravity = false;
                _rig.freezeRotation = true;
                _rig.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

                _heardAt = -1f;
                _heardVel = Vector3.zero;
                _heardGrounded = false;
                _stuckFor = 0f;
            }

            // The ragdoll goes kinematic and is then moved only by Pin.
            _me.refs.ragdoll.ToggleKinematic(true);
            if (_me.IsStuck()) FinalAscentRpcCompat.Unstick(_me);

            _quieted.Clear();
            if (all != null)
            {
                // Only colliders that were enabled are switched off and remembered, so Exit
                // switches on exactly those.
                foreach (Collider c in all)
                    if (c != null && c.enabled) { c.enabled = false; _quieted.Add(c); }
                // The hull joins the ragdoll's collider list and the collider-to-character map, so
                // lookups through those collections resolve the hull to this character.
                all.Add(_hull);
            }
            if (Owners != null) Owners[_hull] = _me;

            _gripped = null;
            // In Whole mode the current item is set up to ride in front of the shell.
            if (FinalAscentBallMode.Whole && _me.data.currentItem != null) Clasp(_me.data.currentItem);
            // Unstick drops stuck items and Cling gathers webs and arrows to keep showing before
            // Hide runs, because Hide skips the renderers Cling marked.
            Unstick();
            Cling();
            _hidden.Clear();
            _hiddenSet.Clear();
            _heldChecked.Clear();
            _rescanAt = 0f;   // hide what's carried on the first pass, not a second late
            Hide();
            // No puff or morph right after arriving, and outside Whole mode only during the first
            // 5 s of the mode.
            if (!FinalAscentCatchUp.JustArrived)
                if (FinalAscentBallMode.Whole || FinalAscentBallMode.SinceStart < 5f)
                { FinalAscentBallLook.GreenPuff(at); FinalAscentBallLook.Morph(at); }

            Plugin.Log.LogInfo($"{Tag} Cactus mode: '{_me.characterName}' is a Cactus Ball (radius {_radius:0.00} m).");
        }

        // a resized figure's ball starts down on the ground under it
        private Vector3 Spawn()
        {
            // At size 1, within 0.01, the ball starts at the figure's centre; otherwise it is
            // swept down onto the ground within reach.
            Vector3 center = _me.Center;
            float size = SizeNow();
            if (Mathf.Abs(size - 1f) < 0.01f) return center;
            float reach = (StandLift + FinalAscentBallLook.Radius) * size + 0.3f;
            if (Physics.SphereCast(center, _radius, Vector3.down, out RaycastHit hit, reach, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                return center + Vector3.down * hit.distance;
            return center;
        }

        // follows the figure's size while rolling
        private void Fit()
        {
            // Ignores changes below 0.002 of scale, then resizes the collider, the shell and the
            // webs together.
            float scale = Mathf.Sqrt(Mathf.Max(SizeNow(), 0.01f));
            if (Mathf.Abs(scale - _scale) < 0.002f) return;
            _scale = scale;
            _radius = FinalAscentBallLook.Radius * scale;
            if (_hull != null) _hull.radius = _radius;
            if (_shell != null) _shell.localScale = Vector3.one * scale;
            Refit();
        }

        // everything the figure's hands were doing is let go of on entering
        private void Disarm()
        {
            // Any exception is logged and the rest of the cleanup is skipped, so the figure may
            // keep part of what it held.
            try
            {
                FinalAscentMiniRules.CloseWheel();
                CharacterItems items = _me.refs.items;
                if (items != null && items.currentSelectedSlot.IsSome)
                {
                    // Outside Whole mode every selected item is put away; in Whole mode only the
                    // backpack slot is.
                    if (!FinalAscentBallMode.Whole || items.currentSelectedSlot.Value == BackpackSlotIndex)
                    {
                        Pocket();
                        items.EquipSlot(Optionable<byte>.None);
                    }
                }
                if (_me.refs.climbing != null) _me.refs.climbing.StopAnyClimbing();
                // Drops a carried player through the game's private Drop method when it was found.
                if (_me.data.carriedPlayer != null && DropCall != null)
                    DropCall.Invoke(_me.refs.carriying, new object[] { _me.data.carriedPlayer });
                if (_me.data.isReaching)
                    _me.refs.view.RPC("RPCA_StopReaching", RpcTarget.All);
                List<ThornOnMe> thorns = _me.refs.afflictions.physicalThorns;
                // Copies the list first, because RemoveThorn changes it. Only thorns are removed;
                // arrows stay and are handled by Arrows.
                if (thorns != null)
                    foreach (ThornOnMe thorn in thorns.ToArray())
                        if (thorn != null && thorn.stuckIn && thorn.isThorn)
                            _me.refs.afflictions.RemoveThorn(thorn, false);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Cactus mode: cleanup incomplete while transforming ({e.Message}).");
            }
        }

        // an item in the extra slot goes into a free slot, or is dropped behind the ball
        private void Pocket()
        {
            // Acts only when slot 250 is selected, the extra slot is full and the item may be
            // pocketed.
            Player player = _me.player;
            Item held = _me.data.currentItem;
            CharacterItems items = _me.refs.items;
            if (player == null || held == null || held.UIData == null || !held.UIData.canPocket
                || !items.currentSelectedSlot.IsSome || items.currentSelectedSlot.Value != 250
                || player.tempFullSlot == null || player.tempFullSlot.IsEmpty())
                return;

            // Moves the item into the first empty slot and sends the new inventory to the other
            // players.
            for (int i = 0; i < player.itemSlots.Length; i++)
            {
                if (!player.itemSlots[i].IsEmpty()) continue;
                player.itemSlots[i].SetItem(player.tempFullSlot.prefab, player.tempFullSlot.data);
                player.tempFullSlot.EmptyOut();
                byte[] sync = IBinarySerializable.ToManagedArray<InventorySyncData>(
                    new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, sync, true);
                Plugin.Log.LogInfo($"{Tag} Cactus mode: item moved from the extra slot into slot {i + 1}.");
                return;
            }
            // With no empty slot, the item is dropped for everyone at DropSpot.
            _me.refs.view.RPC("DropItemFromSlotRPC", RpcTarget.All, (byte)250, DropSpot());
            Plugin.Log.LogInfo("[FinalAscent] Cactus mode: item from the extra slot placed behind the ball (no free slot).");
        }

        internal Vector3 DropSpot()
        {
            // Half a metre behind the ball against the flat look direction and 0.3 m up. If
            // terrain lies between, the spot moves above the ball instead.
            Vector3 middle = Middle;
            Vector3 spot = middle - _me.data.lookDirection_Flat * (_radius + 0.5f) + Vector3.up * 0.3f;
            if (Physics.Linecast(middle, spot, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                spot = middle + Vector3.up * (_radius + 0.3f);
            return spot;
        }

        private void Unstick()
        {
            // The items to unstick are collected first, so ALL_STUCK_ITEMS is not being enumerated
            // while Unstick runs.
            List<StickyItemComponent> mine = new List<StickyItemComponent>();
            foreach (StickyItemComponent sticky in StickyItemComponent.ALL_STUCK_ITEMS)
                if (sticky != null && sticky.stuckToCharacter == _me) mine.Add(sticky);
            foreach (StickyItemComponent sticky in mine)
            {
                FinalAscentRainBall rain = sticky.GetComponentInParent<FinalAscentRainBall>();
                if (UnstickCall != null) UnstickCall.Invoke(sticky, null);
                // Only the master client removes the rain ball an unstuck item belonged to.
                if (rain != null && PhotonNetwork.IsMasterClient) rain.Remove();
            }
        }

        private void Unbug()
        {
            // The same collect-then-act order as Unstick. Each tick is removed for everyone by RPC
            // and the count is logged.
            List<Bugfix> bugs = null;
            foreach (KeyValuePair<Bugfix, Character> pair in Bugfix.AllAttachedBugs)
            {
                if (pair.Key != null && pair.Value == _me)
                {
                    if (bugs == null) bugs = new List<Bugfix>();
                    bugs.Add(pair.Key);
                }
            }
            if (bugs == null) return;
            foreach (Bugfix bug in bugs)
            {
                PhotonView view = bug != null ? bug.GetComponent<PhotonView>() : null;
                if (view != null) view.RPC("RPCA_Remove", RpcTarget.All);
            }
            Plugin.Log.LogInfo($"{Tag} Cactus mode: {bugs.Count} tick(s) fall off.");
        }

        // arrows stuck in a ball fall out after a while
        private void Arrows()
        {
            // Runs at most once per second, and only while the afflictions are reachable.
            if (Time.time < _arrowScanAt || _me.refs == null || _me.refs.afflictions == null) return;
            _arrowScanAt = Time.time + 1f;
            List<ThornOnMe> thorns = _me.refs.afflictions.physicalThorns;
            if (thorns == null) return;
            float now = Time.time;
            // Works on a copy because RemoveThorn changes the list.
            foreach (ThornOnMe arrow in thorns.ToArray())
            {
                if (arrow == null || !arrow.isArrow) continue;
                // Timers reset once an arrow is no longer stuck, so stuck again means counting
                // from zero again.
                if (!arrow.stuckIn)
                {
                    ArrowSince.Remove(arrow);
                }
                else if (!ArrowSince.TryGetValue(arrow, out float since))
                {
                    ArrowSince[arrow] = now;
                }
                else if (_on && now - since >= ArrowSeconds)
                {
                    ArrowSince.Remove(arrow);
                    _me.refs.afflictions.RemoveThorn(arrow, false);
                    Plugin.Log.LogInfo($"{Tag} Cactus mode: an arrow falls off after {ArrowSeconds:0} s.");
                }
            }
        }

        // the figure and what it holds are hidden inside the ball
        private void Hide()
        {
            // Rescans at most every 1 to 1.25 s, but at once when the held item changes. The
            // random part keeps several balls from rescanning in the same frame.
            if (Time.time < _rescanAt && _me.data.currentItem == _heldSeen) return;
            _rescanAt = Time.time + 1f + Random.Range(0f, 0.25f);
            UnityEngine.Color dye = Color(_me);
            if (dye != _dyedAs)
            {
                _dyedAs = dye;
                // Writing -1 makes Shade see a glow change on its next call, so the new colour is
                // painted even without a glow.
                _glowWrote = -1f;
            }

            Found.Clear();
            _me.GetComponentsInChildren(true, Found);
            for (int i = 0; i < Found.Count; i++)
            {
                Renderer r = Found[i];
                // Particles, and renderers Cling chose to keep showing, stay visible.
                if (r != null && !(r is ParticleSystemRenderer) && !_shown.Contains(r) && _hiddenSet.Add(r))
                    _hidden.Add(r);
            }

            Item held = _me.data.currentItem;
            bool whole = FinalAscentBallMode.Whole;
            // A new held item means its renderers must be judged again.
            if (held != _heldSeen) _heldChecked.Clear();
            if (held != null)
            {
                Found.Clear();
                held.GetComponentsInChildren(true, Found);
                for (int i = 0; i < Found.Count; i++)
                {
                    Renderer r = Found[i];
                    if (r == null || r is ParticleSystemRenderer || _hiddenSet.Contains(r) || !_heldChecked.Add(r)) continue;
                    // Outside Whole mode the whole held item is hidden; in Whole mode only the
                    // parts Handy picks out are.
                    if (!whole || FinalAscentBallLook.Handy(r.transform, held.transform))
                    {
                        _hiddenSet.Add(r);
                        _hidden.Add(r);
                    }
                }
            }
            Found.Clear();
            _heldSeen = held;

            // Prunes destroyed renderers and forces the others off again on every pass.
            for (int i = _hidden.Count - 1; i >= 0; i--)
            {
                Renderer r = _hidden[i];
                if (r == null)
                {
                    _hiddenSet.Remove(r);
                    _hidden.RemoveAt(i);
                }
                else r.forceRenderingOff = true;
            }
        }

        private void LateUpdate()
        {
            // Hiding and sound run even when there is no ball object; scaling and visuals need the
            // ball and shell.
            if (!_on) return;
            Hide();
            Voice();
            if (_ball == null || _shell == null) return;
            Fit();

            // a mirrored ball turns by the speed it was told
            if (!_me.IsLocal)
            {
                // Turns by speed ÷ radius radians per second about the axis across the motion: 2
                // m/s on a 0.5 m ball gives 4 rad/s, about 229° per second.
                Vector3 flat = _heardVel;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f && _radius > 0.01f)
                {
                    Vector3 axis = Vector3.Cross(Vector3.up, flat.normalized);
                    _shell.Rotate(axis, flat.magnitude / _radius * Mathf.Rad2Deg * Time.deltaTime, Space.World);
                }
            }
            Vector3 middle = _ball.transform.position;
            Webs(middle);
            Arrowed(middle);
            Shade(middle);
        }

        private void Cling()
        {
            // Rebuilt on every Enter from the current afflictions.
            _shown.Clear();
            _webs.Clear();
            _arrows.Clear();
            _stuck.Clear();

            CharacterAfflictions afflictions = _me.refs.afflictions;
            if (afflictions == null) return;

            if (afflictions.webWraps != null)
            {
                foreach (MeshRenderer w in afflictions.webWraps)
                {
                    if (w == null) continue;
                    Transform t = w.transform;
                    MeshFilter mf = w.GetComponent<MeshFilter>();
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    _shown.Add(w);
                    // The original local pose and the mesh bounds at unit scale are recorded so
                    // Uncling can restore the wrap and Webs can centre it.
                    _webs.Add(new Web { Wrap = t, Spot = t.localPosition, Size = t.localScale,
                        Core = m != null ? m.bounds.center : Vector3.zero,
                        Extent = m != null ? m.bounds.size : Vector3.zero });
                }
                Refit();
            }

            if (afflictions.physicalThorns != null)
            {
                foreach (ThornOnMe t in afflictions.physicalThorns)
                {
                    if (t != null && t.isArrow)
                    {
                        _arrows.Add(t);
                        _shown.UnionWith(t.GetComponentsInChildren<Renderer>(true));
                    }
                }
            }
        }

        // webs are scaled down as a whole so their longest side fits the ball
        private void Refit()
        {
            // Target longest side is 2 × radius × 1.3. Example: longest side 2 m on a 0.5 m ball
            // gives a fit of 1.3, a factor of 0.65 on that axis.
            float fit = 2f * _radius * WebFit;
            for (int i = 0; i < _webs.Count; i++)
            {
                Web w = _webs[i];
                if (w.Wrap == null) continue;
                // The wrap's grandparent scale is folded in so the measured size is in world
                // units.
                Transform parent = w.Wrap.parent != null ? w.Wrap.parent.parent : null;
                Vector3 ext = Vector3.Scale(w.Extent, w.Size) *
                    (parent != null ? parent.lossyScale.x : 1f);
                float most = Mathf.Max(Mathf.Abs(ext.x), Mathf.Max(Mathf.Abs(ext.y), Mathf.Abs(ext.z)));
                // A web with no measurable size keeps its original scale.
                if (most < 0.001f) { w.Wrap.localScale = w.Size; continue; }
                w.Wrap.localScale = Vector3.Scale(w.Size, new Vector3(
                    Stretch(ext.x, most, fit),
                    Stretch(ext.y, most, fit),
                    Stretch(ext.z, most, fit)));
            }
        }

        /// <summary>
        /// Axes shorter than a tenth of the longest side are divided by the longest instead, so a
        /// flat web is not blown up on its thin axis.
        /// </summary>
        private static float Stretch(float size, float most, float fit)
        {
            size = Mathf.Abs(size);
            return fit / (size > most * 0.1f ? size : most);
        }

        private void Uncling()
        {
            // Puts webs back at their original local pose and unpins all arrows.
            foreach (Web w in _webs)
                if (w.Wrap != null) { w.Wrap.localPosition = w.Spot; w.Wrap.localScale = w.Size; }
            _webs.Clear();

            for (int i = _stuck.Count - 1; i >= 0; i--) Unpin(i);
            _arrows.Clear();

            _shown.Clear();
        }

        private void Webs(Vector3 middle)
        {
            for (int i = 0; i < _webs.Count; i++)
            {
                Transform t = _webs[i].Wrap;
                if (t != null && t.gameObject.activeInHierarchy)
                    t.position = middle - t.TransformVector(_webs[i].Core);   // bounds center back to hull center
            }
        }

        private void Arrowed(Vector3 middle)
        {
            // Walks backward because Unpin removes entries by index.
            for (int i = _stuck.Count - 1; i >= 0; i--)
                if (_stuck[i].Arrow == null || !_stuck[i].Arrow.stuckIn) Unpin(i);
            for (int i = 0; i < _arrows.Count; i++)
            {
                ThornOnMe a = _arrows[i];
                // Pins each listed arrow that has become stuck and is not pinned yet.
                if (a != null && a.stuckIn && !Speared(a)) Spear(a, middle);
            }

            Quaternion turn = _shell.rotation;
            for (int i = 0; i < _stuck.Count; i++)
            {
                Stuck s = _stuck[i];
                // Each arrow sits one radius out along its shell-frame direction and turns with
                // the shell.
                s.Arrow.transform.SetPositionAndRotation(middle + turn * s.Way * _radius,
                    turn * s.Hold);
            }
        }

        private bool Speared(ThornOnMe arrow)
        {
            for (int i = 0; i < _stuck.Count; i++)
                if (_stuck[i].Arrow == arrow) return true;
            return false;
        }

        // pins an arrow to the shell, pointing out from the centre
        private void Spear(ThornOnMe arrow, Vector3 middle)
        {
            // Saves the local pose for Unpin, then aims the arrow's up axis outward from the
            // centre.
            Transform tf = arrow.transform;
            Stuck s = new Stuck { Arrow = arrow, Spot = tf.localPosition, Turn = tf.localRotation };

            if (!arrow.gameObject.activeSelf)
            {
                arrow.gameObject.SetActive(true);
                s.Woke = true;
            }

            Vector3 away = tf.position - middle;
            // An arrow exactly at the centre keeps its own up as the outward direction.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : tf.up;
            Quaternion hold = Quaternion.FromToRotation(tf.up, away) * tf.rotation;

            // Direction and rotation are stored in the shell's frame so the arrow rolls with the
            // ball.
            Quaternion inv = Quaternion.Inverse(_shell.rotation);
            s.Way = inv * away;
            s.Hold = inv * hold;
            _stuck.Add(s);

            // The arrow's colliders stop colliding with the hull, so the pinned arrow does not
            // push the ball.
            if (_hull != null)
                foreach (Collider c in arrow.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled)
                        Physics.IgnoreCollision(c, _hull);
        }

        private void Unpin(int index)
        {
            // Restores the saved local pose. Only an arrow that Spear activated, and that is still
            // stuck, is deactivated again.
            Stuck s = _stuck[index];
            _stuck.RemoveAt(index);
            if (s.Arrow == null) return;

            s.Arrow.transform.localPosition = s.Spot;
            s.Arrow.transform.localRotation = s.Turn;
            if (s.Woke && s.Arrow.stuckIn) s.Arrow.gameObject.SetActive(false);
        }

        // repaints the shell when petrification or the glow changes
        private void Shade(Vector3 middle)
        {
            // Petrification strength is the pass-out value while petrifying, otherwise 0.
            float stone = _me.data.shouldPetrify ? _me.data.passOutValue : 0f;

            float glow = Glow;
            Lamp(LampGlow, middle);
            // Repaints on a change of at least 0.01, or when a value drops to zero, so the last
            // small step back is never skipped.
            bool stoneMoved = Mathf.Abs(stone - _stoneWrote) >= 0.01f || (stone <= 0f && _stoneWrote > 0f);
            bool glowMoved = Mathf.Abs(glow - _glowWrote) >= 0.01f || (glow <= 0f && _glowWrote > 0f);
            if (!stoneMoved && !glowMoved) return;
            _stoneWrote = stone;
            _glowWrote = glow;
            Paint();
        }

        private void Lamp(float glow, Vector3 middle)
        {
            if (_glowLight == null) return;
            // The lamp switches on above 0.05 glow. Its intensity is glow × 1.2, raised toward the
            // light gain as the dark-sky lift grows.
            bool visible = glow > GlowLampFrom;
            if (_glowLight.enabled != visible) _glowLight.enabled = visible;
            if (!visible) return;
            _glowLight.transform.position = middle + Vector3.up * (_radius + GlowAbove);
            _glowLight.color = _lampTone;
            _glowLight.intensity = glow * GlowLamp * Mathf.Lerp(1f, FinalAscentLightKnobs.LightGain, Mathf.Clamp01(FinalAscentDarkSky.Lift));
        }

        private Light MakeLamp()
        {
            // Starts disabled at zero intensity as a child of the ball, so it is destroyed with
            // the ball.
            GameObject lit = new GameObject("FA_BallGlow");
            lit.transform.SetParent(_ball.transform, false);
            Light light = lit.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.range = GlowReach;
            light.intensity = 0f;
            light.enabled = false;
            return light;
        }

        // the hull's one material, shared by every ball
        private static PhysicsMaterial _grippy;
        /// <summary>
        /// Friction 1 combined by Maximum and bounciness 0 combined by Minimum: the hull grips at
        /// least as well as the surface it meets and never bounces.
        /// </summary>
        private static PhysicsMaterial Grippy()
        {
            return _grippy != null ? _grippy : (_grippy = new PhysicsMaterial("FA_CactusBallPlayer")
            {
                dynamicFriction = 1f, staticFriction = 1f, bounciness = 0f,
                frictionCombine = PhysicsMaterialCombine.Maximum, bounceCombine = PhysicsMaterialCombine.Minimum,
            });
        }

        private static UnityEngine.Color Color(Character who)
        {
            // Any failure while reading the colour gives white.
            try { return who.refs.customization.PlayerColor; } catch { return UnityEngine.Color.white; }
        }

        private const float SpeckleShare = 0.9f;
        private const float RibShare = 0.65f;
        private const float MostLift = 4f;
        private static MaterialPropertyBlock _ink;
        /// <summary>
        /// Logs the first painted shell only once for all balls.
        /// </summary>
        private static bool _toldDye;

        // the shell's green is multiplied toward the player's colour
        private void Paint()
        {
            // The colour is blended toward ice or stone by petrification, then 35% of the glow
            // toward the glow colour.
            if (_paint == null) return;
            UnityEngine.Color c = _dyedAs;
            if (_stoneWrote > 0f) c = UnityEngine.Color.Lerp(c, FinalAscentAvalancheIce.Is(_me) ? FinalAscentAvalancheIce.Ice : Stone, _stoneWrote);

            float glowMix = Mathf.Max(_glowWrote, 0f);
            c = UnityEngine.Color.Lerp(c, _glowTone, glowMix * GlowShare);
            float lift = 1f + glowMix * GlowLift;

            // The tint is the colour divided by the shell's green per channel, capped at 4, so the
            // multiplied green shows the player's colour; a channel equal to the green gives
            // exactly 1.
            UnityEngine.Color tint = new UnityEngine.Color(
                Mathf.Min(c.r / ShapeGreen.r, MostLift),
                Mathf.Min(c.g / ShapeGreen.g, MostLift),
                Mathf.Min(c.b / ShapeGreen.b, MostLift), 1f);
            UnityEngine.Color speckle = tint * SpeckleShare;
            UnityEngine.Color ribs = tint * RibShare;
            // One property block is reused for every renderer, reading each renderer's own block
            // before writing.
            if (_ink == null) _ink = new MaterialPropertyBlock();
            MaterialPropertyBlock block = _ink;
            foreach (Renderer l in _paint)
            {
                Material look = l != null ? l.sharedMaterial : null;
                if (look == null) continue;
                l.GetPropertyBlock(block);
                // Speckles get 90% of the tint, ribs 65% and the plain base 100%; each material
                // only gets the properties it has.
                int bound = Layer(block, look, Speckle, speckle) + Layer(block, look, Ribs, ribs) + Layer(block, look, Plain, tint);
                if (look.HasProperty(TintId)) block.SetColor(TintId, new UnityEngine.Color(lift, lift, lift, 1f));
                // Hue shifts are zeroed so they do not move the dyed colour.
                if (look.HasProperty("_HueShifts")) block.SetVector("_HueShifts", Vector4.zero);
                l.SetPropertyBlock(block);
                if (!_toldDye) { _toldDye = true; Plugin.Log.LogInfo($"[FinalAscent] Cactus mode: shell '{look.name}' ({look.shader.name}) in player color {FinalAscentBuilder.Fmt((Vector3)(Vector4)c)}, vs. the cactus green {FinalAscentBuilder.Fmt((Vector3)(Vector4)tint)}, {bound} color layers."); }
            }
        }

        private static int Layer(MaterialPropertyBlock ink, Material look, string[] names, UnityEngine.Color shade)
        {
            // Sets each named colour that exists on the material, keeping its own alpha, and
            // returns how many were set.
            int n = 0;
            foreach (string prop in names)
                if (look.HasProperty(prop))
                {
                    UnityEngine.Color now = look.GetColor(prop);
                    ink.SetColor(prop, new UnityEngine.Color(shade.r, shade.g, shade.b, now.a));
                    n++;
                }
            return n;
        }

        /// <summary>
        /// Filter cutoffs in Hz that leave the roll sound unfiltered.
        /// </summary>
        private const float Open = 22000f;
        private const float Shut = 10f;

        // sorts what the shell touched into ground and wall
        internal void Touch(Collision hit)
        {
            // For a mirrored ball only the collision effects and climb surfaces apply, and no
            // contact sums are kept.
            Collider one = hit.collider;
            if (one == null || hit.contactCount == 0) return;

            if (!_me.IsLocal)
            {
                Surface hit_ = SurfaceOf(one);
                if (hit_.Mod == null && hit_.Climb == null) return;
                ContactPoint point = hit.GetContact(0);
                Bodypart foot = Part(BodypartType.Foot_R);
                if (hit_.Mod != null && foot != null) Hit(hit_.Mod, point, hit, foot);
                // Climb effects fire when a mirrored ball that was not reported grounded touches a
                // steep part of a climb surface.
                if (hit_.Climb != null && !_heardGrounded && point.normal.y < Flat) hit_.Climb.OnClimb(_me);
                return;
            }
            Surface world = SurfaceOf(one);
            CollisionModifier mod = world.Mod;
            if (mod != null)
            {
                Bodypart foot = Part(BodypartType.Foot_R);
                if (foot != null) Hit(mod, hit.GetContact(0), hit, foot);
            }

            // the held item is not a surface
            Rigidbody other = hit.rigidbody;
            Item held = _me.data.currentItem;
            if (other != null && held != null && other == held.rig) return;

            // Other characters, and loose rigidbodies of at most 500 mass, can be stood on but
            // never climbed.
            bool figure = CharacterRagdoll.TryGetCharacterFromCollider(one, out Character body) && body != _me
                          || other != null && !other.isKinematic && other.mass <= LooseMass;
            // A surface with a modifier is standable only if the modifier says so and, when the
            // game check was found, allows this character.
            bool standable = mod == null || mod.standable && (CanStand == null || CanStand(mod, _me));
            for (int i = 0; i < hit.contactCount; i++)
            {
                float up = hit.GetContact(i).normal.y;
                // Normals with y of at least 0.64, slopes up to about 50°, count as ground.
                // Everything steeper, including a standable-looking slope on a non-standable
                // surface, counts as wall.
                if (up >= Flat && standable) { _groundSum += hit.GetContact(i).normal; _groundHit = true; continue; }
                if (figure) continue;
                _wallSum += hit.GetContact(i).normal;
                _wallHit = true;
                if (world.Climb != null) _wallModNext = world.Climb;
            }
        }

        private void Hit(CollisionModifier mod, ContactPoint contact, Collision hit, Bodypart leg)
        {
            // A harmless modifier only has its callback invoked; any other one runs the game's
            // full collision handling with the foot as the touching part.
            if (Harmless(mod)) { mod.onCollide?.Invoke(_me, mod, hit, leg); return; }
            mod.Collide(_me, contact, hit, leg);
        }

        // a modifier whose every effect the ball is immune to
        private static bool Harmless(CollisionModifier mod)
        {
            // True only when effects apply, nothing petrifies, at least one nonzero effect exists
            // and every nonzero effect is one the ball is immune to. A modifier with no nonzero
            // effect is not harmless.
            if (!mod.applyEffects || mod.applyPetrify) return false;
            bool wore = false;
            if (mod.damage != 0f) { if (!FinalAscentBallRules.Immune(mod.statusType)) return false; wore = true; }
            if (mod.additionalMods != null)
                foreach (CollisionMod a in mod.additionalMods)
                    if (a != null && a.amount != 0f) { if (!FinalAscentBallRules.Immune(a.statusType)) return false; wore = true; }
            return wore;
        }

        private static Surface SurfaceOf(Collider one)
        {
            // Misses are cached too. The whole cache is cleared when it reaches 512 entries rather
            // than dropping single entries.
            if (Surfaces.TryGetValue(one, out Surface found)) return found;
            if (Surfaces.Count >= SurfacesMost) Surfaces.Clear();
            found.Mod = one.GetComponent<CollisionModifier>();
            found.Climb = one.GetComponent<ClimbModifierSurface>();
            Surfaces[one] = found;
            return found;
        }

        private static void Missing(string member, string why = null)
        {
            // Logged once for each member that could not be bound.
            Plugin.Log?.LogWarning($"[FinalAscent] Cactus ball: vanilla member {member} not usable"
                + (why != null ? $" ({why})" : "") + " - the matching ball rule is off.");
        }

        private static System.Func<Character, float, bool, bool, bool> StaminaUse()
        {
            try
            {
                // Binds once at type load; a null result turns Drain into a no-op.
                MethodInfo info = AccessTools.Method(typeof(Character), "UseStamina");
                if (info == null) { Missing("Character.UseStamina"); return null; }
                return AccessTools.MethodDelegate<System.Func<Character, float, bool, bool, bool>>(info);
            }
            catch (System.Exception e) { Missing("Character.UseStamina", e.Message); return null; }
        }

        private static System.Func<CollisionModifier, Character, bool> StandCheck()
        {
            try
            {
                MethodInfo info = AccessTools.Method(typeof(CollisionModifier), "CanStand");
                if (info == null) { Missing("CollisionModifier.CanStand"); return null; }
                return AccessTools.MethodDelegate<System.Func<CollisionModifier, Character, bool>>(info);
            }
            catch (System.Exception e) { Missing("CollisionModifier.CanStand", e.Message); return null; }
        }

        private static AccessTools.FieldRef<CharacterMovement, float> MoveField(string name)
        {
            // A failure leaves the reference null, and Capped then applies no cap.
            try { return AccessTools.FieldRefAccess<CharacterMovement, float>(name); }
            catch (System.Exception e) { Missing("CharacterMovement." + name, e.Message); return null; }
        }
        private static AccessTools.FieldRef<CharacterData, Character> GrabberField()
        {
            try { return AccessTools.FieldRefAccess<CharacterData, Character>("grabbingPlayer"); }
            catch (System.Exception e) { Missing("CharacterData.grabbingPlayer", e.Message); return null; }
        }

        private void FixedUpdate()
        {
            // Nothing runs until Enter has built the ball.
            if (!_on || _ball == null || _rig == null) return;

            // While the local figure warps, the ball follows the figure's centre at rest and
            // nothing else runs, including Pin.
            if (_me.IsLocal && _me.warping)
            {
                _rig.position = _me.Center;
                if (!_rig.isKinematic) { _rig.linearVelocity = Vector3.zero; _rig.angularVelocity = Vector3.zero; }
                _airTime = 0f;
                _rolledFrom = _rig.position;
                _clinging = false;
                Quiet();
                return;
            }
            if (_me.IsLocal) Roll(Time.fixedDeltaTime);
            else Follow(Time.fixedDeltaTime);
            // Colliders are silenced again after each mover, and Pin runs last so the ragdoll
            // follows the ball's final position for the step.
            Quiet();

            // pinned after every mover
            Pin();
        }

        // keeps the figure's own colliders off while it rides in the ball
        private void Quiet()
        {
            // Switches back off any remembered collider that was enabled again while in ball form.
            for (int i = 0; i < _quieted.Count; i++)
            {
                Collider c = _quieted[i];
                if (c != null && c.enabled)
                    c.enabled = false;
            }
        }

        private Bodypart Part(BodypartType which)
            => _me.refs.ragdoll.partDict != null && _me.refs.ragdoll.partDict.TryGetValue(which, out Bodypart p) ? p : null;

        // moves the figure's ragdoll along with the shell
        private void Pin()
        {
            // Keeps the hip's offset from the figure's centre and moves every rig so that centre
            // lands on the ball. Shifts under 1 mm are skipped.
            Bodypart root = Part(BodypartType.Hip);
            if (root == null || root.Rig == null) return;

            Vector3 gap = _me.Center - root.Rig.position;
            Vector3 shift = _rig.position - gap - root.Rig.position;
            if (shift.sqrMagnitude > 0.000001f) _me.refs.ragdoll.MoveAllRigsInDirection(shift);
        }

        // the held item rides in front of the shell
        internal void Carry(float dt)
        {
            // When the item is not held, or outside Whole mode, the previous item is only let go
            // of.
            if (!_on || _rig == null || dt <= 0f) return;
            Item it = _me.data.currentItem;
            if (it == null || it.rig == null || it.itemState != ItemState.Held || !FinalAscentBallMode.Whole)
            {
                if (_gripped != it) Loosen();
                return;
            }

            if (_gripped != it) Clasp(it);
            Rigidbody rig = it.rig;
            // -1 excludes every layer, so while riding the item collides with nothing.
            if (rig.excludeLayers.value != -1) rig.excludeLayers = (LayerMask)(-1);

            Vector3 v = _rig.linearVelocity;
            // Aims at where the ball will be after this step, so the item does not trail the ball.
            HoldPlace(it, _rig.position + v * dt, out Vector3 place, out Quaternion aim);
            if (rig.isKinematic) { rig.MovePosition(place); rig.MoveRotation(aim); return; }
            if ((place - rig.position).sqrMagnitude > CarrySnap * CarrySnap) { rig.position = place; rig.rotation = aim; rig.linearVelocity = v; rig.angularVelocity = Vector3.zero; return; }
            // Moves with the ball's velocity plus a correction capped at 15 m/s: 0.1 m off with dt
            // 0.02 adds 5 m/s.
            rig.linearVelocity = v + Vector3.ClampMagnitude((place - rig.position) / dt - v, CarryMost);
            // Turns the item toward its aim within one step.
            rig.angularVelocity = Spin(rig.rotation, aim, dt);
        }

        internal Vector3 HoldSpot(Item it)
        {
            // Sets the item up if needed and returns its rest place around the current ball
            // position, without moving it.
            if (_gripped != it) Clasp(it);
            HoldPlace(it, _rig != null ? _rig.position : Middle, out Vector3 place, out _);
            return place;
        }

        // the item no longer carried gets its excluded layers back to Default only
        private void Loosen()
        {
            // Gives the released item its Default-only collision mask back.
            if (_gripped != null && _gripped.rig != null)
                _gripped.rig.excludeLayers = (LayerMask)(1 << LayerMask.NameToLayer("Default"));
            _gripped = null;
        }

        internal void Clasp(Item it)
        {
            // Switching items first lets the previous one go.
            if (_gripped != it) Loosen();
            _gripped = it;
            if (it == null || it.rig == null) return;

            // Removes the fixed joints tying the item to either hand, so the hands no longer pull
            // it.
            Unweld(BodypartType.Hand_L, it.rig);
            Unweld(BodypartType.Hand_R, it.rig);
            Measure(it);
            // Only ever raises the angular speed limit, so Spin's turn rate is not cut short.
            it.rig.maxAngularVelocity = Mathf.Max(it.rig.maxAngularVelocity, CarrySpin);
        }

        private void Unweld(BodypartType side, Rigidbody item)
        {
            Bodypart arm = Part(side);
            if (arm == null || arm.Rig == null) return;
            foreach (FixedJoint j in arm.Rig.GetComponents<FixedJoint>())
                if (j != null && j.connectedBody == item) Destroy(j);
        }

        // the item's own bounds, in its local space
        private void Measure(Item it)
        {
            // Takes the eight corners of each visible renderer's bounds into the item's local
            // space. Mesh bounds are used when there is a mesh, otherwise world bounds. The parts
            // Handy picks out are skipped, which is the reverse of Hide.
            Transform loca = it.transform;
            Matrix4x4 toSelf = loca.worldToLocalMatrix;
            Bounds span = new Bounds(Vector3.zero, Vector3.zero);
            bool found = false;

            foreach (Renderer r in it.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (FinalAscentBallLook.Handy(r.transform, loca)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                bool real = mf != null && mf.sharedMesh != null;
                Bounds mine = real ? mf.sharedMesh.bounds : r.bounds;
                Matrix4x4 fold = real ? toSelf * r.transform.localToWorldMatrix : toSelf;

                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = mine.center + Vector3.Scale(mine.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    Vector3 p = fold.MultiplyPoint3x4(corner);
                    if (found) span.Encapsulate(p);
                    else { span = new Bounds(p, Vector3.zero); found = true; }
                }
            }

            _gripCentre = span.center;
            _gripSize = span.size;
            Vector3 biggest = Vector3.Scale(span.extents, loca.lossyScale);
            float out_ = Mathf.Max(Mathf.Abs(biggest.x), Mathf.Max(Mathf.Abs(biggest.y), Mathf.Abs(biggest.z)));
            // Half size is the largest world half-extent, clamped to 0.05..0.4 m; it is 0.15 when
            // nothing was measured.
            _gripHalf = found ? Mathf.Clamp(out_, 0.05f, HoldLift) : 0.15f;
        }

        // where the item goes: ahead along the look, else above, else below the shell
        private void HoldPlace(Item it, Vector3 centre, out Vector3 pos, out Quaternion rot)
        {
            // The item turns like the game's item animation transform, or keeps its own rotation
            // when there is none.
            Transform anim = _me.refs.animationItemTransform;
            rot = anim != null ? anim.rotation : it.rig.rotation;
            Vector3 scale = it.transform.lossyScale;
            // Pivot is the offset from the item's origin to its bounds centre, so the centre
            // rather than the origin lands on the chosen spot.
            Vector3 pivot = rot * Vector3.Scale(_gripCentre, scale);
            Vector3 half = Vector3.Scale(_gripSize, scale) * 0.5f;
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            float reach = _radius + CarryGap + _gripHalf;

            // Pitch is negated for Euler's x axis. Looking 60° up aims as if at 45°.
            Vector3 want = Quaternion.Euler(-Mathf.Clamp(_me.data.lookValues.y, CarryPitchLow, CarryPitchHigh), _me.data.lookValues.x, 0f)
                           * new Vector3(0f, CarryLift, reach);
            // Tries in order: ahead along the look, ahead and raised by the item's own height,
            // straight above, straight below. It falls back to the ball centre.
            if (Room(centre, centre + want, half, rot, out Vector3 spot)) { pos = spot - pivot; return; }
            if (Room(centre, centre + want + Vector3.up * Across(half, rot, Vector3.up), half, rot, out spot)) { pos = spot - pivot; return; }
            if (Room(centre, centre + Vector3.up * reach, half, rot, out spot)) { pos = spot - pivot; return; }
            pos = Room(centre, centre + Vector3.down * reach, half, rot, out spot) ? spot - pivot : centre - pivot;
        }

        // whether an item of this size and orientation fits at a point reached from the centre
        private bool Room(Vector3 centre, Vector3 want, Vector3 half, Quaternion rot, out Vector3 spot)
        {
            // Sweeps a small sphere from the centre toward the wanted point. A wall pulls the spot
            // back so the box's reach along that direction plus a margin stays clear.
            int terrain = (int)HelperFunctions.terrainMapMask;
            spot = want;

            Vector3 reach = want - centre;
            float span = reach.magnitude;
            if (span > 0.001f)
            {
                Vector3 along = reach / span;
                float round = Mathf.Min(_gripHalf, _radius * 0.5f);
                if (Physics.SphereCast(centre, round, along, out RaycastHit history, span, terrain, QueryTriggerInteraction.Ignore))
                {
                    float far = history.distance + round - Across(half, rot, along) - CarryMargin;
                    // Fails when the pulled-back spot would be less than half a radius from the
                    // centre.
                    if (far < _radius * 0.5f) return false;                   // no room between the shell and the wall
                    spot = centre + along * Mathf.Min(far, span);
                }
            }
            // The final test uses a box shrunk to 90%.
            return !Physics.CheckBox(spot, half * CarryFit, rot, terrain, QueryTriggerInteraction.Ignore);
        }

        // the reach of a box of this size at this angle along a direction.
        private static float Across(Vector3 half, Quaternion rot, Vector3 dir)
        {
            // Half-width of a rotated box along a direction: an unrotated box with halves (0.1,
            // 0.2, 0.3) reaches 0.2 along up.
            Vector3 local = Quaternion.Inverse(rot) * dir;
            return Mathf.Abs(local.x) * half.x + Mathf.Abs(local.y) * half.y + Mathf.Abs(local.z) * half.z;
        }

        // the rotation from one orientation to another, as an angular velocity, the short way round
        private static Vector3 Spin(Quaternion from, Quaternion to, float dt)
        {
            (to * Quaternion.Inverse(from)).ToAngleAxis(out float turn, out Vector3 axis);
            // ToAngleAxis gives 0..360°. Example: 350° becomes -10°, the shorter way round.
            if (turn > 180f) turn -= 360f;
            // Tiny turns and the undefined axis of an identity rotation give no spin.
            if (Mathf.Abs(turn) < 0.01f || float.IsNaN(axis.x) || float.IsInfinity(axis.x)) return Vector3.zero;
            return axis * (turn * Mathf.Deg2Rad / dt);
        }

        // a mirrored ball chases its owner's reported position
        private void Follow(float dt)
        {
            // Before anything is heard, it aims at the figure's own centre at rest.
            bool heard = _heardAt >= 0f;
            Vector3 vel = heard ? _heardVel : Vector3.zero;
            Vector3 at = heard ? _heard : _me.Center;
            // Predicts ahead by the reported velocity for up to 0.25 s since the last report.
            Vector3 middle = (heard ? _heard + _heardVel * Mathf.Min(Time.time - _heardAt, 0.25f) : at) - _rig.position;
            _stuckFor = middle.sqrMagnitude > StuckGap * StuckGap ? _stuckFor + dt : 0f;

            // Teleports when more than 5 m from the reported point, or after being over 1 m from
            // the prediction for more than 0.5 s.
            if ((at - _rig.position).sqrMagnitude > SnapGap * SnapGap || _stuckFor > StuckSeconds)
            {
                _rig.position = at;   // home
                _rig.linearVelocity = vel;
                _stuckFor = 0f;
                return;
            }

            // Reported velocity plus a correction of 12 × offset, capped at 6 m/s: 0.2 m off adds
            // 2.4 m/s.
            Vector3 drive = vel + Vector3.ClampMagnitude(middle * FollowGain, FollowMost);
            // Velocity changes at most 60 m/s² × dt per step, 1.2 m/s at a 0.02 s step.
            _rig.linearVelocity = Vector3.MoveTowards(_rig.linearVelocity, drive, FollowAccel * dt);
        }

        // what the owner of a mirrored ball reported
        internal void Heard(Vector3 middle, Vector3 velocity, bool grounded)
        {
            // A landing sound plays when the previous report fell faster than 2.5 m/s and this one
            // has nearly stopped falling.
            if (_on && !_me.IsLocal && _heardVel.y < -ImpactSpeed && velocity.y > -1f) Bang(middle);
            _heard = middle;
            _heardVel = velocity;
            _heardAt = Time.time;
            _heardGrounded = grounded;
        }

        internal Vector3 Velocity => _rig != null ? _rig.linearVelocity : Vector3.zero;

        internal void Push(Vector3 move)
        {
            if (Mine) _rig.AddForce(move, ForceMode.Acceleration);
        }

        // a ball that holds jump without moving is moved to the nearest free spot
        private void Rescue()
        {
            // Searches straight up in 0.6 m steps first, then rings of 8 directions 45° apart at
            // 1, 1.6, 2.2 and 2.8 m out, each at three heights. The first free spot wins.
            Vector3 from = _rig.position;
            int terrain = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // Candidate spots must fit a sphere 5% larger than the ball.
            float r = _radius * 1.05f;
            Vector3 spot = Vector3.zero;
            bool free = false;
            for (float up = 0.6f; up <= RescueReach && !free; up += 0.6f)
                free = Free(from, from + Vector3.up * up, r, terrain, out spot);
            for (float reach = 1f; reach <= RescueReach && !free; reach += 0.6f)
                for (float rise = 0f; rise <= 1.2f && !free; rise += 0.6f)
                    for (int i = 0; i < 8 && !free; i++)
                    {
                        float angle = i * Mathf.PI / 4f;
                        free = Free(from, from + new Vector3(Mathf.Cos(angle) * reach, rise, Mathf.Sin(angle) * reach), r, terrain, out spot);
                    }
            if (!free)
            {
                Plugin.Log.LogInfo($"{Tag} Cactus Ball: stuck, but no free spot within {RescueReach:0} m.");
                return;
            }
            // The ball lands at rest there, with its fall and wild state cleared.
            _rig.position = spot;
            _rig.linearVelocity = Vector3.zero;
            _rig.angularVelocity = Vector3.zero;
            _airTime = 0f;
            _wild = false;
            _slipping = false;
            _rolledFrom = spot;
            FinalAscentBallLook.GreenPuff(spot);
            Plugin.Log.LogInfo($"{Tag} Cactus Ball: stuck - freed {Vector3.Distance(from, spot):0.0} m further.");
        }

        // pushes a target point out of any terrain the hull would overlap there
        internal Vector3 Clear(Vector3 center)
        {
            // Up to four passes, each moving the point out of every overlapping terrain collider
            // by its penetration depth plus 5 cm. The loop stops early once a pass moves nothing.
            if (_hull == null) return center;
            Vector3 at = center;
            Quaternion turn = _hull.transform.rotation;
            for (int pass = 0; pass < 4; pass++)
            {
                int count = Physics.OverlapSphereNonAlloc(at, _radius * 1.05f, RescueHits, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
                bool moved = false;
                for (int i = 0; i < count; i++)
                {
                    Collider c = RescueHits[i];
                    if (c == null || c == _hull || c.isTrigger) continue;
                    if (Physics.ComputePenetration(_hull, at, turn, c, c.transform.position, c.transform.rotation, out Vector3 dir, out float depth))
                    {
                        at += dir * (depth + 0.05f);
                        moved = true;
                    }
                }
                if (!moved) break;
            }
            if ((at - center).sqrMagnitude > 0.0001f)
                Plugin.Log.LogInfo($"{Tag} Cactus Ball: warp target moved {Vector3.Distance(at, center):0.00} m out of the rock.");
            return at;
        }

        private bool Free(Vector3 from, Vector3 to, float r, int terrain, out Vector3 spot)
        {
            // A spot is free only when no terrain lies on the straight path to it and no collider
            // overlaps it, apart from the hull, the figure's own parts and the held item.
            spot = to;
            if (Physics.Linecast(from, to, terrain, QueryTriggerInteraction.Ignore)) return false;
            // The overlap test uses all layers, unlike the line test, so other bodies also block a
            // spot.
            int count = Physics.OverlapSphereNonAlloc(to, r, RescueHits, -1, QueryTriggerInteraction.Ignore);
            Item held = _me.data.currentItem;
            for (int i = 0; i < count; i++)
            {
                Collider c = RescueHits[i];
                if (c == null || c == _hull || c.GetComponentInParent<Character>() == _me) continue;
                if (held != null && c.GetComponentInParent<Item>() == held) continue;
                return false;
            }
            return true;
        }

        // these colliders pass through every ball for a while
        internal static void SpareAll(Collider[] parts, float seconds)
        {
            // Each collider stops colliding with every current ball's hull, and each ball records
            // when it may collide again.
            for (int i = 0; i < Rolling.Count; i++)
            {
                FinalAscentBallBody b = Rolling[i];
                if (b == null || b._hull == null) continue;
                foreach (Collider c in parts)
                {
                    if (c != null && !c.isTrigger)
                    {
                        Physics.IgnoreCollision(c, b._hull, true);
                        b._spared.Add(new KeyValuePair<Collider, float>(c, Time.time + seconds));
                    }
                }
            }
        }

        // a spared collider collides again once it has expired and no longer overlaps the hull
        private void Unspare()
        {
            // Walks backward because entries are removed by index.
            float now = Time.time;
            for (int i = _spared.Count - 1; i >= 0; i--)
            {
                Collider c = _spared[i].Key;
                if (c == null || _hull == null)
                {
                    _spared.RemoveAt(i);
                }
                else if (now >= _spared[i].Value)
                {
                    if (Physics.ComputePenetration(_hull, _hull.transform.position, _hull.transform.rotation,
                            c, c.transform.position, c.transform.rotation, out _, out _))
                    {
                        // Still overlapping at expiry: check again in 0.5 s rather than collide
                        // from inside the hull.
                        _spared[i] = new KeyValuePair<Collider, float>(c, now + 0.5f);
                    }
                    else
                    {
                        Physics.IgnoreCollision(c, _hull, false);
                        _spared.RemoveAt(i);
                    }
                }
            }
        }

        internal void Jet()
        {
            // Opens the jet window; Roll then adds the lift.
            if (Mine) _jetAt = Time.time;
        }

        internal void Shove(Vector3 change, bool steady)
        {
            // Velocity changes too small to matter are ignored.
            if (!Mine || change.sqrMagnitude < 1e-08f) return;
            _rig.AddForce(change, ForceMode.VelocityChange);
            // A steady shove also records its direction and time; for SteadyGrace seconds Roll
            // then brakes any speed beyond it in that direction.
            if (steady)
            {
                _shoveDir = change.normalized;
                _shovedAt = Time.time;
            }
        }

        internal void Damp(float keep)
        {
            if (!Mine) return;
            // keep is a factor per call: 0.9 removes a tenth of linear and angular speed.
            _rig.linearVelocity *= keep;
            _rig.angularVelocity *= keep;
        }

        internal void Lift(Vector3 up, float want, float pull)
        {
            if (!Mine) return;
            // Vertical speed error × 12, clamped to ±26 m/s². Wanting 2 m/s while still gives 24
            // m/s².
            float rise = Mathf.Clamp((want - _rig.linearVelocity.y) * FollowGain, -26f, 26f);
            Vector3 force = Vector3.up * rise;
            // The extra up force is only added while gravity acts on the body; everything is then
            // scaled by pull.
            if (_rig.useGravity) force += up;
            _rig.AddForce(force * pull, ForceMode.Acceleration);
        }

        internal void Chute(float keepY, float keepFlat, float forward, bool glider)
        {
            // Has no effect while climbing. The scaling applies only while falling.
            if (!Mine || _clinging) return;
            Vector3 v = _rig.linearVelocity;
            if (v.y < 0f) _rig.linearVelocity = new Vector3(v.x * keepFlat, v.y * keepY, v.z * keepFlat);
            if (glider)
            {
                // Uses fixed time so Glides can tell whether the glider was active in this physics
                // step.
                _glideAt = Time.fixedTime;
                _glidePush = forward;
            }
            // Marks the chute window that Carried checks.
            _chuteAt = Time.time;
        }

        /// <summary>
        /// Counts as gliding when Chute was called with a glider within the last 1.5 physics steps.
        /// </summary>
        private bool Glides() => Time.fixedTime - _glideAt <= Time.fixedDeltaTime * 1.5f;

        internal void Knock(float seconds)
        {
            // Zero or less ends the knockdown at once.
            if (seconds <= 0f)
            {
                _downUntil = 0f;
                return;
            }
            // Extends but never shortens, and never more than 5 s ahead; a knocked ball also loses
            // its wall grip.
            _downUntil = Mathf.Max(_downUntil, Time.time + Mathf.Min(seconds, KnockMost));
            _slipping = true;
        }

        internal static void Wade(CharacterMovement movement, float slow, WaterZone zone)
        {
            // Only the local ball wades, and only for its own movement component.
            FinalAscentBallBody own = Local;
            if (own == null || own._me == null || own._me.refs.movement != movement) return;
            if (zone != null && own._rig != null) slow = own.Depth(zone);
            float now = Time.fixedTime;
            // Several reports in the same physics step keep the strongest slowdown.
            own._wade = now == own._wadeAt ? Mathf.Min(own._wade, slow) : slow;
            own._wadeAt = now;
        }

        // the water's slowdown measured at the shell rather than the figure
        private float Depth(WaterZone zone)
        {
            // Deep when the centre is in the zone, shallow when only the bottom is, otherwise no
            // slowdown.
            Vector3 at = _rig.position;
            float slow;
            if (zone.zoneBounds.Contains(at)) slow = zone.movementModifierDeep;
            else if (zone.zoneBounds.Contains(at - Vector3.up * _radius)) slow = zone.movementModifierShallow;
            else return 1f;
            // Off the ground the jumping modifier may slow it further.
            if (Time.time - _groundAt > ContactGrace) return Mathf.Min(slow, zone.movementModifierJumping);
            return slow;
        }

        private float Wading()
        {
            // A report older than 1.5 steps, or no slowdown, gives 1; inside a flood there is also
            // no slowdown.
            if (Time.fixedTime - _wadeAt > Time.fixedDeltaTime * 1.5f || _wade >= 1f) return 1f;
            return FinalAscentFlood.Covers(_rig.position) ? 1f : _wade;
        }

        // something other than a fall is carrying the ball through the air
        private bool Carried(float now)
            => now - _me.data.lastBouncedTime < BounceGrace || now - _chuteAt < 0.1f || _floating || now - _jetAt < JetGrace;

        // balloons lift the ball the way they lift the figure
        private void Float(bool air)
        {
            // Counters the share of gravity the balloons remove. In the air it also damps vertical
            // speed, like the figure's slow float.
            float lift = 1f - _me.refs.movement.balloonFloatMultiplier;
            // No float without balloons, or while antigravity pulls.
            if (lift < 0.001f || FinalAscentAntigrav.Pull() > 0.01f) return;
            _floating = true;
            _rig.AddForce(-Physics.gravity * lift, ForceMode.Acceleration);
            if (air)
                _rig.AddForce(Vector3.up * (-_rig.linearVelocity.y * ScoutDrag * Mathf.Min(lift, 1f)), ForceMode.Acceleration);
        }

        // the local ball's locomotion
        private void Roll(float dt)
        {
            // Turns the contact sums from the previous step into normals and times, then clears
            // them for Touch to refill.
            float now = Time.time;
            if (_groundHit)
            {
                _groundNormal = _groundSum.normalized;
                _groundAt = now;
            }
            if (_wallHit)
            {
                _wallNormal = _wallSum.normalized;
                _wallAt = now;
                _wallMod = _wallModNext;
            }
            _groundSum = Vector3.zero;
            _wallSum = Vector3.zero;
            _groundHit = false;
            _wallHit = false;
            _wallModNext = null;
            _wantVel = Vector3.zero;
            _floating = false;
            _clinging = false;

            bool grounded = now - _groundAt <= ContactGrace;
            bool walled = now - _wallAt <= WallGrace;
            // The wall modifier is dropped once the wall grace window has passed.
            if (!walled) _wallMod = null;
            bool hop = Hop;
            Hop = false;

            // A struggling figure hangs motionless and may still regain stamina.
            if (_me.refs.afflictions.isStruggling)
            {
                _rig.useGravity = false;
                _rig.linearVelocity = Vector3.zero;
                _rig.angularVelocity = Vector3.zero;
                _airTime = 0f;
                Recover(dt, true);
                return;
            }

            // a grabbed ball is held in front of whoever holds it
            Character holder = GrabberOf(_me);
            if (holder != _holdBy)
            {
                _holdBy = holder;
                _holdAt = holder != null ? holder.Center : Vector3.zero;
            }
            if (holder != null)
            {
                Vector3 target = _holdAt + holder.data.lookDirection_Flat * HoldAhead + Vector3.up * HoldLift;
                _rig.useGravity = false;
                _rig.linearVelocity = Vector3.ClampMagnitude((target - _rig.position) * HoldGain, HoldMost);
                _airTime = 0f;
                return;
            }

            // Holding jump outside a jet for 2 s while moving less than 0.5 m triggers a rescue;
            // the timer then starts over.
            if (JumpHeld && now - _jetAt >= JetGrace)
            {
                if (_rescueFor <= 0f) _rescueFrom = _rig.position;
                _rescueFor += dt;
                if (_rescueFor >= RescueHold)
                {
                    _rescueFor = 0f;
                    if ((_rig.position - _rescueFrom).sqrMagnitude < RescueStill * RescueStill) Rescue();
                }
            }
            else _rescueFor = 0f;

            // Slipping clears once the ball has been off walls for Regrip seconds.
            if (_slipping && !walled && now - _wallAt > Regrip) _slipping = false;
            // Hopping while on a wall lets go of it.
            if (hop && walled) _slipping = true;

            bool down = now < _downUntil;
            Vector3 steer = Vector3.zero;
            if (!_wild && !down)
                steer = Vector3.ClampMagnitude(_me.data.lookDirection_Flat * Steer.y + _me.data.lookDirection_Right * Steer.x, 1f);
            bool sprint = Sprint && steer.sqrMagnitude > 0.01f && _me.data.currentStamina > 0.005f;
            // Example: movement modifier 1 in water slowing by 0.5 gives pace 0.5; the result
            // always stays within 0.2..2.
            float pace = Mathf.Clamp(_me.refs.movement.movementModifier * Wading(), LeastPace, MostPace);
            float stone = _me.data.shouldPetrify ? _me.data.passOutValue : 0f;
            float free = 1f - stone;

            // Climbing needs a wall, steerable control, grip and stamina. On the ground the ball
            // must also push into the wall.
            bool canClimb = walled && !_wild && !down && !_slipping && !Empty();
            bool climbed = false;
            if (canClimb && (!grounded || Vector3.Dot(steer, _wallNormal) < -Into))
            {
                climbed = true;
                _clinging = true;
                _me.data.sinceGrounded = 0f;
                float climbPace = pace;
                float drainShare = 1f;
                if (_wallMod != null)
                {
                    if (_wallMod.onlySlideDown) _slipping = true;
                    _wallMod.OnClimb(_me);
                    climbPace *= _wallMod.speedMultiplier;
                    drainShare = _wallMod.staminaUsageMultiplier;
                }
                _rig.useGravity = false;
                // Gravity is off on the wall; a constant press into the wall keeps contact
                // instead.
                _rig.AddForce(-_wallNormal * Stick, ForceMode.Acceleration);
                Vector3 along = Slide(steer, _wallNormal);
                if (along.sqrMagnitude > 0.0025f)
                {
                    // Input strength is reduced by petrification. The minimum climb speed only
                    // scales down with pace, never up.
                    Drive(along, Mathf.Clamp01(along.magnitude) * free, (sprint ? WallSprintSpeed : WallSpeed) * climbPace, _wallNormal, LeastWallClimb * Mathf.Min(climbPace, 1f));
                    if (_rig.linearVelocity.sqrMagnitude > 0.04f)
                        Drain((sprint ? WallSprintDrain : WallDrain) * drainShare * dt);
                }
                else
                {
                    // Without input the ball loses a fifth of its speed each step, so it comes to
                    // rest on the wall.
                    _rig.linearVelocity *= 0.8f;
                    _rig.angularVelocity *= 0.8f;
                }
                // Running out of stamina mid-climb starts a slip.
                if (Empty()) _slipping = true;
            }
            else if (grounded)
            {
                _slipping = false;
                _rig.useGravity = true;
                // Steering is flattened onto the ground's slope before driving.
                Drive(Vector3.ProjectOnPlane(steer, _groundNormal), steer.magnitude * free, (sprint ? SprintSpeed : Speed) * pace, _groundNormal, LeastClimb * Mathf.Min(pace, 1f));
                if (stone > 0f)
                {
                    // Example: full petrification at dt 0.02 keeps 1 − 3 × 0.02 = 0.94 of the
                    // speed each step.
                    float keep = Mathf.Clamp01(1f - stone * StoneDrag * dt);
                    _rig.linearVelocity *= keep;
                    _rig.angularVelocity *= keep;
                }
                // without input the ball holds still on slopes
                if (steer.sqrMagnitude < 0.01f && !_wild && !down)
                {
                    // Cancels gravity's pull along the slope and drags out the remaining slide.
                    _rig.AddForce(-Vector3.ProjectOnPlane(Physics.gravity, _groundNormal), ForceMode.Acceleration);
                    Vector3 slide = Vector3.ProjectOnPlane(_rig.linearVelocity, _groundNormal);
                    // Right after a steady shove, the drag ignores motion along the shove.
                    if (now - _shovedAt < SteadyGrace) slide = Vector3.ProjectOnPlane(slide, _shoveDir);
                    _rig.AddForce(-slide * ScoutDrag, ForceMode.Acceleration);
                    _rig.angularVelocity *= Mathf.Clamp01(1f - ScoutDrag * dt);
                }
                Float(false);
                // Sprinting drains stamina; otherwise the ball regains it.
                if (sprint) Drain(_me.refs.movement.sprintStaminaUsage * SprintShare * dt);
                else Recover(dt);
            }
            else
            {
                _rig.useGravity = true;
                if (Glides())
                {
                    Vector3 v = _rig.linearVelocity;
                    // While gliding, the flat velocity eases toward the steered speed plus the
                    // glider's push, at 9 × dt of the gap per step.
                    Vector3 want = steer * Speed * pace * free + _me.data.lookDirection_Flat * (_glidePush / 9f);
                    Vector3 flat = Vector3.Lerp(new Vector3(v.x, 0f, v.z), want, Mathf.Clamp01(9f * dt));
                    _rig.linearVelocity = new Vector3(flat.x, v.y, flat.z);
                }
                else if (steer.sqrMagnitude > 0.01f)
                {
                    // Without a glider, steering in the air is a light force.
                    _rig.AddForce(steer * Accel * AirControl * free, ForceMode.Acceleration);
                }
                Float(true);
            }

            if (now - _jetAt < JetGrace && _rig.linearVelocity.y < JetTop)
            {
                // With gravity off, the lift is reduced by gravity's size, so the net rise matches
                // a jet with gravity on.
                float lift = _rig.useGravity ? JetLift : JetLift + Physics.gravity.y;
                _rig.AddForce(Vector3.up * lift, ForceMode.Acceleration);
            }
            if (now - _shovedAt < SteadyGrace)
            {
                // During the shove window, speed along the shove beyond what Drive asked for is
                // braked.
                float over = Vector3.Dot(_rig.linearVelocity, _shoveDir) - Mathf.Max(0f, Vector3.Dot(_wantVel, _shoveDir));
                if (over > 0f) _rig.AddForce(-_shoveDir * (over * ScoutDrag), ForceMode.Acceleration);
            }

            bool contact = grounded || climbed;
            _rolling = contact;
            Vector3 pos = _rig.position;
            float step = (pos - _rolledFrom).magnitude;
            // Steps of 2 m or more count as jumps in position and are left out of the distance
            // statistic, which only counts during the Balls stage.
            if (contact && step < 2f && FinalAscentBallMode.Current == FinalAscentBallMode.Stage.Balls)
                FinalAscentWeatherApi.Deed("cactusrain", 238, step * CharacterStats.unitsToMeters);
            _rolledFrom = pos;

            if (!contact)
            {
                if (_airTime <= 0f) _peakY = pos.y;
                _airTime += dt;
                // Bounces, chutes, floats and jets count as carried, and while carried the peak
                // follows the current height, so those heights are not counted as falling.
                _peakY = Carried(now) ? pos.y : Mathf.Max(_peakY, pos.y);
            }
            else if (_airTime > 0f)
            {
                // The landing is judged only on ground, not on arrival at a wall.
                if (grounded) Land(_peakY - pos.y);
                _airTime = 0f;
            }

            if (_wild)
            {
                // Calm time only grows while grounded and slow, and resets otherwise.
                _calm = grounded && _rig.linearVelocity.magnitude < CalmSpeed ? _calm + dt : 0f;
                if (_calm >= CalmSeconds)
                {
                    _wild = false;
                    Plugin.Log.LogInfo("[FinalAscent] Cactus mode: came to a stop - steering back.");
                }
            }

            // During the avalanche freeze, spin decays each step.
            if (FinalAscentAvalanche.Frozen) _rig.angularVelocity *= 0.8f;
        }

        // steering along a surface; under a roof, pushing into it climbs up and across instead
        private static Vector3 Slide(Vector3 dir, Vector3 normal)
        {
            // Roof weight is 0 for normals with y above -0.8 and 1 below -0.95, with a blend
            // between.
            Vector3 flat = Vector3.ProjectOnPlane(dir, normal);
            float roof = Mathf.InverseLerp(RoofFrom, RoofFull, normal.y);
            Vector3 out_ = new Vector3(normal.x, 0f, normal.z);
            // A fully overhead surface, or one whose normal is nearly vertical, uses plain
            // projected steering.
            if (roof >= 1f || out_.sqrMagnitude < 0.0025f) return flat;
            out_.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, out_);
            // Pushing into a wall becomes moving up it and sideways input becomes moving across.
            // Example: wall normal (1,0,0), steer (-1,0,0) gives straight up.
            return Vector3.Lerp(Vector3.ProjectOnPlane(Vector3.up, normal).normalized * -Vector3.Dot(dir, out_) + side * Vector3.Dot(dir, side), flat, roof);
        }

        private void Drive(Vector3 along, float amount, float speed, Vector3 surface, float least)
        {
            // Almost no direction or under 5% input does nothing.
            if (along.sqrMagnitude < 0.0001f || amount < 0.05f) return;
            Vector3 way = along.normalized;
            _wantVel = way * speed * amount;
            // Compares against velocity along the surface only, so falling or pressing into it
            // does not count.
            Vector3 gap = _wantVel - Vector3.ProjectOnPlane(_rig.linearVelocity, surface);
            float back = Vector3.Dot(gap, way);
            // A ball already faster than wanted in the steering direction is not braked by Drive.
            if (back < 0f) gap -= way * back;
            // The shortfall × 6 as acceleration, at most 20 m/s². Example: wanting 3.8 m/s from
            // rest asks for 22.8, which is cut to 20.
            _rig.AddForce(Vector3.ClampMagnitude(gap * Grip, Accel), ForceMode.Acceleration);
            float floor = least * amount;
            float ahead = Vector3.Dot(_rig.linearVelocity, way);
            // Below the minimum speed along the steering direction, a direct velocity change lifts
            // it to that minimum.
            if (ahead < floor) _rig.AddForce(way * (floor - ahead), ForceMode.VelocityChange);
        }

        // fall injury, and a long fall leaves the ball rolling out of control
        private void Land(float drop)
        {
            // No judgement right after a bounce or while a flood covers the ball.
            if (Time.time - _me.data.lastBouncedTime < BounceGrace || FinalAscentFlood.Covers(_rig.position)) return;
            float metres = drop * CharacterStats.unitsToMeters;
            // Example: a 37.5 m drop gives 0.5^1.5 ≈ 0.354 before the cap and multipliers; a drop
            // of 15 m or less gives 0.
            float hurt = Mathf.Pow(Mathf.InverseLerp(HurtFrom, HurtFull, metres), 1.5f);
            // Results below 0.025 cause no injury and do not make the ball wild by themselves.
            bool hurts = hurt >= 0.025f;
            if (hurts)
            {
                hurt = Capped(hurt);
                hurt *= Ascents.fallDamageMultiplier;
                hurt /= Ascents.etcDamageMultiplier;
                hurt *= FallShare;
            }
            // The injury is applied with the soft-landing counter raised and attributed to the
            // named source; the counter is restored in finally.
            if (hurts && hurt > 0f)
            {
                FinalAscentAntigravSoftLanding.Landing++;
                try
                {
                    using (FinalAscentWeatherApi.From("cactusrain"))
                        _me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, hurt, false, true, true, false, false);
                }
                finally { FinalAscentAntigravSoftLanding.Landing--; }
                Plugin.Log.LogInfo($"{Tag} Cactus mode: fell {metres:0} m - {hurt * 100f:0} injury.");
            }
            // Falls over 20 m, or any injuring fall, start a wild roll unless one is already
            // running.
            if ((metres > WildDrop || hurts) && !_wild)
            {
                _wild = true;
                _calm = 0f;
                Plugin.Log.LogInfo($"{Tag} Cactus mode: fell {metres:0} m - rolls uncontrolled.");
            }
        }

        // the game's own fall-damage cap, used up by this landing
        private float Capped(float hurt)
        {
            // While the game's cap window is open, injury is capped to its amount and the window
            // is closed at once, so the cap only helps one landing.
            CharacterMovement movement = _me.refs.movement;
            if (CapAmount == null || CapEnd == null || movement == null || Time.time >= CapEnd(movement)) return hurt;
            hurt = Mathf.Min(hurt, CapAmount(movement));
            CapEnd(movement) = Time.time;
            return hurt;
        }

        public FinalAscentBallBody() { }
    }
}
