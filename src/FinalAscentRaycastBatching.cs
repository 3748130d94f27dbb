/*
 * Replaces the single raycast behind each prop spawner's GetRandomPoint with batches of
 * RaycastCommands cast in one job, queues the results, and hands one out per call; it also
 * reorders spawn constraints by a cost table and reruns the embedded-in-collider test with reused
 * buffers. The Harmony prefixes call Serve, which fills a queue when it is empty and dequeues from
 * it; a successful TryToSpawn calls Placed, which records how many rays that spawner used and
 * throws the rest of the batch away. Begin and End bracket a level-generation step and clear any
 * line results left over from the previous step. Report logs the counters and disposes the native
 * arrays, which Ensure recreates on the next fill.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using static HelperFunctions;

namespace TrueFinalAscent;

/// <summary>
/// PropSpawner.GetRandomPoint, PropSpawner_Sphere.GetRandomPoint and PropSpawner_Line.GetRandomPoint
/// cast one ray per call. Here the rays of a spawner are drawn ahead, cast together as one batch of
/// RaycastCommands, and handed out in the order they were drawn. A sample of the batched results is
/// cross-checked against Physics.Raycast; too many mismatches switch batching off for the rest of
/// the build.
/// </summary>
internal static class FinalAscentRayBatch
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Number of rays drawn per line-spawner round; it must not exceed Largest, because the shared
    /// arrays hold only Largest entries.
    /// </summary>
    private const int LineBatch = 256;
    /// <summary>
    /// Smallest and Largest bound the batch size for plane and sphere spawners, and Largest also
    /// sets the length of every shared array.
    /// </summary>
    private const int Smallest = 8;
    private const int Largest = 512;
    /// <summary>
    /// Minimum commands per job handed to RaycastCommand.ScheduleBatch.
    /// </summary>
    private const int PerJob = 16;
    /// <summary>
    /// Number of served plane and sphere results that are cross-checked; the build switches to
    /// vanilla after more than Checks / 100 mismatches, so 21 of them.
    /// </summary>
    private const int Checks = 2000;
    /// <summary>
    /// Expected fingerprints of each GetRandomPoint body, passed to FinalAscentFingerprint.Matches
    /// before batching is allowed for that spawner type.
    /// </summary>
    private const uint PlaneIL = 3884994429u;
    private const uint SphereIL = 3763235379u;
    private const uint LineIL = 2359511758u;
    private const uint PlaneShape = 1789962151u;
    private const uint SphereShape = 2805299728u;
    private const uint LineShape = 2212634497u;

    private static PropSpawner_Line _line;
    /// <summary>
    /// Plane or sphere spawner whose rays currently sit in _ready; a call from any other spawner
    /// flushes them.
    /// </summary>
    private static PropSpawner _owner;
    /// <summary>
    /// Rays served to _owner since its last successful placement, which feeds the average in
    /// Placed.
    /// </summary>
    private static int _sinceHit;
    private static NativeArray<RaycastCommand> _commands;
    private static NativeArray<RaycastHit> _hits;
    /// <summary>
    /// Counters for Report only; nothing else reads them.
    /// </summary>
    private static int _spawners;
    private static int _rounds;
    private static int _served;
    private static int _stacks;
    private static int _wasted;
    private static int _checked;
    private static int _mismatch;
    private static bool _broken;
    /// <summary>
    /// Cached fingerprint results per spawner type, computed once on first use; Reset leaves them
    /// as they are.
    /// </summary>
    private static bool? _planeOk;
    private static bool? _sphereOk;
    private static bool? _lineOk;

    private static readonly Queue<PropSpawner.SpawnData> _lineReady = new Queue<PropSpawner.SpawnData>();
    private static readonly Queue<PropSpawner.SpawnData> _ready = new Queue<PropSpawner.SpawnData>();
    /// <summary>
    /// Holds the command behind each entry of _ready in the same order, so Serve can dequeue the
    /// pair together and Verify can recast the same ray.
    /// </summary>
    private static readonly Queue<RaycastCommand> _asked = new Queue<RaycastCommand>();
    /// <summary>
    /// Batch size for the next Fill; it starts from SizeFor and doubles after each fill for the
    /// same owner.
    /// </summary>
    private static int _size = Smallest;
    /// <summary>
    /// Smoothed rays-per-placement, keyed by spawner instance ID.
    /// </summary>
    private static readonly Dictionary<int, float> _perHit = new Dictionary<int, float>();
    /// <summary>
    /// Scratch arrays indexed like _commands within one fill: ray direction, plane sample
    /// coordinates and whether line entry i was cast.
    /// </summary>
    private static readonly Vector3[] _dirs = new Vector3[Largest];
    private static readonly Vector2[] _places = new Vector2[Largest];
    private static readonly bool[] _cast = new bool[Largest];
    private static readonly Stopwatch _casting = new Stopwatch();

    /// <summary>
    /// Clears all per-build state and counters; the native arrays and the fingerprint caches are
    /// kept.
    /// </summary>
    internal static void Reset()
    {
        _line = null;
        _lineReady.Clear();
        Flush();
        _spawners = 0;
        _rounds = 0;
        _served = 0;
        _stacks = 0;
        _wasted = 0;
        _checked = 0;
        _mismatch = 0;
        _broken = false;
        _perHit.Clear();
        _casting.Reset();
    }

    // The caller sets the line spawner that is being run.
    internal static void Begin(LevelGenStep step)
    {
        _lineReady.Clear();
        Flush();
        _line = step as PropSpawner_Line;
        if (_line != null)
        {
            _spawners++;
        }
    }

    internal static void End()
    {
        _line = null;
        _lineReady.Clear();
        Flush();
    }

    // Keeps a running average of how many rays a spawner needs per placement; the next batch of
    // that spawner is sized from it.
    internal static void Placed()
    {
        if (_owner != null)
        {
            int key = _owner.GetInstanceID();
            float seen;
            _perHit[key] = _perHit.TryGetValue(key, out seen) ? seen * 0.7f + _sinceHit * 0.3f : _sinceHit;
        }
        Flush();
    }

    /// <summary>
    /// Pads the average by 25% and rounds up to a power of two within 8..512; an average of 10
    /// gives ceil(12.5) = 13, then 16, while 500 gives 625, then 1024, clamped to 512. A spawner
    /// with no history starts at 8.
    /// </summary>
    private static int SizeFor(PropSpawner spawner)
    {
        float perHit;
        if (!_perHit.TryGetValue(spawner.GetInstanceID(), out perHit))
        {
            return Smallest;
        }
        return Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(perHit * 1.25f)), Smallest, Largest);
    }

    /// <summary>
    /// Counts the undelivered results as wasted and empties both queues together, so _ready and
    /// _asked stay paired.
    /// </summary>
    private static void Flush()
    {
        _wasted += _ready.Count;
        _ready.Clear();
        _asked.Clear();
        _owner = null;
        _sinceHit = 0;
    }

    /// <summary>
    /// Disposing the arrays here means Ensure must allocate them again before any later cast.
    /// </summary>
    internal static void Report()
    {
        if (_spawners > 0)
        {
            Plugin.Log.LogInfo($"{Tag} {_spawners} line spawners measured in advance: {_rounds} rounds, "
                + $"{_served} rays - none of them saw the load of its own round.");
        }
        Plugin.Log.LogInfo($"{Tag} Ray batches: {_stacks} batches, {_wasted} prepared rays discarded after a hit, "
            + $"total cast time {_casting.Elapsed.TotalSeconds:F1}s. Cross-check: {_checked - _mismatch} of {_checked} "
            + "rays same as Physics.Raycast" + (_broken ? " - MISMATCH, rest of the build ran on vanilla" : "") + ".");
        if (_commands.IsCreated)
        {
            _commands.Dispose();
        }
        if (_hits.IsCreated)
        {
            _hits.Dispose();
        }
    }

    /// <summary>
    /// Works only for the line spawner passed to Begin and only while its GetRandomPoint
    /// fingerprint matches; returning false lets the vanilla method run. Each empty queue triggers
    /// one 256-ray round.
    /// </summary>
    internal static bool Serve(PropSpawner_Line line, out PropSpawner.SpawnData data)
    {
        data = null;
        if (line == null || line != _line || _broken
            || !Unchanged(ref _lineOk, typeof(PropSpawner_Line), LineIL, LineShape))
        {
            return false;
        }

        if (_lineReady.Count == 0)
        {
            FillLine(line);
            _rounds++;
        }
        data = _lineReady.Dequeue();
        _served++;
        return true;
    }

    /// <summary>
    /// Draws every ray first so one Cast covers the round, then converts the results in draw order.
    /// When rayCastSpawn is off, nothing is cast and each entry uses the sampled point with its
    /// direction as the normal.
    /// </summary>
    private static void FillLine(PropSpawner_Line line)
    {
        Ensure();
        Transform tr = line.transform;
        Vector3 up = tr.up;
        QueryParameters query = Query(line.layerType);

        // Holds one past the last cast index; since rayCastSpawn is the same for the whole round,
        // it ends as either 0 or LineBatch.
        int asked = 0;
        var points = new Vector3[LineBatch];
        for (int i = 0; i < LineBatch; i++)
        {
            // The start height is spread uniformly over the spawner's height around its position,
            // and the direction lies in the plane perpendicular to up before the wiggle is added.
            Vector3 from = tr.position + up * Mathf.Lerp(-0.5f, 0.5f, UnityEngine.Random.value) * line.height;
            Vector3 dir = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, up).normalized;
            dir += new Vector3(
                UnityEngine.Random.Range(-line.RayWiggle, line.RayWiggle),
                UnityEngine.Random.Range(-line.RayWiggle, line.RayWiggle),
                UnityEngine.Random.Range(-line.RayWiggle, line.RayWiggle));

            points[i] = from;
            _dirs[i] = dir;
            _cast[i] = line.rayCastSpawn;
            if (line.rayCastSpawn)
            {
                // A uniform draw above castDirectionBias flips the ray end backwards; a bias of
                // 0.8 keeps the forward end about 80% of the time.
                float castDir = UnityEngine.Random.Range(0, 1f) > line.castDirectionBias ? -1 : 1;
                Vector3 start = from + dir * line.coreWidth;
                Vector3 end = from + dir * line.rayLength * castDir;
                _commands[i] = Command(start, end, query);
                asked = i + 1;
            }
        }
        Cast(asked);

        for (int i = 0; i < LineBatch; i++)
        {
            if (!_cast[i])
            {
                _lineReady.Enqueue(new PropSpawner.SpawnData
                {
                    pos = points[i],
                    normal = _dirs[i],
                    rayDir = _dirs[i],
                    hit = default,
                    spawnerTransform = tr
                });
                continue;
            }
            RaycastHit hit = _hits[i];
            // A miss is queued as null, so the caller receives null for that call just as for a
            // missed single ray.
            _lineReady.Enqueue(hit.collider == null ? null : new PropSpawner.SpawnData
            {
                pos = hit.point,
                normal = hit.normal,
                rayDir = _dirs[i],
                hit = hit,
                spawnerTransform = tr
            });
        }
    }

    /// <summary>
    /// Returns false, so the vanilla method runs, when batching is broken, when the spawner's
    /// raycast option is off, or when the fingerprint for that shape does not match.
    /// </summary>
    internal static bool Serve(PropSpawner spawner, bool sphere, out PropSpawner.SpawnData data)
    {
        data = null;
        if (_broken || spawner == null)
        {
            return false;
        }
        if (sphere)
        {
            if (!((PropSpawner_Sphere)spawner).rayCastSpawn
                || !Unchanged(ref _sphereOk, typeof(PropSpawner_Sphere), SphereIL, SphereShape))
            {
                return false;
            }
        }
        else if (!spawner.raycastPosition || !Unchanged(ref _planeOk, typeof(PropSpawner), PlaneIL, PlaneShape))
        {
            return false;
        }

        // A different spawner invalidates the queued rays, which were drawn from the previous
        // spawner's transform and settings.
        if (spawner != _owner)
        {
            Flush();
            _owner = spawner;
            _size = SizeFor(spawner);
        }
        if (_ready.Count == 0)
        {
            Fill(spawner, sphere, _size);
            // Doubling covers spawners that need more rays than the estimate, so 16 becomes 32 and
            // then 64, stopping at 512.
            _size = Mathf.Min(_size * 2, Largest);
        }
        data = _ready.Dequeue();
        // Always dequeued with data, even when the check below is skipped, so the two queues stay
        // aligned.
        RaycastCommand asked = _asked.Dequeue();
        _served++;
        _sinceHit++;
        if (_checked < Checks)
        {
            Verify(asked, data);
        }
        return true;
    }

    /// <summary>
    /// Samples size rays from the spawner's current transform, casts them as one batch, then queues
    /// each result together with the command that produced it.
    /// </summary>
    private static void Fill(PropSpawner spawner, bool sphere, int size)
    {
        Ensure();
        Transform tr = spawner.transform;
        QueryParameters query = Query(spawner.layerType);
        Vector3 origin = tr.position;
        Vector3 right = tr.right;
        Vector3 up = tr.up;
        Vector3 forward = tr.forward;

        for (int i = 0; i < size; i++)
        {
            Vector3 from;
            Vector3 to;
            if (sphere)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere.normalized;
                _dirs[i] = dir;
                from = origin;
                to = origin + dir * spawner.rayLength;
            }
            else
            {
                // Random plane coordinates in 0..1 map to the spawner's area centred on its
                // origin; place (0.5, 0.5) is the origin itself, and the pair is kept as the
                // result's placement.
                var place = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
                _places[i] = place;
                Vector3 point = origin
                    + right * Mathf.Lerp(-spawner.area.x * 0.5f, spawner.area.x * 0.5f, place.x)
                    + up * Mathf.Lerp(-spawner.area.y * 0.5f, spawner.area.y * 0.5f, place.y);
                Vector3 cutoff = forward * spawner.rayNearCutoff;
                from = point + cutoff;
                // The ray starts rayNearCutoff in front of the area plane and runs rayLength minus
                // rayNearCutoff along the offset forward direction.
                to = from + (forward + spawner.rayDirectionOffset).normalized * (spawner.rayLength - spawner.rayNearCutoff);
                // For plane rays, rayDir records the spawner's forward axis, not the offset cast
                // direction.
                _dirs[i] = forward;
            }
            _commands[i] = Command(from, to, query);
        }
        Cast(size);
        _stacks++;

        for (int i = 0; i < size; i++)
        {
            RaycastHit hit = _hits[i];
            _asked.Enqueue(_commands[i]);
            if (hit.collider == null)
            {
                _ready.Enqueue(null);
                continue;
            }
            _ready.Enqueue(new PropSpawner.SpawnData
            {
                pos = hit.point,
                normal = hit.normal,
                rayDir = _dirs[i],
                hit = hit,
                spawnerTransform = tr,
                placement = sphere ? default : _places[i]
            });
        }
    }

    /// <summary>
    /// Recasts the same ray immediately with Physics.Raycast; results match when both miss, or both
    /// hit the same collider with points less than 0.001 apart.
    /// </summary>
    private static void Verify(RaycastCommand asked, PropSpawner.SpawnData data)
    {
        _checked++;
        RaycastHit now;
        bool hitNow = Physics.Raycast(asked.from, asked.direction, out now, asked.distance,
            asked.queryParameters.layerMask, asked.queryParameters.hitTriggers);
        bool same = hitNow
            ? data != null && data.hit.collider == now.collider && (data.hit.point - now.point).sqrMagnitude < 1e-06f
            : data == null;
        if (same)
        {
            return;
        }

        _mismatch++;
        // Only the first three mismatches are logged so the log stays short.
        if (_mismatch <= 3)
        {
            string batched = data != null ? $"'{data.hit.collider?.name}' at {data.hit.point}" : "no hit";
            string single = hitNow ? $"'{now.collider.name}' at {now.point}" : "no hit";
            Plugin.Log.LogWarning($"{Tag} Ray batch cross-check {_checked}: batch {batched}, now {single}.");
        }
        if (_mismatch * 100 > Checks)
        {
            // Once broken, every Serve returns false, and the flush drops any rays queued from the
            // batch path.
            _broken = true;
            Flush();
            Plugin.Log.LogWarning($"{Tag} Ray batches deviate from Physics.Raycast ({_mismatch} of {_checked}) - "
                + "the rest of this build casts one by one again, like vanilla.");
        }
    }

    /// <summary>
    /// Both arrays are sized to Largest once and reused for every fill; only the prefix given to
    /// Cast is used.
    /// </summary>
    private static void Ensure()
    {
        if (!_commands.IsCreated)
        {
            _commands = new NativeArray<RaycastCommand>(Largest, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }
        if (!_hits.IsCreated)
        {
            _hits = new NativeArray<RaycastHit>(Largest, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }
    }

    /// <summary>
    /// Copies the current global trigger and backface settings into each command, and asks for a
    /// single face per hit.
    /// </summary>
    private static QueryParameters Query(HelperFunctions.LayerType layer)
    {
        return new QueryParameters(
            (int)GetMask(layer),
            false,
            Physics.queriesHitTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore,
            Physics.queriesHitBackfaces);
    }

    /// <summary>
    /// RaycastCommand takes a unit direction plus a distance, so the endpoint is split into both; a
    /// zero-length ray falls back to forward with distance 0.
    /// </summary>
    private static RaycastCommand Command(Vector3 from, Vector3 to, QueryParameters query)
    {
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        Vector3 direction = distance > 0f ? delta / distance : Vector3.forward;
        return new RaycastCommand(from, direction, query, distance);
    }

    /// <summary>
    /// Schedules the first count commands with at most one hit each and blocks on Complete, so
    /// _hits is ready when this returns; the stopwatch adds up only time spent here.
    /// </summary>
    private static void Cast(int count)
    {
        if (count <= 0)
        {
            return;
        }
        _casting.Start();
        NativeArray<RaycastCommand> commands = _commands.GetSubArray(0, count);
        NativeArray<RaycastHit> hits = _hits.GetSubArray(0, count);
        JobHandle handle = RaycastCommand.ScheduleBatch(commands, hits, PerJob, 1, default(JobHandle));
        handle.Complete();
        _casting.Stop();
    }

    /// <summary>
    /// Harmony's DeclaredMethod finds GetRandomPoint declared on the given type itself, so each
    /// spawner class is checked against its own fingerprint.
    /// </summary>
    private static bool Unchanged(ref bool? known, Type kind, uint expected, uint shape)
    {
        if (!known.HasValue)
        {
            known = FinalAscentFingerprint.Matches(AccessTools.DeclaredMethod(kind, "GetRandomPoint"), expected, shape);
        }
        return known.Value;
    }
}

[HarmonyPatch(typeof(PropSpawner_Line), "GetRandomPoint")]
internal static class FinalAscentLineRayPatch
{
    /// <summary>
    /// Returning false skips the vanilla GetRandomPoint and uses the queued result; true runs it
    /// unchanged.
    /// </summary>
    private static bool Prefix(PropSpawner_Line __instance, ref PropSpawner.SpawnData __result)
        => !FinalAscent.Active || !FinalAscentRayBatch.Serve(__instance, out __result);
}

[HarmonyPatch(typeof(PropSpawner), "GetRandomPoint")]
internal static class FinalAscentPlaneRayPatch
{
    private static bool Prefix(PropSpawner __instance, ref PropSpawner.SpawnData __result)
        => !FinalAscent.Active || !FinalAscentRayBatch.Serve(__instance, sphere: false, out __result);
}

[HarmonyPatch(typeof(PropSpawner_Sphere), "GetRandomPoint")]
internal static class FinalAscentSphereRayPatch
{
    private static bool Prefix(PropSpawner_Sphere __instance, ref PropSpawner.SpawnData __result)
        => !FinalAscent.Active || !FinalAscentRayBatch.Serve(__instance, sphere: true, out __result);
}

// A successful placement closes the current batch.
[HarmonyPatch(typeof(PropSpawner), "TryToSpawn")]
internal static class FinalAscentRayBatchPlaced
{
    /// <summary>
    /// Only successful placements count; a failed TryToSpawn keeps the batch and the running ray
    /// count.
    /// </summary>
    private static void Postfix(bool __result)
    {
        if (__result && FinalAscent.Active)
        {
            FinalAscentRayBatch.Placed();
        }
    }
}

// Runs a spawner's constraints cheapest first, by a fixed cost per constraint class; ties keep the
// list's own order and an unknown class counts as Unknown. The sorted order is cached per list.
[HarmonyPatch(typeof(PropSpawner), "AllConstraintsPass")]
internal static class FinalAscentCheapChecksFirst
{
    /// <summary>
    /// Fingerprint that AllConstraintsPass must match; Harmony skips the whole patch when Prepare
    /// returns false.
    /// </summary>
    private const uint VanillaIL = 1128860286u;
    private const uint VanillaShape = 4195998670u;
    private const float Unknown = 5f;

    private static readonly Dictionary<Type, float> Cost = new Dictionary<Type, float>
    {
        { typeof(PSC_Height), 0.3f },
        { typeof(PSC_Normal), 0.4f },
        { typeof(PSC_Perlin), 0.4f },
        { typeof(PSC_CircleMask), 0.6f },
        { typeof(PSC_VolumeLight), 0.7f },
        { typeof(PSC_SurfaceRestrictions), 0.9f },
        { typeof(PSC_Perlin3D), 0.9f },
        { typeof(PSC_RequiredMaterial), 1.1f },
        { typeof(PSC_SameTypeDistance), 4.3f },
        { typeof(PSC_SpawnZone), 4.6f },
        { typeof(PSC_NearObject), 12f },
        { typeof(PSC_BannedMaterial), 16f },
        { typeof(PSC_LineCheck), 17f },
        { typeof(PSC_Embedded), 150f }
    };

    /// <summary>
    /// Keyed by list identity with weak keys, so a cached order disappears once its list is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<List<PropSpawnerConstraint>, Order> Orders
        = new ConditionalWeakTable<List<PropSpawnerConstraint>, Order>();

    private sealed class Order
    {
        internal int Count;
        internal PropSpawnerConstraint[] Sorted;
    }

    private static bool Prepare()
        => FinalAscentFingerprint.Matches(AccessTools.Method(typeof(PropSpawner), "AllConstraintsPass"), VanillaIL, VanillaShape);

    /// <summary>
    /// Only a concrete List is reordered; any other enumerable goes to the vanilla method. A cache
    /// entry is rebuilt when the list's count differs from the count it was built for.
    /// </summary>
    private static bool Prefix(IEnumerable<PropSpawnerConstraint> currentConstraints, PropSpawner.SpawnData spawnData, ref bool __result)
    {
        if (!FinalAscent.Active || !(currentConstraints is List<PropSpawnerConstraint> list))
        {
            return true;
        }

        Order order;
        if (!Orders.TryGetValue(list, out order) || order.Count != list.Count)
        {
            if (order != null)
            {
                Orders.Remove(list);
            }
            order = new Order { Count = list.Count, Sorted = Sort(list) };
            Orders.Add(list, order);
        }

        PropSpawnerConstraint[] sorted = order.Sorted;
        // A null entry in the list makes Sort return null, and the vanilla method then handles
        // that list.
        if (sorted == null)
        {
            return true;
        }
        for (int i = 0; i < sorted.Length; i++)
        {
            PropSpawnerConstraint constraint = sorted[i];
            // Muted constraints are skipped, and the first failing constraint ends the check with
            // false.
            if (!constraint.mute && !constraint.CheckConstraint(spawnData))
            {
                __result = false;
                return false;
            }
        }
        __result = true;
        return false;
    }

    private static PropSpawnerConstraint[] Sort(List<PropSpawnerConstraint> list)
    {
        if (list.Contains(null))
        {
            return null;
        }

        var keyed = new List<KeyValuePair<float, int>>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            float cost;
            if (!Cost.TryGetValue(list[i].GetType(), out cost))
            {
                cost = Unknown;
            }
            keyed.Add(new KeyValuePair<float, int>(cost, i));
        }
        // Ties fall back to the original index, so the order is stable; for example, LineCheck 17,
        // Height 0.3 and an unknown type costing 5 run as Height, unknown, LineCheck.
        keyed.Sort((a, b) => a.Key == b.Key ? a.Value.CompareTo(b.Value) : a.Key.CompareTo(b.Key));

        var sorted = new List<PropSpawnerConstraint>(list.Count);
        foreach (KeyValuePair<float, int> entry in keyed)
        {
            sorted.Add(list[entry.Value]);
        }
        return sorted.ToArray();
    }
}

// Re-runs the embedded-in-collider test with static buffers instead of allocating per call.
[HarmonyPatch(typeof(PSC_Embedded), "CheckConstraint")]
internal static class FinalAscentEmbeddedNoGarbage
{
    private const uint CheckIL = 0x9A04D587u;
    private const uint EmbeddedIL = 0x65AB7AE6u;
    private const uint CheckShape = 0xC2153495u;
    private const uint EmbeddedShape = 0x37123BA7u;

    private static readonly AccessTools.FieldRef<PSC_Embedded, float> Deadzone
        = AccessTools.FieldRefAccess<PSC_Embedded, float>("Deadzone");
    /// <summary>
    /// Each axis takes left, none or right (and likewise for height and depth), which gives 27
    /// offsets; the all-zero one is skipped, leaving 26 ray directions.
    /// </summary>
    private static readonly Vector3[] Axis = { Vector3.left, Vector3.zero, Vector3.right };
    private static readonly Vector3[] Height = { Vector3.up, Vector3.zero, Vector3.down };
    private static readonly Vector3[] Depth = { Vector3.forward, Vector3.zero, Vector3.back };
    /// <summary>
    /// Reused for every call: up to 100 hits per ray, and Seen lists the colliders already tested
    /// on the current ray.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[100];
    private static readonly List<Collider> Seen = new List<Collider>();

    private static bool Prepare()
        => FinalAscentFingerprint.Matches(AccessTools.Method(typeof(PSC_Embedded), "CheckConstraint"), CheckIL, CheckShape)
        && FinalAscentFingerprint.Matches(AccessTools.Method(typeof(PSC_Embedded), "IsEmbeddedInCollider"), EmbeddedIL, EmbeddedShape);

    private static bool Prefix(PSC_Embedded __instance, PropSpawner.SpawnData spawnData, ref bool __result)
    {
        if (!FinalAscent.Active)
        {
            return true;
        }
        // The result is true when the embedded test agrees with DesiredResult.
        __result = (__instance.DesiredResult == Embedded(__instance, spawnData));
        return false;
    }

    private static bool Embedded(PSC_Embedded check, PropSpawner.SpawnData spawnData)
    {
        // The previous global backface setting is restored in finally, even when a cast throws.
        bool backfaces = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            Collider own = spawnData.hit.collider;
            Vector3 pos = spawnData.pos;
            float deadzone = Deadzone(check);
            int mask = (int)GetMask(check.LayerType);
            foreach (Vector3 axis in Axis)
            {
                foreach (Vector3 height in Height)
                {
                    foreach (Vector3 depth in Depth)
                    {
                        Vector3 offset = axis + height + depth;
                        // Every non-zero offset has a squared length of at least 1, so this skips
                        // only the zero offset.
                        if (offset.sqrMagnitude < 0.1f)
                        {
                            continue;
                        }
                        Seen.Clear();
                        Vector3 dir = offset.normalized;
                        // Starts deadzone units behind the spawn point so surfaces right at it are
                        // hit too.
                        int count = Physics.RaycastNonAlloc(pos - deadzone * dir, dir, Hits, check.RaycastDistance, mask);
                        for (int i = 0; i < count; i++)
                        {
                            Collider collider = Hits[i].collider;
                            if (collider == own || Seen.Contains(collider))
                            {
                                continue;
                            }
                            // A normal within 90 degrees of the ray offset means the ray struck a
                            // face from behind; such a hit on a collider other than the spawn
                            // surface, farther than twice the deadzone, counts as embedded.
                            if (Mathf.Abs(Vector3.Angle(offset, Hits[i].normal)) < 90f && Hits[i].distance > 2f * deadzone)
                            {
                                return true;
                            }
                            Seen.Add(collider);
                        }
                    }
                }
            }
            return false;
        }
        finally
        {
            Physics.queriesHitBackfaces = backfaces;
        }
    }
}
