// Stand-in of the physics module (UnityEngine): Physics, PhysicsScene, RaycastHit, RaycastCommand, QueryParameters,
// contact modification types and enums, written from the mod's callers in src/.
// Simulate runs the stand-in's plain step (StandIn.Simulation), as the frame's physics slot does. Rays, sphere casts
// and the sphere, box and capsule checks and overlaps are tested against the scene's active colliders
// (StandIn.Queries).
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum SimulationMode
    {
        FixedUpdate = 0,
        Update = 1,
        Script = 2
    }

    [Flags]
    public enum SimulationStage
    {
        None = 0,
        PrepareSimulation = 1,
        RunSimulation = 2,
        PublishSimulationResults = 4,
        All = 7
    }

    [Flags]
    public enum SimulationOption
    {
        None = 0,
        SyncTransforms = 1,
        IgnoreEmptyScenes = 2,
        All = 3
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0,
        CookForFasterSimulation = 2,
        EnableMeshCleaning = 4,
        WeldColocatedVertices = 8,
        UseFastMidphase = 16
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public int colliderInstanceID => m_Collider != null ? m_Collider.GetInstanceID() : 0;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public sealed class ArticulationBody : Behaviour
    {
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false, QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }

        public static QueryParameters Default => new QueryParameters(Physics.DefaultRaycastLayers, false, QueryTriggerInteraction.UseGlobal, false);
    }

    public struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
            physicsScene = Physics.defaultPhysicsScene;
        }

        public RaycastCommand(PhysicsScene physicsScene, Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
            this.physicsScene = physicsScene;
        }

        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public PhysicsScene physicsScene { get; set; }
        public QueryParameters queryParameters;

        // The batch runs at once: command i fills slots i * maxHits onward with its hits, nearest first; the slots
        // left over are empty hits (collider null).
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            // minCommandsPerJob is ignored, and every ray is cast before this method returns.
            // Unity only schedules the work here.
            dependsOn.Complete();
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = default;
            }
            // The colliders each layer mask and trigger rule may meet, their bounds and their transforms' matrices,
            // sorted out once for the batch; then the rays fly side by side, as on the job workers.
            List<Collider> live = Queries.Live();
            var met = new Dictionary<(int, QueryTriggerInteraction), (List<Collider>, List<Bounds>)>();
            var held = new Dictionary<Transform, Matrix4x4>();
            for (int i = 0; i < commands.Length; i++)
            {
                var rule = (commands[i].queryParameters.layerMask, commands[i].queryParameters.hitTriggers);
                if (!met.ContainsKey(rule))
                {
                    List<Collider> some = live.FindAll(one => Queries.Counts(one, rule.layerMask, rule.hitTriggers));
                    some.ForEach(one => held[one.transform] = one.transform.worldToLocalMatrix);
                    // A little wider, so that a ray that misses the bounds surely misses the shape.
                    met[rule] = (some, some.ConvertAll(one => new Bounds(one.bounds.center, one.bounds.size + new Vector3(0.02f, 0.02f, 0.02f))));
                }
            }
            Queries.Held = held;
            try
            {
                System.Threading.Tasks.Parallel.For(0, commands.Length, () => new List<RaycastHit>(), (i, loop, hits) =>
                {
                    RaycastCommand c = commands[i];
                    (List<Collider> some, List<Bounds> around) = met[(c.queryParameters.layerMask, c.queryParameters.hitTriggers)];
                    Queries.Cast(some, c.from, c.direction, 0f, c.distance, c.queryParameters.layerMask, c.queryParameters.hitTriggers, around, hits);
                    for (int k = 0; k < hits.Count && k < maxHits && i * maxHits + k < results.Length; k++)
                    {
                        results[i * maxHits + k] = hits[k];
                    }
                    return hits;
                }, hits => { });
            }
            finally
            {
                Queries.Held = null;
            }
            // The handle is default because the results are already written. With Unity, the
            // returned handle must be completed before the results are read.
            return default;
        }

        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            return ScheduleBatch(commands, results, minCommandsPerJob, 1, dependsOn);
        }
    }

    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        internal int handle;

        /// <summary>
        /// Both answers are fixed. In Unity, IsEmpty is true only for a scene with no bodies in it.
        /// </summary>
        public bool IsValid() => true;
        public bool IsEmpty() => true;

        public void Simulate(float step)
        {
            Physics.Simulate(step);
        }

        /// <summary>
        /// The body is empty, so no stage runs. Unity runs the chosen simulation stages on this
        /// scene.
        /// </summary>
        public void RunSimulationStages(float step, SimulationStage stages, SimulationOption options = SimulationOption.All)
        {
        }

        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Physics.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Physics.RaycastNonAlloc(origin, direction, raycastHits, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// This always returns 0 and leaves results untouched, unlike Unity, which fills results
        /// with the overlapping colliders. Physics.OverlapSphereNonAlloc in this stub does test the
        /// scene.
        /// </summary>
        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        public bool Equals(PhysicsScene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is PhysicsScene o && Equals(o);
        public override int GetHashCode() => handle;
        public static bool operator ==(PhysicsScene a, PhysicsScene b) => a.handle == b.handle;
        public static bool operator !=(PhysicsScene a, PhysicsScene b) => a.handle != b.handle;
    }

    public struct ModifiableMassProperties
    {
        public float inverseMassScale;
        public float inverseInertiaScale;
        public float otherInverseMassScale;
        public float otherInverseInertiaScale;
    }

    public struct ModifiableContactPair
    {
        public int colliderInstanceID { get; internal set; }
        public int bodyInstanceID { get; internal set; }
        public int otherBodyInstanceID { get; internal set; }
        public Vector3 position { get; internal set; }
        public Quaternion rotation { get; internal set; }
        /// <summary>
        /// This is fixed at 0, so no contact of a pair can be read or changed. In Unity it is the
        /// number of contacts PhysX found for the pair.
        /// </summary>
        public int contactCount => 0;
        public ModifiableMassProperties massProperties { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly HashSet<long> IgnoredLayers = new HashSet<long>();
        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static PhysicsScene defaultPhysicsScene => default;

        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEvent;
        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEventCCD;

        public static void SyncTransforms()
        {
        }

        public static void Simulate(float step) => StandIn.Simulation.Step(step);

        /// <summary>
        /// Unity cooks the mesh for collider use here, off the main thread if called from a job.
        /// This stub does nothing, and cookingOptions is ignored.
        /// </summary>
        public static void BakeMesh(int meshID, bool convex)
        {
        }

        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions)
        {
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            int a = collider1.GetInstanceID(), b = collider2.GetInstanceID();
            var key = a < b ? (a, b) : (b, a);
            if (ignore)
            {
                IgnoredPairs.Add(key);
            }
            else
            {
                IgnoredPairs.Remove(key);
            }
        }

        internal static bool Ignored(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return IgnoredPairs.Contains(x < y ? (x, y) : (y, x));
        }

        private static long LayerKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                IgnoredLayers.Add(LayerKey(layer1, layer2));
            }
            else
            {
                IgnoredLayers.Remove(LayerKey(layer1, layer2));
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers.Contains(LayerKey(layer1, layer2));

        // Raycasts: the nearest hit of the active colliders on the mask.
        private static bool First(Vector3 origin, Vector3 direction, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Queries.Cast(Queries.Live(), origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill<T>(List<T> hits, T[] results)
        {
            int n = Math.Min(hits.Count, results?.Length ?? 0);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(origin, direction, 0f, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(ray.origin, ray.direction, 0f, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.Cast(Queries.Live(), origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Queries.Cast(Queries.Live(), origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(start, end - start, 0f, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(start, end - start, 0f, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Shape casts
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(origin, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(ray.origin, ray.direction, radius, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(ray.origin, ray.direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Queries.Cast(Queries.Live(), origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // Overlaps
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.Touches(position, position, radius, layerMask, queryTriggerInteraction);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.InBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.Touches(start, end, radius, layermask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Queries.Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.InBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Queries.InBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Queries.Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Queries.Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// This always reports no overlap, with a zero direction and distance. Unity computes the
        /// separation of the two posed colliders.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }

        /// <summary>
        /// This returns the point unchanged whatever the collider. Unity returns the point on the
        /// collider, placed at position and rotation, that is nearest to it.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => point;
    }
}
