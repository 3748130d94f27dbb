// Stand-in of game types M (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Pun.StandIn;
using UnityEngine;
using Zorro.Core;
using System.Runtime.CompilerServices;

// A bean that grows a vine where it lands.
public class MagicBean : ItemComponent
{
    public bool planted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

// The game camera.
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private MonoBehaviour camOverride;

    public void Awake()
    {
        instance = this;
    }
}

// Moves the main camera with the local character, or spectating another.
public class MainCameraMovement : MonoBehaviour
{
    public static Character specCharacter;

    public float characterPovLerpRate = 10f;
    public float characterPovMaxDistance = 1f;
    public float spectateZoomButtonSpeed = 5f;
    public float spectateZoomMin = 1f;
    public float spectateZoomMax = 10f;
    private MainCamera cam;
    private bool isSpectating;
    private bool isGodCam;
    private Vector3 targetPlayerPovPosition;

    public void Awake()
    {
        cam = GetComponent<MainCamera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Character local = Character.localCharacter;
        if (isGodCam)
        {
            return;
        }
        if (local != null && !local.data.dead)
        {
            isSpectating = false;
            CharacterCam();
        }
        else
        {
            isSpectating = true;
            Spectate();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CharacterCam()
    {
        Character local = Character.localCharacter;
        if (local == null)
        {
            return;
        }
        targetPlayerPovPosition = local.Center;
        transform.position = Vector3.Lerp(transform.position, targetPlayerPovPosition, Mathf.Clamp01(Time.deltaTime * characterPovLerpRate));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spectate()
    {
        if (specCharacter != null)
        {
            transform.position = specCharacter.Center;
        }
    }
}

public class MainMenu : MonoBehaviour
{
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        started = true;
    }
}

// The title page: the continue button shows when a quicksave exists.
public class MainMenuMainPage : MonoBehaviour
{
    public bool continueShown;
    public bool continueClicked;
    [SerializeField]
    private UnityEngine.UI.Button m_continueButton;

    private void Start()
    {
        SetUpContinueButton();
        if (m_continueButton != null) m_continueButton.onClick.AddListener(ContinueFromQuicksaveClicked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetUpContinueButton()
    {
        continueShown = Peak.Quicksave.Exists;
        if (m_continueButton != null) m_continueButton.gameObject.SetActive(continueShown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ContinueFromQuicksaveClicked()
    {
        continueClicked = true;
        // The saved run's room is hosted with the save in use (offline where it was played offline), then its scene loads.
        Peak.Quicksave.ShouldUseSaveData = true;
        Photon.Realtime.RoomOptions options = Peak.Network.NetworkingUtilities.HostRoomOptions();
        if (Peak.Quicksave.SavedRun.LobbyType == Peak.Quicksave.LobbyMode.PlayOffline) PhotonHost.StartOffline("continue", options: options);
        else PhotonHost.StartOnline("continue", options: options);
        Peak.Quicksave.LoadSavedGameScene();
    }
}

// A mandrake that screams when picked up.
public class Mandrake : ItemComponent
{
    public PhotonView view;
    public TimeEvent timeEvent;
    private float screamWaitTime = 2f;
    public int screams;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        view = GetComponent<PhotonView>();
        timeEvent = GetComponent<TimeEvent>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPC_Scream()
    {
        screams++;
    }
}

public class MandrakeScreamFX : MonoBehaviour
{
    [SerializeField]
    private Mandrake mandrake;
    public AudioSource source;
    public bool playing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartScreamFX()
    {
        playing = true;
        if (source != null)
        {
            source.Play();
        }
    }
}

// The list of level scenes, per biome: the island, the one level scene here.
public class MapBaker : SingletonAsset<MapBaker>
{
    public List<string> AllLevels = new List<string> { "Assets/Scenes/WilIsland.unity" };
    public List<string> BiomeIDs = new List<string> { "ShoreTropicsAlpineCaldera" };

    private int GetLevelIndex(int levelIndex)
    {
        return AllLevels.Count == 0 ? 0 : ((levelIndex % AllLevels.Count) + AllLevels.Count) % AllLevels.Count;
    }

    public string GetLevel(int levelIndex)
    {
        return AllLevels.Count == 0 ? null : AllLevels[GetLevelIndex(levelIndex)];
    }

    public string GetBiomeID(int levelIndex)
    {
        return levelIndex >= 0 && levelIndex < BiomeIDs.Count ? BiomeIDs[levelIndex] : null;
    }
}

// A menu window: opened and closed, with the flags its subclasses say.
public abstract class MenuWindow : MonoBehaviour
{
    public static List<MenuWindow> AllActiveWindows = new List<MenuWindow>();

    public bool isOpen;

    public abstract bool openOnStart { get; }
    public abstract bool showCursorWhileOpen { get; }
    public abstract bool blocksPlayerInput { get; }
    public abstract bool closeOnUICancel { get; }
    public virtual bool closeOnPause => true;
    public virtual bool selectOnOpen => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
        if (!AllActiveWindows.Contains(this))
        {
            AllActiveWindows.Add(this);
        }
        OnOpen();
    }

    public virtual void OnOpen()
    {
    }

    public void Close()
    {
        isOpen = false;
        AllActiveWindows.Remove(this);
        gameObject.SetActive(false);
    }

    // A window gone with its scene is open no more.
    private void OnDestroy()
    {
        AllActiveWindows.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

// A creature that patrols, targets a character and attacks.
public class Mob : MonoBehaviourPun
{
    public enum MobState
    {
        Walking,
        Targeting,
        Attacking,
        Dead,
        Sleeping,
    }

    public float aggroDistance = 15f;
    public float sleepDistance = 60f;
    public float movementSpeed = 2f;
    public float turnRate = 3f;
    public bool sleeping;
    public Character forcedCharacterTarget;
    public MobItem mobItem;
    private Character _targetChar;
    private float _timeLastAttacked;
    private float _timeLastCheckedForTarget;
    private float _timeLastSwitchedTarget;
    private float attackCooldown = 2f;
    private float postAttackRest = 1f;
    private bool attacking;
    private bool hitGround;
    private Vector3 lastPos;
    private Vector3 startPos;
    private Vector3 startUp;
    private Rigidbody rig;
    private MobState _mobState;

    private MobState mobState
    {
        get { return _mobState; }
        set { _mobState = value; }
    }

    private Character targetChar
    {
        get { return _targetChar; }
        set
        {
            _targetChar = value;
            _timeLastSwitchedTarget = Time.time;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        rig = GetComponent<Rigidbody>();
        mobItem = GetComponent<MobItem>();
        startPos = transform.position;
        startUp = transform.up;
        lastPos = startPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (mobState == MobState.Dead || sleeping)
        {
            return;
        }
        Targeting();
        if (targetChar != null)
        {
            Attacking();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void FixedUpdate()
    {
        hitGround = DoGroundRaycast();
        lastPos = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DoGroundRaycast()
    {
        return Physics.Raycast(transform.position + transform.up * 0.5f, -transform.up, 1f, HelperFunctions.terrainMapMask);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Targeting()
    {
        _timeLastCheckedForTarget = Time.time;
        if (forcedCharacterTarget != null)
        {
            targetChar = forcedCharacterTarget;
            mobState = MobState.Targeting;
            return;
        }
        if (targetChar != null && !TargetValid(targetChar))
        {
            targetChar = null;
            mobState = MobState.Walking;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Attacking()
    {
        if (Time.time - _timeLastAttacked < attackCooldown + postAttackRest)
        {
            return;
        }
        attacking = true;
        _timeLastAttacked = Time.time;
        mobState = MobState.Attacking;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TargetValid(Character target)
    {
        return target != null && !target.data.dead
            && Vector3.Distance(target.Center, transform.position) < aggroDistance;
    }

    private Vector3 GetNewPatrolPos()
    {
        return startPos + new Vector3(UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
    }
}

// The item half of a mob that can be carried.
public class MobItem : Item
{
}

// Every mob of the level.
public class MobManager : MonoBehaviour
{
    public static MobManager instance;

    public List<Mob> mobs = new List<Mob>();

    public void Awake()
    {
        instance = this;
    }
}
