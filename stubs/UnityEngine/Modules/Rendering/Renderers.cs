// Stand-in of the renderer components, Camera, Light, LOD groups, lighting settings and Graphics/GL (UnityEngine),
// written from the mod's callers in src/. Nothing is drawn: state lives in fields, draw calls are counted.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer components keep their materials, property blocks and bounds in fields. Each
    /// renderer kind supplies a mesh-space box through MeshBounds, and Renderer moves that box into
    /// world space with its transform. Camera builds its view and projection matrices from its
    /// transform and settings, and uses them for point and ray conversions. GeometryUtility
    /// extracts frustum planes from those matrices. Graphics and GL calls do nothing, except Blit,
    /// which copies textures.
    /// </summary>
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Rectangle = 3,
        Disc = 4
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public enum LightmapBakeType
    {
        Realtime = 4,
        Baked = 2,
        Mixed = 1
    }

    public enum MixedLightingMode
    {
        IndirectOnly = 0,
        Shadowmask = 2,
        Subtractive = 1
    }

    public enum LightmapsMode
    {
        NonDirectional = 0,
        CombinedDirectional = 1
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public enum SpriteMaskInteraction
    {
        None = 0,
        VisibleInsideMask = 1,
        VisibleOutsideMask = 2
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public enum LODFadeMode
    {
        None = 0,
        CrossFade = 1,
        SpeedTree = 2
    }

    public struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
        public MixedLightingMode mixedLightingMode;
        public bool isBaked;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        private readonly Dictionary<int, MaterialPropertyBlock> _subBlocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? _localBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public bool isPartOfStaticBatch { get; internal set; }

        // Nothing is drawn, so no camera sees a renderer.
        public bool isVisible => false;

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                }
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Like Unity: the first access gives each slot its own copy of the shared material.
        private bool[] _instanced = new bool[0];

        public Material material
        {
            get
            {
                if (_materials.Length == 0)
                {
                    return null;
                }
                return Instance(0);
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Instance(int i)
        {
            if (_instanced.Length != _materials.Length)
            {
                Array.Resize(ref _instanced, _materials.Length);
            }
            if (!_instanced[i] && _materials[i] != null)
            {
                var copy = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                _materials[i] = copy;
                _instanced[i] = true;
            }
            return _materials[i];
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        public bool HasPropertyBlock() => (_block != null && !_block.isEmpty) || _subBlocks.Count > 0;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            _block = new MaterialPropertyBlock();
            _block.store.CopyFrom(properties.store);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                _subBlocks.Remove(materialIndex);
                return;
            }
            var b = new MaterialPropertyBlock();
            b.store.CopyFrom(properties.store);
            _subBlocks[materialIndex] = b;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null)
            {
                dest.store.CopyFrom(_block.store);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (_subBlocks.TryGetValue(materialIndex, out var b))
            {
                dest.store.CopyFrom(b.store);
            }
        }

        // The mesh-space box a renderer covers; each kind of renderer says where it comes from.
        internal virtual Bounds? MeshBounds() => null;

        public Bounds localBounds
        {
            get => _localBounds ?? MeshBounds() ?? default;
            set => _localBounds = value;
        }

        // Setting bounds fixes the world box, as in Unity; otherwise it follows the local box and the transform.
        private Bounds? _worldBounds;

        public Bounds bounds
        {
            get
            {
                if (_worldBounds.HasValue)
                {
                    return _worldBounds.Value;
                }
                var lb = _localBounds ?? MeshBounds();
                if (lb == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return TransformBounds(lb.Value, transform.localToWorldMatrix);
            }
            set => _worldBounds = value;
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _own = false;
            }
        }

        // Like Unity: reading mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !_own)
                {
                    var copy = Object.Instantiate(_mesh);
                    copy.name = _mesh.name + " Instance";
                    _mesh = copy;
                    _own = true;
                }
                return _mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        internal override Bounds? MeshBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;

        /// <summary>
        /// Unity writes the skinned, blend-shaped pose into the mesh. This stub instead copies the
        /// shared mesh's vertices, normals and triangles as they stand, ignoring bones, rootBone
        /// and the blend shape weights set above. With no sharedMesh the target mesh is left
        /// untouched.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh != null)
            {
                mesh.Clear();
                mesh.vertices = sharedMesh.vertices;
                mesh.normals = sharedMesh.normals;
                mesh.subMeshCount = sharedMesh.subMeshCount;
                for (int i = 0; i < sharedMesh.subMeshCount; i++)
                {
                    mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
                }
            }
        }

        internal override Bounds? MeshBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        internal override Bounds? MeshBounds() => sprite != null ? sprite.bounds : (Bounds?)null;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                Array.Resize(ref _positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(positions, _positions, n);
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, _positions.Length);
            Array.Copy(_positions, positions, n);
            return n;
        }

        internal override Bounds? MeshBounds()
        {
            if (_positions.Length == 0)
            {
                return null;
            }
            Vector3 min = _positions[0], max = _positions[0];
            foreach (var p in _positions)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// In Unity a trail records positions as its transform moves. This stub never records any,
        /// so positionCount is always 0 and Clear has nothing to remove.
        /// </summary>
        public int positionCount => 0;

        public void Clear()
        {
        }
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }

        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();

        // Fits the group around its renderers, in the group's local space.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = default;
            foreach (var lod in _lods)
            {
                if (lod.renderers == null)
                {
                    continue;
                }
                foreach (var r in lod.renderers)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        b = r.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
            }
            if (!any)
            {
                return;
            }
            localReferencePoint = transform.InverseTransformPoint(b.center);
            var s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            float largest = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z));
            size = scale > 0f ? largest / scale : largest;
        }
    }

    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
        public static LightmapsMode lightmapsMode { get; set; } = LightmapsMode.CombinedDirectional;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            camera = null;
            layer = 0;
            renderingLayerMask = 1;
            rendererPriority = 0;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            matProps = null;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
            lightProbeUsage = LightProbeUsage.Off;
            reflectionProbeUsage = ReflectionProbeUsage.Off;
            motionVectorMode = MotionVectorGenerationMode.Camera;
        }

        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public int rendererPriority { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null)
            {
                dest.CopyFrom(source);
            }
        }

        /// <summary>
        /// Unity runs the material's shader pass over the source. These overloads ignore the
        /// material, pass, scale and offset, and copy the source straight into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest);
        /// <summary>
        /// Unity draws to the screen when RenderTexture.active is null. Here nothing happens in
        /// that case, and the material is ignored either way.
        /// </summary>
        public static void Blit(Texture source, Material mat) => Blit(source, RenderTexture.active);

        /// <summary>
        /// Unity queues the mesh for drawing in the current frame. Every DrawMesh, RenderMesh and
        /// RenderMeshPrimitives overload here has an empty body and keeps nothing.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows = true)
        {
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer)
        {
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        {
        }

        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1)
        {
        }

        /// <summary>
        /// Unity runs the buffer's commands at once, while this stub ignores the buffer.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
        }
    }

    public static class GL
    {
        // No device: the projection is returned as given (an OpenGL-like convention).
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;

        /// <summary>
        /// Unity clears the active render target, while this stub does nothing; Flush likewise does
        /// nothing.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public static void Flush()
        {
        }
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> Live = new List<Camera>();
        private Matrix4x4? _projection;
        private float? _aspect;

        public Camera()
        {
            Live.Add(this);
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => targetTexture != null ? targetTexture.width : Math.Max(1, (int)(Screen.width * rect.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Math.Max(1, (int)(Screen.height * rect.height));

        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => _aspect = value;
        }

        // The camera's main instance: the first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in Live)
                {
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Unity gives the camera being rendered during render callbacks and null otherwise.
        /// Nothing renders here, so this is always null.
        /// </summary>
        public static Camera current => null;

        public static Camera[] allCameras
        {
            get
            {
                var r = new List<Camera>();
                foreach (var c in Live)
                {
                    if (c != null && c.isActiveAndEnabled)
                    {
                        r.Add(c);
                    }
                }
                return r.ToArray();
            }
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Unity's view matrix looks down -Z: flip Z of the camera's world-to-local matrix.
                var flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flip * transform.worldToLocalMatrix;
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue)
                {
                    return _projection.Value;
                }
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => _projection = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var inv = projectionMatrix.inverse;
            var ndc = new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, 0f, 1f);
            var p = inv * ndc;
            var dir = new Vector3(p.x / p.w, p.y / p.w, p.z / p.w);
            // scale the ray so its view-space depth equals position.z
            float z = -dir.z;
            var view = Math.Abs(z) < 1e-12f ? dir : dir * (position.z / z);
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var far = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
            return new Ray(origin, (far - origin).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        // Gribb-Hartmann extraction: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            planes[0] = Make(r3 + r0);
            planes[1] = Make(r3 - r0);
            planes[2] = Make(r3 + r1);
            planes[3] = Make(r3 - r1);
            planes[4] = Make(r3 + r2);
            planes[5] = Make(r3 - r2);
        }

        private static Plane Make(Vector4 v)
        {
            var n = new Vector3(v.x, v.y, v.z);
            float len = n.magnitude;
            if (len < 1e-12f)
            {
                return new Plane(Vector3.up, 0f);
            }
            var p = new Plane();
            p.normal = n / len;
            p.distance = v.w / len;
            return p;
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var n = p.normal;
                var c = bounds.center;
                var e = bounds.extents;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                float s = Vector3.Dot(n, c) + p.distance;
                if (s + r < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
