// Stand-in of the game's loot spawners (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

// The loot tables, as bits.
[Flags]
public enum SpawnPool
{
    /// <summary>
    /// Loot is drawn by gathering each item-database prefab whose LootData location bits overlap
    /// the asked pool and picking uniformly with UnityEngine.Random.Range, without repeats unless
    /// canRepeat is set. A Spawner uses its spawn spots, or its own transform if it has none, gets
    /// one object per spot, and instantiates each with PhotonNetwork.InstantiateItemRoom.
    /// FixedPrefab and SingleItem repeat spawnedObjectPrefab; other modes draw from the last
    /// height-based pool whose minimum height and z its position meets, else from spawnPool.
    /// SpawnPoint keeps a static list filled in Awake and emptied in OnDestroy, and actor 3 with
    /// two points maps to index (3-1)%2 = 0.
    /// </summary>
    None = 0,
    Null = 0,
    Random = 1 << 0,
    Beach = 1 << 1,
    Tropics = 1 << 2,
    Jungle = 1 << 3,
    JungleGround = 1 << 4,
    Roots = 1 << 5,
    Alpine = 1 << 6,
    Mesa = 1 << 7,
    Caldera = 1 << 8,
    Volcano = 1 << 9,
    Gloom = 1 << 21,
    Temple = 1 << 11,
    Void = 1 << 12,
    Deep = 1 << 13,
    Nyctopia = 1 << 14,
    CampfireFood = 1 << 15,
    Category_Campfire = 1 << 16,
    RespawnChest = 1 << 17,
    Resources = 1 << 18,
    WreckI = 1 << 19,
    Peak = 1 << 20,
    NeverSpawn = 1 << 30,
    All = 0x7FFFFFFF,
}

// A pool used from a height on.
[Serializable]
public class HeightBasedSpawnPool
{
    public SpawnPool spawnPool;
    public float minimumHeight;
    public float minimumZ;
}

// Where an item can spawn from, and how likely.
public class LootData : MonoBehaviour
{
    public SpawnPool spawnLocations;
    public int spawnWeight = 1;

    // The prefabs of the item database whose loot data names this pool.
    private static List<GameObject> Candidates(SpawnPool pool)
    {
        List<GameObject> all = new List<GameObject>();
        foreach (KeyValuePair<ushort, Item> pair in ItemDatabase.Instance.itemLookup)
        {
            if (pair.Value == null)
            {
                continue;
            }
            LootData loot = pair.Value.GetComponent<LootData>();
            if (loot != null && (loot.spawnLocations & pool) != 0)
            {
                all.Add(pair.Value.gameObject);
            }
        }
        return all;
    }

    public static GameObject GetRandomItem(SpawnPool pool, bool ignoreWeights = false)
    {
        List<GameObject> all = Candidates(pool);
        if (all.Count == 0)
        {
            return null;
        }
        return all[UnityEngine.Random.Range(0, all.Count)];
    }

    public static List<GameObject> GetRandomItems(SpawnPool pool, int count, bool canRepeat, List<GameObject> excluded)
    {
        List<GameObject> all = Candidates(pool);
        if (excluded != null)
        {
            all.RemoveAll(excluded.Contains);
        }
        List<GameObject> picked = new List<GameObject>();
        for (int i = 0; i < count && all.Count > 0; i++)
        {
            int at = UnityEngine.Random.Range(0, all.Count);
            picked.Add(all[at]);
            if (!canRepeat)
            {
                all.RemoveAt(at);
            }
        }
        return picked;
    }
}

// Spawns items (or a prefab) at its spawn spots.
public class Spawner : MonoBehaviourPun, ISpawner
{
    public enum SpawnMode
    {
        SingleItem,
        FixedPrefab,
        SpawnPool,
        BiomeSpawnPool,
        GuidebookPage,
        Pool = SpawnPool,
        Single = SingleItem,
    }

