// Stand-in of the game's Character* components (Assembly-CSharp) and its voice's Recorder (Photon Voice), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;
using System.Runtime.CompilerServices;

/// <summary>
/// Each component here fetches the Character on its own GameObject and reads or writes fields on
/// that character's data, which is the only state they share. Each physics step, movement runs the
/// ground ray from the hip, re-seats the root under a resting hip, counts fall time while the body
/// is neither grounded nor climbing, and drags and pulls every ragdoll part. It then turns a long
/// enough fall into Injury when the body lands and moves the root along the world movement input.
/// Climbing shifts the root by each change in climb position and pins the hip at its first offset
/// from the root, while input is sampled from keyboard and mouse only for a local, non-bot
/// character. The syncer copies data fields out and back in, and moves the rigs toward a received
/// hip once the gap passes 0.3 units. Stats record hip height every five seconds and drop the
/// middle of three equal heights in a row.
/// </summary>
public class CharacterMovement : MonoBehaviourPun
{
    public struct PlayerGroundSample
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    private Character character;
    private List<PlayerGroundSample> groundSamples = new List<PlayerGroundSample>();
    private float fallDamageCap = -1f;
    private float fallDamageCapEndTime;
    private float fallDamageTime = 1.5f;
    private float fallTime;
    private Vector3? standing;

