/*
 * Rebuilds tree trunk meshes and moves tree parts so forest trees follow a chain's vertical
 * growth, and plans how forest spawners are remapped. ForestTrees walks the tree spawners of a
 * segment and hands each tree to StretchTree, which finds its trunk mesh, gets a stretched copy
 * from StretchedMesh and then lifts the parts above the bend. StretchedMesh reads vertex data from
 * the live mesh (ReadTree) or from disk (DiskTree), stretches it with TrunkStretch and builds a
 * new mesh with ToTreeMesh, caching results in a dictionary shared across one ForestTrees pass.
 * DecodeTree turns a serialized mesh record into a TreeMesh. GrowForest collects spawners by path
 * key and dispatches to GrowForestUp or SquashForest depending on the sign of the growth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Returns null for a compressed mesh, a mesh with no vertices, one with no position
        /// channel, or one with any submesh that is not triangles.
        /// </summary>
        private static TreeMesh DecodeTree(FinalAscentDiskFile file, long pid)
        {
            Dictionary<string, object> root = file.Read(pid);
            if (FinalAscentDiskData.I(root, "m_MeshCompression") != 0) return null;
            Dictionary<string, object> vd = FinalAscentDiskData.Map(root, "m_VertexData");
            int count = (int)FinalAscentDiskData.L(vd, "m_VertexCount");
            object[] chans = FinalAscentDiskData.List(vd, "m_Channels");
            byte[] data = FinalAscentDiskData.Bytes(vd, "m_DataSize");
            // Empty inline vertex data means the bytes come from the external stream named by
            // path, offset and size.
            if (data.Length == 0)
            {
                // Streamed meshes: the vertex data lives in m_StreamData.
                Dictionary<string, object> s = FinalAscentDiskData.Map(root, "m_StreamData");
                data = FinalAscentDiskFile.Stream(
                    FinalAscentDiskData.S(s, "path"), FinalAscentDiskData.L(s, "offset"), FinalAscentDiskData.L(s, "size"));
            }
            if (count == 0) return null;
            // The number of streams is one more than the highest stream index used by any channel
            // with a nonzero dimension (the low four bits of "dimension").
            int streams = 0;
            foreach (object o in chans)
                if ((FinalAscentDiskData.I(o, "dimension") & 0xF) > 0)
                    streams = Math.Max(streams, FinalAscentDiskData.I(o, "stream") + 1);
            int[] stride = new int[streams], start = new int[streams];
            int pos = 0;
            // Streams sit back to back in the buffer. Each stride is the sum of dimension times
            // format width over that stream's channels, and each following stream starts on a
            // 16-byte boundary. Example: 3 vertices with stride 12 end at 36, which rounds up to
            // 48, so stream 1 starts at 48.
            for (int s = 0; s < streams; s++)
            {
                foreach (object o in chans)
                {
                    int d = FinalAscentDiskData.I(o, "dimension") & 0xF;
                    if (d == 0 || FinalAscentDiskData.I(o, "stream") != s) continue;
                    stride[s] += d * FormatBytes[FinalAscentDiskData.I(o, "format")];
                }
                start[s] = pos;
                pos += count * stride[s];
                pos = (pos + 15) & ~15;
            }

            TreeMesh m = new TreeMesh
            {
                Name = FinalAscentDiskData.S(root, "m_Name"),
            };
            // The channel index fixes the attribute: 0 position, 1 normal, 2 tangent, 3 color and
            // 4 to 7 the four UV sets. Channels past the eighth are ignored.
            for (int c = 0; c < chans.Length && c < 8; c++)
            {
                var ch = chans[c];
                int dim = FinalAscentDiskData.I(ch, "dimension") & 0xF;
                if (dim == 0) continue;
                int s = FinalAscentDiskData.I(ch, "stream");
                float[] vals = DecodeChannel(data, start[s], stride[s],
                    FinalAscentDiskData.I(ch, "offset"), FinalAscentDiskData.I(ch, "format"), dim, count);
                switch (c)
                {
                    case 0: m.V = Vectors3(vals, dim, count); break;
                    case 1: m.N = Vectors3(vals, dim, count); break;
                    case 2: m.T = Vectors4(vals, dim, count); break;
                    case 3:
                        Vector4[] cc = Vectors4(vals, dim, count);
                        m.C = new Color[count];
                        for (int i = 0; i < count; i++) m.C[i] = new Color(cc[i].x, cc[i].y, cc[i].z, cc[i].w);
                        break;
                    default:
                        Vector2[] u = new Vector2[count];
                        // UVs keep only the first two components, and a one-component channel gets
                        // y = 0.
                        for (int i = 0; i < count; i++) u[i] = new Vector2(vals[i * dim], dim > 1 ? vals[i * dim + 1] : 0f);
                        m.Uv[c - 4] = u;
                        break;
                }
            }
            if (m.V == null) return null;
            // A nonzero index format means 32-bit indices. Otherwise indices are 16-bit unsigned.
            bool wide = FinalAscentDiskData.I(root, "m_IndexFormat") != 0;
            byte[] raw = FinalAscentDiskData.Bytes(root, "m_IndexBuffer");
            int idxBytes = wide ? 4 : 2;
            foreach (object sm in FinalAscentDiskData.List(root, "m_SubMeshes"))
            {
                if (FinalAscentDiskData.I(sm, "topology") != 0) return null; // triangles only
                // firstByte is a byte offset, so dividing by the index width gives the first index
                // position.
                int first = (int)(FinalAscentDiskData.L(sm, "firstByte") / idxBytes);
                int n = (int)FinalAscentDiskData.L(sm, "indexCount");
                int baseV = (int)FinalAscentDiskData.L(sm, "baseVertex");
                int[] tris = new int[n];
                for (int i = 0; i < n; i++)
                {
                    int off = (first + i) * idxBytes;
                    // baseVertex is added to every index, so the stored triangles point straight
                    // at the shared vertex array.
                    tris[i] = (wide ? BitConverter.ToInt32(raw, off) : BitConverter.ToUInt16(raw, off)) + baseV;
                }
                m.Sub.Add(tris);
            }
            return m;
        }

        /// <summary>
        /// Produces count times dim floats, vertex by vertex. Component d of vertex i is read at
        /// start + i * stride + offset + d * width. Format 0 is float, 1 is half, 2 to 5 are
        /// normalized 8- and 16-bit values, 6 to 10 are integers converted as they are, and any
        /// other format reads as a signed 32-bit integer.
        /// </summary>
        private static float[] DecodeChannel(byte[] data, int start, int stride, int offset, int format, int dim, int count)
        {
            float[] v = new float[count * dim];
            int w = FormatBytes[format];
            for (int i = 0; i < count; i++)
            {
                int o = start + i * stride + offset;
                for (int d = 0; d < dim; d++)
                {
                    int p = o + d * w;
                    float val;
                    switch (format)
                    {
                        case 0: val = BitConverter.ToSingle(data, p); break;
                        case 1: val = HalfToFloat(BitConverter.ToUInt16(data, p)); break;
                        case 2: val = data[p] / 255f; break;
                        // Signed normalized values are clamped so that -128 maps to -1 like -127.
                        case 3: val = Math.Max((sbyte)data[p] / 127f, -1f); break;
                        case 4: val = BitConverter.ToUInt16(data, p) / 65535f; break;
                        case 5: val = Math.Max(BitConverter.ToInt16(data, p) / 32767f, -1f); break;
                        case 6: val = data[p]; break;
                        case 7: val = (sbyte)data[p]; break;
                        case 8: val = BitConverter.ToUInt16(data, p); break;
                        case 9: val = BitConverter.ToInt16(data, p); break;
                        case 10: val = BitConverter.ToUInt32(data, p); break;
                        default: val = BitConverter.ToInt32(data, p); break;
                    }
                    v[i * dim + d] = val;
                }
            }
            return v;
        }

        /// <summary>
        /// Converts IEEE half bits to single bits. The exponent is rebiased by 112 (127 - 15) and
        /// the mantissa is moved up 13 bits. Subnormals are normalized first: for h = 1 the
        /// mantissa shifts ten times to reach 0x400 and exp ends at -9, giving a single exponent
        /// field of 103, that is 2^-24. Exponent 31 keeps infinity and NaN.
        /// </summary>
        private static float HalfToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exp = (h >> 10) & 0x1F, man = h & 0x3FF;
            int f;
            if (exp == 0)
            {
                if (man == 0) f = sign << 31;
                else
                {
                    exp = 1;
                    while ((man & 0x400) == 0) { man <<= 1; exp--; }
                    man &= 0x3FF;
                    f = (sign << 31) | ((exp + 112) << 23) | (man << 13);
                }
            }
            else if (exp == 31) f = (sign << 31) | 0x7F800000 | (man << 13);
            else f = (sign << 31) | ((exp + 112) << 23) | (man << 13);
            // The int bits are reinterpreted as a float through a byte round trip, not converted
            // numerically.
            return BitConverter.ToSingle(BitConverter.GetBytes(f), 0);
        }

        /// <summary>
        /// Missing y or z components become 0.
        /// </summary>
        private static Vector3[] Vectors3(float[] v, int dim, int count)
        {
            Vector3[] r = new Vector3[count];
            for (int i = 0; i < count; i++)
                r[i] = new Vector3(v[i * dim], dim > 1 ? v[i * dim + 1] : 0f, dim > 2 ? v[i * dim + 2] : 0f);
            return r;
        }

        /// <summary>
        /// Missing y and z become 0 and a missing w becomes 1.
        /// </summary>
        private static Vector4[] Vectors4(float[] v, int dim, int count)
        {
            Vector4[] r = new Vector4[count];
            for (int i = 0; i < count; i++)
                r[i] = new Vector4(v[i * dim], dim > 1 ? v[i * dim + 1] : 0f,
                    dim > 2 ? v[i * dim + 2] : 0f, dim > 3 ? v[i * dim + 3] : 1f);
            return r;
        }

        /// <summary>
        /// Does nothing when the segment is missing or there is no growth. With positive growth
        /// every tree gets the full shift. With negative growth TreeShift picks a per-tree shift
        /// from how far the tree sits above the chain root and how tall it is. The fingerprint
        /// starts from the layout kind and shift and folds in each stretched tree's print.
        /// </summary>
        private static void ForestTrees(ChainInstance place, ForestLayout lay, string[] names)
        {
            float shift = place.Grow.y;
            Transform root = place.Root.transform;
            Transform segment = root.Find(lay.Segment);
            if (segment == null || shift == 0f) return;
            float rootY = root.position.y;
            var made = new Dictionary<string, Mesh>(StringComparer.Ordinal);
            int trees = 0, done = 0, skip = 0;
            uint print = Print(lay.Kind, shift);
            foreach (PropSpawner sp in segment.GetComponentsInChildren<PropSpawner>(true))
            {
                // Only spawners that are active up to the root and whose names match the given
                // tree names count.
                if (!ActiveUnder(sp.transform, root) || !TreeSpawner(sp.transform, names)) continue;
                // Each direct child of a spawner is one tree.
                foreach (Transform tree in sp.transform)
                {
                    trees++;
                    float d;
                    if (shift > 0f) d = shift;
                    else
                    {
                        float underground = tree.position.y - rootY;
                        float above = TopOf(tree) - tree.position.y;
                        d = TreeShift(underground, above, shift);
                    }
                    // A tree with zero shift is counted in the total but neither stretched nor
                    // skipped.
                    if (d == 0f) continue;
                    uint one;
                    if (StretchTree(tree, d, made, out one)) { done++; print = Print(print, one); }
                    else skip++;
                }
            }
            // The mesh count includes cached failures, which are stored as null entries.
            LogPrint(place, string.Format("trees {0} trunks {1} skipped {2} meshes {3}", trees, done, skip, made.Count), print);
        }

        /// <summary>
        /// Checks activeSelf on the part and each ancestor below root, not root itself. If root is
        /// not an ancestor, the walk goes up to the scene top.
        /// </summary>
        private static bool ActiveUnder(Transform part, Transform root)
        {
            for (Transform t = part; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// A node counts as packed when its plain name ends in "(Clone)" or " (spawner)", or when
        /// it carries a LevelGenStep.
        /// </summary>
        private static bool Packed(Transform part)
        {
            string n = FinalAscentNames.Plain(part.name);
            return n.EndsWith("(Clone)", StringComparison.Ordinal)
                || n.EndsWith(" (spawner)", StringComparison.Ordinal)
                || part.GetComponent<LevelGenStep>() != null;
        }

        /// <summary>
        /// Everything from the first '~' is dropped, then the name is trimmed and leading dashes
        /// and spaces are removed before an exact match. For example "- Palm ~3" becomes "Palm".
        /// </summary>
        private static bool TreeSpawner(Transform spawner, string[] names)
        {
            string n = FinalAscentNames.Plain(spawner.name); int t = n.IndexOf('~');
            if (t >= 0) n = n.Substring(0, t);
            n = n.Trim().TrimStart('-', ' ');
            foreach (string m in names) if (n == m) return true;
            return false;
        }

        /// <summary>
        /// Returns the highest world y among the eight bound corners of every shared mesh under the
        /// tree, inactive children included, but never less than the tree's pivot height.
        /// </summary>
        private static float TopOf(Transform tree)
        {
            float top = tree.position.y;
            foreach (MeshFilter mf in tree.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                Matrix4x4 m = mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                    top = Mathf.Max(top, m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).y);
            }
            return top;
        }

        // Stretches every trunk renderer of the tree and lifts the parts above the
        // bend with the branches.
        private static bool StretchTree(Transform tree, float worldShift, Dictionary<string, Mesh> made, out uint print)
        {
            // The trunk is the first MeshFilter in hierarchy order whose mesh name exactly matches
            // a known trunk kind, and that kind drives the rest.
            print = 0u;
            MeshFilter src = null;
            TrunkKind kind = null;
            foreach (MeshFilter mf in tree.GetComponentsInChildren<MeshFilter>(true))
            {
                kind = KindOf(mf.sharedMesh);
                if (kind != null) { src = mf; break; }
            }
            if (src == null) return false;
            Matrix4x4 toW = src.transform.localToWorldMatrix;
            Vector3 axis = toW.MultiplyVector(Axis(kind.Axis));
            float rise = axis.y;
            // The trunk axis must point mostly upward: its world y must exceed half its length,
            // roughly within 60 degrees of vertical. Trees leaning further, or pointing down, are
            // skipped.
            if (rise <= 0.5f * axis.magnitude) return false;
            float trunk = TrunkUnits(worldShift, rise);
            // Shortening is capped at 90 percent of the trunk's Low-to-High span. For Low 0 and
            // High 10 the stretch cannot go below -9 units.
            trunk = Mathf.Max(trunk, -0.9f * (kind.High - kind.Low));
            if (trunk == 0f) return false;
            Matrix4x4 toLocal = toW.inverse;

            var renderers = new List<KeyValuePair<Component, Mesh>>();
            // Collects every MeshFilter and MeshCollider that uses the trunk mesh or one of its
            // "_LOD" variants in the same world frame as the trunk. Nothing is changed until all
            // replacement meshes exist, so one failed mesh leaves the whole tree as it was.
            foreach (Component cmp in tree.GetComponentsInChildren<Component>(true))
            {
                Mesh src_m = (cmp as MeshFilter)?.sharedMesh ?? (cmp as MeshCollider)?.sharedMesh;
                if (src_m == null || !SameTrunk(src_m.name, kind.Mesh)) continue;
                if (!SameFrame(cmp.transform.localToWorldMatrix, toW)) continue;
                Mesh m = StretchedMesh(src_m, kind, trunk, made);
                if (m == null) return false;
                renderers.Add(new KeyValuePair<Component, Mesh>(cmp, m));
            }

            // Swap trunks first, then carry the parts above the bend; swapped
            // renderers stay put.
            HashSet<Transform> swapped = new HashSet<Transform>();
            foreach (var r in renderers)
            {
                if (r.Key is MeshFilter f) f.sharedMesh = r.Value;
                else if (r.Key is MeshCollider c) { c.sharedMesh = null; c.sharedMesh = r.Value; }
                swapped.Add(r.Key.transform);
            }
            int n = renderers.Count;

            HashSet<Transform> cut = new HashSet<Transform>();
            // The trunk transform and its ancestors up to the tree hold the trunk itself and must
            // not be moved.
            for (Transform t = src.transform; t != null && t != tree.parent; t = t.parent) cut.Add(t);

            List<Transform> axle = new List<Transform>();
            PreOrder(tree, tree, axle, cut);
            // World positions are captured before anything moves, and each node is later set to
            // its own captured position plus its offset, so a child is never moved twice through
            // its parent.
            Vector3[] pivotWorld = new Vector3[axle.Count];
            for (int i = 0; i < axle.Count; i++) pivotWorld[i] = axle[i].position;
            int shifted = 0;
            for (int i = 0; i < axle.Count; i++)
            {
                Transform t = axle[i];
                if (cut.Contains(t)) continue;
                // u is the node's pivot along the trunk axis in trunk-local space. The offset is 0
                // at or below Low, the full stretch at or above High, and linear in between. For
                // Low 2, High 6 and a stretch of 3, u = 4 gives 1.5.
                float u = toLocal.MultiplyPoint3x4(pivotWorld[i])[kind.Axis];
                float withBranches = swapped.Contains(t) ? 0f
                    : u <= kind.Low ? 0f : u >= kind.High ? trunk : (u - kind.Low) / (kind.High - kind.Low) * trunk;
                // The axis is the trunk's local unit axis mapped to world space, so multiplying it
                // by local units gives the world displacement.
                var w = pivotWorld[i] + axis * withBranches;
                if (t.position != w) t.position = w;
                if (withBranches != 0f) shifted++;
            }
            // LOD bounds are refreshed after the moves so culling matches the new shape.
            foreach (LODGroup g in tree.GetComponentsInChildren<LODGroup>(true))
                g.RecalculateBounds();
            // The stretch goes into the fingerprint in quarter units, rounded, together with the
            // counts of swapped renderers, shifted nodes and visited nodes.
            print = Print(kind.Mesh, Mathf.RoundToInt(trunk / 0.25f), n, shifted, axle.Count);
            return true;
        }

        /// <summary>
        /// Axis 0 is x, 1 is y and any other value is z.
        /// </summary>
        private static Vector3 Axis(int axis)
        {
            switch (axis) { case 1: return Vector3.up; case 0: return Vector3.right; default: return Vector3.forward; }
        }

        private static TrunkKind KindOf(Mesh mesh)
        {
            if (mesh == null) return null;
            foreach (TrunkKind k in TrunkKinds) if (mesh.name == k.Mesh) return k;
            return null;
        }

        /// <summary>
        /// Matches the trunk name exactly or the trunk name followed by "_LOD" and any suffix.
        /// </summary>
        private static bool SameTrunk(string name, string trunk)
        {
            return name == trunk || name.StartsWith(trunk + "_LOD", StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares all 16 matrix entries with a relative tolerance of 0.001 times (1 + |b|).
        /// </summary>
        private static bool SameFrame(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
                if (Mathf.Abs(a[i] - b[i]) > 0.001f * (1f + Mathf.Abs(b[i]))) return false;
            return true;
        }

        // Pre-order; packed subtrees (clones, spawners, level steps) are skipped
        // and their parents stay put.
        private static bool PreOrder(Transform node, Transform tree, List<Transform> into, HashSet<Transform> keep)
        {
            // A packed node returns true without being listed, so its parent is added to the keep
            // set and stays put.
            if (node != tree && Packed(node)) return true;
            into.Add(node);
            bool kept = false;
            for (int i = 0; i < node.childCount; i++) kept |= PreOrder(node.GetChild(i), tree, into, keep);
            if (kept) keep.Add(node);
            return kept;
        }

        /// <summary>
        /// The cache key joins the mesh name with the round-trip text of the stretch, so trees with
        /// the same trunk and stretch share one mesh. Failures are cached as null, so each key
        /// warns only once. Only the exact trunk mesh, not an LOD variant, passes the kind's known
        /// id to the disk lookup.
        /// </summary>
        private static Mesh StretchedMesh(Mesh source, TrunkKind kind, float units, Dictionary<string, Mesh> made)
        {
            string key = source.name + "|" + units.ToString("R", CultureInfo.InvariantCulture);
            Mesh m;
            if (made.TryGetValue(key, out m)) return m;
            TreeMesh d = source.isReadable ? ReadTree(source) : DiskTree(source.name, source.name == kind.Mesh ? kind.Known : 0L);
            if (d == null)
            {
                // No guess either: the tree stays exactly as the level has it.
                Plugin.Log.LogWarning("[FinalAscent] Grow: trunk mesh '" + source.name + "' has no readable data - tree left as it is.");
                made[key] = null;
                return null;
            }
            TreeMesh grown;
            TrunkStretch(d, kind.Axis, kind.Low, kind.High, units, out grown);
            // The new mesh keeps the source name with a " TFA_Trunk" suffix.
            m = ToTreeMesh(grown, source.name + " TFA_Trunk");
            made[key] = m;
            return m;
        }

        /// <summary>
        /// Normals, tangents, colors and each UV set are kept only when their length equals the
        /// vertex count. Any non-triangle submesh makes the result null.
        /// </summary>
        private static TreeMesh ReadTree(Mesh mesh)
        {
            var d = new TreeMesh { Name = mesh.name, V = mesh.vertices };
            Vector3[] n = mesh.normals;
            Vector4[] tg = mesh.tangents;
            Color[] c = mesh.colors;
            d.N = n != null && n.Length == d.V.Length ? n : null;
            d.T = tg != null && tg.Length == d.V.Length ? tg : null;
            d.C = c != null && c.Length == d.V.Length ? c : null;
            var uv = new List<Vector2>();
            for (int ch = 0; ch < 4; ch++) { uv.Clear(); mesh.GetUVs(ch, uv); d.Uv[ch] = uv.Count == d.V.Length ? uv.ToArray() : null; }
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) return null;
                d.Sub.Add(mesh.GetTriangles(sub));
            }
            return d;
        }

        /// <summary>
        /// Returns null when there are no vertices or no submeshes. Above 65000 vertices the mesh
        /// switches to 32-bit indices. Triangles are set without bounds, and bounds are computed
        /// once at the end. Normals are recalculated only when none were supplied.
        /// </summary>
        private static Mesh ToTreeMesh(TreeMesh d, string name)
        {
            if (d?.V == null || d.Sub.Count == 0) return null;
            var m = new Mesh { name = name };
            if (d.V.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = d.V;
            if (d.N != null) m.normals = d.N;
            if (d.T != null) m.tangents = d.T;
            if (d.C != null) m.colors = d.C;
            for (int c = 0; c < 4; c++) if (d.Uv[c] != null) m.SetUVs(c, d.Uv[c]);
            m.subMeshCount = d.Sub.Count;
            for (int s = 0; s < d.Sub.Count; s++) m.SetTriangles(d.Sub[s], s, false);
            if (d.N == null) m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Only shrinking (negative dH) changes anything, so zero, positive or NaN dH returns y.
        /// Heights in the band from ForestSliceLow up to ForestSliceLow + (14 - dH) are squeezed
        /// into 14 units, and heights above it drop by -dH. Example with dH = -6: the band is 20
        /// units tall, so ForestSliceLow + 10 maps to ForestSliceLow + 7, and the band top lands
        /// exactly where the plain shift starts.
        /// </summary>
        internal static float ForestSquash(float y, float dH)
        {
            if (!(dH < 0f) || y <= ForestSliceLow) return y;
            float cut = 14f - dH;
            if (y <= ForestSliceLow + cut)
                return ForestSliceLow + (y - ForestSliceLow) * (14f / cut);
            return y + dH;
        }

        // Exact inverse of ForestSquash.
        internal static float ForestUnsquash(float y, float dH)
        {
            if (!(dH < 0f) || y <= ForestSliceLow) return y;
            float cut = 14f - dH;
            // Heights inside the squeezed band are stretched back by cut / 14, and heights above
            // it are raised by -dH.
            if (y <= 292f) return ForestSliceLow + (y - ForestSliceLow) * (cut / 14f);
            return y - dH;
        }

        /// <summary>
        /// Negative or NaN dH goes through ForestSquash. Otherwise only heights above cut move, by
        /// dH.
        /// </summary>
        internal static float ForestMap(float y, float cut, float dH)
        {
            if (!(dH >= 0f)) return ForestSquash(y, dH);
            return y > cut ? y + dH : y;
        }

        /// <summary>
        /// Spawners whose Fa is at least 0.98, or any non-shrinking growth, stay at the foot.
        /// Otherwise the plan splits count into an original part (count times Fa), a band part
        /// scaled by (296 + dH) / 296, and a top part (count times 1 - Fb). Each part is rounded
        /// and capped at count. For dH = -37 the scale is 0.875.
        /// </summary>
        internal static SquashSplit SquashPlan(SpawnerRow row, int count, float dH)
        {
            var plan = new SquashSplit { BandMin = ForestBandLow, BandMax = ForestBandHigh + dH, TopMin = ForestBandHigh + dH };
            if (row.Fa >= 0.98f || !(dH < 0f)) { plan.Foot = true; return plan; }
            float shrink = (296 + dH) / 296f;
            plan.Original = Mathf.Min(count, Mathf.RoundToInt(count * row.Fa));
            if (!float.IsNaN(row.Y50))
            {
                plan.Band = Mathf.Min(count, Mathf.RoundToInt(count * shrink * (row.Fb - row.Fa)));
                // The band shift is how far ForestSquash moves the row's Y50 height, passed
                // through Round16. A NaN Y50 leaves the band count and shift unset.
                plan.BandShift = Round16(ForestSquash(row.Y50, dH) - row.Y50);
            }
            if (row.Fb < 0.98f) plan.Top = Mathf.Min(count, Mathf.RoundToInt(count * (1f - row.Fb)));
            return plan;
        }

        /// <summary>
        /// Passes a null plan through. When cap is set, each band's count is clamped to count and
        /// written back into the list.
        /// </summary>
        internal static WindowSplit ForestWindow(SpawnerRow row, float cut, float dH, int count, StairPlan stairs = null, bool cap = true)
        {
            WindowSplit plan = WindowPlan(cut, dH, row.F, row.Rho, count, float.NaN, stairs != null ? stairs.Bound : null);
            if (plan == null) return null;
            for (int i = 0; cap && i < plan.Bands.Count; i++)
            {
                BandTile tile = plan.Bands[i];
                tile.Count = Mathf.Min(tile.Count, count);
                plan.Bands[i] = tile;
            }
            return plan;
        }

        /// <summary>
        /// Builds a slash-separated path of plain names from just below from down to leaf. A node
        /// gets "#k" when k earlier siblings share its plain name, so the second "Palm" under one
        /// parent becomes "Palm#1". If from is not an ancestor, the path runs to the scene root.
        /// </summary>
        internal static string ForestKey(Transform from, Transform leaf)
        {
            var parts = new List<string>();
            for (Transform t = leaf; t != null && t != from; t = t.parent)
            {
                string n = FinalAscentNames.Plain(t.name);
                int twin = 0;
                Transform parent = t.parent;
                if (parent != null)
                {
                    for (int i = 0; i < t.GetSiblingIndex(); i++)
                        if (FinalAscentNames.Plain(parent.GetChild(i).name) == n) twin++;
                }
                parts.Add(twin > 0 ? n + "#" + twin.ToString(CultureInfo.InvariantCulture) : n);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Runs only for Tropics or Roots chains grown past 100 percent, and only when the layout's
        /// segment exists.
        /// </summary>
        internal static void ForestLedges(ChainInstance place)
        {
            if (place == null || place.Percent <= 100 || place.Root == null
                || (place.Kind != ChainKind.Tropics && place.Kind != ChainKind.Roots)) return;
            ForestLayout lay = place.Kind == ChainKind.Roots ? Roots : Tropics;
            Transform segment = place.Root.transform.Find(lay.Segment);
            if (segment == null) return;
            Plugin.Log.LogInfo(string.Format("{0} Grow {1} slot {2} p{3:000}: {4} kit on ", Tag, place.Kind, place.Index + 1, place.Percent, place.Kind)
                + string.Format("{0} stair ledges.", DressLedges(place, segment)));
        }

        /// <summary>
        /// Missing segment, wall or camp throws through Need, while the statue is optional. With
        /// positive growth, unknown keys that are repeated foot-floor names are removed from the
        /// warning list, because they stay at the foot anyway. Each log lists only the first few
        /// keys.
        /// </summary>
        private static void GrowForest(ChainInstance place, int percent, ForestLayout lay)
        {
            float shift = place.Grow.y;
            if (shift == 0f)
            {
                Plugin.Log.LogWarning(string.Format("{0} Grow {1} slot {2} p{3:000}: no growth step - unchanged.", Tag, place.Kind, place.Index + 1, percent));
                return;
            }
            Transform root = place.Root.transform;
            Transform segment = Need(root, lay.Segment);
            Transform wall = Need(root, lay.Wall);
            Transform camp = Need(root, lay.Camp);
            Transform statue = root.Find(lay.Statue);
            List<string> unknown;
            List<ForestSpawner> spawners = CollectForest(segment, statue, lay, out unknown);
            if (shift > 0f)
            {
                List<string> twins = unknown.FindAll(key => FootTwin(lay, key));
                if (twins.Count > 0)
                {
                    unknown.RemoveAll(key => FootTwin(lay, key));
                    Plugin.Log.LogInfo(string.Format("{0} Grow {1} slot {2}: {3} floor spawner(s) with a repeated ", Tag, place.Kind, place.Index + 1, twins.Count)
                        + "name stay at the foot like their namesakes: " + string.Join(", ", twins.GetRange(0, Math.Min(8, twins.Count))) + ".");
                }
            }
            if (unknown.Count > 0)
            {
                Plugin.Log.LogWarning(string.Format("{0} Grow {1} slot {2}: {3} spawner(s) not in the table stay ", Tag, place.Kind, place.Index + 1, unknown.Count)
                    + "untouched: " + string.Join(", ", unknown.GetRange(0, Math.Min(6, unknown.Count))) + ".");
            }
            // Positive growth goes to GrowForestUp, and negative growth goes to SquashForest.
            if (shift > 0f)
            {
                GrowForestUp(place, lay, root, wall, camp, statue, spawners, shift);
                return;
            }
            SquashForest(place, lay, root, wall, camp, statue, spawners, shift);
        }

        /// <summary>
        /// True only when the layout does not remap the foot, the key's last segment carries a "#n"
        /// suffix (not at position 0), and the key without the suffix is a known floor row with F
        /// at least 0.98.
        /// </summary>
        private static bool FootTwin(ForestLayout lay, string key)
        {
            int hash = key.LastIndexOf('#');
            SpawnerRow row;
            return !lay.RemapFoot && hash > 0 && key.IndexOf('/', hash) < 0
                && lay.Rows.TryGetValue(key.Substring(0, hash), out row)
                && row.Role == SpawnRole.Floor && row.F >= 0.98f;
        }

        private static Transform Need(Transform root, string path)
        {
            Transform t = root.Find(path);
            if (t == null) throw new InvalidOperationException("'" + path + "' not found under '" + root.name + "'");
            return t;
        }

        /// <summary>
        /// Spawners under the statue and spawners nested inside another spawner are skipped.
        /// Unknown keys are still returned, with a null row, and are also reported in unknown.
        /// </summary>
        private static List<ForestSpawner> CollectForest(Transform segment, Transform statue, ForestLayout lay, out List<string> unknown)
        {
            var list = new List<ForestSpawner>();
            unknown = new List<string>();
            foreach (PropSpawner sp in segment.GetComponentsInChildren<PropSpawner>(true))
            {
                if (statue != null && sp.transform.IsChildOf(statue)) continue;
                if (InsideSpawner(sp.transform, segment)) continue;
                string key = ForestKey(segment, sp.transform);
                SpawnerRow row;
                if (lay.Rows.TryGetValue(key, out row))
                    list.Add(new ForestSpawner { Spawner = sp, Row = row });
                else
                {
                    unknown.Add(key);
                    list.Add(new ForestSpawner { Spawner = sp, Row = null });
                }
            }
            return list;
        }

        /// <summary>
        /// Checks only the ancestors between the spawner and the segment, not the spawner itself.
        /// </summary>
        private static bool InsideSpawner(Transform spawner, Transform segment)
        {
            for (Transform t = spawner.parent; t != null && t != segment; t = t.parent)
                if (t.GetComponent<PropSpawner>() != null) return true;
            return false;
        }

        /// <summary>
        /// Returns the child count before clearing, and calls Clear only when there are children.
        /// </summary>
        private static int ClearBaked(PropSpawner spawner)
        {
            int children = spawner.transform.childCount;
            if (children > 0) spawner.Clear();
            return children;
        }
    }
}
