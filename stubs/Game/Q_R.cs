// Stand-in of game types Q..R (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using System.Runtime.CompilerServices;

// Where a reconnecting player comes back, and whether that place is usable.
public struct ReconnectData
{
    public bool isValid;
    public Vector3 position;
    public bool dead;

    // A position above 1300 or below -2000 is not kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ReconnectData CreateFromCharacter(Character character)
    {
        ReconnectData data = new ReconnectData();
        if (character == null)
        {
            return data;
        }
        Vector3 at = character.Center;
        data.position = at;
        data.dead = character.data.dead;
        data.isValid = at.y < 1300f && at.y > -2000f;
        return data;
    }
}

// Keeps the reconnect data of every player, and sends it to the others.
public class ReconnectHandler : Singleton<ReconnectHandler>
{
    public Dictionary<int, ReconnectData> records = new Dictionary<int, ReconnectData>();
    public int broadcasts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReconnectData(Character character)
    {
        if (character == null || character.photonView == null || character.photonView.Owner == null)
        {
            return;
        }
        records[character.photonView.Owner.ActorNumber] = ReconnectData.CreateFromCharacter(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BroadcastMissingPlayerDataIfHost()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            broadcasts++;
        }
    }
}

// Destroys its object after some seconds.
public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f;
    private float counter;

    private void Update()
    {
        counter += Time.deltaTime;
        if (counter >= seconds)
        {
            Destroy(gameObject);
        }
    }
}

// The hook item that pulls its holder (or a friend) to where it hits.
public class RescueHook : ItemComponent
{
    public float range = 30f;
    public float rangeDownward = 10f;
    public float minRaycastDistance = 1f;
    public float dragForce = 10f;
    public float launchForce = 10f;
    public float liftForce = 10f;
    public float liftDragForce = 10f;
    public float maxLiftDistance = 5f;
    public float stopPullDistance = 2f;
    public float stopPullFriendDistance = 2f;
    public AnimationCurve pulLStrengthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    public Character playerHoldingItem;
    private bool isPulling;
    private Character targetPlayer;
    public RaycastHit lastHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        playerHoldingItem = holderCharacter;
        if (isPulling && (playerHoldingItem == null || targetPlayer == null && lastHit.collider == null))
        {
            isPulling = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private RaycastHit GetHit()
    {
        Character holder = holderCharacter;
        RaycastHit hit = default;
        if (holder != null && MainCamera.instance != null)
        {
            Transform cam = MainCamera.instance.transform;
            Physics.Raycast(cam.position + cam.forward * minRaycastDistance, cam.forward, out hit, range, HelperFunctions.terrainMapMask);
        }
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPrimaryFinishedCast()
    {
        lastHit = GetHit();
        isPulling = lastHit.collider != null;
        if (isPulling && item != null)
        {
            OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            if (uses.HasData && uses.Value > 0)
            {
                uses.Value--;
            }
        }
    }
}

// Caps the reverb inside its box.
public class ReverbCapZone : MonoBehaviour
{
    public Vector3 centerOffset;
    public Vector3 extents = Vector3.one * 10f;
}

// Puts the biome's rock material on the rocks under its parents.
public class RockMaterialSwapper : MonoBehaviour
{
    public Material mat;
    public Transform[] parents = new Transform[0];

    public void AddParent(Transform parent)
    {
        Transform[] grown = new Transform[parents.Length + 1];
        parents.CopyTo(grown, 0);
        grown[parents.Length] = parent;
        parents = grown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (mat == null)
        {
            return;
        }
        foreach (Transform parent in parents)
        {
            if (parent == null)
            {
                continue;
            }
            foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>(true))
            {
                renderer.sharedMaterial = mat;
            }
        }
    }
}

// The wind in the roots biome.
public class RootsWind : MonoBehaviour
{
    public static RootsWind instance;

    private void Awake()
    {
        instance = this;
    }
}

// A climbing rope of segments hanging from an anchor.
public class Rope : MonoBehaviourPun
{
    public enum ATTACHMENT
    {
        UNATTACHED,
        ANCHORED,
        TOPHALF,
    }

    public ATTACHMENT attachmenState;
    public bool isHelicopterRope;
    public bool antigrav;
    public float segmentLength = 0.5f;
    public List<Transform> segments = new List<Transform>();
    public Vector3 anchorPoint;

    public List<Transform> GetRopeSegments()
    {
        return segments;
    }

    public float GetTotalLength()
    {
        return segments.Count * segmentLength;
    }

