/*
 * Defines the data holders that other parts of FinalAscentShoreFlat fill and read, plus two
 * marching-tetrahedra mesh extractors. Both extractors split each grid cube into tetrahedra and
 * sort corners by whether their field value is above zero. Both cache crossing vertices per grid
 * edge, so neighbouring cubes share vertices. CanyonMarch runs its own pipeline: construct it from
 * a probe and a region, call Sample to fill the wall and hole fields, call March to build V, Mode
 * and T, then call Finish to attach normals and fill values and pass everything to CanyonSplit.
 * Marcher expects its caller to load the eight corners of each cube into Idx, Val and Pos before
 * calling Tetra, and it writes vertices, normals, layer weights and rock flags into its
 * CaveSurface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreFlat
    {
        internal sealed class BedGrid
        {
            internal int I0;
            internal int J0;
            internal readonly Dictionary<int, float[,]> FieldY = new Dictionary<int, float[,]>();
            internal readonly Dictionary<int, float[,]> FieldLit = new Dictionary<int, float[,]>();
            internal float[,] Y;
            internal float[,] Rise;
            internal int W;
            internal int D;
            internal bool[,] On;
            internal bool[,] Raised;
            internal bool[,] Lifted;
        }

        internal sealed class CavePart
        {
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<Vector3> N = new List<Vector3>();
            internal readonly List<Vector2> U = new List<Vector2>();
            internal readonly List<int> T = new List<int>();
            internal readonly List<Color> C = new List<Color>();
            internal readonly List<int> Band = new List<int>();
        }

        /// <summary>
        /// Marcher.Cross appends one entry to each of V, N, W and R for every new vertex, so these
        /// four lists stay index-aligned when built that way; W gets the floor blend weight and R
        /// the rock flag that Cross computed.
        /// </summary>
        internal sealed class CaveSurface
        {
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<Vector3> N = new List<Vector3>();
            internal readonly List<float> W = new List<float>();
            internal readonly List<bool> R = new List<bool>();
            internal readonly List<int> T = new List<int>();
            internal readonly HashSet<long> Holes = new HashSet<long>();
            internal readonly CavePart Floor = new CavePart();
            internal readonly CavePart Wall = new CavePart();
        }

        /// <summary>
        /// The caller fills Idx, Val and Pos with one cube's eight corners, then calls Tetra for
        /// each tetrahedron of that cube. S, C, F and Wall must be set before the first call
        /// because Cross reads them.
        /// </summary>
        private sealed class Marcher
        {
            internal FinalAscentShoreFlat.CaveSurface S;
            internal FinalAscentShoreFlat.Cave C;
            internal FinalAscentExitLip.Field F;
            internal float[] Wall;
            internal float[] Hole;
            /// <summary>
            /// When true, Cross treats an edge as a hole edge if either end's Val differs from the
            /// Wall value at that node; when false, every edge is a wall edge.
            /// </summary>
            internal bool InHole;

            /// <summary>
            /// Builds the bit mask pos, setting bit i when corner i of the tetrahedron has Val &gt;
            /// 0; e.g. only corners 0 and 2 above zero gives pos 5, which has two bits set, so the
            /// quad path runs.
            /// </summary>
            internal void Tetra(int a, int b, int c, int d)
            {
                this._q[0] = a; this._q[1] = b; this._q[2] = c; this._q[3] = d;
                int pos = 0;
                for (int i = 0; i < 4; i++)
                {
                    bool p = this.Val[this._q[i]] > 0f;
                    pos |= (p ? 1 : 0) << i;
                }
                // All four corners are on one side (mask 0 or 15), so the surface does not cross
                // this tetrahedron.
                if (pos == 0 || pos == 15)
                {
                    return;
                }
                // n counts the positive corners. With one or three, the odd corner out is the
                // apex, and the surface cuts its three edges as a single triangle.
                int n = (pos & 1) + (pos >> 1 & 1) + (pos >> 2 & 1) + (pos >> 3 & 1);
                if (n == 1 || n == 3)
                {
                    bool one = n == 1; int apex = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        // For n == 1 this picks the single positive corner, and for n == 3 the
                        // single non-positive one; exactly one index matches.
                        if ((pos >> i & 1) == 1 == one) apex = i;
                    }
                    int k = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        if (i != apex) this._rest[k++] = i;
                    }
                    int a2 = this._q[apex];
                    FinalAscentShoreFlat.Tri(S, this.Cross(a2, this._q[this._rest[0]]), this.Cross(a2, this._q[this._rest[1]]), this.Cross(a2, this._q[this._rest[2]]));
                    return;
                }
                // With two positive and two non-positive corners, the four edges that cross the
                // sign change form a quad.
                int p0 = -1, p1 = -1, n0 = -1, n1 = -1;
                for (int i = 0; i < 4; i++)
                {
                    if ((pos >> i & 1) == 1)
                    {
                        if (p0 < 0) p0 = this._q[i]; else p1 = this._q[i];
                    }
                    else
                    {
                        if (n0 < 0) n0 = this._q[i]; else n1 = this._q[i];
                    }
                }
                // The order p0-n0, p0-n1, p1-n1, p1-n0 walks round the quad, and each edge shares
                // a corner with the one before it, so splitting along q1-q3 gives two
                // non-overlapping triangles.
                int q1 = this.Cross(p0, n0), q2 = this.Cross(p0, n1), q3 = this.Cross(p1, n1), q4 = this.Cross(p1, n0);
                FinalAscentShoreFlat.Tri(S, q1, q2, q3);
                FinalAscentShoreFlat.Tri(S, q1, q3, q4);
            }

            /// <summary>
            /// Returns the index of the surface vertex on edge a-b, where a and b are local corner
            /// numbers, and creates the vertex on first use. Edges are keyed by their global node
            /// indices from Idx, so a neighbouring cube that shares the edge gets the same vertex
            /// back.
            /// </summary>
            private int Cross(int a, int b)
            {
                int ia = this.Idx[a], ib = this.Idx[b];
                // m picks the hole cache only when a corner value differs from the wall field at
                // that node. An edge whose two ends both read the wall value uses the wall cache,
                // even inside a hole.
                bool m = this.InHole && (this.Val[a] != this.Wall[ia] || this.Val[b] != this.Wall[ib]);
                Dictionary<long, int> edges = m ? this._holeEdges : this._wallEdges;
                // The smaller index goes in the high 32 bits and the larger in the low bits, so
                // a-b and b-a give one key; e.g. nodes 7 and 3 give (3 << 32) | 7.
                long key = (ia < ib) ? ((long)ia << 32 | (uint)ib) : ((long)ib << 32 | (uint)ia);
                int found;
                if (edges.TryGetValue(key, out found))
                {
                    return found;
                }
                float va = this.Val[a], vb = this.Val[b];
                // Interpolates linearly to the zero crossing. Tetra only reaches Cross on edges
                // whose ends differ in sign, so va - vb is positive. E.g. va 0.3 and vb -0.1 put
                // the vertex 0.75 of the way from a to b.
                Vector3 v = this.Pos[a] + (this.Pos[b] - this.Pos[a]) * (va / (va - vb));
                float lay = 0f;
                bool rock = false;
                Vector3 nrm;
                if (m)
                {
                    float flo = FinalAscentShoreFlat.FloorRho(this.C, this.F, v.x, v.y, v.z), fld = FinalAscentShoreFlat.CaveField(this.C, v.x, v.y, v.z), rk = FinalAscentShoreFlat.CaveRockRho(this.C, v.x, v.y, v.z);
                    // A hole-edge vertex counts as rock when the rock value, sampled at the
                    // vertex, passes CaveRockCut and is at least SoftMin of the floor and cave
                    // values.
                    rock = rk > CaveRockCut && rk >= FinalAscentShoreFlat.SoftMin(flo, fld, 1f);
                    if (rock)
                        nrm = FinalAscentShoreFlat.RockNormal(this.C, v);
                    else
                    {
                        nrm = FinalAscentShoreFlat.WallNormal(this.C, v);
                        // lay maps fld - flo onto 0..1, with 0.5 where the two are equal. E.g. fld
                        // - flo = 0.6 gives 0.8, and a difference of 1 or more gives 1. lay
                        // weights the floor normal against the wall normal and is stored in W.
                        lay = Mathf.Clamp01(0.5f + (fld - flo) / 2f);
                        if (lay > 0f)
                        {
                            Vector3 f = FinalAscentShoreFlat.FloorNormal(this.C, this.F, v);
                        // At full weight the floor normal is used as it is; otherwise the weighted
                        // sum is renormalized.
                        nrm = ((lay >= 1f) ? f : (f * lay + nrm * (1f - lay))).normalized;
                        }
                    }
                }
                else
                {
                    nrm = FinalAscentShoreFlat.WallNormal(this.C, v);
                }
                this.S.V.Add(v);
                this.S.N.Add(nrm);
                this.S.W.Add(lay);
                this.S.R.Add(rock);
                // The vertex is cached after the append, so the next cube sharing this edge
                // returns this index without computing the normal again.
                edges[key] = this.S.V.Count - 1;
                return this.S.V.Count - 1;
            }

            /// <summary>
            /// Holds the current cube's eight corners as node index, field value and world
            /// position. The corner numbers passed to Tetra index into these arrays.
            /// </summary>
            internal readonly int[] Idx = new int[8];
            internal readonly float[] Val = new float[8];
            internal readonly Vector3[] Pos = new Vector3[8];
            /// <summary>
            /// These caches last for the whole Marcher, which lets neighbouring cubes share
            /// vertices. Wall and hole crossings on the same grid edge are kept as separate
            /// vertices.
            /// </summary>
            private readonly Dictionary<long, int> _wallEdges = new Dictionary<long, int>();
            private readonly Dictionary<long, int> _holeEdges = new Dictionary<long, int>();
            /// <summary>
            /// These scratch buffers are shared by every Tetra call on this instance.
            /// </summary>
            private readonly int[] _q = new int[4];
            private readonly int[] _rest = new int[3];
        }

        internal sealed partial class BedLookSet
        {
            internal int Splits;
        }

        /// <summary>
        /// Collects ranges and gaps per key plus totals; Summary renders them as one line using
        /// invariant culture.
        /// </summary>
        private sealed class SpringStats
        {
            /// <summary>
            /// Sorted, so Summary lists entries in ascending key order. Every key here needs a
            /// matching Gap entry, or Summary throws KeyNotFoundException.
            /// </summary>
            internal readonly SortedDictionary<int, Vector2Int> Range = new SortedDictionary<int, Vector2Int>();
            internal readonly SortedDictionary<int, float> Gap = new SortedDictionary<int, float>();
            internal bool Ok = true;
            internal int Percent;
            internal int Fewest;
            internal float Least;
            internal int Relaxed;
            internal int NoChannel;
            /// <summary>
            /// When non-null, Summary puts this text first, followed by "; ".
            /// </summary>
            internal string Fail;

            internal string Summary()
            {
                // Invariant culture keeps the decimal separator a dot whatever the machine's
                // locale is.
                System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
                List<string> list = new List<string>();
                foreach (KeyValuePair<int, Vector2Int> keyValuePair in this.Range)
                {
                    // E.g. key 2 with range (3, 7) and gap 4 gives "p2 3-7 (least gap 4)"; the
                    // "0.#" format keeps at most one decimal place.
                    list.Add(string.Format(invariantCulture, "p{0} {1}-{2} (least gap {3:0.#})", new object[]
					{
						keyValuePair.Key,
						keyValuePair.Value.x,
						keyValuePair.Value.y,
						this.Gap[keyValuePair.Key]
					}));
                }
                // E.g. with Fail null, that one entry, Least 2.5, Relaxed 1 and NoChannel 0, the
                // result is "p2 3-7 (least gap 4); least gap 2.5, spring gap relaxed 1x, 0 canyons
                // without a channel spring".
                return ((this.Fail != null) ? (this.Fail + "; ") : "") + string.Join(", ", list.ToArray()) + string.Format(invariantCulture, "; least gap {0:0.#}, spring gap relaxed {1}x, {2} canyons without a channel spring", new object[]
				{
					this.Least,
					this.Relaxed,
					this.NoChannel
				});
            }
        }

        internal sealed class CoralHead
        {
            internal readonly List<FinalAscentShoreFlat.CoralBase> Bases = new List<FinalAscentShoreFlat.CoralBase>();
            internal readonly List<FinalAscentShoreFlat.CoralPiece> Pieces = new List<FinalAscentShoreFlat.CoralPiece>();
            internal int Anchor = -1;
            internal float Grow = 1f;
        }

        internal sealed class CaveGlow
        {
            internal readonly List<Vector3> V = new List<Vector3>();
            internal readonly List<Color> C = new List<Color>();
            internal readonly List<int> Spots = new List<int>();
            internal readonly List<int> Shafts = new List<int>();
            internal int SpotCount;
            internal int Halos;
            internal int ShaftCount;
        }

        internal sealed class Cave
        {
            internal readonly List<CaveTube> Tubes = new List<CaveTube>();
            internal readonly List<CaveRoom> Rooms = new List<CaveRoom>();
            internal readonly List<CaveRock> Rocks = new List<CaveRock>();
            internal int Flank = -1;
            internal int Head = -1;
            internal readonly List<Vector4> Pockets = new List<Vector4>();
            internal readonly List<UnityEngine.Vector3> Bags = new List<UnityEngine.Vector3>();
            internal readonly List<UnityEngine.Vector3[]> Bores = new List<UnityEngine.Vector3[]>();
            /// <summary>
            /// Lazily yields every room and then Air, but yields Air only when its RH is above
            /// zero. Air must be non-null before enumerating, or the RH read throws. Because this
            /// is an iterator, Rooms is read afresh on each enumeration, and changing Rooms during
            /// an enumeration throws.
            /// </summary>
            internal IEnumerable<CaveRoom> Shapes
            {
                get
                {
                    foreach (CaveRoom caveRoom in this.Rooms)
                    {
                        yield return caveRoom;
                    }
                    if (this.Air.RH > 0f)
                    {
                        yield return this.Air;
                    }
                }
            }
            /// <summary>
            /// Returns the first room flagged Treasure, or else the first room; with Rooms empty,
            /// the Rooms[0] fallback throws ArgumentOutOfRangeException.
            /// </summary>
            internal CaveRoom Chamber
            {
                get
                {
                    foreach (CaveRoom caveRoom in this.Rooms)
                    {
                        if (caveRoom.Treasure)
                        {
                            return caveRoom;
                        }
                    }
                    return this.Rooms[0];
                }
            }

            internal int Section;
            internal CaveAnchor Anchor;
            internal float X;
            internal float Z;
            internal float Ground;
            internal uint Seed;
            internal float Route;
            internal int Owner;
            internal CaveRoom Air;
            internal CaveRoom[] ShapeList;
            internal Vector3 Min;
            internal Vector3 Max;
            internal float Roof;
            internal Vector3 PearlSpot;
            internal bool PearlRoll;
        }
        /// <summary>
        /// Samples a wall field (the cave value) and a hole field on a regular grid over one
        /// CanyonRegion and meshes their zero surfaces with marching tetrahedra; positive values
        /// count as solid. Calls must go Sample, March, Finish: March reads the arrays that Sample
        /// fills, and Finish reads the V, Mode and T that March builds.
        /// </summary>
        private sealed class CanyonMarch
        {
            private readonly CanyonProbe _p;
            private readonly float[] _wall;
            private readonly float[] _hole;
            private readonly bool[] _holeCol;
            /// <summary>
            /// Set per column by March; it decides which field the corners read and which caches
            /// Cross uses.
            /// </summary>
            private bool _inHole;
            /// <summary>
            /// Caches exact samples on the fixed 4-unit lattice that BoxEdge uses, keyed by packed
            /// lattice coordinates.
            /// </summary>
            private readonly Dictionary<long, UnityEngine.Vector2> _coarse = new Dictionary<long, UnityEngine.Vector2>();
            internal readonly List<UnityEngine.Vector3> V = new List<UnityEngine.Vector3>();
            /// <summary>
            /// True for vertices that came from hole edges; kept index-aligned with V.
            /// </summary>
            internal readonly List<bool> Mode = new List<bool>();
            internal readonly List<int> T = new List<int>();
            private readonly Dictionary<long, int> _wallEdges = new Dictionary<long, int>();
            private readonly Dictionary<long, int> _holeEdges = new Dictionary<long, int>();
            /// <summary>
            /// These map a grid node index to the vertex snapped onto that node, so every edge
            /// welded to one node shares a single vertex.
            /// </summary>
            private readonly Dictionary<long, int> _wallPoints = new Dictionary<long, int>();
            private readonly Dictionary<long, int> _holePoints = new Dictionary<long, int>();
            private readonly int[] _idx = new int[8];
            private readonly float[] _val = new float[8];
            private readonly UnityEngine.Vector3[] _pos = new UnityEngine.Vector3[8];
            private readonly int[] _q = new int[4];
            private readonly CanyonRegion _r;
            private readonly int _nx;
            private readonly int _ny;
            private readonly int _nz;

            /// <summary>
            /// Node count per axis is the span divided by the step, rounded, plus one; e.g. x from
            /// 0 to 16 with Step 4 gives 5 nodes and 4 cells. Both fields hold one value per node,
            /// indexed ix + nx * (iy + ny * iz). _holeCol holds one flag per x-z cell column.
            /// </summary>
            internal CanyonMarch(CanyonProbe p, CanyonRegion r)
            {
                this._p = p;
                this._r = r;
                this._nx = Mathf.RoundToInt((r.Max.x - r.Min.x) / r.Step) + 1;
                this._ny = Mathf.RoundToInt((r.Max.y - r.Min.y) / r.StepY) + 1;
                this._nz = Mathf.RoundToInt((r.Max.z - r.Min.z) / r.Step) + 1;
                this._wall = new float[this._nx * this._ny * this._nz];
                this._hole = new float[this._nx * this._ny * this._nz];
                this._holeCol = new bool[(this._nx - 1) * (this._nz - 1)];
            }

            private Vector3 At(int ix, int iy, int iz)
            {
                return new Vector3(this._r.Min.x + ix * this._r.Step, this._r.Min.y + iy * this._r.StepY, this._r.Min.z + iz * this._r.Step);
            }

            /// <summary>
            /// Far regions lower the column's Field by 0.5 on every lookup, so Sample, Finish and
            /// Grad all see the same shifted column.
            /// </summary>
            private CanyonCol Column(float x, float z)
            {
                CanyonCol col = FinalAscentShoreFlat.CanyonColumn(this._p, x, z);
                if (this._r.Far)
                {
                    col.Field -= 0.5f;
                }
                return col;
            }

            /// <summary>
            /// Far regions return a constant 100. Because it is positive, the wall field reads
            /// solid everywhere there and produces no wall surface.
            /// </summary>
            private float Cave(float x, float y, float z)
            {
                if (!this._r.Far)
                {
                    return FinalAscentShoreFlat.CanyonCaveRho(this._p, x, y, z);
                }
                return 100f;
            }

            /// <summary>
            /// Takes an exact sample at one point: x is the cave value, and y is the hole value
            /// computed from the column and that cave value; both pass through NoZero.
            /// </summary>
            private Vector2 True(float x, float y, float z)
            {
                CanyonCol col = this.Column(x, z);
                float cave = FinalAscentShoreFlat.NoZero(this.Cave(x, y, z));
                return new Vector2(cave, FinalAscentShoreFlat.NoZero(FinalAscentShoreFlat.CanyonHoleRho(this._p, ref col, y, cave)));
            }

            /// <summary>
            /// The lattice has 4-unit x and z spacing starting at x = -200 and z = FrontZ, and
            /// stepY spacing from y = 0. Each coordinate is offset by 4096 and shifted into its own
            /// field (shifts 40, 20 and 0); e.g. (0, 1, -2) packs 4096, 4097 and 4094.
            /// </summary>
            private Vector2 Coarse(int cx, int cy, int cz, float stepY)
            {
                long key = ((long)(cx + 4096) << 40) ^ ((long)(cy + 4096) << 20) ^ (cz + 4096);
                Vector2 found;
                if (this._coarse.TryGetValue(key, out found))
                {
                    return found;
                }
                // BoxEdge always passes 4 for stepY, which matches its gy = y / 4.
                found = this.True(-200f + cx * 4f, cy * stepY, FrontZ + cz * 4f);
                this._coarse[key] = found;
                return found;
            }

            /// <summary>
            /// The first pass marks which x-z cell columns lie over a hole; the second fills _wall
            /// and _hole at every node. March depends on both passes.
            /// </summary>
            internal void Sample()
            {
                FinalAscentExitLip.Field field = this._p.F;
                for (int cz = 0; cz + 1 < this._nz; cz++)
                {
                    for (int cx = 0; cx + 1 < this._nx; cx++)
                    {
                        Vector3 mid = this.At(cx, 0, cz) + new Vector3(0.5f * this._r.Step, 0f, 0.5f * this._r.Step);
                        // The hole test uses only the cell centre's x and z; y plays no part.
                        bool hole = FinalAscentShoreFlat.HoleAt(field, this._p.Hole, mid.x, mid.z);
                        // Far regions also test the four points a quarter step from the centre, so
                        // a column is marked if a hole touches any of those five points.
                        if (this._r.Far && !hole)
                        {
                            float q = 0.25f * this._r.Step;
                            hole = FinalAscentShoreFlat.HoleAt(field, this._p.Hole, mid.x - q, mid.z - q) || FinalAscentShoreFlat.HoleAt(field, this._p.Hole, mid.x + q, mid.z - q) || FinalAscentShoreFlat.HoleAt(field, this._p.Hole, mid.x - q, mid.z + q) || FinalAscentShoreFlat.HoleAt(field, this._p.Hole, mid.x + q, mid.z + q);
                        }
                        this._holeCol[cx + (this._nx - 1) * cz] = hole;
                    }
                }
                CanyonCol col = default(CanyonCol);
                for (int iz = 0; iz < this._nz; iz++)
                {
                    for (int ix = 0; ix < this._nx; ix++)
                    {
                        Vector3 foot = this.At(ix, 0, iz);
                        bool haveCol = false;
                        for (int iy = 0; iy < this._ny; iy++)
                        {
                            int n = ix + this._nx * (iy + this._ny * iz);
                            float y = this._r.Min.y + iy * this._r.StepY;
                            Vector2 rho;
                            // In Box regions, the outer shell of nodes takes its values from
                            // BoxEdge instead of direct sampling.
                            if (this._r.Box && (ix == 0 || iy == 0 || iz == 0 || ix == this._nx - 1 || iy == this._ny - 1 || iz == this._nz - 1))
                            {
                                rho = this.BoxEdge(foot.x, y, foot.z);
                            }
                            else
                            {
                                // The column is looked up at most once per (ix, iz) and reused for
                                // every height; shell nodes served by BoxEdge don't trigger the
                                // lookup.
                                if (!haveCol)
                                {
                                    col = this.Column(foot.x, foot.z);
                                    haveCol = true;
                                }
                                float cave = FinalAscentShoreFlat.NoZero(this.Cave(foot.x, y, foot.z));
                                rho = new Vector2(cave, FinalAscentShoreFlat.NoZero(FinalAscentShoreFlat.CanyonHoleRho(this._p, ref col, y, cave)));
                            }
                            this._wall[n] = rho.x;
                            this._hole[n] = rho.y;
                        }
                    }
                }
            }

            /// <summary>
            /// Converts the point to coarse-lattice units and snaps fractions below CanyonWeld to
            /// zero; e.g. x = -190 gives gx 2.5, so ix is 2 and fx is 0.5. On a lattice node it
            /// returns that node's cached sample. On a lattice face it interpolates that face's
            /// corners with Face. Anywhere else it samples exactly with True.
            /// </summary>
            private Vector2 BoxEdge(float x, float y, float z)
            {
                float gx = (x + 200f) / 4f;
                float gy = y / 4f;
                float gz = (z - FrontZ) / 4f;
                // The 0.0001 bias stops a value that float error leaves just under a whole number
                // from flooring into the cell below.
                int ix = Mathf.FloorToInt(gx + 0.0001f);
                int iy = Mathf.FloorToInt(gy + 0.0001f);
                int iz = Mathf.FloorToInt(gz + 0.0001f);
                float fx = Mathf.Clamp01(gx - ix);
                float fy = Mathf.Clamp01(gy - iy);
                float fz = Mathf.Clamp01(gz - iz);
                fx = fx < CanyonWeld ? 0f : fx;
                fy = fy < CanyonWeld ? 0f : fy;
                fz = fz < CanyonWeld ? 0f : fz;
                if (fx == 0f && fy == 0f && fz == 0f)
                {
                    return this.Coarse(ix, iy, iz, 4f);
                }
                // fx is tested first, so a point on an edge where two fractions are zero is
                // interpolated within the x face.
                if (fx == 0f)
                {
                    return Face(fy, fz, (int du, int dv) => this.Coarse(ix, iy + du, iz + dv, 4f));
                }
                if (fy == 0f)
                {
                    return Face(fx, fz, (int du, int dv) => this.Coarse(ix + du, iy, iz + dv, 4f));
                }
                if (fz == 0f)
                {
                    return Face(fx, fy, (int du, int dv) => this.Coarse(ix + du, iy + dv, iz, 4f));
                }
                return this.True(x, y, z);
            }

            /// <summary>
            /// Interpolates across a unit square split along its u = v diagonal. It uses corners
            /// (0,0), (1,0) and (1,1) when u &gt;= v, and (0,0), (0,1) and (1,1) otherwise, with
            /// weights that sum to 1. E.g. u 0.75 and v 0.25 give weights 0.25, 0.5 and 0.25.
            /// </summary>
            private static Vector2 Face(float u, float v, Func<int, int, Vector2> corner)
            {
                Vector2 c00 = corner(0, 0);
                Vector2 c11 = corner(1, 1);
                Vector2 mix = (u >= v) ? (c00 * (1f - u) + corner(1, 0) * (u - v) + c11 * v) : (c00 * (1f - v) + corner(0, 1) * (v - u) + c11 * u);
                return new Vector2(FinalAscentShoreFlat.NoZero(mix.x), FinalAscentShoreFlat.NoZero(mix.y));
            }

            /// <summary>
            /// Returns true when the point lies inside any Skip box; March uses this to leave whole
            /// cells unmeshed.
            /// </summary>
            private bool Skipped(Vector3 centre)
            {
                foreach (Bounds box in this._r.Skip)
                {
                    if (FinalAscentShoreFlat.Inside(box, centre.x, centre.y, centre.z))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Walks every cell and chooses per column whether to mesh the hole field or the wall
            /// field. It runs the six tetrahedra from Tets on each cell that has corners on both
            /// sides of zero.
            /// </summary>
            internal void March()
            {
                Vector3 half = new Vector3(0.5f * this._r.Step, 0.5f * this._r.StepY, 0.5f * this._r.Step);
                for (int cz = 0; cz + 1 < this._nz; cz++)
                {
                    for (int cx = 0; cx + 1 < this._nx; cx++)
                    {
                        this._inHole = this._holeCol[cx + (this._nx - 1) * cz];
                        // Far regions mesh only hole columns.
                        if (!this._inHole && this._r.Far)
                        {
                            continue;
                        }
                        // A non-hole column in a near region is meshed only if its x-z footprint
                        // overlaps the x-z extent of some cave's box; the loop keeps testing the
                        // remaining caves even after a hit.
                        if (!this._inHole)
                        {
                            bool near = false;
                            Vector3 mid = this.At(cx, 0, cz) + half;
                            foreach (CanyonCave cave in this._p.Caves)
                            {
                                Bounds box = FinalAscentShoreFlat.CaveBox(cave);
                                near |= mid.x + half.x >= box.min.x && mid.x - half.x <= box.max.x && mid.z + half.z >= box.min.z && mid.z - half.z <= box.max.z;
                            }
                            if (!near)
                            {
                                continue;
                            }
                        }
                        for (int cy = 0; cy + 1 < this._ny; cy++)
                        {
                            // Cells whose centre lies inside a Skip box are dropped.
                            if (this._r.Skip.Count > 0 && this.Skipped(this.At(cx, cy, cz) + half))
                            {
                                continue;
                            }
                            int inside = 0;
                            for (int j = 0; j < 8; j++)
                            {
                                // Corner j takes its x, y and z offsets from bits 0, 1 and 2; e.g.
                                // j = 6 is (0, 1, 1). Tets refers to corners by this numbering.
                                int dx = j & 1, dy = j >> 1 & 1, dz = j >> 2 & 1;
                                int n = cx + dx + this._nx * (cy + dy + this._ny * (cz + dz));
                                this._idx[j] = n;
                                this._pos[j] = this.At(cx + dx, cy + dy, cz + dz);
                                float val = this._inHole ? this._hole[n] : this._wall[n];
                                this._val[j] = val;
                                inside += (val > 0f) ? 1 : 0;
                            }
                            // All eight corners are on one side of zero, so no tetrahedron of this
                            // cube can cross it.
                            if (inside == 0 || inside == 8)
                            {
                                continue;
                            }
                            for (int t = 0; t < 6; t++)
                            {
                                this.Tetra(FinalAscentShoreFlat.Tets[t, 0], FinalAscentShoreFlat.Tets[t, 1], FinalAscentShoreFlat.Tets[t, 2], FinalAscentShoreFlat.Tets[t, 3]);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Uses the same case split as Marcher.Tetra, but also computes toOpen, the vector from
            /// the mean of the positive corners to the mean of the others, which Tri uses to orient
            /// triangles. Past the early return, pos is never 0 or 15, so both counts are at least
            /// one and neither division is by zero.
            /// </summary>
            private void Tetra(int a, int b, int c, int d)
            {
                this._q[0] = a; this._q[1] = b; this._q[2] = c; this._q[3] = d;
                int pos = 0;
                for (int i = 0; i < 4; i++)
                {
                    bool p = this._val[this._q[i]] > 0f;
                    pos |= (p ? 1 : 0) << i;
                }
                if (pos == 0 || pos == 15)
                {
                    return;
                }
                Vector3 solid = Vector3.zero, open = Vector3.zero;
                int nSolid = 0, nOpen = 0;
                for (int i = 0; i < 4; i++)
                {
                    if ((pos >> i & 1) == 1)
                    {
                        solid += this._pos[this._q[i]];
                        nSolid++;
                    }
                    else
                    {
                        open += this._pos[this._q[i]];
                        nOpen++;
                    }
                }
                Vector3 toOpen = open / (float)nOpen - solid / (float)nSolid;
                if (nSolid == 1 || nSolid == 3)
                {
                    bool one = nSolid == 1; int apex = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        if ((pos >> i & 1) == 1 == one) apex = i;
                    }
                    int[] rest = new int[3];
                    int k = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        if (i != apex) rest[k++] = i;
                    }
                    int a2 = this._q[apex];
                    this.Tri(this.Cross(a2, this._q[rest[0]]), this.Cross(a2, this._q[rest[1]]), this.Cross(a2, this._q[rest[2]]), toOpen);
                    return;
                }
                int p0 = -1, p1 = -1, n0 = -1, n1 = -1;
                for (int i = 0; i < 4; i++)
                {
                    if ((pos >> i & 1) == 1)
                    {
                        if (p0 < 0) p0 = this._q[i]; else p1 = this._q[i];
                    }
                    else
                    {
                        if (n0 < 0) n0 = this._q[i]; else n1 = this._q[i];
                    }
                }
                int q1 = this.Cross(p0, n0), q2 = this.Cross(p0, n1), q3 = this.Cross(p1, n1), q4 = this.Cross(p1, n0);
                this.Tri(q1, q2, q3, toOpen);
                this.Tri(q1, q3, q4, toOpen);
            }

            /// <summary>
            /// Uses the same edge keying and hole/wall choice as Marcher.Cross, and adds endpoint
            /// ordering and welding to grid nodes.
            /// </summary>
            private int Cross(int a, int b)
            {
                int ia = this._idx[a], ib = this._idx[b];
                bool m = this._inHole && (this._val[a] != this._wall[ia] || this._val[b] != this._wall[ib]);
                Dictionary<long, int> edges = m ? this._holeEdges : this._wallEdges;
                long key = (ia < ib) ? ((long)ia << 32 | (uint)ib) : ((long)ib << 32 | (uint)ia);
                int found;
                if (edges.TryGetValue(key, out found))
                {
                    return found;
                }
                Vector3 pa = this._pos[a], pb = this._pos[b];
                float va = this._val[a], vb = this._val[b];
                // Endpoints are put in x, then y, then z order before interpolating, so the same
                // edge gives the same float position whichever corner is passed first.
                bool swapped = pb.x < pa.x || (pb.x == pa.x && (pb.y < pa.y || (pb.y == pa.y && pb.z < pa.z)));
                if (swapped)
                {
                    Vector3 tp = pa; pa = pb; pb = tp;
                    float tv = va; va = vb; vb = tv;
                }
                float t = va / (va - vb);
                float len = (pb - pa).magnitude;
                // A crossing within CanyonWeld of an endpoint is snapped onto that grid node
                // instead of creating a sliver vertex.
                if (t * len <= CanyonWeld || (1f - t) * len <= CanyonWeld)
                {
                    bool atStart = t * len <= CanyonWeld;
                    // Maps the chosen end back to its grid index. When not swapped, pa is corner
                    // a, so the start is ia. When swapped, pb is corner a, so the end is ia.
                    int node = (atStart == !swapped) ? ia : ib;
                    // These caches are kept per node, so every edge that snaps to the same node
                    // gets the same vertex; the edge cache also stores that index.
                    Dictionary<long, int> points = m ? this._holePoints : this._wallPoints;
                    int index;
                    if (!points.TryGetValue((long)node, out index))
                    {
                        this.V.Add(atStart ? pa : pb);
                        this.Mode.Add(m);
                        index = this.V.Count - 1;
                        points[(long)node] = index;
                    }
                    edges[key] = index;
                    return index;
                }
                Vector3 v = pa + (pb - pa) * t;
                this.V.Add(v);
                this.Mode.Add(m);
                edges[key] = this.V.Count - 1;
                return this.V.Count - 1;
            }

            /// <summary>
            /// Drops triangles with a repeated index, which welding produces when two edges snap to
            /// one node. Otherwise it flips b and c when needed, so the cross product of (b - a)
            /// and (c - a) points toward the open side.
            /// </summary>
            private void Tri(int a, int b, int c, Vector3 toOpen)
            {
                if (a == b || b == c || a == c)
                {
                    return;
                }
                Vector3 face = Vector3.Cross(this.V[b] - this.V[a], this.V[c] - this.V[a]);
                this.T.Add(a);
                if (Vector3.Dot(face, toOpen) >= 0f)
                {
                    this.T.Add(b);
                    this.T.Add(c);
                    return;
                }
                this.T.Add(c);
                this.T.Add(b);
            }

            /// <summary>
            /// Copies vertices and triangles into the piece. It then builds a CutPoint for each
            /// vertex with a normal, a fill value and a stratum, and passes them to CanyonSplit
            /// along with T.
            /// </summary>
            internal void Finish(CanyonPiece piece)
            {
                piece.V.AddRange(this.V);
                piece.T.AddRange(this.T);
                Canyon canyon = this._p.C;
                CutPoint[] points = new CutPoint[this.V.Count];
                for (int i = 0; i < this.V.Count; i++)
                {
                    Vector3 v = this.V[i];
                    CanyonCol col = this.Column(v.x, v.z);
                    float cave = this.Cave(v.x, v.y, v.z);
                    float soft;
                    float rock = FinalAscentShoreFlat.CanyonRock(this._p, ref col, v.y, out soft);
                    Vector3 normal;
                    float fill;
                    // This branch takes wall vertices, and hole vertices whose cave value is more
                    // than CanyonWeld below the competing surface (Field - y when M <= 0,
                    // otherwise the rock value). They use the cave-only gradient as the normal,
                    // and fill = normal.y - 0.7, so fill is positive only where normal.y exceeds
                    // 0.7.
                    if (!this.Mode[i] || cave < ((col.M <= 0f) ? (col.Field - v.y) : rock) - CanyonWeld)
                    {
                        normal = this.Grad(v, true);
                        fill = normal.y - 0.7f;
                    }
                    else
                    {
                        // Only columns with M above zero use the rock-and-cave gradient; otherwise
                        // grad is straight up.
                        Vector3 grad = (col.M > 0f) ? this.Grad(v, false) : Vector3.up;
                        if (col.M >= 1f)
                        {
                            normal = grad;
                        }
                        else
                        {
                            // The field normal and grad are blended by M; e.g. M 0.25 weights them
                            // 0.75 and 0.25 before renormalizing. With M = 0 the result is the
                            // field normal alone.
                            normal = (FinalAscentShoreFlat.FieldNormal(this._p.F, v.x, v.z) * (1f - col.M) + grad * col.M).normalized;
                        }
                        // fill is the larger of the capped floor term and the amount by which soft
                        // exceeds the depth to Top, limited to normal.y - 0.35. Columns with M
                        // below 0.5 are then raised to at least normal.y - 0.5.
                        float cap = FinalAscentShoreFlat.SMin(soft, col.Top - v.y, 1.2f);
                        float below = col.Floor - v.y - cap;
                        float over = soft - (col.Top - v.y);
                        fill = Mathf.Min(Mathf.Max(below, over), normal.y - 0.35f);
                        fill = (col.M < 0.5f) ? Mathf.Max(fill, normal.y - 0.5f) : fill;
                    }
                    float stratum = FinalAscentShoreFlat.CanyonStratumAt(canyon, v);
                    points[i] = new CutPoint
                    {
                        Id = i,
                        P = v,
                        N = normal,
                        F = (fill == 0f) ? -1e-05f : fill,
                        S = stratum
                    };
                }
                FinalAscentShoreFlat.CanyonSplit(canyon, this.T, points, piece, false);
            }

            /// <summary>
            /// Takes central differences with a 0.3 step on each axis, six samples in all. The
            /// result is negated so that it points from positive values toward lower ones. With
            /// cavesOnly it uses the cave value alone; otherwise it uses the minimum of rock and
            /// cave.
            /// </summary>
            private Vector3 Grad(Vector3 v, bool cavesOnly)
            {
                float Rho(float x, float y, float z)
                {
                    float cave = this.Cave(x, y, z);
                    if (cavesOnly)
                    {
                        return cave;
                    }
                    CanyonCol col = this.Column(x, z);
                    float soft;
                    return Mathf.Min(FinalAscentShoreFlat.CanyonRock(this._p, ref col, y, out soft), cave);
                }
                Vector3 g = new Vector3(Rho(v.x + 0.3f, v.y, v.z) - Rho(v.x - 0.3f, v.y, v.z), Rho(v.x, v.y + 0.3f, v.z) - Rho(v.x, v.y - 0.3f, v.z), Rho(v.x, v.y, v.z + 0.3f) - Rho(v.x, v.y, v.z - 0.3f));
                // The negated comparison also catches NaN, so the method falls back to straight up
                // when the gradient is too small or undefined.
                if (!(g.sqrMagnitude > 1e-12f))
                {
                    return Vector3.up;
                }
                return -g.normalized;
            }
        }
        internal sealed partial class CanyonProbe
		{
			internal readonly List<CanyonBoulder> Boulders = new List<CanyonBoulder>();
			internal readonly List<CanyonSpire> Spires = new List<CanyonSpire>();
			internal readonly List<CanyonBulge> Bulges = new List<CanyonBulge>();
			internal readonly List<CanyonLedge> Ledges = new List<CanyonLedge>();
			internal readonly List<CanyonJut> Juts = new List<CanyonJut>();
			internal readonly List<CanyonRope> Ropes = new List<CanyonRope>();
			internal readonly List<CanyonCalm> Calm = new List<CanyonCalm>();
			/// <summary>
			/// March reads this list to decide which non-hole columns in near regions get meshed.
			/// </summary>
			internal readonly List<CanyonCave> Caves = new List<CanyonCave>();
		}
    }
}
