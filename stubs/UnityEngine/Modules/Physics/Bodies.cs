// Stand-in of the physics components (UnityEngine): Rigidbody, colliders, CharacterController, joints,
// ConstantForce, PhysicsMaterial, Collision and ContactPoint, written from the mod's callers in src/.
// Plain state: forces change the stored velocity at the next physics step, as the force mode says; StandIn.Simulation moves the bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Minimum = 2,
        Multiply = 1,
        Maximum = 3
    }

    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public enum RotationDriveMode
    {
        XYAndZ = 0,
        Slerp = 1
    }

    public enum JointProjectionMode
    {
        None = 0,
        PositionAndRotation = 1
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        private Vector3 _position;
        private Quaternion _rotation = Quaternion.identity;
        private bool _sleeping;
        private Vector3? _centerOfMass;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = Physics.defaultSolverIterations;
        public int solverVelocityIterations { get; set; } = Physics.defaultSolverVelocityIterations;
        public float maxAngularVelocity { get; set; } = 7f;
        public LayerMask excludeLayers { get; set; }
        /// <summary>
        /// Unity works out the inertia tensor from the attached colliders and mass. This stub
        /// starts it at Vector3.one and keeps whatever is set, and ResetInertiaTensor puts it back
        /// to that fixed value rather than recomputing it.
        /// </summary>
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        private Vector3 _linearVelocity;
        private Vector3 _angularVelocity;

        // The velocity change the forces added since the last physics step give: the step adds it.
        internal Vector3 pendingVelocity;

        public Vector3 linearVelocity
        {
            get => _linearVelocity;
            set
            {
                _linearVelocity = value;
                if (value != Vector3.zero)
                {
                    _sleeping = false;
                }
            }
        }

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

        public Vector3 angularVelocity
        {
            get => _angularVelocity;
            set
            {
                _angularVelocity = value;
                if (value != Vector3.zero)
                {
                    _sleeping = false;
                }
            }
        }

        // Position and rotation are the transform's: the body has no pose of its own here.
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Unity derives the centre of mass from the attached colliders. Here it is zero until set,
        /// and ResetCenterOfMass returns it to zero.
        /// </summary>
        public Vector3 centerOfMass
        {
            get => _centerOfMass ?? Vector3.zero;
            set => _centerOfMass = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void ResetCenterOfMass() => _centerOfMass = null;

        public void ResetInertiaTensor()
        {
            inertiaTensor = Vector3.one;
            inertiaTensorRotation = Quaternion.identity;
        }

        public bool IsSleeping() => _sleeping;
        public void Sleep()
        {
            _sleeping = true;
            _linearVelocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
        }

        public void WakeUp() => _sleeping = false;

        /// <summary>
        /// Unity moves a kinematic body to this pose during the next physics step, with
        /// interpolation. This stub writes the transform at once, so the move is seen immediately
        /// and no velocity comes from it.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;

        private Vector3 VelocityChange(Vector3 force, ForceMode mode)
        {
            float dt = Time.fixedDeltaTime;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force:
                    return force * (dt / m);
                case ForceMode.Acceleration:
                    return force * dt;
                case ForceMode.Impulse:
                    return force / m;
                default:
                    return force;
            }
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            pendingVelocity += VelocityChange(force, mode);
            _sleeping = false;
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        /// <summary>
        /// Unity turns torque into angular acceleration through the inertia tensor and applies it
        /// at the next step. This stub divides by mass only and adds to angularVelocity straight
        /// away, not through pendingVelocity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            angularVelocity += VelocityChange(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>
        /// Unity recomputes the mass from this density and the colliders' volumes. Here the body is
        /// empty, so mass is unchanged.
        /// </summary>
        public void SetDensity(float density)
        {
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public bool hasModifiableContacts { get; set; }
        public LayerMask excludeLayers { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>
        /// Unity gives this collider its own copy of a shared material on first read. This stub
        /// returns the shared instance itself, so edits through this property change every collider
        /// that shares it. A new material is made only when none is set.
        /// </summary>
        public PhysicsMaterial material
        {
            get
            {
                if (sharedMaterial == null)
                {
                    sharedMaterial = new PhysicsMaterial("Default (Instance)");
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The box the collider covers in its own space; world bounds follow the transform.
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => enabled ? Renderer.TransformBounds(LocalBounds(), transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => StandIn.Queries.Hit(this, ray.origin, ray.direction, 0f, maxDistance, out hitInfo);

        public Vector3 ClosestPoint(Vector3 position) => StandIn.Queries.Closest(this, position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            var s = Vector3.one * (radius * 2f);
            float h = Math.Max(height, radius * 2f);
            if (direction == 0)
            {
                s.x = h;
            }
            else if (direction == 1)
            {
                s.y = h;
            }
            else
            {
                s.z = h;
            }
            return new Bounds(center, s);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }

    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; private set; }
        /// <summary>
        /// Move never sets this, so it stays false. In Unity it turns true when a move ends
        /// touching ground below.
        /// </summary>
        public bool isGrounded { get; private set; }

        // Nothing collides here: the controller moves by the full motion.
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }

        internal override Bounds LocalBounds() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public struct ContactPoint
    {
        internal Collider m_This;
        internal Collider m_Other;

        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        internal Collider m_Collider;

        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Rigidbody body => rigidbody;
        public Transform transform => rigidbody != null ? rigidbody.transform : (m_Collider != null ? m_Collider.transform : null);
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();

        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    /// <summary>
    /// Unity's ConstantForce has force, relativeForce, torque and relativeTorque, which it applies
    /// every physics step. This stub has none of them and pushes nothing.
    /// </summary>
    public class ConstantForce : Behaviour
    {
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
    }

    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class FixedJoint : Joint
    {
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimitSpring angularXLimitSpring { get; set; }
        public SoftJointLimitSpring angularYZLimitSpring { get; set; }
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
    }
}
