// Stand-in of Material, MaterialPropertyBlock, Shader, ShaderVariantCollection and the GPU buffers (UnityEngine),
// written from the mod's callers in src/. Values are kept in dictionaries keyed by Shader.PropertyToID ids.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    // Property storage shared by Material, MaterialPropertyBlock and Shader's globals.
    internal sealed class PropertyStore
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Matrix4x4> Matrices = new Dictionary<int, Matrix4x4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector2> TexScales = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, Vector2> TexOffsets = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();
        public readonly Dictionary<int, float[]> FloatArrays = new Dictionary<int, float[]>();
        public readonly Dictionary<int, object> Buffers = new Dictionary<int, object>();

        public bool Has(int id) => Floats.ContainsKey(id) || Ints.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id)
            || Matrices.ContainsKey(id) || Textures.ContainsKey(id) || VectorArrays.ContainsKey(id) || FloatArrays.ContainsKey(id) || Buffers.ContainsKey(id);

        public bool IsEmpty => !(Floats.Count > 0 || Ints.Count > 0 || Colors.Count > 0 || Vectors.Count > 0 || Matrices.Count > 0
            || Textures.Count > 0 || VectorArrays.Count > 0 || FloatArrays.Count > 0 || Buffers.Count > 0);

        public void Clear()
        {
            Floats.Clear();
            Ints.Clear();
            Colors.Clear();
            Vectors.Clear();
            Matrices.Clear();
            Textures.Clear();
            TexScales.Clear();
            TexOffsets.Clear();
            VectorArrays.Clear();
            FloatArrays.Clear();
            Buffers.Clear();
        }

        public void SetFloat(int id, float v)
        {
            Floats[id] = v;
            Ints.Remove(id);
        }

        public float GetFloat(int id)
        {
            if (Floats.TryGetValue(id, out var f))
            {
                return f;
            }
            if (Ints.TryGetValue(id, out var i))
            {
                return i;
            }
            return 0f;
        }

        public void SetColor(int id, Color c)
        {
            Colors[id] = c;
            Vectors.Remove(id);
        }

        public Color GetColor(int id)
        {
            if (Colors.TryGetValue(id, out var c))
            {
                return c;
            }
            if (Vectors.TryGetValue(id, out var v))
            {
                return new Color(v.x, v.y, v.z, v.w);
            }
            return default;
        }

        public void SetVector(int id, Vector4 v)
        {
            Vectors[id] = v;
            Colors.Remove(id);
        }

        public Vector4 GetVector(int id)
        {
            if (Vectors.TryGetValue(id, out var v))
            {
                return v;
            }
            if (Colors.TryGetValue(id, out var c))
            {
                return new Vector4(c.r, c.g, c.b, c.a);
            }
            return default;
        }

        public void CopyFrom(PropertyStore o)
        {
            Clear();
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Ints) Ints[kv.Key] = kv.Value;
            foreach (var kv in o.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Matrices) Matrices[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in o.TexScales) TexScales[kv.Key] = kv.Value;
            foreach (var kv in o.TexOffsets) TexOffsets[kv.Key] = kv.Value;
            foreach (var kv in o.VectorArrays) VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
            foreach (var kv in o.FloatArrays) FloatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (var kv in o.Buffers) Buffers[kv.Key] = kv.Value;
        }
    }

    public struct LocalKeyword
    {
        public string name { get; internal set; }
    }

    public struct LocalKeywordSpace
    {
        internal Shader shader;

        public string[] keywordNames => shader == null ? new string[0] : shader.keywords.ToArray();
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        internal static readonly PropertyStore Globals = new PropertyStore();

        // What a shader declares: property names and types, passes and keywords. Empty unless a
        // stand-in user fills them in; nothing here invents a shader's contents.
        internal readonly List<KeyValuePair<string, ShaderPropertyType>> properties = new List<KeyValuePair<string, ShaderPropertyType>>();
        internal readonly List<string> passes = new List<string>();
        internal readonly List<string> keywords = new List<string>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Always true in this stub, whatever the shader, unlike Unity, where this reports whether
        /// the shader can run on the current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; internal set; } = (int)RenderQueue.Geometry;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace { shader = this };
        public int passCount => passes.Count;

        /// <summary>
        /// Any non-empty name yields a shader in this stub: an unknown name gets a new, empty
        /// Shader, cached in Found so later calls return the same object. Unity returns null when
        /// no shader of that name exists, so callers' null-checks after Find never take their null
        /// branch here.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!Found.TryGetValue(name, out var s) || s == null)
            {
                s = new Shader(name);
                Found[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Names.Count + 1;
                    Ids[name] = id;
                    Names.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Ids)
            {
                return id >= 1 && id <= Names.Count ? Names[id - 1] : null;
            }
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].Key;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(properties[propertyIndex].Key);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].Value;

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                if (properties[i].Key == propertyName)
                {
                    return i;
                }
            }
            return -1;
        }

        internal bool Declares(int id)
        {
            string n = NameOf(id);
            return n != null && FindPropertyIndex(n) >= 0;
        }

        // globals
        public static void SetGlobalFloat(string name, float value) => Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => Globals.SetFloat(nameID, value);
        public static void SetGlobalInt(string name, int value) => Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => Globals.SetFloat(nameID, value);
        public static void SetGlobalColor(string name, Color value) => Globals.SetColor(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => Globals.SetColor(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.SetVector(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => Globals.Matrices[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals.Matrices[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals.Textures[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Textures[nameID] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => Globals.VectorArrays[PropertyToID(name)] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.VectorArrays[nameID] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => Globals.VectorArrays[nameID] = values.ToArray();
        public static void SetGlobalFloatArray(string name, float[] values) => Globals.FloatArrays[PropertyToID(name)] = (float[])values.Clone();
        public static void SetGlobalFloatArray(int nameID, float[] values) => Globals.FloatArrays[nameID] = (float[])values.Clone();
        public static void SetGlobalFloatArray(int nameID, List<float> values) => Globals.FloatArrays[nameID] = values.ToArray();

        public static float GetGlobalFloat(string name) => Globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => Globals.GetFloat(nameID);
        public static Color GetGlobalColor(string name) => Globals.GetColor(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => Globals.GetColor(nameID);
        public static Vector4 GetGlobalVector(string name) => Globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Globals.GetVector(nameID);
        public static Texture GetGlobalTexture(string name) => Globals.Textures.TryGetValue(PropertyToID(name), out var t) ? t : null;
        public static Texture GetGlobalTexture(int nameID) => Globals.Textures.TryGetValue(nameID, out var t) ? t : null;

        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>();
        public static void EnableKeyword(string keyword) => GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => GlobalKeywords.Contains(keyword);
    }

    public class Material : Object
    {
        internal readonly PropertyStore store = new PropertyStore();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source._tags)
            {
                _tags[kv.Key] = kv.Value;
            }
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount => shader != null ? shader.passCount : 0;

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (shader != null ? shader.renderQueue : (int)RenderQueue.Geometry);
            set => _renderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public string[] shaderKeywords
        {
            get
            {
                var r = new string[_keywords.Count];
                _keywords.CopyTo(r);
                return r;
            }
            set
            {
                _keywords.Clear();
                if (value != null)
                {
                    foreach (var k in value)
                    {
                        _keywords.Add(k);
                    }
                }
            }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null)
            {
                throw new ArgumentNullException(nameof(mat));
            }
            store.CopyFrom(mat.store);
            _keywords.Clear();
            foreach (var k in mat._keywords)
            {
                _keywords.Add(k);
            }
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This stub also counts any id that was set on the material itself, so a value set under a
        /// name the shader never declares still answers true. In Unity, HasProperty asks only the
        /// material's shader. The HasFloat and HasColor overloads below forward here, so in this
        /// stub they ignore the property's type, while Unity's check that the shader declares a
        /// property of that type.
        /// </summary>
        public bool HasProperty(int nameID) => store.Has(nameID) || (shader != null && shader.Declares(nameID));
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int nameID) => HasProperty(nameID);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasColor(int nameID) => HasProperty(nameID);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

        public int FindPass(string passName) => shader == null ? -1 : shader.passes.IndexOf(passName);

        public void SetFloat(string name, float value) => store.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => store.SetFloat(nameID, value);
        public void SetInt(string name, int value) => store.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => store.SetFloat(nameID, value);
        public void SetColor(string name, Color value) => store.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => store.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => store.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => store.SetVector(nameID, value);
        public void SetTexture(string name, Texture value) => store.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => store.Textures[nameID] = value;
        public void SetTextureScale(string name, Vector2 value) => store.TexScales[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(int nameID, Vector2 value) => store.TexScales[nameID] = value;
        public void SetTextureOffset(string name, Vector2 value) => store.TexOffsets[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => store.TexOffsets[nameID] = value;
        public void SetVectorArray(string name, Vector4[] values) => store.VectorArrays[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => store.VectorArrays[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, List<Vector4> values) => store.VectorArrays[nameID] = values.ToArray();
        public void SetBuffer(int nameID, GraphicsBuffer value) => store.Buffers[nameID] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => store.Buffers[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int nameID, ComputeBuffer value) => store.Buffers[nameID] = value;

        public float GetFloat(string name) => store.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => store.GetFloat(nameID);
        public int GetInt(string name) => (int)store.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)store.GetFloat(nameID);
        public Color GetColor(string name) => store.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => store.GetColor(nameID);
        public Vector4 GetVector(string name) => store.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => store.GetVector(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => store.Textures.TryGetValue(nameID, out var t) ? t : null;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => store.TexScales.TryGetValue(nameID, out var v) ? v : Vector2.one;

        public int[] GetTexturePropertyNameIDs()
        {
            var ids = new List<int>(store.Textures.Keys);
            if (shader != null)
            {
                foreach (var p in shader.properties)
                {
                    int id = Shader.PropertyToID(p.Key);
                    if (p.Value == ShaderPropertyType.Texture && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids.ToArray();
        }

        public void GetTexturePropertyNameIDs(List<int> outNames)
        {
            outNames.Clear();
            outNames.AddRange(GetTexturePropertyNameIDs());
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore store = new PropertyStore();

        public bool isEmpty => store.IsEmpty;

        public void Clear() => store.Clear();

        public void SetFloat(string name, float value) => store.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => store.SetFloat(nameID, value);
        public void SetInt(int nameID, int value) => store.SetFloat(nameID, value);
        public void SetColor(string name, Color value) => store.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => store.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => store.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => store.SetVector(nameID, value);
        public void SetTexture(string name, Texture value) => store.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => store.Textures[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => store.VectorArrays[nameID] = (Vector4[])values.Clone();
        public void SetBuffer(int nameID, GraphicsBuffer value) => store.Buffers[nameID] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => store.Buffers[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int nameID, ComputeBuffer value) => store.Buffers[nameID] = value;

        public float GetFloat(string name) => store.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => store.GetFloat(nameID);
        public Color GetColor(string name) => store.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => store.GetColor(nameID);
        public Vector4 GetVector(int nameID) => store.GetVector(nameID);
        public Texture GetTexture(int nameID) => store.Textures.TryGetValue(nameID, out var t) ? t : null;

        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => store.Floats.ContainsKey(nameID) || store.Ints.ContainsKey(nameID);
        public bool HasColor(int nameID) => store.Colors.ContainsKey(nameID);
        public bool HasProperty(int nameID) => store.Has(nameID);
    }

    public sealed class ShaderVariantCollection : Object
    {
        private readonly List<ShaderVariant> _variants = new List<ShaderVariant>();

        public int variantCount => _variants.Count;

        public bool Add(ShaderVariant variant)
        {
            if (Contains(variant))
            {
                return false;
            }
            _variants.Add(variant);
            return true;
        }

        public bool Contains(ShaderVariant variant)
        {
            foreach (var v in _variants)
            {
                if (v.shader == variant.shader && v.passType == variant.passType && string.Join(" ", v.keywords ?? new string[0]) == string.Join(" ", variant.keywords ?? new string[0]))
                {
                    return true;
                }
            }
            return false;
        }

        public void Clear() => _variants.Clear();

        /// <summary>
        /// Empty in this stub, so no variant is ever compiled or loaded. In Unity, WarmUp prepares
        /// the collection's shader variants on the graphics device.
        /// </summary>
        public void WarmUp()
        {
        }

        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;
            public string[] keywords;

            public ShaderVariant(Shader shader, PassType passType, params string[] keywords)
            {
                this.shader = shader;
                this.passType = passType;
                this.keywords = keywords;
            }
        }
    }

    public sealed class ComputeShader : Object
    {
    }

    // GPU buffers hold their data in memory; nothing reaches a device.
    public sealed class ComputeBuffer : IDisposable
    {
        private byte[] _data;

        /// <summary>
        /// This stub does not check count or stride. It only allocates count times stride bytes in
        /// memory, and a negative product makes that allocation throw. Unity rejects a buffer whose
        /// count or stride is zero or less, and a ComputeBuffer stride that is not a multiple of 4.
        /// </summary>
        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
            _data = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public bool IsValid() => _data != null;

        public void SetData(Array data)
        {
            GraphicsBuffer.CopyArray(data, 0, ref _data, 0, data.Length);
        }

        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());

        public void GetData(Array data) => GraphicsBuffer.CopyOut(_data, data);

        public void Release() => _data = null;
        public void Dispose() => _data = null;
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            IndirectArguments = 256,
            Constant = 512
        }

        private byte[] _data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
            _data = new byte[count * stride];
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public bool IsValid() => _data != null;
        internal byte[] Bytes => _data;

        public void SetData(Array data) => CopyArray(data, 0, ref _data, 0, data.Length);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => CopyArray(data, managedBufferStartIndex, ref _data, graphicsBufferStartIndex * stride, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => SetData(data.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => SetData(data.ToArray(), nativeBufferStartIndex, graphicsBufferStartIndex, count);

        public void GetData(Array data) => CopyOut(_data, data);

        public void Release() => _data = null;
        public void Dispose() => _data = null;

        internal static int ElementSize(Array data)
        {
            var t = data.GetType().GetElementType();
            return System.Runtime.InteropServices.Marshal.SizeOf(t);
        }

        internal static byte[] ToBytes(Array data, int start, int count)
        {
            int elem = ElementSize(data);
            var bytes = new byte[elem * count];
            var h = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(h.AddrOfPinnedObject() + start * elem, bytes, 0, bytes.Length);
            }
            finally
            {
                h.Free();
            }
            return bytes;
        }

        internal static void CopyArray(Array data, int start, ref byte[] target, int targetByteOffset, int count)
        {
            if (target == null)
            {
                throw new ObjectDisposedException("buffer");
            }
            if (data.Length == 0 || count == 0)
            {
                return;
            }
            var bytes = ToBytes(data, start, count);
            // Here a write that runs past the end of the buffer grows the byte array to fit, so
            // the buffer's size can silently exceed count times stride. In Unity, SetData on a
            // ComputeBuffer or GraphicsBuffer reports an error when the data would reach past the
            // buffer's size.
            if (targetByteOffset + bytes.Length > target.Length)
            {
                Array.Resize(ref target, targetByteOffset + bytes.Length);
            }
            Buffer.BlockCopy(bytes, 0, target, targetByteOffset, bytes.Length);
        }

        internal static void CopyOut(byte[] src, Array data)
        {
            if (src == null)
            {
                throw new ObjectDisposedException("buffer");
            }
            if (data.Length == 0)
            {
                return;
            }
            int n = Math.Min(src.Length, ElementSize(data) * data.Length);
            var h = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(src, 0, h.AddrOfPinnedObject(), n);
            }
            finally
            {
                h.Free();
            }
        }
    }
}
