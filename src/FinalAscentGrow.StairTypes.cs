/*
 * Holds the data types that FinalAscentGrow uses to lay out stairs, ledges and forest props, plus
 * a helper that groups spawned objects by 64 m grid cell. StairPlan turns per-step boundary arrays
 * into a stepped profile: Foot and Corner give its vertices, FaceZ and BandZ give depth at a rise,
 * and JogAt gives a sideways offset blended from per-boundary break tables. StairLedges answers
 * height and fit queries for a step by finding the grid quad listed under the point's cell key and
 * interpolating inside one of its two triangles. ForestLayout builds an ordinal path-to-row lookup
 * from its Table the first time Rows is read. The other classes are plain holders passed between
 * the growing code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Parents spawned objects under one transform per 64 m grid cell, with a separate map for
        /// small objects.
        /// </summary>
        private sealed class FlatCells
        {
            /// <summary>
            /// New cells are parented under Root when they are first created, so Root should be set
            /// before the first At or Small call; a cell created while Root is null stays at the
            /// scene root.
            /// </summary>
            internal Transform Root;
            internal readonly Dictionary<long, Transform> Map = new Dictionary<long, Transform>();
            internal readonly Dictionary<long, Transform> SmallMap = new Dictionary<long, Transform>();

            internal Transform At(float x, float z) { return CellOf(Map, x, z, ""); }
            internal Transform Small(float x, float z) { return CellOf(SmallMap, x, z, " small"); }

            Transform CellOf(Dictionary<long, Transform> map, float x, float z, string tag)
            {
                // Floor sends negative coordinates to negative cells, so x = -10 falls in cell -1,
                // not 0.
                int i = Mathf.FloorToInt(x / 64f), j = Mathf.FloorToInt(z / 64f);
                // The row index sits in the high 32 bits and the column in the low 32. Casting j
                // to uint keeps a negative j from sign-extending over i: x = 130, z = -10 gives i
                // = 2, j = -1, so the key is (2 << 32) ^ 0xFFFFFFFF.
                long k = ((long)i << 32) ^ (uint)j;
                Transform c;
                if (!map.TryGetValue(k, out c))
                {
                    // The tag sets the two maps' objects apart, because the same cell gets one
                    // transform in Map and a separate one in SmallMap.
                    var go = new GameObject("cell " + i.ToString(CultureInfo.InvariantCulture) + " " + j.ToString(CultureInfo.InvariantCulture) + tag);
                    go.transform.SetParent(Root, false);
                    c = go.transform; map[k] = c;
                }

                return c;
            }
        }

        internal sealed class StairShape
        {
            internal float Break;
            internal float Pitch = 100f;
            internal float LeanShare = 0.125f;
            internal float PitchJitter = 0.3f;
            internal float LedgeJitter = 0.3f;
            internal float LedgeMin = 10f;
            internal float Rise = 4f;
            internal float Round = 5f;
            internal float Crest = 6f;
            internal float Tilt = 3f;
            internal float BreakRampMin = 30f, BreakRampMax = 60f;
            internal float BreakWidthMin = 30f, BreakWidthMax = 110f;
        }

        /// <summary>
        /// Bound[j] and Back[j] are the rise and depth at the foot of step j for j from 1 to Steps
        /// - 1. Foot fills in 0 and Steps itself, while Leans and Breaks are read from index 1
        /// upward.
        /// </summary>
        internal sealed class StairPlan
        {
            internal int Steps;
            internal float Height, Run;
            internal float Rise, Round;
            internal StairShape Shape;
            internal float[] Bound, Back, Leans;
            internal float[][] Breaks;

            /// <summary>
            /// Pitch and Depth divide by Steps, so a plan with zero steps gives infinity or NaN
            /// here.
            /// </summary>
            internal float Pitch { get { return Height / Steps; } }
            internal float Depth { get { return Run / Steps; } }
            internal float Lean
            {
                get
                {
                    // Leans must hold at least Steps + 1 entries; Leans[0] is never read.
                    float a = 0f; for (int i = 1; i <= Steps; i++) { a += Leans[i]; }
                    return FinalAscentGrow.Round16(a / Steps);
                }
            }

            /// <summary>
            /// Corners alternate along the profile. Corner 0 is the origin, even i = 2e is Foot(e),
            /// and odd i = 2e - 1 is the top of the lean before foot e. For example, i = 3 gives
            /// (Foot(2).x - Rise, Foot(1).y + Leans[2]).
            /// </summary>
            internal Vector2 Corner(int i)
            {
                if (i <= 0) { return Vector2.zero; }
                int e = (i + 1) >> 1; Vector2 fe = Foot(e);
                return (i & 1) == 1
                    ? new Vector2(fe.x - Rise, Foot(e - 1).y + Leans[e])
                    : fe;
            }

            internal Vector2 Foot(int j)
            {
                if (j <= 0) { return Vector2.zero; }
                // The last foot is always the exact totals (Height, Run), whatever Bound holds
                // near the end.
                return j < Steps ? new Vector2(Bound[j], Back[j]) : new Vector2(Height, Run);
            }

            internal float BandZ(int j)
            {
                j = Mathf.Clamp(j, 1, Steps);
                // The depth halfway through step j's lean, counted from the previous foot's depth.
                return FinalAscentGrow.Round16(Foot(j - 1).y + Leans[j] * 0.5f);
            }

            internal int StepAt(float rise)
            {
                int i = 1;
                // A linear scan that assumes Bound rises with i. A rise below Bound[1] gives step
                // 1, and a rise past every bound gives Steps.
                while (i < Steps && rise >= Bound[i]) { i++; }
                return i;
            }

            internal float FaceZ(float rise)
            {
                int i = StepAt(rise);
                Vector2 back = Foot(i - 1);
                float span = Foot(i).x - back.x - Rise;
                // f is the fraction of the way across the step's sloping part, which leaves out
                // the last Rise before the next foot. With the back at x = 10, the next foot at 20
                // and Rise = 4, the span is 6, so a rise of 13 gives f = 0.5 and a depth of back.y
                // + Leans[i] * 0.5.
                float f = span > 0f ? Mathf.Clamp01((rise - back.x) / span) : 0f;
                return FinalAscentGrow.Round16(back.y + Leans[i] * f);
            }

            internal float Jog(int j, float s, float length)
            {
                // Only inner boundaries, 1 to Steps - 1, can jog; the first and last feet always
                // stay at 0.
                if (Breaks == null || j <= 0 || j >= Steps || Breaks[j] == null) { return 0f; }
                float[] jogs = Breaks[j];
                float sum = 0f;
                // Breaks[j] is read in groups of four: centre as a fraction of length, half-width,
                // fade distance and amplitude. Any trailing partial group is ignored.
                for (int k = 0; k + 3 < jogs.Length; k += 4)
                {
                    float centre = jogs[k] * length;
                    float half = jogs[k + 1];
                    float fade = jogs[k + 2];
                    float d = Mathf.Abs(s - centre) - half;
                    // Within the half-width d is at most 0, and the weight depends on
                    // FinalAscentExitLip.Smooth of the distance past the half-width divided by the
                    // fade distance.
                    sum += jogs[k + 3] * (1f - FinalAscentExitLip.Smooth(d / fade));
                }

                // Caps the summed jog at 30% of the narrower of the two steps that meet at this
                // boundary.
                float cap = 0.3f * Mathf.Min(Bound[j] - Bound[j - 1], Foot(j + 1).x - Bound[j]);
                // This factor uses the distance to the nearer end divided by 40, which tapers the
                // jog toward both ends of the run.
                return Mathf.Clamp(sum, -cap, cap) * FinalAscentExitLip.Smooth(Mathf.Min(s, length - s) / 40f);
            }

            internal float JogAt(float rise, float s, float length)
            {
                if (Breaks == null) { return 0f; }
                int i = StepAt(rise);
                float back = Foot(i - 1).x;
                float span = Foot(i).x - back - Rise;
                // Blends from the boundary below to the boundary above across the step. When the
                // sloping span is not positive, f = 1 takes the upper boundary's jog outright. For
                // i = 1 the lower jog is always 0.
                float f = span > 0f ? Mathf.Clamp01((rise - back) / span) : 1f;
                float from = Jog(i - 1, s, length), to = Jog(i, s, length);
                return from + (to - from) * FinalAscentExitLip.Smooth(f);
            }
        }

        internal sealed class StairPath
        {
            internal readonly List<Vector2> P = new List<Vector2>();
            internal readonly List<Vector2> T = new List<Vector2>();
            internal readonly List<float> S = new List<float>();
            internal float[] Crest, Foot;
            /// <summary>
            /// Length is the last value in S, or 0 while S is empty.
            /// </summary>
            internal float Length { get { return S.Count == 0 ? 0f : S[S.Count - 1]; } }
        }

        internal sealed class StairLedges
        {
            internal FinalAscentGrow.StairPlan Plan;
            internal FinalAscentGrow.RibbonGrid Grid;
            internal Vector3 RootAtHook;
            internal float Length;
            internal float[] From, To;
            internal Rect[] Box;
            internal int Faces;
            internal readonly List<Dictionary<long, List<int>>> Cells = new List<Dictionary<long, List<int>>>();
            internal readonly List<Vector3> Keep = new List<Vector3>();

            /// <summary>The tread height of step <paramref name="j" /> at (<paramref name="x" />,
            /// <paramref name="z" />); NaN where no face of the step covers the point.</summary>
            internal float Height(int j, float x, float z) { float ft, fm, dr; return Look(j, x, z, out ft, out fm, out dr) ? ft : float.NaN; }

            internal bool Look(int j, float x, float z, out float ft, out float fm, out float dr)
            {
                ft = fm = dr = float.NaN;
                List<int> l;
                // Cells[j] maps a LedgeKey to the grid quads near that point for step j; Cells[0]
                // is never consulted.
                if (j < 1 || j >= Cells.Count || !Cells[j].TryGetValue(FinalAscentGrow.LedgeKey(x, z), out l)) { return false; }
                foreach (int c in l)
                {
                    // Each entry packs a column into bits 12 and up and a row into the low 12
                    // bits, so rows must stay below 4096. Each quad is tried as two triangles, and
                    // the first hit wins.
                    int a = c >> 12, r = c & 4095;
                    if (Tri(a, r, a + 1, r, a + 1, r + 1, x, z, out ft, out fm, out dr) || Tri(a, r, a + 1, r + 1, a, r + 1, x, z, out ft, out fm, out dr)) { return true; }
                }

                return false;
            }

            /// <summary>Whether a body of radius <paramref name="r" /> fits on step
            /// <paramref name="j" />'s treads at (<paramref name="x" />, <paramref name="z" />), clear of
            /// the kept spots and inside the step's run and the ledge's length.</summary>
            internal bool Free(int j, float x, float z, float r)
            {
                float ft, fm, dr;
                if (!Look(j, x, z, out ft, out fm, out dr)) { return false; }
                foreach (Vector3 k in Keep)
                {
                    // Each Keep entry stores a position in x and y, with y read as the z
                    // coordinate, and a radius in z. A spot blocks any point closer than its
                    // radius plus r.
                    float dx = x - k.x, dz = z - k.y;
                    if (dx * dx + dz * dz < (k.z + r) * (k.z + r)) { return false; }
                }

                // The body must also lie within From[j] to To[j] across the ledge and at least 8
                // units from either end of Length.
                return fm - r >= From[j] && fm + r <= To[j] && dr - r >= 8f && dr + r <= Length - 8f;
            }

            private bool Tri(int ca, int ra, int cb, int rb, int cc, int rc, float x, float z, out float ft, out float fm, out float dr)
            {
                ft = fm = dr = float.NaN;
                Vector3 a = Grid.P[ca, ra], b = Grid.P[cb, rb], c = Grid.P[cc, rc];
                // Barycentric weights computed in the xz plane. A near-zero denominator means a
                // degenerate triangle, which is rejected.
                float A = b.z - c.z, B = c.x - b.x;
                float den = A * (a.x - c.x) + B * (a.z - c.z);
                if (Mathf.Abs(den) < 1e-6f) { return false; }

                float u = (A * (x - c.x) + B * (z - c.z)) / den;
                float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / den;
                float w = 1f - u - v;
                // The small negative tolerance counts points on an edge as inside, so a point on
                // the diagonal shared by both triangles is claimed by whichever triangle is tried
                // first.
                if (u < -1e-4f || v < -1e-4f || w < -1e-4f) { return false; }

                ft = u * a.y + v * b.y + w * c.y;
                // The same weights interpolate height from the vertices, across-ledge position
                // from Grid.RowS and along-ledge distance from Grid.S.
                fm = u * Grid.RowS[ra] + v * Grid.RowS[rb] + w * Grid.RowS[rc];
                dr = u * Grid.S[ca] + v * Grid.S[cb] + w * Grid.S[cc];
                return true;
            }
        }

        internal sealed class ForestLayout
        {
            internal ChainKind Kind;
            internal string Zone;
            internal string Segment;
            internal string Wall;
            internal string Camp;
            internal string CampWall;
            internal string Statue;
            internal float Cut;
            internal float StatueShare;
            internal float StatueMedian;
            internal int ContourPoints;
            internal float ContourLength;
            internal bool RemapFoot;
            internal string[] MoreZones;
            internal string[] Canopy;
            internal bool BagsWithSize;
            internal SpawnerRow[] Table;
            Dictionary<string, SpawnerRow> _rows;
            internal Dictionary<string, SpawnerRow> Rows
            {
                get
                {
                    // The dictionary is built once and then cached, so later changes to Table are
                    // not reflected. With duplicate paths the last row wins, and a null Table
                    // throws here.
                    if (_rows == null)
                    {
                        var rows = new Dictionary<string, SpawnerRow>(StringComparer.Ordinal);
                        foreach (SpawnerRow r in Table) { rows[r.Path] = r; }
                        _rows = rows;
                    }

                    return _rows;
                }
            }
        }

        internal sealed class WindowSplit
        {
            internal int Original, Top;
            internal float Pitch;
            internal readonly List<BandTile> Bands = new List<BandTile>();
        }

        internal sealed class WindowTiles
        {
            internal PropSpawner Top;
            internal readonly List<PropSpawner> Bands = new List<PropSpawner>();
        }

        internal sealed class TrunkKind
        {
            internal readonly string Mesh;
            internal readonly int Axis;
            internal readonly float Low, High;
            internal readonly long Known;

            internal TrunkKind(string mesh, int axis, float low, float high, long known)
            { Mesh = mesh; Axis = axis; Low = low; High = high; Known = known; }
        }

        internal sealed class TreeMesh
        {
            internal string Name;
            internal Vector3[] V, N;
            internal Vector4[] T;
            internal Color[] C;
            /// <summary>
            /// Four UV channels, each null until it is assigned.
            /// </summary>
            internal readonly Vector2[][] Uv = new Vector2[4][];
            internal readonly List<int[]> Sub = new List<int[]>();
        }

        internal readonly struct SpawnerRow
        {
            internal readonly string Path;
            internal readonly ForestRole Role;
            internal readonly float F;
            internal readonly float Rho;
            internal readonly float Fa;
            internal readonly float Fb;
            internal readonly float Y50;

            internal SpawnerRow(string path, ForestRole role, float f, float rho, float fa, float fb, float y50)
            { Path = path; Role = role; F = f; Rho = rho; Fa = fa; Fb = fb; Y50 = y50; }
        }

        private sealed class ForestSpawner
        {
            internal PropSpawner Spawner;
            /// <summary>
            /// Nullable, so a spawner can be held with no table row.
            /// </summary>
            internal SpawnerRow? Row;
        }
    }
}
