using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The lips laid where the Nadir walkway ends (tongues down to the next block, or walls that close the
    /// drop): each with its mesh, materials, outline (brink and shoulder), walk path and the ground sampled
    /// around it, so the lip decor and the walls can read them afterwards.
    /// </summary>
    internal static class FinalAscentNadirLips
    {
        /// <summary>What a lip is.</summary>
        internal enum Form
        {
            /// <summary>A tongue walked down from the walkway's tip.</summary>
            Tongue,
            /// <summary>A wall closing the drop.</summary>
            Wall
        }

        /// <summary>One lip as laid.</summary>
        internal sealed class Laid
        {
            /// <summary>The chain slot the walkway ends in, and the block it leads to.</summary>
            internal int Place;
            internal ChainInstance Next;
            internal Form Form;
            /// <summary>The walkway's tip: the lip's mesh stands there, its vertices relative to it.</summary>
            internal Vector3 Tip;
            internal GameObject Body;
            internal Material Top;
            internal Material Rock;
            internal uint Seed;
            /// <summary>Half the width of the walked lane, and the band along the rim kept for decor.</summary>
            internal float LaneHalf;
            internal float RimBand;
            /// <summary>How far (u across, v along, tip-relative) a point lies beyond the lip; 0 or less is on it.</summary>
            internal Func<float, float, float> Beyond;
            /// <summary>The ground below, tip-relative heights on a grid of GroundStep metres.</summary>
            internal float[,] Ground;
            internal float GroundStep;
            /// <summary>Columns either side of the tip, and rows behind it, of the ground grid.</summary>
            internal int GroundSide;
            internal int GroundBehind;
            /// <summary>The lip's edge loop on its top, the loop a little outside it, and per brink point whether it hangs and whether it lies behind the tip.</summary>
            internal readonly List<Vector3> Brink = new List<Vector3>();
            internal readonly List<Vector3> Shoulder = new List<Vector3>();
            internal readonly List<bool> Hangs = new List<bool>();
            internal readonly List<bool> Back = new List<bool>();
            /// <summary>The walk along the lip's crest.</summary>
            internal List<Vector3> Path = new List<Vector3>();
            /// <summary>The lip laid with this one (a tongue's wall or a wall's tongue).</summary>
            internal Laid Sibling;
            /// <summary>The lip's extent in the world, from its vertices or its outline.</summary>
            internal Bounds Box;

            private List<Vector3> _verts;
            private List<int> _tris;
            /// <summary>Triangles by 4 m cell (tip-relative), for the height look-ups.</summary>
            private Dictionary<long, List<int>> _cells;

            /// <summary>Indexes the lip's mesh (tip-relative vertices, triangle list) for <see cref="TopAt"/>.</summary>
            internal void Index(List<Vector3> verts, List<int> tris)
            {
                _verts = verts;
                _tris = tris;
                _cells = new Dictionary<long, List<int>>();
                if (verts == null || tris == null) return;
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    Vector3 a = verts[tris[t]], b = verts[tris[t + 1]], c = verts[tris[t + 2]];
                    int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / 4f), x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / 4f);
                    int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / 4f), z1 = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / 4f);
                    for (int x = x0; x <= x1; x++)
                    {
                        for (int z = z0; z <= z1; z++)
                        {
                            long key = ((long)x << 32) | (uint)z;
                            if (!_cells.TryGetValue(key, out List<int> list)) _cells[key] = list = new List<int>();
                            list.Add(t);
                        }
                    }
                }
            }

            /// <summary>The highest point of the lip's mesh over world x, z; NaN where the lip is not.</summary>
            internal float TopAt(float x, float z)
            {
                if (_cells == null) return float.NaN;
                float u = x - Tip.x, v = z - Tip.z;
                long key = ((long)Mathf.FloorToInt(u / 4f) << 32) | (uint)Mathf.FloorToInt(v / 4f);
                if (!_cells.TryGetValue(key, out List<int> list)) return float.NaN;
                float best = float.NaN;
                foreach (int t in list)
                {
                    Vector3 a = _verts[_tris[t]], b = _verts[_tris[t + 1]], c = _verts[_tris[t + 2]];
                    float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                    if (Mathf.Abs(d) < 1e-8f) continue;
                    float wa = ((b.z - c.z) * (u - c.x) + (c.x - b.x) * (v - c.z)) / d;
                    float wb = ((c.z - a.z) * (u - c.x) + (a.x - c.x) * (v - c.z)) / d;
                    float wc = 1f - wa - wb;
                    const float e = -1e-4f;
                    if (wa < e || wb < e || wc < e) continue;
                    float y = wa * a.y + wb * b.y + wc * c.y;
                    if (float.IsNaN(best) || y > best) best = y;
                }
                return float.IsNaN(best) ? best : Tip.y + best;
            }

            /// <summary>The ground under world x, z, blended from the sampled grid; NaN off the grid or where nothing was found.</summary>
            internal float GroundAt(float x, float z)
            {
                if (Ground == null || GroundStep <= 0f) return float.NaN;
                float fc = (x - Tip.x) / GroundStep + GroundSide;
                float fr = (z - Tip.z) / GroundStep + GroundBehind;
                int c = Mathf.FloorToInt(fc), r = Mathf.FloorToInt(fr);
                int nc = Ground.GetLength(0), nr = Ground.GetLength(1);
                if (c < 0 || r < 0 || c >= nc || r >= nr) return float.NaN;
                int c1 = Math.Min(c + 1, nc - 1), r1 = Math.Min(r + 1, nr - 1);
                float tx = fc - c, tz = fr - r;
                float a = Ground[c, r], b = Ground[c1, r], d = Ground[c, r1], e = Ground[c1, r1];
                if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(d) || float.IsNaN(e)) return float.NaN;
                float low = a + (b - a) * tx, high = d + (e - d) * tx;
                return Tip.y + low + (high - low) * tz;
            }
        }

        private static readonly List<Laid> Lips = new List<Laid>();

        /// <summary>Every lip laid in this build, in the order they were laid.</summary>
        internal static IReadOnlyList<Laid> All => Lips;

        /// <summary>Forgets the lips of the last build.</summary>
        internal static void Clear()
        {
            Lips.Clear();
        }

        /// <summary>Adds a laid lip.</summary>
        internal static void Add(Laid laid)
        {
            if (laid != null) Lips.Add(laid);
        }

        /// <summary>
        /// Sets a lip's box: from its tip-relative vertices when given, else from its outline and walk path
        /// (and its tip, so a lip is never empty).
        /// </summary>
        internal static void Bound(Laid laid, List<Vector3> verts)
        {
            if (laid == null) return;
            var box = new Bounds(laid.Tip, Vector3.zero);
            if (verts != null)
            {
                foreach (Vector3 v in verts) box.Encapsulate(laid.Tip + v);
            }
            else
            {
                foreach (Vector3 p in laid.Brink) box.Encapsulate(p);
                foreach (Vector3 p in laid.Shoulder) box.Encapsulate(p);
                if (laid.Path != null) foreach (Vector3 p in laid.Path) box.Encapsulate(p);
                if (laid.Body != null)
                    foreach (Renderer r in laid.Body.GetComponentsInChildren<Renderer>(true)) box.Encapsulate(r.bounds);
            }
            laid.Box = box;
        }
    }
}
