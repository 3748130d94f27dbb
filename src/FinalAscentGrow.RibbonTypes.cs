/*
 * Collects the helpers and data records behind FinalAscentGrow's grow step. Check helpers append
 * "ok"/"FAIL" lines to a TongueCheck and test probe points against refusing bounds. Lattice
 * helpers share one LatticeBuild: cached corner and cut vertices feed triangles that are clipped
 * against the sign of a split field, giving a mesh with shared vertices. Piece copies chosen
 * triangles of a GrowMesh into a compact new mesh, remapping indices and sharing cut vertices by
 * key. KilnRelief rolls a seeded ring of ridges and gullies, tabulates their drift and fade by
 * height, and samples a relief offset for any angle and height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Builds an anchor centred on (x, z), with Cx/Cz starting equal to X/Z and Low at zero.
        /// Pull is half of Half, capped at 1.5: the default half 2 gives Pull 1, and half 4 gives
        /// 1.5 rather than 2.
        /// </summary>
        internal static RestLinkAnchor Anchor(int id, float x, float z, float top,
            float r = 3f, float half = 2f)
        {
            return new RestLinkAnchor
            {
                Id = id, X = x, Z = z, Top = top, Half = half,
                Pull = Mathf.Min(0.5f * half, 1.5f), Cx = x, Cz = z, R = r, Low = 0f,
            };
        }
        /// <summary>
        /// Appends one report line to the check. The "ok   " and "FAIL " prefixes are the same
        /// width, so names line up. A non-null got adds " -&gt; got", so Note("wall", false, "12",
        /// ref a) writes "FAIL wall -&gt; 12".
        /// </summary>
        private static void Note(string what, bool ok, string got,
            ref TongueCheck a)
        {
            a.lines.Add((ok ? "ok   " : "FAIL ") + what +
                (got != null ? " -> " + got : ""));
        }
        /// <summary>
        /// Builds a collision soup from the check's own wall quad plus two side walls. These stand
        /// at x = 9 and x = -9, span z from -300 to 0 and run from height high up to 800. The last
        /// direction argument of each quad points back toward x = 0.
        /// </summary>
        private static RestSoup TongueWalls(float high, ref TongueCheck a)
        {
            return TongueSoup(new Vector3[][]
            {
                a.wallQuad,
                TongueQuad(new Vector3(9f, 800f, -300f), new Vector3(9f, 800f, 0f),
                    new Vector3(9f, high, 0f), new Vector3(9f, high, -300f),
                    Vector3.left),
                TongueQuad(new Vector3(-9f, 800f, 0f), new Vector3(-9f, 800f, -300f),
                    new Vector3(-9f, high, -300f), new Vector3(-9f, high, 0f),
                    Vector3.right),
            });
        }
        /// <summary>
        /// Returns a 45 degree rotation about the Y axis with a translation along X only. The
        /// cosine and sine terms are both 0.70710678, so (1, 0, 0) maps to (0.707 + x, 0, -0.707).
        /// Y coordinates pass through unchanged.
        /// </summary>
        internal static Matrix4x4 Diagonal(float x)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = 0.70710678f; m.m02 = 0.70710678f;
            m.m20 = -0.70710678f; m.m22 = 0.70710678f;
            m.m03 = x;
            return m;
        }
        /// <summary>
        /// Probes the point (x, y, sOut - a.cs) against every part in a.parts. It returns true at
        /// the first part that refuses, and false when none does or the list is empty.
        /// </summary>
        private static bool PartsRefuse(float x, float y, float sOut, ref TongueCheck a)
        {
            foreach (Bounds part in a.parts)
            {
                if (RestAreaRefuses(part, 0f, new Vector3(x, y, sOut - a.cs))) return true;
            }
            return false;
        }
        // Named TongueGradeProbe (was TongueGrade): the nested class TongueGrade of FinalAscentGrow.DecorTypes.cs
        // holds that name in this partial class.
        private static int TongueGradeProbe(float dx, float flush, out string got, ref TongueCheck a)
        {
            // The funnel soup is built fresh on each probe. A ray then runs forward from (dx,
            // TongueLoose, FlatApronDecorEnd) for at most CitadelColumnHall units.
            RestSoup self = TongueFunnel(999f);
            float hit;
            Vector3 normal;
            // A miss returns -1 with the text "no face", and no tongue fit is attempted.
            if (!self.Cast(new Vector3(dx, TongueLoose, FlatApronDecorEnd), Vector3.forward, CitadelColumnHall, out hit, out normal, true))
            {
                got = "no face";
                return -1;
            }
            // The hit point is snapped before fitting. front measures the open depth back from it,
            // limited to 10.
            Vector3 south = NadirRound16(new Vector3(dx, TongueLoose,
                FlatApronDecorEnd + hit));
            float front = TongueFront(self, south, Vector3.back, 10f);
            // TongueFit runs with the fixed seed 24301u, so repeated probes at the same dx give
            // the same fit. Its size argument is Round16(front + 2) but never below 8.
            bool clean = TongueFit(self, south, Vector3.back, 1400f, a.layout, 24301u,
                out RestTongue link, out got, front, a.last, 68f,
                Mathf.Max(8f, Round16(front + 2f)), flush);
            // On failure, got still holds TongueFit's message when it is read here, so the failure
            // reason survives inside the new text. A success with front 12, grade 2 and reach 40
            // reads "front 12: grade 2, 40 long".
            got = string.Format(a.inv, "front {0:0}: {1}", front,
                clean ? string.Format("grade {0}, {1:0} long", link.Grade, link.Reach) : got);
            return clean ? link.Grade : -1;
        }
        /// <summary>
        /// Works like PartsRefuse but tests a.shellParts at x = 0. The s offset comes from
        /// TongueSiteS(a.gm) instead of a.cs, and the result is true on the first refusal.
        /// </summary>
        private static bool ShellRefuses(float y, float sOut, ref TongueCheck a)
        {
            foreach (Bounds part in a.shellParts)
            {
                if (RestAreaRefuses(part, 0f, new Vector3(0f, y, sOut - TongueSiteS(a.gm))))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the mesh index of lattice corner (i, j), creating it once and reusing it so that
        /// neighbouring triangles share vertices. The key puts i in the high 32 bits and j, cast to
        /// uint, in the low 32 bits, so a negative j cannot overwrite i. For example, i = 1 and j =
        /// -1 give 0x1_FFFFFFFF. UVs are the world XZ position scaled by 0.1.
        /// </summary>
        private static int LatticePoint(int i, int j, ref LatticeBuild a)
        {
            long key = ((long)i << 32) | (uint)j;
            int index;
            if (a.at.TryGetValue(key, out index)) return index;
            Vector3 v, face;
            a.lat.Point(i, j, out v, out face);
            index = a.verts.Count;
            a.at[key] = index;
            a.verts.Add(v); a.normals.Add(face);
            a.uv.Add(new Vector2(v.x, v.z) * 0.1f);
            return index;
        }
        /// <summary>
        /// Returns the vertex where the split field crosses zero on the lattice edge between two
        /// corners. It is cached per edge, so the two triangles beside an edge share one cut
        /// vertex.
        /// </summary>
        private static int LatticeCut(int ia, int ja, int ib, int jb,
            ref LatticeBuild a)
        {
            long ka = ((long)ia << 32) | (uint)ja, kb = ((long)ib << 32) | (uint)jb;
            // The ends are put in key order, with i and j swapped along with the key. This makes
            // (a, b) and (b, a) find the same cache entry, and a0 below is always read at the
            // smaller key.
            if (kb < ka)
            {
                long t = kb; kb = ka; ka = t;
                int it = ib, jt = jb; ib = ia; jb = ja; ia = it; ja = jt;
            }
            int index;
            if (a.cuts.TryGetValue(ValueTuple.Create(ka, kb), out index)) return index;
            float a0 = a.split.G(ia, ja), b0 = a.split.G(ib, jb);
            // a0 / (a0 - b0) is where a straight line between the two field values reaches zero.
            // LatticeTri calls this only when one end has G > 0 and the other not, so the divisor
            // is never zero there. The fraction is rounded to 64ths and kept within 2/64 to 62/64,
            // so a cut never lands on a corner. Example: a0 = 3 and b0 = -1 give 0.75, which is
            // 48/64.
            float f = Mathf.Clamp(Mathf.Round(a0 / (a0 - b0) * 64f), 2f, 62f) / 64f;
            Vector3 va, na, vb, nb;
            a.lat.Point(ia, ja, out va, out na);
            a.lat.Point(ib, jb, out vb, out nb);
            Vector3 v = va + (vb - va) * f;
            index = a.verts.Count;
            a.cuts[ValueTuple.Create(ka, kb)] = index;
            a.verts.Add(v);
            // The normal is blended with the same fraction as the position and then renormalised.
            a.normals.Add(Vector3.Lerp(na, nb, f).normalized);
            a.uv.Add(new Vector2(v.x, v.z) * 0.1f);
            return index;
        }
        /// <summary>
        /// Adds one lattice triangle. Uncut triangles use their three cached corners unchanged. Cut
        /// triangles keep only the side chosen by a.green: G &gt; 0 when green is true, and G &lt;=
        /// 0 when it is false.
        /// </summary>
        private static void LatticeTri(int i0, int j0, int i1, int j1, int i2, int j2,
            bool cut, ref LatticeBuild a)
        {
            if (!cut)
            {
                a.tris.Add(LatticePoint(i0, j0, ref a));
                a.tris.Add(LatticePoint(i1, j1, ref a));
                a.tris.Add(LatticePoint(i2, j2, ref a));
                return;
            }
            // The corners go into the shared ci/cj scratch arrays so the edge loop can index them.
            // poly is shared scratch too and is cleared on every call.
            a.ci[0] = i0; a.cj[0] = j0; a.ci[1] = i1; a.cj[1] = j1; a.ci[2] = i2; a.cj[2] = j2;
            a.poly.Clear();
            // Walks the three edges in order. It keeps each corner on the chosen side and inserts
            // a cut vertex on every edge whose ends fall on different sides. This keeps the
            // triangle's winding and yields 0, 3 or 4 polygon vertices.
            for (int e = 0; e < 3; e++)
            {
                int n = (e + 1) % 3;
                bool inside = a.split.G(a.ci[e], a.cj[e]) > 0f == a.green;
                bool next = a.split.G(a.ci[n], a.cj[n]) > 0f == a.green;
                if (inside) a.poly.Add(LatticePoint(a.ci[e], a.cj[e], ref a));
                if (inside != next) a.poly.Add(LatticeCut(a.ci[e], a.cj[e],
                    a.ci[n], a.cj[n], ref a));
            }
            // Fans the clipped polygon from its first vertex: 3 vertices give one triangle, 4 give
            // two, and 0 give none.
            for (int t = 1; t + 1 < a.poly.Count; t++)
            {
                a.tris.Add(a.poly[0]); a.tris.Add(a.poly[t]); a.tris.Add(a.poly[t + 1]);
            }
        }
        /// <summary>
        /// Splits the square cell of side span at (i, j) into two triangles that share the diagonal
        /// from (i, j) to (i + span, j + span). The same cut flag applies to both.
        /// </summary>
        private static void LatticeCell(int i, int j, int span, bool cut, ref LatticeBuild a)
        {
            LatticeTri(i, j, i, j + span, i + span, j + span, cut, ref a);
            LatticeTri(i, j, i + span, j + span, i + span, j, cut, ref a);
        }
        /// <summary>
        /// Per-side counters for the alpine wall pass, read out by Text as a report line and by
        /// Print as a value.
        /// </summary>
        private sealed class AlpineWallLog
        {
            internal string Side;
            internal int Below, Straddle, Above, Inside, Unread, Dropped, Lines, Points;
            internal int Triangles, Colliders;
            internal float Length;
            internal uint Contour, Ribbon;
            internal int Lines2, Points2;
            internal float Length2;
            internal uint Contour2;
            internal int EndRows, EndShell, EndTriangles;
            internal float EndRim;
            internal bool EndCrossed;
            internal uint EndPrint;
            /// <summary>
            /// Builds one summary line, with floats in invariant culture so the decimal point does
            /// not follow the machine locale. The off, second-contour, end and unread parts appear
            /// only when their counts are non-zero. Example: Side "L", chunks 3/1/5, contour 2x40,
            /// length 12.5, 80 tris and 2 colliders give "L chunks 3/1/5 contour 2x40 12.5 tris 80
            /// cols 2".
            /// </summary>
            internal string Text()
            {
                string core = Side + " chunks " + Below + "/" + Straddle + "/" + Above +
                    (Inside > 0 ? " off " + Inside : "") + " contour " + Lines + "x" + Points + " " +
                    Length.ToString("0.0", CultureInfo.InvariantCulture);
                if (Lines2 > 0 || Points2 > 0)
                    core += " / " + Lines2 + "x" + Points2 + " " +
                        Length2.ToString("0.0", CultureInfo.InvariantCulture);
                core += " tris " + Triangles + " cols " + Colliders;
                if (EndRows > 0)
                    core += " end " + EndRows + "x" + EndShell +
                        (EndCrossed ? "" : " open") + " rim " +
                        EndRim.ToString("0.0", CultureInfo.InvariantCulture) +
                        " tris " + EndTriangles;
                return Unread > 0
                    ? core + " unread " + Unread
                    : core;
            }
            /// <summary>
            /// Passes the counters in a fixed order to FinalAscentGrow.Print. These include Dropped
            /// and the contour, ribbon and end uint values that Text leaves out.
            /// </summary>
            internal uint Print()
            {
                return FinalAscentGrow.Print(Side, Below, Straddle, Above, Inside, Unread, Dropped,
                    Lines, Points, Length, Contour, Ribbon, Lines2, Points2, Length2, Contour2,
                    Triangles, Colliders, EndRows, EndShell, EndTriangles, EndCrossed, EndPrint);
            }
        }
        internal sealed class AlpineEnd
        {
            internal Vector3 End, Out, Back;
            internal float[] Rows;
            internal int RibbonTop;
            internal float Rim;
            internal Vector3[] Start;
            internal Vector3[,] Flank;
            internal Vector3[,] FlankFace;
            internal GrowMesh Lid;
            internal Vector3[,] Shell;
            internal Vector3[] ShellFace;
            internal float[] ShellS;
            internal bool Crossed;
        }
        private sealed class AlpineEndJob
        {
            internal readonly List<Vector3> Tris = new List<Vector3>();
            internal readonly List<Vector3> Above = new List<Vector3>();
            internal Transform Bot;
            internal AlpineWallLog Log;
            internal List<MeshFilter> Chunks;
            internal PhysicsMaterial Physics;
            internal Contour Contour;
            internal List<CutPoint> Line;
            internal RibbonGrid Grid;
            internal RibbonStyle Style;
            internal StairPlan Stairs;
        }
        /// <summary>
        /// Mesh data with one index array per submesh. The attribute arrays other than V may be
        /// null, and Piece keeps that nullness.
        /// </summary>
        internal sealed class GrowMesh
        {
            internal readonly List<int[]> Sub = new List<int[]>();
            internal Vector3[] V;
            internal Vector3[] N;
            internal Vector4[] T;
            internal Color[] C;
            internal Vector2[] U;
            internal int Triangles
            {
                // Recounts on every read as the sum of each submesh's index count divided by 3.
                get { int n = 0; foreach (int[] s in Sub) n += s.Length / 3; return n; }
            }
        }
        internal sealed class Contour
        {
            internal readonly List<List<CutPoint>> Lines = new List<List<CutPoint>>();
            internal float Plane;
            internal int Segments;
            /// <summary>
            /// Returns the first line, or null when no lines exist.
            /// </summary>
            internal List<CutPoint> Main { get { return Lines.Count > 0 ? Lines[0] : null; } }
        }
        internal sealed class RibbonStyle
        {
            internal Material[] Materials;
            internal PhysicsMaterial Physics;
            internal UnityEngine.Rendering.ShadowCastingMode Shadows =
                UnityEngine.Rendering.ShadowCastingMode.On;
            internal bool ReceiveShadows = true, Colliders = true, Horizontal;
            internal float Column = 4f, Row = 4f, Amplitude = 3f, Ramp = 16f, Wave = 12f;
            internal float Drift, DriftWave = 44f, DriftRise = 70f, Octave;
            internal float WaveRise, SeracPitch = 320f, SeracRise = 26f, SeracTop = 6f;
            internal float Serac; internal uint SeracSeed;
            internal float ColourDrift, ColourWave = 40f, ColourJitter, LedgeRow;
            internal uint ColourSeed;
        }
        internal sealed class RibbonGrid
        {
            internal List<CutPoint> Bottom;
            internal float[] DenseS, S;
            internal float Rise;
            internal int Rows;
            internal Vector3[,] P, N;
            internal Vector3[] Out;
            internal Color[] Col;
            internal Vector2[] Uv;
            internal Color[,] Colour;
            internal Vector3 TopShift;
            internal Vector3[,] Face;
            internal float[] RowS;
            internal StairPath Path;
        }
        private sealed class Cut
        {
            internal long Key;
            internal Vector3 World, V, N;
            internal Vector4 T;
            internal Color C;
            internal Vector2 U;
            /// <summary>
            /// MultiplyVector turns the local normal without translating it. A zero-length result
            /// stays zero instead of being normalised. The position is World, taken as already in
            /// world space.
            /// </summary>
            internal CutPoint Point(Matrix4x4 toWorld)
            {
                Vector3 n = toWorld.MultiplyVector(N);
                return new CutPoint
                {
                    P = World, N = n.sqrMagnitude > 0f ? n.normalized : Vector3.zero, C = C, U = U,
                };
            }
        }
        /// <summary>
        /// Copies chosen triangles of one source GrowMesh into a new compact mesh. _map turns
        /// source vertex indices into new ones, with -1 meaning the vertex is not copied yet, and
        /// _cuts turns cut keys into new indices. BeginSub must be called before the first Tri or
        /// Raw, because Raw writes into the last submesh list.
        /// </summary>
        private sealed class Piece
        {
            private readonly GrowMesh _src;
            private readonly int[] _map;
            private readonly Dictionary<long, int> _cuts = new Dictionary<long, int>();
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector4> _t = new List<Vector4>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<Vector2> _u = new List<Vector2>();
            private readonly List<List<int>> _subs = new List<List<int>>();
            /// <summary>
            /// count must cover every source vertex index later passed to Vertex or Tri, since _map
            /// is sized by it.
            /// </summary>
            internal Piece(GrowMesh src, int count)
            {
                _src = src; _map = new int[count];
                for (int i = 0; i < count; i++) _map[i] = -1;
            }
            internal void BeginSub() { _subs.Add(new List<int>()); }
            /// <summary>
            /// Tri takes source indices and copies vertices on first use. Raw takes indices already
            /// in this piece, such as those Cut returns.
            /// </summary>
            internal void Tri(int a, int b, int c) { Raw(Vertex(a), Vertex(b), Vertex(c)); }
            internal void Raw(int a, int b, int c)
            {
                List<int> list = _subs[_subs.Count - 1];
                list.Add(a); list.Add(b); list.Add(c);
            }
            /// <summary>
            /// Copies a source vertex at most once. Attributes missing from the source get zero, or
            /// white for colour, and Done drops those arrays again.
            /// </summary>
            internal int Vertex(int i)
            {
                if (_map[i] >= 0) return _map[i];
                _map[i] = _v.Count;
                Add(_src.V[i], _src.N != null ? _src.N[i] : Vector3.zero,
                    _src.T != null ? _src.T[i] : Vector4.zero,
                    _src.C != null ? _src.C[i] : Color.white,
                    _src.U != null ? _src.U[i] : Vector2.zero);
                return _map[i];
            }
            /// <summary>
            /// Cut vertices are keyed by Cut.Key, so triangles on both sides of a cut edge can
            /// reuse one new vertex.
            /// </summary>
            internal int Cut(FinalAscentGrow.Cut cut)
            {
                int index;
                if (_cuts.TryGetValue(cut.Key, out index)) return index;
                int made = _v.Count;
                _cuts[cut.Key] = made;
                Add(cut.V, cut.N, cut.T, cut.C, cut.U);
                return made;
            }
            private void Add(Vector3 v, Vector3 n, Vector4 t, Color c, Vector2 u)
            {
                _v.Add(v); _n.Add(n); _t.Add(t); _c.Add(c); _u.Add(u);
            }
            /// <summary>
            /// Emits only the attribute arrays the source had. Submeshes that got no triangles are
            /// kept as empty arrays. The result is null when no triangle was added at all, so
            /// callers must handle null.
            /// </summary>
            internal GrowMesh Done()
            {
                GrowMesh result = new GrowMesh
                {
                    V = _v.ToArray(),
                    N = _src.N != null ? _n.ToArray() : null,
                    T = _src.T != null ? _t.ToArray() : null,
                    C = _src.C != null ? _c.ToArray() : null,
                    U = _src.U != null ? _u.ToArray() : null,
                };
                foreach (List<int> sub in _subs) result.Sub.Add(sub.ToArray());
                return result.Triangles > 0 ? result : null;
            }
        }
        internal sealed class ClipResult
        {
            internal GameObject Made;
            internal Mesh Low, High;
            internal int LowTriangles, HighTriangles;
        }
        internal struct CalderaField
        {
            internal string Path;
            internal float A, B;
            internal int N;
            internal CalderaField(string path, float a, float b, int n) { Path = path; A = a; B = b; N = n; }
        }
        internal sealed class CalderaLayout
        {
            internal readonly List<Vector2> Lava = new List<Vector2>(), Windows = new List<Vector2>();
            internal readonly List<float> Sound = new List<float>();
            internal float Delta;
            internal Vector2 Statue;
            internal RestIsland Rest;
            internal int Rims;
        }
        private sealed class CitadelReport
        {
            internal int Meshes, Vertices, Tees, Hosts, TrianglesBefore, TrianglesAfter, Rows;
            internal int Colliders, Lifted, Lines, LineTiles, Walls, Courses, CourseTriangles;
            internal int Broken, FeatureSlices, Planks, Golds, FeatureMeshes, FeatureTriangles, FeatureSkipped;
            internal string Cook = "-", Floors = "floors -", Zones = "zones -", Marker = "marker -";
            internal CitadelSkin Skin;
            internal readonly List<object> Print = new List<object>();
        }
        internal sealed class HullPart
        {
            internal Vector3[] Pos;
            internal int[][] Subs;
        }
        internal struct HullFrame
        {
            internal Vector3 Up, Lift;
            internal float Y0;
            /// <summary>
            /// Height along Up, plus Y0. With Up (0, 1, 0), Y0 = -5 and p.y = 12 it gives 7. A
            /// non-unit Up scales the result.
            /// </summary>
            internal float Y(Vector3 p) { return Vector3.Dot(Up, p) + Y0; }
        }
        internal sealed class HullSealed
        {
            internal readonly List<HullAdd> Adds = new List<HullAdd>();
            internal int[][] Subs;
            internal int Hosts;
        }
        private sealed class CitadelCourse
        {
            internal readonly List<Material> Materials = new List<Material>();
            internal readonly List<List<int>> Subs = new List<List<int>>();
            internal float Low, High, FaceLow, FaceHigh;
            internal KilnPart Part;
            internal bool Pieces;
            internal int[] Roots;
            internal Vector2[] Dirs;
            internal float[] RimLow, RimHigh;
        }
        private sealed class CitadelSkin
        {
            internal readonly List<CitadelCourse> Courses = new List<CitadelCourse>();
            internal readonly List<CitadelCourse> Features = new List<CitadelCourse>();
            internal readonly List<Vector3> Faces = new List<Vector3>();
            internal Matrix4x4 ToWorld, ToLocal;
            internal Vector3 Axis;
            internal float RootY;
            internal MeshRenderer Look;
            internal MeshCollider Wall;
            internal int Layer, Skipped;
        }
        internal sealed class PlanRow
        {
            internal ScaleAxis Axis;
            internal float Whole, From;
            internal Dictionary<int, Vector3> Growth;
            internal int PropsPer100, ViewsPer100, PackKbPer100;
            internal int[] PropsPer100ByVariant, ViewsPer100ByVariant;
            internal float MinutesPer100;
            internal StairShape Stairs;
        }
        internal sealed class Spec
        {
            internal bool Open, LowOpen;
            internal float Cut;
            internal float[] Bands;
            internal int Rev = 1;
        }
        private sealed class GiantJob
        {
            internal ChainInstance Place;
            internal GiantRole Role;
            internal int Made;
        }
        private sealed class GiantTally
        {
            internal readonly List<GiantMark> Marks = new List<GiantMark>();
            internal int Climb;
            internal float ClimbFactor;
            internal int Shelves, ShelvesBig;
            internal int Silhouettes, SilhouettesWanted;
            internal int Tropics, Gloom, Refused;
            internal int[] SlotOwners;
            internal float[] GloomTargets;
            internal float GloomWindow;
        }
        private sealed class GloomFloorJob
        {
            internal ChainInstance Plan;
            internal ChainInstance Place;
            internal int Rows;
            internal Vector2 Noise;
            internal float Shift;
            internal bool Restored;
        }
        private sealed class KilnReport
        {
            internal readonly List<object> Print = new List<object>();
            internal int Tiles, Changed, Unreadable, Tees, Hosts;
            internal int TrianglesBefore, TrianglesAfter, VerticesAfter, Rows, Colliders, Lifted;
            internal int Lines, LineTiles, FallTiles;
            internal string Summit = "summit -", Zones = "zones -", Sound = "sound -";
            internal string Smoke = "smoke -", Cook = "cook -", Veins = "veins -", Rocks = "rocks -";
        }
        internal sealed partial class KilnRelief
        {
            /// <summary>
            /// Angle offsets times Arc give distances in Ribs, and ridge drift is divided by Arc to
            /// become an angle.
            /// </summary>
            private const float Arc = 170f;
            /// <summary>
            /// Height spacing of the ridge centre and envelope tables.
            /// </summary>
            private const float TableStep = 2f;
            private const float FootprintCentre = 1.548107f;
            private const float FootprintHalf = 0.43633232f;
            private const float FootprintFade = 0.20943952f;
            private const float BackRibRamp = 0.5235988f;
            private const float BackRibFloor = 0.35f;
            /// <summary>
            /// A gully's levee reaches 1.45 times its half-width, past the trough itself.
            /// </summary>
            private const float LeveeReach = 1.45f;
            private const float LeveeHeight = 2.2f;
            private const int LobeCells = 64;
            private const float LobeRow = 46f;
            private const float LobeFront = 60f;
            internal const float VeinReach = 3f;
            /// <summary>
            /// The height band where At gives non-zero relief; Of sets both.
            /// </summary>
            internal float Y0, Y1;
            internal bool Back;
            internal uint Salt;
            private float[][] _centre;
            private float[][] _envelope;

            /// <summary>
            /// Y0 is the first band and Y1 is the last band plus dH. Every random draw comes from
            /// the salt and a counter k that advances on each U call, so the same salt gives the
            /// same ridge set. Branches that skip a draw shift the later draws.
            /// </summary>
            internal static KilnRelief Of(float[] bands, float dH, uint salt, bool back)
            {
                KilnRelief result = new KilnRelief { Y0 = bands[0], Y1 = bands[bands.Length - 1] + dH, Back = back, Salt = salt };
                float h = result.Y1 - result.Y0;
                int k = 0;
                // The start angle is drawn in [-pi, pi). Ridges are placed until one full turn
                // less 0.30 is covered, so the last one stays clear of the first.
                float a = -3.14159265f + 6.28318531f * U(salt, ref k);
                float end = a + 6.28318531f - 0.30f;
                while (a < end)
                {
                    // A ridge is a gully 60% of the time. Start runs from the bottom in 45% of
                    // cases, or else from up to 0.40 of the height. End reaches the top in 45% of
                    // cases, or else 0.55 to 1.0 of the height.
                    bool gully = U(salt, ref k) < 0.6f;
                    float amp = gully ? 12f + GloomRestRadius * U(salt, ref k) : 10f + 12f * U(salt, ref k);
                    float half = gully ? 16f + 16f * U(salt, ref k) : 14f + 14f * U(salt, ref k);
                    float s0 = U(salt, ref k) < 0.45f ? 0f : 0.40f * U(salt, ref k);
                    float s1 = U(salt, ref k) < 0.45f ? 1f : 0.55f + 0.45f * U(salt, ref k);
                    result.Ridges.Add(new KilnRidge
                    {
                        Angle = a, Gully = gully, Amp = amp, Half = half,
                        Start = result.Y0 + s0 * h, End = result.Y0 + s1 * h,
                        Ramp = Mathf.Max((gully ? 3f : 5f) * amp, gully ? 60f : RestBeamHeight),
                        Drift = 10f + 20f * U(salt, ref k),
                        Wave = CitadelColumnHall + FlatGrowthCull * U(salt, ref k),
                        Seed = FinalAscentSummitScree.Mix(salt, (uint)k++, 20973u),
                    });
                    // Steps of 0.25 to 0.6 over about 5.98 give between 10 and 24 ridges.
                    a += 0.25f + 0.35f * U(salt, ref k);
                }
                // Builds the tables now; Ribs and At read them.
                result.Tables();
                return result;
            }
            /// <summary>
            /// Returns the next roll in this salt's sequence and consumes index k.
            /// </summary>
            private static float U(uint salt, ref int k)
            {
                return FinalAscentSummitScree.Roll(salt, k++);
            }
            /// <summary>
            /// Table rows start at Y0 and go up in TableStep steps. n is ceil((Y1 - Y0) / 2) + 2:
            /// with Y0 = 100 and Y1 = 351 this is 128. Since At passes only y &lt; Y1, the row li +
            /// 1 that Ribs reads stays in range.
            /// </summary>
            private void Tables()
            {
                int n = Mathf.CeilToInt((Y1 - Y0) / TableStep) + 2;
                _centre = new float[Ridges.Count][];
                _envelope = new float[Ridges.Count][];
                for (int r = 0; r < Ridges.Count; r++)
                {
                    KilnRidge rk = Ridges[r];
                    float[] c = new float[n], e = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float y = Y0 + i * TableStep;
                        // The centre angle swings by up to Drift distance units either side, with
                        // Signed noise along height over wavelength Wave.
                        c[i] = rk.Angle + rk.Drift / Arc * Signed((y - Y0) / rk.Wave, rk.Seed);
                        // The ridge fades in over Ramp above Start and out over Ramp below End. A
                        // Start or End within 1 of the band edge counts as open, so there is no
                        // fade there.
                        float u = rk.Start > Y0 + 1f ? FinalAscentSummitScree.Smooth((y - rk.Start) / rk.Ramp) : 1f;
                        u *= rk.End < Y1 - 1f ? FinalAscentSummitScree.Smooth((rk.End - y) / rk.Ramp) : 1f;
                        // The faded envelope is further scaled between 0.75 and 1 by a second
                        // noise along height, using seed + 1.
                        e[i] = u * (0.75f + 0.25f * Signed((y - Y0) / RestBeamHeight, rk.Seed + 1u));
                    }
                    _centre[r] = c;
                    _envelope[r] = e;
                }
            }
            /// <summary>
            /// Rescales Noise as 2v - 1, so a Noise value in [0, 1] lands in [-1, 1].
            /// </summary>
            private static float Signed(float v, uint seed)
            {
                return FinalAscentSummitScree.Noise(v, 0f, seed) * 2f - 1f;
            }
            internal float At(float theta, float y)
            {
                // Returns 0 outside the open band (Y0, Y1), and the negated tests also return 0
                // for a NaN y.
                if (!(y > Y0) || !(y < Y1)) return 0f;
                // Fades relief in over 60 units above Y0 and out over 40 below Y1. On the back
                // side, BackHold masks it by angle.
                float col = FinalAscentSummitScree.Smooth((y - Y0) / 60f) * FinalAscentSummitScree.Smooth((Y1 - y) / 40f);
                float walk = Back ? BackHold(theta) : 1f;
                if (col <= 0f || walk <= 0f) return 0f;
                float lava = LavaShare(theta, y), core;
                // Ribs, scaled by BackRibs on the back side, is floored at -28 before Detail is
                // added. The whole sum then takes the height fade and the back mask.
                float v = Mathf.Max(Ribs(theta, y, lava, out core) * (Back ? BackRibs(theta) : 1f), -28f);
                return (v + Detail(theta, y, lava, out core)) * col * walk;
            }
            /// <summary>
            /// Sums every ridge's contribution at (theta, y), blending linearly between table rows
            /// li and li + 1, and needs y within the band. Ridges with zero envelope, or out of
            /// reach in arc distance, are skipped.
            /// </summary>
            internal float Ribs(float theta, float y, float lava, out float core)
            {
                core = 0f;
                float l = (y - Y0) / TableStep;
                int li = Mathf.FloorToInt(l);
                float lf = l - li, v = 0f;
                for (int r = 0; r < Ridges.Count; r++)
                {
                    float w = _envelope[r][li] + (_envelope[r][li + 1] - _envelope[r][li]) * lf;
                    if (w <= 0f) continue;
                    KilnRidge rk = Ridges[r];
                    float c = _centre[r][li] + (_centre[r][li + 1] - _centre[r][li]) * lf;
                    float d = KilnWrap(theta - c) * Arc;
                    float reach = rk.Gully ? rk.Half * LeveeReach : rk.Half;
                    if (d >= reach || d <= -reach) continue;
                    // A gully cuts a trough of depth Amp * t^1.5 inside its half-width, where t =
                    // 1 - d^2 / half^2. It also raises a levee across its full reach, scaled by
                    // lava. core keeps the largest t^2 * w, so a gully centre with w = 1 gives
                    // -Amp and core 1.
                    if (rk.Gully)
                    {
                        if (d < rk.Half && d > -rk.Half)
                        {
                            float t = 1f - d * d / (rk.Half * rk.Half);
                            v -= rk.Amp * t * Mathf.Sqrt(t) * w;
                            core = Mathf.Max(core, t * t * w);
                        }
                        v += Levee(Mathf.Abs(d) / rk.Half) * LeveeHeight * lava * w;
                    }
                    else
                    {
                        // A ridge rises as a tent with t = 1 - |d| / half, lifted as t^1.25. With
                        // Amp 20, half 20 and d = 10, t is 0.5 and the rise is about 8.4.
                        float t = 1f - Mathf.Abs(d) / rk.Half;
                        v += rk.Amp * t * Mathf.Sqrt(Mathf.Sqrt(t)) * w;
                    }
                }
                return v;
            }
            /// <summary>
            /// Value noise: the four lattice cells around (u, v) are blended with Smooth weights
            /// and the result is rescaled by 2x - 1. m is passed through to Cell.
            /// </summary>
            private static float Periodic(float u, float v, uint seed, int m)
            {
                int i = Mathf.FloorToInt(u), j = Mathf.FloorToInt(v);
                float x = FinalAscentSummitScree.Smooth(u - i), y = FinalAscentSummitScree.Smooth(v - j);
                float a = Cell(i, j, seed, m), b = Cell(i + 1, j, seed, m);
                float p = Cell(i, j + 1, seed, m), q = Cell(i + 1, j + 1, seed, m);
                float b0 = a + (b - a) * x, t = p + (q - p) * x;
                return (b0 + (t - b0) * y) * 2f - 1f;
            }
        }
    }
}
