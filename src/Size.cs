using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Drives the run's size mode: resets it between scenes, lets a timed mode
/// run out, imposes a permanent one, attaches a size body to every character
/// and puts the held item away while the local size changes.
/// </summary>
internal sealed class FinalAscentSizeDriver : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    private static FinalAscentSizeDriver _instance;
    private float _nextLook;
    private float _wasSize = 1f;
    private FinalAscentSize.Mode _wasMode;
    private int _refill = -1;
    private float _refillAt;

    internal static void Install()
    {
        // Install runs only once. The driver lives on a host that survives scene loads.
        if (_instance != null) return;
        GameObject host = new("FA_SizeMode");
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<FinalAscentSizeDriver>();
        FinalAscentSize.Scene = SceneManager.GetActiveScene().name;
        SceneManager.activeSceneChanged += Changed;
        FinalAscentSizeHeavy.Install();
    }

    private void FixedUpdate()
    {
        FinalAscentSizeHeavy.Tick();
        FinalAscentSizeFlutter.Tick();
    }

    private static void Changed(Scene from, Scene to)
    {
        // This is read before the scene changes, so only a mode that was on gets cleared.
        bool wasOn = FinalAscentSize.Wanted != FinalAscentSize.Mode.None;
        FinalAscentSize.Scene = to.name;
        FinalAscentBallMode.Ended = false;
        FinalAscentBallMode.Unsettle();
        FinalAscentBallMode.Unflag();
        FinalAscentSizeMark.Seen = false;
        FinalAscentSizeHeavy.ForgetScene();
        FinalAscentMiniGaitScope.Forget();
        FinalAscentMiniGhost.ForgetScene();
        // A new scene starts without the change; only the master, or a
        // player outside a room, clears it.
        if (wasOn && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
        {
            FinalAscentSize.Set(FinalAscentSize.Mode.None, 0f);
        }
    }

    private void Update()
    {
        FinalAscentSizePoof.Tick();
        if (Time.unscaledTime >= _nextLook)
        {
            // The mode checks run twice a second on unscaled time, so a paused game does not stop
            // them.
            _nextLook = Time.unscaledTime + 0.5f;
            FinalAscentSize.VoiceAsIs = FinalAscentSize.Special != FinalAscentSize.Mode.None;
            Expire();
            Impose();
            Attach();
            // The wanted mode going away with no special mode behind it starts
            // the way back to full size.
            FinalAscentSize.Mode nowMode = FinalAscentSize.Wanted;
            // The restore starts only on a change from some mode to none, and only when no
            // permanent mode is set. If a permanent mode is set, Impose applies it instead.
            if (nowMode != _wasMode && _wasMode != FinalAscentSize.Mode.None
                && nowMode == FinalAscentSize.Mode.None
                && FinalAscentSize.Special == FinalAscentSize.Mode.None)
            {
                FinalAscentSizeRestore.Begin();
            }
            _wasMode = nowMode;
        }
        // Driven every frame, since the sizes are taken per frame too.
        FinalAscentSizeRestore.Tick();
        // The held item is only put away when the wanted size turns.
        Character me = Character.localCharacter;
        float now = FinalAscentSize.Wants(me);
        // _wasSize starts at 1, so the first frame at full size does nothing.
        if (!Mathf.Approximately(now, _wasSize))
        {
            bool grows = now > _wasSize;
            _wasSize = now;
            Plugin.Log.LogInfo($"{Tag} Size {(grows ? "grows" : "shrinks")} to {now:0.##}.");
            Swap(me);
            // An open wheel is closed rather than redrawn.
            FinalAscentMiniRules.CloseWheel();
        }
        FinalAscentMegaHold.Tick();
        Refill(me);
    }

    /// <summary>
    /// Puts an equipped thing away for the change, and remembers which slot it was
    /// in. Asked only when the wanted size turns.
    /// </summary>
    private void Swap(Character me)
    {
        if (me == null || me.refs == null || me.refs.items == null
            || me.data.dead || me.data.currentItem == null
            || !me.refs.items.currentSelectedSlot.IsSome)
        {
            return;
        }
        _refill = me.refs.items.currentSelectedSlot.Value;
        // The item is never drawn back sooner than 1.4 seconds after the change.
        _refillAt = Time.time + 1.4f;
        me.refs.items.EquipSlot(Optionable<byte>.None);
    }

    /// <summary>
    /// Draws the thing back once the body has reached the size asked for and
    /// the hold has lasted a moment. Dying, losing the player or holding
    /// something else drops the refill; climbing, being unconscious or standing
    /// on a sticky item only delays it.
    /// </summary>
    private void Refill(Character me)
    {
        if (_refill < 0 || Time.time < _refillAt)
        {
            return;
        }
        // A refill is dropped when the player has died, when there is no player, or when the
        // player is already holding something.
        if (me == null || me.player == null || me.data.dead
            || me.data.currentItem != null)
        {
            _refill = -1;
            return;
        }
        float now = FinalAscentSize.Wants(me);
        // Each of these only delays the refill; the slot is kept for a later frame.
        if (Mathf.Abs(FinalAscentSizeBody.FactorOf(me) - now) > 0.001f
            // Still easing towards the size asked for.
            || !me.data.fullyConscious
            || me.data.isClimbing
            || me.data.isRopeClimbing || me.data.isVineClimbing
            || me.data.currentStickyItem != null)
        {
            return;
        }
        byte slot = (byte)_refill;
        _refill = -1;
        ItemSlot stored = me.player.GetItemSlot(slot);
        // An empty slot is not equipped. The refill is still used up either way.
        if (stored != null && !stored.IsEmpty())
        {
            me.refs.items.EquipSlot(Optionable<byte>.Some(slot));
        }
    }

    /// <summary>
    /// Puts a time-limited effect away when it has run out - masterside only.
    /// With an end of 0 the effect simply never goes.
    /// </summary>
    private static void Expire()
    {
        if (FinalAscentSize.Wanted == FinalAscentSize.Mode.None
            || PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        double end = FinalAscentSize.End;
        // The end is compared with the current time by the weather cycle's rule. When it runs out,
        // the wanted mode falls back to the permanent one, or to none.
        if (end > 0 && FinalAscentWeatherCycle.Reached(FinalAscentSize.Now, end))
        {
            FinalAscentSize.Set(FinalAscentSize.Special, 0f);
        }
    }

    /// <summary>
    /// Carries a set permanent mode onto the whole group, once a run is under
    /// way, nothing is being built and there are player characters to apply it to.
    /// </summary>
    private static void Impose()
    {
        FinalAscentSize.Mode mode = FinalAscentSize.Special;
        // The permanent mode is applied only by the master, or outside a room, and only when no
        // mode is wanted yet.
        if (mode == FinalAscentSize.Mode.None
            || FinalAscentSize.Wanted != FinalAscentSize.Mode.None
            || PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
            || !FinalAscentPlace.InRun() || FinalAscentBuilder.Building)
        {
            return;
        }
        List<Character> all = PlayerHandler.GetAllPlayerCharacters();
        if (all == null || all.Count == 0)
        {
            return;
        }
        Plugin.Log.LogInfo($"{Tag} Permanent mode {mode} - applies for the whole run.");
        FinalAscentSize.Set(mode, 0f);
    }

    private static void Attach()
    {
        List<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            // Characters that spawn later get their size body on the next check, within half a
            // second.
            if (all[i] != null && all[i].GetComponent<FinalAscentSizeBody>() == null)
            {
                all[i].gameObject.AddComponent<FinalAscentSizeBody>();
            }
        }
    }
}

