// Stand-in of the game's types B* (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

public class Backpack : Item
{
    public int stashCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stash(Character interactor, byte backpackSlotID)
    {
        stashCount++;
    }
}

public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = new ItemSlot[4];
}

public class BackpackOnBackVisuals : MonoBehaviour
{
    public Character character;
    public bool viewActive = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return interactor != null && viewActive;
    }

    public void SetViewActive(bool active)
    {
        viewActive = active;
    }
}

public struct BackpackReference
{
    public enum BackpackType
    {
        Item = 0,
        Equipped = 1
    }

    public BackpackType type;
    public PhotonView view;

    public bool exists => view != null;
}

public class BackpackSlot : ItemSlot
{
}

public class BackpackVisuals : MonoBehaviour
{
    public Dictionary<byte, Item> spawnedVisualItems = new Dictionary<byte, Item>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class BadgeData : ScriptableObject
{
    public string displayName;
    public Texture icon;
    public ACHIEVEMENTTYPE linkedAchievement;
    public bool secret;
    public int visualID;
}

public class BadgeManager : MonoBehaviour
{
    public BadgeData[] badgeData = new BadgeData[0];
    public TMP_Text badgePopupDescription;
    private BadgeUI _selectedBadge;

    // The game's badges: one for each achievement, in the achievements' order.
    private void Awake()
    {
        var badges = new List<BadgeData>();
        foreach (ACHIEVEMENTTYPE achievement in Enum.GetValues(typeof(ACHIEVEMENTTYPE)))
        {
            if (achievement == ACHIEVEMENTTYPE.NONE) continue;
            BadgeData badge = ScriptableObject.CreateInstance<BadgeData>();
            badge.name = badge.displayName = achievement.ToString();
            badge.linkedAchievement = achievement;
            badges.Add(badge);
        }
        badgeData = badges.ToArray();
    }

    public BadgeUI selectedBadge
    {
        get { return _selectedBadge; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { _selectedBadge = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BadgeData GetBadgeData(ACHIEVEMENTTYPE achievementType)
    {
        if (badgeData == null) return null;
        foreach (BadgeData one in badgeData)
        {
            if (one != null && one.linkedAchievement == achievementType) return one;
        }
        return null;
    }
}

public class BadgeUI : MonoBehaviour
{
    public BadgeData data;
    public bool interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(BadgeData data, bool interactable)
    {
        this.data = data;
        this.interactable = interactable;
    }
}

public class BakedVolumeLight : MonoBehaviour
{
    public enum LightModes
    {
        Point = 0,
        Cone = 1,
        Spotlight = 2,
        Spot = 3
    }

    public LightModes mode;
    public Color color = Color.white;
    public float intensity = 1f;
    public float radius = 5f;
    public float falloff = 1f;
    public float coneSize = 30f;
    public float coneFalloff = 0.5f;
}

public class BananaPeel : ItemComponent
{
    public SFX_Instance[] slipSFX = new SFX_Instance[0];
    private float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        counter += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPCA_TriggerBanana(int viewID)
    {
        PhotonView view = PhotonView.Find(viewID);
        Character character = view != null ? view.GetComponent<Character>() : null;
        counter = 0f;
        if (character == null) return;
        character.RPCA_Fall(2f, 0f);
        if (character.refs.ragdoll == null) return;
        Vector3 forward = character.data.lookDirection_Flat;
        Vector3 right = character.data.lookDirection_Right;
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            if (part == null) continue;
            if (part.partType == BodypartType.Foot_L || part.partType == BodypartType.Foot_R)
            {
                part.AddForce(Vector3.up * 200f + forward * 1500f, ForceMode.Acceleration);
            }
            else if (part.partType == BodypartType.Head)
            {
                part.AddForce(Vector3.up * 200f + right * -300f, ForceMode.Acceleration);
            }
        }
    }
}

public class BeeSwarm : MonoBehaviourPun
{
    public ParticleSystem beeParticles;
    public AudioSource beeIdleLoop;
    public AudioSource beeAngryLoop;
    public Peak.StatusFieldBase stingerField;
    public int beehiveID;
    public float beesDispersalTime = 30f;
    public Character currentAggroCharacter;
    public float defaultAggroDistance = 10f;
    public float deAggroDistance = 20f;
    public float hiveAggroDistance = 5f;
    public float maxHiveDistance = 30f;
    public float movementForce = 5f;
    public float movementForceAngry = 10f;
    public float poisonOverTime = 0.01f;
    public float poisonOverTimeAngry = 0.03f;
    private bool dispersing;
    private Vector3 lastSawBeehivePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        lastSawBeehivePosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (dispersing && beeParticles != null) beeParticles.Stop();
    }

    // Keeps its mark within its de-aggro distance, else takes the nearest living character within its aggro distance;
    // flies at its mark by its movement force, and its stinger poisons at its rate while it has one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (currentAggroCharacter != null && (currentAggroCharacter.data.dead || Vector3.Distance(transform.position, currentAggroCharacter.Center) > deAggroDistance))
        {
            currentAggroCharacter = null;
        }
        float nearest = defaultAggroDistance;
        Character mark = currentAggroCharacter;
        foreach (Character one in Character.AllCharacters)
        {
            if (currentAggroCharacter == null && !dispersing && one != null && !one.data.dead && Vector3.Distance(transform.position, one.Center) <= nearest)
            {
                nearest = Vector3.Distance(transform.position, one.Center);
                mark = one;
            }
        }
        currentAggroCharacter = mark;
        Rigidbody body = GetComponent<Rigidbody>();
        if (currentAggroCharacter != null && body != null)
        {
            body.AddForce((currentAggroCharacter.Center - transform.position).normalized * movementForce);
        }
        if (stingerField != null)
        {
            stingerField.statusAmountPerSecond = currentAggroCharacter != null ? poisonOverTime : 0f;
        }
    }

