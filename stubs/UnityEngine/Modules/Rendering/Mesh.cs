// Stand-in of UnityEngine.Mesh (UnityEngine), written from the mod's callers in src/.
// A plain data holder: vertex arrays, sub-meshes and their indices; nothing is uploaded anywhere.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        // The vertices as held, for the physics stand-in's triangle tests (never named by src/).
        internal Vector3[] QueryVertices => _vertices;
        // The triangles as held when there is one submesh of them (held arrays are never changed in place), else a copy.
        internal int[] QueryTriangles => _indices.Count == 1 && _subMeshes[0].topology == MeshTopology.Triangles ? _indices[0] : triangles;
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Color[] _colors = new Color[0];
        // Object.Instantiate copies a mesh member by member, so arrays and lists are never changed in
        // place: a change writes a new one (see Own), and a copy never sees its original's later edits.
        private Vector4[][] _uvs = new Vector4[8][];
        private int[] _uvDims = new int[8];
        private List<int[]> _indices = new List<int[]> { new int[0] };
        private List<SubMeshDescriptor> _subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        private VertexAttributeDescriptor[] _layout;
        private byte[][] _vertexData;
        private int _explicitVertexCount = -1;
        private byte[] _indexData;
        private int _blendShapeCount;

        public Mesh()
        {
        }

        private void OwnUVs()
        {
            _uvs = (Vector4[][])_uvs.Clone();
            _uvDims = (int[])_uvDims.Clone();
        }

        private void OwnIndices()
        {
            _indices = new List<int[]>(_indices);
            _subMeshes = new List<SubMeshDescriptor>(_subMeshes);
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public int blendShapeCount => _blendShapeCount;

        public int vertexCount => _explicitVertexCount >= 0 ? _explicitVertexCount : _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); _explicitVertexCount = -1; _vertexData = null; RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = value == null ? new Color[0] : (Color[])value.Clone();
        }

        public Color32[] colors32
        {
            get
            {
                var r = new Color32[_colors.Length];
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] = _colors[i];
                }
                return r;
            }
            set
            {
                if (value == null)
                {
                    _colors = new Color[0];
                    return;
                }
                _colors = new Color[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    _colors[i] = value[i];
                }
            }
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _indices.Count; i++)
                {
                    if (_subMeshes[i].topology == MeshTopology.Triangles)
                    {
                        all.AddRange(_indices[i]);
                    }
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                OwnIndices();
                while (_indices.Count > value)
                {
                    _indices.RemoveAt(_indices.Count - 1);
                    _subMeshes.RemoveAt(_subMeshes.Count - 1);
                }
                while (_indices.Count < value)
                {
                    _indices.Add(new int[0]);
                    _subMeshes.Add(new SubMeshDescriptor(0, 0));
                }
            }
        }

        public int vertexAttributeCount => GetVertexAttributes().Length;

        public int vertexBufferCount
        {
            get
            {
                int n = 0;
                foreach (var a in GetVertexAttributes())
                {
                    n = Math.Max(n, a.stream + 1);
                }
                return n;
            }
        }

        private Vector2[] GetUV2(int ch)
        {
            var src = _uvs[ch];
            if (src == null)
            {
                return new Vector2[0];
            }
            var r = new Vector2[src.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = new Vector2(src[i].x, src[i].y);
            }
            return r;
        }

        private void SetUV2(int ch, IList<Vector2> value)
        {
            OwnUVs();
            if (value == null || value.Count == 0)
            {
                _uvs[ch] = null;
                _uvDims[ch] = 0;
                return;
            }
            var r = new Vector4[value.Count];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
            }
            _uvs[ch] = r;
            _uvDims[ch] = 2;
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _colors = new Color[0];
            _uvs = new Vector4[8][];
            _uvDims = new int[8];
            _indices = new List<int[]> { new int[0] };
            _subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            _vertexData = null;
            _indexData = null;
            _explicitVertexCount = -1;
            if (!keepVertexLayout)
            {
                _layout = null;
            }
            bounds = default;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it marks the mesh's buffers as dynamic, a hint that
        /// they will be updated often.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes here: every array stays in place and every getter keeps
            // returning data. Unity instead frees the CPU-side copy once markNoLongerReadable is
            // true, and reading vertices or other arrays afterwards fails with an error.
            if (markNoLongerReadable)
            {
                isReadable = false;
            }
        }

        // vertices
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = Slice(inVertices, start, length);
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = Slice(inVertices?.ToArray(), start, length);
        public void SetVertices(NativeArray<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(NativeArray<Vector3> inVertices, int start, int length) => vertices = Slice(inVertices.ToArray(), start, length);

        // normals
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(Vector3[] inNormals, int start, int length) => normals = Slice(inNormals, start, length);
        public void SetNormals(NativeArray<Vector3> inNormals) => normals = inNormals.ToArray();

        // tangents
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(Vector4[] inTangents, int start, int length) => tangents = Slice(inTangents, start, length);

        // colors
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(Color[] inColors, int start, int length) => colors = Slice(inColors, start, length);
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;

        public void GetColors(List<Color> inColors)
        {
            inColors.Clear();
            inColors.AddRange(_colors);
        }

        public void GetColors(List<Color32> inColors)
        {
            inColors.Clear();
            inColors.AddRange(colors32);
        }

        // uvs
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => SetUV2(channel, Slice(uvs, start, length));
        public void SetUVs(int channel, NativeArray<Vector2> uvs) => SetUV2(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVN(channel, uvs, 3, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, Vector3[] uvs) => SetUVN(channel, uvs, 3, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVN(channel, uvs, 4, v => v);
        public void SetUVs(int channel, Vector4[] uvs) => SetUVN(channel, uvs, 4, v => v);

        private void SetUVN<T>(int channel, IList<T> uvs, int dim, Func<T, Vector4> conv)
        {
            OwnUVs();
            if (uvs == null || uvs.Count == 0)
            {
                _uvs[channel] = null;
                _uvDims[channel] = 0;
                return;
            }
            var r = new Vector4[uvs.Count];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = conv(uvs[i]);
            }
            _uvs[channel] = r;
            _uvDims[channel] = dim;
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUV2(channel));
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            if (_uvs[channel] != null)
            {
                foreach (var v in _uvs[channel])
                {
                    uvs.Add(new Vector3(v.x, v.y, v.z));
                }
            }
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (_uvs[channel] != null)
            {
                uvs.AddRange(_uvs[channel]);
            }
        }

        // indices
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(Slice(triangles, trianglesStart, trianglesLength), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= _indices.Count)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            var copy = indices == null ? new int[0] : (int[])indices.Clone();
            OwnIndices();
            _indices[submesh] = copy;
            _indexData = null;
            int start = 0;
            for (int i = 0; i < submesh; i++)
            {
                start += _indices[i].Length;
            }
            // Here the descriptor's vertexCount is set to the number of indices and firstVertex
            // stays zero. Unity instead fills firstVertex and vertexCount from the lowest and
            // highest vertex that the indices reference.
            var d = new SubMeshDescriptor(start, copy.Length, topology) { baseVertex = baseVertex };
            d.bounds = BoundsOf(copy, baseVertex);
            d.vertexCount = copy.Length;
            _subMeshes[submesh] = d;
            ReStart();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        private void ReStart()
        {
            int start = 0;
            for (int i = 0; i < _subMeshes.Count; i++)
            {
                var d = _subMeshes[i];
                d.indexStart = start;
                d.indexCount = _indices[i].Length;
                _subMeshes[i] = d;
                start += _indices[i].Length;
            }
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => GetIndices(submesh, applyBaseVertex);

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(GetIndices(submesh));
        }

        public int[] GetIndices(int submesh) => GetIndices(submesh, true);

        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            var src = _indices[submesh];
            var r = (int[])src.Clone();
            int bv = _subMeshes[submesh].baseVertex;
            if (applyBaseVertex && bv != 0)
            {
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] += bv;
                }
            }
            return r;
        }

        public void GetIndices(List<int> indices, int submesh)
        {
            indices.Clear();
            indices.AddRange(GetIndices(submesh));
        }

        public uint GetIndexCount(int submesh) => (uint)_indices[submesh].Length;
        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].topology;
        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes[index];

        /// <summary>
        /// The flags argument is ignored, and the descriptor is stored exactly as given, with its
        /// bounds, firstVertex and vertexCount left unchanged. In Unity, MeshUpdateFlags.Default
        /// makes SetSubMesh recalculate those values from the index data; flags such as
        /// DontRecalculateBounds are what turn that off.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= _subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            }
            var all = AllIndices();
            var part = new int[Math.Max(0, desc.indexCount)];
            for (int i = 0; i < part.Length && desc.indexStart + i < all.Length; i++)
            {
                part[i] = all[desc.indexStart + i];
            }
            OwnIndices();
            _indices[index] = part;
            _subMeshes[index] = desc;
        }

        private int[] AllIndices()
        {
            if (_indexData != null)
            {
                int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
                var r = new int[_indexData.Length / size];
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] = size == 2 ? BitConverter.ToUInt16(_indexData, i * 2) : BitConverter.ToInt32(_indexData, i * 4);
                }
                return r;
            }
            var all = new List<int>();
            foreach (var part in _indices)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        // advanced API
        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            var bytes = new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)];
            var old = AllIndices();
            int size = format == IndexFormat.UInt16 ? 2 : 4;
            for (int i = 0; i < old.Length && i < indexCount; i++)
            {
                WriteIndex(bytes, i, size, old[i]);
            }
            _indexData = bytes;
        }

        private static void WriteIndex(byte[] bytes, int i, int size, int v)
        {
            if (size == 2)
            {
                bytes[i * 2] = (byte)v;
                bytes[i * 2 + 1] = (byte)(v >> 8);
            }
            else
            {
                var b = BitConverter.GetBytes(v);
                Buffer.BlockCopy(b, 0, bytes, i * 4, 4);
            }
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            _indexData = (byte[])_indexData?.Clone();
            CopyInto(ref _indexData, data, dataStart, meshBufferStart, count);
        }

        public void SetIndexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            CopyInto(ref _indexData, data.ToArray(), dataStart, meshBufferStart, count);
        }

        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags);
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _layout = (VertexAttributeDescriptor[])attributes.Clone();
            FillOffsets(_layout);
            _explicitVertexCount = vertexCount;
            int streams = 0;
            foreach (var a in _layout)
            {
                streams = Math.Max(streams, a.stream + 1);
            }
            _vertexData = new byte[streams][];
            for (int s = 0; s < streams; s++)
            {
                _vertexData[s] = new byte[vertexCount * GetVertexBufferStride(s)];
            }
        }

        public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes)
        {
            SetVertexBufferParams(vertexCount, attributes.ToArray());
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            EnsureStreams(stream);
            _vertexData = (byte[][])_vertexData.Clone();
            _vertexData[stream] = (byte[])_vertexData[stream].Clone();
            CopyInto(ref _vertexData[stream], data, dataStart, meshBufferStart, count);
        }

        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags);
        }

        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags);
        }

        private void EnsureStreams(int stream)
        {
            if (_vertexData == null)
            {
                _vertexData = BuildVertexData();
            }
            if (_vertexData.Length <= stream)
            {
                var grown = new byte[stream + 1][];
                Array.Copy(_vertexData, grown, _vertexData.Length);
                _vertexData = grown;
            }
            if (_vertexData[stream] == null)
            {
                _vertexData[stream] = new byte[0];
            }
        }

        private static void CopyInto<T>(ref byte[] target, T[] data, int dataStart, int meshBufferStart, int count) where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            var src = new byte[count * size];
            var span = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            span.CopyTo(src);
            int need = (meshBufferStart + count) * size;
            if (target == null)
            {
                target = new byte[need];
            }
            if (target.Length < need)
            {
                Array.Resize(ref target, need);
            }
            Buffer.BlockCopy(src, 0, target, meshBufferStart * size, src.Length);
        }

        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            if (_layout != null)
            {
                return (VertexAttributeDescriptor[])_layout.Clone();
            }
            var list = new List<VertexAttributeDescriptor>();
            if (_vertices.Length > 0)
            {
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            }
            if (_normals.Length > 0)
            {
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            }
            if (_tangents.Length > 0)
            {
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            }
            if (_colors.Length > 0)
            {
                // The Color attribute is always reported as four Float32 values, even when the
                // colors came in through colors32 or SetColors with Color32, because this stub
                // stores them as Color. Unity stores Color32 input as four UNorm8 bytes, so the
                // reported format and the stride differ from Unity.
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            }
            for (int ch = 0; ch < 8; ch++)
            {
                if (_uvs[ch] != null)
                {
                    list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + ch, VertexAttributeFormat.Float32, _uvDims[ch]));
                }
            }
            var arr = list.ToArray();
            FillOffsets(arr);
            return arr;
        }

        public int GetVertexAttributes(VertexAttributeDescriptor[] attributes)
        {
            var all = GetVertexAttributes();
            int n = Math.Min(all.Length, attributes.Length);
            Array.Copy(all, attributes, n);
            return n;
        }

        public int GetVertexAttributes(List<VertexAttributeDescriptor> attributes)
        {
            attributes.Clear();
            attributes.AddRange(GetVertexAttributes());
            return attributes.Count;
        }

        public VertexAttributeDescriptor GetVertexAttribute(int index) => GetVertexAttributes()[index];

        private static void FillOffsets(VertexAttributeDescriptor[] layout)
        {
            var off = new Dictionary<int, int>();
            for (int i = 0; i < layout.Length; i++)
            {
                off.TryGetValue(layout[i].stream, out int o);
                layout[i].offset = o;
                off[layout[i].stream] = o + FormatSize(layout[i].format) * layout[i].dimension;
            }
        }

        internal static int FormatSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32:
                case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32:
                    return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16:
                    return 2;
                default:
                    return 1;
            }
        }

        private bool TryAttr(VertexAttribute attr, out VertexAttributeDescriptor d)
        {
            foreach (var a in GetVertexAttributes())
            {
                if (a.attribute == attr)
                {
                    d = a;
                    return true;
                }
            }
            d = default;
            return false;
        }

        public bool HasVertexAttribute(VertexAttribute attr) => TryAttr(attr, out _);
        public int GetVertexAttributeDimension(VertexAttribute attr) => TryAttr(attr, out var d) ? d.dimension : 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => TryAttr(attr, out var d) ? d.format : VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(VertexAttribute attr) => TryAttr(attr, out var d) ? d.stream : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => TryAttr(attr, out var d) ? d.offset : -1;

        public int GetVertexBufferStride(int stream)
        {
            int s = 0;
            foreach (var a in GetVertexAttributes())
            {
                if (a.stream == stream)
                {
                    s += FormatSize(a.format) * a.dimension;
                }
            }
            return s;
        }

        // Serializes the arrays into the float32 layout that GetVertexAttributes reports.
        private byte[][] BuildVertexData()
        {
            var layout = GetVertexAttributes();
            int streams = 0;
            foreach (var a in layout)
            {
                streams = Math.Max(streams, a.stream + 1);
            }
            var result = new byte[streams][];
            int n = vertexCount;
            for (int s = 0; s < streams; s++)
            {
                int stride = GetVertexBufferStride(s);
                var bytes = new byte[n * stride];
                foreach (var a in layout)
                {
                    if (a.stream != s)
                    {
                        continue;
                    }
                    for (int v = 0; v < n; v++)
                    {
                        Vector4 val = AttributeValue(a.attribute, v);
                        for (int c = 0; c < a.dimension; c++)
                        {
                            var fb = BitConverter.GetBytes(val[c]);
                            Buffer.BlockCopy(fb, 0, bytes, v * stride + a.offset + c * 4, 4);
                        }
                    }
                }
                result[s] = bytes;
            }
            return result;
        }

        private Vector4 AttributeValue(VertexAttribute a, int v)
        {
            switch (a)
            {
                case VertexAttribute.Position:
                    return v < _vertices.Length ? new Vector4(_vertices[v].x, _vertices[v].y, _vertices[v].z, 0f) : default;
                case VertexAttribute.Normal:
                    return v < _normals.Length ? new Vector4(_normals[v].x, _normals[v].y, _normals[v].z, 0f) : default;
                case VertexAttribute.Tangent:
                    return v < _tangents.Length ? _tangents[v] : default;
                case VertexAttribute.Color:
                    return v < _colors.Length ? new Vector4(_colors[v].r, _colors[v].g, _colors[v].b, _colors[v].a) : default;
                default:
                    int ch = a - VertexAttribute.TexCoord0;
                    return ch >= 0 && ch < 8 && _uvs[ch] != null && v < _uvs[ch].Length ? _uvs[ch][v] : default;
            }
        }

        internal byte[] VertexBytes(int stream)
        {
            if (_vertexData == null)
            {
                return BuildVertexData()[stream];
            }
            return _vertexData[stream];
        }

        internal byte[] IndexBytes()
        {
            if (_indexData != null)
            {
                return _indexData;
            }
            var all = AllIndices();
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[all.Length * size];
            for (int i = 0; i < all.Length; i++)
            {
                WriteIndex(bytes, i, size, all[i]);
            }
            return bytes;
        }

        /// <summary>
        /// Each call returns a new GraphicsBuffer that holds a copy of the bytes at that moment, so
        /// later edits to the mesh never reach it. In Unity the returned buffer refers to the
        /// mesh's own GPU vertex buffer.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            var bytes = VertexBytes(index);
            int stride = Math.Max(1, GetVertexBufferStride(index));
            var b = new GraphicsBuffer(vertexBufferTarget, bytes.Length / stride, stride);
            b.SetData(bytes);
            return b;
        }

        /// <summary>
        /// As with GetVertexBuffer, this returns a new buffer that holds a copy of the index bytes.
        /// In Unity the returned buffer is the mesh's own index buffer.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            var bytes = IndexBytes();
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var b = new GraphicsBuffer(indexBufferTarget, bytes.Length / size, size);
            b.SetData(bytes);
            return b;
        }

        // recalculation
        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);

        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        private Bounds BoundsOf(int[] idx, int baseVertex)
        {
            bool any = false;
            Vector3 min = default, max = default;
            foreach (var i in idx)
            {
                int k = i + baseVertex;
                if (k < 0 || k >= _vertices.Length)
                {
                    continue;
                }
                if (!any)
                {
                    min = max = _vertices[k];
                    any = true;
                }
                min = Vector3.Min(min, _vertices[k]);
                max = Vector3.Max(max, _vertices[k]);
            }
            var b = new Bounds();
            if (any)
            {
                b.SetMinMax(min, max);
            }
            return b;
        }

        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);

        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _indices.Count; s++)
            {
                if (_subMeshes[s].topology != MeshTopology.Triangles)
                {
                    continue;
                }
                var t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length || a < 0 || b < 0 || c < 0)
                    {
                        continue;
                    }
                    var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            _normals = n;
        }

        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);

        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            int count = _vertices.Length;
            var tan1 = new Vector3[count];
            var tan2 = new Vector3[count];
            var uv0 = _uvs[0];
            if (uv0 == null || _normals.Length != count)
            {
                _tangents = new Vector4[count];
                for (int i = 0; i < count; i++)
                {
                    _tangents[i] = new Vector4(1f, 0f, 0f, 1f);
                }
                return;
            }
            for (int s = 0; s < _indices.Count; s++)
            {
                var t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (a >= count || b >= count || c >= count || a < 0 || b < 0 || c < 0)
                    {
                        continue;
                    }
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x;
                    float t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    var sdir = (e1 * t2 - e2 * t1) * r;
                    var tdir = (e2 * s1 - e1 * s2) * r;
                    tan1[a] += sdir; tan1[b] += sdir; tan1[c] += sdir;
                    tan2[a] += tdir; tan2[b] += tdir; tan2[c] += tdir;
                }
            }
            _tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = _normals[i];
                var tt = tan1[i];
                var ortho = (tt - n * Vector3.Dot(n, tt)).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tt), tan2[i]) < 0f ? -1f : 1f;
                _tangents[i] = new Vector4(ortho.x, ortho.y, ortho.z, w);
            }
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);

        /// <summary>
        /// Only positions, normals, colors and the first UV channel are carried into the result;
        /// tangents and UV channels 1 to 7 are dropped. Unity's CombineMeshes carries those
        /// channels over as well.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var cols = new List<Color>();
            var uv0 = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null)
                {
                    continue;
                }
                int baseV = verts.Count;
                var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (var v in m._vertices)
                {
                    verts.Add(mat.MultiplyPoint3x4(v));
                }
                for (int i = 0; i < m._vertices.Length; i++)
                {
                    norms.Add(i < m._normals.Length ? mat.MultiplyVector(m._normals[i]).normalized : Vector3.zero);
                    cols.Add(i < m._colors.Length ? m._colors[i] : Color.white);
                    uv0.Add(m._uvs[0] != null && i < m._uvs[0].Length ? new Vector2(m._uvs[0][i].x, m._uvs[0][i].y) : Vector2.zero);
                }
                var idx = m.GetIndices(ci.subMeshIndex);
                for (int i = 0; i < idx.Length; i++)
                {
                    idx[i] += baseV;
                }
                if (mergeSubMeshes)
                {
                    merged.AddRange(idx);
                }
                else
                {
                    subs.Add(idx);
                }
            }
            Clear(false);
            if (verts.Count > 65535)
            {
                indexFormat = IndexFormat.UInt32;
            }
            vertices = verts.ToArray();
            normals = norms.ToArray();
            colors = cols.ToArray();
            uv = uv0.ToArray();
            if (mergeSubMeshes)
            {
                subMeshCount = 1;
                SetTriangles(merged.ToArray(), 0);
            }
            else
            {
                subMeshCount = subs.Count;
                for (int i = 0; i < subs.Count; i++)
                {
                    SetTriangles(subs[i], i);
                }
            }
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh });
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes) => new MeshDataArray(meshes);
        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes) => new MeshDataArray(meshes.ToArray());

        private static T[] Slice<T>(T[] a, int start, int length)
        {
            if (a == null)
            {
                return null;
            }
            var r = new T[length];
            Array.Copy(a, start, r, 0, length);
            return r;
        }

        public struct MeshDataArray : IDisposable
        {
            private readonly Mesh[] _meshes;

            internal MeshDataArray(Mesh[] meshes)
            {
                _meshes = meshes;
            }

            public int Length => _meshes?.Length ?? 0;

            public MeshData this[int index] => new MeshData(_meshes[index]);

            /// <summary>
            /// Does nothing in this stub, and each MeshData reads the live mesh whenever it is
            /// queried. In Unity, Dispose must be called to release the acquired read-only data.
            /// </summary>
            public void Dispose()
            {
            }
        }

        public struct MeshData
        {
            private readonly Mesh _mesh;

            internal MeshData(Mesh mesh)
            {
                _mesh = mesh;
            }

            public int vertexCount => _mesh.vertexCount;
            public int vertexBufferCount => _mesh.vertexBufferCount;
            public int subMeshCount => _mesh.subMeshCount;
            public IndexFormat indexFormat => _mesh.indexFormat;

            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => Reinterpret<T>(_mesh.VertexBytes(stream));
            public NativeArray<T> GetIndexData<T>() where T : struct => Reinterpret<T>(_mesh.IndexBytes());
            public SubMeshDescriptor GetSubMesh(int index) => _mesh.GetSubMesh(index);
            public bool HasVertexAttribute(VertexAttribute attr) => _mesh.HasVertexAttribute(attr);
            public int GetVertexAttributeDimension(VertexAttribute attr) => _mesh.GetVertexAttributeDimension(attr);
            public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => _mesh.GetVertexAttributeFormat(attr);
            public int GetVertexAttributeStream(VertexAttribute attr) => _mesh.GetVertexAttributeStream(attr);
            public int GetVertexAttributeOffset(VertexAttribute attr) => _mesh.GetVertexAttributeOffset(attr);
            public int GetVertexBufferStride(int stream) => _mesh.GetVertexBufferStride(stream);

            public void GetIndices(NativeArray<int> outIndices, int submesh, bool applyBaseVertex = true) => Fill(outIndices, _mesh.GetIndices(submesh, applyBaseVertex));

            private static void Fill<T>(NativeArray<T> dst, T[] src) where T : struct
            {
                for (int i = 0; i < src.Length && i < dst.Length; i++)
                {
                    dst[i] = src[i];
                }
            }

            private static NativeArray<T> Reinterpret<T>(byte[] bytes) where T : struct
            {
                int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
                var arr = new T[bytes.Length / size];
                System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes.AsSpan(0, arr.Length * size)).CopyTo(arr);
                return new NativeArray<T>(arr, Allocator.None);
            }
        }
    }
}
