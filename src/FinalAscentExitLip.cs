using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>
    /// The shared terrain kit of the lips, decks, banks and footings the builders lay at a block's exit:
    /// signed, ridged and plated noise, terraces, column ribbons woven into meshes, sampled height fields
    /// laid with skirts, and scatters of copied rocks and plants over a surface.
    /// <para>
    /// Everything is computed from seeds with <see cref="FinalAscentSummitScree"/>'s integer hashing, and
    /// heights that end up in a mesh are snapped to 1/16 m, so every client lays the same surface.
    /// </para>
    /// </summary>
    internal static class FinalAscentExitLip
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>The side of a field cell, in metres.</summary>
        internal const float Cell = 4f;

        /// <summary>Sub-steps per band used to spread a column's rows by arc length.</summary>
        private const int SpacingSteps = 48;

        // --- curves and noise ---------------------------------------------------------------------------------

        /// <summary>The smoothstep of t clamped to 0..1 (0 at or below 0, 1 at or above 1).</summary>
        internal static float Smooth(float t)
        {
            return FinalAscentSummitScree.Smooth(t);
        }

        /// <summary>
        /// A bank's rise from its foot (t 0) to its crest (t 1): steep at the foot, easing into the crest,
        /// 0 and 1 at the ends and clamped outside them.
        /// </summary>
        internal static float Rise(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float u = 1f - t;
            return 1f - u * u * u;
        }

        /// <summary>Value noise of a seed mapped to -1..1.</summary>
        internal static float Signed(float x, float y, uint seed)
        {
            return FinalAscentSummitScree.Noise(x, y, seed) * 2f - 1f;
        }

        /// <summary>Ridged noise in 0..1: 1 on the crests where the signed noise crosses 0, 0 at its extremes.</summary>
        internal static float Ridged(float x, float y, uint seed)
        {
            return 1f - Mathf.Abs(Signed(x, y, seed));
        }

        /// <summary>
        /// Terraces a value into whole steps: <paramref name="sharp"/> 0 leaves it as it is, 1 turns every
        /// step into a flat ledge with a smooth riser. The result stays within the step of the value, so
        /// Terrace(v, k) - v is the terrace's own relief.
        /// </summary>
        internal static float Terrace(float v, float sharp)
        {
            float floor = Mathf.Floor(v);
            float frac = v - floor;
            float k = Mathf.Clamp01(sharp);
            return floor + frac + (Smooth(frac) - frac) * k;
        }

        /// <summary>
        /// Rounded knolls: where the signed noise (wave length <paramref name="wave"/>) plus
        /// <paramref name="bias"/> rises above 0 a knoll grows, reaching <paramref name="high"/> once it is
        /// <paramref name="spread"/> above; small spread gives sharp-edged mounds, a large one soft swells.
        /// </summary>
        internal static float Knolls(float x, float z, uint seed, float wave, float bias, float high, float spread)
        {
            float n = Signed(x / wave, z / wave, seed) + bias;
            if (n <= 0f) return 0f;
            return high * Smooth(n / Mathf.Max(spread, 0.001f));
        }

        /// <summary>
        /// Rock plates: a grid of <paramref name="cellX"/> by <paramref name="cellZ"/> slabs (every other
        /// row shifted half a cell), each raised or lowered by up to <paramref name="amp"/> and tilted by up
        /// to <paramref name="tilt"/> (a slope), with seams of <paramref name="seam"/> (a share of the cell)
        /// where a slab's edge drops back toward 0.
        /// </summary>
        internal static float Plate(float x, float z, uint seed, float cellX, float cellZ, float amp, float tilt, float seam)
        {
            cellX = Mathf.Max(cellX, 0.01f);
            cellZ = Mathf.Max(cellZ, 0.01f);
            float v = z / cellZ;
            int row = Mathf.FloorToInt(v);
            float u = x / cellX + ((row & 1) != 0 ? 0.5f : 0f);
            int col = Mathf.FloorToInt(u);
            float fu = u - col;
            float fv = v - row;
            uint s = FinalAscentSummitScree.Mix(seed, (uint)col, (uint)row);
            float lift = amp * (FinalAscentSummitScree.Roll(s, 0) * 2f - 1f);
            float angle = FinalAscentSummitScree.Roll(s, 1) * Mathf.PI * 2f;
            float slope = tilt * FinalAscentSummitScree.Roll(s, 2);
            float incline = slope * ((fu - 0.5f) * cellX * Mathf.Cos(angle) + (fv - 0.5f) * cellZ * Mathf.Sin(angle));
            float edge = Mathf.Min(Mathf.Min(fu, 1f - fu), Mathf.Min(fv, 1f - fv));
            float keep = seam > 0f ? Smooth(edge / (0.5f * seam)) : 1f;
            return (lift + incline) * keep;
        }

        /// <summary>The steepness (rise over run) of a height function at x, z, from central differences over 0.5 m.</summary>
        internal static float Steepness(Func<float, float, float> height, float x, float z)
        {
            if (height == null) return 0f;
            const float h = 0.5f;
            float dx = (height(x + h, z) - height(x - h, z)) / (2f * h);
            float dz = (height(x, z + h) - height(x, z - h)) / (2f * h);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>A height snapped to 1/16 m, so the same height is laid on every client; NaN stays NaN.</summary>
        internal static float Snap(float v)
        {
            return Mathf.Round(v * 16f) / 16f;
        }

        /// <summary>A position snapped to 1/16 m on every axis.</summary>
        internal static Vector3 Snap(Vector3 v)
        {
            return new Vector3(Snap(v.x), Snap(v.y), Snap(v.z));
        }

        // --- columns and ribbons -------------------------------------------------------------------------------

        /// <summary>
        /// One cross-section of a lip at <see cref="X"/>: bands along z between the bounds, band k running
        /// from Bound[k] to Bound[k + 1], with the height of each band given by <see cref="Y"/>.
        /// </summary>
        internal abstract class Column
        {
            /// <summary>Where across the lip this column stands.</summary>
            internal readonly float X;
            /// <summary>The band bounds along z, one more than there are bands.</summary>
            internal readonly float[] Bound;

            protected Column(float x, int bands)
            {
                X = x;
                Bound = new float[Math.Max(1, bands) + 1];
            }

            /// <summary>The number of bands.</summary>
            internal int Bands => Bound.Length - 1;

            /// <summary>The height in band k, t from 0 at Bound[k] to 1 at Bound[k + 1].</summary>
            internal abstract float Y(int k, float t);

            /// <summary>The height that spreads the rows of band k by arc length; the band's own height by default.</summary>
            internal virtual float Spacing(int k, float t)
            {
                return Y(k, t);
            }

            /// <summary>Whether band k's rows are spread by height alone (level rows across a face).</summary>
            internal virtual bool Level(int k)
            {
                return false;
            }

            /// <summary>How much band k's height counts against its run when its rows are spread.</summary>
            internal virtual float Stretch(int k)
            {
                return 1f;
            }

            /// <summary>The relief pushed out along the profile's normal in band k at t (z, y before the push).</summary>
            internal virtual float Push(int k, float t, float z, float y)
            {
                return 0f;
            }

            /// <summary>The share of band k over which the push direction is averaged; 0 uses the local slope.</summary>
            internal virtual float NormalSpan(int k)
            {
                return 0f;
            }

            /// <summary>
            /// Sorts the bounds into order: a bound below the one before it is raised to it, so every band
            /// has a length of 0 or more. Called once the bounds are set, before any height is asked.
            /// </summary>
            internal void Order()
            {
                for (int i = 1; i < Bound.Length; i++)
                {
                    if (float.IsNaN(Bound[i]) || Bound[i] < Bound[i - 1]) Bound[i] = Bound[i - 1];
                }
            }

            /// <summary>
            /// The height at z: the band that holds z, at its share of the band; before the first bound the
            /// first band's start, past the last bound the last band's end.
            /// </summary>
            internal float At(float z)
            {
                int last = Bound.Length - 1;
                if (z <= Bound[0]) return Y(0, 0f);
                if (z >= Bound[last]) return Y(last - 1, 1f);
                for (int k = 0; k < last; k++)
                {
                    float a = Bound[k], b = Bound[k + 1];
                    if (z > b) continue;
                    float t = b > a ? (z - a) / (b - a) : 1f;
                    return Y(k, t);
                }
                return Y(last - 1, 1f);
            }
        }

        /// <summary>
        /// A woven lip: one column of points per x in <see cref="Xs"/>, <see cref="Count"/> rows each
        /// (the bands' rows one after the other, <see cref="Rows"/>[k] per band k, plus the closing row).
        /// </summary>
        internal sealed class Ribbon
        {
            internal float[] Xs;
            internal int[] Rows;
            internal int Count;
            internal Vector3[,] Point;
            internal Vector3[,] Normal;

            /// <summary>The first row of band k (the last row for k past the bands).</summary>
            internal int First(int k)
            {
                int row = 0;
                for (int i = 0; i < k && Rows != null && i < Rows.Length; i++) row += Rows[i];
                return Mathf.Min(row, Mathf.Max(0, Count - 1));
            }
        }

        /// <summary>
        /// Weaves columns into a ribbon: a column per x, each band's rows spread along its profile by arc
        /// length (by height alone where the band is level), then pushed out along the profile's normal.
        /// </summary>
        internal static Ribbon Weave(float[] xs, int[] rows, Func<float, Column> column)
        {
            if (xs == null || rows == null || column == null) return null;
            int count = 1;
            foreach (int n in rows) count += Math.Max(1, n);
            var r = new Ribbon
            {
                Xs = xs,
                Rows = rows,
                Count = count,
                Point = new Vector3[xs.Length, count],
                Normal = new Vector3[xs.Length, count]
            };
            var ts = new float[SpacingSteps + 1];
            var length = new float[SpacingSteps + 1];
            for (int i = 0; i < xs.Length; i++)
            {
                Column c = column(xs[i]);
                int row = 0;
                int bands = Math.Min(rows.Length, c.Bands);
                for (int k = 0; k < rows.Length; k++)
                {
                    int n = Math.Max(1, rows[k]);
                    int band = Math.Min(k, bands - 1);
                    float a = c.Bound[band], b = c.Bound[band + 1];
                    // Arc length of the spacing profile at SpacingSteps sub-steps.
                    bool level = c.Level(band);
                    float stretch = c.Stretch(band);
                    float prevY = c.Spacing(band, 0f);
                    length[0] = 0f;
                    for (int s = 1; s <= SpacingSteps; s++)
                    {
                        float t = s / (float)SpacingSteps;
                        float y = c.Spacing(band, t);
                        float dy = (y - prevY) * stretch;
                        float dz = level ? 0f : (b - a) / SpacingSteps;
                        length[s] = length[s - 1] + Mathf.Sqrt(dy * dy + dz * dz);
                        prevY = y;
                    }
                    float total = length[SpacingSteps];
                    int last = k == rows.Length - 1 ? n : n - 1;
                    for (int j = 0; j <= last; j++)
                    {
                        float want = total * j / n;
                        float t = total > 1e-5f ? InverseArc(length, want) : j / (float)n;
                        float z = a + (b - a) * t;
                        float y = c.Y(band, t);
                        float push = c.Push(band, t, z, y);
                        if (push != 0f && !float.IsNaN(push))
                        {
                            Vector2 normal = ProfileNormal(c, band, t, a, b);
                            z += normal.x * push;
                            y += normal.y * push;
                        }
                        r.Point[i, row + j] = new Vector3(xs[i], y, z);
                    }
                    row += n;
                }
            }
            Normals(r);
            return r;
        }

        private static float InverseArc(float[] length, float want)
        {
            for (int s = 1; s < length.Length; s++)
            {
                if (length[s] < want) continue;
                float span = length[s] - length[s - 1];
                float f = span > 1e-6f ? (want - length[s - 1]) / span : 0f;
                return (s - 1 + f) / (length.Length - 1);
            }
            return 1f;
        }

        /// <summary>The unit normal of a column's profile in the z-y plane (z, y), pointing up and out.</summary>
        private static Vector2 ProfileNormal(Column c, int k, float t, float a, float b)
        {
            float span = Mathf.Max(c.NormalSpan(k), 0.01f);
            float t0 = Mathf.Max(0f, t - span), t1 = Mathf.Min(1f, t + span);
            float dz = (b - a) * (t1 - t0);
            float dy = c.Y(k, t1) - c.Y(k, t0);
            float len = Mathf.Sqrt(dz * dz + dy * dy);
            if (len < 1e-6f) return new Vector2(0f, 1f);
            // The tangent (dz, dy) turned a quarter up: (-dy, dz).
            return new Vector2(-dy / len, dz / len);
        }

        private static void Normals(Ribbon r)
        {
            int nx = r.Point.GetLength(0), nz = r.Point.GetLength(1);
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    Vector3 across = r.Point[Math.Min(i + 1, nx - 1), j] - r.Point[Math.Max(i - 1, 0), j];
                    Vector3 along = r.Point[i, Math.Min(j + 1, nz - 1)] - r.Point[i, Math.Max(j - 1, 0)];
                    Vector3 n = Vector3.Cross(along, across);
                    if (n.sqrMagnitude < 1e-10f) n = Vector3.up;
                    if (n.y < 0f) n = -n;
                    r.Normal[i, j] = n.normalized;
                }
            }
        }

        /// <summary>
        /// The height as laid on the ribbon's mesh at x, z, from the two columns around x; where the ribbon
        /// does not reach (beyond its columns or its rows), the shape's own height.
        /// </summary>
        internal static Func<float, float, float> OnMesh(Ribbon r, Func<float, float, float> shape)
        {
            return (x, z) =>
            {
                if (r == null || r.Xs == null || r.Xs.Length == 0) return shape != null ? shape(x, z) : 0f;
                float[] xs = r.Xs;
                if (x < xs[0] || x > xs[xs.Length - 1]) return shape != null ? shape(x, z) : 0f;
                int i = 0;
                while (i < xs.Length - 2 && x > xs[i + 1]) i++;
                int i1 = Math.Min(i + 1, xs.Length - 1);
                float a, b;
                if (!ColumnHeight(r, i, z, out a) || !ColumnHeight(r, i1, z, out b)) return shape != null ? shape(x, z) : 0f;
                float f = xs[i1] > xs[i] ? (x - xs[i]) / (xs[i1] - xs[i]) : 0f;
                return a + (b - a) * f;
            };
        }

        private static bool ColumnHeight(Ribbon r, int i, float z, out float y)
        {
            int rows = Math.Min(r.Count, r.Point.GetLength(1));
            for (int j = 0; j + 1 < rows; j++)
            {
                Vector3 p = r.Point[i, j], q = r.Point[i, j + 1];
                float lo = Mathf.Min(p.z, q.z), hi = Mathf.Max(p.z, q.z);
                if (z < lo || z > hi) continue;
                float f = hi > lo ? (z - p.z) / (q.z - p.z) : 0f;
                y = p.y + (q.y - p.y) * f;
                return true;
            }
            y = 0f;
            return false;
        }

        /// <summary>The print of a ribbon: every point at 1/16 m folded into an FNV-1a print.</summary>
        internal static uint Print(Ribbon r)
        {
            uint print = FinalAscentSummitScree.FnvBasis;
            if (r == null || r.Point == null) return print;
            int nx = r.Point.GetLength(0), nz = Math.Min(r.Count, r.Point.GetLength(1));
            print = FinalAscentSummitScree.Fold(print, nx);
            print = FinalAscentSummitScree.Fold(print, nz);
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    Vector3 p = r.Point[i, j];
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(p.x * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(p.y * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(p.z * 16f));
                }
            }
            return print;
        }

        /// <summary>Skirt depths hung from a laid piece's open edges, in metres (0: none).</summary>
        internal struct Hems
        {
            /// <summary>Down from the first row's edge.</summary>
            internal float First;
            /// <summary>Down from the last row's edge.</summary>
            internal float Last;
            /// <summary>Down from the first and last columns' edges.</summary>
            internal float Sides;
        }

        /// <summary>
        /// Lays rows <paramref name="from"/> to <paramref name="to"/> of a ribbon as one mesh under a parent
        /// at <paramref name="at"/>, with hems down from its open edges; null when there is nothing to lay.
        /// </summary>
        internal static GameObject Lay(Ribbon r, Transform parent, string name, Vector3 at, Material material,
                                       int from, int to, Hems hems, out int quads, out int triangles)
        {
            quads = 0;
            triangles = 0;
            if (r == null || r.Point == null) return null;
            int nx = r.Point.GetLength(0);
            from = Mathf.Clamp(from, 0, r.Count - 1);
            to = Mathf.Clamp(to, 0, r.Count - 1);
            if (nx < 2 || to <= from) return null;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            int across = to - from + 1;
            for (int i = 0; i < nx; i++)
            {
                for (int j = from; j <= to; j++)
                {
                    Vector3 p = r.Point[i, j];
                    verts.Add(p);
                    normals.Add(r.Normal != null ? r.Normal[i, j] : Vector3.up);
                    uvs.Add(new Vector2(p.x / Cell, p.z / Cell));
                }
            }
            for (int i = 0; i + 1 < nx; i++)
            {
                for (int j = 0; j + 1 < across; j++)
                {
                    int a = i * across + j, b = (i + 1) * across + j;
                    Quad(tris, a, a + 1, b + 1, b);
                    quads++;
                }
            }
            // Hems: the first and last rows, and the two side columns.
            if (hems.First > 0f)
            {
                var edge = new List<int>();
                for (int i = 0; i < nx; i++) edge.Add(i * across);
                quads += Hem(verts, normals, uvs, tris, edge, hems.First, true);
            }
            if (hems.Last > 0f)
            {
                var edge = new List<int>();
                for (int i = 0; i < nx; i++) edge.Add(i * across + across - 1);
                quads += Hem(verts, normals, uvs, tris, edge, hems.Last, false);
            }
            if (hems.Sides > 0f)
            {
                var left = new List<int>();
                var right = new List<int>();
                for (int j = 0; j < across; j++)
                {
                    left.Add(j);
                    right.Add((nx - 1) * across + j);
                }
                quads += Hem(verts, normals, uvs, tris, left, hems.Sides, false);
                quads += Hem(verts, normals, uvs, tris, right, hems.Sides, true);
            }
            triangles = tris.Count / 3;
            return Build(parent, name, at, material, verts, normals, uvs, tris);
        }

        private static void Quad(List<int> tris, int a, int b, int c, int d)
        {
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
            tris.Add(a);
            tris.Add(c);
            tris.Add(d);
        }

        private static int Hem(List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris,
                               List<int> edge, float depth, bool flip)
        {
            int start = verts.Count;
            foreach (int e in edge)
            {
                Vector3 p = verts[e];
                verts.Add(p);
                verts.Add(new Vector3(p.x, p.y - depth, p.z));
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
                uvs.Add(new Vector2(p.x / Cell, p.y / Cell));
                uvs.Add(new Vector2(p.x / Cell, (p.y - depth) / Cell));
            }
            int made = 0;
            for (int k = 0; k + 1 < edge.Count; k++)
            {
                int top0 = start + 2 * k, low0 = top0 + 1, top1 = top0 + 2, low1 = top0 + 3;
                if (flip) Quad(tris, top0, top1, low1, low0);
                else Quad(tris, top0, low0, low1, top1);
                made++;
            }
            return made;
        }

        private static GameObject Build(Transform parent, string name, Vector3 at, Material material,
                                        List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris)
        {
            if (verts.Count == 0 || tris.Count == 0) return null;
            var mesh = new Mesh { name = name };
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        // --- sampled fields ------------------------------------------------------------------------------------

        /// <summary>What to sample: Nx by Nz cells of <see cref="Cell"/> metres from X0, Z0.</summary>
        internal sealed class Profile
        {
            internal float X0;
            internal float Z0;
            internal int Nx;
            internal int Nz;
            /// <summary>The height at x, z.</summary>
            internal Func<float, float, float> Height;
            /// <summary>Whether the point (a cell's centre) is laid.</summary>
            internal Func<float, float, bool> Inside;
        }

        /// <summary>A profile sampled: corner heights snapped to 1/16 m and which cells are laid.</summary>
        internal sealed class Field
        {
            internal Profile Shape;
            /// <summary>Heights at the (Nx + 1) by (Nz + 1) cell corners.</summary>
            internal float[,] Corner;
            /// <summary>Whether each of the Nx by Nz cells is laid.</summary>
            internal bool[,] In;

            /// <summary>The x of corner column i.</summary>
            internal float CornerX(int i) => Shape.X0 + i * Cell;
            /// <summary>The z of corner row j.</summary>
            internal float CornerZ(int j) => Shape.Z0 + j * Cell;
            /// <summary>The x of cell column i's centre.</summary>
            internal float CentreX(int i) => Shape.X0 + (i + 0.5f) * Cell;
            /// <summary>The z of cell row j's centre.</summary>
            internal float CentreZ(int j) => Shape.Z0 + (j + 0.5f) * Cell;
        }

        /// <summary>Samples a profile at its cell corners (heights snapped) and cell centres (inside or not).</summary>
        internal static Field Sample(Profile p)
        {
            if (p == null) return null;
            int nx = Math.Max(0, p.Nx), nz = Math.Max(0, p.Nz);
            var f = new Field { Shape = p, Corner = new float[nx + 1, nz + 1], In = new bool[nx, nz] };
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                    f.Corner[i, j] = p.Height != null ? Snap(p.Height(p.X0 + i * Cell, p.Z0 + j * Cell)) : 0f;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    f.In[i, j] = p.Inside == null || p.Inside(p.X0 + (i + 0.5f) * Cell, p.Z0 + (j + 0.5f) * Cell);
            return f;
        }

        /// <summary>The print of a field: its origin, size, laid cells and corner heights folded at 1/16 m.</summary>
        internal static uint Print(Field f)
        {
            uint print = FinalAscentSummitScree.FnvBasis;
            if (f == null || f.Shape == null) return print;
            Profile p = f.Shape;
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(p.X0 * 16f));
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(p.Z0 * 16f));
            print = FinalAscentSummitScree.Fold(print, p.Nx);
            print = FinalAscentSummitScree.Fold(print, p.Nz);
            for (int i = 0; i < f.In.GetLength(0); i++)
                for (int j = 0; j < f.In.GetLength(1); j++)
                    print = FinalAscentSummitScree.Fold(print, f.In[i, j] ? 1 : 0);
            for (int i = 0; i < f.Corner.GetLength(0); i++)
                for (int j = 0; j < f.Corner.GetLength(1); j++)
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(f.Corner[i, j] * 16f));
            return print;
        }

        /// <summary>What lies past an open edge of a laid cell.</summary>
        internal enum Beyond
        {
            /// <summary>Nothing: the edge is the field's border.</summary>
            Void,
            /// <summary>A cell of the field that is not laid.</summary>
            Hole
        }

        /// <summary>A skirt hung from an open edge: down to a floor (at least some depth) or down by a depth.</summary>
        internal struct Skirt
        {
            /// <summary>The height the skirt reaches down to (NaN: none, use <see cref="Least"/> alone).</summary>
            internal float Floor;
            /// <summary>The least depth below the edge.</summary>
            internal float Least;

            /// <summary>Down to <paramref name="floor"/>, but at least <paramref name="least"/> below the edge.</summary>
            internal static Skirt To(float floor, float least)
            {
                return new Skirt { Floor = floor, Least = least };
            }

            /// <summary>Down by <paramref name="depth"/> below the edge.</summary>
            internal static Skirt Down(float depth)
            {
                return new Skirt { Floor = float.NaN, Least = depth };
            }

            /// <summary>The skirt's bottom under an edge point at height y.</summary>
            internal float Bottom(float y)
            {
                float least = y - Mathf.Max(0f, Least);
                return float.IsNaN(Floor) ? least : Mathf.Min(Floor, least);
            }
        }

        /// <summary>Which skirt an open edge gets: cell x, z, its side (0 -x, 1 +x, 2 -z, 3 +z) and what lies beyond; null for none.</summary>
        internal delegate Skirt? SkirtRule(int x, int z, int side, Beyond beyond);

        /// <summary>
        /// Lays a field's laid cells as one mesh under a parent at <paramref name="shift"/>, hanging the
        /// skirts <paramref name="interior"/> asks for from every open edge (painted with
        /// <paramref name="outside"/>, else the ground material); null when no cell is laid.
        /// </summary>
        internal static GameObject Lay(Field field, Transform parent, string name, Vector3 shift, Material material,
                                       Material outside, SkirtRule interior, out int cells, out int triangles)
        {
            cells = 0;
            triangles = 0;
            if (field == null || field.Shape == null) return null;
            Profile p = field.Shape;
            int nx = field.In.GetLength(0), nz = field.In.GetLength(1);
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var skirtVerts = new List<Vector3>();
            var skirtNormals = new List<Vector3>();
            var skirtUvs = new List<Vector2>();
            var skirtTris = new List<int>();
            var index = new Dictionary<long, int>();
            Func<int, int, int> corner = (i, j) =>
            {
                long key = ((long)i << 32) | (uint)j;
                if (index.TryGetValue(key, out int at)) return at;
                at = verts.Count;
                float x = p.X0 + i * Cell, z = p.Z0 + j * Cell;
                verts.Add(new Vector3(x, field.Corner[i, j], z));
                normals.Add(Vector3.up);
                uvs.Add(new Vector2(x / Cell, z / Cell));
                index[key] = at;
                return at;
            };
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    if (!field.In[i, j]) continue;
                    Quad(tris, corner(i, j), corner(i, j + 1), corner(i + 1, j + 1), corner(i + 1, j));
                    cells++;
                    if (interior == null) continue;
                    for (int side = 0; side < 4; side++)
                    {
                        int ni = i + (side == 0 ? -1 : side == 1 ? 1 : 0);
                        int nj = j + (side == 2 ? -1 : side == 3 ? 1 : 0);
                        bool onGrid = ni >= 0 && nj >= 0 && ni < nx && nj < nz;
                        if (onGrid && field.In[ni, nj]) continue;
                        Skirt? skirt = interior(i, j, side, onGrid ? Beyond.Hole : Beyond.Void);
                        if (!skirt.HasValue) continue;
                        // The edge's two corners, in an order that faces the skirt outward.
                        int ai, aj, bi, bj;
                        switch (side)
                        {
                            case 0: ai = i; aj = j + 1; bi = i; bj = j; break;
                            case 1: ai = i + 1; aj = j; bi = i + 1; bj = j + 1; break;
                            case 2: ai = i; aj = j; bi = i + 1; bj = j; break;
                            default: ai = i + 1; aj = j + 1; bi = i; bj = j + 1; break;
                        }
                        Vector3 a = new Vector3(p.X0 + ai * Cell, field.Corner[ai, aj], p.Z0 + aj * Cell);
                        Vector3 b = new Vector3(p.X0 + bi * Cell, field.Corner[bi, bj], p.Z0 + bj * Cell);
                        Vector3 a2 = new Vector3(a.x, skirt.Value.Bottom(a.y), a.z);
                        Vector3 b2 = new Vector3(b.x, skirt.Value.Bottom(b.y), b.z);
                        int s0 = skirtVerts.Count;
                        skirtVerts.Add(a);
                        skirtVerts.Add(b);
                        skirtVerts.Add(b2);
                        skirtVerts.Add(a2);
                        for (int k = 0; k < 4; k++) skirtNormals.Add(Vector3.up);
                        float u0 = (a.x + a.z) / Cell, u1 = (b.x + b.z) / Cell;
                        skirtUvs.Add(new Vector2(u0, a.y / Cell));
                        skirtUvs.Add(new Vector2(u1, b.y / Cell));
                        skirtUvs.Add(new Vector2(u1, b2.y / Cell));
                        skirtUvs.Add(new Vector2(u0, a2.y / Cell));
                        Quad(skirtTris, s0, s0 + 3, s0 + 2, s0 + 1);
                    }
                }
            }
            if (cells == 0) return null;
            bool ownSkirt = outside != null && outside != material && skirtTris.Count > 0;
            if (!ownSkirt)
            {
                int offset = verts.Count;
                verts.AddRange(skirtVerts);
                normals.AddRange(skirtNormals);
                uvs.AddRange(skirtUvs);
                foreach (int t in skirtTris) tris.Add(t + offset);
            }
            triangles = (tris.Count + (ownSkirt ? skirtTris.Count : 0)) / 3;
            GameObject laid = Build(parent, name, shift, material, verts, normals, uvs, tris);
            if (ownSkirt && laid != null)
                Build(laid.transform, name + " Skirt", Vector3.zero, outside, skirtVerts, skirtNormals, skirtUvs, skirtTris);
            return laid;
        }

        // --- scatters ------------------------------------------------------------------------------------------

        /// <summary>One placed piece's footprint: centre x, z and reach r; rocks keep other pieces off.</summary>
        internal struct Spot
        {
            internal float X;
            internal float Z;
            internal float R;
            internal bool Rock;
        }

        /// <summary>
        /// A scatter: <see cref="Want"/> copies named <see cref="Name"/>, reach RMin..RMax, inside the box,
        /// where <see cref="Allow"/>(x, z, r) agrees, sunk SinkMin..SinkMax of their height.
        /// </summary>
        internal sealed class Scatter
        {
            internal string Name;
            internal uint Salt;
            internal int Want;
            internal float XMin;
            internal float XMax;
            internal float ZMin;
            internal float ZMax;
            internal Func<float, float, float, bool> Allow;
            /// <summary>Rocks: tumbled on any heading and solid; else plants, upright and looks only.</summary>
            internal bool Rock;
            internal float RMin;
            internal float RMax;
            internal float SinkMin;
            internal float SinkMax;
        }

        /// <summary>Tries per wanted piece before a scatter gives up.</summary>
        private const int TriesEach = 12;

        /// <summary>
        /// Places a scatter's copies on a surface: positions, reaches, sink and heading from the seed and
        /// the scatter's salt; a spot is refused when Allow says no or it overlaps a taken spot (rocks keep
        /// everything off, plants only keep rocks off). Every placed piece is folded into the print and
        /// added to <paramref name="taken"/>. Returns how many were placed.
        /// </summary>
        internal static int Place(Func<float, float, float> height, Func<float, float, Transform> part, Vector3 shift,
                                  List<FinalAscentSummitScree.Look> looks, Scatter scatter, uint seed,
                                  List<Spot> taken, ref uint print)
        {
            if (height == null || part == null || looks == null || looks.Count == 0 || scatter == null || scatter.Want <= 0) return 0;
            int placed = 0;
            int tries = scatter.Want * TriesEach;
            for (int attempt = 0; attempt < tries && placed < scatter.Want; attempt++)
            {
                uint s = FinalAscentSummitScree.Mix(seed, scatter.Salt, (uint)attempt);
                float x = Snap(Mathf.Lerp(scatter.XMin, scatter.XMax, FinalAscentSummitScree.Roll(s, 0)));
                float z = Snap(Mathf.Lerp(scatter.ZMin, scatter.ZMax, FinalAscentSummitScree.Roll(s, 1)));
                float r = Snap(Mathf.Lerp(scatter.RMin, scatter.RMax, FinalAscentSummitScree.Roll(s, 2)));
                if (r <= 0f) continue;
                if (scatter.Allow != null && !scatter.Allow(x, z, r)) continue;
                if (Overlaps(taken, x, z, r, scatter.Rock)) continue;
                FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(looks, FinalAscentSummitScree.Mix(s, 7u, 0u), true, true);
                if (look == null || look.Radius <= 0f) continue;
                float scale = r / look.Radius;
                float sink = Mathf.Lerp(scatter.SinkMin, scatter.SinkMax, FinalAscentSummitScree.Roll(s, 3)) * look.Tall * scale;
                float ground = height(x, z);
                if (float.IsNaN(ground)) continue;
                float y = Snap(ground - sink - look.Low * scale);
                Transform holder = part(x, z);
                GameObject copy = FinalAscentSummitScree.Copy(look.Source, holder, scatter.Name);
                if (copy == null) continue;
                // Rocks lean up to 8 degrees either way on any heading; plants stand upright.
                Quaternion turn = scatter.Rock
                    ? Quaternion.Euler((FinalAscentSummitScree.Roll(s, 5) - 0.5f) * 16f, FinalAscentSummitScree.Roll(s, 4) * 360f,
                        (FinalAscentSummitScree.Roll(s, 6) - 0.5f) * 16f)
                    : Quaternion.Euler(0f, FinalAscentSummitScree.Roll(s, 4) * 360f, 0f);
                copy.transform.SetPositionAndRotation(shift + new Vector3(x, y, z), turn);
                copy.transform.localScale = Vector3.one * scale;
                print = FinalAscentSummitScree.Fold(print, (int)look.Hash);
                print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(x * 16f));
                print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(y * 16f));
                print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(r * 16f));
                taken?.Add(new Spot { X = x, Z = z, R = r, Rock = scatter.Rock });
                placed++;
            }
            return placed;
        }

        private static bool Overlaps(List<Spot> taken, float x, float z, float r, bool rock)
        {
            if (taken == null) return false;
            foreach (Spot spot in taken)
            {
                // Plants may stand among plants; anything keeps off a rock, and a rock off anything.
                if (!rock && !spot.Rock) continue;
                float dx = spot.X - x, dz = spot.Z - z, reach = spot.R + r;
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// A holder child named <paramref name="name"/> under a parent, created switched off so the pieces
        /// put under it cost nothing until the caller switches it on once all are placed.
        /// </summary>
        internal static Transform Asleep(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent, false);
            return go.transform;
        }

        /// <summary>As <see cref="Asleep(Transform, string)"/> under a GameObject.</summary>
        internal static Transform Asleep(GameObject parent, string name)
        {
            return Asleep(parent != null ? parent.transform : null, name);
        }

        /// <summary>The looks' names, distinct, in order, comma separated; "none" for no looks.</summary>
        internal static string Names(List<FinalAscentSummitScree.Look> looks)
        {
            if (looks == null || looks.Count == 0) return "none";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var text = new StringBuilder();
            foreach (FinalAscentSummitScree.Look look in looks)
            {
                if (look == null || !seen.Add(look.Name ?? "")) continue;
                if (text.Length > 0) text.Append(", ");
                text.Append(look.Name);
            }
            return text.Length > 0 ? text.ToString() : "none";
        }

        // --- surfaces and their dressing --------------------------------------------------------------------

        /// <summary>A laid surface to dress: its box, height, where one may walk and where pieces are free to stand.</summary>
        internal sealed class Surface
        {
            internal ChainInstance Place;
            internal Vector3 Shift;
            internal float XMin;
            internal float XMax;
            internal float ZMin;
            internal float ZMax;
            internal Func<float, float, float> Height;
            internal Func<float, float, bool> Walkable;
            internal Func<float, float, float, bool> Free;
            internal Func<float, float, Transform> Part;
            internal uint Seed;
            internal List<Spot> Taken;
        }

        /// <summary>Salts of a surface's dressing: rocks, then plants.</summary>
        private const uint DressRockSalt = 0xD2E5u;
        private const uint DressPlantSalt = 0xD2E6u;

        /// <summary>Pieces per 100 m² of a surface's box: rocks, then plants.</summary>
        private const float RocksPerArea = 0.25f;
        private const float PlantsPerArea = 0.6f;

        /// <summary>
        /// Dresses a surface with its place's rocks and plants where one may walk and a piece is free to
        /// stand, parented by the surface's Part; logs the count and returns the dressing's print.
        /// </summary>
        internal static uint Dressing(Surface s)
        {
            uint print = FinalAscentSummitScree.FnvBasis;
            if (s == null || s.Height == null || s.Part == null) return print;
            float area = Mathf.Max(0f, s.XMax - s.XMin) * Mathf.Max(0f, s.ZMax - s.ZMin) / 100f;
            Func<float, float, float, bool> allow = (x, z, r) =>
                (s.Walkable == null || s.Walkable(x, z)) && (s.Free == null || s.Free(x, z, r));
            List<FinalAscentSummitScree.Look> rocks = FinalAscentSummitScree.Rocks(s.Place);
            int rocksPlaced = Place(s.Height, s.Part, s.Shift, rocks, new Scatter
            {
                Name = "FA_LipRock", Salt = DressRockSalt, Want = Mathf.RoundToInt(area * RocksPerArea),
                XMin = s.XMin, XMax = s.XMax, ZMin = s.ZMin, ZMax = s.ZMax, Allow = allow,
                Rock = true, RMin = 0.8f, RMax = 2.4f, SinkMin = 0.3f, SinkMax = 0.5f
            }, s.Seed, s.Taken, ref print);
            List<FinalAscentSummitScree.Look> plants = new List<FinalAscentSummitScree.Look>();
            foreach (FinalAscentSummitScree.Look look in PlantLooks(s.Place)) plants.Add(look);
            int plantsPlaced = Place(s.Height, s.Part, s.Shift, plants, new Scatter
            {
                Name = "FA_LipPlant", Salt = DressPlantSalt, Want = Mathf.RoundToInt(area * PlantsPerArea),
                XMin = s.XMin, XMax = s.XMax, ZMin = s.ZMin, ZMax = s.ZMax, Allow = allow,
                Rock = false, RMin = 0.7f, RMax = 1.3f, SinkMin = 0.05f, SinkMax = 0.15f
            }, s.Seed, s.Taken, ref print);
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0} Lip dressing: {1} rocks from {2}, {3} plants from {4}, print {5:X8}.",
                Tag, rocksPlaced, Names(rocks), plantsPlaced, Names(plants), print));
            return print;
        }

        private static IEnumerable<FinalAscentSummitScree.Look> PlantLooks(ChainInstance place)
        {
            if (place == null || place.Root == null) yield break;
            var found = new SortedDictionary<string, FinalAscentSummitScree.Look>(StringComparer.Ordinal);
            foreach (DecorSpawner decor in place.Root.GetComponentsInChildren<DecorSpawner>(true))
            {
                foreach (GameObject prop in decor.props ?? new GameObject[0])
                {
                    if (prop == null) continue;
                    // Boulders come from decor spawners too; they are the rocks' part, not the plants'.
                    string name = FinalAscentStartPool.Plain(prop.name);
                    if (name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("boulder", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    FinalAscentSummitScree.Look look = FinalAscentSummitScree.LookOf(prop, Matrix4x4.identity);
                    if (look != null && !found.ContainsKey(look.Key)) found[look.Key] = look;
                }
            }
            foreach (FinalAscentSummitScree.Look look in found.Values) yield return look;
        }

        // --- materials -----------------------------------------------------------------------------------------

        /// <summary>The material of a root's largest renderer (by its bounds' ground area); null when none has one.</summary>
        internal static Material Largest(GameObject root)
        {
            if (root == null) return null;
            Material best = null;
            float most = -1f;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (material == null) continue;
                Vector3 size = renderer.bounds.size;
                float area = size.x * size.z;
                if (area > most)
                {
                    most = area;
                    best = material;
                }
            }
            return best;
        }

        /// <summary>The material of the exit lip a place laid (its "FA_…Lip…" renderer); null without one.</summary>
        internal static Material MaterialOf(ChainInstance place)
        {
            if (place == null || place.Root == null) return null;
            foreach (Renderer renderer in place.Root.GetComponentsInChildren<Renderer>(true))
            {
                string name = renderer.gameObject.name;
                if (name.StartsWith("FA_", StringComparison.Ordinal) && name.IndexOf("Lip", StringComparison.Ordinal) >= 0
                    && renderer.sharedMaterial != null)
                    return renderer.sharedMaterial;
            }
            return null;
        }
    }
}
