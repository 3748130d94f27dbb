// Stand-in of the game's types A* (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using System.Runtime.CompilerServices;

public enum ACHIEVEMENTTYPE
{
    NONE = 0,
    BeachBadge = 1,
    TropicsBadge = 2,
    AlpineBadge = 3,
    MesaBadge = 4,
    CalderaBadge = 5,
    KilnBadge = 6,
    PeakBadge = 7,
    RootsBadge = 8,
    NadirBadge = 9
}

public class AOE : MonoBehaviour
{
    public float range = 5f;
    public float statusAmount;
    public CharacterAfflictions.STATUSTYPE statusType;
    public CharacterAfflictions.STATUSTYPE[] addtlStatus = new CharacterAfflictions.STATUSTYPE[0];
    public List<float> addlStatusAmountOverrides = new List<float>();
    public bool hasAffliction;
    public string illegalStatus;
    public float knockback;
    public bool ignoreFactor;
    public float factorPow = 1f;
    public float minFactor;
    public bool requireLineOfSigh;
    public bool explodeOnEnable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (explodeOnEnable) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        foreach (Character target in Character.AllCharacters)
        {
            if (target == null || target.refs == null || target.refs.afflictions == null) continue;
            float dist = Vector3.Distance(transform.position, target.Center);
            if (dist > range) continue;
            float factor = ignoreFactor ? 1f : Mathf.Pow(1f - dist / range, factorPow);
            if (factor < minFactor) continue;
            if (statusAmount != 0f) target.refs.afflictions.AddStatus(statusType, statusAmount * factor);
            if (addtlStatus == null) continue;
            for (int i = 0; i < addtlStatus.Length; i++)
            {
                float amount = addlStatusAmountOverrides != null && i < addlStatusAmountOverrides.Count ? addlStatusAmountOverrides[i] : statusAmount;
                target.refs.afflictions.AddStatus(addtlStatus[i], amount * factor);
            }
        }
    }
}

public class AchievementManager : Zorro.Core.Singleton<AchievementManager>
{
    public static bool GotStats;
    public SerializableRunBasedValues runBasedValueData = new SerializableRunBasedValues();
    public int maxAscent;
    public List<ACHIEVEMENTTYPE> unlocked = new List<ACHIEVEMENTTYPE>();

    public int GetMaxAscent()
    {
        return maxAscent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAchievementUnlocked(ACHIEVEMENTTYPE achievementType)
    {
        return unlocked.Contains(achievementType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestTimeAchievements()
    {
    }
}

[Serializable]
public abstract class AdditionalCookingBehavior
{
    public int cookedAmountToTrigger = 1;
    public bool onlyOnce;
    private ItemCooking itemCooking;
    private bool triggered;

    public void Cook(ItemCooking cooking, int cookedAmount)
    {
        itemCooking = cooking;
        if (onlyOnce && triggered) return;
        if (cookedAmount < cookedAmountToTrigger) return;
        triggered = true;
        TriggerBehaviour(cookedAmount);
    }

    protected abstract void TriggerBehaviour(int cookedAmount);
}

public class AddScreenshake : MonoBehaviour
{
    public float amount;
}

public class AirportCheckInKiosk : MonoBehaviourPun
{
    public bool awoken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        awoken = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(int ascent)
    {
        LoadIslandMaster(ascent, RunSettings.GetSerializedRunSettings());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadIslandMaster(int ascent, byte[] serializedRunSettings)
    {
        // The next level of the level list.
        string level = Zorro.Core.SingletonAsset<MapBaker>.Instance.GetLevel(GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset);
        photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, System.IO.Path.GetFileNameWithoutExtension(level), ascent, serializedRunSettings);
    }

    // Every client takes the ascent and goes to the island behind the loading screen, which lives across the load.
    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] serializedRunSettings)
    {
        Ascents.currentAscent = ascent;
        LoadThroughScreen(sceneName);
    }

    // The scene behind the loading screen, then its map (the kiosk's load and the title's Continue).
    internal static void LoadThroughScreen(string sceneName)
    {
        LoadingScreenHandler screen = FindFirstObjectByType<LoadingScreenHandler>();
        if (screen == null)
        {
            screen = new GameObject("LoadingScreenHandler").AddComponent<LoadingScreenHandler>();
            DontDestroyOnLoad(screen.gameObject);
        }
        screen.Load(new[] { LoadIsland(sceneName) });
    }

    private static System.Collections.IEnumerator LoadIsland(string sceneName)
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        yield return null;
        MapHandler.InitializeMap();
    }
}

