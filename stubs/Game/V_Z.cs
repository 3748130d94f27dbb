// Stand-in of game types V..Z (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

// An object that only shows in one variant of its biome.
public class VariantObject : MonoBehaviour
{
    /// <summary>
    /// Most types here only hold fields, and some set a static instance in Awake. WaterZone records
    /// each character as Deep when its center lies in zoneBounds, Shallow when the center lowered
    /// by waterDepth does, else none. WindChillZone flips windActive after windTimeOn or
    /// windTimeOff seconds and moves windIntensity toward 1 or 0 by one unit a second. Each physics
    /// step, a local character inside the bounds gets statusAmount per second of statusType and,
    /// while the wind is on, a recorded force of windForce × intensity × windPlayerFactor along
    /// windDirection, so 10 × 0.5 × 1 gives 5. VenusFlyTrap bites by RPC once cooldownTime has
    /// passed, adding Injury and Poison.
    /// </summary>
    public enum BiomeVariantKind
    {
        Default,
        Variant,
    }

    public BiomeVariantKind kind;
}

// Turns on one of its variations at random, by chance.
public class VariationSwapper : MonoBehaviour
{
    [Serializable]
    public class Variation
    {
        public GameObject parent;
        public float chance = 1f;
    }

    public List<Variation> Variations = new List<Variation>();
}

// A carnivorous plant that bites and poisons.
public class VenusFlyTrap : MonoBehaviourPun
{
    public float cooldownTime = 5f;
    public float damage = 0.1f;
    public float poisonDamage = 0.1f;
    public PhotonView view;
    private Character _targetPlayer;
    private float lastBite = -100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        view = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttack()
    {
        if (_targetPlayer != null && Time.time - lastBite > cooldownTime && view != null)
        {
            view.RPC("RPC_BitePlayer", RpcTarget.All, _targetPlayer.photonView);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPC_BitePlayer(PhotonView characterView)
    {
        lastBite = Time.time;
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character != null)
        {
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, damage);
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonDamage);
        }
    }
}

// The vine gun: it shoots a vine to where it hits.
public class VineShooter : ItemComponent
{
    public GameObject vinePrefab;
    public GameObject disableOnFire;
    public float maxLength = 30f;
    private Action_ReduceUses actionReduceUses;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WillAttach(out RaycastHit hit)
    {
        hit = default;
        if (MainCamera.instance == null)
        {
            return false;
        }
        Transform cam = MainCamera.instance.transform;
        return Physics.Raycast(cam.position, cam.forward, out hit, maxLength, HelperFunctions.terrainMapMask);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPrimaryFinishedCast()
    {
        if (!WillAttach(out RaycastHit hit) || vinePrefab == null)
        {
            return;
        }
        if (disableOnFire != null)
        {
            disableOnFire.SetActive(false);
        }
        GameObject made = PhotonNetwork.Instantiate(vinePrefab.name, hit.point, Quaternion.identity, 0, null);
        JungleVine vine = made != null ? made.GetComponent<JungleVine>() : null;
        if (vine != null && JungleVine.CheckVinePath(transform.position, hit.point, vine.minDown, out Vector3 mid))
        {
            vine.ForceBuildVine(transform.position, hit.point, vine.minDown, mid);
        }
    }
}

// The filters that muffle a voice.
public class VoiceObscuranceFilter : MonoBehaviour
{
    public AudioLowPassFilter lowPass;
    public AudioHighPassFilter highPass;
    public AudioReverbFilter reverb;
}

// The invisible wall of the void, up while a soul is not freed.
public class VoidInvisWall : MonoBehaviour
{
    public GameObject wall;
    public MeshRenderer wallVisual;
    private bool _wallActive = true;

    private bool TestSoul()
    {
        return !_wallActive;
    }
}

// A waterfall's rocks and mesh.
public class WaterFallConfig : MonoBehaviour
{
    public Transform endRock;
    public MeshRenderer mesh;
}

// Water: who is in it, and how it slows them.
public class WaterZone : MonoBehaviour
{
    public enum InWaterState
    {
        none,
        NOT_IN_WATER = none,
        Shallow,
        Deep,
    }

    public Bounds zoneBounds = new Bounds(Vector3.zero, Vector3.one * 10f);
    public float waterDepth = 2f;
    public float movementModifierShallow = 0.5f;
    public float movementModifierDeep = 0.5f;
    public float movementModifierJumping = 0.3f;
    public float jumpMultiplier = 0.5f;
    public bool disableSprintJump = true;
    public float animModShallow = 0.75f;
    public float animModDeep = 0.4f;
    public MeshRenderer waterPlane;
    public ParticleSystem waterVFX;
    public Dictionary<Character, InWaterState> trackedCharacters = new Dictionary<Character, InWaterState>();
    public int splashes;

    // The mod fits the zone to its water plane after this runs.
    private void Awake()
    {
    }

