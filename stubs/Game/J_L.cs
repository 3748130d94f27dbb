// Stand-in of game types J..L (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

// Sounds and animation of using an item.
public class ItemUseFeedback : MonoBehaviour
{
    public string useAnimation = "";
    public SFX_Instance[] equip = new SFX_Instance[0];
    public SFX_Instance[] sfxUsed = new SFX_Instance[0];
}

// A vine strung between two points that a character can hang on.
public class JungleVine : MonoBehaviourPun, IInteractible
{
    public enum ColliderType
    {
        Capsule,
        Sphere,
    }

    public ColliderType colliderType;
    public string displayName = "Vine";
    public GameObject startPoint;
    public GameObject endcap;
    public float meshLength = 1f;
    public float minDown = 2f;
    public float maxDown = 6f;
    public Vector3 from;
    public Vector3 to;
    public Vector3 mid;
    public float hang;
    public bool built;

    // The sagging midpoint of a vine from start to end; false when it would not hang free.
    public static bool CheckVinePath(Vector3 from, Vector3 to, float hang, out Vector3 mid)
    {
        mid = (from + to) * 0.5f + Vector3.up * hang;
        return (to - from).sqrMagnitude > 0.01f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceBuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        this.from = from;
        this.to = to;
        this.hang = hang;
        this.mid = mid;
        built = true;
        if (startPoint != null)
        {
            startPoint.transform.position = from;
        }
        if (endcap != null)
        {
            endcap.transform.position = to;
        }
    }

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        ForceBuildVine(from, to, hang, mid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return built;
    }

    /// <summary>
    /// Grabbing does nothing in this stub: the body is empty, so the interactor is never attached
    /// to the vine even when IsInteractible allows it.
    /// </summary>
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
        return built ? mid : transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public string GetInteractionText()
    {
        return "grab";
    }

    public string GetName()
    {
        return displayName;
    }
}

// Below this plane a character is sent back.
public class KillPlane : MonoBehaviour
{
}

// The thud of a character landing.
public class LandImpactAudio : MonoBehaviour
{
    private Character character;
    private float prevY;
    private float storeYVel;

    public void Awake()
    {
        character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float y = transform.position.y;
        if (Time.deltaTime > 0f)
        {
            storeYVel = (y - prevY) / Time.deltaTime;
        }
        prevY = y;
    }
}

// A lantern item: its light burns while lit.
public class Lantern : ItemComponent
{
    public Light lanternLight;
    public bool lit;
    private float fuel = 1f;

    public void SnuffLantern()
    {
        lit = false;
        fuel = 0f;
        if (lanternLight != null)
        {
            lanternLight.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This stub's ForceSync has an empty body, so nothing about the lantern's lit state or fuel is
    /// sent to other players.
    /// </summary>
    public void ForceSync()
    {
    }
}

// A lava surface that heats and throws characters touching it.
public class Lava : MonoBehaviour
{
    public float height = 10f;
    public float heat = 1f;
    public float heatRate = 0.1f;
    public bool isKiln;
    private Bounds bounds;
    public float counter;
    public Vector3 lastPush;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        counter += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Heat();
        DoEffects();
    }

    private bool OutsideBounds(Vector3 pos)
    {
        if (bounds.size == Vector3.zero)
        {
            return false;
        }
        return pos.x < bounds.min.x || pos.x > bounds.max.x || pos.z < bounds.min.z || pos.z > bounds.max.z;
    }

    // Hotter the closer the local character is to the surface.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Heat()
    {
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        Vector3 at = local.Center;
        if (OutsideBounds(at))
        {
            return;
        }
        float above = at.y - (transform.position.y + height);
        if (above < 10f)
        {
            local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, heatRate * heat * Time.fixedDeltaTime);
        }
    }