/// <summary>
/// The size of one character. The body is resized around its feet, the
/// ragdoll joints are rebuilt at each step and their drives scaled with the
/// size, and gravity, standing force and voice pitch follow along.
/// </summary>
[DefaultExecutionOrder(-98)]
internal sealed class FinalAscentSizeBody : MonoBehaviour
{
    /// <summary>
    /// The smallest, and the largest.
    /// </summary>
    internal const float Small = 0.3f;

    internal const float Big = 3f;

    private static int _small;
    private static readonly AccessTools.FieldRef<Bodypart, ConfigurableJoint> JointOf = AccessTools.FieldRefAccess<Bodypart, ConfigurableJoint>("joint");
    private Character _who;
    internal float Factor = 1f;
    private float _goal = 1f;

    /// <summary>
    /// Where the current ease started from.
    /// </summary>
    private float _from = 1f;

    /// <summary>The size last asked for.</summary>
    private float _wanted = 1f;

    /// <summary>
    /// Until when the small body's fall cap is lifted.
    /// </summary>
    internal float HookedUntil;

    internal const float Takes = 1.2f;

    private const float RagdollFall = 0.3f;

    private float _step;
    private Vector3 _scale;
    private float _standSmooth;
    private float _standForce;
    private FinalAscentVoicePitch _pitch;
    private float _peak;
    private bool _stored;
    private ConfigurableJoint[] _joints;
    private Quaternion[] _rest;
    private Vector3[] _restAt;
    private bool _restKnown;
    private JointDrive[] _x;
    private JointDrive[] _yz;
    private JointDrive[] _slerp;
    private Transform[] _bones;
    private Vector3[] _bonePos;
    private Quaternion[] _boneRot;

