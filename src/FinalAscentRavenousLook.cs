/*
 * Builds and caches two copies of game items, keyed by item id, so other code can spawn random
 * item props: a falling copy that keeps its root Rigidbody, and a still copy without any. After
 * Warm, each Tick does one unit of work: the first gathers every id from the item database, each
 * later Tick builds one id through Get, and the last logs a single summary. Get measures the
 * item's renderers and rejects it if it is too small or too large. It makes both copies with
 * FinalAscentFoodLook.Hollow and Strip, copies physics settings onto the falling one with Behave,
 * and may turn the still one onto its steadiest side with Rest. Every id tried, failures included,
 * is kept in one shared dictionary, so each id is built at most once; only successes reach the
 * ready lists that PickFall and PickStill draw from.
 */
using Photon.Pun;
using UnityEngine;
using System;
using System.Collections.Generic;
using Zorro.Core;

namespace TrueFinalAscent;

internal static class FinalAscentRavenousLook
{
    /// <summary>
    /// Cached result for one item id. Fall is the copy that keeps its root Rigidbody; Still has
    /// none and may be wrapped in a holder by Rest. Foot is the depth from the pivot to the lowest
    /// point, Size the largest measured extent, and Bump and Mult come from the item's impact
    /// sounds.
    /// </summary>
    private sealed class Entry
    {
        internal GameObject Fall;
        internal GameObject Still;
        internal float Foot;
        internal float Size;
        internal SFX_Instance[] Bump;
        internal float Mult;
        /// <summary>
        /// Set when the entry is created and cleared only once every step of Get succeeds, so any
        /// early return leaves the id marked rejected.
        /// </summary>
        internal bool Failed;
    }

    /// <summary>
    /// Items whose largest measured extent exceeds this are rejected.
    /// </summary>
    private const float MostSize = 2.5f;
    /// <summary>
    /// Ready items no larger than this also go into the bush pool: for example, a 0.3 x 1.2 x 0.5
    /// item has size 1.2 and stays out.
    /// </summary>
    private const float BushMost = 0.8f;
    /// <summary>
    /// Holds failed ids as well as built ones, so neither Get nor a later Tick retries an id.
    /// </summary>
    private static readonly Dictionary<int, Entry> _all = new Dictionary<int, Entry>();
    private static readonly List<int> _fallReady = new List<int>();
    private static readonly List<int> _stillReady = new List<int>();
    private static readonly List<int> _bushReady = new List<int>();
    /// <summary>
    /// Null until the id list has been built; while it is null, Tick tries again to build it.
    /// </summary>
    private static List<int> _todo;
    private static bool _warm;
    /// <summary>
    /// Ensures the summary is logged only once after the queue empties.
    /// </summary>
    private static bool _told;

    internal static void Warm() { _warm = true; }

    /// <summary>
    /// Spreads the building work over frames: each call either builds the queue, builds a single
    /// item, or logs the summary once.
    /// </summary>
    internal static void Tick()
    {
        if (!_warm) return;
        if (_todo == null)
        {
            _todo = new List<int>();
            ItemDatabase book = Book();
            if (book == null) { _todo = null; return; }            // none yet; retried next tick
            foreach (ushort id in book.itemLookup.Keys) _todo.Add(id);
            _todo.Sort((a, b) => b.CompareTo(a));                  // pop from the back: lowest id first
            return;
        }
        if (_todo.Count > 0)
        {
            // Ids already built by an earlier Fall or Still call are skipped inside Get, because
            // it returns the cached entry.
            int last = _todo[_todo.Count - 1];
            _todo.RemoveAt(_todo.Count - 1);
            Get(last);
            return;
        }
        if (_told) return;
        _told = true;
        FinalAscentFoodFrenzy.Note($"Ravenous: {_fallReady.Count} item props ready ({_bushReady.Count} small enough for bushes), "
            + $"{Rejected()} items left out.");
    }

    /// <summary>
    /// Returns -1 when nothing is ready yet, so callers must check the result before using it.
    /// </summary>
    internal static int PickFall()
    {
        if (_fallReady.Count == 0) return -1;
        return _fallReady[UnityEngine.Random.Range(0, _fallReady.Count)];
    }

