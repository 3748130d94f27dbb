// Stand-in of game types S (special days, spiders, status fields, storms...) (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

// A zone with its own light and fog, blended in near its bounds.
public class SpecialDayZone : MonoBehaviour
{
    public Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 100f);
    public Bounds outerBounds = new Bounds(Vector3.zero, Vector3.one * 120f);
    public float blendSize = 20f;
    public bool globalZone;
    public Light specialLight;
    public float fogDensity;

    // Whether the observed character (the local one, or the spectated one) is inside the outer bounds.
    public bool ObservedCharWithinBounds()
    {
        Character observed = MainCameraMovement.specCharacter != null ? MainCameraMovement.specCharacter : Character.localCharacter;
        return globalZone || observed != null && outerBounds.Contains(observed.Center);
    }
}

// Blends the special day zones in and out.
public class SpecialDayManager : MonoBehaviour
{
    public static SpecialDayManager instance;

    public SpecialDayZone[] zones = new SpecialDayZone[0];
    public SpecialDayZone defaultZone;
    private float lastBlendFactor;
    private float startFog;

    private void Awake()
    {
        instance = this;
        startFog = RenderSettings.fogDensity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (SpecialDayZone zone in zones)
        {
            if (zone != null && zone.ObservedCharWithinBounds())
            {
                UpdateSpecialDayZone(zone, 1f);
                return;
            }
        }
        if (defaultZone != null)
        {
            UpdateSpecialDayZone(defaultZone, 0f);
        }
    }

    public void UpdateSpecialDayZone(SpecialDayZone zone, float blendFactor)
    {
        lastBlendFactor = blendFactor;
        if (zone != null)
        {
            RenderSettings.fogDensity = Mathf.Lerp(startFog, zone.fogDensity, blendFactor);
        }
    }
}

// A spider that drops on and grabs climbers.
public class Spider : MonoBehaviourPun
{
    public enum SpiderState
    {
        Idle,
        Attacking,
        Holding,
        Retreating,
    }