    internal static bool Born;

    /// <summary>
    /// Whether any body is currently bigger or smaller than full size.
    /// </summary>
    internal static bool Any { get { return _small > 0; } }

    /// <summary>
    /// The size of <paramref name="who"/> against full size; 1 while no body
    /// is resized or it has no size body.
    /// </summary>
    internal static float FactorOf(Character who)
    {
        // While no body at all is resized, this skips the component lookup.
        if (_small == 0 || who == null) return 1f;
        FinalAscentSizeBody body = who.GetComponent<FinalAscentSizeBody>();
        return body != null ? body.Factor : 1f;
    }

    /// <summary>
    /// How small <paramref name="who"/> is, from nothing up to fully.
    /// </summary>
    internal static float Shrunk(Character who)
    {
        // At 0.3 this gives 1, and at 0.65 it gives 0.5. Any size at 1 or above gives 0.
        return Mathf.Clamp01((1f - FactorOf(who)) / (1f - Small));
    }

    /// <summary>
    /// How big <paramref name="who"/> is, from nothing up to fully.
    /// </summary>
    internal static float Grown(Character who)
    {
        // At 3 this gives 1, and at 2 it gives 0.5.
        return Mathf.Clamp01((FactorOf(who) - 1f) / (Big - 1f));
    }

    /// <summary>
    /// Whether <paramref name="who"/> is hooked at the moment.
    /// </summary>
    internal static bool Hooked(Character who)
    {
        if (_small == 0 || who == null) return false;
        FinalAscentSizeBody body = who.GetComponent<FinalAscentSizeBody>();
        return body != null && body.HookedUntil > Time.time;
    }

    /// <summary>
    /// Hooks a small <paramref name="who"/> for a moment, lifting its fall cap.
    /// </summary>
    internal static void Hook(Character who)
    {
        FinalAscentSizeBody body = who != null ? who.GetComponent<FinalAscentSizeBody>() : null;
        if (body != null && body.Factor < 1f)
        {
            // The hook lasts 0.3 seconds, and only a body below full size can be hooked.
            body.HookedUntil = Time.time + RagdollFall;
        }
    }

