// Stand-in of the game's types F* and G* (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

public class FakeItem : MonoBehaviour, IInteractible
{
    public int index;
    public Item realItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return interactor != null && realItem != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor != null && realItem != null) GlobalEvents.TriggerItemRequested(realItem, interactor);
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
        return "Pick up";
    }

    public string GetName()
    {
        return realItem != null ? realItem.name : name;
    }
}

public class FakeItemManager : Zorro.Core.Singleton<FakeItemManager>
{
    public List<FakeItem> fakeItems = new List<FakeItem>();

    public void RefreshList()
    {
        fakeItems.Clear();
        fakeItems.AddRange(FindObjectsByType<FakeItem>(FindObjectsSortMode.None));
        for (int i = 0; i < fakeItems.Count; i++) fakeItems[i].index = i;
    }
}

public class FakeItemSticky : MonoBehaviour
{
}

// The flare item: its smoke and light effect.
public class Flare : ItemComponent
{
    public GameObject flareVFXPrefab;
}

public class FloatItemData : DataEntryValue
{
    public float Value;
}

public class Fog : MonoBehaviour
{
    public float fogHeight;
}

public class FogConfig : MonoBehaviour
{
    public float maxVal = 1f;
    public bool straightDown;
    public bool useWindChillZoneIntensity = true;
    public WindChillZone zone;
    public float WindFogTextureDensity;
    public float windFogDensity;
    public float windMixInfluence;
    public float windSkyBrightnessValue;
    public Vector2 windSpeed;
    public float windSphereScale = 1f;
    public Texture windTexture;
    public float windTextureInfluence;
    public Color windTint = Color.white;
    public bool fogApplied;

    public void SetFog()
    {
        fogApplied = true;
        Shader.SetGlobalFloat("WIND_FOG_DENSITY", windFogDensity);
        Shader.SetGlobalFloat("FOG_MAX", maxVal);
    }
}

public class FogCutoutHandler : MonoBehaviour
{
    public FogCutoutZone[] cutoutZones = new FogCutoutZone[0];
    public int index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character local = Character.localCharacter;
        if (local == null || cutoutZones == null) return;
        for (int i = 0; i < cutoutZones.Length; i++)
        {
            FogCutoutZone zone = cutoutZones[i];
            if (zone != null && local.Center.z >= zone.min && local.Center.z <= zone.max)
            {
                setFogCutoutZone(i);
                return;
            }
        }
    }

    public void setFogCutoutZone(int index)
    {
        this.index = index;
    }
}

public class FogCutoutZone : MonoBehaviour
{
    public float min;
    public float max;
    public float transitionPoint;
    public float amount = 1f;
}

public class FogSphere : MonoBehaviour
{
    public float ENABLE = 1f;
    public float REVEAL_AMOUNT;
    public float currentSize = 100f;
    public Vector3 fogPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        fogPoint = transform.position;
        Shader.SetGlobalFloat("FOG_ENABLE", ENABLE);
        Shader.SetGlobalFloat("REVEAL_AMOUNT", REVEAL_AMOUNT);
        Shader.SetGlobalVector("FOG_POINT", fogPoint);
        Shader.SetGlobalFloat("FOG_SIZE", currentSize);
    }
}

public class FogSphereOrigin : MonoBehaviour
{
    public float size = 100f;
    public float moveOnHeight = float.PositiveInfinity;
    public float moveOnForward = float.PositiveInfinity;
    public bool disableFog;
}

public class FollowBodypart : MonoBehaviour
{
}

public class FollowTransform : MonoBehaviour
{
    public Transform t;

    private void LateUpdate()
    {
        if (t != null) transform.position = t.position;
    }
}

public class FootStepPlayer : MonoBehaviour
{
    public StepSoundCollection surfaceLookup;
    public AudioSource audioSourceOverride;
    public LayerMask floorLayer;
    public Material beachSand;
    public Material desertSand;
    public Material iceSnow;
    public Material iceRock;
    public Material[] jungleGrass = new Material[0];
    public Material[] wood = new Material[0];
    public Material[] metal = new Material[0];
    public int stepsPlayed;
    private Character character;
    private bool t;

    private void Awake()
    {
        character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null || character.data == null) return;
        bool grounded = character.data.isGrounded;
        if (grounded && !t) PlayStep();
        t = grounded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayStep()
    {
        stepsPlayed++;
    }
}

