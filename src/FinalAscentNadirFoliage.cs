using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    // Gives the foliage of a nadir camp back faces, so it is not see-through from behind
    // (CO-36). Those meshes drew nothing of themselves from their back. This puts a copy
    // of each such mesh on its renderers, with turned copies of the triangles of its open
    // sheets, so a back face is drawn. A part of a mesh that is closed, such as bark,
    // keeps its faces as they were.

    internal static class FinalAscentNadirFoliage
    {
        // A mesh and the sub-meshes turned in it. Made the first time a camp wears it.
        // Caches the twin and the number of back triangles added to it.
        private static readonly Dictionary<(Mesh, ulong), (Mesh, int)> Made = new Dictionary<(Mesh, ulong), (Mesh, int)>();

        // A mesh with nothing to turn, left alone.
        private static readonly HashSet<(Mesh, ulong)> Shut = new HashSet<(Mesh, ulong)>();

        // The shaders whose meshes get back faces.
        private static readonly HashSet<string> BothFaces = new HashSet<string>(StringComparer.Ordinal)
        {
            "GD/FoliageGD",
            "GD/FoliageGD-Opaque",
            "GD/GDGrass",
            "W/Vine",
            "WavingFabric",
            "W/Character",
        };

        private const string Tag = "[FinalAscent]";
        private const string NightSuffix = "_Night";

        // The number of sub-meshes a slot mask can name.
        internal const int MaxSlots = 64;

        // A part of a sub-mesh has its faces turned when at least one in this many of
        // its edges is open.
        internal const int OpenShare = 50;

        private static int _era;

        /// <summary>
        /// At run end: destroys the two-sided twin meshes made this run and forgets them, like
        /// Reset. Returns how many twins were destroyed.
        /// </summary>
        internal static int Forget()
        {
            int destroyed = 0;
            foreach (var made in Made.Values)
            {
                Mesh twin = made.Item1;
                if (twin != null)
                {
                    UnityEngine.Object.Destroy(twin);
                    destroyed++;
                }
            }
            Reset();
            return destroyed;
        }

        internal static void Reset()
        {
            Made.Clear();
            Shut.Clear();
            // The era bump marks any GPU read still in flight as stale.
            _era++;
        }

        // Whether a material's original shader is one whose meshes get back faces.
        // A night variant of a shader counts as the shader it came from.

        internal static bool TwoSided(Material was)
        {
            Shader shader = FinalAscentNightShaders.OriginalOf(was);
            if (shader == null)
                return false;
            string name = shader.name;
            if (name.EndsWith(NightSuffix, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - NightSuffix.Length);
            return BothFaces.Contains(name);
        }

        internal sealed class Batch
        {
            internal readonly string Name;
            internal readonly Dictionary<(Mesh, ulong), List<MeshFilter>> Wanted = new Dictionary<(Mesh, ulong), List<MeshFilter>>();
            internal int Parts;
            internal int Skipped;
            internal int Open;
            internal int Twins;
            internal int Worn;
            internal int Back;
            internal int Gpu;
            internal int Closed;
            internal int Failed;
            internal int Warned;
            internal bool Told;

            internal Batch(string name)
            {
                Name = name;
            }
        }

        // Collects the meshes a camp's renderers would wear with back faces, together
        // with the sub-meshes of them to turn.

        internal static void Add(Batch batch, MeshRenderer look, ulong slots)
        {
            if (batch is null || look == null || slots == 0)
                return;
            MeshFilter filter = look.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // Statically batched renderers and renderers with additional vertex streams are not
            // given a twin and are counted as skipped.
            if (mesh == null || mesh.subMeshCount == 0 || look.isPartOfStaticBatch || look.additionalVertexStreams != null)
            {
                batch.Skipped++;
                return;
            }

            // Slot bits past the mesh's last sub-mesh fold onto that last sub-mesh. With 3
            // sub-meshes and slots 0b100001, bit 5 lands on bit 2, so the key becomes 0b101.
            // Renderers that differ only in such bits then share one twin.
            int last = Math.Min(mesh.subMeshCount, MaxSlots) - 1;
            ulong set = 0;
            for (int at = 0; at < MaxSlots; at++)
                if ((slots & ((ulong)1 << at)) != 0)
                    set |= (ulong)1 << Math.Min(at, last);

            (Mesh, ulong) key = (mesh, set);
            if (!batch.Wanted.TryGetValue(key, out List<MeshFilter> filters))
            {
                filters = new List<MeshFilter>();
                batch.Wanted[key] = filters;
            }
            filters.Add(filter);
            batch.Parts++;
        }

        internal static void Run(Batch batch)
        {
            if (batch is null)
                return;
            foreach (KeyValuePair<(Mesh, ulong), List<MeshFilter>> pair in batch.Wanted)
            {
                Mesh source = pair.Key.Item1;
                ulong faces = pair.Key.Item2;
                if (source == null)
                    continue;
                // If a cached twin has since been destroyed, done.Item1 compares equal to null and
                // the mesh is built again.
                if (Made.TryGetValue(pair.Key, out (Mesh, int) done) && done.Item1 != null)
                    Wear(batch, pair.Value, source, done.Item1, done.Item2);
                else if (Shut.Contains(pair.Key))
                    batch.Closed += pair.Value.Count;
                else if (source.isReadable)
                    Read(batch, source, faces, pair.Value);
                else
                    Fetch(batch, source, faces, pair.Value);
            }
            Tell(batch);
        }

        private static void Read(Batch batch, Mesh source, ulong faces, List<MeshFilter> filters)
        {
            byte[][] streams = new byte[source.vertexBufferCount][];
            byte[] order;
            try
            {
                using (Mesh.MeshDataArray data = Mesh.AcquireReadOnlyMeshData(source))
                {
                    Mesh.MeshData mine = data[0];
                    for (int at = 0; at < streams.Length; at++)
                        streams[at] = mine.GetVertexData<byte>(at).ToArray();
                    order = mine.GetIndexData<byte>().ToArray();
                }
            }
            catch (Exception e)
            {
                Fail(batch, source, filters.Count, e.Message);
                return;
            }

            Finish(batch, source, faces, filters, streams, order);
        }

        // Asks the graphics card for what a mesh that is not readable holds. Every stream
        // and the index buffer are asked for before anything waits. When the last of them
        // has answered, whether it could, the twin is made and the renderers wear it.

        private static void Fetch(Batch batch, Mesh source, ulong faces, List<MeshFilter> filters)
        {
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                Fail(batch, source, filters.Count, "no GPU readback on this card");
                return;
            }

            int count = source.vertexBufferCount;
            var buffers = new GraphicsBuffer[count + 1];
            try
            {
                for (int at = 0; at < count; at++)
                    buffers[at] = source.GetVertexBuffer(at);
                buffers[count] = source.GetIndexBuffer();
            }
            catch (Exception e)
            {
                Drop(buffers);
                Fail(batch, source, filters.Count, e.Message);
                return;
            }
            // A missing buffer fails the whole mesh before any request is made. Buffers already
            // taken are disposed first.
            if (Array.IndexOf(buffers, null) >= 0)
            {
                Drop(buffers);
                Fail(batch, source, filters.Count, "no GPU buffer");
                return;
            }

            var got = new byte[count + 1][];
            int waiting = count + 1;
            // The era taken here is compared when the last answer arrives. If Reset ran in
            // between, the answer is dropped, so a twin is never cached or worn against caches
            // that were cleared.
            int era = _era;
            // Open stays raised until every answer of this mesh is in. While it is above zero,
            // Tell holds back the summary, so a camp with GPU reads is reported once, after its
            // last read.
            batch.Open++;
            batch.Gpu++;
            for (int at = 0; at <= count; at++)
            {
                int index = at;
                try
                {
                    AsyncGPUReadback.Request(buffers[at], answer =>
                    {
                        got[index] = answer.hasError ? null : answer.GetData<byte>(0).ToArray();
                        // Each buffer is disposed by its own answer, whether the read succeeded or
                        // failed.
                        buffers[index].Dispose();
                        // Answers come one per buffer. Only the last to arrive, whichever it is,
                        // builds the twin, and only after every stream and the index buffer have
                        // been stored in got.
                        if (--waiting > 0)
                            return;
                        batch.Open--;
                        // Open is lowered before the era test, so a stale batch still counts its
                        // read as finished.
                        if (era != _era)
                            return;
                        if (Array.IndexOf(got, null) >= 0)
                            Fail(batch, source, filters.Count, "GPU readback failed");
                        else
                        {
                            var streams = new byte[count][];
                            Array.Copy(got, streams, count);
                            Finish(batch, source, faces, filters, streams, got[count]);
                        }
                        Tell(batch);
                    });
                }
                catch (Exception)
                {
                    // A request that throws counts as answered with nothing, so the counter still
                    // reaches zero and the mesh is reported as failed.
                    got[index] = null;
                    buffers[index].Dispose();
                    if (--waiting <= 0)
                    {
                        batch.Open--;
                        if (era == _era)
                        {
                            Fail(batch, source, filters.Count, "GPU readback failed");
                            Tell(batch);
                        }
                    }
                }
            }
        }

        private static void Drop(GraphicsBuffer[] buffers)
        {
            foreach (GraphicsBuffer buffer in buffers)
                buffer?.Dispose();
        }

        // Builds and remembers the twin, and puts it on the renderers that wanted it.
        // A mesh with nothing to turn is shut; one that can not be built is logged as
        // failed and keeps its own mesh.

        private static void Finish(Batch batch, Mesh source, ulong faces, List<MeshFilter> filters, byte[][] streams, byte[] order)
        {
            if (source == null)
                return;
            Mesh twin;
            int back;
            string why;
            try
            {
                twin = Build(source, faces, streams, order, out back, out why);
            }
            catch (Exception e)
            {
                twin = null;
                back = 0;
                why = e.Message;
            }
            // A null twin with no reason means the mesh has nothing to turn. A null twin with a
            // reason is a failure and is only logged, so it will be tried again in a later batch.
            if (twin == null && why is null)
            {
                Shut.Add((source, faces));
                batch.Closed += filters.Count;
                return;
            }
            if (twin == null)
            {
                Fail(batch, source, filters.Count, why);
                return;
            }
            Made[(source, faces)] = (twin, back);
            batch.Twins++;
            Wear(batch, filters, source, twin, back);
        }

        // The renderers still wearing the mesh that was made a twin of.

        private static void Wear(Batch batch, List<MeshFilter> filters, Mesh source, Mesh twin, int back)
        {
            foreach (MeshFilter filter in filters)
            {
                // A renderer whose mesh has changed since it was collected keeps the mesh it has
                // now.
                if (filter == null || filter.sharedMesh != source)
                    continue;
                filter.sharedMesh = twin;
                batch.Worn++;
                batch.Back += back;
            }
        }

        private static void Fail(Batch batch, Mesh source, int renderers, string why)
        {
            batch.Failed += renderers;
            // At most three warnings are written per batch. Failed still counts every renderer.
            if (++batch.Warned <= 3)
                Plugin.Log.LogWarning(Tag + $" Builder: back faces for '{(source != null ? source.name : "-")}' in camp '{batch.Name}' not built ({why}) - it stays see-through from behind.");
        }

        private static void Tell(Batch batch)
        {
            // The summary is written once per batch. A batch that never received a renderer writes
            // none.
            if (batch.Told || batch.Open > 0 || batch.Parts + batch.Skipped == 0)
                return;
            batch.Told = true;
            Plugin.Log.LogInfo(Tag + $" Builder: camp '{batch.Name}' keeps both faces of its foliage in the chamber's rock: " +
                $"{batch.Worn} of {batch.Parts} renderer(s) on {batch.Twins} new twin mesh(es) ({batch.Gpu} read from the GPU), " +
                $"+{batch.Back} back triangles, {batch.Closed} closed (bark and the like), {batch.Skipped} skipped, {batch.Failed} failed.");
        }

        // The twin. Its vertices are the source's doubled, with the normal and the
        // tangent's sign turned in the second half. Each sub-mesh holds the source's
        // triangles followed by turned copies of the chosen ones on the second half,
        // over one 16-bit or 32-bit index buffer.

        private static Mesh Build(Mesh source, ulong faces, byte[][] streams, byte[] order, out int back, out string why)
        {
            back = 0;
            int vertices = source.vertexCount;
            int buffers = source.vertexBufferCount;
            if (vertices == 0 || streams.Length != buffers)
            {
                why = "empty";
                return null;
            }
            if (source.blendShapeCount > 0)
            {
                why = "blend shapes";
                return null;
            }

            var strides = new int[buffers];
            for (int at = 0; at < buffers; at++)
            {
                strides[at] = source.GetVertexBufferStride(at);
                if (streams[at] is null || streams[at].Length < vertices * strides[at])
                {
                    why = $"stream {at} short";
                    return null;
                }
            }

            Flip openward = FlipOf(source, VertexAttribute.Normal, 0);
            Flip tangent = FlipOf(source, VertexAttribute.Tangent, 3);
            // A Count of -1 marks a normal or tangent format that ComponentSize can not negate in
            // place.
            if (openward.Count < 0 || tangent.Count < 0)
            {
                why = "normal format";
                return null;
            }

            int subs = source.subMeshCount;
            var start = new int[subs];
            var length = new int[subs];
            var lift = new int[subs];
            var flipped = new bool[subs];
            var topology = new MeshTopology[subs];
            int reach = 0;
            for (int sub = 0; sub < subs; sub++)
            {
                SubMeshDescriptor part = source.GetSubMesh(sub);
                start[sub] = part.indexStart;
                length[sub] = part.indexCount;
                lift[sub] = part.baseVertex;
                topology[sub] = part.topology;
                // Only triangle sub-meshes whose index count is a multiple of 3 can be turned.
                // Other sub-meshes are copied unchanged.
                flipped[sub] = sub < MaxSlots && (faces & ((ulong)1 << sub)) != 0 && part.topology == MeshTopology.Triangles && part.indexCount % 3 == 0;
                reach = Math.Max(reach, part.indexStart + part.indexCount);
            }

            bool wide = source.indexFormat == IndexFormat.UInt32;
            int[] index = Decode(order, wide, reach);
            if (index is null)
            {
                why = "index buffer short";
                return null;
            }

            // Vertices that share a position, so edges can be matched across seams.
            // Without the position stream there is nothing to weld by, and every
            // triangle of a chosen sub-mesh is turned.
            int[] weld = Weld(streams, strides, vertices, source);

            var keep = new bool[subs][];
            for (int sub = 0; sub < subs; sub++)
                keep[sub] = !flipped[sub] ? null : weld != null ? OpenTriangles(index, start[sub], length[sub], lift[sub], weld) : All(length[sub] / 3);

            int[] appended = Twinned(index, start, length, lift, keep, vertices, out int[] newStart, out int[] newLength, out back);
            // When nothing is turned, why is left null on purpose. Finish reads a null twin with a
            // null reason as shut rather than failed, and does not try the mesh again.
            if (back == 0)
            {
                // Nothing to turn; the mesh is shut so it is not tried again.
                why = null;
                return null;
            }

            Mesh twin = new Mesh();
            twin.name = source.name;

            VertexAttributeDescriptor[] layout = source.GetVertexAttributes();
            twin.SetVertexBufferParams(2 * vertices, layout);
            why = null;
            // The raw stream bytes are copied as they are, so the twin's strides and attribute
            // offsets must match the source's byte for byte. If any differ, the twin is dropped.
            for (int at = 0; at < buffers && why is null; at++)
            {
                int stride = twin.GetVertexBufferStride(at);
                why = stride != strides[at] ? $"stream {at} stride {stride} vs {strides[at]}" : null;
            }
            foreach (VertexAttributeDescriptor attribute in layout)
                if (why is null && twin.GetVertexAttributeOffset(attribute.attribute) != source.GetVertexAttributeOffset(attribute.attribute))
                    why = $"{attribute.attribute} offset";
            if (why != null)
            {
                UnityEngine.Object.Destroy(twin);
                return null;
            }
            for (int at = 0; at < buffers; at++)
            {
                byte[] stream = streams[at];
                // default gives Count 0, so a stream without the normal or the tangent is only
                // duplicated.
                byte[] data = Doubled(stream, vertices, strides[at], openward.Stream == at ? openward : default, tangent.Stream == at ? tangent : default);
                twin.SetVertexBufferData(data, 0, 0, data.Length, at, MeshUpdateFlags.DontRecalculateBounds);
            }

            // The doubled vertex count may no longer fit 16-bit indices. A source with 40000
            // vertices gives 80000, which is above 65535, so the twin needs UInt32 even when the
            // source was UInt16.
            IndexFormat format = wide || 2 * vertices > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            twin.SetIndexBufferParams(appended.Length, format);
            if (format == IndexFormat.UInt32)
                twin.SetIndexBufferData(appended, 0, 0, appended.Length, MeshUpdateFlags.DontRecalculateBounds);
            else
            {
                var narrow = new ushort[appended.Length];
                for (int at = 0; at < narrow.Length; at++)
                    narrow[at] = (ushort)appended[at];
                twin.SetIndexBufferData(narrow, 0, 0, narrow.Length, MeshUpdateFlags.DontRecalculateBounds);
            }

            twin.subMeshCount = subs;
            for (int sub = 0; sub < subs; sub++)
                twin.SetSubMesh(sub, new SubMeshDescriptor(newStart[sub], newLength[sub], topology[sub]), MeshUpdateFlags.Default);
            // Bounds are copied because every upload used DontRecalculateBounds. The mirrored
            // vertices sit where the originals are, so the source's bounds still hold.
            twin.bounds = source.bounds;
            // Left readable when the source was.
            twin.UploadMeshData(!source.isReadable);
            return twin;
        }

        // Where a vertex attribute is kept in its stream, or whether the mesh has none
        // worth turning. Of a normal its direction is turned; of a tangent only its
        // fourth component, the sign.

        private static Flip FlipOf(Mesh mesh, VertexAttribute which, int first)
        {
            if (!mesh.HasVertexAttribute(which))
                return new Flip { Stream = -1 };
            return FlipFor(mesh.GetVertexAttributeStream(which), mesh.GetVertexAttributeOffset(which), mesh.GetVertexAttributeFormat(which), mesh.GetVertexAttributeDimension(which), first);
        }

        internal static Flip FlipFor(int stream, int offset, VertexAttributeFormat format, int dimension, int first)
        {
            // A tangent of 3 components has no fourth component, which is the sign, so it is left
            // alone. A Flip with Stream -1 and Count 0 negates nothing.
            if (dimension <= first)
                return new Flip { Stream = -1 };
            if (ComponentSize(format) == 0)
                return new Flip { Stream = stream, Count = -1 };
            // A normal has up to its first three components negated. A tangent has only component
            // 3, its sign, negated.
            int last = first == 0 ? Math.Min(dimension, 3) : 1;
            return new Flip() { Stream = stream, Offset = offset, First = first, Count = last, Format = format };
        }

        // The size of one component in a format that can be negated in place, or 0
        // for a format that can not.

        internal static int ComponentSize(VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                    return 4;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.SNorm16:
                    return 2;
                case VertexAttributeFormat.SNorm8:
                    return 1;
                default:
                    return 0;
            }
        }

        // The twin's vertices, one stream at a time: each vertex twice, once as it was
        // and once with the given components negated.

        internal static byte[] Doubled(byte[] stream, int vertices, int stride, Flip a, Flip b)
        {
            int size = vertices * stride;
            var into = new byte[2 * size];
            Buffer.BlockCopy(stream, 0, into, 0, size);
            Buffer.BlockCopy(stream, 0, into, size, size);
            for (int at = 0; at < vertices; at++)
            {
                int vertex = size + at * stride;
                Negate(into, vertex, a);
                Negate(into, vertex, b);
            }
            return into;
        }

        private static void Negate(byte[] data, int vertex, Flip flip)
        {
            int size = ComponentSize(flip.Format);
            for (int at = flip.First; at < flip.First + flip.Count; at++)
            {
                int pos = vertex + flip.Offset + at * size;
                switch (flip.Format)
                {
                    case VertexAttributeFormat.Float32:
                        // Float32 is little-endian, so the sign bit is the top bit of the fourth
                        // byte. Flipping it negates the value exactly, zero included.
                        data[pos + 3] ^= 0x80;
                        break;
                    case VertexAttributeFormat.Float16:
                        // The Float16 sign bit is the top bit of the second byte.
                        data[pos + 1] ^= 0x80;
                        break;
                    case VertexAttributeFormat.SNorm8:
                        // Negating -128 gives 128, which does not fit in an sbyte, so it is
                        // clamped to 127. The SNorm16 case below clamps -32768 to 32767 the same
                        // way.
                        data[pos] = (byte)(sbyte)Math.Min(sbyte.MaxValue, -(sbyte)data[pos]);
                        break;
                    case VertexAttributeFormat.SNorm16:
                        int turned = Math.Min(short.MaxValue, -(short)(data[pos] | (data[pos + 1] << 8)));
                        data[pos] = (byte)turned;
                        data[pos + 1] = (byte)(turned >> 8);
                        break;
                }
            }
        }

        // A number for the place each vertex of the mesh is, read from the position
        // stream's raw values, so vertices with different attributes but the same
        // position get one number.

        private static int[] Weld(byte[][] streams, int[] strides, int vertices, Mesh source)
        {
            if (!source.HasVertexAttribute(VertexAttribute.Position))
                return null;
            int stream = source.GetVertexAttributeStream(VertexAttribute.Position);
            if (stream < 0 || stream >= streams.Length)
                return null;
            // FormatSize × dimension is the position's width in bytes: Float32 × 3 gives 12.
            int width = FormatSize(source.GetVertexAttributeFormat(VertexAttribute.Position)) * source.GetVertexAttributeDimension(VertexAttribute.Position);
            return Weld(streams[stream], vertices, strides[stream], source.GetVertexAttributeOffset(VertexAttribute.Position), width);
        }

        internal static int[] Weld(byte[] stream, int vertices, int stride, int offset, int bytes)
        {
            // The key holds at most 16 bytes, which covers up to 4 components of Float32. Vertices
            // weld only when their raw position bytes match exactly.
            if (bytes <= 0 || bytes > 16)
                return null;
            var found = new Dictionary<ValueTuple<ulong, ulong>, int>(vertices);
            var which = new int[vertices];
            for (int at = 0; at < vertices; at++)
            {
                ulong lower = 0;
                ulong upper = 0;
                int pos = at * stride + offset;
                for (int b = 0; b < bytes; b++)
                    if (b < 8)
                        lower |= (ulong)stream[pos + b] << (8 * b);
                    else
                        upper |= (ulong)stream[pos + b] << (8 * (b - 8));
                if (!found.TryGetValue((lower, upper), out int place))
                {
                    place = found.Count;
                    found[(lower, upper)] = place;
                }
                which[at] = place;
            }
            return which;
        }

        // For each triangle, whether to turn it. Triangles joined along shared edges
        // form parts; a part with open edges, at least one in OpenShare of all its
        // edges, is an open sheet and gets turned. A closed part is left as it was.

        internal static bool[] OpenTriangles(int[] indices, int start, int length, int lift, int[] weld)
        {
            int count = length / 3;
            var open = new long[3 * count];
            var covered = new int[3 * count];
            for (int at = 0; at < count; at++)
                for (int corner = 0; corner < 3; corner++)
                {
                    int a = weld[indices[start + 3 * at + corner] + lift];
                    int b = weld[indices[start + 3 * at + (corner + 1) % 3] + lift];
                    // The edge key packs the smaller weld number in the high 32 bits and the
                    // larger in the low ones, so both windings of a shared edge give one key. With
                    // a=7 and b=3 the key is (3 << 32) | 7.
                    open[3 * at + corner] = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    covered[3 * at + corner] = at;
                }
            // Keys are sorted together with their triangle numbers, so equal edges sit side by
            // side and each one still knows its triangle.
            Array.Sort(open, covered);
            var root = new int[count];
            for (int at = 0; at < count; at++)
                root[at] = at;
            for (int at = 1; at < open.Length; at++)
                if (open[at] == open[at - 1])
                {
                    int a = Find(root, covered[at - 1]);
                    int b = Find(root, covered[at]);
                    if (a != b)
                        root[Math.Max(a, b)] = Math.Min(a, b);
                }
            var edges = new int[count];
            var open1 = new int[count];
            // Each run of equal keys is one edge of the sub-mesh, counted once for its part.
            for (int at = 0; at < open.Length;)
            {
                int to = at + 1;
                while (to < open.Length && open[to] == open[at])
                    to++;
                int part = Find(root, covered[at]);
                edges[part]++;
                // An edge met exactly once belongs to one triangle only, so it is open. An edge
                // met two or more times counts as closed.
                open1[part] += to - at == 1 ? 1 : 0;
                at = to;
            }
            var turn = new bool[count];
            for (int at = 0; at < count; at++)
            {
                int part = Find(root, at);
                // A part is turned when it has at least one open edge and open × OpenShare ≥
                // edges. With 100 edges, 2 open edges give 100 ≥ 100 and the part is turned, while
                // 1 open edge gives 50 < 100 and it keeps its faces.
                turn[at] = open1[part] > 0 && !(open1[part] * OpenShare < edges[part]);
            }
            return turn;
        }

        private static int Find(int[] root, int t)
        {
            while (root[t] != t)
            {
                // Path halving points each visited node at its grandparent, which keeps later
                // finds short.
                root[t] = root[root[t]];
                t = root[t];
            }
            return t;
        }

        private static bool[] All(int count)
        {
            var turn = new bool[count];
            for (int at = 0; at < count; at++)
                turn[at] = true;
            return turn;
        }

        private static int FormatSize(VertexAttributeFormat format)
        {
            switch (format)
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

        // The source's index buffer, which arrived as bytes, read as 16-bit or 32-bit
        // indices, or null when it is shorter than asked for.

        internal static int[] Decode(byte[] raw, bool wide, int count)
        {
            int width = wide ? 4 : 2;
            if (raw is null || raw.Length < count * width)
                return null;
            var into = new int[count];
            for (int at = 0; at < count; at++)
            {
                int pos = at * width;
                // 16-bit indices are read little-endian and without sign, so values stay in 0 to
                // 65535.
                into[at] = wide ? BitConverter.ToInt32(raw, pos) : raw[pos] | (raw[pos + 1] << 8);
            }
            return into;
        }

        // The twin's index buffer. For each sub-mesh the source's triangles, then the
        // kept ones with their winding turned, on the second half of the vertices;
        // with where each sub-mesh starts and how long it is.

        internal static int[] Twinned(int[] source, int[] start, int[] length, int[] lift, bool[][] keep, int vertices, out int[] newStart, out int[] newLength, out int back)
        {
            int subs = start.Length;
            back = 0;
            for (int sub = 0; sub < subs; sub++)
                for (int at = 0; keep[sub] != null && at < keep[sub].Length; at++)
                    back += keep[sub][at] != false ? 1 : 0;
            int size = 3 * back;
            for (int sub = 0; sub < subs; sub++)
                size += length[sub];
            var into = new int[size];
            newStart = new int[subs];
            newLength = new int[subs];
            int put = 0;
            for (int sub = 0; sub < subs; sub++)
            {
                newStart[sub] = put;
                for (int at = 0; at < length[sub]; at++)
                    into[put++] = source[start[sub] + at] + lift[sub];
                for (int at = 0; keep[sub] != null && at < keep[sub].Length; at++)
                    if (keep[sub][at])
                    {
                        int corner = start[sub] + 3 * at;
                        // The order corner 0, 2, 1 reverses the winding. Adding vertices points
                        // the copy at the second half, where the normals are turned.
                        into[put++] = source[corner] + lift[sub] + vertices;
                        into[put++] = source[corner + 2] + lift[sub] + vertices;
                        into[put++] = source[corner + 1] + lift[sub] + vertices;
                    }
                newLength[sub] = put - newStart[sub];
            }
            return into;
        }

        // Where a vertex attribute is kept: the stream it is in, the offset within a
        // vertex, the components to negate and the format they are stored in.

        internal struct Flip
        {
            internal int Stream;
            internal int Offset;
            internal int First;
            internal int Count;
            internal VertexAttributeFormat Format;
        }
    }
}