    public SpawnMode spawnMode = SpawnMode.SpawnPool;
    public SpawnPool spawnPool;
    public GameObject spawnedObjectPrefab;
    public List<HeightBasedSpawnPool> heightBasedSpawnPools = new List<HeightBasedSpawnPool>();
    public List<Transform> spawnSpots = new List<Transform>();
    public bool spawnOnStart;
    public bool canRepeatSpawns;
    public bool normalRunsOnly;
    public bool isKinematic;
    public int playersInRoomRequirement;
    public int belowAscentRequirement = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> TrySpawnItems()
    {
        List<Transform> spots = spawnSpots.Count > 0 ? spawnSpots : new List<Transform> { transform };
        return SpawnItems(spots);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<PhotonView> spawned = new List<PhotonView>();
        List<GameObject> objects = GetObjectsToSpawn(spawnSpots.Count, canRepeatSpawns);
        for (int i = 0; i < spawnSpots.Count && i < objects.Count; i++)
        {
            if (objects[i] == null)
            {
                continue;
            }
            GameObject made = PhotonNetwork.InstantiateItemRoom(objects[i].name, spawnSpots[i].position, spawnSpots[i].rotation);
            PhotonView view = made != null ? made.GetComponent<PhotonView>() : null;
            if (view != null)
            {
                spawned.Add(view);
            }
        }
        return spawned;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetObjectsToSpawn(int spawnCount, bool canRepeat = false)
    {
        List<GameObject> objects = new List<GameObject>();
        if (spawnMode == SpawnMode.FixedPrefab || spawnMode == SpawnMode.SingleItem)
        {
            for (int i = 0; i < spawnCount; i++)
            {
                objects.Add(spawnedObjectPrefab);
            }
            return objects;
        }
        return LootData.GetRandomItems(GetSpawnPool(), spawnCount, canRepeat, null);
    }

    private SpawnPool GetSpawnPool()
    {
        SpawnPool pool = spawnPool;
        float height = transform.position.y;
        float z = transform.position.z;
        foreach (HeightBasedSpawnPool entry in heightBasedSpawnPools)
        {
            if (entry != null && height >= entry.minimumHeight && z >= entry.minimumZ)
            {
                pool = entry.spawnPool;
            }
        }
        return pool;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
    }
}

// One item at one spot.
public class SingleItemSpawner : MonoBehaviourPun, ISpawner
{
    public GameObject prefab;
    public bool isKinematic;
    public int playersInRoomRequirement;
    public int belowAscentRequirement = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> spawned = new List<PhotonView>();
        if (prefab == null)
        {
            return spawned;
        }
        GameObject made = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation);
        PhotonView view = made != null ? made.GetComponent<PhotonView>() : null;
        if (view != null)
        {
            spawned.Add(view);
        }
        return spawned;
    }
}

[Serializable]
public class SpawnEntry
{
    public GameObject prefab;
    public int weight = 1;
}

public class SpawnList : MonoBehaviour
{
    public List<SpawnEntry> items = new List<SpawnEntry>();
}

// Spawns a prefab where it is.
public class SpawnGameObject : MonoBehaviour
{
    public GameObject toSpawn;

    public void Spawn()
    {
        if (toSpawn != null) Instantiate(toSpawn, transform.position, transform.rotation);
    }
}

// A player start spot.
public class SpawnPoint : MonoBehaviour
{
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();

    public int index;
    public bool startPassedOut;

    public static SpawnPoint LocalSpawnPoint => GetSpawnPoint(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1);

    public void Awake()
    {
        allSpawnPoints.Add(this);
    }

    public void OnDestroy()
    {
        allSpawnPoints.Remove(this);
    }

    // The spot of a player's seat (actor numbers start at 1).
    public static SpawnPoint GetSpawnPoint(int actorNumber)
    {
        if (allSpawnPoints.Count == 0)
        {
            return null;
        }
        int want = (Math.Max(actorNumber, 1) - 1) % allSpawnPoints.Count;
        foreach (SpawnPoint point in allSpawnPoints)
        {
            if (point.index == want)
            {
                return point;
            }
        }
        return allSpawnPoints[want];
    }
}
