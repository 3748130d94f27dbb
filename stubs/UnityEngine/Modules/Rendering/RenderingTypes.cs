// Stand-in of UnityEngine.Rendering (UnityEngine), written from the mod's callers in src/.
// Types describe data; nothing is drawn, command buffers only record their name and count commands.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum GraphicsDeviceType
    {
        OpenGLES2 = 8,
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8
    }

    public enum PassType
    {
        Normal = 0,
        Vertex = 1,
        ForwardBase = 4,
        ForwardAdd = 5,
        ShadowCaster = 8,
        Meta = 11,
        ScriptableRenderPipeline = 13,
        ScriptableRenderPipelineDefaultUnlit = 14
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
        TexCoord1 = 5,
        TexCoord2 = 6,
        TexCoord3 = 7,
        TexCoord4 = 8,
        TexCoord5 = 9,
        TexCoord6 = 10,
        TexCoord7 = 11,
        BlendWeight = 12,
        BlendIndices = 13
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        UInt8 = 6,
        SInt8 = 7,
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
            offset = 0;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        internal int offset;

        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            bounds = default;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
        }

        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }

    public class RenderPipelineAsset : ScriptableObject
    {
    }

    public enum GPUResidentDrawerMode
    {
        Disabled = 0,
        InstancedDrawing = 1,
    }

    // The GPU Resident Drawer needs GPU features the stand-in does not have: it is never on.
    internal static class GPUResidentDrawer
    {
        internal static bool IsEnabled()
        {
            return false;
        }
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public struct ScriptableRenderContext
    {
        /// <summary>
        /// ExecuteCommandBuffer drops the buffer here. In Unity it schedules the buffer's commands
        /// to run on the context.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer)
        {
        }
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Neither event is ever raised in this stub, so subscribed handlers never run. In Unity
        /// the render pipeline raises them before and after it renders each camera.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    // Commands are accepted and dropped: nothing executes them.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }

        public void Clear()
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
        }

        public void SetRenderTarget(RenderTexture rt)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        public void Release()
        {
        }

        public void Dispose()
        {
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        internal int layers;

        /// <summary>
        /// done is always true and Update does nothing in this stub. In Unity done stays false
        /// until the GPU has finished, and Update polls for that.
        /// </summary>
        public bool done => true;
        public bool hasError { get; internal set; }
        public int layerCount => layers;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int depth { get; internal set; }

        /// <summary>
        /// The layer argument is ignored: every call reads the one byte array. Unity returns the
        /// data of the requested layer.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError || data == null)
            {
                throw new InvalidOperationException("Cannot access the data as it is not available");
            }
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            var arr = new T[data.Length / size];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data.AsSpan(0, arr.Length * size)).CopyTo(arr);
            return new NativeArray<T>(arr, Allocator.None);
        }

        public void Update()
        {
        }
    }

    // The stand-in has no GPU (SystemInfo.supportsAsyncGPUReadback is false), so every request
    // answers at once with an error, as Unity does when readback is unsupported.
    public static class AsyncGPUReadback
    {
        private static AsyncGPUReadbackRequest Failed(Action<AsyncGPUReadbackRequest> callback)
        {
            var r = new AsyncGPUReadbackRequest { hasError = true, layers = 1 };
            callback?.Invoke(r);
            return r;
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => Failed(callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => Failed(callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) => Failed(callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) => Failed(callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback = null) => Failed(callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) => Failed(callback);
    }

    // Post-processing volumes (the core package of the render pipelines).
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        /// <summary>
        /// This list stays empty in the stub, and nothing adds the component's parameter fields to
        /// it. Unity fills it with those fields when the component is enabled.
        /// </summary>
        public List<VolumeParameter> parameters { get; } = new List<VolumeParameter>();

        public virtual void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields())
            {
                if (f.GetValue(this) is VolumeParameter p)
                {
                    p.overrideState = state;
                }
            }
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }

        public VolumeParameter()
        {
        }

        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public static implicit operator T(VolumeParameter<T> prop) => prop.value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : FloatParameter
    {
        /// <summary>
        /// min is only stored: value is never raised to it here. Unity's MinFloatParameter clamps
        /// every value set to at least min.
        /// </summary>
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        /// <summary>
        /// min and max are only stored, and value is never clamped to them here. Unity's
        /// ClampedFloatParameter clamps every value set into that range.
        /// </summary>
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
        {
        }

        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>())
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            var c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
            {
                if (c is T t)
                {
                    component = t;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public void Remove<T>() where T : VolumeComponent
        {
            components.RemoveAll(c => c is T);
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        private VolumeProfile _profile;

        public VolumeProfile profile
        {
            get
            {
                // The copy shares the component instances of sharedProfile, so edits made through
                // profile also change the shared profile. With no sharedProfile the getter gives
                // null. Unity instead creates a new profile (even when sharedProfile is null) that
                // holds an instantiated copy of each component.
                if (_profile == null && sharedProfile != null)
                {
                    _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    _profile.components.AddRange(sharedProfile.components);
                }
                return _profile ?? sharedProfile;
            }
            set => _profile = value;
        }
    }

    public sealed class VolumeStack : IDisposable
    {
        private readonly Dictionary<Type, VolumeComponent> _components = new Dictionary<Type, VolumeComponent>();

        /// <summary>
        /// Each type gets a fresh default instance on its first request, and no volume is ever
        /// blended into it. In Unity, VolumeManager.Update writes the blended values of the active
        /// volumes into the stack.
        /// </summary>
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!_components.TryGetValue(typeof(T), out var c))
            {
                c = ScriptableObject.CreateInstance<T>();
                _components[typeof(T)] = c;
            }
            return (T)c;
        }

        public void Dispose()
        {
            _components.Clear();
        }
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();

        public VolumeStack stack { get; set; } = new VolumeStack();
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
        R16G16B16A16_SFloat = 48,
        R32G32B32A32_SFloat = 52,
        R32_SFloat = 49
    }

    [Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1,
        DontInitializePixels = 4,
        Crunch = 64,
        DontUploadUponCreate = 1024,
        IgnoreMipmapLimit = 2048
    }
}