    // The last segment is held by its joint at the anchor; its collider is on while anchored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (segments.Count == 0)
        {
            return;
        }
        Transform last = segments[segments.Count - 1];
        ConfigurableJoint joint = last.GetComponent<ConfigurableJoint>();
        if (joint != null)
        {
            joint.connectedAnchor = anchorPoint;
        }
        Collider collider = last.GetComponent<Collider>();
        if (collider != null)
        {
            collider.enabled = attachmenState != ATTACHMENT.UNATTACHED;
        }
    }
}

public class RopeAnchor : MonoBehaviourPunCallbacks
{
}

public class RopeAnchorWithRope : RopeAnchor
{
}

// Draws a rope by its bones.
public class RopeBoneVisualizer : MonoBehaviour
{
    public Material ropeMaterial;
    public Material ghostMaterial;
    public Optionable<float> ManuallyUpdateNextFrame;
    private SkinnedMeshRenderer meshRenderer;
    private Rope rope;
    private PhotonView view;
    public Transform[] bones = new Transform[0];
    public bool visible = true;

    private void Awake()
    {
        rope = GetComponent<Rope>();
        view = GetComponent<PhotonView>();
        meshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckVisible()
    {
        if (meshRenderer != null && rope != null)
        {
            meshRenderer.sharedMaterial = rope.attachmenState == Rope.ATTACHMENT.TOPHALF ? ghostMaterial : ropeMaterial;
        }
    }

    // The bones follow the segments; then the owner checks the look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (rope == null)
        {
            return;
        }
        List<Transform> segments = rope.GetRopeSegments();
        int count = Math.Min(bones.Length, segments.Count);
        for (int i = 0; i < count; i++)
        {
            bones[i].position = segments[i].position;
        }
        if (view.IsMine)
        {
            CheckVisible();
        }
    }
}

// One link of a rope; a character grabs it to climb.
public class RopeSegment : MonoBehaviour, IInteractible
{
    public Rope rope;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return rope != null && rope.attachmenState != Rope.ATTACHMENT.UNATTACHED;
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

    public string GetInteractionText()
    {
        return "climb";
    }

    public string GetName()
    {
        return "Rope";
    }
}

// The rope gun: it shoots an anchor with a rope.
public class RopeShooter : ItemComponent
{
    public float maxLength = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WillAttach()
    {
        if (MainCamera.instance == null)
        {
            return false;
        }
        Transform cam = MainCamera.instance.transform;
        return Physics.Raycast(cam.position, cam.forward, maxLength, HelperFunctions.terrainMapMask);
    }
}

// A spool of rope to be laid.
public class RopeSpool : ItemComponent
{
    public bool isAntiRope;
}

// Places a rope anchor where the holder looks.
public class RopeTier : ItemComponent
{
    public GameObject ropeAnchor;
    public GameObject anchorPreview;
    public float maxAnchorDistance = 4f;
    public float maxAnchorGhostDistance = 6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (anchorPreview == null)
        {
            return;
        }
        Character holder = holderCharacter;
        anchorPreview.SetActive(holder != null && holder.IsLocal);
    }
}

// The run: its id and how long it runs.
public class RunManager : MonoBehaviourPun
{
    public static RunManager Instance;

    public Guid RunId = Guid.Empty;
    public float TimeSinceRunStarted;
    public bool running;
    public bool ended;

    private void Awake()
    {
        Instance = this;
    }