    private void Update()
    {
        UpdateCharacters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCharacters()
    {
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null)
            {
                continue;
            }
            Vector3 at = one.Center;
            InWaterState state = zoneBounds.Contains(at) ? InWaterState.Deep
                : zoneBounds.Contains(at - Vector3.up * waterDepth) ? InWaterState.Shallow
                : InWaterState.none;
            trackedCharacters[one] = state;
        }
    }

    public void PlaySplash(Vector3 position)
    {
        splashes++;
        if (waterVFX != null)
        {
            waterVFX.transform.position = position;
            waterVFX.Play();
        }
    }
}

// Pushes who enters the falls.
public class WaterfallPusher : MonoBehaviour
{
    public Character lastPushed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        lastPushed = other.GetComponentInParent<Character>();
    }
}

// Slows who stands in the falls.
public class WaterfallTrigger : MonoBehaviour
{
    public Character lastInside;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character != null)
        {
            lastInside = character;
        }
    }
}

// A zone of wind (and cold): pushes characters while the wind blows.
public class WindChillZone : MonoBehaviour
{
    public Bounds windZoneBounds = new Bounds(Vector3.zero, Vector3.one * 100f);
    public bool windActive;
    public float windIntensity;
    public float windPlayerFactor = 1f;
    public Vector3 windDirection = Vector3.forward;
    public float windForce = 10f;
    public float windTimeOn = 30f;
    public float windTimeOff = 30f;
    public bool localCharacterInsideBounds;
    public bool observedCharacterInsideBounds;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public float statusAmount = 0.01f;
    public Vector3 lastForce;
    private float timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character local = Character.localCharacter;
        localCharacterInsideBounds = local != null && windZoneBounds.Contains(local.Center);
        Character observed = MainCameraMovement.specCharacter != null ? MainCameraMovement.specCharacter : local;
        observedCharacterInsideBounds = observed != null && windZoneBounds.Contains(observed.Center);
        HandleTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleTime()
    {
        timer += Time.deltaTime;
        float span = windActive ? windTimeOn : windTimeOff;
        if (timer >= span)
        {
            timer = 0f;
            windActive = !windActive;
        }
        windIntensity = Mathf.MoveTowards(windIntensity, windActive ? 1f : 0f, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Character local = Character.localCharacter;
        if (local == null || !localCharacterInsideBounds)
        {
            return;
        }
        if (windActive)
        {
            AddWindForceToCharacter(local, 1f);
        }
        ApplyStatus(local);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWindForceToCharacter(Character character, float mult)
    {
        lastForce = windDirection.normalized * windForce * GetWindIntensityAtPoint(character.Center) * windPlayerFactor * mult;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatus(Character character)
    {
        character.refs.afflictions.AddStatus(statusType, statusAmount * Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindIntensityAtPoint(Vector3 point)
    {
        return windZoneBounds.Contains(point) ? windIntensity : 0f;
    }
}

// Wind that grows with height.
public class WindHeightEffect : MonoBehaviour
{
    public float fromHeight;
    public float toHeight = 100f;
}

// Wobbles, spins and bounces its object around its start.
public class WobbleSpinBounce : MonoBehaviour
{
    public bool useLocalSpace = true;
    public float bounceHeight = 0.2f;
    public float spinSpeed = 30f;
    private Vector3 startPos;
    private Quaternion startRot;

    private void Start()
    {
        startPos = useLocalSpace ? transform.localPosition : transform.position;
        startRot = useLocalSpace ? transform.localRotation : transform.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector3 bounce = Vector3.up * Mathf.Sin(Time.time) * bounceHeight;
        Quaternion spin = startRot * Quaternion.Euler(0f, Time.time * spinSpeed, 0f);
        if (useLocalSpace)
        {
            transform.localPosition = startPos + bounce;
            transform.localRotation = spin;
        }
        else
        {
            transform.position = startPos + bounce;
            transform.rotation = spin;
        }
    }
}

// Every zombie of the level.
public class ZombieManager : MonoBehaviour
{
    public static ZombieManager Instance;

    public List<MushroomZombie> zombies = new List<MushroomZombie>();

    private void Awake()
    {
        Instance = this;
    }
}

// The temple biome's settings.
public class TempleConfig : MonoBehaviourPunCallbacks
{
}

namespace Peak
{
    // The void biome below the mountain.
    public class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;
        public static bool VoidBiomeActive;

        public MapHandler.MapSegment segment;

        private void Awake()
        {
            instance = this;
        }
    }

    // Warps its thrower to where it lands.
    public class WarpOnThrow : ItemComponent
    {
        public SFX_Instance throwSFX;
        public ParticleSystem trailFX;
        public bool warped;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollisionEnter(Collision collision)
        {
            if (item != null && item.itemState == ItemState.Ground)
            {
                warped = true;
            }
        }
    }
}
