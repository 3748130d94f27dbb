/*
 * Holds the data types and helper routines for reshaping meshes and laying out rest spots.
 * KilnPart copies a Unity mesh into per-vertex lists, appends blended vertices through Lerp, Mid
 * and Centre, and rebuilds a mesh with ToMesh. RestSoup buckets world-space triangles into an
 * 8-unit grid so that Cast tests only the triangles in cells near a ray. RestSite converts 2D
 * layout spots into world positions and chooses roof post spots. KilnRelief samples seeded
 * periodic noise by angle and height to produce relief offsets, shading factors and vein
 * placement, while most of the other types only hold values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// Pairs a transform with its reverse and caches the length of the transform's first column,
    /// which is its scale along x.
    /// </summary>
    internal struct KilnFrame
    {
        internal Matrix4x4 ToAxis;

        internal Matrix4x4 FromAxis;

        internal float Scale;

        internal KilnFrame(Matrix4x4 to, Matrix4x4 from)
        {
            ToAxis = to;
            FromAxis = from;
            // The first column (m00, m10, m20) is where a unit x vector lands, so its length is
            // the x scale. An identity matrix gives 1.
            Scale = new Vector3(to.m00, to.m10, to.m20).magnitude;
        }

        /// <summary>
        /// Returns only the y component of ToAxis applied to p as a point, including the m13
        /// translation, without computing the full product.
        /// </summary>
        internal float Y(Vector3 p)
        {
            return ToAxis.m10 * p.x + ToAxis.m11 * p.y + ToAxis.m12 * p.z + ToAxis.m13;
        }
    }

    /// <summary>
    /// Holds editable copies of a mesh's vertex streams. Every non-null list stays the same length
    /// as P, because the vertex-adding methods append one entry to each of them.
    /// </summary>
    internal sealed class KilnPart
    {
        internal List<Vector3> P;

        internal List<Vector3> N;

        internal List<Vector4> T;

        /// <summary>
        /// Holds one list for each of the eight UV channels, widened to Vector4. A channel the mesh
        /// lacks stays null.
        /// </summary>
        internal List<Vector4>[] Uv = new List<Vector4>[8];

        /// <summary>
        /// Holds the component count each UV channel had in the source mesh, so ToMesh can write it
        /// back at the same width.
        /// </summary>
        internal int[] UvSize = new int[8];

        internal List<Color> C;

        internal int[][] Subs;

        internal IndexFormat Format;

        internal bool Changed;

        /// <summary>
        /// Normals and tangents are kept only when their count matches the vertex count. Otherwise
        /// they stay null and later edits skip them. UVs and colours are read only when the mesh
        /// declares the attribute.
        /// </summary>
        internal static KilnPart Read(Mesh mesh)
        {
            KilnPart kilnPart = new KilnPart();
            kilnPart.P = new List<Vector3>(mesh.vertices);
            kilnPart.Subs = new int[mesh.subMeshCount][];
            kilnPart.Format = mesh.indexFormat;
            Vector3[] normals = mesh.normals;
            Vector4[] tangents = mesh.tangents;
            kilnPart.N = ((normals != null && normals.Length == kilnPart.P.Count) ? new List<Vector3>(normals) : null);
            kilnPart.T = ((tangents != null && tangents.Length == kilnPart.P.Count) ? new List<Vector4>(tangents) : null);
            for (int i = 0; i < 8; i++)
            {
                if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0 + i))
                {
                    kilnPart.Uv[i] = new List<Vector4>();
                    mesh.GetUVs(i, kilnPart.Uv[i]);
                    kilnPart.UvSize[i] = mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0 + i);
                }
            }
            if (mesh.HasVertexAttribute(VertexAttribute.Color))
            {
                kilnPart.C = new List<Color>();
                mesh.GetColors(kilnPart.C);
            }
            for (int j = 0; j < kilnPart.Subs.Length; j++)
            {
                // Each submesh's triangle index array is stored separately so that ToMesh can
                // restore the submesh layout.
                kilnPart.Subs[j] = mesh.GetTriangles(j);
            }
            return kilnPart;
        }

        internal Mesh ToMesh(string name)
        {
            // Uses 16-bit indices only when at most 65535 vertices fit and the source was not
            // 32-bit. For example, 70000 vertices, or any source that was UInt32, gives UInt32.
            Mesh obj = new Mesh
            {
                name = name,
                indexFormat = ((P.Count <= 65535 && Format != IndexFormat.UInt32) ? IndexFormat.UInt16 : IndexFormat.UInt32)
            };
            obj.SetVertices(P);
            if (N != null)
            {
                obj.SetNormals(N);
            }
            if (T != null)
            {
                obj.SetTangents(T);
            }
            for (int i = 0; i < 8; i++)
            {
                if (Uv[i] != null)
                {
                    FinalAscentGrow.SetUvs(obj, i, Uv[i], UvSize[i]);
                }
            }
            if (C != null)
            {
                obj.SetColors(C);
            }
            obj.subMeshCount = Subs.Length;
            for (int j = 0; j < Subs.Length; j++)
            {
                // Bounds are skipped for each submesh and computed once at the end with
                // RecalculateBounds.
                obj.SetTriangles(Subs[j], j, calculateBounds: false);
            }
            obj.RecalculateBounds();
            return obj;
        }

        /// <summary>
        /// Appends a vertex at fraction t from a to b and returns its index. For example, with
        /// P[a]=(0,0,0), P[b]=(4,0,0) and t=0.25, the new P is (1,0,0). Normals and tangent
        /// directions are renormalised after blending, and Unity's normalized gives zero when the
        /// blend cancels out. The tangent's w sign comes from a.
        /// </summary>
        internal int Lerp(int a, int b, float t)
        {
            P.Add(P[a] + (P[b] - P[a]) * t);
            if (N != null)
            {
                N.Add((N[a] + (N[b] - N[a]) * t).normalized);
            }
            if (T != null)
            {
                Vector4 vector = T[a];
                Vector4 vector2 = T[b];
                Vector3 vector3 = new Vector3(vector.x + (vector2.x - vector.x) * t, vector.y + (vector2.y - vector.y) * t, vector.z + (vector2.z - vector.z) * t).normalized;
                T.Add(new Vector4(vector3.x, vector3.y, vector3.z, vector.w));
            }
            for (int i = 0; i < 8; i++)
            {
                if (Uv[i] != null)
                {
                    Uv[i].Add(Uv[i][a] + (Uv[i][b] - Uv[i][a]) * t);
                }
            }
            if (C != null)
            {
                // Colour arithmetic here is unclamped, so the blend follows the inputs as they
                // are.
                C.Add(C[a] + (C[b] - C[a]) * t);
            }
            return P.Count - 1;
        }

        /// <summary>
        /// Appends the average of three vertices and returns its index. Normals and tangents are
        /// summed and then normalised, which gives the same direction as averaging them. The
        /// tangent w is taken from a.
        /// </summary>
        internal int Centre(int a, int b, int c)
        {
            P.Add((P[a] + P[b] + P[c]) / 3f);
            if (N != null)
            {
                N.Add((N[a] + N[b] + N[c]).normalized);
            }
            if (T != null)
            {
                Vector4 vector = T[a] + T[b] + T[c];
                Vector3 vector2 = new Vector3(vector.x, vector.y, vector.z).normalized;
                T.Add(new Vector4(vector2.x, vector2.y, vector2.z, T[a].w));
            }
            for (int i = 0; i < 8; i++)
            {
                if (Uv[i] != null)
                {
                    Uv[i].Add((Uv[i][a] + Uv[i][b] + Uv[i][c]) / 3f);
                }
            }
            if (C != null)
            {
                C.Add((C[a] + C[b] + C[c]) / 3f);
            }
            return P.Count - 1;
        }

        /// <summary>
        /// Works like Lerp with t fixed at 0.5. Summing before normalising gives the same direction
        /// as averaging.
        /// </summary>
        internal int Mid(int a, int b)
        {
            P.Add((P[a] + P[b]) * 0.5f);
            if (N != null)
            {
                N.Add((N[a] + N[b]).normalized);
            }
            if (T != null)
            {
                Vector4 vector = T[a];
                Vector4 vector2 = T[b];
                Vector3 vector3 = new Vector3(vector.x + vector2.x, vector.y + vector2.y, vector.z + vector2.z).normalized;
                T.Add(new Vector4(vector3.x, vector3.y, vector3.z, vector.w));
            }
            for (int i = 0; i < 8; i++)
            {
                if (Uv[i] != null)
                {
                    Uv[i].Add((Uv[i][a] + Uv[i][b]) * 0.5f);
                }
            }
            if (C != null)
            {
                C.Add((C[a] + C[b]) * 0.5f);
            }
            return P.Count - 1;
        }
    }

    /// <summary>
    /// Holds the per-hull results and counters for a mesh-reshaping pass.
    /// </summary>
    internal sealed class KilnHull
    {
        internal List<KilnPart> Parts;

        internal List<HullTee> Open;

        internal int Tees;

        internal int Hosts;

        internal int TrianglesBefore;

        internal int TrianglesAfter;

        internal int Rows;

        internal int Welded;

        internal List<uint> Prints = new List<uint>();

        /// <summary>
        /// MinD and MaxD start at opposite infinities so that the first value compared with Min or
        /// Max replaces them.
        /// </summary>
        internal float MinD = float.PositiveInfinity;

        internal float MaxD = float.NegativeInfinity;

        internal List<Vector3[]> Tessellated = new List<Vector3[]>();

        internal string Timing = "";
    }

    internal sealed class RestIsland
    {
        internal float X;

        internal float Z;

        internal float Radius = 13f;

        internal float Flank = 9f;

        internal float Top;

        internal float Foot;

        internal uint Seed;

        /// <summary>
        /// The outer extent of the island. With the defaults, 13 × 1.18 + 9 = 24.34.
        /// </summary>
        internal float Reach => Radius * 1.18f + Flank;

        /// <summary>
        /// The inner extent of the island. With the default radius, 13 × 0.82 = 10.66.
        /// </summary>
        internal float Least => Radius * 0.82f;
    }

    /// <summary>
    /// Describes a rest spot as a centre plus two world axes. The Vector2 spots are local
    /// coordinates, with x along Along and y along Out.
    /// </summary>
    internal sealed class RestSite
    {
        internal Vector3 Centre;

        internal Vector3 Along = Vector3.right;

        internal Vector3 Out = Vector3.forward;

        internal Vector2 Bag1 = new Vector2(-3.4f, 0f);

        internal Vector2 Bag2 = new Vector2(3.4f, 0f);

        internal Vector2 Camp = new Vector2(0f, -5.4f);

        /// <summary>
        /// Grill always returns Camp's value, so moving Camp also moves Grill.
        /// </summary>
        internal Vector2 Grill => Camp;

        internal Vector2 Statue;

        internal Vector2? Onsen;

        internal Vector2 FlagA = new Vector2(-5f, -5f);

        internal Vector2 FlagB = new Vector2(5f, -5f);

        internal Vector2 Roof;

        internal float RoofRadius;

        internal float RoofOut;

        internal float Radius = 12f;

        internal float Below = 3f;

        internal float Above = 9f;

        internal float KeepRadius = 12f;

        internal float KeepBelow = 4f;

        internal float KeepAbove = 10f;

        internal Bounds? Clear;

        internal Bounds? KeepBox;

        internal Func<Vector3, float> Ground;

        internal RestIsland Island;

        internal string How = "";

        /// <summary>
        /// Maps a local spot to world space. For example, Camp (0, -5.4) becomes Centre - Out ×
        /// 5.4.
        /// </summary>
        internal Vector3 At(Vector2 spot)
        {
            return Centre + Along * spot.x + Out * spot.y;
        }

        /// <summary>
        /// Returns four post spots around Roof on an ellipse, with RoofRadius along x and RoofOut
        /// along y. If RoofOut is not positive, RoofRadius is used for both axes. An empty list
        /// comes back when RoofRadius is zero or negative.
        /// </summary>
        internal List<Vector2> Posts()
        {
            List<Vector2> list = new List<Vector2>();
            if (RoofRadius <= 0f)
            {
                return list;
            }
            // A RoofOut that is not positive falls back to RoofRadius, which makes the ellipse a
            // circle.
            float num = ((RoofOut > 0f) ? RoofOut : RoofRadius);
            for (int i = 0; i < 4; i++)
            {
                Vector2? vector = null;
                int[] restPostTurns = FinalAscentGrow.RestPostTurns;
                // Each post starts from direction index 3 + 6i. Turns are tried in the outer loop
                // and depths in the inner loop. The first candidate that RestPostClear accepts
                // wins, because later hits are ignored once vector has a value.
                foreach (int num2 in restPostTurns)
                {
                    float[] restPostDepths = FinalAscentGrow.RestPostDepths;
                    foreach (float num3 in restPostDepths)
                    {
                        Vector2 vector2 = FinalAscentGrow.RestDir(3 + 6 * i + num2);
                        Vector2 vector3 = Roof + new Vector2(vector2.x * RoofRadius * num3, vector2.y * num * num3);
                        if (!vector.HasValue && FinalAscentGrow.RestPostClear(this, vector3))
                        {
                            vector = vector3;
                        }
                    }
                }
                Vector2 vector4 = FinalAscentGrow.RestDir(3 + 6 * i);
                // If no candidate is clear, the post is placed at the base direction and the first
                // depth, so there are always four posts.
                list.Add(vector ?? (Roof + new Vector2(vector4.x * RoofRadius * FinalAscentGrow.RestPostDepths[0], vector4.y * num * FinalAscentGrow.RestPostDepths[0])));
            }
            return list;
        }

        /// <summary>
        /// Places both bags on the statue's row, 3.4 to the left and RestRing to the right. Returns
        /// this so calls can be chained.
        /// </summary>
        internal RestSite Ringed()
        {
            Bag1 = Statue + new Vector2(-3.4f, 0f);
            Bag2 = Statue + new Vector2(FinalAscentGrow.RestRing, 0f);
            return this;
        }

        /// <summary>
        /// Centres the roof on the onsen when there is one, using the pond's along and out sizes.
        /// Otherwise the roof is centred on the statue and uses statueRoof for both axes. Roofed
        /// must run after Statue or Onsen is set, because Posts reads Roof.
        /// </summary>
        internal RestSite Roofed(float statueRoof)
        {
            Vector2? onsen = Onsen;
            Roof = ((!onsen.HasValue) ? Statue : onsen.GetValueOrDefault());
            RoofRadius = ((!Onsen.HasValue) ? statueRoof : FinalAscentGrow.RestRoofPondAlong);
            RoofOut = ((!Onsen.HasValue) ? statueRoof : FinalAscentGrow.RestRoofPondOut);
            return this;
        }
    }

    internal struct RestFoot
    {
        internal Vector2 At;

        internal float Half;

        internal bool Edge;

        internal string Name;

        internal RestFoot(Vector2 at, float half, bool edge, string name)
        {
            At = at;
            Half = half;
            Edge = edge;
            Name = name;
        }
    }

    internal sealed class RestSources
    {
        internal PropSpawner Statue;

        internal PropSpawner Luggage;

        internal PropSpawner Onsen;

        internal GameObject Grill;

        internal Material PoolRock;

        internal PropSpawner StandIn;
    }

    internal sealed class RestSlab
    {
        internal Vector3 Centre;

        internal Vector3 Along = Vector3.right;

        internal Vector3 Out = Vector3.forward;

        internal float HalfAlong = 9f;

        internal float HalfOut = 9f;

        internal float Lip = 1.4f;

        internal float Deepest = 30f;

        internal float Slope;

        internal float Belly;

        internal uint Seed;
    }

    internal sealed partial class RestSoup
    {
        /// <summary>
        /// Edge length, in world units, of the cubic cells that Add and Cast use. Both methods
        /// write it as the literal 8f.
        /// </summary>
        private const float Cell = 8f;

        /// <summary>
        /// Tags which cast last tested each triangle. It is increased once per cast so that a
        /// triangle listed in several cells is tested only once.
        /// </summary>
        private int _pass;

        /// <summary>
        /// The number of triangles, since _p stores three corners for each one.
        /// </summary>
        internal int Count => _p.Count / 3;

        internal void Add(Vector3[] world, int[] tris, float low, float high)
        {
            Add(world, tris, low, high, null);
        }

        /// <summary>
        /// Copies triangles whose y range overlaps [low, high] and, when box is given, whose x–z
        /// bounds overlap it. The Rect's y axis stands for world z. A trailing incomplete triangle
        /// is ignored.
        /// </summary>
        internal void Add(Vector3[] world, int[] tris, float low, float high, Rect? box)
        {
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 vector = world[tris[i]];
                Vector3 vector2 = world[tris[i + 1]];
                Vector3 vector3 = world[tris[i + 2]];
                float num = Mathf.Min(vector.y, Mathf.Min(vector2.y, vector3.y));
                float num2 = Mathf.Max(vector.y, Mathf.Max(vector2.y, vector3.y));
                if (num2 < low || num > high)
                {
                    continue;
                }
                if (box.HasValue && (Mathf.Max(vector.x, Mathf.Max(vector2.x, vector3.x)) < box.Value.xMin || Mathf.Min(vector.x, Mathf.Min(vector2.x, vector3.x)) > box.Value.xMax || Mathf.Max(vector.z, Mathf.Max(vector2.z, vector3.z)) < box.Value.yMin || Mathf.Min(vector.z, Mathf.Min(vector2.z, vector3.z)) > box.Value.yMax))
                {
                    continue;
                }
                // The new triangle's index equals the triangle count before its three corners are
                // appended.
                int count = _p.Count / 3;
                _p.Add(vector);
                _p.Add(vector2);
                _p.Add(vector3);
                // Registers the triangle in every cell its bounding box touches. For example, x
                // from 7 to 17 gives x cells 0 to 2, because floor(7/8)=0 and floor(17/8)=2.
                int num3 = Mathf.FloorToInt(Mathf.Min(vector.x, Mathf.Min(vector2.x, vector3.x)) / 8f);
                int num4 = Mathf.FloorToInt(Mathf.Max(vector.x, Mathf.Max(vector2.x, vector3.x)) / 8f);
                int num5 = Mathf.FloorToInt(Mathf.Min(vector.z, Mathf.Min(vector2.z, vector3.z)) / 8f);
                int num6 = Mathf.FloorToInt(Mathf.Max(vector.z, Mathf.Max(vector2.z, vector3.z)) / 8f);
                int num7 = Mathf.FloorToInt(num / 8f);
                int num8 = Mathf.FloorToInt(num2 / 8f);
                for (int j = num3; j <= num4; j++)
                {
                    for (int k = num5; k <= num6; k++)
                    {
                        for (int l = num7; l <= num8; l++)
                        {
                            long key = CellKey(j, l, k);
                            if (!_cells.TryGetValue(key, out var value))
                            {
                                value = new List<int>();
                                _cells[key] = value;
                            }
                            value.Add(count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the nearest hit within most along dir, together with its normal. front is passed
        /// through to Hit unchanged.
        /// </summary>
        internal bool Cast(Vector3 origin, Vector3 dir, float most, out float distance, out Vector3 normal, bool front = false)
        {
            bool back;
            return Cast(origin, dir, most, out distance, out normal, out back, front);
        }

        /// <summary>
        /// Returns the nearest hit distance and whether Hit reported it as inverted, and drops the
        /// normal.
        /// </summary>
        internal bool CastSide(Vector3 origin, Vector3 dir, float most, out float distance, out bool back)
        {
            Vector3 normal;
            return Cast(origin, dir, most, out distance, out normal, out back, front: false);
        }

        /// <summary>
        /// Walks the ray in steps of at most about 4 units, with ceil(most/4) segments and both
        /// ends included. For example, most=10 gives samples at 0, 3.33, 6.67 and 10. At each
        /// sample it gathers triangles from the cells reached by offsetting ±2.4 on each axis, and
        /// keeps the closest Hit that is no farther than most.
        /// </summary>
        private bool Cast(Vector3 origin, Vector3 dir, float most, out float distance, out Vector3 normal, out bool back, bool front)
        {
            distance = float.MaxValue;
            normal = Vector3.zero;
            back = false;
            // When triangles have been added past the stamp array's size, it is replaced with a
            // zeroed array and _pass restarts. The increment below then makes the pass 1, which no
            // zero stamp can match.
            if (_stamp.Length < Count)
            {
                _stamp = new int[Count];
                _pass = 0;
            }
            _pass++;
            int num = Mathf.Max(1, Mathf.CeilToInt(most / 4f));
            for (int i = 0; i <= num; i++)
            {
                Vector3 vector = origin + dir * (most * (float)i / (float)num);
                for (int j = 0; j < 8; j++)
                {
                    // Bits 0, 1 and 2 of j pick the -0.3 or +0.3 cell-fraction offset on x, y and
                    // z, giving the 8 corners of a box around the sample. This catches triangles
                    // in neighbouring cells.
                    int x = Mathf.FloorToInt((vector.x + (((j & 1) == 0) ? (-0.3f) : 0.3f) * 8f) / 8f);
                    int h = Mathf.FloorToInt((vector.y + (((j & 2) == 0) ? (-0.3f) : 0.3f) * 8f) / 8f);
                    int z = Mathf.FloorToInt((vector.z + (((j & 4) == 0) ? (-0.3f) : 0.3f) * 8f) / 8f);
                    if (!_cells.TryGetValue(CellKey(x, h, z), out var value))
                    {
                        continue;
                    }
                    foreach (int item in value)
                    {
                        if (_stamp[item] != _pass)
                        {
                            _stamp[item] = _pass;
                            if (Hit(origin, dir, item, front, out var distance2, out var normal2, out var inverted) && distance2 <= most && distance2 < distance)
                            {
                                distance = distance2;
                                normal = normal2;
                                back = inverted;
                            }
                        }
                    }
                }
            }
            // distance starts at float.MaxValue, so the result is false when nothing was hit.
            return distance <= most;
        }

        private static long CellKey(int x, int h, int z)
        {
            // Adds 1048576 (2^20) to each coordinate so negative cells become non-negative before
            // packing. x sits at bit 42, z at the shift given by MesaProfileColumns, and h in the
            // low bits.
            return ((long)(x + 1048576) << 42) | ((long)(z + 1048576) << MesaProfileColumns) | (long)(h + 1048576);
        }
    }

    private sealed class KilnRockKit
    {
        internal GameObject Prefab;

        internal Bounds Box;
    }

    private struct MesaRow
    {
        internal MesaRole Role;

        internal float X;

        internal float Low;

        internal float High;

        internal MesaRow(MesaRole role, float x, float low, float high)
        {
            Role = role;
            X = x;
            Low = low;
            High = high;
        }
    }

    internal sealed class MesaSpawner
    {
        internal string Path;

        internal Vector3 Position;

        internal Vector3 Up;

        internal Vector3 Forward;

        internal Vector2 Area;

        internal int Count;

        internal bool Rays;

        internal bool Variant;
    }

    internal sealed class MesaPiece
    {
        internal string Suffix;

        internal bool Upright;

        internal Vector3 At;

        internal Vector3 Recentre;

        internal Vector3 Lift;

        internal float Lean;

        internal float AreaY = -1f;

        internal int Count = -1;

        internal float Min = float.NegativeInfinity;

        internal float Max = float.PositiveInfinity;

        internal int Noise = -1;
    }

    internal sealed class MesaSlabStats
    {
        internal int Columns;

        internal int Rows;

        internal int Welded;

        internal int Vertices;

        internal int Triangles;

        internal float Gap;
    }

    private sealed class NadirReport
    {
        internal int Lines;

        internal int Tiles;

        internal int Content;

        internal int Tops;

        internal int Ambience;

        internal string Wreck = "wreck stays";

        internal string Ghosts = "ghosts -";

        internal string Zone = "zone -";

        internal readonly List<object> Print = new List<object>();
    }

    private struct KilnVeinCorner
    {
        internal Vector3 P;

        internal Vector3 N;

        internal float S1;

        internal float S2;

        internal KilnVeinCorner(Vector3 p, Vector3 n, float s1, float s2)
        {
            P = p;
            N = n;
            S1 = s1;
            S2 = s2;
        }
    }

    internal sealed class KilnVeinSoup
    {
        internal readonly List<Vector3> P = new List<Vector3>();

        internal readonly List<Vector3> N = new List<Vector3>();

        internal readonly List<Vector2> Uv = new List<Vector2>();

        internal readonly List<int> Tris = new List<int>();

        internal int Veins;
    }

    internal sealed partial class KilnRelief
    {
        internal readonly List<KilnRidge> Ridges = new List<KilnRidge>();

        /// <summary>
        /// Gives a seeded value from the top 24 bits of the hash, scaled by 2^-24, so it lies in
        /// [0, 1). u is wrapped into [0, m) even when negative, so u = -1 with m = 8 gives 7, and
        /// values repeat around the ring.
        /// </summary>
        private static float Cell(int u, int v, uint seed, int m)
        {
            int num = (u % m + m) % m;
            return (float)(FinalAscentSummitScree.Mix(seed, (uint)num, (uint)v) >> 8) * 5.9604645E-08f;
        }

        /// <summary>
        /// Finds the gully ridge closest to theta within window. Ridge centre and envelope are
        /// sampled every 2 units above Y0 and blended linearly. For example, y = Y0 + 5 uses
        /// samples 2 and 3 at fraction 0.5.
        /// </summary>
        internal bool GullyNear(float theta, float y, float window, out float angle)
        {
            angle = theta;
            // Heights outside the open band (Y0, Y1) never match a gully, and angle is left as
            // theta.
            if (!(y > Y0) || !(y < Y1))
            {
                return false;
            }
            float num = (y - Y0) / 2f;
            int num2 = Mathf.FloorToInt(num);
            float num3 = num - (float)num2;
            float num4 = window;
            bool result = false;
            for (int i = 0; i < Ridges.Count; i++)
            {
                if (!Ridges[i].Gully)
                {
                    continue;
                }
                float num5 = _envelope[i][num2] + (_envelope[i][num2 + 1] - _envelope[i][num2]) * num3;
                float num6 = _centre[i][num2] + (_centre[i][num2 + 1] - _centre[i][num2]) * num3;
                float num7 = Mathf.Abs(FinalAscentGrow.KilnWrap(num6 - theta));
                // A ridge counts only with an envelope of at least 0.5 and, on the back, a
                // BackHold of at least 1. Narrowing num4 to each accepted distance makes the final
                // angle the closest match.
                if (num5 >= 0.5f && num7 <= num4 && (!Back || BackHold(num6) >= 1f))
                {
                    num4 = num7;
                    angle = num6;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Ramps with the angular distance from FootprintCentre. Smooth's argument is 0 at
        /// FootprintHalf and 1 at FootprintHalf + FootprintFade.
        /// </summary>
        internal static float BackHold(float theta)
        {
            return FinalAscentSummitScree.Smooth((Mathf.Abs(FinalAscentGrow.KilnWrap(theta - FootprintCentre)) - FootprintHalf) / FootprintFade);
        }

        /// <summary>
        /// Starts the ramp where BackHold's ramp ends and spreads it over BackRibRamp. The result
        /// is 0.35 + 0.65 × Smooth, which gives 0.35 at the start of the ramp.
        /// </summary>
        internal static float BackRibs(float theta)
        {
            float num = Mathf.Abs(FinalAscentGrow.KilnWrap(theta - FootprintCentre)) - FootprintHalf - FootprintFade;
            return 0.35f + 0.65f * FinalAscentSummitScree.Smooth(num / BackRibRamp);
        }

        /// <summary>
        /// Gives a bump centred on SpringMoundFoot with a half-width of 0.38. For example, an
        /// offset of 0.19 gives num = 0.5 and (1 - 0.25)² = 0.5625, and any offset of 0.38 or more
        /// gives 0.
        /// </summary>
        private static float Levee(float z)
        {
            float num = (z - SpringMoundFoot) / 0.38f;
            float num2 = 1f - num * num;
            if (!(num2 > 0f))
            {
                return 0f;
            }
            return num2 * num2;
        }

        /// <summary>
        /// Scales theta so that one full turn spans m cells, and passes m to Periodic so the
        /// pattern closes around the circle.
        /// </summary>
        private static float Ring(float theta, float v, uint seed, int m)
        {
            return Periodic(theta * ((float)m / ((float)Math.PI * 2f)), v, seed, m);
        }

        internal float LavaShare(float theta, float y)
        {
            // Rises with the height fraction between Y0 and Y1, shifted by up to about ±0.1 of
            // noise. Without the noise, a fraction of 0.53 gives Smooth((0.53 - 0.38) / 0.3) =
            // Smooth(0.5).
            return FinalAscentSummitScree.Smooth((((y - Y0) / (Y1 - Y0) + 0.1f * Ring(theta, y / TongueSeatBand, Salt ^ 23u, 8)) - 0.38f) / 0.3f);
        }

        /// <summary>
        /// Sums the relief offset from warped angle and height. num is the share that is not lava,
        /// and the rock terms are weighted by it. Lava adds Lobes weighted by lava, and lobe is
        /// returned divided by 4.8.
        /// </summary>
        internal float Detail(float theta, float y, float lava, out float lobe)
        {
            float num = 1f - lava;
            // The angle and height are warped by low-frequency rings, and Shade repeats the same
            // warp with salts 21 and 22 so its shading lines up with this relief.
            float num2 = theta + 0.035f * Ring(theta, y / 70f, Salt ^ 21u, 14);
            float num3 = y + 7f * Ring(theta, y / ShelterLean, Salt ^ 22u, 18);
            float num4 = 2.2f * Ring(num2, num3 / 56f, Salt ^ 31u, 36) + (0.4f + 0.6f * num) * 1.4f * Ring(num2, num3 / 30f, Salt ^ 32u, 80);
            lobe = 0f;
            if (num > 0f)
            {
                float num5 = 1f - Mathf.Abs(Ring(num2, num3 / 64f, Salt ^ 41u, 44));
                // Cubing 1 - |ring| narrows its peaks into thin crests before the result is
                // subtracted around 0.25.
                num5 = num5 * num5 * num5;
                float num6 = Ring(num2, num3 / 24f, Salt ^ 42u, 160);
                float num7 = num3 / 36f + 0.9f * Ring(theta, y / 220f, Salt ^ 43u, ReefShells);
                float num8 = num7 - Mathf.Floor(num7);
                // Bands rise smoothly over the first 0.75 of each cycle and fall over the last
                // 0.25. For example, fractions of 0.375 and 0.875 both give Smooth(0.5).
                float num9 = ((num8 < 0.75f) ? FinalAscentSummitScree.Smooth(num8 / 0.75f) : FinalAscentSummitScree.Smooth((1f - num8) / 0.25f));
                float num10 = FinalAscentSummitScree.Smooth((Ring(num2, num3 / 60f, Salt ^ 44u, TerrainLayer) + 0.1f) / 0.5f);
                num4 += num * (-4.4f * (num5 - 0.25f) + RestOasisCapyLeast * num6 + 2.4f * num10 * (num9 - 0.5f));
            }
            if (lava > 0f)
            {
                lobe = Lobes(num2, num3);
                num4 += lava * lobe;
                lobe /= 4.8f;
            }
            return num4;
        }

        /// <summary>
        /// Tiles the surface with 64 columns around the circle and rows 46 units of y tall. It
        /// checks the 3×3 neighbouring cells, wrapping columns at 64, and returns the highest lobe
        /// found.
        /// </summary>
        private float Lobes(float theta, float y)
        {
            float num = theta * (64f / (float)Math.PI / 2f);
            float num2 = y / 46f;
            int num3 = Mathf.FloorToInt(num);
            int num4 = Mathf.FloorToInt(num2);
            float num5 = 0f;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    int num6 = num3 + i;
                    int num7 = num4 + j;
                    int num8 = (num6 % 64 + 64) % 64;
                    uint key = FinalAscentSummitScree.Mix(Salt ^ 0x10BBu, (uint)num8, (uint)num7);
                    // A cell whose roll exceeds 0.9 has no lobe.
                    if (FinalAscentSummitScree.Roll(key, 0) > 0.9f)
                    {
                        continue;
                    }
                    // Each lobe gets a seeded centre inside its cell, a half-width of 0.3 to 0.5
                    // columns, a seeded length and height, and a tilt that shifts its centre
                    // column in proportion to row offset.
                    float num9 = num - ((float)num6 + 0.2f + 0.6f * FinalAscentSummitScree.Roll(key, 1));
                    float num10 = 0.3f + 0.2f * FinalAscentSummitScree.Roll(key, 2);
                    float num11 = 0.6f + RestOasisCapyLeast * FinalAscentSummitScree.Roll(key, 3);
                    float num12 = ShelterLog + 2f * FinalAscentSummitScree.Roll(key, 4);
                    float num13 = num2 - ((float)num7 + 0.2f + 0.6f * FinalAscentSummitScree.Roll(key, 5));
                    num9 -= 0.12f * num10 * (num13 / num11) * (FinalAscentSummitScree.Roll(key, 6) * 2f - 1f);
                    // The cross-section is an ellipse, sqrt(1 - dx²/w²), which is zero at and
                    // beyond the half-width.
                    float num14 = 1f - num9 * num9 / (num10 * num10);
                    if (!(num14 <= 0f))
                    {
                        // num15 turns the row offset back into world units (× 46) and fades the
                        // lobe in over 60 units from its -0.5 × length end. num16 fades it out
                        // over 0.6 of its length toward the +0.5 end.
                        float num15 = FinalAscentSummitScree.Smooth((num13 + 0.5f * num11) * 46f / 60f);
                        float num16 = FinalAscentSummitScree.Smooth((0.5f * num11 - num13) / (0.6f * num11));
                        num5 = Mathf.Max(num5, num12 * Mathf.Sqrt(num14) * num15 * num16);
                    }
                }
            }
            return num5;
        }

        /// <summary>
        /// Returns a brightness factor, which is 1 outside (Y0, Y1). Inside the band the darkening
        /// is weighted by a fade that runs 60 units above Y0 and 40 units below Y1.
        /// </summary>
        internal float Shade(float theta, float y)
        {
            if (!(y > Y0) || !(y < Y1))
            {
                return 1f;
            }
            float num = FinalAscentSummitScree.Smooth((y - Y0) / 60f) * FinalAscentSummitScree.Smooth((Y1 - y) / 40f);
            if (num <= 0f)
            {
                return 1f;
            }
            float lava = LavaShare(theta, y);
            Ribs(theta, y, lava, out var ribAt);
            Detail(theta, y, lava, out var lobe);
            float num2 = (Back ? BackHold(theta) : 1f);
            float num3 = theta + 0.035f * Ring(theta, y / 70f, Salt ^ 21u, 14);
            float num4 = y + 7f * Ring(theta, y / ShelterLean, Salt ^ 22u, 18);
            // Uses the same salt 41, frequency 44 ring as Detail's crest term, so the darkening
            // follows the relief crests.
            float num5 = 1f - Mathf.Abs(Ring(num3, num4 / 64f, Salt ^ 41u, 44));
            float num6 = AlpineColourJitter * Ring(num3, num4 / ClampOpenMin, Salt ^ 51u, 40) + 0.05f * Ring(num3, num4 / 22f, Salt ^ 52u, TongueNearFits);
            float num7 = 0.06f * Ring(theta, y / FloorHigh, Salt ^ 53u, 90);
            float num8 = 0.9f + num6 - 0.2f * (1f - lava) * num5 * num5 * num5 * num2 - lava * (0.16f * lobe * num2 + 0.06f) - 0.18f * ribAt * num2 + num7;
            // Clamps to [0.55, 1] and then blends toward 1 by the edge fade, so at most 45%
            // darkening is applied.
            num8 = Mathf.Clamp(num8, 0.55f, 1f);
            return 1f + (num8 - 1f) * num;
        }

        /// <summary>
        /// Blends the ridge's 2-unit samples at height y. Clamping to length - 1.001 keeps index +
        /// 1 in range. For example, 10 samples cap at 8.999, which is index 8 at fraction 0.999.
        /// </summary>
        internal void RidgeAt(int r, float y, out float centre, out float envelope)
        {
            float num = Mathf.Clamp((y - Y0) / 2f, 0f, _centre[r].Length - 1.001f);
            int num2 = Mathf.FloorToInt(num);
            float num3 = num - (float)num2;
            centre = _centre[r][num2] + (_centre[r][num2 + 1] - _centre[r][num2]) * num3;
            envelope = _envelope[r][num2] + (_envelope[r][num2 + 1] - _envelope[r][num2]) * num3;
        }

        /// <summary>
        /// Returns -1 within 30 units of either band edge. Elsewhere it returns the blended
        /// half-width minus 0.6, which comes to -0.6 wherever one of the fades is zero. For
        /// example, with all fades at 1 and both noises and lava at 0, the result is 0.6 × 0.35 +
        /// 0.6 - 0.6 = 0.21.
        /// </summary>
        internal float VeinHalf(int r, float y)
        {
            if (!(y > Y0 + 30f) || !(y < Y1 - 30f))
            {
                return -1f;
            }
            RidgeAt(r, y, out var centre, out var envelope);
            KilnRidge kilnRidge = Ridges[r];
            float num = LavaShare(centre, y);
            float num2 = FinalAscentSummitScree.Noise(y / 70f, 0.5f, kilnRidge.Seed ^ 0xFE1Eu);
            float num3 = FinalAscentSummitScree.Noise(y / TongueFrontMost, TongueProbeStep, kilnRidge.Seed ^ 0x51DEu);
            float num4 = (Back ? BackHold(centre) : 1f);
            float num5 = ((0.6f + 1.8f * num3) * (0.35f + 0.65f * num) + 0.6f) * FinalAscentSummitScree.Smooth((num2 - 0.3f) / 0.15f) * FinalAscentSummitScree.Smooth((envelope - 0.4f) / 0.3f) * num4;
            return num5 - 0.6f;
        }

        /// <summary>
        /// Scales the wrapped angular offset from the ridge centre by 170. It returns 1 or -1 when
        /// the offset lies more than 3 beyond the scaled half-width on that side, and 0 otherwise.
        /// </summary>
        internal int VeinSide(int r, float theta, float y)
        {
            RidgeAt(r, y, out var centre, out var _);
            float num = FinalAscentGrow.KilnWrap(theta - centre) * 170f;
            float num2 = Ridges[r].Half * SpringMoundTop;
            if (!(num - num2 > 3f))
            {
                if (!(num + num2 < -3f))
                {
                    return 0;
                }
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Returns the same 170-scaled offset from the ridge centre, minus a noise wobble of up to
        /// 0.33 × Half. The wobble is Noise remapped by × 2 - 1 and varies with height.
        /// </summary>
        internal float ArcFrom(int r, float theta, float y)
        {
            RidgeAt(r, y, out var centre, out var _);
            KilnRidge kilnRidge = Ridges[r];
            float num = kilnRidge.Half * 0.33f * (FinalAscentSummitScree.Noise(y / 45f, 7.5f, kilnRidge.Seed ^ 0x3EA7u) * 2f - 1f);
            return FinalAscentGrow.KilnWrap(theta - centre) * 170f - num;
        }
    }
}
