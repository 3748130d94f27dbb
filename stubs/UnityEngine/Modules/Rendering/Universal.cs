// Stand-in of the Universal Render Pipeline (UnityEngine.Rendering.Universal), written from the mod's callers in src/.
// Post-processing components are parameter holders; the pipeline asset holds its settings in fields.
using UnityEngine.Rendering;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Declares the URP enums, post-processing volume components, camera data and pipeline settings
    /// that the mod reads and writes, plus a few ray-tracing types. The volume components only
    /// carry default parameter values. The pipeline asset keeps its settings in plain
    /// auto-properties. Camera data is looked up, or added on the first request. The ray-tracing
    /// types only check SystemInfo and record instances in a list.
    /// </summary>
    public enum CameraOverrideOption
    {
        Off = 0,
        On = 1,
        UsePipelineSettings = 2
    }

    public enum DepthOfFieldMode
    {
        Off = 0,
        Gaussian = 1,
        Bokeh = 2
    }

    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1,
        ACES = 2
    }

    public enum LightRenderingMode
    {
        Disabled = 0,
        PerVertex = 2,
        PerPixel = 1
    }

    public enum ShadowResolution
    {
        _256 = 256,
        _512 = 512,
        _1024 = 1024,
        _2048 = 2048,
        _4096 = 4096,
        _8192 = 8192
    }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f, 0f);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1f, 0.5f, 1.5f);
        public BoolParameter highQualitySampling = new BoolParameter(false);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public VolumeStack volumeStack { get; set; }
    }

    public class ScriptableRendererData : ScriptableObject
    {
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;
        public LightRenderingMode mainLightRenderingMode { get; set; } = LightRenderingMode.PerPixel;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public int additionalLightsShadowmapResolution { get; set; } = 2048;
        public int additionalLightsShadowResolutionTierLow { get; set; } = 256;
        public int additionalLightsShadowResolutionTierMedium { get; set; } = 512;
        public int additionalLightsShadowResolutionTierHigh { get; set; } = 1024;
        public bool supportsAdditionalLightShadows { get; set; } = true;
        public bool supportsHDR { get; set; } = true;
        public bool supportsMixedLighting { get; set; } = true;
        public float renderScale { get; set; } = 1f;
        public GPUResidentDrawerMode gpuResidentDrawerMode { get; set; } = GPUResidentDrawerMode.Disabled;
        public float smallMeshScreenPercentage { get; set; }

        internal ScriptableRendererData scriptableRendererData { get; set; }
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

namespace UnityEngine.Rendering.UnifiedRayTracing
{
    public enum RayTracingBackend
    {
        Hardware = 0,
        Compute = 1
    }

    public struct MeshInstanceDesc
    {
        public MeshInstanceDesc(Mesh mesh, int subMeshIndex = 0)
        {
            this.mesh = mesh;
            this.subMeshIndex = subMeshIndex;
            localToWorldMatrix = Matrix4x4.identity;
            mask = 0xFFFFFFFF;
            instanceID = 0xFFFFFFFF;
            enableTriangleCulling = true;
            frontTriangleCounterClockwise = false;
            opaqueGeometry = true;
        }

        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 localToWorldMatrix;
        public uint mask;
        public uint instanceID;
        public bool enableTriangleCulling;
        public bool frontTriangleCounterClockwise;
        public bool opaqueGeometry;
    }

    public class RayTracingResources
    {
        public ComputeShader geometryPoolKernels;
        public ComputeShader copyBuffer;
        public ComputeShader copyPositions;
        public ComputeShader bitHistogram;
        public ComputeShader blockReducePart;
        public ComputeShader blockScan;
        public ComputeShader buildHlbvh;
        public ComputeShader restructureBvh;
        public ComputeShader scatter;

        // No render pipeline resources exist here, so nothing is found.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool LoadFromRenderPipelineResources()
        {
            // Nothing assigns the nine shaders here, so this is true only when a caller has set
            // every field beforehand; URP instead fills them from the registered render pipeline
            // resources.
            return geometryPoolKernels != null && copyBuffer != null && copyPositions != null
                && bitHistogram != null && blockReducePart != null && blockScan != null
                && buildHlbvh != null && restructureBvh != null && scatter != null;
        }
    }

    public sealed class RayTracingContext
    {
        // SystemInfo reports no ray tracing and no compute shaders.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBackendSupported(RayTracingBackend backend)
        {
            return backend == RayTracingBackend.Hardware ? SystemInfo.supportsRayTracing : SystemInfo.supportsComputeShaders;
        }
    }

    // Reached by the mod only by name (AccessTools.TypeByName) to patch AddInstance.
    internal sealed class ComputeRayTracingAccelStruct
    {
        private readonly System.Collections.Generic.List<MeshInstanceDesc> _instances = new System.Collections.Generic.List<MeshInstanceDesc>();

        /// <summary>
        /// Only appends the descriptor and returns its list position (0 for the first call, 1 for
        /// the next); no geometry is uploaded and no acceleration structure is built, unlike URP.
        /// </summary>
        public int AddInstance(MeshInstanceDesc meshInstance)
        {
            _instances.Add(meshInstance);
            return _instances.Count - 1;
        }
    }

    internal sealed class HardwareRayTracingAccelStruct
    {
        private readonly System.Collections.Generic.List<MeshInstanceDesc> _instances = new System.Collections.Generic.List<MeshInstanceDesc>();

        /// <summary>
        /// Same as the compute version: stores the descriptor and returns its list index, building
        /// nothing.
        /// </summary>
        public int AddInstance(MeshInstanceDesc meshInstance)
        {
            _instances.Add(meshInstance);
            return _instances.Count - 1;
        }
    }
}