    public SpiderState spiderState;
    public Character heldCharacter;
    private Character targetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (SpiderManager.instance != null)
        {
            SpiderManager.instance.Register(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (SpiderManager.instance != null)
        {
            SpiderManager.instance.Unregister(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (spiderState == SpiderState.Attacking)
        {
            UpdateAttack();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttack()
    {
        RaycastHit hit = GetHit();
        Character character = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
        targetPlayer = character;
        if (character != null)
        {
            GrabCharacter(character);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private RaycastHit GetHit()
    {
        RaycastHit hit;
        Physics.Raycast(transform.position, Vector3.down, out hit, 10f, HelperFunctions.AllPhysical);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrabCharacter(Character character)
    {
        photonView.RPC("RPCA_GrabCharacter", RpcTarget.All, character.photonView);
    }

    [PunRPC]
    private void RPCA_LetGo()
    {
        heldCharacter = null;
        spiderState = SpiderState.Idle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPCA_GrabCharacter(PhotonView characterView)
    {
        heldCharacter = characterView != null ? characterView.GetComponent<Character>() : null;
        spiderState = heldCharacter != null ? SpiderState.Holding : SpiderState.Idle;
    }
}

// Every spider of the level.
public class SpiderManager : MonoBehaviour
{
    public static SpiderManager instance;

    public List<Spider> spiders = new List<Spider>();

    private void Awake()
    {
        instance = this;
    }

    public void Register(Spider spider)
    {
        if (!spiders.Contains(spider))
        {
            spiders.Add(spider);
        }
    }

    public void Unregister(Spider spider)
    {
        spiders.Remove(spider);
    }
}

// Points down a spine of children onto the ground.
public class SpineCheck : MonoBehaviour
{
    public Transform spine;
    public HelperFunctions.LayerType layerType = HelperFunctions.LayerType.TerrainMap;
}

// The stamina bar of the HUD.
public class StaminaBar : MonoBehaviour
{
    // One status segment of the bar, with its icon.
    public class BarAffliction : MonoBehaviour
    {
        public CharacterAfflictions.STATUSTYPE afflictionType;
        public Image icon;
    }

    public RectTransform fullBar;
    public GameObject extraBarStamina;
    public Image extraStaminaIcon;
    public GameObject campfire;
    public BarAffliction[] afflictions = new BarAffliction[0];
    public BarAffliction petrifyAffliction;
    public int changes;
    public int pulses;

    public void ChangeBar()
    {
        changes++;
    }

    public void OutOfStaminaPulse()
    {
        pulses++;
    }
}

// Gives off a status to characters near it, fading out at its edges.
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount = 0.1f;
    public float radius = 5f;
    public float innerFade = 1f;
    public float outerFade = 1f;
    public bool emitterDisabledByWind;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (emitterDisabledByWind)
        {
            return;
        }
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        float distance = Vector3.Distance(local.Center, transform.position);
        if (distance < radius)
        {
            local.refs.afflictions.AddStatus(statusType, amount * Time.deltaTime);
        }
    }
}

// A round status field.
public class StatusField : Peak.StatusFieldBase
{
    public float radius = 5f;
    public bool respectScale = true;

    public override bool CharacterInField(Character character)
    {
        if (character == null)
        {
            return false;
        }
        float reach = respectScale ? radius * transform.lossyScale.x : radius;
        return Vector3.Distance(character.Center, transform.position) <= reach;
    }
}

// Adds a status once to a character entering it.
public class StatusTrigger : MonoBehaviour
{
    public bool addStatus = true;
    public bool poisonOverTime;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float statusAmount = 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character != null && addStatus)
        {
            character.refs.afflictions.AddStatus(statusType, statusAmount);
        }
    }
}

// The Steam lobby of the room.
public class SteamLobbyHandler : MonoBehaviour
{
    public CSteamID LobbySteamId = CSteamID.Nil;
    public Dictionary<string, string> lobbyData = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData()
    {
        lobbyData["ready"] = "1";
    }
}

// The footstep sounds, per surface.
public class StepSoundCollection : ScriptableObject
{
    public SFX_Instance[] stepDefault = new SFX_Instance[0];
    public SFX_Instance[] beachSand = new SFX_Instance[0];
    public SFX_Instance[] desertSand = new SFX_Instance[0];
    public SFX_Instance[] iceSnow = new SFX_Instance[0];
    public SFX_Instance[] iceRock = new SFX_Instance[0];
    public SFX_Instance[] water = new SFX_Instance[0];

    // The set of a surface slot (the default set where a slot has none).
    private SFX_Instance[] SetOf(int index)
    {
        SFX_Instance[] set;
        switch (index)
        {
            case 1: set = beachSand; break;
            case 2: set = desertSand; break;
            case 5: set = iceSnow; break;
            case 6: set = iceRock; break;
            case 10: set = water; break;
            default: set = stepDefault; break;
        }
        return set != null && set.Length > 0 ? set : stepDefault;
    }

    public void PlayStep(Vector3 position, int index, AudioSource audioSourceOverride = null)
    {
        SFX_Instance[] set = SetOf(index);
        if (set == null || set.Length == 0)
        {
            return;
        }
        SFX_Instance pick = set[UnityEngine.Random.Range(0, set.Length)];
        if (pick != null)
        {
            pick.Play(position, null);
        }
    }
}

// An item part that sticks to a character it hits.
public class StickyItemComponent : ItemComponent
{
    public static List<StickyItemComponent> ALL_STUCK_ITEMS = new List<StickyItemComponent>();

    public Character stuckToCharacter;
    public Bodypart stuckToBodypart;
    public Vector3 stuckOffset;
    private bool stuck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StickToCharacterLocal(Character character, Bodypart bodypart, Vector3 worldOffset)
    {
        stuckToCharacter = character;
        stuckToBodypart = bodypart;
        stuckOffset = worldOffset;
        stuck = true;
        if (!ALL_STUCK_ITEMS.Contains(this))
        {
            ALL_STUCK_ITEMS.Add(this);
        }
    }

    public void Unstick()
    {
        stuckToCharacter = null;
        stuckToBodypart = null;
        stuck = false;
        ALL_STUCK_ITEMS.Remove(this);
    }
}

// A cactus that pricks who touches it.
public class StickyCactus : MonoBehaviour
{
}

// The sounds of the weather around the character.
public class StormAudio : MonoBehaviour
{
    public AudioLoop loopRainSoft;
    public AudioLoop loopRainHeavy;
    public AudioLoop loopWind;
    public AudioLoop loopStorm;
    public StormVisual rainVisual;
    public StormVisual windVisual;
    public StormVisual stormVisual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

// The particles of a storm zone.
public class StormVisual : MonoBehaviour
{
    public enum StormType
    {
        Rain,
        Wind,
        Snow,
        Storm,
    }

    public StormType stormType;
    public bool observedPlayerInWindZone;
    public ParticleSystem[] part = new ParticleSystem[0];
    private WindChillZone zone;
    public float strength;

    private void Awake()
    {
        zone = GetComponentInParent<WindChillZone>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }
}

// Builds the swamp floor mesh from raycasts on a grid (centred on it when center is set), clamped and offset, and
// gives its collider the new mesh; a step of the level's generation, which generates the floor.
public class SwampMeshGen : LevelGenStep
{
    public int resolution = 64;
    public float cellSize = 1f;
    public bool center = true;
    public float maxRaycastLength = 200f;
    public LayerMask layerMask;
    public QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore;
    public bool clampHeights;
    public float minHeight;
    public float maxHeight;
    public float heightOffset;
    public float heightScale = 1f;
    public float perlinScale = 0.1f;
    public float perlinAmount;
    public float postPerlinScale = 0.1f;
    public float postPerlinAmount;
    public int blurRadius;
    public int blurIterations;

    public override System.Collections.IEnumerator Execute()
    {
        Generate();
        return base.Execute();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate()
    {
        HeightmapMesh mesh = GetComponent<HeightmapMesh>();
        if (mesh == null)
        {
            return;
        }
        float[,] heights = new float[resolution, resolution];
        Vector3 origin = transform.position;
        float half = center ? (resolution - 1) * cellSize * 0.5f : 0f;
        for (int row = 0; row < resolution; row++)
        {
            for (int col = 0; col < resolution; col++)
            {
                Vector3 from = origin + new Vector3(col * cellSize - half, 0f, row * cellSize - half);
                float height = Physics.Raycast(new Ray(from, Vector3.down), out RaycastHit hit, maxRaycastLength, layerMask, triggerInteraction)
                    ? hit.point.y - origin.y
                    : -maxRaycastLength;
                if (clampHeights)
                {
                    height = Mathf.Clamp(height, minHeight, maxHeight);
                }
                heights[row, col] = (height + heightOffset) * heightScale;
            }
        }
        mesh.cellSize = cellSize;
        mesh.center = center;
        mesh.Generate(heights);
        MeshCollider collider = GetComponent<MeshCollider>();
        if (collider != null)
        {
            collider.sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
        }
    }
}

// An axe swinging on a rope.
public class SwingingAxe : MonoBehaviourPun
{
    public float swingSpeed = 1f;
    public float cycleOffset;
    public bool soundB;
    public Rigidbody rb;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (RunManager.Instance == null)
        {
            return;
        }
        float sine = Mathf.Cos(RunManager.Instance.TimeSinceRunStarted * swingSpeed + cycleOffset * 2f * Mathf.PI);
        soundB = sine > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
    }
}

// Sandstone that crumbles when climbed.
public class SandStoneClimb : MonoBehaviour
{
}

// A vine grown from a magic bean.
public class SpawnedVine : MonoBehaviourPun
{
}

namespace Peak
{
    // A field that gives statuses while a character is in it.
    public abstract class StatusFieldBase : MonoBehaviour
    {
        [Serializable]
        public class StatusFieldStatus
        {
            public CharacterAfflictions.STATUSTYPE statusType;
            public float statusAmountPerSecond;
        }

        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmountPerSecond;
        public float statusAmountOnEntry;
        public List<StatusFieldStatus> additionalStatuses = new List<StatusFieldStatus>();
        public bool localInField;

        public abstract bool CharacterInField(Character character);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Update()
        {
            Character local = Character.localCharacter;
            bool inside = local != null && CharacterInField(local);
            if (inside && !localInField && statusAmountOnEntry != 0f)
            {
                local.refs.afflictions.AddStatus(statusType, statusAmountOnEntry);
            }
            localInField = inside;
            if (!inside)
            {
                return;
            }
            if (statusAmountPerSecond != 0f)
            {
                local.refs.afflictions.AddStatus(statusType, statusAmountPerSecond * Time.deltaTime);
            }
            foreach (StatusFieldStatus more in additionalStatuses)
            {
                if (more != null && more.statusAmountPerSecond != 0f)
                {
                    local.refs.afflictions.AddStatus(more.statusType, more.statusAmountPerSecond * Time.deltaTime);
                }
            }
        }
    }

    // A box-shaped status field.
    public class StatusFieldBounds : StatusFieldBase
    {
        public Vector3 size = Vector3.one * 10f;

        public override bool CharacterInField(Character character)
        {
            return character != null && new Bounds(transform.position, size).Contains(character.Center);
        }
    }

    // The gloom: a box field whose status ticks while inside.
    public class StatusFieldGloom : StatusFieldBase
    {
        public Vector3 size = Vector3.one * 10f;
        public int ticks;

        public override bool CharacterInField(Character character)
        {
            return character != null && new Bounds(transform.position, size).Contains(character.Center);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            base.Update();
            if (localInField)
            {
                TickStatus();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TickStatus()
        {
            ticks++;
        }
    }

    // Randomizes where the statues stand.
    public class StatueSpawnRandomizationStep : LevelGenStep
    {
        public static int statueSpawnOffset;
    }

    // The zone where the players spawn.
    public class SpawnZone : MonoBehaviour
    {
        public bool started;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            started = true;
        }
    }

    // The items a spawner made, kept to be spawned again after a reload.
    public class SpawnedItemTracker : MonoBehaviour
    {
        private List<PhotonView> _spawnedItems;
        public List<string> itemHistory = new List<string>();

        public List<PhotonView> SpawnedItems
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_spawnedItems == null)
                {
                    _spawnedItems = new List<PhotonView>();
                }
                _spawnedItems.RemoveAll(view => view == null);
                return _spawnedItems;
            }
        }

        public bool HasSpawnHistory => itemHistory.Count > 0;

        public void Init()
        {
            _spawnedItems = new List<PhotonView>();
        }

        public void TrackSpawnedItems(List<PhotonView> views)
        {
            foreach (PhotonView view in views)
            {
                if (view == null)
                {
                    continue;
                }
                SpawnedItems.Add(view);
                itemHistory.Add(view.gameObject.name);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<PhotonView> SpawnAndTrackFromItemHistory()
        {
            List<PhotonView> made = new List<PhotonView>();
            foreach (string prefab in itemHistory)
            {
                GameObject one = PhotonNetwork.InstantiateItemRoom(prefab.Replace("(Clone)", ""), transform.position, transform.rotation);
                PhotonView view = one != null ? one.GetComponent<PhotonView>() : null;
                if (view != null)
                {
                    made.Add(view);
                }
            }
            SpawnedItems.AddRange(made);
            return made;
        }
    }

    // A roller of spikes.
    public class SpikeRoller : MonoBehaviour
    {
        public float speed = 1f;
        public float rolled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            rolled += speed * Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollisionEnter(Collision collision)
        {
        }
    }

    // A trap of spikes.
    public class SpikeTrap : MonoBehaviour
    {
        public Character lastHit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerEnter(Collider other)
        {
            lastHit = other.GetComponentInParent<Character>();
        }
    }
}