    private void Awake()
    {
        _who = GetComponent<Character>();
        _joints = GetComponentsInChildren<ConfigurableJoint>(true);
        // Outward from the root, so a parent is always handled before its children.
        System.Array.Sort(_joints, (a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
        _rest = new Quaternion[_joints.Length];
        _restAt = new Vector3[_joints.Length];
        for (int i = 0; i < _joints.Length; i++)
        {
            Rigidbody connected = _joints[i].connectedBody;
            // This is the rest rotation and offset relative to the connected body, captured before
            // any resize. A joint with no connected body gets identity and zero.
            _rest[i] = connected != null
                ? Quaternion.Inverse(connected.transform.rotation) * _joints[i].transform.rotation
                : Quaternion.identity;
            // Where the part sits from whatever it is attached onto.
            _restAt[i] = connected != null
                ? connected.transform.InverseTransformPoint(_joints[i].transform.position)
                : Vector3.zero;
        }
        _restKnown = Born;
    }

    private static int Depth(Transform t)
    {
        int d = 0;
        for (Transform p = t.parent; p != null; p = p.parent) d++;
        return d;
    }

    private void OnDestroy()
    {
        if (!Mathf.Approximately(Factor, 1f)) _small--;
    }

    // Resizing and holding are both forces, so here rather than on the render
    // tick: one pass per physics step.
    private void FixedUpdate()
    {
        if (_who == null || _who.data == null || _who.refs == null
            || _who.refs.ragdoll == null || _who.refs.ragdoll.partList == null
            || _who.refs.ragdoll.partList.Count == 0)
        {
            return;
        }
        float want = FinalAscentSize.Wants(_who);
        if (!Mathf.Approximately(want, _wanted)
            || (Mathf.Approximately(Factor, _goal) && !Mathf.Approximately(want, _goal)))
        {
            _wanted = want;
            // The goal only leaves full size when the body is already at full size or is asked
            // back to it. A change from small straight to big, or from big to small, first eases
            // to 1 and then to the new size on a later pass.
            _goal = Mathf.Approximately(Factor, 1f) || Mathf.Approximately(want, 1f)
                ? want
                // Coming off the other extreme: back to full size first.
                : 1f;
            // A character that has just arrived jumps to its goal at once, with no ease and no
            // effect.
            if (!Mathf.Approximately(_goal, Factor) && FinalAscentCatchUp.JustArrived)
            {
                _from = _goal;
                _step = 1f;
                Resize(_goal);
            }
            else if (!Mathf.Approximately(_goal, Factor))
            {
                _from = Factor;
                _step = 0f;
                FinalAscentSizePoof.Change(_who, Factor, _goal);
                // Growing lets go of any resized thing being climbed.
                if (_goal > Factor) LetGo();
            }
        }
        if (!Mathf.Approximately(Factor, _goal) && !_who.data.dead && !_who.warping)
        {
            // Shrinking always fits. Growing waits until there is room for it.
            if (_goal < Factor || Room())
            {
                // Takes is the length of a whole ease in seconds. At a 0.02 s physics step, each
                // pass advances the step by about 0.0167, so an ease takes 60 steps.
                _step = Mathf.MoveTowards(_step, 1f, Time.fixedDeltaTime / Takes);
                // SmoothStep eases in and out between the start and the goal. The start is held in
                // _from, so a goal that changes partway begins a fresh ease from the current size.
                Resize(Mathf.Lerp(_from, _goal, Mathf.SmoothStep(0f, 1f, _step)));
            }
        }
        if (Factor != 1f) Hold();
        Squeak();
    }

    /// <summary>
    /// Whether a shrunk body has the headroom to grow back to full height above
    /// its feet. A full-size or larger body, or one climbing, always has room.
    /// </summary>
    private bool Room()
    {
        if (Factor >= 1f || _who.data.isClimbing) return true;
        Vector3 feet = Feet();
        // Measures head height above the feet, divides it by the factor to get the full-size
        // height, and adds 0.2 of margin. With the head 0.5 above the feet at 0.3, that comes to
        // 1.87. Both values are floored at 0.05 so the sum never divides by zero.
        float tall = Mathf.Max(_who.refs.ragdoll.partDict[BodypartType.Head].Rig.position.y
                               - feet.y, 0.05f) / Mathf.Max(Factor, 0.05f) + 0.2f;
        Vector3 from = feet + Vector3.up * 0.6f;
        // The capsule starts 0.6 above the feet, so the ground underfoot is never counted as an
        // obstruction. Its top is kept at least at that height.
        Vector3 to = feet + Vector3.up * Mathf.Max(tall - 0.25f, 0.6f);
        return !Physics.CheckCapsule(from, to, 0.25f, HelperFunctions.terrainMapMask,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Gets off whatever resized rope, vine or handle is being climbed. Local only.
    /// </summary>
    private void LetGo()
    {
        // Only the local character lets go; remote players handle their own.
        if (!_who.IsLocal) return;
        CharacterData data = _who.data;
        if (data.isRopeClimbing && data.heldRope != null
            && data.heldRope.GetComponentInParent<FinalAscentSizeThing>() != null)
        {
            _who.refs.ropeHandling.Stop();
        }
        if (data.isVineClimbing && data.heldVine != null
            && data.heldVine.GetComponentInParent<FinalAscentSizeThing>() != null)
        {
            _who.refs.vineClimbing.Stop();
        }
        if (data.currentClimbHandle != null
            && data.currentClimbHandle.GetComponentInParent<FinalAscentSizeThing>() != null)
        {
            _who.refs.climbing.CancelHandle(false);
        }
    }

    /// <summary>
    /// Sets the voice pitch of other players' characters from how small or big
    /// they are; while the voice is kept as it is, the pitch is asked back to normal.
    /// </summary>
    private void Squeak()
    {
        bool asIs = FinalAscentSize.VoiceAsIs;
        // Lazily rather than at the first moment size differs from full: the
        // body starts full, so asking then found no component at all.
        if (_pitch == null)
        {
            // Nothing is added to the local character, and nothing while the size is full or the
            // voice is kept as it is.
            if (Factor == 1f || asIs || _who.IsLocal || _who.refs.voice == null)
            {
                return;
            }
            _pitch = _who.refs.voice.gameObject.GetComponent<FinalAscentVoicePitch>();
            if (_pitch == null) _pitch = _who.refs.voice.gameObject.AddComponent<FinalAscentVoicePitch>();
        }
        // The pitch value runs from positive at the smallest to negative at the biggest, and is 0
        // at full size.
        _pitch.Want = asIs ? 0f : Shrunk(_who) - Grown(_who);
    }

    private void Resize(float to)
    {
        float was = Factor;
        if (Mathf.Approximately(was, to)) return;
        // The full-size scale, the stand forces and the drives are stored once, before the first
        // change away from full size. Restore clears them so they are taken fresh next time.
        if (!_stored) Remember();
        // The _small count goes up once, when the body leaves full size, and down once, when it
        // returns. OnDestroy also takes it down for a body destroyed while resized.
        if (Mathf.Approximately(was, 1f) && !Mathf.Approximately(to, 1f))
        {
            _small++;
            FinalAscentSizeHeavy.Watch(_who, true);
            _peak = _who.Center.y;
        }
        Transform t = _who.transform;
        // From where the feet stand, so the body never ends up buried in the
        // ground it stands on - nor hovering over it.
        Vector3 feet = Feet();
        // Scales the feet-to-origin offset by the size ratio so the feet stay put. Going from 1 to
        // 0.5, an origin 1.8 above the feet ends up 0.9 above them.
        t.position = feet + (t.position - feet) * (to / was);
        t.localScale = _scale * to;
        // The new scale has to reach the physics scene before the centres of mass and the inertia
        // tensors below are measured again, or they come from the old size.
        Physics.SyncTransforms();
        // Re-measured once the scale is in place.
        List<Bodypart> parts = _who.refs.ragdoll.partList;
        for (int i = 0; i < parts.Count; i++)
        {
            Rigidbody rig = parts[i] != null ? parts[i].Rig : null;
            if (rig == null) continue;
            rig.ResetCenterOfMass();
            rig.ResetInertiaTensor();
        }
        Rejoint();
        float sq = to * to;
        for (int i = 0; i < _joints.Length; i++)
        {
            ConfigurableJoint j = _joints[i];
            if (j == null) continue;
            // Scaled from the drives as first stored, by the size squared.
            j.angularXDrive = Soften(_x[i], sq);
            j.angularYZDrive = Soften(_yz[i], sq);
            j.slerpDrive = Soften(_slerp[i], sq);
        }
        _who.refs.movement.standSmooth = _standSmooth * to;
        _who.refs.movement.standForce = _standForce * to;
        bool returned = Mathf.Approximately(to, 1f) && !Mathf.Approximately(was, 1f);
        Factor = to;
        if (returned)
        {
            Restore();
            _small--;
            FinalAscentSizeHeavy.Watch(_who, false);
        }
    }

    /// <summary>
    /// Rebuilds every joint. With the rest pose known, the parts are first put at
    /// their rest places against what they are attached to, the joints renewed
    /// there, and the parts then put back where they were.
    /// </summary>
    private void Rejoint()
    {
        if (_bones == null)
        {
            List<Transform> all = new();
            foreach (Bodypart part in _who.refs.ragdoll.partList)
            {
                if (part != null) all.Add(part.transform);
            }
            all.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            _bones = all.ToArray();
            _bonePos = new Vector3[_bones.Length];
            _boneRot = new Quaternion[_bones.Length];
        }
        // The body as it stands, put back at the end.
        for (int i = 0; i < _bones.Length; i++)
        {
            if (_bones[i] != null)
            {
                _bonePos[i] = _bones[i].position;
                _boneRot[i] = _bones[i].rotation;
            }
        }
        // The rest pose is captured only when Born was set at Awake. Without it, the joints are
        // renewed in whatever pose the body is in at that moment.
        if (_restKnown)
        {
            for (int i = 0; i < _joints.Length; i++)
            {
                ConfigurableJoint j = _joints[i];
                if (j == null || j.connectedBody == null) continue;
                Transform parent = j.connectedBody.transform;
                // The joints are sorted parent first, so each part is placed against a connected
                // body that has already been posed. The new joints then take the rest pose as
                // their reference.
                j.transform.SetPositionAndRotation(
                    parent.TransformPoint(_restAt[i]),
                    parent.rotation * _rest[i]);
            }
            Physics.SyncTransforms();
        }
        for (int i = 0; i < _joints.Length; i++)
        {
            // Renew destroys the old component, so the array slot must take the returned joint.
            // Otherwise it would hold a destroyed reference.
            if (_joints[i] != null) _joints[i] = Renew(_joints[i]);
        }
        if (_restKnown)
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] != null)
                {
                    // After the joints are rebuilt, the whole body is put back as it stood. The
                    // joints are then pinned back to their rest offset from what they are attached
                    // to.
                    _bones[i].SetPositionAndRotation(_bonePos[i], _boneRot[i]);
                }
            }
            for (int i = 0; i < _joints.Length; i++)
            {
                ConfigurableJoint j = _joints[i];
                if (j == null || j.connectedBody == null) continue;
                j.transform.position = j.connectedBody.transform.TransformPoint(_restAt[i]);
            }
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// A replacement for a joint: created new on the same part, carrying every
    /// setting the old one had, and hooked up in the old one's place, the
    /// part's own reference to its joint included.
    /// </summary>
    private static ConfigurableJoint Renew(ConfigurableJoint old)
    {
        GameObject go = old.gameObject;
        Rigidbody connected = old.connectedBody;
        Vector3 axis = old.axis;
        Vector3 secondary = old.secondaryAxis;
        Vector3 anchor = old.anchor;
        Vector3 connectedAnchor = old.connectedAnchor;
        bool automatic = old.autoConfigureConnectedAnchor;
        ConfigurableJointMotion xm = old.xMotion;
        ConfigurableJointMotion ym = old.yMotion;
        ConfigurableJointMotion zm = old.zMotion;
        ConfigurableJointMotion angularX = old.angularXMotion;
        ConfigurableJointMotion angularY = old.angularYMotion;
        ConfigurableJointMotion angularZ = old.angularZMotion;
        SoftJointLimitSpring linearSpring = old.linearLimitSpring;
        SoftJointLimitSpring xSpring = old.angularXLimitSpring;
        SoftJointLimitSpring yzSpring = old.angularYZLimitSpring;
        SoftJointLimit linearLimit = old.linearLimit;
        SoftJointLimit lowX = old.lowAngularXLimit;
        SoftJointLimit highX = old.highAngularXLimit;
        SoftJointLimit yLimit = old.angularYLimit;
        SoftJointLimit zLimit = old.angularZLimit;
        Vector3 targetPos = old.targetPosition;
        Vector3 targetVel = old.targetVelocity;
        JointDrive xDrive = old.xDrive;
        JointDrive yDrive = old.yDrive;
        JointDrive zDrive = old.zDrive;
        Quaternion targetRot = old.targetRotation;
        Vector3 targetAngular = old.targetAngularVelocity;
        RotationDriveMode rotationMode = old.rotationDriveMode;
        JointDrive angularXDrive = old.angularXDrive;
        JointDrive angularYZDrive = old.angularYZDrive;
        JointDrive slerpDrive = old.slerpDrive;
        JointProjectionMode projectionMode = old.projectionMode;
        float projectionDistance = old.projectionDistance;
        float projectionAngle = old.projectionAngle;
        bool inWorldSpace = old.configuredInWorldSpace;
        bool swap = old.swapBodies;
        float breakForce = old.breakForce;
        float breakTorque = old.breakTorque;
        bool enableCollision = old.enableCollision;
        bool enablePreprocessing = old.enablePreprocessing;
        float massScale = old.massScale;
        float connectedMassScale = old.connectedMassScale;

        // The old joint goes immediately rather than at the end of the frame, so the part never
        // carries two joints on the same body at once.
        Object.DestroyImmediate(old);

        ConfigurableJoint j = go.AddComponent<ConfigurableJoint>();
        j.connectedBody = connected;
        j.configuredInWorldSpace = inWorldSpace;
        j.swapBodies = swap;
        j.axis = axis;
        j.secondaryAxis = secondary;
        // Auto-configure is set before the anchors. A stored connected anchor is written back only
        // when auto-configure is off, because with it on the engine computes the anchor itself.
        j.autoConfigureConnectedAnchor = automatic;
        j.anchor = anchor;
        if (!automatic) j.connectedAnchor = connectedAnchor;
        j.xMotion = xm;
        j.yMotion = ym;
        j.zMotion = zm;
        j.angularXMotion = angularX;
        j.angularYMotion = angularY;
        j.angularZMotion = angularZ;
        j.linearLimitSpring = linearSpring;
        j.angularXLimitSpring = xSpring;
        j.angularYZLimitSpring = yzSpring;
        j.linearLimit = linearLimit;
        j.lowAngularXLimit = lowX;
        j.highAngularXLimit = highX;
        j.angularYLimit = yLimit;
        j.angularZLimit = zLimit;
        j.targetPosition = targetPos;
        j.targetVelocity = targetVel;
        j.xDrive = xDrive;
        j.yDrive = yDrive;
        j.zDrive = zDrive;
        j.rotationDriveMode = rotationMode;
        j.angularXDrive = angularXDrive;
        j.angularYZDrive = angularYZDrive;
        j.slerpDrive = slerpDrive;
        // The target rotation is written after the drive mode and the drives, in the same order
        // the settings were read.
        j.targetRotation = targetRot;
        j.targetAngularVelocity = targetAngular;
        j.projectionMode = projectionMode;
        j.projectionDistance = projectionDistance;
        j.projectionAngle = projectionAngle;
        j.breakForce = breakForce;
        j.breakTorque = breakTorque;
        j.enableCollision = enableCollision;
        j.enablePreprocessing = enablePreprocessing;
        j.massScale = massScale;
        j.connectedMassScale = connectedMassScale;

        Bodypart part = go.GetComponent<Bodypart>();
        // The part keeps its own private joint field. It is pointed at the new joint so the part
        // does not keep a destroyed one.
        if (part != null) JointOf(part) = j;
        return j;
    }

    private void Remember()
    {
        // With the class mod present, full size is taken as a scale of one.
        _scale = FinalAscentClassMod.Present ? Vector3.one : _who.transform.localScale;
        _standSmooth = _who.refs.movement.standSmooth;
        _standForce = _who.refs.movement.standForce;
        _x = new JointDrive[_joints.Length];
        _yz = new JointDrive[_joints.Length];
        _slerp = new JointDrive[_joints.Length];
        for (int i = 0; i < _joints.Length; i++)
        {
            _x[i] = _joints[i].angularXDrive;
            _yz[i] = _joints[i].angularYZDrive;
            _slerp[i] = _joints[i].slerpDrive;
        }
        _stored = true;
    }

    private void Restore()
    {
        _who.transform.localScale = _scale;
        _who.refs.movement.standSmooth = _standSmooth;
        _who.refs.movement.standForce = _standForce;
        for (int i = 0; i < _joints.Length; i++)
        {
            if (_joints[i] == null) continue;
            _joints[i].angularXDrive = _x[i];
            _joints[i].angularYZDrive = _yz[i];
            _joints[i].slerpDrive = _slerp[i];
        }
        Factor = 1f;
        _stored = false;
    }

    private static JointDrive Soften(JointDrive drive, float by)
    {
        drive.positionSpring *= by;
        drive.positionDamper *= by;
        drive.maximumForce *= by;
        return drive;
    }

    /// <summary>
    /// Where the body's feet are, for the resize to pivot around - the lowest
    /// point of any part, below the hip.
    /// </summary>
    private Vector3 Feet()
    {
        List<Bodypart> parts = _who.refs.ragdoll.partList;
        // The feet are searched from the hip height down, so no part above the hip is ever used.
        // The result keeps the hip's horizontal position.
        Vector3 hip = _who.refs.ragdoll.partDict[BodypartType.Hip].Rig.position;
        float feetY = hip.y;
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i] == null || parts[i].Rig == null) continue;
            feetY = Mathf.Min(feetY, parts[i].Rig.position.y);
        }
        return new Vector3(hip.x, feetY, hip.z);
    }

    // Scaling the body isn't enough on its own to hold it up or slow it down,
    // so this adjusts hip height and gravity in step with the body.
    private void Hold()
    {
        float small = Shrunk(_who);
        float big = Grown(_who);

        // At a factor of 0.5 the target hip height drops by 0.15. Above full size the term is
        // negative, so the target rises.
        _who.data.targetHipHeight -= 0.3f * (1f - Factor);

        // A big body tracks the highest point since it last stood, and stomps
        // with that drop on landing.
        if (big > 0f)
        {
            float centre = _who.Center.y;
            if (_who.data.isGrounded)
            {
                // The landing drop is the peak minus the current centre. The peak is then reset to
                // where the body stands.
                FinalAscentMegaRules.Stomp(_who, _peak - centre);
                _peak = centre;
            }
            else if (centre > _peak) _peak = centre;
        }

        // Bigger than normal means pulled down harder; smaller than normal
        // means pulled down less hard.
        Vector3 down = -Physics.gravity * (0.7f * small * (1f - FinalAscentAntigrav.Pull()))
                     + Physics.gravity * (0.5f * big * (1f - FinalAscentAntigrav.Pull()));

        // Shrunk past halfway, the fall speed is capped, except while hooked.
        float fast = small > 0.5f && HookedUntil <= Time.time
            ? FinalAscentMiniGravity.Cap(_who.refs.movement) : float.MaxValue;

        // Written into the parts' own rigidbodies.
        List<Bodypart> parts = _who.refs.ragdoll.partList;
        for (int i = 0; i < parts.Count; i++)
        {
            Rigidbody rig = parts[i] != null ? parts[i].Rig : null;
            // Kinematic parts are skipped, and only parts that already use gravity get the extra
            // pull.
            if (rig == null || rig.isKinematic) continue;
            if (rig.useGravity) rig.AddForce(down, ForceMode.Acceleration);
            Vector3 v = rig.linearVelocity;
            // Only the falling speed is clamped, so horizontal and upward speed are left alone.
            if (v.y < -fast)
            {
                v.y = -fast;
                rig.linearVelocity = v;
            }
        }
    }
}
