// Stand-in of the game's prop spawners, their constraints and modifiers (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

// A rule a spawn point must pass before a prop is placed.
[Serializable]
public abstract class PropSpawnerConstraint
{
    public bool mute;

    public abstract bool CheckConstraint(PropSpawner.SpawnData spawnData);
}

// A rule the placed prop must pass, or it is removed again.
[Serializable]
public abstract class PropSpawnerConstraintPost
{
    public bool mute;

    public abstract bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData);
}

// A change made to a placed prop.
[Serializable]
public abstract class PropSpawnerMod
{
    public bool mute;

    public abstract void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData);
}

// Something run on a placed prop after the spawn.
[Serializable]
public abstract class PostSpawnBehavior
{
}

// Places props on the surfaces under its area, by raycast.
public class PropSpawner : LevelGenStep
{
    [Serializable]
    public class SpawnData
    {
        public Vector3 pos;
        public Vector3 normal;
        public Vector3 rayDir;
        public RaycastHit hit;
        public Transform spawnerTransform;
        public Vector2 placement;
    }

    // A list of props that can replace the spawner's own.
    [Serializable]
    public class GameObjectList
    {
        public GameObject[] gameObjects = new GameObject[0];
    }

    // Which prop each spawn came from.
    public class PropSpawnData
    {
        public Dictionary<GameObject, SpawnData> Dict { get; } = new Dictionary<GameObject, SpawnData>();
    }

    public GameObject[] props = new GameObject[0];
    public bool overrideProps;
    public GameObjectList overridePropsList;
    public List<PropSpawnerConstraint> constraints = new List<PropSpawnerConstraint>();
    public List<PropSpawnerConstraintPost> postConstraints = new List<PropSpawnerConstraintPost>();
    public List<PropSpawnerMod> modifiers = new List<PropSpawnerMod>();
    public List<PostSpawnBehavior> postSpawnBehaviors = new List<PostSpawnBehavior>();
    public Vector2 area = new Vector2(10f, 10f);
    public int nrOfSpawns = 10;
    public int minSpawnCount;
    public float chanceToUseSpawner = 1f;
    public bool randomSpawns = true;
    public bool raycastPosition = true;
    public float rayLength = 20f;
    public float rayNearCutoff;
    public Vector3 rayDirectionOffset;
    public HelperFunctions.LayerType layerType = HelperFunctions.LayerType.TerrainMap;
    public List<GameObject> spawned = new List<GameObject>();
    private PropSpawnData _propSpawnData = new PropSpawnData();
    private int numConsecutiveAttempts;

    public override IEnumerator Execute()
    {
        IEnumerator own = base.Execute();
        while (own.MoveNext())
        {
        }
        return SpawnNew();
    }

    public override void Clear()
    {
        base.Clear();
        foreach (GameObject one in spawned)
        {
            if (one != null)
            {
                UnityEngine.Object.DestroyImmediate(one);
            }
        }
        spawned.Clear();
        _propSpawnData.Dict.Clear();
    }