    // A character that touches the surface is thrown up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoEffects()
    {
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        Vector3 at = local.Center;
        if (OutsideBounds(at))
        {
            return;
        }
        float surface = transform.position.y + height - 0.5f;
        if (at.y < surface)
        {
            // This stub only records the upward push in lastPush. No force is applied to the
            // character, so touching the surface does not throw anyone here.
            lastPush = Vector3.up * 80f;
        }
    }
}

// Lights and fades of the lava post-processing.
public class LavaPost : MonoBehaviour
{
    public Transform lava1;
    public Transform lava2;
    public Transform lavaFadeIn;
    public Transform lavaStart;
    public Transform thresholdTransform;
    private MeshRenderer rend;

    public void Awake()
    {
        rend = GetComponent<MeshRenderer>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (rend != null && lavaFadeIn != null && MainCamera.instance != null)
        {
            rend.enabled = MainCamera.instance.transform.position.y < lavaFadeIn.position.y;
        }
    }
}

// A field (lava, fog, water...) that rises from its start height to its top over a travel time.
public class LavaRising : MonoBehaviourPun
{
    public enum RisingFieldType
    {
        None,
        Lava,
        Fog,
        Water,
        Gloom,
        RisingField,
        SecondaryIndependentRise,
        Eruptive,
        Caldera,
        Kiln,
        Nadir,
        VolcanoWall,
        Texture,
        LavaStub,
        Standard = Lava,
        Field = RisingField,
    }

    public static List<LavaRising> ALL_LAVA = new List<LavaRising>();

    public RisingFieldType risingFieldType = RisingFieldType.Lava;
    public Transform lava;
    public GameObject fogPlane;
    public Transform topTransform;
    public Transform heightMinimumTransform;
    public Segment requiredSegment;
    public float initialWaitTime = 60f;
    public float secondsWaitedToStart;
    public float travelTime = 600f;
    public float timeTraveled;
    public bool started;
    public bool ended;
    public bool waiting;
    private float startHeight;
    private float syncTime;

    public void Awake()
    {
        ALL_LAVA.Add(this);
        if (lava != null)
        {
            startHeight = lava.position.y;
        }
    }

    public void OnDestroy()
    {
        ALL_LAVA.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReadyToStart()
    {
        return !started && secondsWaitedToStart >= initialWaitTime;
    }

    public void StartWaiting()
    {
        waiting = true;
    }

    public void RecieveLavaData(bool started, bool ended, float timeTraveled, float secondsWaitedToStart)
    {
        this.started = started;
        this.ended = ended;
        this.timeTraveled = timeTraveled;
        this.secondsWaitedToStart = secondsWaitedToStart;
    }

    private bool TestSoul()
    {
        return started && !ended;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (waiting && !started)
        {
            secondsWaitedToStart += Time.deltaTime;
            if (ReadyToStart())
            {
                started = true;
            }
        }
        if (!started || ended)
        {
            return;
        }
        timeTraveled += Time.deltaTime;
        syncTime += Time.deltaTime;
        float t = travelTime > 0f ? Mathf.Clamp01(timeTraveled / travelTime) : 1f;
        if (lava != null && topTransform != null)
        {
            Vector3 p = lava.position;
            p.y = Mathf.Lerp(startHeight, topTransform.position.y, t);
            lava.position = p;
        }
        if (t >= 1f)
        {
            ended = true;
        }
    }
}

// A lava river laid along a spline of frames.
public class LavaRiver : MonoBehaviour
{
    [Serializable]
    public class LavaRiverFrame
    {
        public Vector3 position;
        public Vector3 up;
        public Vector3 forward;
    }

    public List<LavaRiverFrame> frames = new List<LavaRiverFrame>();
    public GameObject endRock;
    public GameObject splash;
    public GameObject spawnAlongSpline;
    public float maxLength = 100f;
    public int lightsAdded;
    public int spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Apply()
    {
        GenerateData();
        addAlongSpline();
    }

