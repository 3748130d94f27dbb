/*
 * Supports a flat shore area with three kinds of code: a rope animator that sways nearby strands
 * and switches their shadows by camera distance, a set of prop spawner constraints plus one scale
 * modifier, and a one-shot network loot spawner. Each constraint reads a point from
 * PropSpawner.SpawnData, moves it into local space by subtracting its Origin where it has one, and
 * tests it against flat float arrays of discs or cave boxes. A constraint returns false to refuse
 * the spawn. The cave and own-ground rules keep static refusal counts that other code reads, and
 * the own-ground rule also caches its verdicts statically until Reset.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

//Sways the canyon ropes near the camera and lets only close ones cast shadows.
internal sealed class FinalAscentCanyonRopeLook : MonoBehaviour
{
    /// <summary>
    /// Horizontal radius inside which strands sway and the whole group stays awake; every distance
    /// test compares squared values.
    /// </summary>
    private const float SwayNear = 140f;
    private const float ShadeNear = 40f;
    /// <summary>
    /// Seconds between shadow passes while the camera is near.
    /// </summary>
    private const float ShadeEvery = 0.5f;

    /// <summary>
    /// Sign of the lean, multiplied into the Z rotation, so 1 and -1 lean opposite ways.
    /// </summary>
    internal int Flow = 1;

    /// <summary>
    /// These four lists are parallel and indexed together; Add is the only place that grows them.
    /// </summary>
    private readonly List<Transform> _strands = new List<Transform>();
    private readonly List<MeshRenderer> _faces = new List<MeshRenderer>();
    private readonly List<float> _tall = new List<float>();
    private readonly List<float> _phase = new List<float>();

    private float _shadeAt;
    private Vector2 _min;
    private Vector2 _max;
    /// <summary>
    /// Strand count when the bounds were last measured; the bounds are recomputed only when the
    /// count changes, not when strands move.
    /// </summary>
    private int _measured;
    /// <summary>
    /// True once a far frame has already run its final pass.
    /// </summary>
    private bool _resting;

    internal void Add(Transform strand, MeshRenderer face, float tall, float phase)
    {
        _strands.Add(strand);
        _faces.Add(face);
        // Height is kept at least 1 so the lean division and the shadow band stay finite.
        _tall.Add(Mathf.Max(1f, tall));
        _phase.Add(phase);
    }

    private void Update()
    {
        Camera cam = Camera.main;
        if (cam == null || _strands.Count == 0) return;

        Vector3 eye = cam.transform.position;
        if (_measured != _strands.Count) Measure();

        // Horizontal gap from the eye to the XZ box around all strands, zero on an axis when
        // inside; e.g. min.x 0, max.x 100, eye.x 120 gives outX 20.
        float outX = Mathf.Max(0f, Mathf.Max(_min.x - eye.x, eye.x - _max.x));
        float outZ = Mathf.Max(0f, Mathf.Max(_min.y - eye.z, eye.z - _max.y));
        bool far = outX * outX + outZ * outZ > SwayNear * SwayNear;
        // The first far frame still runs one pass with shading forced, so near shadows get turned
        // off before the group rests.
        if (far && _resting) return;

        _resting = far;
        bool shade = far || Time.time >= _shadeAt;
        if (shade) _shadeAt = Time.time + ShadeEvery;

        float time = Time.time;
        for (int i = 0; i < _strands.Count; i++)
        {
            Transform strand = _strands[i];
            if (strand == null) continue;

            Vector3 pos = strand.position;
            float dx = eye.x - pos.x;
            float dz = eye.z - pos.z;
            float dist2 = dx * dx + dz * dz;

            if (shade && _faces[i] != null)
            {
                // Shadows are on only within 40 units horizontally and when the eye's height is
                // within half the height plus 40 of the strand's middle; e.g. pos.y 0 and tall 10
                // give a middle of 5, so eye.y must lie between -40 and 50.
                ShadowCastingMode mode = dist2 < ShadeNear * ShadeNear && Mathf.Abs(eye.y - pos.y - 0.5f * _tall[i]) < 0.5f * _tall[i] + ShadeNear
                    ? ShadowCastingMode.On
                    : ShadowCastingMode.Off;
                // The renderer is written only when the mode actually changes.
                if (_faces[i].shadowCastingMode != mode) _faces[i].shadowCastingMode = mode;
            }

            // Beyond sway range a strand keeps its last rotation.
            if (dist2 > SwayNear * SwayNear) continue;

            // push oscillates between 0.1 and 1.0, and each strand is offset by its own phase.
            float push = 0.55f + 0.45f * Mathf.Sin(0.9f * time + _phase[i]);
            // The lean is the angle whose sine is 0.4·push over the height; e.g. tall 4 and push 1
            // give asin(0.1), about 5.7 degrees.
            float lean = Mathf.Asin(Mathf.Clamp01(0.4f * push / _tall[i])) * Mathf.Rad2Deg;
            strand.localRotation = Quaternion.Euler(0f, 0f, -Flow * lean);
        }
    }

    private void Measure()
    {
        // If every strand is null, min stays at MaxValue and max at MinValue, so the gap computed
        // in Update is enormous and the group always counts as far.
        _measured = _strands.Count;
        _min = new Vector2(float.MaxValue, float.MaxValue);
        _max = new Vector2(float.MinValue, float.MinValue);
        foreach (Transform strand in _strands)
        {
            if (strand == null) continue;

            Vector3 pos = strand.position;
            _min = Vector2.Min(_min, new Vector2(pos.x, pos.z));
            _max = Vector2.Max(_max, new Vector2(pos.x, pos.z));
        }
    }
}

//Cave rule on spawn points; marker cave meshes count toward Refused.
[Serializable]
internal sealed class FinalAscentFlatCaveKeep : PropSpawnerConstraint
{
    /// <summary>
    /// Counts only refusals on marker cave meshes; other refusals are not counted.
    /// </summary>
    internal static int Refused;

    public Vector3 Origin;
    public float[] Caves;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        if (spawnData == null || Caves == null || Caves.Length == 0) return true;

        MeshCollider col = spawnData.hit.collider as MeshCollider;
        // A marker is a hit whose mesh instance ID is in FinalAscentGrow.FlatCaveMeshes.
        bool marker = col != null && col.sharedMesh != null && FinalAscentGrow.FlatCaveMeshes.Contains(col.sharedMesh.GetInstanceID());

        if (!FinalAscentShoreFlat.CaveKeepRefuses(Caves, spawnData.pos - Origin, marker)) return true;

        Refused += marker ? 1 : 0;
        return false;
    }
}

//Cave rule on the whole prop body near a cave's box.
[Serializable]
internal sealed class FinalAscentFlatCaveBody : PropSpawnerConstraintPost
{
    /// <summary>
    /// Margin added around each cave box on X and Z.
    /// </summary>
    private const float Near = 20f;
    /// <summary>
    /// Static, so one exception disables this rule for every instance afterwards.
    /// </summary>
    private static bool _failed;

    internal static int Refused;

    public Vector3 Origin;
    public float[] Caves;

    public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (spawned == null || spawnData == null || Caves == null || Caves.Length == 0) return true;

        Vector3 local = spawnData.pos - Origin;
        bool near = false;
        // Caves holds nine floats per cave, and indices 4 to 7 bound its X and Z box; a trailing
        // partial group is ignored. E.g. a box with X from 10 to 30 is near for local.x between
        // -10 and 50.
        for (int c = 0; c + 9 <= Caves.Length; c += 9)
            near |= local.x > Caves[c + 4] - Near && local.x < Caves[c + 5] + Near && local.z > Caves[c + 6] - Near && local.z < Caves[c + 7] + Near;

        if (!near || _failed) return true;

        try
        {
            bool any = false;
            Bounds body = default;
            // Inactive children are included, and the body is the union of every child mesh's
            // bounds.
            foreach (MeshFilter filter in spawned.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;

                Bounds box = FinalAscentGrow.RestWorldBounds(filter.transform.localToWorldMatrix, filter.sharedMesh.bounds);
                if (any)
                {
                    body.Encapsulate(box);
                }
                else
                {
                    body = box;
                    any = true;
                }
            }

            // The body bounds are shifted into the same local space as the cave data before
            // testing.
            if (!any || !FinalAscentShoreFlat.CaveKeepRefusesBody(Caves, body.min - Origin, body.max - Origin)) return true;

            Refused++;
            return false;
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Log.LogWarning("[FinalAscent] Cave body rule failed and stays off, props stand unchecked - " + e.GetType().Name + ": " + e.Message);
            return true;
        }
    }
}

//Keeps props off coral meshes, the sea bed and, unless urchins, out of the coral discs.
[Serializable]
internal sealed class FinalAscentFlatCoralKeep : PropSpawnerConstraint
{
    /// <summary>
    /// Side length of the grid cells used to look up discs.
    /// </summary>
    private const float Cell = 16f;

    public Vector3 Origin;
    /// <summary>
    /// Triples of local x, z and radius; with fewer than three floats the rule passes everything.
    /// </summary>
    public float[] Discs;
    public bool Urchins;

    /// <summary>
    /// Built lazily on the first Inside call and never rebuilt, so later changes to Discs are not
    /// seen.
    /// </summary>
    [NonSerialized]
    private Dictionary<long, List<int>> _grid;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        if (spawnData == null || Discs == null || Discs.Length < 3) return true;

        MeshCollider col = spawnData.hit.collider as MeshCollider;
        // Hits on coral meshes are refused even when Urchins is set.
        if (col != null && FinalAscentCoralKit.ColliderKind(col.sharedMesh, out FinalAscentShoreFlat.CoralKind _)) return false;
        // When Urchins is set, the sea bed and the disc test are both skipped.
        if (!Urchins && col != null && FinalAscentGrow.FlatBedMeshes.Contains(col.sharedMesh)) return false;

        return Urchins || !Inside(spawnData.pos - Origin);
    }

    private bool Inside(Vector3 p)
    {
        if (_grid == null)
        {
            _grid = new Dictionary<long, List<int>>();
            for (int d = 0; d + 2 < Discs.Length; d += 3)
            {
                float x = Discs[d];
                float z = Discs[d + 1];
                float r = Discs[d + 2];
                // Each disc is filed in every cell its bounding square touches; e.g. x 20 and r 10
                // with 16-unit cells span cells 0 to 1.
                for (int gx = Mathf.FloorToInt((x - r) / Cell); gx <= Mathf.FloorToInt((x + r) / Cell); gx++)
                {
                    for (int gz = Mathf.FloorToInt((z - r) / Cell); gz <= Mathf.FloorToInt((z + r) / Cell); gz++)
                    {
                        // gx fills the high 32 bits and gz, cast to uint, the low 32 bits, so a
                        // negative gz cannot sign-extend over gx.
                        long key = (long)gx << 32 ^ (uint)gz;
                        if (!_grid.TryGetValue(key, out List<int> cell))
                        {
                            cell = new List<int>();
                            _grid[key] = cell;
                        }
                        cell.Add(d);
                    }
                }
            }
        }

        // One cell is enough, because each disc is listed in every cell its square overlaps.
        long at = (long)Mathf.FloorToInt(p.x / Cell) << 32 ^ (uint)Mathf.FloorToInt(p.z / Cell);
        if (!_grid.TryGetValue(at, out List<int> hits)) return false;

        foreach (int d in hits)
        {
            float x = p.x - Discs[d];
            float z = p.z - Discs[d + 1];
            float r = Discs[d + 2];
            // The comparison is strict, so points exactly on a rim count as outside.
            if (x * x + z * z < r * r) return true;
        }
        return false;
    }
}

//Refuses points of a place's own spawners that land on another place's ground.
[Serializable]
internal sealed class FinalAscentFlatOwnGround : PropSpawnerConstraint
{
    /// <summary>
    /// Refusal count per place index.
    /// </summary>
    private static readonly Dictionary<int, int> Refused = new Dictionary<int, int>();
    /// <summary>
    /// Verdicts are keyed by place and collider ID, Owners by spawner ID only.
    /// </summary>
    private static readonly Dictionary<long, bool> Verdicts = new Dictionary<long, bool>();
    private static readonly Dictionary<int, bool> Owners = new Dictionary<int, bool>();

    public int Place;

    /// <summary>
    /// Clears the count for one place but empties both caches entirely.
    /// </summary>
    internal static void Reset(int place)
    {
        Refused.Remove(place);
        Verdicts.Clear();
        Owners.Clear();
    }

    internal static int RefusedFor(int place)
    {
        return Refused.TryGetValue(place, out int count) ? count : 0;
    }

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        Collider hit = spawnData != null ? spawnData.hit.collider : null;
        // The point passes when nothing was hit, the spawner is not this place's, or the ground is
        // not foreign.
        if (hit == null || !OwnSpawner(spawnData.spawnerTransform, Place) || !Foreign(hit, Place)) return true;

        Refused[Place] = RefusedFor(Place) + 1;
        return false;
    }

    private static bool OwnSpawner(Transform spawner, int place)
    {
        // A null spawner counts as the place's own.
        if (spawner == null) return true;

        int id = spawner.GetInstanceID();
        if (Owners.TryGetValue(id, out bool known)) return known;

        List<ChainInstance> instances = FinalAscentChain.Instances;
        // Place indexes FinalAscentChain.Instances; an index out of range or a missing root means
        // not own.
        GameObject root = place >= 0 && place < instances.Count ? instances[place].Root : null;
        bool own = root != null && spawner.IsChildOf(root.transform);
        Owners[id] = own;
        return own;
    }

    private static bool Foreign(Collider hit, int place)
    {
        long key = (long)place << 32 ^ (uint)hit.GetInstanceID();
        if (Verdicts.TryGetValue(key, out bool known)) return known;

        List<ChainInstance> instances = FinalAscentChain.Instances;
        Transform ownRoot = place >= 0 && place < instances.Count && instances[place].Root != null ? instances[place].Root.transform : null;
        bool foreign = false;
        // Walks up from the hit; reaching this place's own root stops the walk as own ground, and
        // meeting any other instance's root marks it foreign. Ground under no root is not foreign.
        for (Transform t = hit.transform; t != null && t != ownRoot && !foreign; t = t.parent)
        {
            foreach (ChainInstance instance in instances)
            {
                if (instance != null && instance.Root != null && instance.Root.transform == t)
                {
                    foreign = true;
                    break;
                }
            }
        }

        Verdicts[key] = foreign;
        return foreign;
    }
}

/// <summary>
/// Multiplies the existing local scale by Factor; the default 1 leaves it unchanged.
/// </summary>
[Serializable]
internal sealed class FinalAscentFlatShrink : PropSpawnerMod
{
    public float Factor = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (spawned != null) spawned.transform.localScale *= Factor;
    }
}

//Keeps props out of the discs around sea finds.
[Serializable]
internal sealed class FinalAscentFlatFindKeep : PropSpawnerConstraint
{
    public Vector3 Origin;
    public float[] Discs;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        // The loop guard handles short arrays, and points exactly on a rim pass.
        if (spawnData == null || Discs == null) return true;

        Vector3 local = spawnData.pos - Origin;
        for (int d = 0; d + 2 < Discs.Length; d += 3)
        {
            float x = local.x - Discs[d];
            float z = local.z - Discs[d + 1];
            float r = Discs[d + 2];
            if (x * x + z * z < r * r) return false;
        }
        return true;
    }
}

/// <summary>
/// Refuses points that InCanyonBand places in the canyon band. Plan is not serialized, so a copy
/// made by Unity serialization has no Plan.
/// </summary>
[Serializable]
internal sealed class FinalAscentFlatCanyonKeep : PropSpawnerConstraint
{
    public Vector3 Origin;

    [NonSerialized]
    internal FinalAscentShoreFlat.Layout Plan;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return spawnData == null || !FinalAscentShoreFlat.InCanyonBand(Plan, spawnData.pos.x - Origin.x, spawnData.pos.z - Origin.z, 1f);
    }
}

//Master client spawns one loot item, or a pearl, at a sea find.
internal sealed class FinalAscentSeaFindLoot : MonoBehaviour, ISpawner
{
    private const string Tag = "[FinalAscent]";
    internal const string BottleKind = "TFA_Bottle";
    internal const string BankKind = "TFA_ClamBank";
    internal const string PearlKind = "TFA_GiantClam";
    internal const SpawnPool Pool = (SpawnPool)1024;

    internal string Kind;
    internal bool Pearl;

    /// <summary>
    /// Set before spawning, so a failing or repeated call spawns at most once per component.
    /// </summary>
    private bool _done;

    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> views = new List<PhotonView>();
        // A non-master call returns empty without setting _done, so a later call made as master
        // can still spawn.
        if (_done || !PhotonNetwork.IsMasterClient) return views;

        _done = true;
        Vector3 pos = transform.position;
        Quaternion rot = transform.rotation;
        GameObject spawned = null;
        // Label used only in the log.
        string source = Pearl ? "pearl" : Pool.ToString();

        try
        {
            if (Pearl)
            {
                spawned = FinalAscentPearl.Spawn(pos, true);
            }
            else
            {
                GameObject prefab = LootData.GetRandomItem(Pool, false);
                // With no prefab from the pool, nothing is spawned.
                spawned = prefab != null ? PhotonNetwork.InstantiateItemRoom(prefab.name, pos, rot, true) : null;
                Item item = spawned != null ? spawned.GetComponent<Item>() : null;
                // A buffered RPC to all clients holds the item kinematic at this pose, including
                // for players who join later.
                if (item != null)
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, pos, rot);
            }
        }
        catch (Exception e)
        {
            // After an exception the code below still runs and logs the result.
            Plugin.Log.LogWarning("[FinalAscent] Flat Shore " + Kind + " loot failed: " + e.Message);
        }

        // views holds at most one entry.
        Item found = spawned != null ? spawned.GetComponent<Item>() : null;
        PhotonView view = spawned != null ? spawned.GetComponent<PhotonView>() : null;
        if (view != null) views.Add(view);

        List<string> names = new List<string>();
        if (found != null) names.Add(FinalAscentModLog.NameOf(found));

        // names stays empty when no Item was found, and the log line then reads "nothing".
        FinalAscentModLog.Looted(Kind, source, 1, names);
        Plugin.Log.LogInfo(string.Format("{0} Flat Shore {1}: {2} at {3:0.#} {4:0.#} {5:0.#}.", Tag, Kind, names.Count > 0 ? names[0] : "nothing", pos.x, pos.y, pos.z));
        return views;
    }
}
