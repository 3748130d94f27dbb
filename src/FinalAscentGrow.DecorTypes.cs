/*
 * Holds the data shapes that the FinalAscentGrow builders fill and pass around: plans and poses
 * for rest-spot decor, link and tongue search rules and tallies, shore rows and jobs, canyon and
 * flat-floor build records. A few types also carry logic. RestSoup.Hit tests a ray against one
 * stored triangle. SpringFloor gathers mesh triangles near each spring once, so that Down can
 * later find the highest floor under a point. FlatGreenSplit caches green-field samples per
 * lattice point. FlatLattice turns a corner-height field with mixed cell resolutions into
 * crack-free points and normals. TongueSearch keeps running counters and turns them into one
 * summary per pass.
 */
using System;
using System.Collections.Generic;
using Peak;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    internal sealed partial class RestSoup
    {
        /// <summary>
        /// Flat list of triangle corners, three per triangle: triangle id covers entries 3*id,
        /// 3*id+1 and 3*id+2, which is how Hit reads them.
        /// </summary>
        private readonly List<Vector3> _p = new List<Vector3>();
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        private int[] _stamp = Array.Empty<int>();

        /// <summary>
        /// Ray/triangle test in the Möller–Trumbore form: o is the ray origin, d its direction, and
        /// t comes back in multiples of d's length. With front set, triangles whose normal points
        /// along d are rejected. Without it, such hits succeed with back set and n flipped to face
        /// the origin. The normal follows the a, b, c winding.
        /// </summary>
        private bool Hit(Vector3 o, Vector3 d, int id, bool front, out float t, out Vector3 n, out bool back)
        {
            t = 0f;
            n = Vector3.zero;
            back = false;
            Vector3 a = _p[3 * id];
            Vector3 b = _p[3 * id + 1];
            Vector3 c = _p[3 * id + 2];
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            Vector3 pvec = Vector3.Cross(d, edge2);
            float det = Vector3.Dot(edge1, pvec);
            // The determinant is near zero when the ray runs parallel to the triangle's plane.
            // Because it also scales with triangle size and |d|, the absolute threshold rejects
            // very small triangles too.
            if (Mathf.Abs(det) < 1E-09f)
            {
                return false;
            }
            float invDet = 1f / det;
            Vector3 tvec = o - a;
            // u is the barycentric weight of corner b; outside 0..1 the hit lies off the triangle.
            float u = invDet * Vector3.Dot(tvec, pvec);
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 qvec = Vector3.Cross(tvec, edge1);
            float v = invDet * Vector3.Dot(d, qvec);
            // v is the weight of corner c; u + v above 1 puts the point beyond edge bc.
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            t = invDet * Vector3.Dot(edge2, qvec);
            // Hits at or just behind the origin are dropped, so a ray that starts on a surface
            // does not report the triangle it starts on.
            if (t <= 0.0001f)
            {
                return false;
            }
            n = Vector3.Cross(edge1, edge2).normalized;
            // A normal with a positive dot against the ray direction means the ray meets the back
            // side.
            if (Vector3.Dot(n, d) > 0f)
            {
                if (front)
                {
                    return false;
                }
                n = -n;
                back = true;
            }
            return true;
        }
    }

    /// <summary>
    /// Inputs for decorating one rest spot. Clear is null when there is no box; Beamed starts true,
    /// and the lists start empty rather than null.
    /// </summary>
    internal sealed class RestDecorPlan
    {
        internal ChainInstance Place;

        internal Transform Holder;

        internal string Label;

        internal uint Seed;

        internal Vector3 Camp;

        internal Vector3 Statue;

        internal readonly List<Vector3> Bags = new List<Vector3>();

        internal readonly List<Vector3> Posts = new List<Vector3>();

        internal Vector3 Roof;

        internal float RoofRadius;

        internal float RoofOut;

        internal bool Beamed = true;

        internal Vector3 Beam;

        internal Bounds? Clear;

        internal bool Spring;

        internal Vector3 SpringAt;

        internal float Radius;

        internal float Below;

        internal float Above;

        internal readonly List<Vector3> Avoid = new List<Vector3>();

        internal RestLook Look;

        internal Material PoolRock;

        internal Func<float, float, float> GroundAt;

        internal RestIsland Island;
    }

    internal sealed class RestLook
    {
        internal float Height;

        internal readonly List<RestLookPart> Parts = new List<RestLookPart>();
    }

    internal sealed class RestFigureParts
    {
        internal readonly List<MeshRenderer> Figure = new List<MeshRenderer>();

        internal readonly List<GameObject> Pedestal = new List<GameObject>();

        internal readonly List<Collider> Loose = new List<Collider>();

        internal Bounds Box;
    }

    private sealed class RestOasisPose
    {
        internal Vector3 Dune;

        internal Vector3 Pool;

        internal Vector3 Capy;

        internal Vector3 CapyAt;

        internal Vector3 WaterAt;

        internal readonly List<Vector3> Capys = new List<Vector3>();

        internal bool Prefab;
    }

    private sealed class RestSpringPose
    {
        internal Vector3 Basin;

        internal readonly List<Vector3> Inside = new List<Vector3>();

        internal readonly List<Vector3> InsideAt = new List<Vector3>();

        internal readonly List<Vector3> Capys = new List<Vector3>();
    }

    internal sealed class RestCanopy
    {
        internal Vector3 Centre;

        internal float HalfX = 7f;

        internal float HalfZ = 7f;

        internal float Lift;

        internal uint Seed;
    }

    /// <summary>
    /// Thresholds for choosing links. Fields without initializers start at zero unless the caller
    /// sets them, including the span, clearance, reach and sag limits.
    /// </summary>
    internal sealed class RestLinkRule
    {
        internal float Lift = 0.15f;

        internal float Inset = 1.5f;

        internal float Skin = 0.08f;

        internal float Steep = 0.6f;

        internal float Body = 2.2f;

        internal float MinHalf = 0.75f;

        internal int Most = 3;

        internal float Apart = 0.64f;

        internal float MinSpan;

        internal float MaxSpan;

        internal float Clear;

        internal float Reach;

        internal float Floor;

        internal float SagShare;

        internal float SagMin;

        internal float SagMax;

        internal float Rise;
    }

    internal sealed class RestLink
    {
        internal Vector3 From;

        internal Vector3 To;

        internal Vector3 Mid;

        internal Vector3 FromUp = Vector3.up;

        internal Vector3 ToUp = Vector3.up;

        internal int Anchor;

        internal float Hang;

        internal float Span;

        internal float Sag;

        internal float Score;
    }

    /// <summary>
    /// Rejection counters for link candidates, one per reason.
    /// </summary>
    internal sealed class RestLinkTally
    {
        internal int Inside;

        internal int Far;

        internal int Low;

        internal int Thin;

        internal int Short;

        internal int Long;

        internal int Steep;

        internal int Blocked;

        internal int Crowded;

        internal int Rim;

        public override string ToString()
        {
            // The first format ends in ", " so the two halves read as one list. Rim is printed
            // between Steep and Blocked, which is not the declaration order.
            return string.Format("{0} in the pause area, {1} too far, {2} too low, {3} too thin, {4} too short, {5} too long, ", Inside, Far, Low, Thin, Short, Long) + string.Format("{0} too steep, {1} through the island rim, {2} blocked, {3} too close to a chosen link", Steep, Rim, Blocked, Crowded);
        }
    }

    private sealed class RestStepPlan
    {
        internal Transform Template;

        internal Vector3 Pivot;

        internal float Scale;

        internal float Heading;

        internal RestLinkAnchor Anchor;
    }

    internal sealed class TongueGrade
    {
        internal readonly float Radius;

        internal readonly float Side;

        internal readonly int Views;

        internal readonly bool Length;

        internal TongueGrade(float radius, float side, int views, bool length)
        {
            Radius = radius;
            Side = side;
            Views = views;
            Length = length;
        }
    }

    /// <summary>
    /// Geometry of one tongue. Positions along it are measured from Root along Out, and sideways
    /// along Along. Radius indexes TongueGrades with Grade, so Grade must be a valid index there or
    /// reading Radius throws.
    /// </summary>
    internal sealed class RestTongue
    {
        internal Vector3 Root;

        internal Vector3 Out = Vector3.back;

        internal float Reach = 50f;

        internal float Back = 6f;

        internal float Wall = 8f;

        internal float Flush = 3f;

        internal uint Seed;

        internal Vector2? Pond;

        internal float Front;

        internal bool Gapped;

        internal bool Closed;

        internal int Grade;

        internal string Touch;

        internal float Closed01;

        internal float Props;

        internal float[] Left;

        internal float[] Right;

        internal float Radius => TongueGrades[Grade].Radius;

        internal float Top => Root.y;

        /// <summary>
        /// Horizontal unit vector at right angles to Out. With the default Out of (0,0,-1) this is
        /// (-1,0,0). If Out is vertical the cross product is zero and normalizing leaves it zero.
        /// </summary>
        internal Vector3 Along => Vector3.Cross(Vector3.up, Out).normalized;

        /// <summary>
        /// Number of stations, about one per 2.5 units over the span from -Back to Reach - 0.5, and
        /// never fewer than 4. Defaults: (50 - 0.5 + 6) / 2.5 = 22.2, rounded up to 23.
        /// </summary>
        internal int Sections => Mathf.Max(4, Mathf.CeilToInt((Reach - 0.5f + Back) / 2.5f));

        /// <summary>
        /// Station k sits at an even share of that span, so S(0) = -Back and S(Sections) = Reach -
        /// 0.5. Defaults: S(0) = -6, S(23) = 49.5, with steps of about 2.41.
        /// </summary>
        internal float S(int k)
        {
            return (0f - Back) + (Reach - 0.5f + Back) * (float)k / (float)Sections;
        }
    }

    private sealed class TongueAsk
    {
        internal float Below = 40f;

        internal int Fits = int.MaxValue;

        internal float Props;

        internal float Least = 50f;

        internal float Wall = 8f;

        internal bool Seat;

        internal bool Landing;
    }

    /// <summary>
    /// Fits, Length, Shape and Area only grow during a search. The underscore copies remember their
    /// values at the last EndPass, so each pass is reported as a difference.
    /// </summary>
    private sealed class TongueSearch
    {
        internal int Fits;

        private int _fits;

        private int _length;

        private int _shape;

        private int _area;

        internal RestTongue Best;

        internal string Last = "no wall face from the start side";

        internal Vector3 Face;

        internal float Score = float.MaxValue;

        internal float X;

        internal float Y;

        internal int Index;

        internal int BestIndex;

        internal int Tried;

        internal int Fitted;

        internal int Length;

        internal int Shape;

        internal int Area;

        internal readonly int[] Areas = new int[5];

        internal string PassTally = "";

        /// <summary>
        /// Names the five Areas slots in index order, 0 to 4.
        /// </summary>
        internal string AreaTally => string.Format("rock {0}, over/under {1}, beside {2}, cylinder {3}, view {4}", Areas[0], Areas[1], Areas[2], Areas[3], Areas[4]);

        internal void EndPass(string pass)
        {
            // Appends "pass gained (long, shape, area)" and then snapshots the counters. Example:
            // Fits goes 0 to 12 in the first pass and reaches 20 after the second, so the second
            // entry reports 8. The "; " separator appears only from the second entry on.
            PassTally = PassTally + ((PassTally.Length > 0) ? "; " : "") + $"{pass} {Fits - _fits} (long {Length - _length}, shape {Shape - _shape}, area {Area - _area})";
            _fits = Fits;
            _length = Length;
            _shape = Shape;
            _area = Area;
        }
    }

    internal sealed class ShoreRow
    {
        internal readonly string Variant;

        internal readonly string Path;

        internal readonly ShoreClass Class;

        internal readonly float Below;

        internal readonly float Rho;

        internal readonly int Count;

        internal readonly float BelowLow;

        internal readonly float BelowHigh;

        internal readonly float Middle;

        /// <summary>
        /// The kind argument is stored in Class; every field is readonly, so a row is fixed once
        /// built.
        /// </summary>
        internal ShoreRow(string variant, string path, ShoreClass kind, float below, float rho, int count, float belowLow, float belowHigh, float middle)
        {
            Variant = variant;
            Path = path;
            Class = kind;
            Below = below;
            Rho = rho;
            Count = count;
            BelowLow = belowLow;
            BelowHigh = belowHigh;
            Middle = middle;
        }
    }

    internal sealed class ShoreJob
    {
        internal ShoreRow Row;

        internal ShoreAction Action;

        internal float Shift;

        internal float Run;

        internal WindowSplit Window;

        internal int Original;

        internal int Band;

        internal int Top;
    }

    internal sealed class ShoreSquashMap
    {
        internal Func<float, float> F;

        internal float Share;

        internal float Rise;

        internal float Run;

        internal Transform Wall;

        /// <summary>
        /// Starts at negative infinity rather than zero, so it stays below any real height until
        /// set.
        /// </summary>
        internal float Wash = float.NegativeInfinity;
    }

    internal sealed class CanyonDecorBuilt
    {
        internal Vector3 Origin;

        internal FinalAscentShoreFlat.CanyonGrowth Growth;

        internal readonly List<Vector4> Bells = new List<Vector4>();

        internal readonly List<Vector3> Pillars = new List<Vector3>();

        internal bool Whale;

        internal Vector3 WhaleAt;

        internal bool Hull;

        internal Vector3 HullAt;

        internal bool Chain;

        internal Vector3 ChainTop;

        internal Vector3 ChainRing;

        internal int Tiles;

        internal int Draws;

        internal long Tris;

        internal int RockTris;
    }

    /// <summary>
    /// Kelp animation state is kept in parallel arrays. They start empty rather than null, so loops
    /// over them before the kelp is built simply do nothing.
    /// </summary>
    internal sealed class CanyonOxyBuilt
    {
        internal Vector3 Origin;

        internal readonly List<Vector4> Pockets = new List<Vector4>();

        internal bool Wreck;

        internal Vector3 WreckAt;

        internal bool Tank;

        internal Vector3 TankAt;

        internal Transform Kelp;

        internal Transform[] Stalks = Array.Empty<Transform>();

        internal Quaternion[] StalkRest = Array.Empty<Quaternion>();

        internal Vector3[] StalkFoot = Array.Empty<Vector3>();

        internal float[] StalkPhase = Array.Empty<float>();

        internal Transform[] Bladders = Array.Empty<Transform>();

        internal Vector3[] BladderRest = Array.Empty<Vector3>();

        internal int[] BladderStalk = Array.Empty<int>();

        internal int[] BladderIds = Array.Empty<int>();
    }

    /// <summary>
    /// Per-spring triangle soup for floor queries. Count is the number of triangle/spring pairs
    /// collected, so a triangle near two springs counts twice.
    /// </summary>
    private sealed class SpringFloor
    {
        private readonly List<Vector3>[] _tris;

        internal int Count;

        internal SpringFloor(FlatCaveBuilt walls, List<FinalAscentShoreFlat.CanyonSlot> springs, float reach)
        {
            // One list per spring is created before any early return, so Down can index every
            // spring even when nothing is collected.
            _tris = new List<Vector3>[springs.Count];
            for (int i = 0; i < _tris.Length; i++)
            {
                _tris[i] = new List<Vector3>();
            }
            if (walls == null || springs.Count == 0)
            {
                return;
            }
            // Scans both the wall holder and the floor holder. Vertices and bounds are used as
            // stored in each mesh, with no transform applied.
            Transform[] sources = new Transform[2] { walls.Holder, walls.Floors };
            foreach (Transform holder in sources)
            {
                if (holder == null)
                {
                    continue;
                }
                foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = ((filter != null) ? filter.sharedMesh : null);
                    // Only meshes whose names start with the canyon rock or sand prefix are used,
                    // and only readable ones, since vertices and triangles cannot be read back
                    // otherwise.
                    if (!(filter == null) && ((filter.name.StartsWith("TFA_CanyonRock ", StringComparison.Ordinal) || filter.name.StartsWith("TFA_CanyonSand ", StringComparison.Ordinal)) && !(mesh == null)) && mesh.isReadable)
                    {
                        Bounds bounds = mesh.bounds;
                        bool near = false;
                        foreach (FinalAscentShoreFlat.CanyonSlot spring in springs)
                        {
                            // Cheap first pass: the mesh bounds, widened by reach on x and z, must
                            // overlap at least one spring before its triangles are walked.
                            near |= spring.At.x + reach >= bounds.min.x && spring.At.x - reach <= bounds.max.x && spring.At.z + reach >= bounds.min.z && spring.At.z - reach <= bounds.max.z;
                        }
                        if (!near)
                        {
                            continue;
                        }
                        Vector3[] vertices = mesh.vertices;
                        int[] triangles = mesh.triangles;
                        // j + 2 < length stops before a trailing incomplete triple.
                        for (int j = 0; j + 2 < triangles.Length; j += 3)
                        {
                            Vector3 a = vertices[triangles[j]];
                            Vector3 b = vertices[triangles[j + 1]];
                            Vector3 c = vertices[triangles[j + 2]];
                            float minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x));
                            float maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
                            float minZ = Mathf.Min(a.z, Mathf.Min(b.z, c.z));
                            float maxZ = Mathf.Max(a.z, Mathf.Max(b.z, c.z));
                            for (int k = 0; k < springs.Count; k++)
                            {
                                Vector3 at = springs[k].At;
                                // A triangle joins a spring's list when its x/z box, widened by
                                // reach, contains that spring's position.
                                if (at.x + reach >= minX && at.x - reach <= maxX && at.z + reach >= minZ && at.z - reach <= maxZ)
                                {
                                    _tris[k].Add(a);
                                    _tris[k].Add(b);
                                    _tris[k].Add(c);
                                    Count++;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the highest floor height under (x, z) among one spring's triangles, accepting only
        /// heights from top - reach up to top. Example: top 10, reach 3, with triangles at 11, 8
        /// and 6 gives 8. Returns NaN for a bad index or when nothing qualifies.
        /// </summary>
        internal float Down(int index, float x, float z, float top, float reach)
        {
            if (index < 0 || index >= _tris.Length)
            {
                return float.NaN;
            }
            List<Vector3> tris = _tris[index];
            float best = float.NaN;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                Vector3 a = tris[i];
                Vector3 b = tris[i + 1];
                Vector3 c = tris[i + 2];
                // This is the projected-area determinant in the x/z plane. It is near zero for
                // triangles seen edge-on from above, such as vertical walls, and those are
                // skipped.
                float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (!(Mathf.Abs(det) < 1E-06f))
                {
                    float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                    float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                    // The small tolerance keeps points that lie exactly on an edge shared by two
                    // triangles from falling between them.
                    if (!(u < -0.0001f) && !(v < -0.0001f) && !(u + v > 1.0001f))
                    {
                        // u weights a, v weights b, and the remainder weights c.
                        float y = u * a.y + v * b.y + (1f - u - v) * c.y;
                        if (y <= top && !(y < top - reach) && (float.IsNaN(best) || y > best))
                        {
                            best = y;
                        }
                    }
                }
            }
            return best;
        }
    }

    private sealed class FlatCaveBuilt
    {
        internal Transform Holder;

        internal Transform Floors;

        internal PropSpawner_AmuletStatues Statue;

        internal readonly List<MeshRenderer> Walls = new List<MeshRenderer>();

        internal readonly List<int[]> Strata = new List<int[]>();
    }

    private sealed class FlatCaveAhead
    {
        internal FinalAscentShoreFlat.CaveSurface[] Surfaces;

        internal FinalAscentShoreFlat.CaveGlow[] Glows;
    }

    private sealed class CaveKit
    {
        internal List<FinalAscentFloorKit.Template> Shells;

        internal List<FinalAscentFloorKit.Template> Rocks;

        internal Material Shell;

        internal FinalAscentFloorKit.Template Star;

        internal Transform Holder;

        internal FlatCaveBuilt Caves;

        internal Material Live;
    }

    private sealed class FlatHeadBuilt
    {
        internal Vector3 Foot;

        internal readonly List<GameObject> Pieces = new List<GameObject>();

        internal readonly List<Vector3> Perches = new List<Vector3>();
    }

    private sealed class FlatCoralBuilt
    {
        internal MeshFilter Filter;

        internal Mesh Near;

        internal Mesh Far;
    }

    /// <summary>
    /// State for coral work that advances across calls, with NextHead and NextCell as cursors.
    /// </summary>
    private sealed class FlatCoralWork
    {
        internal string Done;

        internal List<FinalAscentShoreFlat.CoralHead> Heads;

        internal PhysicsMaterial Physics;

        internal int Map;

        internal readonly int[] PerKind = new int[9];

        internal string Beds;

        internal int Skins;

        internal int BaseCount;

        internal int Solid;

        internal int Scenery;

        internal int Calls;

        internal long Tris;

        internal readonly List<FlatCoralPose> Poses = new List<FlatCoralPose>();

        internal int NextHead;

        internal int NextCell;

        internal bool HeadsDone;

        internal Dictionary<long, List<FlatCoralPose>> ByCell;

        internal List<long> Order;

        internal bool CellsDone
        {
            // Done counts as finished whenever it is non-null. Otherwise the work is finished only
            // once Order exists and NextCell has reached its end; while Order is null the result
            // is false.
            get
            {
                if (Done == null)
                {
                    if (Order != null)
                    {
                        return NextCell >= Order.Count;
                    }
                    return false;
                }
                return true;
            }
        }
    }

    private sealed class FlatMergeData
    {
        internal readonly List<Vector3> V = new List<Vector3>();

        internal readonly List<Vector3> N = new List<Vector3>();

        internal readonly List<Vector2> Uv = new List<Vector2>();

        internal readonly List<Vector2> Uv1 = new List<Vector2>();

        internal List<int>[] Subs;
    }

    private sealed class FlatBuilt
    {
        internal ChainInstance Place;

        internal FinalAscentShoreFlat.Layout Plan;

        internal Vector3 Hook;

        internal Transform Segment;
    }

    private sealed class FlatFieldWork
    {
        internal FinalAscentExitLip.Field F;

        internal FlatCanyonMarch March;

        internal FlatLayer Sand;

        internal FlatLayer Rock;

        internal FlatLayer Tropic;

        internal FlatGreenSplit Green;

        internal int Rocky;

        internal int FineCells;

        internal int ExtraCells;
    }

    private sealed class FlatCanyonMarch
    {
        internal bool[,] Hole;

        internal bool[,] Fine;

        internal List<FinalAscentShoreFlat.CanyonRegion> Regions;

        internal FinalAscentShoreFlat.CanyonPiece[] Pieces;

        internal FinalAscentShoreFlat.CanyonPiece[] Far;

        internal long Ms;
    }

    /// <summary>
    /// Lazily filled cache of green-field values on the 1-unit lattice, where each field cell spans
    /// 4 lattice steps.
    /// </summary>
    private sealed class FlatGreenSplit
    {
        private readonly Dictionary<long, float> _values = new Dictionary<long, float>();

        internal FinalAscentExitLip.Field F;

        internal bool[,] Cell;

        internal bool[,] HasGreen;

        internal bool[,] HasPlain;

        internal int Mixed;

        internal float G(int i, int j)
        {
            // The key puts i in the high 32 bits and j in the low 32. The uint cast stops a
            // negative j from sign-extending into i's bits. Points never filled read as
            // FlatGreenOutside.
            if (!_values.TryGetValue(((long)i << 32) | (uint)j, out var value))
            {
                return FlatGreenOutside;
            }
            return value;
        }

        /// <summary>
        /// Samples green at most once per lattice point, at X0 + i and Z0 + j.
        /// </summary>
        internal void Fill(int i, int j, Func<float, float, float> green)
        {
            long key = ((long)i << 32) | (uint)j;
            if (!_values.ContainsKey(key))
            {
                float step = 1f;
                float value = green(F.Shape.X0 + (float)i * step, F.Shape.Z0 + (float)j * step);
                int cx = i / 4;
                int cz = j / 4;
                int fx = i % 4;
                int fz = j % 4;
                // A point lying on a cell's low x or z edge, or on its corner, belongs to every
                // cell touching it, and all of those must be in. Example: i = 8, j = 5 gives cell
                // (2,1) with fx 0, so cells (2,1) and (1,1) are both needed.
                bool inside = In(cx, cz) && (fx != 0 || In(cx - 1, cz)) && (fz != 0 || In(cx, cz - 1)) && (fx != 0 || fz != 0 || In(cx - 1, cz - 1));
                if (!inside)
                {
                    // Points outside the shape are capped at FlatGreenOutside, never raised.
                    value = Mathf.Min(value, FlatGreenOutside);
                }
                // Stored values always have magnitude of at least 0.001; an exact 0 becomes
                // +0.001.
                if (Mathf.Abs(value) < 0.001f)
                {
                    value = ((value >= 0f) ? 0.001f : (-0.001f));
                }
                _values[key] = value;
            }
        }

        private bool In(int x, int z)
        {
            if (x >= 0 && z >= 0 && x < F.Shape.Nx && z < F.Shape.Nz)
            {
                return Cell[x, z];
            }
            return false;
        }
    }

    private sealed class FlatLayer
    {
        internal FlatChunkData[] Chunks;

        internal int Cells;

        internal int Triangles;

        internal int IsleTriangles;
    }

    private sealed class FlatChunkData
    {
        internal readonly List<Vector3> V = new List<Vector3>();

        internal readonly List<Vector3> N = new List<Vector3>();

        internal readonly List<Vector2> U = new List<Vector2>();

        internal readonly List<int> T = new List<int>();

        internal int Cx0;

        internal int Cz0;

        internal int Cells;

        internal int Isle;
    }

    /// <summary>
    /// Height lattice with 1-unit steps and 4-step cells. Each cell has a resolution from Span: 1
    /// for Extra cells, 2 for Fine cells, and 4 for other cells and for anything outside the grid.
    /// </summary>
    private sealed class FlatLattice
    {
        internal FinalAscentExitLip.Field F;

        internal bool[,] Fine;

        internal bool[,] Extra;

        internal Func<float, float, float> Height;

        internal int Span(int x, int z)
        {
            if (x < 0 || z < 0 || x >= F.Shape.Nx || z >= F.Shape.Nz)
            {
                return 4;
            }
            if (Extra != null && Extra[x, z])
            {
                return 1;
            }
            if (!Fine[x, z])
            {
                return 4;
            }
            return 2;
        }

        /// <summary>
        /// Cell corners take the stored corner height. A point on a cell edge follows the coarser
        /// of the two cells sharing that edge, so neighbours with different resolution meet without
        /// cracks. Interior points sample Height directly, snapped by FinalAscentExitLip.Snap.
        /// </summary>
        internal void Point(int i, int j, out Vector3 p, out Vector3 n)
        {
            float step = 1f;
            float x = F.Shape.X0 + (float)i * step;
            float z = F.Shape.Z0 + (float)j * step;
            int cx = i / 4;
            int cz = j / 4;
            int fx = i % 4;
            int fz = j % 4;
            if (fx == 0 && fz == 0)
            {
                p = new Vector3(x, F.Corner[cx, cz], z);
                n = CornerOf(cx, cz);
                return;
            }
            int span;
            if (fx == 0 || fz == 0)
            {
                bool alongZ = fx == 0;
                int offset = (alongZ ? fz : fx);
                int before = (alongZ ? Span(cx - 1, cz) : Span(cx, cz - 1));
                int own = Span(cx, cz);
                int coarse = Math.Max(before, own);
                // Off the coarse grid, the point is interpolated between the two coarse points
                // around it. Example: fz = 1 with spans 4 and 2 gives coarse 4, so the endpoints
                // are offsets 0 and 4 with share 0.25. The recursive calls land on multiples of
                // coarse, so they sample directly and the recursion stops.
                if (offset % coarse != 0)
                {
                    int lower = offset - (offset % coarse);
                    Vector3 lowP;
                    Vector3 lowN;
                    Vector3 highP;
                    Vector3 highN;
                    if (alongZ)
                    {
                        Point(i, j - offset + lower, out lowP, out lowN);
                        Point(i, j - offset + lower + coarse, out highP, out highN);
                    }
                    else
                    {
                        Point(i - offset + lower, j, out lowP, out lowN);
                        Point(i - offset + lower + coarse, j, out highP, out highN);
                    }
                    float share = (float)(offset - lower) / (float)coarse;
                    p = new Vector3(x, lowP.y + (highP.y - lowP.y) * share, z);
                    n = Vector3.Lerp(lowN, highN, share).normalized;
                    return;
                }
                // On the coarse grid the height is sampled, but the normal uses the finer side's
                // step.
                span = Math.Min(before, own);
            }
            else
            {
                span = Span(cx, cz);
            }
            p = new Vector3(x, FinalAscentExitLip.Snap(Height(x, z)), z);
            n = TrueNormal(x, z, (float)span * step);
        }

        /// <summary>
        /// If any of the four cells around a corner is finer than 4, the normal is taken from
        /// Height at that finest step; otherwise it comes from corner heights alone. finest * 4 / 4
        /// equals finest.
        /// </summary>
        private Vector3 CornerOf(int cx, int cz)
        {
            int finest = Math.Min(Math.Min(Span(cx - 1, cz - 1), Span(cx, cz - 1)), Math.Min(Span(cx - 1, cz), Span(cx, cz)));
            if (finest < 4)
            {
                return TrueNormal(F.CornerX(cx), F.CornerZ(cz), (float)finest * 4f / 4f);
            }
            return CornerNormal(cx, cz);
        }

        /// <summary>
        /// Central differences of Height with spacing step give the normal (-dx, 1, -dz),
        /// normalized.
        /// </summary>
        private Vector3 TrueNormal(float x, float z, float step)
        {
            float dx = (Height(x + step, z) - Height(x - step, z)) / (2f * step);
            float dz = (Height(x, z + step) - Height(x, z - step)) / (2f * step);
            return new Vector3(0f - dx, 1f, 0f - dz).normalized;
        }

        /// <summary>
        /// The same slope-based normal, computed from neighbouring corner heights 4 units apart.
        /// </summary>
        internal Vector3 CornerNormal(int cx, int cz)
        {
            float h = F.Corner[cx, cz];
            float dx = Slope(cx - 1, cz, cx + 1, cz, h);
            float dz = Slope(cx, cz - 1, cx, cz + 1, h);
            return new Vector3(0f - dx, 1f, 0f - dz).normalized;
        }

        private float Slope(int ax, int az, int bx, int bz, float h)
        {
            // Corner indices run from 0 to Nx and 0 to Nz inclusive here, one more than the cell
            // counts.
            bool hasA = ax >= 0 && az >= 0 && ax <= F.Shape.Nx && az <= F.Shape.Nz;
            bool hasB = bx >= 0 && bz >= 0 && bx <= F.Shape.Nx && bz <= F.Shape.Nz;
            float ha = (hasA ? F.Corner[ax, az] : h);
            float hb = (hasB ? F.Corner[bx, bz] : h);
            // A missing neighbour stands in as h and drops its 4-unit share of the run, so border
            // corners get a one-sided slope, for example (hb - h) / 4. With both neighbours
            // missing the slope is 0.
            float run = (hasA ? 4f : 0f) + (hasB ? 4f : 0f);
            if (!(run > 0f))
            {
                return 0f;
            }
            return (hb - ha) / run;
        }
    }

    private sealed class FlatFindsBuilt
    {
        internal Material Glow;

        internal Material SnapGlow;

        internal Material Shell;

        internal readonly List<GameObject> Pieces = new List<GameObject>();

        internal readonly List<KeyValuePair<GameObject, FinalAscentShoreFlat.SeaFind>> NetRocks = new List<KeyValuePair<GameObject, FinalAscentShoreFlat.SeaFind>>();

        internal readonly List<Transform> Nets = new List<Transform>();

        internal readonly List<Transform> NetKelp = new List<Transform>();

        internal readonly List<KeyValuePair<Transform, Vector3>> Lids = new List<KeyValuePair<Transform, Vector3>>();
    }

    private sealed class FlatFloorBuilt
    {
        internal Transform Reef;

        internal Material Water;

        internal Material Polyp;

        internal Material Stone;

        internal readonly List<FlatHeadBuilt> Heads = new List<FlatHeadBuilt>();

        internal readonly List<FlatCoralBuilt> Corals = new List<FlatCoralBuilt>();

        internal readonly List<GameObject> Stones = new List<GameObject>();
    }

    private sealed class FlatFloorRun
    {
        internal uint Print;

        internal string Said;
    }
}