    // Tries until the count is met or too many attempts in a row failed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator SpawnNew()
    {
        numConsecutiveAttempts = 0;
        int count = 0;
        while (count < nrOfSpawns)
        {
            if (this.numConsecutiveAttempts >= 1500)
            {
                break;
            }
            bool placed = false;
            while (!placed)
            {
                placed = TryToSpawn(count);
                if (!placed)
                {
                    numConsecutiveAttempts++;
                    if (this.numConsecutiveAttempts >= 1500)
                    {
                        break;
                    }
                }
            }
            if (placed)
            {
                numConsecutiveAttempts = 0;
                count++;
            }
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryToSpawn(int currentSpawnCount)
    {
        SpawnData spawnData = GetRandomPoint();
        if (spawnData == null || !AllConstraintsPass(constraints, spawnData))
        {
            return false;
        }
        GameObject[] pool = overrideProps && overridePropsList != null ? overridePropsList.gameObjects : props;
        if (pool == null || pool.Length == 0)
        {
            return false;
        }
        GameObject prefab = pool[UnityEngine.Random.Range(0, pool.Length)];
        if (prefab == null)
        {
            return false;
        }
        GameObject made = UnityEngine.Object.Instantiate(prefab, spawnData.pos, Quaternion.identity, transform);
        foreach (PropSpawnerMod mod in modifiers)
        {
            if (mod != null && !mod.mute)
            {
                mod.ModifyObject(made, spawnData);
            }
        }
        foreach (PropSpawnerConstraintPost post in postConstraints)
        {
            if (post != null && !post.mute && !post.CheckConstraint(made, spawnData))
            {
                UnityEngine.Object.DestroyImmediate(made);
                return false;
            }
        }
        spawned.Add(made);
        _propSpawnData.Dict[made] = spawnData;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool AllConstraintsPass(IEnumerable<PropSpawnerConstraint> currentConstraints, SpawnData spawnData)
    {
        foreach (PropSpawnerConstraint constraint in currentConstraints)
        {
            if (constraint != null && !constraint.mute && !constraint.CheckConstraint(spawnData))
            {
                return false;
            }
        }
        return true;
    }

    // A point in the area, dropped onto the ground below by a ray.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual SpawnData GetRandomPoint()
    {
        Vector3 local = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f) * area.x, 0f, UnityEngine.Random.Range(-0.5f, 0.5f) * area.y);
        Vector3 from = transform.TransformPoint(local);
        Vector3 dir = (transform.forward + rayDirectionOffset).normalized;
        if (!raycastPosition)
        {
            return new SpawnData { pos = from, normal = Vector3.up, rayDir = dir, spawnerTransform = transform, placement = new Vector2(local.x, local.z) };
        }
        if (!Physics.Raycast(from + dir * rayNearCutoff, dir, out RaycastHit hit, rayLength - rayNearCutoff, HelperFunctions.GetMask(layerType)))
        {
            return null;
        }
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = dir, hit = hit, spawnerTransform = transform, placement = new Vector2(local.x, local.z) };
    }
}

// Spawns along a line.
public class PropSpawner_Line : PropSpawner
{
    public float height = 10f;
    public float coreWidth;
    public float castDirectionBias = 0.5f;
    public float RayWiggle = 0.1f;
    public bool rayCastSpawn = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override SpawnData GetRandomPoint()
    {
        Vector3 along = transform.position + transform.up * UnityEngine.Random.Range(0f, height);
        float side = UnityEngine.Random.Range(0f, 1f) > castDirectionBias ? -1f : 1f;
        Vector3 dir = transform.right * side;
        Vector3 from = along + dir * coreWidth;
        if (!rayCastSpawn)
        {
            return new SpawnData { pos = from, normal = -dir, rayDir = dir, spawnerTransform = transform };
        }
        if (!Physics.Raycast(from, dir, out RaycastHit hit, rayLength, HelperFunctions.GetMask(layerType)))
        {
            return null;
        }
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = dir, hit = hit, spawnerTransform = transform };
    }
}

// Spawns on the inside of a sphere.
public class PropSpawner_Sphere : PropSpawner
{
    public bool rayCastSpawn = true;
    public float radius = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override SpawnData GetRandomPoint()
    {
        Vector3 dir = UnityEngine.Random.onUnitSphere;
        if (!rayCastSpawn)
        {
            return new SpawnData { pos = transform.position + dir * radius, normal = -dir, rayDir = dir, spawnerTransform = transform };
        }
        if (!Physics.Raycast(transform.position, dir, out RaycastHit hit, radius, HelperFunctions.GetMask(layerType)))
        {
            return null;
        }
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = dir, hit = hit, spawnerTransform = transform };
    }
}

// Deletes props in its radius.
public class PropDeleter : LevelGenStep
{
    public float radius = 5f;
    public Transform[] requiredParents = new Transform[0];
    public HelperFunctions.LayerType layerType = HelperFunctions.LayerType.TerrainMap;
}

// Groups the spawners of a biome.
public class PropGrouper : LevelGenStep
{
}

// --- constraints ---

[Serializable]
public class PSC_BannedMaterial : PropSpawnerConstraint
{
    public Material[] bannedMaterials = new Material[0];

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}