public class AmbienceAudio : MonoBehaviour
{
    public AudioSource mainMusic;
    public AudioSource stingerSource;
    public AudioClip tropicsSunrise;
    public AudioClip tropicsSunset;
    public AudioClip alpineSunrise;
    public AudioClip alpineSunset;
    public AudioClip desertSunrise;
    public AudioClip desertSunset;
    public AudioClip rootsSunrise;
    public AudioClip rootsSunset;
    public AudioClip climbStingerTropics;
    public AudioClip climbStingerAlpine;
    public AudioClip climbStingerMesa;
    public AudioClip climbStingerCaldera;
    public AudioClip climbStingerKiln;
    public AudioClip climbStingerPeak;
    public AudioClip climbStingerRoots;
    public AudioClip climbStingerGloom;
    public AudioClip climbStingerCitadel;
    public AudioClip climbStingerNadir;
    public float beachStingerZ;
    public float tropicsStingerZ;
    public float alpineStingerZ;
    public float calderaStingerZ;
    public float kilnStingerY;
    public float peaksTingerZ;
    private bool playedBeach;
    private bool playedTropicsOrRoots;
    private bool playedAlpineOrMesa;
    private bool playedCalderaOrGloom;
    private bool playedKiln;
    private bool playedTomb;
    private float priorityMusicTimer;
    private CitadelAmbience _citadelAmbience;
    private GameObject _volcanoObj;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        _citadelAmbience = FindFirstObjectByType<CitadelAmbience>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (priorityMusicTimer > 0f) priorityMusicTimer -= Time.deltaTime;
        Character observed = Character.observedCharacter;
        if (observed == null) return;
        Vector3 at = observed.Center;
        if (!playedBeach && at.z > beachStingerZ) { playedBeach = true; Stinger(climbStingerTropics); }
        if (!playedTropicsOrRoots && at.z > tropicsStingerZ) { playedTropicsOrRoots = true; Stinger(climbStingerTropics); }
        if (!playedAlpineOrMesa && at.z > alpineStingerZ) { playedAlpineOrMesa = true; Stinger(climbStingerAlpine); }
        if (!playedCalderaOrGloom && at.z > calderaStingerZ) { playedCalderaOrGloom = true; Stinger(climbStingerCaldera); }
        if (!playedKiln && at.y > kilnStingerY) { playedKiln = true; Stinger(climbStingerKiln); }
        if (!playedTomb && at.y > 450f) { playedTomb = true; Stinger(climbStingerCitadel); }
    }

    private void Stinger(AudioClip clip)
    {
        if (stingerSource == null || clip == null) return;
        stingerSource.clip = clip;
        stingerSource.Play();
    }
}

public class AmbienceManager : MonoBehaviour
{
    public static AmbienceManager instance;
    public float maxFog = 1f;
    public float currentFog;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        currentFog = Mathf.Min(currentFog, maxFog);
    }
}

public class AnimatedMouth : MonoBehaviour
{
    public bool isSpeaking;
    public float amplitude;
    public float maxAmplitude = 1f;
    public Renderer mouthRenderer;
    public Texture2D[] mouthTextures = new Texture2D[0];

    public float NormalizedAmplitude => maxAmplitude > 0f ? Mathf.Clamp01(amplitude / maxAmplitude) : 0f;
}

[Serializable]
public class AnimatedShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public AnimationCurve paramValue = new AnimationCurve();
}

public class Antlion : MonoBehaviour
{
    public float timer;

    private void Start()
    {
        timer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timer += Time.deltaTime;
    }
}

public class ArrowShooter : MonoBehaviourPun, IPunObservable
{
    public int ammo;
    public float fireRate = 1f;
    private float counter;
    public Transform shooter;
    public float warningLineLength = 50f;
    private Vector3 pos;
    private Vector3 forward;

    // The trap takes its spot and aim from the muzzle when it wakes, and draws its warning line.
    private void OnEnable()
    {
        Transform muzzle = shooter != null ? shooter : transform;
        pos = muzzle.position;
        forward = muzzle.forward;
        DrawWarningLine();
    }

    // The warning line runs from the stored spot along the stored aim.
    private void DrawWarningLine()
    {
        LineRenderer line = GetComponentInChildren<LineRenderer>();
        if (line == null)
        {
            return;
        }
        line.positionCount = 2;
        line.SetPosition(0, pos);
        line.SetPosition(1, pos + forward * warningLineLength);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        counter += Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) stream.SendNext(ammo);
        else ammo = (int)stream.ReceiveNext();
    }
}

public class AscentData : Zorro.Core.SingletonAsset<AscentData>
{
    [Serializable]
    public class AscentInstanceData
    {
        public string title;
        public string description;
        public Color color = Color.white;

        public string localizedTitle => title;
        public string localizedDescription => description;
    }

    // The ladder as the mod reads it: grade n at index n + 2, from -2 up to 8 (Nadir); -1 Tenderfoot, 0 Peak.
    public List<AscentInstanceData> ascents = Ladder();

    private static List<AscentInstanceData> Ladder()
    {
        var ladder = new List<AscentInstanceData>();
        for (int grade = -2; grade <= 8; grade++)
        {
            string title = grade == -1 ? "Tenderfoot" : grade == 0 ? "Peak" : "Ascent " + grade;
            ladder.Add(new AscentInstanceData { title = title, description = "" });
        }
        return ladder;
    }
}

public class AscentUI : MonoBehaviour
{
    public TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (text != null) text.text = Ascents.currentAscent.ToString();
    }
}

public static class Ascents
{
    public static int currentAscent;

    public static float fallDamageMultiplier
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => currentAscent >= 1 ? 2f : 1f;
    }
    public static float etcDamageMultiplier => 1f;
    public static float hungerRateMultiplier => currentAscent >= 2 ? 1.6f : 1f;
    public static int itemWeightModifier => currentAscent >= 3 ? 1 : 0;
    public static bool shouldSpawnFlare => currentAscent < 4;
    public static bool isNightCold => currentAscent >= 5;
    public static bool shouldSpawnZombie => currentAscent >= 6;
    public static float startingCurse => currentAscent >= 7 ? 0.1f : 0f;
    public static bool shouldRequireNadir => currentAscent >= 8;
    public static bool fogEnabled => true;
}

public class AudioLevelSlider : MonoBehaviour
{
    public Photon.Realtime.Player player;
    public TMP_Text playerName;
    public UnityEngine.UI.Slider slider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(Photon.Realtime.Player player)
    {
        this.player = player;
        if (playerName != null && player != null) playerName.text = player.NickName;
    }
}

public class AudioLoop : MonoBehaviour
{
    public AudioSource loop;
    public float volume = 1f;
    public float pitch = 1f;
}