    // The host starts the run with an id of its own and hands it to the others.
    private void Start()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            RunId = Guid.NewGuid();
            running = true;
            photonView.RPC("RPC_ReceiveRunId", RpcTarget.Others, RunId.ToString());
        }
    }

    private void Update()
    {
        if (running)
        {
            TimeSinceRunStarted += Time.deltaTime;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPC_ReceiveRunId(string guid)
    {
        RunId = Guid.TryParse(guid, out Guid parsed) ? parsed : Guid.Empty;
        running = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame()
    {
        running = false;
        ended = true;
        // The game opens its end screen.
        if (GUIManager.instance != null && GUIManager.instance.endScreen != null) GUIManager.instance.endScreen.Open();
    }
}

// The run settings of a custom run, by type.
public static class RunSettings
{
    public enum SETTINGTYPE
    {
        RunBiomes = 100,
        MiniRun = 200,
        Scale = 300,
        Hook = 400,
        RunGrapples = 500,
        GrappleMode = 600,
        SwingToKick = 700,
        Scoutmaster = 800,
        RHC_NoScoutmaster = 900,
        Peak_MapSegment = 1000,
    }

    public const string GRAPPLE_MODE_ITEM = "RescueHook";

    private static readonly Dictionary<SETTINGTYPE, int> values = new Dictionary<SETTINGTYPE, int>();

    public static bool IsCustomRun;

    public static bool isMiniRun => GetValue(SETTINGTYPE.MiniRun, false) == 1;

    public static bool blockingAchievements
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => IsCustomRun;
    }

    public static int GetDefaultValue(SETTINGTYPE setting)
    {
        switch (setting)
        {
            case SETTINGTYPE.Hook:
            case SETTINGTYPE.Scoutmaster:
                return 1;
            default:
                return 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetValue(SETTINGTYPE setting, bool ignoreCustomRun = false)
    {
        return values.TryGetValue(setting, out int value) ? value : GetDefaultValue(setting);
    }

    public static void SetValue(SETTINGTYPE setting, int value)
    {
        values[setting] = value;
    }

    // Setting/value pairs as bytes (int32 little endian).
    public static byte[] GetSerializedRunSettings()
    {
        List<byte> bytes = new List<byte>();
        foreach (KeyValuePair<SETTINGTYPE, int> pair in values)
        {
            bytes.AddRange(BitConverter.GetBytes((int)pair.Key));
            bytes.AddRange(BitConverter.GetBytes(pair.Value));
        }
        return bytes.ToArray();
    }

    public static void ApplySerialized(byte[] bytes)
    {
        values.Clear();
        for (int i = 0; i + 8 <= bytes.Length; i += 8)
        {
            values[(SETTINGTYPE)BitConverter.ToInt32(bytes, i)] = BitConverter.ToInt32(bytes, i + 4);
        }
    }
}

// The settings a level object can be switched off by.
public enum RunSettingsEnum
{
    None,
    RadonPools,
}

namespace Peak
{
    // The save of a run in progress, for the continue button.
    public static class Quicksave
    {
        public enum LobbyMode
        {
            PlayOnline,
            PlayOffline,
        }

        [Serializable]
        public struct RunProgress
        {
            public string runId;
            public float runTimer;
            public Segment biomeReached;
            public LobbyMode LobbyType;
            public bool statueSpent;
            public int ascent;
            public int day;

            // The progress of the run now; the current statue's IsSpent is read once.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static RunProgress Create()
            {
                RunProgress progress = new RunProgress();
                progress.runId = RunManager.Instance != null ? RunManager.Instance.RunId.ToString() : "";
                progress.runTimer = RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : 0f;
                progress.biomeReached = MapHandler.CurrentSegmentNumber;
                progress.LobbyType = PhotonNetwork.OfflineMode ? LobbyMode.PlayOffline : LobbyMode.PlayOnline;
                RespawnChest statue = MapHandler.CurrentScoutStatue;
                progress.statueSpent = statue.IsSpent;
                progress.ascent = Ascents.currentAscent;
                progress.day = DayNightManager.instance != null ? DayNightManager.instance.dayCount : 1;
                return progress;
            }
        }

        // The save file beside the game's other player data.
        private static string SavePath => System.IO.Path.Combine(Application.persistentDataPath, "quicksave.peak");

        public static bool ShouldUseSaveData;

        public static bool Exists => System.IO.File.Exists(SavePath);

        public static RunProgress SavedRun => Exists ? JsonUtility.FromJson<RunProgress>(System.IO.File.ReadAllText(SavePath)) : default;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(SavePath, JsonUtility.ToJson(RunProgress.Create()));
        }

        public static void DestroySaveData()
        {
            System.IO.File.Delete(SavePath);
            ShouldUseSaveData = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSavedGameScene()
        {
            ShouldUseSaveData = Exists;
            // The saved run's ascent, and its island through the loading screen as the kiosk's load goes.
            Ascents.currentAscent = SavedRun.ascent;
            AirportCheckInKiosk.LoadThroughScreen("WilIsland");
        }
    }
}

namespace Peak.Island
{
    // A raven that steals the voices of players near it.
    public class VoiceThief : MonoBehaviourPun
    {
        public bool CurrentlyStealing;
        public bool IsAssigned;
        public bool IsLeaving;
        private Animator anim;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            anim = GetComponentInChildren<Animator>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActivelyStealing(bool shouldSteal)
        {
            CurrentlyStealing = shouldSteal;
        }

        private void FlyAway()
        {
            IsLeaving = true;
            IsAssigned = false;
            CurrentlyStealing = false;
        }
    }

    // A perch a raven sits on.
    public class RavenPerch : MonoBehaviour
    {
        public VoiceThief currentRaven;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Perch(VoiceThief raven)
        {
            currentRaven = raven;
            if (raven != null)
            {
                raven.IsAssigned = true;
                raven.transform.position = transform.position;
            }
        }
    }
}

namespace Peak.LevelGeneration
{
    // Turns to face its target when the level is made.
    public class PointAtObject : MonoBehaviour
    {
        public Transform target;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLevelGenFinished()
        {
            if (target != null)
            {
                transform.LookAt(target);
            }
        }
    }
}
