// Stand-in of the game's MapHandler, Segment and RespawnChest (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using System.Runtime.CompilerServices;

// The stages of a run, in climbing order.
public enum Segment
{
    Beach = 0,
    Tropics = 1,
    Alpine = 2,
    Caldera = 3,
    TheKiln = 4,
    Peak = 5,
    Segment6 = 6,
    Nadir = 6,
    Shore = Beach,
    Kiln = TheKiln,
}

// A scout statue: it revives the dead once and then is spent.
public class RespawnChest : Luggage
{
    public Segment SegmentNumber;
    public bool spent;

    public event Action<RespawnChest> ReviveUsed;

    public bool IsSpent => spent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsInteractible(Character interactor)
    {
        return !spent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact_CastFinished(Character interactor)
    {
        if (spent)
        {
            return;
        }
        spent = true;
        SpawnItems(spawnSpots);
        ReviveUsed?.Invoke(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        return base.SpawnItems(spawnSpots ?? new List<Transform>());
    }
}

// The run's map: its segments, the current one and the camps.
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        [SerializeField]
        private GameObject _segmentParent;
        [SerializeField]
        private GameObject _segmentCampfire;
        [SerializeField]
        private DayNightProfile _dayNightProfile;
        [SerializeField]
        private Biome.BiomeType _biome;
        public GameObject wallNext;
        public GameObject wallPrevious;
        public bool hasVariant;
        public Transform reconnectSpawnPos;

        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire => _segmentCampfire;
        public DayNightProfile dayNightProfile => _dayNightProfile;
        public Biome.BiomeType biome => _biome;
    }

    public MapSegment[] segments = new MapSegment[0];
    public MapSegment[] variantSegments = new MapSegment[0];
    public List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
    public Transform respawnThePeak;
    public bool inNadir;
    private Segment currentSegment;
    private int _lastRevivedSegment = -1;
    private bool hasFinishedStartRoutine;
    private bool hasSpawnedInitialSpawners;
    private List<PhotonView> viewsToDestoryIfNotAlreadyWhenSwitchingSegments = new List<PhotonView>();
    private static bool baseCampHasRevived;

    public static bool Exists => Instance != null;

    public static Segment CurrentSegmentNumber => Exists ? Instance.currentSegment : Segment.Beach;

    public static MapSegment CurrentMapSegment
    {
        get
        {
            if (!Exists)
            {
                return null;
            }
            int at = (int)Instance.currentSegment;
            return at >= 0 && at < Instance.segments.Length ? Instance.segments[at] : null;
        }
    }

    public static bool BaseCampHasRevived => baseCampHasRevived;

    public int LastRevivedSegment
    {
        get { return _lastRevivedSegment; }
        private set { _lastRevivedSegment = value; }
    }

    public static Campfire CurrentCampfire
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            GameObject root = GetCampfireRoot((int)CurrentSegmentNumber);
            return root != null ? root.GetComponentInChildren<Campfire>() : null;
        }
    }

    public static bool LastSeenCampfireIsSafe
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => CurrentCampfire != null;
    }

    public static RespawnChest CurrentScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            MapSegment segment = CurrentMapSegment;
            return segment != null && segment.segmentParent != null ? segment.segmentParent.GetComponentInChildren<RespawnChest>() : null;
        }
    }

    public static RespawnChest PreviousScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            int at = (int)CurrentSegmentNumber - 1;
            if (!Exists || at < 0 || at >= Instance.segments.Length || Instance.segments[at].segmentParent == null)
            {
                return null;
            }
            return Instance.segments[at].segmentParent.GetComponentInChildren<RespawnChest>();
        }
    }

    public static RespawnChest BaseCampScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (!Exists || Instance.segments.Length == 0 || Instance.segments[0].segmentParent == null)
            {
                return null;
            }
            return Instance.segments[0].segmentParent.GetComponentInChildren<RespawnChest>();
        }
    }

    public static Transform CurrentBaseCampSpawnPoint
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            MapSegment segment = CurrentMapSegment;
            return segment != null ? segment.reconnectSpawnPos : null;
        }
    }

    public static GameObject GetCampfireRoot(int segment)
    {
        if (!Exists || segment < 0 || segment >= Instance.segments.Length)
        {
            return null;
        }
        return Instance.segments[segment].segmentCampfire;
    }

    public Segment GetCurrentSegment()
    {
        return currentSegment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Biome.BiomeType GetCurrentBiome()
    {
        MapSegment segment = CurrentMapSegment;
        return segment != null ? segment.biome : default;
    }

    public bool BiomeIsPresent(Biome.BiomeType biome)
    {
        return biomes.Contains(biome);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeMap()
    {
        if (!Exists)
        {
            return;
        }
        EnsureSpawnTrackersAttached();
        Instance.DetectBiomes();
        Instance.hasFinishedStartRoutine = true;
    }

    private static void EnsureSpawnTrackersAttached()
    {
    }

    private void DetectBiomes()
    {
        biomes.Clear();
        foreach (MapSegment segment in segments)
        {
            if (segment != null && !biomes.Contains(segment.biome))
            {
                biomes.Add(segment.biome);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GoToSegment(Segment s)
    {
        if (Exists)
        {
            JumpToSegmentLogic(s, new HashSet<int>(), true, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JumpToSegmentLogic(Segment newSegment, HashSet<int> playersToTeleport, bool sendToEveryone, bool updateFog)
    {
        int at = (int)newSegment;
        for (int i = 0; i < Instance.segments.Length; i++)
        {
            if (Instance.segments[i].segmentParent != null)
            {
                Instance.segments[i].segmentParent.SetActive(i == at);
            }
        }
        Instance.currentSegment = newSegment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSegmentOnSpawn(Segment segment, int lastRevivedSegment)
    {
        currentSegment = segment;
        _lastRevivedSegment = lastRevivedSegment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnCampfireItems(GameObject campfireRoot, bool initialSpawn)
    {
        if (campfireRoot == null)
        {
            return;
        }
        foreach (ISpawner spawner in campfireRoot.GetComponentsInChildren<ISpawner>())
        {
            spawner.TrySpawnItems();
        }
        if (Exists && initialSpawn)
        {
            Instance.hasSpawnedInitialSpawners = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceEnablePeak()
    {
        if (respawnThePeak != null)
        {
            respawnThePeak.gameObject.SetActive(true);
        }
    }
}
