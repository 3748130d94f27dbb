// Stand-in of the game's types C* (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

// A cactus ball: a sticky item that sticks where it touches a character.
public class CactusBall : StickyItemComponent
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(Character character, Bodypart bodypart)
    {
        if (character == null || bodypart == null || stuckToCharacter != null) return;
        StickToCharacterLocal(character, bodypart, transform.position - bodypart.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StickToCharacterLocal(Character character, Bodypart bodypart, Vector3 worldOffset)
    {
        base.StickToCharacterLocal(character, bodypart, worldOffset);
    }
}

public class CameraQuad : MonoBehaviour
{
    private Camera cam;
}

public class Campfire : MonoBehaviourPun, IInteractibleConstant
{
    public enum FireState
    {
        Off = 0,
        Unlit = 1,
        Lit = 2,
        Spent = 3
    }

    private static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();

    public FireState state = FireState.Unlit;

    public bool Lit => state == FireState.Lit;
    public Segment advanceToSegment;
    public float burnsFor = 180f;
    public float moraleBoostRadius = 10f;
    public bool forceLit;
    public GameObject enableWhenLit;
    public GameObject disableWhenLit;
    public ParticleSystem fireParticles;
    public ParticleSystem smokeParticlesLit;
    public ParticleSystem smokeParticlesOff;
    public Transform logRoot;
    public AudioSource loop;
    public float beenBurningFor;
    public int protectionsApplied;
    private Renderer mainRenderer;
    private bool skipMoraleBoost;
    private float startRot;
    private Vector2 startSize;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (!ALL_CAMPFIRES.Contains(this)) ALL_CAMPFIRES.Add(this);
        mainRenderer = GetComponentInChildren<Renderer>();
        if (forceLit) state = FireState.Lit;
    }

    private void OnDestroy()
    {
        ALL_CAMPFIRES.Remove(this);
    }

    public bool EveryoneInRange()
    {
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null || one.data == null || one.data.dead || one.isBot) continue;
            if (Vector3.Distance(one.Center, transform.position) > moraleBoostRadius) return false;
        }
        return true;
    }

    public List<Character> PlayerCharactersInRadius(float radius)
    {
        List<Character> found = new List<Character>();
        foreach (Character one in Character.AllCharacters)
        {
            if (one != null && !one.isBot && Vector3.Distance(one.Center, transform.position) <= radius) found.Add(one);
        }
        return found;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return state == FireState.Unlit && interactor != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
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
        return transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetInteractionText()
    {
        return state == FireState.Unlit ? "Light" : "";
    }

    public string GetName()
    {
        return "Campfire";
    }

    public bool IsConstantlyInteractable(Character interactor)
    {
        return IsInteractible(interactor);
    }

    public float GetInteractTime(Character interactor)
    {
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (IsInteractible(interactor)) photonView.RPC("Light_Rpc", RpcTarget.All, true, 0f);
    }

    public void CancelCast(Character interactor)
    {
    }

    public void ReleaseInteract(Character interactor)
    {
    }

    public void LightWithoutReveal()
    {
        state = FireState.Lit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void Light_Rpc(bool updateSegment, float burningFor)
    {
        state = FireState.Lit;
        beenBurningFor = burningFor;
        if (enableWhenLit != null) enableWhenLit.SetActive(true);
        if (disableWhenLit != null) disableWhenLit.SetActive(false);
        if (fireParticles != null) fireParticles.Play();
        if (!skipMoraleBoost) ApplyCampfireProtection();
        // The fire of a camp moves the map on to its next segment.
        if (updateSegment) MapHandler.GoToSegment(advanceToSegment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void Extinguish_Rpc()
    {
        state = FireState.Spent;
        if (fireParticles != null) fireParticles.Stop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyCampfireProtection()
    {
        protectionsApplied++;
    }
}

public class Capybara : MonoBehaviour
{
    public Vector3 home;

    private void Start()
    {
        home = transform.position;
    }
}

public class CastToGround : MonoBehaviour
{
    public bool castOnStart = true;
}

public class CenterOfMass : MonoBehaviour
{
    public Transform centerOfMassTransform;
    public Vector3 localCenterOfMass;
    public float angularDamping = 0.05f;
}

public class CharacterCustomization : MonoBehaviourPun
{
    private Character _character;
    private Texture CurrentEyeTexture;
    public CustomizationRefs refs = new CustomizationRefs();
    public bool ignorePlayerCosmetics;
    public bool isCannibalizable;
    public bool isChicken;
    public Color statusColor;
    public float statusIntensity;
    public int skinIndex;
    public int mouthIndex;
    public int accessoryIndex;

    public Color PlayerColor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            Customization set = Customization.Instance;
            if (set != null && set.skins != null && skinIndex >= 0 && skinIndex < set.skins.Length && set.skins[skinIndex] != null)
            {
                return set.skins[skinIndex].color;
            }
            return Color.white;
        }
    }

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BecomeChicken()
    {
        isChicken = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BecomeHuman()
    {
        isChicken = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PulseStatus(Color c, float intensity)
    {
        statusColor = c;
        statusIntensity = intensity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        skinIndex = GetSkinIndex(playerData);
    }

    /// <summary>
    /// Always gives 0 and ignores the player data, so every character here gets the first skin. In
    /// the game, the index is read from the customization that the player data carries.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetSkinIndex(PersistentPlayerData playerData)
    {
        return 0;
    }

    /// <summary>
    /// Like GetSkinIndex, this gives a fixed 0 and ignores the player data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetMouthIndex(PersistentPlayerData playerData)
    {
        return 0;
    }

    /// <summary>
    /// Like GetSkinIndex, this gives a fixed 0 and ignores the player data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetAccessoryIndex(PersistentPlayerData playerData)
    {
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacterSkinColor(int index)
    {
        skinIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacterMouth(int index)
    {
        mouthIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacterAccessory(int index)
    {
        accessoryIndex = index;
    }

    /// <summary>
    /// Ignores the player and returns a new record with every index at 0, so every player reads as
    /// having the first option of each kind. In the game, the record is read for the given player.
    /// </summary>
    public static CharacterCustomizationData GetCustomizationData(Photon.Realtime.Player player)
    {
        return new CharacterCustomizationData();
    }
}

[Serializable]
public class CharacterCustomizationData
{
    public int currentSkin;
    public int currentMouth;
    public int currentAccessory;
    public int currentSash;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CorrectValues()
    {
        if (currentSkin < 0) currentSkin = 0;
        if (currentMouth < 0) currentMouth = 0;
        if (currentAccessory < 0) currentAccessory = 0;
        if (currentSash < 0) currentSash = 0;
    }
}

public class CharacterSpawner : MonoBehaviourPun
{
    public enum SpawnFlavor
    {
        Transition = 0,
        NormalWithCurses = 1,
        JoinInProgress = 2,
        Temple = 3,
        FromSurface = 4,
        Dropship = 5
    }

    public GameObject characterPrefab;
    private bool hasSpawnedPlayer;
    private bool scoutsRevived;

    public bool ScoutsWereRevivedAtCurrentBaseCamp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => scoutsRevived;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnHostCharacter()
    {
        SpawnMyPlayerCharacter(SpawnFlavor.Transition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character SpawnMyPlayerCharacter(SpawnFlavor spawnFlavor)
    {
        if (hasSpawnedPlayer) return Character.localCharacter;
        hasSpawnedPlayer = true;
        GameObject made = characterPrefab != null
            ? UnityEngine.Object.Instantiate(characterPrefab, transform.position, transform.rotation)
            : new GameObject("Character");
        Character character = made.GetComponent<Character>();
        return character != null ? character : made.AddComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPC_NewPlayerSpawn(Segment currentMapStage, bool canRevive, int lastReviveSegment, PhotonMessageInfo info)
    {
        scoutsRevived = canRevive;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPC_ReconnectingPlayerSpawn(Segment currentMapStage, ReconnectData reconnectData, SerializableRunBasedValues achievementData, bool canRevive, int lastReviveSegment, PhotonMessageInfo info)
    {
        scoutsRevived = canRevive;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillImmediately()
    {
        Character local = Character.localCharacter;
        if (local != null && local.data != null) local.data.dead = true;
    }
}

public class CheckpointFlag : MonoBehaviour
{
    public float radius = 5f;
}

public class ChildMaterialSwapper : MonoBehaviour
{
    public ThemeWithRarity[] themes = new ThemeWithRarity[0];
}

public class CitadelAmbience : MonoBehaviour
{
    public static CitadelAmbience instance;

    private void Awake()
    {
        instance = this;
    }
}

public class ClimbHandle : MonoBehaviourPun, IInteractible
{
    public bool isPickaxe;
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return !broken && interactor != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor != null && interactor.data != null) interactor.data.currentClimbHandle = this;
    }

    public void HoverEnter()
    {
    }

    public void HoverExit()
    {
    }

    public Vector3 Center()
    {
        return transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public string GetInteractionText()
    {
        return "Grab";
    }

    public string GetName()
    {
        return "Climbing spike";
    }

    private void Break()
    {
        broken = true;
    }
}

public class ClimbModifierSurface : MonoBehaviour
{
    public bool applyStatus;
    public bool applyPetrify;
    public bool onlySlideDown;
    public float speedMultiplier = 1f;
    public float staminaUsageMultiplier = 1f;
    public float statusAmount;
    public CharacterAfflictions.STATUSTYPE statusType;
    public Action<Character> onClimbAction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClimb(Character character)
    {
        onClimbAction?.Invoke(character);
        if (applyStatus && character != null && character.refs.afflictions != null)
        {
            character.refs.afflictions.AddStatus(statusType, statusAmount * Time.deltaTime);
        }
    }
}

public class ClimbingSpikeComponent : ItemComponent
{
    public GameObject climbingSpikePreviewPrefab;
    public float climbingSpikeStartDistance = 2f;
    public float climbingSpikeStartDistanceGrounded = 1.5f;
    public float climbingSpikePreviewDisableDistance = 2.5f;
    public float climbingSpikePreviewDisableDistanceGrounded = 2f;
}

public class CloudFungus : MonoBehaviour
{
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Break()
    {
        broken = true;
    }
}

[Serializable]
public class CollisionMod
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
    public float knockback;
}

public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public bool applyPetrify;
    public bool standable = true;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float damage;
    public float knockback;
    public float ragdolledKnockback;
    public bool knockbackOnlyWhenStanding;
    public float knockbackTowardsFwdVector;
    public bool preventFallDamageIfKnockback;
    public float sinceGroundedOffset;
    public float staminaBackOnBounce;
    public float superBouncePow = 1f;
    public float bounceDotMinimum = 0.1f;
    public float cooldown;
    public bool useBounceCoroutine;
    public Animator bounceAnimator;
    public SFX_Instance[] bounceSFX = new SFX_Instance[0];
    public List<CollisionMod> additionalMods = new List<CollisionMod>();
    public Action<Character, CollisionModifier, Collision, Bodypart> onCollide;
    private float lastCollide = -100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStand(Character character)
    {
        return standable && character != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Character character, ContactPoint contactPoint, Collision collision, Bodypart bodypart)
    {
        if (character == null || Time.time - lastCollide < cooldown) return;
        lastCollide = Time.time;
        onCollide?.Invoke(character, this, collision, bodypart);
        if (!applyEffects) return;
        if (damage > 0f && character.refs.afflictions != null) character.refs.afflictions.AddStatus(statusType, damage);
        foreach (CollisionMod extra in additionalMods)
        {
            if (extra != null && extra.amount > 0f && character.refs.afflictions != null) character.refs.afflictions.AddStatus(extra.statusType, extra.amount);
        }
        if (knockback <= 0f) return;
        Vector3 kb = -contactPoint.normal * knockback;
        if (useBounceCoroutine)
        {
            Func<Vector3, IEnumerator> routine = BounceRoutine;
            StartCoroutine(routine(kb));
        }
        else
        {
            character.AddForce(kb);
        }

        IEnumerator BounceRoutine(Vector3 kb)
        {
            yield return null;
            character.AddForce(kb * superBouncePow);
        }
    }
}

public class CompassPointer : ItemComponent
{
    public float warpSpeed = 90f;
    private Vector3 heading = Vector3.forward;
    private Vector3 currentLuggageVector;

    private void Update()
    {
        UpdateHeadingPirate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeadingPirate()
    {
        heading = currentLuggageVector.sqrMagnitude > 0f ? currentLuggageVector.normalized : heading;
    }
}

public class Condor : MonoBehaviourPun
{
    public enum CondorState
    {
        Idle = 0,
        Scanning = 1,
        Swooping = 2,
        Carrying = 3,
        Returning = 4
    }

    public enum CondorActionType
    {
        Grab = 0,
        Drop = 1
    }

    public float radius = 20f;
    public float noiseStrength = 5f;
    public float scanCharacterSuccessDistance = 10f;
    public Rigidbody rb;
    public PhotonView view;
    private CondorState _state;
    private Character _targetChar;
    private Vector3 _initPos;
    private Vector3 _lastPos;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
    }

    // The condor's anchor is where it stands when it starts.
    private void Start()
    {
        _initPos = transform.position;
        _lastPos = _initPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (_state == CondorState.Idle || _state == CondorState.Scanning) Scan();
        _lastPos = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Scan()
    {
        _state = CondorState.Scanning;
        foreach (Character one in Character.AllCharacters)
        {
            if (one != null && Vector3.Distance(one.Center, _initPos) <= scanCharacterSuccessDistance)
            {
                Swoop(one);
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Swoop(Character character)
    {
        _targetChar = character;
        _state = CondorState.Swooping;
    }

    private void GiveUp()
    {
        _targetChar = null;
        _state = CondorState.Returning;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
    }

    [PunRPC]
    public void RPCA_CondorAction(PhotonView target, CondorActionType action)
    {
        Character character = target != null ? target.GetComponent<Character>() : null;
        if (action == CondorActionType.Grab && character != null)
        {
            _state = CondorState.Carrying;
            character.data.carrierCondor = this;
        }
        else
        {
            if (character != null) character.data.carrierCondor = null;
            _state = CondorState.Returning;
        }
    }
}

public class Constructable : ItemComponent
{
    public GameObject constructedPrefab;
    public GameObject previewPrefab;
    public ConstructablePreview currentPreview;
    public float maxPreviewDistance = 10f;
    public float maxConstructDistance = 5f;

    public Character holderCharacter => item != null ? item.holderCharacter : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (holderCharacter != null && holderCharacter.IsLocal) CreateOrMovePreview();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateOrMovePreview()
    {
        if (previewPrefab == null) return;
        if (currentPreview == null)
        {
            GameObject made = UnityEngine.Object.Instantiate(previewPrefab);
            currentPreview = made.GetComponent<ConstructablePreview>();
        }
    }
}

public class ConstructablePreview : MonoBehaviour
{
    [Serializable]
    public class ConstructablePreviewAvoidanceSphere
    {
        public Vector3 position;
        public float radius = 1f;
        public HelperFunctions.LayerType layerType;
    }

    public ConstructablePreviewAvoidanceSphere[] avoidanceSpheres = new ConstructablePreviewAvoidanceSphere[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CollisionValid()
    {
        foreach (ConstructablePreviewAvoidanceSphere sphere in avoidanceSpheres)
        {
            if (Physics.CheckSphere(transform.TransformPoint(sphere.position), sphere.radius, HelperFunctions.GetMask(sphere.layerType), QueryTriggerInteraction.Ignore)) return false;
        }
        return true;
    }
}

[Serializable]
public class CookingBehavior_ReplaceItem : AdditionalCookingBehavior
{
    public Item replaceWith;
    public bool replaced;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void TriggerBehaviour(int cookedAmount)
    {
        replaced = true;
    }
}

public class CustomOptionsWindow : MenuWindow
{
    public BoardingPass boardingPass;
    public Button miniRunButton;
    public GameObject miniRunOptions;

    public override bool openOnStart => false;
    public override bool showCursorWhileOpen => true;
    public override bool blocksPlayerInput => true;
    public override bool closeOnUICancel => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnOpen()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBoardingPass()
    {
        Close();
        if (boardingPass != null) boardingPass.Open();
    }
}

public class Customization : Zorro.Core.Singleton<Customization>
{
    public enum Type
    {
        Skin = 0,
        Accessory = 1,
        Eyes = 2,
        Mouth = 3,
        Fit = 4,
        Hat = 5,
        Sash = 6
    }

    public CustomizationOption[] skins = new CustomizationOption[0];
    public CustomizationOption[] accessories = new CustomizationOption[0];
    public CustomizationOption[] mouths = new CustomizationOption[0];
    public CustomizationOption[] sashes = new CustomizationOption[0];
    public CustomizationOption[] fits = new CustomizationOption[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<CustomizationOption> TryGetUnlockedCosmetics(BadgeData badge)
    {
        List<CustomizationOption> found = new List<CustomizationOption>();
        if (badge == null) return found;
        foreach (CustomizationOption[] set in new[] { skins, accessories, mouths, sashes, fits })
        {
            if (set == null) continue;
            foreach (CustomizationOption one in set)
            {
                if (one != null && one.requiredAchievement == badge.linkedAchievement) found.Add(one);
            }
        }
        return found;
    }
}

public class CustomizationOption : ScriptableObject
{
    public Customization.Type type;
    public Color color = Color.white;
    public Texture texture;
    public ACHIEVEMENTTYPE requiredAchievement;
    public bool requiresAscent;
    public int requiredAscent;
    public Material fitMaterial;
}

[Serializable]
public class CustomizationRefs
{
    public Renderer[] PlayerRenderers = new Renderer[0];
    public Renderer[] EyeRenderers = new Renderer[0];
    public Renderer[] AllRenderers = new Renderer[0];
    public Renderer[] stoneRenderers = new Renderer[0];
    public Renderer mouthRenderer;
    public Renderer skeletonRenderer;
    public Renderer[] playerHats = new Renderer[0];
}

namespace Peak
{
    public struct CompressableLightMap
    {
        // RGBAHalf: four 16-bit channels.
        public const int UncompressedBytesPerPixel = 8;

        public Texture3D Uncompressed { get; private set; }
        public RenderTextureFormat format;
        public int3 resolution;
        public Vector3 offset;
        public Vector3 center;

        public CompressableLightMap(NativeArray<byte> data, RenderTextureFormat format, int3 resolution, Vector3 offset, Vector3 center)
        {
            this.format = format;
            this.resolution = resolution;
            this.offset = offset;
            this.center = center;
            Texture3D map = new Texture3D(Mathf.Max(1, resolution.x), Mathf.Max(1, resolution.y), Mathf.Max(1, resolution.z), TextureFormat.RGBAHalf, false);
            long bytes = (long)map.width * map.height * map.depth * UncompressedBytesPerPixel;
            if (data.IsCreated && data.Length == bytes)
            {
                map.SetPixelData(data, 0);
                map.Apply(false);
            }
            Uncompressed = map;
        }
    }
}
