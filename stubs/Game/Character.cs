// Stand-in of the game's Character (Assembly-CSharp), written from the mod's callers in src/.
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static List<Character> AllBotCharacters = new List<Character>();
    public static Character localCharacter;
    public static Character observedCharacter;

    public static bool localCharacterExists => localCharacter != null;

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;
    public CharacterInput input;
    public Player player;
    public PlayerGhost Ghost;
    // The name its owner goes by.
    public string characterName => photonView?.Owner?.NickName ?? string.Empty;
    public bool isBot;
    public bool isZombie;
    public bool isScoutmaster;
    public bool inAirport;
    public bool infiniteStam;
    public bool statusesLocked;
    public bool warping;
    public float timeLastWarped;
    public SFX_Instance[] poofSFX = new SFX_Instance[0];
    private static bool forceWin;
    private bool initialized;
    private Vector3? lastCenter;

    public bool IsLocal => refs != null && refs.view != null ? refs.view.IsMine : photonView != null && photonView.IsMine;

    public bool IsPlayerControlled => !isBot && !isZombie && !isScoutmaster;

    public bool IsInitialized => initialized;

    public Vector3 Center
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (refs != null && refs.hip != null) return refs.hip.transform.position;
            return transform.position + Vector3.up;
        }
    }

    public Vector3 Head
    {
        get
        {
            if (refs != null && refs.head != null) return refs.head.transform.position;
            return Center + Vector3.up * 0.6f;
        }
    }

    public Vector3 HipPos()
    {
        return refs != null && refs.hip != null ? refs.hip.transform.position : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        data = Ensure<CharacterData>();
        input = Ensure<CharacterInput>();
        refs.view = photonView != null ? photonView : gameObject.AddComponent<PhotonView>();
        refs.afflictions = Ensure<CharacterAfflictions>();
        refs.movement = Ensure<CharacterMovement>();
        refs.climbing = Ensure<CharacterClimbing>();
        refs.items = Ensure<CharacterItems>();
        refs.ragdoll = Ensure<CharacterRagdoll>();
        refs.animations = Ensure<CharacterAnimations>();
        refs.carriying = Ensure<CharacterCarrying>();
        refs.grabbing = Ensure<CharacterGrabbing>();
        refs.customization = Ensure<CharacterCustomization>();
        refs.balloons = Ensure<CharacterBalloons>();
        refs.ropeHandling = Ensure<CharacterRopeHandling>();
        refs.vineClimbing = Ensure<CharacterVineClimbing>();
        refs.stats = Ensure<CharacterStats>();
        refs.interactible = Ensure<CharacterInteractible>();
        refs.voice = GetComponent<CharacterVoiceHandler>();
        refs.animatedMouth = GetComponentInChildren<AnimatedMouth>();
        refs.hideTheBody = GetComponentInChildren<HideTheBody>();
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>())
        {
            if (part.partType == BodypartType.Hip) refs.hip = part;
            if (part.partType == BodypartType.Head) refs.head = part;
        }
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (isBot && !AllBotCharacters.Contains(this)) AllBotCharacters.Add(this);
        if (localCharacter == null && refs.view != null && refs.view.IsMine && !isBot) localCharacter = this;
        if (observedCharacter == null) observedCharacter = localCharacter;
        initialized = true;
        PlayerHandler.RegisterCharacter(this);
    }

    private T Ensure<T>() where T : Component
    {
        T found = GetComponent<T>();
        return found != null ? found : gameObject.AddComponent<T>();
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        AllBotCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (observedCharacter == this) observedCharacter = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (data == null) return;
        data.sinceUseStamina += Time.deltaTime;
        data.sinceGrabFriend += Time.deltaTime;
        data.sinceClimb = data.isClimbing ? 0f : data.sinceClimb + Time.deltaTime;
        if (input != null)
        {
            data.isCrouching = input.crouchIsPressed;
            data.isSprinting = CheckSprint();
        }
        if (data.fallSeconds > 0f) data.fallSeconds = Mathf.Max(0f, data.fallSeconds - Time.deltaTime);
    }

    private void FixedUpdate()
    {
        UpdateVariablesFixed();
        HandleLife();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVariablesFixed()
    {
        CalculateWorldMovementDir();
        // The body's motion over the last step (a warp carries the last place along).
        data.avarageVelocity = lastCenter.HasValue ? (Center - lastCenter.Value) / Time.fixedDeltaTime : Vector3.zero;
        lastCenter = Center;
        if (CanRegenStamina()) AddStamina(Time.fixedDeltaTime * 0.2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CalculateWorldMovementDir()
    {
        if (data == null || input == null) return;
        data.worldMovementInput = data.lookDirection_Flat * input.movementInput.y + data.lookDirection_Right * input.movementInput.x;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanRegenStamina()
    {
        return data != null && !data.dead && data.sinceUseStamina > 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckJump()
    {
        return input != null && input.jumpWasPressed && data != null && data.isGrounded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckSprint()
    {
        return input != null && input.sprintIsPressed && data != null && data.currentStamina > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleLife()
    {
        if (data == null || data.dead) return;
        if (refs.afflictions != null && refs.afflictions.statusSum >= 1f && !data.passedOut) RPCA_PassOut();
        if (data.passedOut) HandlePassedOut();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePassedOut()
    {
        // The pass-out deepens to full over two seconds.
        data.deathTimer += Time.fixedDeltaTime;
        data.passOutValue = Mathf.MoveTowards(data.passOutValue, 1f, Time.fixedDeltaTime / 2f);
        data.fullyPassedOut = data.passOutValue >= 1f;
    }

    public float GetMaxStamina()
    {
        float used = refs.afflictions != null ? refs.afflictions.statusSum : 0f;
        return Mathf.Max(0f, 1f - used);
    }

    public float GetTotalStamina()
    {
        return data.currentStamina + data.extraStamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseStamina(float usage, bool useBonusStamina = true, bool ignoreInfinite = false)
    {
        if (infiniteStam && !ignoreInfinite) return true;
        data.sinceUseStamina = 0f;
        if (useBonusStamina && data.extraStamina > 0f)
        {
            float fromExtra = Mathf.Min(data.extraStamina, usage);
            data.extraStamina -= fromExtra;
            usage -= fromExtra;
        }
        if (data.currentStamina < usage)
        {
            data.currentStamina = 0f;
            return false;
        }
        data.currentStamina -= usage;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStamina(float add)
    {
        data.currentStamina = Mathf.Clamp(data.currentStamina + add, 0f, GetMaxStamina());
    }

    public void AddExtraStamina(float add)
    {
        data.extraStamina = Mathf.Clamp01(data.extraStamina + add);
    }

    public void SetExtraStamina(float amount)
    {
        data.extraStamina = Mathf.Clamp01(amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStuck()
    {
        return data != null && data.currentStickyItem != null;
    }

    public bool WillDoCheckpoint(out CheckpointFlag flag)
    {
        flag = null;
        foreach (CheckpointFlag one in FindObjectsByType<CheckpointFlag>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(one.transform.position, Center) <= one.radius)
            {
                flag = one;
                return true;
            }
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryCheckpoint()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegainItems()
    {
    }

    public static bool CheckWinCondition(Character c)
    {
        return c != null && (forceWin || (c.refs.stats != null && c.refs.stats.won));
    }

    public static Vector3 DeathPos()
    {
        return new Vector3(0f, -500f, 0f);
    }

    public static bool GetCharacterWithPhotonID(int photonID, out Character character)
    {
        foreach (Character one in AllCharacters)
        {
            if (one != null && one.refs.view != null && one.refs.view.ViewID == photonID)
            {
                character = one;
                return true;
            }
        }
        character = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSpectatePosition()
    {
        return Center;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BodypartType GetPartType(Rigidbody rigidbody)
    {
        Bodypart part = rigidbody != null ? rigidbody.GetComponent<Bodypart>() : null;
        return part != null ? part.partType : BodypartType.Hip;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForce(Vector3 move, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        float factor = Random.Range(minRandomMultiplier, maxRandomMultiplier);
        if (refs.ragdoll == null) return;
        foreach (Bodypart part in refs.ragdoll.partList)
        {
            if (part != null) AddForceToBodyPart(part.Rig, Vector3.zero, move * factor);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForceToBodyPart(Rigidbody rig, Vector3 partForce, Vector3 wholeBodyForce)
    {
        if (rig != null) rig.AddForce(partForce + wholeBodyForce, ForceMode.Acceleration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 point, float radius)
    {
        if (refs.ragdoll == null) return;
        foreach (Bodypart part in refs.ragdoll.partList)
        {
            if (part == null || part.Rig == null) continue;
            if (Vector3.Distance(part.transform.position, point) <= radius) part.Rig.AddForce(force, ForceMode.Impulse);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall(float seconds, float screenShake = 0f)
    {
        refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, screenShake);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_UnFall()
    {
        data.fallSeconds = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_PassOut()
    {
        data.passedOut = true;
        data.fullyConscious = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_UnPassOut()
    {
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.passOutValue = 0f;
        data.fullyConscious = true;
        data.deathTimer = 0f;
    }

    private void DieInstantly()
    {
        RPCA_Die(Center);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_Die(Vector3 itemSpawnPoint)
    {
        data.dead = true;
        data.passedOut = false;
        data.fullyConscious = false;
        SpawnSkeletonOnDeath();
    }

    [PunRPC]
    public void RPCA_SetDead()
    {
        data.dead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnSkeletonOnDeath()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentToRevive)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.passOutValue = 0f;
        data.fullyConscious = true;
        data.deathTimer = 0f;
        WarpPlayer(position, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WarpPlayer(Vector3 position, bool poof)
    {
        warping = true;
        timeLastWarped = Time.time;
        Vector3 offset = position - Center;
        // The rigs hang under the root: moving it moves them with it, once.
        transform.position += offset;
        lastCenter += offset;
        warping = false;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        WarpPlayer(position, poof);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishZombifying()
    {
        isZombie = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void GetFedItemRPC(int itemPhotonID)
    {
        data.sinceGrabFriend = 0f;
    }

    // The end of the game: each living climber who reached the peak's progress point has won (every one when forced).
    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCEndGame()
    {
        MountainProgressHandler progress = MountainProgressHandler.Instance;
        MountainProgressHandler.ProgressPoint peak = progress != null ? System.Array.Find(progress.progressPoints, p => p.biome == Biome.BiomeType.Peak) : null;
        foreach (Character c in AllCharacters)
        {
            c.refs.stats.won |= forceWin || !c.data.dead && peak != null && c.Center.y >= peak.transform.position.y;
        }
    }

    // The end that declares everyone a winner: forceWin holds while the end runs.
    [PunRPC]
    public void RPCEndGame_ForceWin()
    {
        forceWin = true;
        try
        {
            RPCEndGame();
        }
        finally
        {
            forceWin = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryStickBodypart(Bodypart bodypart, Vector3 position, CharacterAfflictions.STATUSTYPE statusType, float statusAmount)
    {
        return bodypart != null && !data.dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_Stick(BodypartType bodypartType, Vector3 position)
    {
        data.isStuck = true;
    }

    [PunRPC]
    public void RPCA_Unstick()
    {
        data.isStuck = false;
    }

    [PunRPC]
    public void RPCA_GrabUnattach()
    {
        if (data.grabJoint != null) Destroy(data.grabJoint);
        data.grabJoint = null;
    }
}

public class CharacterRefs
{
    public PhotonView view;
    public UnityEngine.Animations.Rigging.Rig ikRig;
    public UnityEngine.Animations.Rigging.TwoBoneIKConstraint ikLeft;
    public UnityEngine.Animations.Rigging.TwoBoneIKConstraint ikRight;
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterItems items;
    public CharacterRagdoll ragdoll;
    public CharacterAnimations animations;
    public CharacterCarrying carriying;
    public CharacterGrabbing grabbing;
    public CharacterCustomization customization;
    public CharacterBalloons balloons;
    public CharacterRopeHandling ropeHandling;
    public CharacterVineClimbing vineClimbing;
    public CharacterStats stats;
    public CharacterInteractible interactible;
    public CharacterVoiceHandler voice;
    public AnimatedMouth animatedMouth;
    public HideTheBody hideTheBody;
    public Bodypart hip;
    public Bodypart head;
    public Animator animator;
    public ParticleSystem poof;
    public Transform IKHandTargetRight;
    public Transform animationHeadTransform;
    public Transform animationItemTransform;
    public Transform animationLookTransform;
}