    // The river's course is extruded by the spline extruder below it.
    private void GenerateData()
    {
        UnityEngine.Splines.SplineExtrude extrude = GetComponentInChildren<UnityEngine.Splines.SplineExtrude>();
        if (extrude != null) extrude.Rebuild();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void addAlongSpline()
    {
        AddLights();
    }

    private void AddLights()
    {
        // This stub only counts the frames. For example, 12 frames give lightsAdded = 12, but no
        // light object is created.
        lightsAdded = frames.Count;
    }

    private void SpawnItemsAlongSpline()
    {
        // This stub spawns nothing. It only records frames.Count when a prefab is set, and 0 when
        // none is.
        spawned = spawnAlongSpline != null ? frames.Count : 0;
    }
}

// A step of the level generation.
public class LevelGenStep : MonoBehaviour
{
    public bool executed;

    // Returns the step's work as a run: ExecuteImmediately drains it at once.
    public virtual IEnumerator Execute()
    {
        executed = true;
        yield break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Clear()
    {
        executed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteImmediately()
    {
        IEnumerator run = Execute();
        while (run != null && run.MoveNext())
        {
        }
    }
}

// The root of a generated level.
public class LevelGeneration : MonoBehaviour
{
    public bool updateLightmap;
}

// The loading screen, which runs its processes while shown.
public class LoadingScreenHandler : MonoBehaviour
{
    public static bool loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(IEnumerator[] processes)
    {
        StartCoroutine(Run(processes));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWithoutDisablingQueue(IEnumerator[] processes)
    {
        StartCoroutine(Run(processes));
    }

    private IEnumerator Run(IEnumerator[] processes)
    {
        loading = true;
        if (processes != null)
        {
            foreach (IEnumerator process in processes)
            {
                yield return process;
            }
        }
        loading = false;
    }
}

// A text shown in the player's language; its table gives text by id (the id itself where there is none).
public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English,
        French,
        Italian,
        German,
        SpanishSpain,
        SpanishLatam,
        BRPortuguese,
        Russian,
        Ukrainian,
        SimplifiedChinese,
        TraditionalChinese,
        Japanese,
        Korean,
        Polish,
        Turkish,
    }

    public static Language CURRENT_LANGUAGE = Language.English;

    public string index;

    public static Dictionary<string, string> table = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetText(string id, bool printDebug = false)
    {
        // This stub ignores printDebug. The table starts empty, so every id comes back unchanged
        // until something fills the table.
        if (id != null && table.TryGetValue(id, out string text))
        {
            return text;
        }
        return id;
    }
}

// A suitcase that spawns its loot when opened.
public class Luggage : Spawner, IInteractibleConstant
{
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public bool IsOpen;
    public string displayName = "Luggage";
    private Renderer[] _mr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        _mr = GetComponentsInChildren<Renderer>();
        ALL_LUGGAGE.Add(this);
    }

    public void OnDestroy()
    {
        ALL_LUGGAGE.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void OpenLuggageRPC(bool spawnItems)
    {
        IsOpen = true;
        ALL_LUGGAGE.Remove(this);
        if (spawnItems)
        {
            TrySpawnItems();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsInteractible(Character interactor)
    {
        return !IsOpen;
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
        return transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public string GetInteractionText()
    {
        return "open";
    }

    public string GetName()
    {
        return displayName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConstantlyInteractable(Character interactor)
    {
        return !IsOpen;
    }

    public float GetInteractTime(Character interactor)
    {
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact_CastFinished(Character interactor)
    {
        // The call is direct, not sent through Photon, so only this client's copy opens and spawns
        // loot.
        OpenLuggageRPC(true);
    }

    public void CancelCast(Character interactor)
    {
    }

    public void ReleaseInteract(Character interactor)
    {
    }
}

// A cursed suitcase: opening it curses the opener.
public class LuggageCursed : Luggage
{
    public bool cursed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact_CastFinished(Character interactor)
    {
        // This stub only sets the flag before opening. No curse or status is applied to the
        // interactor.
        cursed = true;
        base.Interact_CastFinished(interactor);
    }
}