[Serializable]
public class PSC_CircleMask : PropSpawnerConstraint
{
    public float circleSize = 10f;
    public Vector3 offset;
    public bool inverted;
    public bool drawGizmos;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        Vector3 centre = (spawnData.spawnerTransform != null ? spawnData.spawnerTransform.position : Vector3.zero) + offset;
        Vector2 flat = new Vector2(spawnData.pos.x - centre.x, spawnData.pos.z - centre.z);
        bool inside = flat.magnitude <= circleSize;
        return inverted ? !inside : inside;
    }
}

[Serializable]
public class PSC_Embedded : PropSpawnerConstraint
{
    public bool DesiredResult;
    public HelperFunctions.LayerType LayerType = HelperFunctions.LayerType.TerrainMap;
    public float RaycastDistance = 2f;
    private float Deadzone = 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return IsEmbeddedInCollider(spawnData.pos) == DesiredResult;
    }

    private bool IsEmbeddedInCollider(Vector3 pos)
    {
        return Physics.Raycast(pos - Deadzone * Vector3.down, Vector3.down, RaycastDistance, HelperFunctions.GetMask(LayerType));
    }
}

[Serializable]
public class PSC_Height : PropSpawnerConstraint
{
    public float minHeight = float.NegativeInfinity;
    public float maxHeight = float.PositiveInfinity;
    public bool drawGizmos;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return spawnData.pos.y >= minHeight && spawnData.pos.y <= maxHeight;
    }
}

[Serializable]
public class PSC_LineCheck : PropSpawnerConstraint
{
    public Vector3 offset = Vector3.up;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}

[Serializable]
public class PSC_NearObject : PropSpawnerConstraint
{
    public GameObject[] objects = new GameObject[0];
    public float distance = 5f;
    public bool inverted;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        bool near = false;
        foreach (GameObject one in objects)
        {
            if (one != null && Vector3.Distance(one.transform.position, spawnData.pos) <= distance)
            {
                near = true;
                break;
            }
        }
        return inverted ? !near : near;
    }
}

[Serializable]
public class PSC_Normal : PropSpawnerConstraint
{
    public float minAngle;
    public float maxAngle = 45f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        float angle = Vector3.Angle(spawnData.normal, Vector3.up);
        return angle >= minAngle && angle <= maxAngle;
    }
}

[Serializable]
public class PSC_Perlin : PropSpawnerConstraint
{
    public float perlinScale = 0.1f;
    public float perlinOffset;
    public float threshold = 0.5f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return Mathf.PerlinNoise(spawnData.pos.x * perlinScale + perlinOffset, spawnData.pos.z * perlinScale + perlinOffset) >= threshold;
    }
}

[Serializable]
public class PSC_Perlin3D : PropSpawnerConstraint
{
    public float perlinScale = 0.1f;
    public float perlinOffset;
    public float threshold = 0.5f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        Vector3 p = spawnData.pos * perlinScale + Vector3.one * perlinOffset;
        return (Mathf.PerlinNoise(p.x, p.y) + Mathf.PerlinNoise(p.y, p.z)) * 0.5f >= threshold;
    }
}

[Serializable]
public class PSC_RequiredMaterial : PropSpawnerConstraint
{
    public Material[] RequiredMaterial = new Material[0];

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}

[Serializable]
public class PSC_SameTypeDistance : PropSpawnerConstraint
{
    public float distance = 2f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}

[Serializable]
public class PSC_SpawnZone : PropSpawnerConstraint
{
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}

[Serializable]
public class PSC_SurfaceRestrictions : PropSpawnerConstraint
{
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return spawnData.hit.collider == null || !spawnData.hit.collider.isTrigger;
    }
}

[Serializable]
public class PSC_VolumeLight : PropSpawnerConstraint
{
    public float minLight;
    public float maxLight = 1f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}

// Checks again after the spawn that the constraints still pass.
[Serializable]
public class PSCP_LateConstraintCheck : PropSpawnerConstraintPost
{
    public List<PropSpawnerConstraint> constraints = new List<PropSpawnerConstraint>();

    public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        foreach (PropSpawnerConstraint constraint in constraints)
        {
            if (constraint != null && !constraint.mute && !constraint.CheckConstraint(spawnData))
            {
                return false;
            }
        }
        return true;
    }
}