    internal static int PickStill(bool bush)
    {
        List<int> pool = bush ? _bushReady : _stillReady;
        return pool.Count == 0 ? -1 : pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Unlike PickFall, these call Get and therefore build an id on demand if the queue has not
    /// reached it yet.
    /// </summary>
    internal static GameObject Fall(int id) { Entry entry = Get(id); return entry == null ? null : entry.Fall; }
    internal static GameObject Still(int id) { Entry entry = Get(id); return entry == null ? null : entry.Still; }
    /// <summary>
    /// Reads only the cache, without building anything: an unknown id gives 0, and so does a
    /// rejected one, whose Foot was never set.
    /// </summary>
    internal static float Foot(int id) { return _all.TryGetValue(id, out Entry entry) && entry != null ? entry.Foot : 0f; }

    /// <summary>
    /// Plays every stored impact sound at the given point and returns true only if something
    /// played.
    /// </summary>
    internal static bool Impact(int id, Vector3 where, float speedSqr)
    {
        if (!_all.TryGetValue(id, out Entry entry) || entry == null || entry.Bump == null) return false;
        // The squared speed is scaled by the item's multiplier before the test: with Mult 1, the
        // speed must be above 2, because 2 squared is 4.
        if (speedSqr * entry.Mult <= 4f || SFX_Player.instance == null || MainCamera.instance == null) return false;
        foreach (SFX_Instance sfx in entry.Bump)
            if (sfx != null) sfx.Play(where);
        return true;
    }

    private static int Rejected()
    {
        int count = 0;
        foreach (Entry entry in _all.Values) if (entry.Failed) count++;
        return count;
    }

    /// <summary>
    /// Returns null both when the database is not ready and when reading it throws, so callers need
    /// only one null check.
    /// </summary>
    private static ItemDatabase Book()
    {
        try
        {
            ItemDatabase book = SingletonAsset<ItemDatabase>.Instance;
            return book != null && book.itemLookup != null ? book : null;
        }
        catch (Exception error)
        {
            FinalAscentFoodFrenzy.Warn("Ravenous: the item database could not be read (" + error.Message + ").");
            return null;
        }
    }

    /// <summary>
    /// Builds the cached entry for one id, or returns null if the id is rejected.
    /// </summary>
    private static Entry Get(int id)
    {
        if (_all.TryGetValue(id, out Entry cached)) return cached.Failed ? null : cached;
        // The entry is cached as failed before any work is done, so every early return below
        // leaves a permanent rejection.
        Entry entry = new Entry { Failed = true };
        _all[id] = entry;
        ItemDatabase book = Book();
        if (id < 0 || id > ushort.MaxValue || book == null || !book.itemLookup.TryGetValue((ushort)id, out Item item)
            || item == null || item.gameObject == null) return null;
        float foot, size;
        try
        {
            size = Measure(item.gameObject, out foot);
            // Sizes of 0.01 or less cover items with no usable renderer, because Measure returns 0
            // for those.
            if (size <= 0.01f || size > MostSize) return null;
            entry.Fall = Strip(FinalAscentFoodLook.Hollow(item, true), true);
            entry.Still = Strip(FinalAscentFoodLook.Hollow(item, false), false);
        }
        catch (Exception error)
        {
            FinalAscentFoodFrenzy.Warn($"Ravenous: item {id} left out ({error.Message}).");
            return null;
        }
        // Both copies must exist; otherwise the survivor is destroyed and the id stays rejected.
        if (entry.Fall == null || entry.Still == null)
        {
            if (entry.Fall != null) UnityEngine.Object.Destroy(entry.Fall);
            if (entry.Still != null) UnityEngine.Object.Destroy(entry.Still);
            return null;
        }
        // Failures from here on only cost the physics tuning or the reorientation; the item is
        // still accepted.
        try
        {
            Behave(item, entry.Fall);
            // Rest may return a new holder object, and it updates foot to match the turned shape.
            entry.Still = Rest(item, entry.Still, ref foot);
        }
        catch (Exception error)
        {
            FinalAscentFoodFrenzy.Warn($"Ravenous: item {id} keeps the generic physics ({error.Message}).");
        }
        entry.Foot = foot;
        entry.Size = size;
        ItemImpactSFX bump = item.GetComponentInChildren<ItemImpactSFX>(true);
        if (bump != null && bump.impact != null && bump.impact.Length > 0) { entry.Bump = bump.impact; entry.Mult = bump.velMult; }
        entry.Failed = false;
        _fallReady.Add(id);
        _stillReady.Add(id);
        if (size <= BushMost) _bushReady.Add(id);
        return entry;
    }

    /// <summary>
    /// Unites the eight bound corners of each mesh renderer in the root's unrotated frame, scaled
    /// by the root's localScale. Particle renderers and anything under a HandVisual are left out.
    /// </summary>
    private static float Measure(GameObject root, out float foot)
    {
        foot = 0f;
        Bounds total = default;
        bool any = false;
        Transform top = root.transform;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer || renderer.GetComponentInParent<HandVisual>(true) != null) continue;
            Bounds shape;
            if (renderer is SkinnedMeshRenderer skinned) shape = skinned.localBounds;
            else
            {
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null) continue;
                shape = meshFilter.sharedMesh.bounds;
            }
            Vector3 c = shape.center, e = shape.extents;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = c + new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z);
                // InverseTransformPoint removes the root's own scale, and it is multiplied back in
                // here, so the measured size reflects the item's real proportions.
                Vector3 local = Vector3.Scale(top.InverseTransformPoint(renderer.transform.TransformPoint(point)), top.localScale);
                if (!any) { total = new Bounds(local, Vector3.zero); any = true; }
                else total.Encapsulate(local);
            }
        }
        if (!any) return 0f;
        float topY = Mathf.Abs(top.localScale.y) > 0.0001f ? top.localScale.y : 1f;
        // Foot goes back to the root's local units: for example, a scaled minimum y of -0.1 with a
        // y scale of 0.5 gives a foot of 0.2.
        foot = Mathf.Max(0f, -total.min.y / topY);
        Vector3 box = total.size;
        return Mathf.Max(box.x, Mathf.Max(box.y, box.z));
    }

    /// <summary>
    /// Gives the falling copy the item's mass, continuous collision and interpolation, and carries
    /// any CenterOfMass data through a FinalAscentRavenousBalance. It then copies physics materials
    /// from the item's colliders onto the matching copied ones.
    /// </summary>
    private static void Behave(Item seed, GameObject fall)
    {
        Rigidbody rb = fall.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.mass = seed.mass;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            CenterOfMass balance = seed.GetComponent<CenterOfMass>();
            if (balance != null)
            {
                FinalAscentRavenousBalance carried = fall.AddComponent<FinalAscentRavenousBalance>();
                carried.Centre = balance.centerOfMassTransform != null ? balance.centerOfMassTransform.localPosition : balance.localCenterOfMass;
                carried.Damping = balance.angularDamping;
            }
        }
        Dictionary<string, List<Collider>> hulls = new Dictionary<string, List<Collider>>();
        foreach (Collider hull in seed.GetComponentsInChildren<Collider>(true))
        {
            string key = HullKey(seed.transform, hull);
            if (!hulls.TryGetValue(key, out List<Collider> list)) { list = new List<Collider>(); hulls[key] = list; }
            list.Add(hull);
        }
        Dictionary<string, int> consumed = new Dictionary<string, int>();
        foreach (Collider hull in fall.GetComponentsInChildren<Collider>(true))
        {
            string key = HullKey(fall.transform, hull);
            consumed.TryGetValue(key, out int used);
            consumed[key] = used + 1;
            // Colliders sharing a key are paired in order: the nth copied collider takes the
            // material of the nth source collider with that key.
            if (hulls.TryGetValue(key, out List<Collider> list) && used < list.Count) hull.sharedMaterial = list[used].sharedMaterial;
        }
    }

    /// <summary>
    /// The key is the path of names below top plus the collider type, for example
    /// "Mesh/Handle/BoxCollider"; a collider on top itself gives just its type name.
    /// </summary>
    private static string HullKey(Transform top, Collider hull)
    {
        string key = hull.GetType().Name;
        for (Transform step = hull.transform; step != null && step != top; step = step.parent) key = step.name + "/" + key;
        return key;
    }

    /// <summary>
    /// Looks for the resting direction that puts the balance point lowest, and if that beats
    /// upright clearly, rotates the copy inside a new holder.
    /// </summary>
    private static GameObject Rest(Item seed, GameObject mine, ref float foot)
    {
        Transform transform = mine.transform;
        Vector3 scale = transform.localScale;
        float least = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        float most = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        // Only near-uniform scales are turned, since a rotated child under a non-uniformly scaled
        // holder would be stretched along different axes.
        if (least < 0.0001f || most / least > 1.05f) return mine;
        List<Vector3> points = HullPoints(mine);
        if (points.Count < 4) return mine;
        Vector3 lean;
        CenterOfMass balance = seed.GetComponent<CenterOfMass>();
        if (balance != null) lean = balance.centerOfMassTransform != null ? balance.centerOfMassTransform.localPosition : balance.localCenterOfMass;
        else
        {
            Bounds box = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) box.Encapsulate(p);
            lean = box.center;
        }
        // Drop gives how high the balance point sits above the lowest hull point along a
        // direction, so lower means steadier.
        float standing = Drop(points, lean, Vector3.up);
        float best = standing;
        Vector3 pick = Vector3.up;
        const int tries = 400;
        for (int i = 0; i < tries; i++)
        {
            // The directions are spread evenly over the sphere: z runs from 0.9975 down to
            // -0.9975, and each step turns by the golden angle in radians.
            float z = 1f - 2f * (i + 0.5f) / tries;
            float ringed = Mathf.Sqrt(1f - z * z);
            float turn = i * 2.39996323f;
            Vector3 rolled = new Vector3(Mathf.Cos(turn) * ringed, z, Mathf.Sin(turn) * ringed);
            float cost = Drop(points, lean, rolled);
            if (cost < best) { best = cost; pick = rolled; }
        }
        // Upright is kept unless it is clearly worse: if best is 0.05, the threshold is 0.064, so
        // a standing cost of 0.15 triggers the turn.
        if (standing <= best * 1.08f + 0.01f) return mine;
        Quaternion turnTo = Quaternion.FromToRotation(pick, Vector3.up);
        float lowest = float.MaxValue;
        foreach (Vector3 p in points) lowest = Mathf.Min(lowest, (turnTo * p).y);
        GameObject holder = new GameObject(mine.name);
        holder.layer = mine.layer;
        // The holder takes over the parent and the scale, so the inner copy can carry only the
        // rotation.
        holder.transform.SetParent(transform.parent, false);
        holder.transform.localScale = scale;
        transform.SetParent(holder.transform, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = turnTo;
        transform.localScale = Vector3.one;
        // The points are in unscaled local units, so this foot is in the holder's local units, the
        // same units Measure uses.
        foot = Mathf.Max(0f, -lowest);
        return holder;
    }

    /// <summary>
    /// For example, with points whose y runs from -0.05 to 0.3, a centre at y 0.1 and up as the
    /// direction, the result is 0.15.
    /// </summary>
    private static float Drop(List<Vector3> pts, Vector3 centre, Vector3 up)
    {
        float dip = float.MaxValue;
        for (int i = 0; i < pts.Count; i++) dip = Mathf.Min(dip, Vector3.Dot(pts[i], up));
        return Vector3.Dot(centre, up) - dip;
    }

    /// <summary>
    /// Collects sample points from every collider whose own object and every parent up to and
    /// including mine are active, expressed in mine's local space.
    /// </summary>
    private static List<Vector3> HullPoints(GameObject mine)
    {
        Transform top = mine.transform;
        List<Vector3> points = new List<Vector3>();
        foreach (Collider hull in mine.GetComponentsInChildren<Collider>(true))
        {
            bool real = true;
            // The loop stops above top, so mine's own activeSelf also counts.
            for (Transform step = hull.transform; step != null && step != top.parent; step = step.parent)
                if (!step.gameObject.activeSelf) { real = false; break; }
            if (!real) continue;
            Transform in_ = hull.transform;
            List<Vector3> local = new List<Vector3>();
            switch (hull)
            {
                case BoxCollider box:
                    Corners(box.center, box.size * 0.5f, local);
                    break;
                case SphereCollider ball:
                    Round(ball.center, ball.radius, local);
                    break;
                case CapsuleCollider cap:
                {
                    // A capsule is sampled as two spheres at the ends of its straight section.
                    Vector3 along = cap.direction == 0 ? Vector3.right : cap.direction == 1 ? Vector3.up : Vector3.forward;
                    float halfline = Mathf.Max(0f, cap.height * 0.5f - cap.radius);
                    Round(cap.center + along * halfline, cap.radius, local);
                    Round(cap.center - along * halfline, cap.radius, local);
                    break;
                }
                case MeshCollider mesh when mesh.sharedMesh != null:
                    if (mesh.sharedMesh.isReadable)
                    {
                        Vector3[] verts = mesh.sharedMesh.vertices;
                        // The stride is the vertex count divided by 200, rounded down: 1000
                        // vertices give every fifth vertex, and 450 give every second one, 225
                        // points.
                        int skip = Mathf.Max(1, verts.Length / 200);        // cap hull cost per item
                        for (int i = 0; i < verts.Length; i += skip) local.Add(verts[i]);
                    }
                    else Corners(mesh.sharedMesh.bounds.center, mesh.sharedMesh.bounds.extents, local);
                    break;
            }
            foreach (Vector3 p in local) points.Add(top.InverseTransformPoint(in_.TransformPoint(p)));   // hull to top space
        }
        return points;
    }

    private static void Corners(Vector3 centre, Vector3 half, List<Vector3> into)
    {
        for (int i = 0; i < 8; i++)
            into.Add(centre + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
    }

    /// <summary>
    /// Adds 14 points on the sphere: the six axis points plus eight cube corners at radius /
    /// sqrt(3), which puts each corner exactly on the surface.
    /// </summary>
    private static void Round(Vector3 centre, float radius, List<Vector3> into)
    {
        Corners(centre, Vector3.one * (radius * 0.57735f), into);
        into.Add(centre + Vector3.right * radius); into.Add(centre - Vector3.right * radius);
        into.Add(centre + Vector3.up * radius); into.Add(centre - Vector3.up * radius);
        into.Add(centre + Vector3.forward * radius); into.Add(centre - Vector3.forward * radius);
    }

    /// <summary>
    /// Removes behaviour that a prop copy should not carry. The falling copy keeps only its root
    /// Rigidbody, and the still copy keeps no Rigidbody.
    /// </summary>
    private static GameObject Strip(GameObject mine, bool fall)
    {
        if (mine == null) return null;
        try
        {
            // DestroyImmediate is used so that the collider check below, and later steps such as
            // Behave's Rigidbody lookup, already see the removals within the same call.
            foreach (Joint joint in mine.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach (Rigidbody rb in mine.GetComponentsInChildren<Rigidbody>(true))
                if (rb.gameObject != mine || !fall) UnityEngine.Object.DestroyImmediate(rb);
            foreach (Light light in mine.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(light);
            foreach (AudioSource audio in mine.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
            foreach (Animator animator in mine.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(animator);
            foreach (LineRenderer line in mine.GetComponentsInChildren<LineRenderer>(true)) UnityEngine.Object.DestroyImmediate(line);
            foreach (TrailRenderer trail in mine.GetComponentsInChildren<TrailRenderer>(true)) UnityEngine.Object.DestroyImmediate(trail);
            foreach (Canvas canvas in mine.GetComponentsInChildren<Canvas>(true))
                if (canvas != null && canvas.gameObject != mine) UnityEngine.Object.DestroyImmediate(canvas.gameObject);
            // A copy with no collider gets a small sphere; on the still copy it is a trigger, so
            // it does not collide physically.
            if (mine.GetComponentInChildren<Collider>(true) == null)
            {
                SphereCollider plate = mine.AddComponent<SphereCollider>();
                plate.radius = 0.15f;
                plate.isTrigger = !fall;
            }
            return mine;
        }
        catch (Exception error)
        {
            FinalAscentFoodFrenzy.Warn("Ravenous: '" + mine.name + "' not stripped (" + error.Message + ").");
            // A copy that fails part-way is destroyed, and null makes Get reject the item.
            UnityEngine.Object.DestroyImmediate(mine);
            return null;
        }
    }
}

/// <summary>
/// Applies a stored centre of mass and angular damping to its own Rigidbody when it wakes.
/// </summary>
internal sealed class FinalAscentRavenousBalance : MonoBehaviour
{
    public Vector3 Centre;
    public float Damping = 3f;

    /// <summary>
    /// Centre and Damping are public serialized fields, so a copy made with Object.Instantiate
    /// keeps them and applies them in its own Awake.
    /// </summary>
    private void Awake()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null) return;
        body.centerOfMass = Centre;
        body.angularDamping = Damping;
    }
}