public class FrogTongue : Mob
{
    public enum FrogActionType
    {
        Frog = 0,
        Hop = 1,
        Air = 2
    }

    public Transform dragPoint;
    public float checkFrequency = 1f;
    public float globalFrogCooldown = 10f;
    public float hopAwayCooldown = 3f;
    public float leapAwayDistance = 4f;
    public float lickCooldown = 2f;
    public float maxDistance = 15f;
    public float repositionCooldown = 5f;
    private Character _targetCharacter;
    private float _checkTimer;
    private float _attackCheckTimer;
    private float _sinceFire;
    private float _tongueLength;
    private bool _isPulling;
    private bool _thrown;
    private bool t;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void FixedUpdate()
    {
        _checkTimer -= Time.fixedDeltaTime;
        _attackCheckTimer -= Time.fixedDeltaTime;
        _sinceFire += Time.fixedDeltaTime;
        if (_checkTimer <= 0f)
        {
            _checkTimer = checkFrequency;
            CheckAllCharacters();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LateUpdate()
    {
        t = _isPulling;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckAllCharacters()
    {
        _targetCharacter = null;
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null || one.data == null || one.data.dead) continue;
            if (Vector3.Distance(one.Center, transform.position) <= maxDistance)
            {
                _targetCharacter = one;
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
    }

    private void LetGo()
    {
        _isPulling = false;
        _targetCharacter = null;
    }

    [PunRPC]
    public void RPCA_FrogAction(PhotonView target, FrogActionType action, Vector3 direction)
    {
        Character character = target != null ? target.GetComponent<Character>() : null;
        if (character != null && character.data != null) character.data.lastFroggedTime = Time.time;
        _sinceFire = 0f;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public Canvas hudCanvas;
    public StaminaBar bar;
    public ScreenVFX coldSVFX;
    public UnityEngine.Rendering.Volume coldVolume;
    public EndScreen endScreen;
    public GameObject backpackWheel;
    public GameObject fogRises;
    public GameObject ghostsRise;
    public GameObject gloomRises;
    public GameObject lavaRises;
    public GameObject interactName;
    public TextMeshProUGUI interactPromptText;
    public bool photosensitivity;
    public GameObject reticleDefault;
    public GameObject reticleReach;
    public GameObject reticleShoot;
    public Image reticleShootImage;
    public Color reticleColorDefault = Color.white;
    public GameObject reticleX;
    public bool wheelActive;
    public bool windowBlockingInput;
    public string heroTitle;
    public AudioClip lastStinger;
    public bool energyDrinkActive;
    public int quicksaves;
    private IInteractible _currentInteractable;
    private GameObject activeReticle;

    public static bool InPauseMenu => MenuWindow.AllActiveWindows.Count > 0;

    // The pause menu of the HUD, which the pause key opens and closes.
    private GameObject pauseMenu;

    private void Update()
    {
        if (pauseMenu != null && UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Escape].wasPressedThisFrame)
        {
            pauseMenu.SetActive(!pauseMenu.activeSelf);
        }
    }

    public IInteractible currentInteractable
    {
        get { return _currentInteractable; }
        private set { _currentInteractable = value; }
    }

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInteractablePrompt()
    {
        TMP_Text nameText = interactName != null ? interactName.GetComponentInChildren<TMP_Text>(true) : null;
        if (nameText != null) nameText.text = _currentInteractable != null ? _currentInteractable.GetName() : "";
        if (interactPromptText != null) interactPromptText.text = _currentInteractable != null ? _currentInteractable.GetInteractionText() : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReticle(GameObject activeReticle)
    {
        this.activeReticle = activeReticle;
        foreach (GameObject one in new[] { reticleDefault, reticleReach, reticleShoot, reticleX })
        {
            if (one != null) one.SetActive(one == activeReticle);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeroTitle(string text, AudioClip stinger, bool mysteryTime = false)
    {
        heroTitle = text;
        lastStinger = stinger;
    }

    public void ForcePlayStinger(AudioClip stinger)
    {
        lastStinger = stinger;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBackpackWheel(BackpackReference backpackReference)
    {
        wheelActive = true;
        if (backpackWheel != null) backpackWheel.SetActive(true);
    }

    public void CloseBackpackWheel()
    {
        wheelActive = false;
        if (backpackWheel != null) backpackWheel.SetActive(false);
    }

    public void StartEnergyDrink()
    {
        energyDrinkActive = true;
    }

    public void EndEnergyDrink()
    {
        energyDrinkActive = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Quicksave()
    {
        quicksaves++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TheFogRises()
    {
        if (fogRises != null) fogRises.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TheGhostsRise()
    {
        if (ghostsRise != null) ghostsRise.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TheGloomRises()
    {
        if (gloomRises != null) gloomRises.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TheLavaRises()
    {
        if (lavaRises != null) lavaRises.SetActive(true);
    }
}

// The game's service locator: a service is made once, on its first request, and kept for the session.
public class GameHandler : MonoBehaviour
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class
    {
        if (services.TryGetValue(typeof(T), out object known) && !(known is UnityEngine.Object dead && dead == null))
        {
            return (T)known;
        }
        object made;
        if (typeof(Component).IsAssignableFrom(typeof(T)))
        {
            made = FindAnyObjectByType(typeof(T));
        }
        else
        {
            made = typeof(T).GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(typeof(T)) : null;
        }
        if (made == null || (made is UnityEngine.Object gone && gone == null)) return null;
        services[typeof(T)] = made;
        return (T)made;
    }
}

public class GameUtils : MonoBehaviourPun
{
    public static GameUtils instance;
    public int permanentItemsPlaced;

    private void Awake()
    {
        instance = this;
    }

    public static void ApplySerializedRunSettings(byte[] serializedRunSettings)
    {
        RunSettings.ApplySerialized(serializedRunSettings);
    }

    public void IgnoreCollisions(Collider[] first, Collider[] second, float seconds)
    {
        foreach (Collider a in first)
        {
            foreach (Collider b in second)
            {
                if (a != null && b != null) Physics.IgnoreCollision(a, b, true);
            }
        }
    }

    private void IncrementPermanentItemsPlaced()
    {
        permanentItemsPlaced++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void InstantiateAndGrabRPC(string itemPrefabName, PhotonView characterView, int itemViewID)
    {
    }
}

public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public Transform loose;
    public float shake;
    public Vector3 rotationShake;

    private void Awake()
    {
        instance = this;
    }

    public void AddPerlinShake(float amount = 1f, float duration = 0.3f, float scale = 15f)
    {
        shake += amount;
    }

    public void AddPerlinShakeProximity(Vector3 position, float amount = 1f, float duration = 0.3f, float scale = 15f, float range = 10f)
    {
        Character observed = Character.observedCharacter;
        if (observed == null) return;
        float dist = Vector3.Distance(observed.Center, position);
        if (dist < range) shake += amount * (1f - dist / range);
    }

    public void AddRotationShake_Local_Loose(Vector3 force)
    {
        rotationShake += force;
    }

    public Vector3 GetRotation()
    {
        return rotationShake;
    }
}

public class GenericOptimizer : MonoBehaviour
{
    public float rangeToDisableScripts = 100f;
    public MonoBehaviour[] scripts = new MonoBehaviour[0];
    private bool scriptsEnabled = true;

    private void Update()
    {
        UpdateOptimization();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOptimization()
    {
        bool near = false;
        foreach (Character one in Character.AllCharacters)
        {
            if (one != null && Vector3.Distance(one.Center, transform.position) <= rangeToDisableScripts) near = true;
        }
        if (near != scriptsEnabled) SetScriptsEnabled(near);
    }

    public void SetScriptsEnabled(bool enabled)
    {
        scriptsEnabled = enabled;
        foreach (MonoBehaviour one in scripts)
        {
            if (one != null) one.enabled = enabled;
        }
    }
}

public class GiantTreeAchievementZone : MonoBehaviour
{
    public bool reached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        Character character = other != null ? other.GetComponentInParent<Character>() : null;
        if (character != null && character.IsLocal) reached = true;
    }
}

public class Glider : ItemComponent
{
    public float stamUse = 0.05f;
    public float extraOpeningCost = 0.1f;
    public float soarForwardForce = 10f;
    public GameObject sfxLoop;
    private bool _gliding;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Character holder = item != null ? item.holderCharacter : null;
        _gliding = holder != null && holder.data != null && !holder.data.isGrounded;
        if (sfxLoop != null) sfxLoop.SetActive(_gliding);
        if (_gliding && holder.refs.movement != null) holder.refs.movement.ApplyGlider(1f, 1f, soarForwardForce);
    }
}

public static class GlobalEvents
{
    public static Action<Item, Character> OnItemRequested;

    public static void TriggerItemRequested(Item item, Character interactor)
    {
        OnItemRequested?.Invoke(item, interactor);
    }
}

public class GrassChunk : MonoBehaviour
{
    public List<GrassPoint> GrassPoints = new List<GrassPoint>();
}

[Serializable]
public struct GrassPoint
{
    public Vector3 position;
    public Vector3 normal;
}

public class GrassRenderer : MonoBehaviour
{
    public Material m_grassRenderMaterial;
}

namespace Peak
{
    public class FogSafeZoneManager : MonoBehaviour
    {
    }

    public class ForceFogShaderHeight : MonoBehaviour
    {
        public enum FogTypes
        {
            SkyFog = 0,
            Gloom = 1,
            Foliage = 2,
            HighThreshold = 3
        }

        public FogTypes fogType;
        public float height;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            height = transform.position.y;
        }
    }

    public class ForceHeroTextTrigger : MonoBehaviour
    {
        public string textIndex;
        public Vector3 centerOffset;
        public Vector3 extents = Vector3.one;
        public AudioClip clip;
        public bool mysteryTime;
        public bool triggered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }

    public class GhostBall : MonoBehaviourPun
    {
        public float chaseHeight = -100f;
        public float maxHeight = float.PositiveInfinity;
        public float lifetime = 60f;
        public float repelForce = 10f;
        public float timeBeforeNoGoingBackImGonnaExplode = 3f;
        public float fieldRadius = 10f;
        private bool _readyToExplode;
        private bool exploding;
        private float explosionTick;
        private float tickUntilDespawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            tickUntilDespawn = lifetime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            tickUntilDespawn -= Time.deltaTime;
            UpdateMovement();
            if (photonView != null && photonView.IsMine) UpdateExplosion_Host();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovement()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateExplosion_Host()
        {
            if (_readyToExplode) explosionTick += Time.deltaTime;
            if (explosionTick >= timeBeforeNoGoingBackImGonnaExplode && !exploding) Explode();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Explode()
        {
            exploding = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TargetValid(Character c)
        {
            return c != null && c.data != null && !c.data.dead;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CharacterInField(Character c)
        {
            return c != null && Vector3.Distance(c.Center, transform.position) <= fieldRadius;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CharacterEscapedField(Character c)
        {
            return !CharacterInField(c);
        }

        private IEnumerator DestroyInASec()
        {
            yield return new WaitForSeconds(1f);
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
        }
    }

    public class GhostBallSpawner : MonoBehaviour
    {
        public static GhostBallSpawner Instance;
        public GameObject ghostBallPrefab;
        public Transform maxHeightTransform;
        public Transform spawnMaxDepthTransform;

        private void Awake()
        {
            Instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }

    public class GloomSafeZone : MonoBehaviour
    {
        public static List<GloomSafeZone> ALL_GLOOM_SAFE_ZONES = new List<GloomSafeZone>();
        public bool isLit;
        public bool isCandle;
        public float statusProtectionRadius = 10f;

        private void OnEnable()
        {
            if (!ALL_GLOOM_SAFE_ZONES.Contains(this)) ALL_GLOOM_SAFE_ZONES.Add(this);
        }

        private void OnDisable()
        {
            ALL_GLOOM_SAFE_ZONES.Remove(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CharacterProtectedFromStatus(Character character, out GloomSafeZone zone, out float distanceFromZone)
        {
            zone = null;
            distanceFromZone = float.PositiveInfinity;
            if (character == null) return false;
            foreach (GloomSafeZone one in ALL_GLOOM_SAFE_ZONES)
            {
                if (one == null || !one.isLit) continue;
                float distance = Vector3.Distance(one.transform.position, character.Center);
                if (distance < distanceFromZone)
                {
                    distanceFromZone = distance;
                    zone = one;
                }
            }
            return zone != null && distanceFromZone <= zone.statusProtectionRadius;
        }
    }
}

namespace Peak.Island
{
    public class GloomVoiceConfuser : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }
}