// --- modifiers ---

[Serializable]
public class PSM_NormalOffset : PropSpawnerMod
{
    public float minOffset;
    public float maxOffset;
    public bool useAngleBasedAdditives;
    public float angleBasedAdditiveUp;
    public float angleBasedAdditiveSide;
    public float angleBasedAdditiveDown;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Vector3 normal = spawnData != null ? spawnData.normal : Vector3.up;
        spawned.transform.position += normal * UnityEngine.Random.Range(minOffset, maxOffset);
    }
}

[Serializable]
public class PSM_PlacementOffset : PropSpawnerMod
{
    public float xMult;
    public float zMult;
    public Vector2 minHeight;
    public Vector2 maxHeight;

    // The offset height from the spawn's place in the area.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Vector2 at = spawnData != null ? spawnData.placement : Vector2.zero;
        float height = Mathf.Lerp(minHeight.x, maxHeight.x, at.x) + Mathf.Lerp(minHeight.y, maxHeight.y, at.y);
        spawned.transform.position += new Vector3(height * xMult, height, height * zMult);
    }
}

[Serializable]
public class PSM_RandomScale : PropSpawnerMod
{
    public float minScaleMult = 1f;
    public float maxScaleMult = 1f;
    public float globalScaleMult = 1f;
    public float randomPow = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        float t = Mathf.Pow(UnityEngine.Random.value, Mathf.Max(randomPow, 0.01f));
        spawned.transform.localScale *= Mathf.Lerp(minScaleMult, maxScaleMult, t) * globalScaleMult;
    }
}

[Serializable]
public class PSM_SetMaterial : PropSpawnerMod
{
    public Material mat;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Renderer renderer = spawned.GetComponent<Renderer>();
        if (renderer != null && mat != null)
        {
            renderer.sharedMaterial = mat;
        }
    }
}

[Serializable]
public class PSM_SetMaterialOnChild : PropSpawnerMod
{
    public Material mat;
    public string childName;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Transform child = string.IsNullOrEmpty(childName) ? null : spawned.transform.Find(childName);
        Renderer renderer = child != null ? child.GetComponent<Renderer>() : null;
        if (renderer != null && mat != null)
        {
            renderer.sharedMaterial = mat;
        }
    }
}

[Serializable]
public class PSM_SetMaterialsOnChild : PropSpawnerMod
{
    public Material[] mats = new Material[0];
    public string childName;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Transform child = string.IsNullOrEmpty(childName) ? null : spawned.transform.Find(childName);
        Renderer renderer = child != null ? child.GetComponent<Renderer>() : null;
        if (renderer != null && mats.Length > 0)
        {
            renderer.sharedMaterials = mats;
        }
    }
}

[Serializable]
public class PSM_SetRandomMaterial : PropSpawnerMod
{
    public Material[] mats = new Material[0];

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Renderer renderer = spawned.GetComponent<Renderer>();
        if (renderer != null && mats.Length > 0)
        {
            renderer.sharedMaterial = mats[UnityEngine.Random.Range(0, mats.Length)];
        }
    }
}

// Puts an item spawner on the prop.
[Serializable]
public class PSM_SingleItemSpawner : PropSpawnerMod
{
    public GameObject prefab;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        SingleItemSpawner spawner = spawned.GetComponent<SingleItemSpawner>();
        if (spawner == null)
        {
            spawner = spawned.AddComponent<SingleItemSpawner>();
        }
        spawner.prefab = prefab;
    }
}

[Serializable]
public class PSM_SpecificRotation : PropSpawnerMod
{
    public Vector3 rotation;
    public bool addRotation;
    public float blend = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Quaternion want = Quaternion.Euler(rotation);
        if (addRotation)
        {
            spawned.transform.rotation *= want;
        }
        else
        {
            spawned.transform.rotation = Quaternion.Slerp(spawned.transform.rotation, want, blend);
        }
    }
}

namespace Peak
{
    // Places the amulet statues and swaps a material on them.
    public class PropSpawner_AmuletStatues : PropSpawner
    {
        public bool ReplaceMaterial;
        public Material replaceThis;
    }
}