    [PunRPC]
    public void DisperseRPC()
    {
        dispersing = true;
        currentAggroCharacter = null;
    }
}

public class Beehive : ItemComponent
{
    public BeeSwarm beeSwarmPrefab;
}

public class Beetle : MonoBehaviourPun
{
    public int attacks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InflictAttack(Character character)
    {
        attacks++;
        if (character != null && character.refs != null && character.refs.afflictions != null)
        {
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TargetValid(Character target)
    {
        return target != null && !target.data.dead;
    }
}

public class BerryBush : Spawner
{
    public float baseSpawnChance = 1f;
    public Transform spawnUpTowardsTarget;
    public bool spawnTransformIsSpawnerTransform;
}

public class BerryVine : Spawner
{
}

public class Biome : MonoBehaviour
{
    // Two names share a value where the mod names one biome twice (the Builder's names of the climb's roots,
    // FinalAscentChain.RootType and StageType). ToString gives the name the runtime's search of the values lands on:
    // declared in value order, as here, that is the second of a pair (the first for the last pair), so each pair is
    // ordered to give the name the mod's texts use.
    public enum BiomeType
    {
        Shelf = 0,
        Shore = 0,
        Tropics = 1,
        Alpine = 2,
        Volcano = 3,
        Caldera = 3,
        Colony = 4,
        Peak = 5,
        Rime = 6,
        Mesa = 6,
        Desert = 7,
        Roots = 7,
        Trench = 8,
        Gloom = 8,
        Temple = 9,
        Citadel = 9,
        Kiln = 10,
        Nadir = 12,
        Beach = 13,
        Jungle = 14,
        Arctic = 16,
        InnerCaldera = 17,
        PeakTemple = 18,
        Void = 19,
        Nature = 20,
        AncientJungle = 25,
        VoidSpecialDay = 26,
        SunnySky = 27,
        Spirit = 28,
        Shrine = 29,
        Glacier = 30,
        CaveBiome = 31,
        Ascent = 32,
        ARIDSanctuary = 33
    }

    public BiomeType biomeType;
    public MapHandler mapHandler;
}

public class BiomeMusicCheck : MonoBehaviour
{
    public GameObject regularMusic;
    public GameObject mesaMusic;
}

public class BiomeSelector : MonoBehaviour
{
    [Serializable]
    public class BiomeOption
    {
        public Biome biomeParent;
        public GameObject[] variants = new GameObject[0];
    }

    public List<BiomeOption> Biomes = new List<BiomeOption>();
}

public class BiomeVariant : MonoBehaviour
{
}

public class BoardingPass : MenuWindow
{
    public TMP_Text ascentTitle;
    public TMP_Text ascentDesc;
    public TMP_Text playerName;
    public TMP_Text[] players = new TMP_Text[0];
    public GameObject reward;
    public Image rewardImage;
    public CanvasGroup canvasGroup;
    public Button closeButton;
    public AirportCheckInKiosk kiosk;
    public int ascentIndex;
    public bool started;
    public Color customColor;
    public CustomOptionsWindow customOptionsWindow;

    public void OpenCustom()
    {
        if (customOptionsWindow != null) customOptionsWindow.Open();
    }

    public override bool openOnStart => false;
    public override bool showCursorWhileOpen => true;
    public override bool blocksPlayerInput => true;
    public override bool closeOnUICancel => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        started = true;
        if (kiosk != null) kiosk.StartGame(ascentIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAscent()
    {
        if (ascentTitle != null) ascentTitle.text = ascentIndex.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnClose()
    {
    }
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    private Character character;
    private ConfigurableJoint joint;
    private Rigidbody rig;

    public Rigidbody Rig
    {
        get
        {
            if (rig == null) rig = GetComponent<Rigidbody>();
            return rig;
        }
    }

    private void Awake()
    {
        character = GetComponentInParent<Character>();
    }

    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (Rig != null) Rig.AddForce(force, mode);
    }

    // The drag is the share of the speed kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drag(float drag, bool ignoreRagdoll = false)
    {
        if (Rig != null) Rig.linearVelocity *= Mathf.Clamp01(drag);
    }
}

public enum BodypartType
{
    Hip = 0,
    Mid = 1,
    Torso = 2,
    Head = 3,
    Arm_L = 4,
    Elbow_L = 5,
    Hand_L = 6,
    Arm_R = 7,
    Elbow_R = 8,
    Hand_R = 9,
    Leg_L = 10,
    Knee_L = 11,
    Foot_L = 12,
    Leg_R = 13,
    Knee_R = 14,
    Foot_R = 15
}

public class Bonkable : ItemComponent
{
    public float minBonkVelocity = 10f;
    public float bonkForce = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Bonk(Collision coll)
    {
        Character target = coll != null && coll.collider != null ? coll.collider.GetComponentInParent<Character>() : null;
        if (target != null) target.Fall(2f);
    }
}

public class BoolItemData : DataEntryValue
{
    public bool Value;
}

public class Breakable : ItemComponent
{
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Break(Collision coll)
    {
        Character target = coll != null && coll.collider != null ? coll.collider.GetComponentInParent<Character>() : null;
        broken = true;
    }
}

public class BreakableBridge : MonoBehaviourPun
{
    public int peopleOnBridge;
    public float localTouchStamp;
    private bool isBreaking;
    private Dictionary<Character, float> peopleOnBridgeDict = new Dictionary<Character, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        peopleOnBridge = peopleOnBridgeDict.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBridgeCollision(Character character)
    {
        if (character == null) return;
        peopleOnBridgeDict[character] = Time.time;
        localTouchStamp = Time.time;
    }
}

public class Bugfix : MonoBehaviour
{
    public static Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();
    private float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        counter += Time.deltaTime;
    }

    // The tick lets go of its host and is gone.
    [PunRPC]
    public void RPCA_Remove()
    {
        AllAttachedBugs.Remove(this);
        Destroy(gameObject);
    }
}

public class BugleSFX : MonoBehaviour
{
}
