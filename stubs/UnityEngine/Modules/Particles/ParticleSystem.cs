// Stand-in of the particle module (UnityEngine): ParticleSystem with its modules, ParticleSystemRenderer and the
// ParticleSystem* enums, written from the mod's callers in src/. Modules hold their values (as classes, so a module
// read into a local writes through to its system, as Unity's module structs do); Emit adds particles with their start
// values to a list that GetParticles/SetParticles read and write. Each frame of the host's loop the particles move by
// their velocity (bent by the main module's gravity modifier times Physics.gravity), their lifetime runs down and
// spent ones go; nothing else simulates (no collisions, forces or other modules).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemGravitySource { Physics3D = 0, Physics2D = 1 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemRingBufferMode { Disabled = 0, PauseUntilReplaced = 1, LoopUntilReplaced = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeMultiModeValue { Random = 0, Loop = 1, PingPong = 2, BurstSpread = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    [Flags]
    public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritColor = 1, InheritSize = 2, InheritRotation = 4, InheritLifetime = 8, InheritDuration = 16, InheritEverything = 31 }
    public enum ParticleSystemSubEmitterType { Birth = 0, Collision = 1, Death = 2, Trigger = 3, Manual = 4 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum ParticleSystemShapeTextureChannel { Red = 0, Green = 1, Blue = 2, Alpha = 3 }
    public enum ParticleSystemOverlapAction { Ignore = 0, Kill = 1, Callback = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private readonly List<Particle> _particles = new List<Particle>();
        private bool _playing;
        private bool _paused;
        private bool _emitting;

        public MainModule main => Modules.main;
        public EmissionModule emission => Modules.emission;
        public ShapeModule shape => Modules.shape;
        public VelocityOverLifetimeModule velocityOverLifetime => Modules.velocityOverLifetime;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Modules.limitVelocityOverLifetime;
        public InheritVelocityModule inheritVelocity => Modules.inheritVelocity;
        public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed => Modules.lifetimeByEmitterSpeed;
        public ForceOverLifetimeModule forceOverLifetime => Modules.forceOverLifetime;
        public ColorOverLifetimeModule colorOverLifetime => Modules.colorOverLifetime;
        public ColorBySpeedModule colorBySpeed => Modules.colorBySpeed;
        public SizeOverLifetimeModule sizeOverLifetime => Modules.sizeOverLifetime;
        public SizeBySpeedModule sizeBySpeed => Modules.sizeBySpeed;
        public RotationOverLifetimeModule rotationOverLifetime => Modules.rotationOverLifetime;
        public RotationBySpeedModule rotationBySpeed => Modules.rotationBySpeed;
        public ExternalForcesModule externalForces => Modules.externalForces;
        public NoiseModule noise => Modules.noise;
        public CollisionModule collision => Modules.collision;
        public TriggerModule trigger => Modules.trigger;
        public SubEmittersModule subEmitters => Modules.subEmitters;
        public TextureSheetAnimationModule textureSheetAnimation => Modules.textureSheetAnimation;
        public LightsModule lights => Modules.lights;
        public TrailModule trails => Modules.trails;
        public CustomDataModule customData => Modules.customData;

        // Object.Instantiate copies a component field by field and keeps engine objects as they are, so a copied
        // system would share its modules with the original; the first access gives the copy modules of its own.
        private ModuleSet _modules;

        private ModuleSet Modules
        {
            get
            {
                if (_modules == null)
                {
                    _modules = new ModuleSet { owner = this };
                }
                else if (!ReferenceEquals(_modules.owner, this))
                {
                    _modules = _modules.CopyFor(this);
                }
                return _modules;
            }
        }

        private sealed class ModuleSet
        {
            public ParticleSystem owner;
            public MainModule main = new MainModule();
            public EmissionModule emission = new EmissionModule();
            public ShapeModule shape = new ShapeModule();
            public VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
            public LimitVelocityOverLifetimeModule limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
            public InheritVelocityModule inheritVelocity = new InheritVelocityModule();
            public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed = new LifetimeByEmitterSpeedModule();
            public ForceOverLifetimeModule forceOverLifetime = new ForceOverLifetimeModule();
            public ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
            public ColorBySpeedModule colorBySpeed = new ColorBySpeedModule();
            public SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
            public SizeBySpeedModule sizeBySpeed = new SizeBySpeedModule();
            public RotationOverLifetimeModule rotationOverLifetime = new RotationOverLifetimeModule();
            public RotationBySpeedModule rotationBySpeed = new RotationBySpeedModule();
            public ExternalForcesModule externalForces = new ExternalForcesModule();
            public NoiseModule noise = new NoiseModule();
            public CollisionModule collision = new CollisionModule();
            public TriggerModule trigger = new TriggerModule();
            public SubEmittersModule subEmitters = new SubEmittersModule();
            public TextureSheetAnimationModule textureSheetAnimation = new TextureSheetAnimationModule();
            public LightsModule lights = new LightsModule();
            public TrailModule trails = new TrailModule();
            public CustomDataModule customData = new CustomDataModule();

            public ModuleSet CopyFor(ParticleSystem system)
            {
                var copy = new ModuleSet { owner = system };
                var clone = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                foreach (var f in typeof(ModuleSet).GetFields())
                {
                    if (f.FieldType != typeof(ParticleSystem))
                    {
                        f.SetValue(copy, clone.Invoke(f.GetValue(this), null));
                    }
                }
                copy.emission.Detach();
                copy.collision.Detach();
                copy.subEmitters.Detach();
                return copy;
            }
        }

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        /// <summary>
        /// This changes only when set directly or through Simulate; Step leaves it alone, while
        /// Unity's time moves with playback.
        /// </summary>
        public float time { get; set; }
        public bool isPlaying => _playing;
        public bool isPaused => _paused;
        public int particleCount => _particles.Count;

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren)
            {
                yield return this;
                yield break;
            }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                yield return ps;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._playing = true;
                ps._paused = false;
                // Only the flags change. No particles come from rateOverTime, bursts, startDelay
                // or prewarm, so only Emit and SetParticles add any, while Unity's Play starts
                // emitting as the emission module sets out.
                ps._emitting = true;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps._playing)
                {
                    ps._playing = false;
                    ps._paused = true;
                }
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps._particles.Clear();
                }
                // With no particles alive the system is stopped; otherwise it plays on until they die.
                ps._playing = ps._particles.Count > 0;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._particles.Clear();
            }
        }

        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                // Only time changes here, and fixedTimeStep is ignored. Unity's Simulate runs the
                // system forward by t seconds (from the start when restart is set), emitting and
                // moving particles, and leaves it paused.
                ps.time = restart ? t : ps.time + t;
            }
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps._playing || ps._particles.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++)
            {
                _particles.Add(NewParticle());
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++)
            {
                var p = NewParticle();
                // applyShapeToPosition is never read, so a set position is used as given. In
                // Unity, when that flag is set, the position is offset by a point from the shape
                // module.
                if (emitParams.positionSet)
                {
                    p.position = emitParams.position;
                }
                if (emitParams.velocitySet)
                {
                    p.velocity = emitParams.velocity;
                }
                if (emitParams.startLifetimeSet)
                {
                    p.startLifetime = emitParams.startLifetime;
                    p.remainingLifetime = emitParams.startLifetime;
                }
                if (emitParams.startSizeSet)
                {
                    p.startSize = emitParams.startSize;
                }
                if (emitParams.startSize3DSet)
                {
                    p.startSize3D = emitParams.startSize3D;
                }
                if (emitParams.startColorSet)
                {
                    p.startColor = emitParams.startColor;
                }
                if (emitParams.rotationSet)
                {
                    p.rotation = emitParams.rotation;
                }
                if (emitParams.rotation3DSet)
                {
                    p.rotation3D = emitParams.rotation3D;
                }
                if (emitParams.angularVelocity3DSet)
                {
                    p.angularVelocity3D = emitParams.angularVelocity3D;
                }
                if (emitParams.randomSeedSet)
                {
                    p.randomSeed = emitParams.randomSeed;
                }
                _particles.Add(p);
            }
        }

        private Particle NewParticle()
        {
            var m = main;
            float life = m.startLifetime.Evaluate(0f, Random.value);
            return new Particle
            {
                position = Vector3.zero,
                velocity = Vector3.zero,
                startLifetime = life,
                remainingLifetime = life,
                startSize = m.startSize.Evaluate(0f, Random.value),
                startColor = m.startColor.Evaluate(0f, Random.value),
                rotation = m.startRotation.Evaluate(0f, Random.value) * Mathf.Rad2Deg,
                randomSeed = (uint)Random.Range(int.MinValue, int.MaxValue)
            };
        }

        // The frame's particle update, at the loop's ParticleSystemBeginUpdateAll: every live, unpaused system.
        internal static void UpdateAll()
        {
            foreach (GameObject go in StandIn.Registry.AllGameObjects())
            {
                if (go.destroyed || !go.activeInHierarchy || go.IsAsset)
                {
                    continue;
                }
                foreach (Component c in go.components)
                {
                    if (c is ParticleSystem ps && !ps._paused && ps._particles.Count > 0)
                    {
                        ps.Step();
                    }
                }
            }
        }

        private void Step()
        {
            var m = main;
            float dt = (m.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * m.simulationSpeed;
            // The gravity modifier is read once per frame at time 0 with lerp factor 1, so a
            // two-constant range always uses its max, where Unity picks a value in the range per
            // particle. With min 0, max 2 and Physics.gravity (0, -9.81, 0), every particle here
            // gains (0, -19.62, 0) of velocity per second.
            Vector3 pull = Physics.gravity * m.gravityModifier.Evaluate(0f);
            int kept = 0;
            for (int i = 0; i < _particles.Count; i++)
            {
                Particle p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    continue;
                }
                p.velocity += pull * dt;
                // Only velocity and position change; rotation stays as emitted, while Unity also
                // turns each particle by its angular velocity.
                p.position += p.velocity * dt;
                _particles[kept++] = p;
            }
            _particles.RemoveRange(kept, _particles.Count - kept);
            // A stopped system whose last particle died is no longer playing.
            _playing = _playing && (_emitting || kept > 0);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), _particles.Count - offset));
            for (int i = 0; i < n; i++)
            {
                particles[i] = _particles[offset + i];
            }
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);

        public void SetParticles(Particle[] particles, int size, int offset)
        {
            size = Math.Min(size, particles.Length);
            if (offset == 0)
            {
                _particles.Clear();
            }
            for (int i = 0; i < size; i++)
            {
                int at = offset + i;
                if (at < _particles.Count)
                {
                    _particles[at] = particles[i];
                }
                else
                {
                    _particles.Add(particles[i]);
                }
            }
            if (offset > 0 && offset + size < _particles.Count)
            {
                // Unity keeps only the particles up to the last one written when writing at an offset.
                _particles.RemoveRange(offset + size, _particles.Count - offset - size);
            }
            _particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curveMin = null;
                curveMax = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curveMin = null;
                curveMax = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = null;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public float constant
            {
                get => constantMax;
                set => constantMax = value;
            }

            public AnimationCurve curve
            {
                get => curveMax;
                set => curveMax = value;
            }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return constantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f;
                        float b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = default;
                colorMax = color;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = default;
                colorMax = default;
                gradientMin = null;
                gradientMax = gradient;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                colorMin = default;
                colorMax = default;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return colorMax;
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        return gradientMax != null ? gradientMax.Evaluate(mode == ParticleSystemGradientMode.RandomColor ? lerpFactor : time) : Color.white;
                    default:
                        var a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white;
                        var b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f)
            {
            }

            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount), 1, 0.01f)
            {
            }

            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval)
            {
            }

            public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f)
            {
            }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                time = _time;
                count = _count;
                cycleCount = _cycleCount;
                repeatInterval = _repeatInterval;
                probability = 1f;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public Vector3 angularVelocity3D { get; set; }

            private float _size;
            private Vector3? _size3D;

            public float startSize
            {
                get => _size;
                set
                {
                    _size = value;
                    _size3D = null;
                }
            }

            public Vector3 startSize3D
            {
                get => _size3D ?? new Vector3(_size, _size, _size);
                set
                {
                    _size3D = value;
                    _size = value.x;
                }
            }
        }

        // Each value counts only when set, as in Unity: unset ones come from the system's modules.
        public struct EmitParams
        {
            internal bool positionSet, velocitySet, startLifetimeSet, startSizeSet, startSize3DSet, startColorSet, rotationSet, rotation3DSet, angularVelocity3DSet, randomSeedSet;
            private Vector3 _position, _velocity, _startSize3D, _rotation3D, _angularVelocity3D;
            private float _startLifetime, _startSize, _rotation;
            private Color32 _startColor;
            private uint _randomSeed;

            public Vector3 position { get => _position; set { _position = value; positionSet = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; velocitySet = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; startLifetimeSet = true; } }
            public float startSize { get => _startSize; set { _startSize = value; startSizeSet = true; } }
            public Vector3 startSize3D { get => _startSize3D; set { _startSize3D = value; startSize3DSet = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; startColorSet = true; } }
            public float rotation { get => _rotation; set { _rotation = value; rotationSet = true; } }
            public Vector3 rotation3D { get => _rotation3D; set { _rotation3D = value; rotation3DSet = true; } }
            public Vector3 angularVelocity3D { get => _angularVelocity3D; set { _angularVelocity3D = value; angularVelocity3DSet = true; } }
            public uint randomSeed { get => _randomSeed; set { _randomSeed = value; randomSeedSet = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public float flipRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemGravitySource gravitySource { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public bool useUnscaledTime { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
            public ParticleSystemRingBufferMode ringBufferMode { get; set; }
            public ParticleSystemCullingMode cullingMode { get; set; }
        }

        public sealed class EmissionModule
        {
            private Burst[] _bursts = new Burst[0];

            internal void Detach() => _bursts = (Burst[])_bursts.Clone();

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
            public int burstCount
            {
                get => _bursts.Length;
                set => Array.Resize(ref _bursts, Math.Max(0, value));
            }

            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);

            public void SetBursts(Burst[] bursts, int size)
            {
                _bursts = new Burst[size];
                Array.Copy(bursts, _bursts, Math.Min(size, bursts.Length));
            }

            public void SetBurst(int index, Burst burst) => _bursts[index] = burst;
            public Burst GetBurst(int index) => _bursts[index];
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float randomDirectionAmount { get; set; }
            public float sphericalDirectionAmount { get; set; }
            public float randomPositionAmount { get; set; }
            public bool alignToDirection { get; set; }
            public float radius { get; set; } = 1f;
            public ParticleSystemShapeMultiModeValue radiusMode { get; set; }
            public float radiusSpread { get; set; }
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float length { get; set; } = 5f;
            public float arc { get; set; } = 360f;
            public ParticleSystemShapeMultiModeValue arcMode { get; set; }
            public float arcSpread { get; set; }
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Mesh mesh { get; set; }
            public MeshRenderer meshRenderer { get; set; }
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalX { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve orbitalZ { get; set; }
            public MinMaxCurve orbitalOffsetX { get; set; }
            public MinMaxCurve orbitalOffsetY { get; set; }
            public MinMaxCurve orbitalOffsetZ { get; set; }
            public MinMaxCurve radial { get; set; }
            public MinMaxCurve speedModifier { get; set; } = 1f;
            public ParticleSystemSimulationSpace space { get; set; }
        }

        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; }
            public bool multiplyDragByParticleSize { get; set; } = true;
            public bool multiplyDragByParticleVelocity { get; set; } = true;
            public bool separateAxes { get; set; }
        }

        public sealed class InheritVelocityModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve curve { get; set; }
        }

        public sealed class LifetimeByEmitterSpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve curve { get; set; } = 1f;
        }

        public sealed class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class ColorBySpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public bool separateAxes { get; set; }
        }

        public sealed class SizeBySpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; } = Mathf.PI / 4f;
            public bool separateAxes { get; set; }
        }

        public sealed class RotationBySpeedModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; } = Mathf.PI / 4f;
            public Vector2 range { get; set; } = new Vector2(0f, 1f);
        }

        public sealed class ExternalForcesModule
        {
            public bool enabled { get; set; }
            public float multiplier { get; set; } = 1f;
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public float octaveMultiplier { get; set; } = 0.5f;
            public float octaveScale { get; set; } = 2f;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
            public MinMaxCurve scrollSpeed { get; set; }
            public bool remapEnabled { get; set; }
            public MinMaxCurve positionAmount { get; set; } = 1f;
            public MinMaxCurve rotationAmount { get; set; }
            public MinMaxCurve sizeAmount { get; set; }
        }

        public sealed class CollisionModule
        {
            private List<Transform> _planes = new List<Transform>();

            internal void Detach() => _planes = new List<Transform>(_planes);

            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public MinMaxCurve dampen { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; }
            public float minKillSpeed { get; set; }
            public LayerMask collidesWith { get; set; } = -1;
            public bool enableDynamicColliders { get; set; } = true;
            public ParticleSystemCollisionQuality quality { get; set; }
            public float radiusScale { get; set; } = 1f;
            public bool sendCollisionMessages { get; set; }

            public void SetPlane(int index, Transform transform)
            {
                while (_planes.Count <= index)
                {
                    _planes.Add(null);
                }
                _planes[index] = transform;
            }
        }

        public sealed class TriggerModule
        {
            public bool enabled { get; set; }
            public ParticleSystemOverlapAction inside { get; set; }
            public ParticleSystemOverlapAction outside { get; set; }
            public ParticleSystemOverlapAction enter { get; set; }
            public ParticleSystemOverlapAction exit { get; set; }
        }

        public sealed class SubEmittersModule
        {
            private List<(ParticleSystem system, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties props)> _subs = new List<(ParticleSystem, ParticleSystemSubEmitterType, ParticleSystemSubEmitterProperties)>();

            internal void Detach() => _subs = new List<(ParticleSystem, ParticleSystemSubEmitterType, ParticleSystemSubEmitterProperties)>(_subs);

            public bool enabled { get; set; }
            public int subEmittersCount => _subs.Count;

            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties) => _subs.Add((subEmitter, type, properties));
            public ParticleSystem GetSubEmitterSystem(int index) => _subs[index].system;
        }

        public sealed class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
        }

        public sealed class LightsModule
        {
            public bool enabled { get; set; }
            public Light light { get; set; }
            public float ratio { get; set; }
        }

        public sealed class TrailModule
        {
            public bool enabled { get; set; }
            public ParticleSystemTrailMode mode { get; set; }
            public float ratio { get; set; } = 1f;
            public MinMaxCurve lifetime { get; set; } = 1f;
            public float minVertexDistance { get; set; } = 0.2f;
            public ParticleSystemTrailTextureMode textureMode { get; set; }
            public Vector2 textureScale { get; set; } = Vector2.one;
            public bool worldSpace { get; set; }
            public bool dieWithParticles { get; set; } = true;
            public bool sizeAffectsWidth { get; set; } = true;
            public bool sizeAffectsLifetime { get; set; }
            public bool inheritParticleColor { get; set; } = true;
            public MinMaxGradient colorOverLifetime { get; set; } = Color.white;
            public MinMaxCurve widthOverTrail { get; set; } = 1f;
            public MinMaxGradient colorOverTrail { get; set; } = Color.white;
            public bool generateLightingData { get; set; }
            public int ribbonCount { get; set; } = 1;
            public float shadowBias { get; set; } = 0.5f;
            public bool splitSubEmitterRibbons { get; set; }
            public bool attachRibbonsToTransform { get; set; }
        }

        public sealed class CustomDataModule
        {
            public bool enabled { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private Mesh[] _meshes = new Mesh[0];

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float shadowBias { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public bool allowRoll { get; set; } = true;
        public bool freeformStretching { get; set; }
        public bool rotateWithStretchDirection { get; set; } = true;
        public bool applyActiveColorSpace { get; set; } = true;
        public bool enableGPUInstancing { get; set; } = true;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh
        {
            get => _meshes.Length > 0 ? _meshes[0] : null;
            set => _meshes = value == null ? new Mesh[0] : new[] { value };
        }

        public void SetMeshes(Mesh[] meshes) => SetMeshes(meshes, meshes.Length);

        public void SetMeshes(Mesh[] meshes, int size)
        {
            _meshes = new Mesh[Math.Min(size, meshes.Length)];
            Array.Copy(meshes, _meshes, _meshes.Length);
        }
    }
}
