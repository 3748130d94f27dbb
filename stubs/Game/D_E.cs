// Stand-in of the game's types D* and E* (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

public enum DataEntryKey
{
    None = 0,
    ItemUses = 1,
    Fuel = 2,
    FlareActive = 3,
    ItemSlots = 4,
    BackpackItemSlots = 5
}

public abstract class DataEntryValue
{
    // A new entry's setup hook: nothing to set up beyond the field values.
    public virtual void Init()
    {
    }
}

public class DayNightManager : MonoBehaviourPun
{
    public enum ShaderParams
    {
        SkyTop = 0,
        SkyMid = 1,
        SkyBottom = 2,
        SunSize = 3,
        InSpace = 4
    }

    public static DayNightManager instance;

    public DayNightProfile currentProfile;
    public DayNightProfile newProfile;
    public float dayNightBlend;
    public Light sun;
    public Light moon;
    public Light lensFlare;
    public Transform earth;
    public int dayCount = 1;
    public float timeOfDay = 9f;
    public float dayLengthMinutes = 30f;
    public float isDay = 1f;
    public float rainstormWindFactor;
    public float snowstormWindFactor;
    public float specialDaySkyBlend;
    public float specialDaySunBlend;

    public float timeOfDayNormalized => timeOfDay / 24f;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timeOfDay += Time.deltaTime / Mathf.Max(0.01f, dayLengthMinutes * 60f) * 24f;
        if (timeOfDay >= 24f)
        {
            timeOfDay -= 24f;
            dayCount++;
        }
        UpdateCycle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCycle()
    {
        isDay = timeOfDay >= 6f && timeOfDay < 18f ? 1f : 0f;
        if (earth != null) earth.rotation = Quaternion.Euler(timeOfDayNormalized * 360f, 0f, 0f);
        // The lights follow the hour: the sun over the day's arc, up to the profile's sun intensity at noon; the moon
        // over the night's, full at midnight.
        float arc = Mathf.Sin((timeOfDay - 6f) / 12f * Mathf.PI);
        if (sun != null) sun.intensity = Mathf.Max(0f, arc) * (currentProfile != null ? currentProfile.sunIntensity : 1f);
        if (moon != null) moon.intensity = Mathf.Max(0f, -arc);
        if (currentProfile == null || currentProfile.animatedGlobalShaderFloats == null) return;
        foreach (AnimatedShaderParameters one in currentProfile.animatedGlobalShaderFloats)
        {
            if (one != null && one.paramValue != null) Shader.SetGlobalFloat(getShaderValue(one.parameter), one.paramValue.Evaluate(timeOfDayNormalized));
        }
    }

    public string getShaderValue(ShaderParams param)
    {
        return "_" + param;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlendProfiles(DayNightProfile profile)
    {
        newProfile = profile;
        dayNightBlend = 0f;
    }

    [PunRPC]
    public void RPCA_SyncTime(int dayCount, float timeOfDay)
    {
        this.dayCount = dayCount;
        this.timeOfDay = timeOfDay;
    }
}

public class DayNightProfile : ScriptableObject
{
    public Gradient skyTopGradient = new Gradient();
    public Gradient skyMidGradient = new Gradient();
    public Gradient skyBottomGradient = new Gradient();
    public ShaderParameters[] globalShaderFloats = new ShaderParameters[0];
    public ShaderParameters[] globalStaticShaderFloats = new ShaderParameters[0];
    public ShaderParametersColors[] globalStaticShaderColors = new ShaderParametersColors[0];
    public AnimatedShaderParameters[] animatedGlobalShaderFloats = new AnimatedShaderParameters[0];
    public float sunIntensity = 1f;
}

public class DecorSpawner : LevelGenStep
{
    public GameObject[] props = new GameObject[0];
    public Transform[] spawnPoints = new Transform[0];
    public Vector2Int minMaxSpawn = new Vector2Int(1, 1);
    public Vector2 scaleMinMax = new Vector2(1f, 1f);
    public float overallSpawnChance = 1f;
}

public class DesertRockSpawner : LevelGenStep
{
    public GameObject[] blockerObjects = new GameObject[0];
    public GameObject[] enterenceObjects = new GameObject[0];
}

public class DestroyBasedOnPlayerCount : MonoBehaviourPun
{
    public int destroyIfPlayerCountIsLessThan = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator Start()
    {
        yield return null;
        if (PhotonNetwork.PlayerList.Length < destroyIfPlayerCountIsLessThan) Destroy(gameObject);
    }
}

public class DisableBasedOnRunSettings : MonoBehaviour
{
    public RunSettingsEnum disableIfSettingDisabled;
}

public class DrawPool : MonoBehaviour
{
    public Mesh mesh;
    public Material material;
    public Transform transformsParent;
    public Matrix4x4[] matricies = new Matrix4x4[0];
}

public class Dynamite : ItemComponent
{
    public GameObject explosionPrefab;
    public float fuseTime = 5f;
    public bool lit;
    private Vector3 dynamitePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        dynamitePosition = transform.position;
    }