    public float drag = 0.9f;
    public float movementModifier = 1f;
    public float movementTurnSpeed = 10f;
    public float airMovementTurnSpeed = 3f;
    public float balloonFloatMultiplier = 1f;
    public float balloonJumpMultiplier = 1f;
    public float gravityCurveSpeed = 1f;
    public float jumpGravity = -10f;
    // guess: a terminal fall speed of 30 units/s under the drag (the mod's example speed; its void fall and splashes take falls
    // well past 6 units/s).
    public float maxGravity = -150f;
    public float jumpImpulse = 500f;
    // guess: the jump's gravity for the first half second off the ground (the mod holds a lifted body there), the full one a second later.
    public AnimationCurve jumpGravityCurve = AnimationCurve.Linear(0.5f, 0f, 1.5f, 1f);
    public float sprintStaminaUsage = 0.05f;
    public float standForce = 100f;
    public float standSmooth = 1f;
    public float waterMovementModifier = 1f;
    public bool rocketActive;
    public float extraDragApplied;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (character == null) character = GetComponent<Character>();
        if (character == null || character.data == null) return;
        EvaluateGroundChecks();
        GetUp();
        // The wall holds a climber as the ground does: off both, the body falls, and its fall lasts as long as it is off them.
        bool held = character.data.isGrounded || character.data.isClimbingAnything;
        character.data.sinceGrounded = held ? 0f : character.data.sinceGrounded + Time.fixedDeltaTime;
        if (!held) fallTime = character.data.sinceGrounded;
        // The movement's own gravity pulls the body's parts off the wall (the engine's does not), and its drag slows them.
        character.refs.ragdoll?.partList.ForEach(part =>
        {
            part.Drag(drag);
            if (!character.data.isClimbingAnything) part.AddForce(GetGravityForce() * balloonFloatMultiplier, ForceMode.Acceleration);
        });
        CheckFallDamage();
        // The fall ends on the ground or the wall, hurt or spared.
        if (held) fallTime = 0f;
        Walk();
    }

    // Once the body rests (on the ground or on anything that holds it), the climber gets up where he fell: his root comes
    // to stand under his body.
    private void GetUp()
    {
        Bodypart hip = character.refs.hip;
        if (hip == null || hip.Rig == null) return;
        standing ??= hip.transform.localPosition;
        if (character.data.isClimbing || hip.Rig.linearVelocity.sqrMagnitude > 0.01f) return;
        Vector3 drift = hip.transform.localPosition - standing.Value;
        if (drift.sqrMagnitude < 1e-6f) return;
        character.transform.position += hip.transform.parent.TransformVector(drift);
        hip.transform.localPosition = standing.Value;
    }

    // The body has no legs here: off the wall, its root walks from the character's world movement input, carrying the body.
    private void Walk()
    {
        if (!character.data.isClimbing) character.transform.position += character.data.worldMovementInput * 4f * Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EvaluateGroundChecks()
    {
        // The ground under the character: a short ray down from the hip, past the feet, against the scene's solids.
        if (character != null && character.data != null)
        {
            character.data.isGrounded = Physics.Raycast(character.HipPos(), Vector3.down, out RaycastHit ground, character.data.targetHipHeight + 0.3f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore);
            if (character.data.isGrounded)
            {
                character.data.groundPos = ground.point;
                character.data.groundNormal = ground.normal;
                character.data.lastGroundedHeight = character.Center.y;
            }
        }
        float lowest = float.PositiveInfinity;
        foreach (PlayerGroundSample sample in groundSamples)
        {
            float height = sample.point.y;
            if (height < lowest) lowest = height;
        }
        if (character != null && character.data != null && !float.IsPositiveInfinity(lowest))
        {
            character.data.groundPos = new Vector3(character.data.groundPos.x, lowest, character.data.groundPos.z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckFallDamage()
    {
        if (character == null || character.data == null || !character.data.isGrounded || FallTime() < fallDamageTime) return;
        float damage = Mathf.Min(Mathf.Max(FallFactor(3f, 1.5f), 0.05f), MaxVelDmg()) * Ascents.fallDamageMultiplier;
        if (fallDamageCap >= 0f && Time.time < fallDamageCapEndTime) damage = Mathf.Min(damage, fallDamageCap);
        if (damage > 0f && character.refs.afflictions != null) character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, damage);
    }

    public float FallTime()
    {
        return fallTime;
    }

    private float FallFactor(float max, float min)
    {
        return Mathf.Clamp01((fallTime - fallDamageTime) / Mathf.Max(0.01f, max - min));
    }

    private float MaxVelDmg()
    {
        return 1f;
    }

    public void CapFallDamage(float cap, float seconds)
    {
        fallDamageCap = cap;
        fallDamageCapEndTime = Time.time + seconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckForPalJump()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetGravityForce()
    {
        return Vector3.up * Mathf.Lerp(jumpGravity, maxGravity, jumpGravityCurve.Evaluate(character.data.sinceGrounded * gravityCurveSpeed));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementForce()
    {
        return 10f * movementModifier * waterMovementModifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDrag(float extraDrag, bool ignoreRagdoll = false)
    {
        extraDragApplied = extraDrag;
        if (character != null && character.refs.ragdoll != null)
        {
            foreach (Bodypart part in character.refs.ragdoll.partList) if (part != null) part.Drag(extraDrag, ignoreRagdoll);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGlider(float extraDrag, float extraXZDrag, float soarForwardForce)
    {
        extraDragApplied = extraDrag + extraXZDrag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyParasolDrag(float extraDrag, float extraXZDrag)
    {
        extraDragApplied = extraDrag + extraXZDrag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWaterMovementModifier(float movement, float jump, bool inWater)
    {
        waterMovementModifier = movement;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Stand()
    {
    }

    // The stand-in's jetpack always has fuel: asked to fire, it fires.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryJetpack()
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void JetpackRPC(float fuel)
    {
        rocketActive = fuel > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void JumpRpc(bool isPalJump)
    {
        if (character != null && character.data != null)
        {
            character.data.isJumping = true;
            character.data.sinceJump = 0f;
        }
    }
}

public class CharacterClimbing : MonoBehaviourPun
{
    private Character character;
    private PhotonView view;
    private bool sprintHasBeenPressedSinceClimb;
    private Vector3? hipUnderRoot;
    public float climbSpeedMod = 1f;
    public float climbingStamMinimumMultiplier = 1f;
    public Vector3 playerSlide;

    private void Awake()
    {
        character = GetComponent<Character>();
        view = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null) character = GetComponent<Character>();
        if (character == null || character.data == null) return;
        // A climber who passes out or dies lets go of the wall.
        if (character.data.isClimbing && (character.data.passedOut || character.data.dead)) StopClimbing();
        if (character.data.isClimbing) Climbing();
        else hipUnderRoot = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Climbing()
    {
        // The climb carries the body as its climb position moves; on the wall the hip keeps its place under the root
        // (it does not fall), from the climb's first frame.
        Vector3 was = character.data.climbPos;
        character.data.climbPos = GetRequestedPostition();
        character.transform.position += character.data.climbPos - was;
        if (character.refs.hip == null) return;
        hipUnderRoot ??= character.refs.hip.transform.position - character.transform.position;
        character.refs.hip.transform.position = character.transform.position + hipUnderRoot.Value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRequestedPostition()
    {
        Vector3 input = character != null && character.input != null ? (Vector3)character.input.movementInput : Vector3.zero;
        Vector3 slide = playerSlide * -0.5f;
        return character.data.climbPos + (input * climbSpeedMod + slide) * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanClimb()
    {
        return character != null && character.data != null && !character.data.dead && character.data.currentStamina > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryToStartWallClimb(bool forceAttempt = false, Vector3 overide = default, bool botGrab = false, float raycastDistance = 1.5f)
    {
        RaycastHit hit = SampleWall();
        if (hit.collider != null && CanClimb()) StartClimbRpc(hit.point, hit.normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private RaycastHit SampleWall()
    {
        Physics.Raycast(RaycastPos(), character != null ? character.data.lookDirection : transform.forward, out RaycastHit hit, 1.5f);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 RaycastPos()
    {
        return character != null ? character.Center : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetVisualClimberPos(Vector3 sampleNormal)
    {
        return character.data.climbPos + sampleNormal * 0.4f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void StartClimbRpc(Vector3 climbPos, Vector3 climbNormal)
    {
        character.data.isClimbing = true;
        character.data.climbPos = climbPos;
        character.data.climbNormal = climbNormal;
        character.data.sinceStartClimb = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_ClimbJump()
    {
        character.data.sinceClimbJump = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckFallDamage()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleClimbHandle()
    {
        if (character == null || character.data.currentClimbHandle == null) return;
        character.data.climbPos = character.data.currentClimbHandle.transform.position + new Vector3(-0.7f, -0.3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 HandlePos()
    {
        if (character == null || character.data.currentClimbHandle == null) return transform.position;
        return character.data.currentClimbHandle.transform.position + Vector3.down * 1.5f;
    }

    public void CancelHandle(bool sendRPC)
    {
        if (character != null) character.data.currentClimbHandle = null;
    }

    public void StopClimbing()
    {
        if (character != null) character.data.isClimbing = false;
    }

    // Every machine lets go of the wall; a positive setFall makes the character fall for that long.
    [PunRPC]
    public void StopClimbingRpc(float setFall)
    {
        StopClimbing();
        if (setFall > 0f && character != null) character.RPCA_Fall(setFall, 0f);
    }

    public void StopAnyClimbing()
    {
        if (character == null) return;
        character.data.isClimbing = false;
        character.data.isRopeClimbing = false;
        character.data.isVineClimbing = false;
        character.data.currentClimbHandle = null;
    }
}

public class CharacterItems : MonoBehaviourPun
{
    private Character character;
    private RaycastHit climbingSpikeHit;
    private ClimbingSpikeComponent currentClimbingSpikeComponent;
    private GameObject currentClimbingSpikePreview;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public float holdForce = 100f;
    public float minThrowForce = 10f;
    public float maxThrowForce = 100f;
    public bool isChargingThrow;
    public float lastEquippedSlotTime;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void FixedUpdate()
    {
        if (character == null || character.data == null || character.data.currentItem == null) return;
        HoldItem(character.data.currentItem);
        AddGravity();
        AddMovementForce();
        AddDrag();
        AddParasolDrag();
    }

    // The use button uses the held item; a cast takes no time here, so the use finishes as it starts.
    private void Update()
    {
        Item held = character != null && character.data != null ? character.data.currentItem : null;
        if (held == null || character.input == null || !character.input.usePrimaryWasPressed) return;
        held.StartUsePrimary();
        held.FinishCastPrimary();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HoldItem(Item item)
    {
        if (item != null && item.rig != null) item.rig.AddForce((GetItemHoldPos(item) - item.transform.position) * holdForce, ForceMode.Acceleration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddGravity()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddMovementForce()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDrag()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddParasolDrag()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemHoldPos(Item item)
    {
        return character != null ? character.Center + character.data.lookDirection * 0.6f : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemPosLeft(Item item)
    {
        return character != null ? character.Center - character.data.lookDirection_Right * 0.3f : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        lastEquippedSlotTime = Time.time;
    }

    public void Equip(Item item)
    {
        if (character == null) return;
        character.data.currentItem = item;
        if (item != null) item.SetState(ItemState.Held, character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachItem(Item item)
    {
        Equip(item);
    }

    // The held item is destroyed on every machine and the hands are empty.
    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        if (character == null || character.data == null) return;
        Item held = character.data.currentItem;
        character.data.currentItem = null;
        if (held != null) Destroy(held.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID)
    {
        currentSelectedSlot = Optionable<byte>.Some(slotID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) currentSelectedSlot = Optionable<byte>.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation, ItemInstanceData itemInstanceData, bool isThrow)
    {
        if (character != null) character.data.currentItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPC_SpawnItemInHandMaster(string itemName)
    {
        SpawnItemInHand(itemName);
    }

    private void SpawnItemInHand(string itemName)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstantiateClimbingSpikePreview()
    {
        if (currentClimbingSpikeComponent != null && currentClimbingSpikeComponent.climbingSpikePreviewPrefab != null)
        {
            currentClimbingSpikePreview = UnityEngine.Object.Instantiate(currentClimbingSpikeComponent.climbingSpikePreviewPrefab);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RaycastClimbingSpikeStart()
    {
        float distance = currentClimbingSpikeComponent != null ? currentClimbingSpikeComponent.climbingSpikeStartDistance : 2f;
        Vector3 from = character != null ? character.Head : transform.position;
        Vector3 along = character != null ? character.data.lookDirection : transform.forward;
        return Physics.Raycast(from, along, out climbingSpikeHit, distance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WithinClimbingSpikePreviewRange()
    {
        float distance = currentClimbingSpikeComponent != null ? currentClimbingSpikeComponent.climbingSpikePreviewDisableDistance : 2f;
        return climbingSpikeHit.collider != null && climbingSpikeHit.distance <= distance;
    }
}

public class CharacterRagdoll : MonoBehaviourPun
{
    private static Dictionary<Collider, Character> COLLIDERS_TO_CHARACTERS = new Dictionary<Collider, Character>();
    private Character character;
    private List<Collider> colliderList = new List<Collider>();
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    private void Awake()
    {
        character = GetComponent<Character>();
        partList.Clear();
        partDict.Clear();
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>())
        {
            partList.Add(part);
            partDict[part.partType] = part;
        }
        colliderList.Clear();
        foreach (Collider one in GetComponentsInChildren<Collider>())
        {
            colliderList.Add(one);
            COLLIDERS_TO_CHARACTERS[one] = character;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
    }

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = null;
        return collider != null && COLLIDERS_TO_CHARACTERS.TryGetValue(collider, out character) && character != null;
    }

    public void HaltBodyVelocity(bool includeAngular)
    {
        foreach (Bodypart part in partList)
        {
            if (part == null || part.Rig == null) continue;
            part.Rig.linearVelocity = Vector3.zero;
            if (includeAngular) part.Rig.angularVelocity = Vector3.zero;
        }
    }

    public void MoveAllRigsInDirection(Vector3 delta)
    {
        // The parts hang from each other: moving the topmost ones moves every part once.
        foreach (Bodypart part in partList)
        {
            if (part == null || part.transform.parent.GetComponentInParent<Bodypart>() != null) continue;
            part.transform.position += delta;
        }
    }

    public void SnapToAnimation()
    {
    }

    public void ToggleKinematic(bool kinematic)
    {
        foreach (Bodypart part in partList)
        {
            if (part != null && part.Rig != null) part.Rig.isKinematic = kinematic;
        }
        if (character != null && character.data != null) character.data.isKinecmatic = kinematic;
    }
}

public class CharacterAnimations : MonoBehaviourPun
{
    private Character character;
    public StormAudio stormAudio;
    private float forceSpeed = -1f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureIK()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleIK()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEmote(string emoteName)
    {
    }

    public void ForceSpeed(float speed)
    {
        forceSpeed = speed;
    }
}

public class CharacterCarrying : MonoBehaviourPun
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartCarry(Character target)
    {
        if (character == null || target == null) return;
        character.data.carriedPlayer = target;
        target.data.carrier = character;
        target.data.isCarried = true;
    }

    private void Drop(Character target)
    {
        if (character != null) character.data.carriedPlayer = null;
        if (target == null) return;
        target.data.carrier = null;
        target.data.isCarried = false;
    }
}

public class CharacterGrabbing : MonoBehaviourPun
{
    private Character character;
    private float kickDistance = 2f;
    private float kickForce = 400f;
    private float kickRange = 1f;
    public float kickDelay = 0.2f;
    public float extendReachDistance = 1f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        if (character != null && character.data != null && character.data.isReaching) Reach();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanGrab()
    {
        return character != null && character.data != null && !character.data.dead && !character.data.passedOut;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reach()
    {
        foreach (Character other in Character.AllCharacters)
        {
            if (other == null || other == character) continue;
            float reach = 4f * extendReachDistance;
            if (Vector3.Distance(other.Center, character.Center) <= reach && TargetCanBeHelped(other, character))
            {
                character.data.sinceGrabFriend = 0f;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TargetCanBeHelped(Character target, Character helper)
    {
        return target != null && helper != null && target != helper && !target.data.dead;
    }

    // The kick lands after kickDelay, with the reach and force the component holds.
    private IEnumerator KickRoutine()
    {
        yield return new WaitForSeconds(kickDelay);
        float distance = kickDistance;
        float range = kickRange;
        float force = kickForce;
        KickCast(distance, range, force);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void KickCast(float distance, float range, float force)
    {
        if (character == null) return;
        foreach (Character other in Character.AllCharacters)
        {
            if (other == null || other == character) continue;
            if (Vector3.Distance(other.Center, character.Center + character.data.lookDirection * distance) <= range)
            {
                // The kick knocks him over: he falls (guess: for two seconds) as it pushes him.
                other.Fall(2f);
                other.AddForce(character.data.lookDirection * force);
            }
        }
    }

    [PunRPC]
    public void RPCA_Kick()
    {
        if (character != null) character.data.isKicking = true;
        StartCoroutine(KickRoutine());
    }

    [PunRPC]
    public void RPCA_StopReaching()
    {
        if (character != null) character.data.isReaching = false;
    }
}

public class CharacterInput : MonoBehaviour
{
    // The use buttons, bound to the mouse's left and right buttons as the game binds them.
    public static InputAction action_usePrimary = new InputAction("UsePrimary", InputActionType.Button, "<Mouse>/leftButton");
    public static InputAction action_useSecondary = new InputAction("UseSecondary", InputActionType.Button, "<Mouse>/rightButton");

    public Vector2 movementInput;
    public Vector2 lookInput;
    public float scrollInput;
    public bool sprintIsPressed;
    public bool sprintWasPressed;
    public bool sprintToggleIsPressed;
    public bool sprintToggleWasPressed;
    public bool jumpIsPressed;
    public bool jumpWasPressed;
    public bool crouchIsPressed;
    public bool interactIsPressed;
    public bool dropIsPressed;
    public bool dropWasPressed;
    public bool dropWasReleased;
    public bool pauseWasPressed;
    public bool pingWasPressed;
    public bool usePrimaryIsPressed;
    public bool usePrimaryWasPressed;
    public bool usePrimaryWasReleased;
    public bool useSecondaryIsPressed;
    public bool useSecondaryWasPressed;
    public bool useSecondaryWasReleased;
    public bool scrollForwardIsPressed;
    public bool scrollForwardWasPressed;
    public bool scrollBackwardIsPressed;
    public bool scrollBackwardWasPressed;
    public bool selectBackpackWasPressed;
    public bool selectSlotForwardWasPressed;
    public bool selectSlotBackwardWasPressed;
    public bool unselectSlotWasPressed;

    // The keys steer the local player's own character; a mate's input comes from its owner, a bot's from its steering.
    private void Update()
    {
        Character character = GetComponent<Character>();
        if (character != null && character.IsLocal && !character.isBot) Sample(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        ResetInput();
        if (!playerMovementActive) return;
        usePrimaryIsPressed = action_usePrimary.IsPressed();
        usePrimaryWasPressed = action_usePrimary.WasPressedThisFrame();
        usePrimaryWasReleased = action_usePrimary.WasReleasedThisFrame();
        useSecondaryIsPressed = action_useSecondary.IsPressed();
        useSecondaryWasPressed = action_useSecondary.WasPressedThisFrame();
        useSecondaryWasReleased = action_useSecondary.WasReleasedThisFrame();
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;
        float x = (keyboard[Key.D].isPressed ? 1f : 0f) - (keyboard[Key.A].isPressed ? 1f : 0f);
        float y = (keyboard[Key.W].isPressed ? 1f : 0f) - (keyboard[Key.S].isPressed ? 1f : 0f);
        movementInput = new Vector2(x, y);
        jumpIsPressed = keyboard[Key.Space].isPressed;
        jumpWasPressed = keyboard[Key.Space].wasPressedThisFrame;
        sprintIsPressed = keyboard[Key.LeftShift].isPressed;
        sprintWasPressed = keyboard[Key.LeftShift].wasPressedThisFrame;
        crouchIsPressed = keyboard[Key.LeftCtrl].isPressed;
        pauseWasPressed = keyboard[Key.Escape].wasPressedThisFrame;
    }

    private void ResetInput()
    {
        movementInput = Vector2.zero;
        lookInput = Vector2.zero;
        scrollInput = 0f;
        sprintIsPressed = sprintWasPressed = sprintToggleIsPressed = sprintToggleWasPressed = false;
        jumpIsPressed = jumpWasPressed = crouchIsPressed = interactIsPressed = false;
        dropIsPressed = dropWasPressed = dropWasReleased = pauseWasPressed = pingWasPressed = false;
        usePrimaryIsPressed = usePrimaryWasPressed = usePrimaryWasReleased = false;
        useSecondaryIsPressed = useSecondaryWasPressed = useSecondaryWasReleased = false;
        scrollForwardIsPressed = scrollForwardWasPressed = scrollBackwardIsPressed = scrollBackwardWasPressed = false;
        selectBackpackWasPressed = selectSlotForwardWasPressed = selectSlotBackwardWasPressed = unselectSlotWasPressed = false;
    }
}

public class CharacterInteractible : MonoBehaviourPun, IInteractibleConstant
{
    public Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    public bool IsInteractible(Character interactor)
    {
        return IsPrimaryInteractible(interactor) || IsSecondaryInteractible(interactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPrimaryInteractible(Character interactor)
    {
        return character != null && interactor != null && interactor != character && (character.data.passedOut || character.data.dead);
    }

    public bool IsSecondaryInteractible(Character interactor)
    {
        return false;
    }

    public void Interact(Character interactor)
    {
    }

    public void HoverEnter()
    {
    }

    public void HoverExit()
    {
    }

    public Vector3 Center()
    {
        return character != null ? character.Center : transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetInteractionText()
    {
        return "Carry";
    }

    public string GetName()
    {
        return character != null ? character.characterName : name;
    }

    public bool IsConstantlyInteractable(Character interactor)
    {
        return IsPrimaryInteractible(interactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetInteractTime(Character interactor)
    {
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (character != null && interactor != null && interactor.refs.carriying != null) interactor.refs.carriying.StartCarry(character);
    }

    public void CancelCast(Character interactor)
    {
    }

    public void ReleaseInteract(Character interactor)
    {
    }
}

public class CharacterBackpackHandler : MonoBehaviourPun
{
    private Character character;
    public BackpackOnBackVisuals backpackVisuals;
    public BackpackOnBackVisuals fannypackVisuals;
    public BackpackOnBackVisuals jetpackVisuals;
    public BackpackOnBackVisuals rocketpackVisuals;
    public GameObject rocketPackFuse;
    public int stashCount;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StashInBackpack(Character interactor, byte backpackSlotID)
    {
        stashCount++;
    }
}

public class CharacterBalloons : MonoBehaviourPun
{
    private Character character;
    private List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();
    public float headOffset = 0.5f;

    public int currentBalloonCount => tiedBalloons.Count;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (character == null || character.refs.movement == null) return;
        character.refs.movement.balloonFloatMultiplier = 1f / (1f + tiedBalloons.Count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TieNewBalloon(int colorIndex)
    {
        TiedBalloon balloon = new GameObject("TiedBalloon").AddComponent<TiedBalloon>();
        tiedBalloons.Add(balloon);
    }
}

public class CharacterRopeHandling : MonoBehaviourPun
{
    private Character character;
    public float climbSpeedMod = 1f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null || character.data == null || !character.data.isRopeClimbing) return;
        character.data.climbPos += Vector3.up * climbSpeedMod * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetPosition()
    {
        return character != null ? character.data.climbPos : transform.position;
    }

    public void Stop()
    {
        if (character == null) return;
        character.data.isRopeClimbing = false;
        character.data.heldRope = null;
    }
}

public class CharacterVineClimbing : MonoBehaviourPun
{
    private Character character;
    public float climbSpeedMod = 1f;
    public float climbForce = 10f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (character == null || character.data == null || !character.data.isVineClimbing) return;
        character.data.climbPos += Vector3.up * climbSpeedMod * Time.fixedDeltaTime;
        Climbing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Climbing()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void GrabVineRpc(PhotonView ropeView, int segmentIndex)
    {
        if (character == null || ropeView == null) return;
        character.data.isVineClimbing = true;
        character.data.heldVine = ropeView.GetComponent<JungleVine>();
    }

    public void Stop()
    {
        if (character == null) return;
        character.data.isVineClimbing = false;
        character.data.heldVine = null;
    }
}

public class CharacterVoiceHandler : MonoBehaviourPun
{
    private Character m_character;
    private MonoBehaviour m_Recorder;
    private AudioSource m_source;
    private bool m_currentlyTransmitting;
    private float audioLevel;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_source = GetComponent<AudioSource>();
        m_Recorder = GetComponent<Photon.Voice.Unity.Recorder>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // Only the local player's own voice reads the push-to-talk key; a mate's comes from its owner.
        if (m_character != null && m_character.IsLocal) PushToTalk();
        audioLevel = m_currentlyTransmitting ? 1f : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushToTalk()
    {
        Keyboard keyboard = Keyboard.current;
        m_currentlyTransmitting = keyboard != null && keyboard[Key.V].isPressed;
        if (m_Recorder != null) ((Photon.Voice.Unity.Recorder)m_Recorder).TransmitEnabled = m_currentlyTransmitting;
    }
}

namespace Photon.Voice.Unity
{
    // The voice's recorder: the mic sends while TransmitEnabled is on.
    public class Recorder : MonoBehaviour
    {
        /// <summary>
        /// Photon Voice's Recorder starts or stops sending microphone audio to the voice network
        /// when TransmitEnabled changes; this stub only stores the flag and sends nothing.
        /// </summary>
        public bool TransmitEnabled { get; set; }
    }
}

public class CharacterStats : MonoBehaviourPun
{
    public static float unitsToMeters = 1.6f;

    private Character character;
    public List<EndScreen.TimelineInfo> timelineInfo = new List<EndScreen.TimelineInfo>();
    public bool won;
    public bool somebodyElseWon;
    public bool wonViaNadir;
    public float heightInMeters;
    private float nextRecord;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null) return;
        heightInMeters = character.HipPos().y * unitsToMeters;
        if (Time.time >= nextRecord)
        {
            nextRecord = Time.time + 5f;
            Record(false, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Record(bool useOverridePosition, float overrideHeight)
    {
        float height = useOverridePosition ? overrideHeight : character.HipPos().y;
        height = Mathf.Min(height, 1200f);
        timelineInfo.Add(new EndScreen.TimelineInfo(Biome.BiomeType.Shore, (ushort)Mathf.Clamp(Mathf.RoundToInt(height), 0, 65535), Time.time, EndScreen.TimelineNote.None));
        Simplify();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Simplify()
    {
        if (timelineInfo.Count < 3) return;
        EndScreen.TimelineInfo a = timelineInfo[timelineInfo.Count - 3];
        EndScreen.TimelineInfo b = timelineInfo[timelineInfo.Count - 2];
        EndScreen.TimelineInfo c = timelineInfo[timelineInfo.Count - 1];
        if (Mathf.Approximately(a.height, b.height) && Mathf.Approximately(b.height, c.height)) timelineInfo.RemoveAt(timelineInfo.Count - 2);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixLastEntry()
    {
        if (timelineInfo.Count == 0) return;
        EndScreen.TimelineInfo last = timelineInfo[timelineInfo.Count - 1];
        float height = Mathf.Min(last.height, 1200f);
        timelineInfo[timelineInfo.Count - 1] = new EndScreen.TimelineInfo(last.biome, (ushort)height, last.timestamp, last.Note);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int UnitsToMeters(float units)
    {
        return Mathf.RoundToInt(Mathf.Min(units, 1200f) * unitsToMeters);
    }
}

public struct CharacterSyncData
{
    public Vector3 hipLocation;
    public Vector3 averageVelocity;
    public Vector3 climbPos;
    public Vector3 groundPos;
    public Vector2 movementInput;
    public bool isClimbing;
    public bool isGrounded;
    public bool isSprinting;
    public bool ropeClimbing;
}

public class CharacterSyncer : MonoBehaviourPun
{
    private Character m_character;
    public CharacterSyncData lastReceived;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterSyncData GetDataToWrite()
    {
        CharacterSyncData data = new CharacterSyncData();
        if (m_character == null || m_character.data == null) return data;
        data.hipLocation = m_character.HipPos();
        data.averageVelocity = m_character.data.avarageVelocity;
        data.climbPos = m_character.data.climbPos;
        data.groundPos = m_character.data.groundPos;
        data.isClimbing = m_character.data.isClimbing;
        data.isGrounded = m_character.data.isGrounded;
        data.isSprinting = m_character.data.isSprinting;
        data.ropeClimbing = m_character.data.isRopeClimbing;
        data.movementInput = m_character.input != null ? m_character.input.movementInput : Vector2.zero;
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDataReceived(CharacterSyncData data)
    {
        lastReceived = data;
        if (m_character == null || m_character.data == null) return;
        m_character.data.climbPos = data.climbPos;
        m_character.data.groundPos = data.groundPos;
        m_character.data.isClimbing = data.isClimbing;
        m_character.data.isGrounded = data.isGrounded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InterpolateRigPositions()
    {
        if (m_character == null) return;
        float distance = Vector3.Distance(m_character.HipPos(), lastReceived.hipLocation);
        float t = Mathf.InverseLerp(0.3f, 0.6f, distance);
        if (t > 0f && m_character.refs.ragdoll != null) m_character.refs.ragdoll.MoveAllRigsInDirection((lastReceived.hipLocation - m_character.HipPos()) * t);
    }
}