    private void Update()
    {
        TestLightWick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TestLightWick()
    {
        dynamitePosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPC_Explode()
    {
        if (explosionPrefab != null) UnityEngine.Object.Instantiate<GameObject>(explosionPrefab, dynamitePosition, Quaternion.identity);
    }
}


public class EnablingSubstep : MonoBehaviour
{
}

public class EndScreen : MenuWindow
{
    public enum TimelineNote : byte
    {
        None = 0,
        Died = 1,
        Revived = 2,
        PassedOut = 3,
        Won = 4
    }

    public struct TimelineInfo
    {
        public Biome.BiomeType biome;
        public ushort heightRecord;
        public float timestamp;
        public TimelineNote Note;

        public TimelineInfo(Biome.BiomeType biome, ushort heightRecord, float timestamp, TimelineNote note)
        {
            this.biome = biome;
            this.heightRecord = heightRecord;
            this.timestamp = timestamp;
            Note = note;
        }

        public float height => heightRecord;

        public bool won => Note == TimelineNote.Won;
    }

    public static EndScreen instance;

    public override bool openOnStart => false;
    public override bool showCursorWhileOpen => true;
    public override bool blocksPlayerInput => true;
    public override bool closeOnUICancel => false;
    public CanvasGroup canvasGroup;
    public RectTransform timelinePanel;
    public TMP_Text endTime;
    public GameObject peakBanner;
    public GameObject peakNadirBanner;
    public GameObject deadBanner;
    public GameObject yourFriendsWonBanner;
    public GameObject miniWinBanner;
    public Image deadPip;
    public Image passedOutPip;
    public GameObject ascentsUnlockObject;
    public GameObject promotionUnlockObject;
    public GameObject cosmeticUnlockObject;
    public TextMeshProUGUI cosmeticUnlockTitle;
    public RawImage cosmeticUnlockIcon;
    public Button cosmeticNextButton;
    public float cameraTop;
    public int peaksReached;
    public int pipsDrawn;
    public EndScreenScoutWindow[] scoutWindows = new EndScreenScoutWindow[0];

    private void Awake()
    {
        instance = this;
    }

    // Opens with a row for each character, the rows past them hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        isOpen = true;
        for (int i = 0; i < scoutWindows.Length; i++)
        {
            scoutWindows[i].gameObject.SetActive(i < Character.AllCharacters.Count);
            if (i < Character.AllCharacters.Count) scoutWindows[i].Init(Character.AllCharacters[i]);
        }
        StartCoroutine(TimelineRoutine(Character.AllCharacters));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TimelineRoutine(List<Character> allCharacters)
    {
        cameraTop = 1300f;
        foreach (Character one in allCharacters)
        {
            if (one == null || one.refs.stats == null) continue;
            List<TimelineInfo> timeline = one.refs.stats.timelineInfo;
            for (int i = 0; i < timeline.Count; i++)
            {
                TimelineInfo entry = timeline[i];
                if (entry.height > cameraTop) continue;
                DrawPip(entry);
                CheckPeak(entry);
                yield return null;
            }
        }
        yield return BadgeRoutine();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrawPip(TimelineInfo info)
    {
        float y = info.height / 1200f;
        if (y >= 0f) pipsDrawn++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckPeak(TimelineInfo timelineInfo)
    {
        if (timelineInfo.won) peaksReached++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator BadgeRoutine()
    {
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator CosmeticUnlockRoutine(CustomizationOption cosmetic)
    {
        if (cosmeticUnlockObject != null) cosmeticUnlockObject.SetActive(true);
        if (cosmeticUnlockIcon != null && cosmetic != null) cosmeticUnlockIcon.texture = cosmetic.texture;
        yield return null;
    }
}

public class EndScreenScoutWindow : MonoBehaviour
{
    public TMP_Text scoutName;
    public Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(Character character)
    {
        this.character = character;
        if (scoutName != null && character != null) scoutName.text = character.characterName;
    }
}

public class EruptionSpawner : MonoBehaviourPun
{
    public float timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timer += Time.deltaTime;
    }

    // An eruption breaks out at the position, as a child of the spawner.
    [PunRPC]
    public void RPCA_SpawnEruption(Vector3 position)
    {
        GameObject eruption = new GameObject("Eruption");
        eruption.transform.SetParent(transform, false);
        eruption.transform.position = position;
    }
}

public class EventOnItemCollision : MonoBehaviour
{
    public int collisions;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        collisions++;
    }
}

namespace Peak
{
    public class EarlyWorm : MonoBehaviour
    {
    }

    public class EnvironmentLoopHelper : MonoBehaviour
    {
        public AudioSource[] loops = new AudioSource[0];
    }
}
