/*
 * Finds the standable parts of a triangle mesh and, optionally, a per-vertex falloff around them.
 * Build welds coincident vertices once, giving a Shape with shared-edge triangle links and corner
 * neighbour lists. Analyze transforms that Shape to world space, marks upward-facing triangles,
 * flood-fills them into connected patches and keeps only patches that are large and wide enough,
 * writing all results into a reusable Scratch. With withStream set, it also spreads a bounded
 * shortest-path distance from the kept patches over mesh edges. Stream turns those distances into
 * one Vector2 per original vertex, so it needs a prior Analyze with withStream true on the same
 * Shape and Scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static class FinalAscentStandMath {
    /// <summary>
    /// A triangle counts as upward when its world normal's y component is at least this fraction of
    /// the normal's length, that is, the cosine of its tilt from straight up.
    /// </summary>
    internal const float StandNormal = 0.64f;
    /// <summary>
    /// Minimum summed horizontal projected area that a connected upward patch needs.
    /// </summary>
    private const float StandArea = 0.8f;
    private const float StandWidth = 0.5f; // area*2/perimeter: two times area over the boundary
    /// <summary>
    /// Distance along mesh edges, in world units, that the spread from standable patches reaches;
    /// Stream's falloff also divides by it.
    /// </summary>
    internal const float Creep = 1f;

    internal static Shape Build(Vector3[] verts, int[] tris) {
        // Positions are keyed by rounding each axis to thousandths, so nearby vertices can share a
        // group; for example, x values 1.0004 and 0.9996 both round to 1000.
        var weld = new Dictionary<(long, long, long), int>(verts.Length);
        var group = new int[verts.Length];
        var points = new List<Vector3>(verts.Length);
        for (var v = 0; v < verts.Length; v++) {
            var p = verts[v];
            var key = ((long)Math.Round(p.x * 1000d), (long)Math.Round(p.y * 1000d), (long)Math.Round(p.z * 1000d));
            if (!weld.TryGetValue(key, out var index)) {
                index = points.Count;
                weld[key] = index;
                points.Add(p);
            }
            group[v] = index;
        }

        var corners = new int[tris.Length];
        for (var i = 0; i < tris.Length; i++) corners[i] = group[tris[i]];

        var across = new int[tris.Length];
        for (var i = 0; i < across.Length; i++) across[i] = -1;

        long count = points.Count;
        var edges = new Dictionary<long, int>(tris.Length);
        for (var i = 0; i < corners.Length; i++) {
            var tri = i / 3;
            var from = corners[i];
            // The edge runs from this corner to the next corner of the same triangle, wrapping
            // from 2 back to 0.
            var to = corners[tri * 3 + (i % 3 + 1) % 3];
            if (from == to) continue;
            // Ordering the two ends makes both windings of an edge give the same key, and
            // lo*count+hi is unique because hi < count.
            var edge = from < to ? from * count + to : to * count + from;
            if (!edges.TryGetValue(edge, out var first)) {
                // The first sighting stores the corner index and a second links both triangles and
                // stores -1, so a third or later triangle on the same edge gets no link and its
                // Across stays -1.
                edges[edge] = i;
            } else if (first >= 0) {
                across[i] = first / 3;
                across[first] = tri;
                edges[edge] = -1;
            }
        }

        // Every distinct edge, linked or not, is a key here, so it appears once in each of its two
        // ends' lists.
        var degree = new int[count + 1];
        foreach (var edge in edges.Keys) {
            degree[edge / count]++;
            degree[edge % count]++;
        }
        var nearAt = new int[count + 1];
        // Prefix sums: corner c's neighbours occupy Near[NearAt[c]] through Near[NearAt[c+1]-1].
        for (var i = 0; i < count; i++) nearAt[i + 1] = nearAt[i] + degree[i];
        var near = new int[nearAt[count]];
        var fill = new int[count];
        foreach (var edge in edges.Keys) {
            var lo = (int)(edge / count);
            var hi = (int)(edge % count);
            near[nearAt[lo] + fill[lo]++] = hi;
            near[nearAt[hi] + fill[hi]++] = lo;
        }

        return new Shape { Group = group, Points = points.ToArray(), Tris = corners, Across = across, NearAt = nearAt, Near = near };
    }

    internal static void Analyze(Shape s, Matrix4x4 toWorld, Scratch x, bool withStream) {
        var pointCount = s.Points.Length;
        var triCount = s.Tris.Length / 3;
        x.Fit(pointCount, triCount);

        for (var i = 0; i < pointCount; i++) x.World[i] = toWorld.MultiplyPoint3x4(s.Points[i]);

        // A mirroring transform reverses winding, so the cross product is negated to keep normals
        // on the same side.
        var flip = toWorld.determinant < 0f ? -1f : 1f;
        for (var t = 0; t < triCount; t++) {
            var origin = x.World[s.Tris[t * 3]];
            var normal = Vector3.Cross(x.World[s.Tris[t * 3 + 1]] - origin, x.World[s.Tris[t * 3 + 2]] - origin) * flip;
            var length = normal.magnitude;
            // Half the cross product's y component is the triangle's area projected onto the
            // horizontal plane, and it is negative for downward faces.
            x.Area[t] = normal.y * 0.5f;
            x.Up[t] = length > 1e-08f && normal.y >= StandNormal * length;
            x.Stand[t] = false;
            x.Seen[t] = false;
        }

        for (var t = 0; t < triCount; t++) {
            // Flood fill over Up triangles through shared edges; each triangle is marked Seen when
            // pushed, so Stack never holds more than triCount entries.
            if (!x.Up[t] || x.Seen[t]) continue;
            x.Comp.Clear();
            var area = 0f;
            var perimeter = 0f;
            var top = 0;
            x.Stack[top++] = t;
            x.Seen[t] = true;
            while (top > 0) {
                var tri = x.Stack[--top];
                x.Comp.Add(tri);
                area += x.Area[tri];
                for (var side = 0; side < 3; side++) {
                    var other = s.Across[tri * 3 + side];
                    // Open edges and edges bordering a non-upward triangle form the patch
                    // boundary, and only their horizontal length counts.
                    if (other < 0 || !x.Up[other]) {
                        var d = x.World[s.Tris[tri * 3 + (side + 1) % 3]] - x.World[s.Tris[tri * 3 + side]];
                        perimeter += Mathf.Sqrt(d.x * d.x + d.z * d.z);
                    } else if (!x.Seen[other]) {
                        x.Seen[other] = true;
                        x.Stack[top++] = other;
                    }
                }
            }
            // 2*area/perimeter favours compact shapes: a 1 by 1 square gives 2*1/4 = 0.5 and
            // passes, while a 0.5 by 4 strip gives 2*2/9 ≈ 0.44 and fails despite its area of 2. A
            // patch with no boundary skips the width test.
            if (area >= StandArea && (perimeter <= 0f || 2f * area / perimeter >= StandWidth)) {
                foreach (var tri in x.Comp) x.Stand[tri] = true;
            }
        }

        if (!withStream) return;

        for (var i = 0; i < pointCount; i++) {
            x.Weight[i] = 0f;
            x.Dist[i] = float.MaxValue;
        }
        x.HeapCount = 0;
        for (var t = 0; t < triCount; t++) {
            if (!x.Stand[t]) continue;
            for (var corner = 0; corner < 3; corner++) {
                var p = s.Tris[t * 3 + corner];
                // The Weight check stops a corner shared by several standable triangles from being
                // seeded twice.
                if (x.Weight[p] < 1f) {
                    x.Weight[p] = 1f;
                    x.Dist[p] = 0f;
                    Push(x, 0f, p);
                }
            }
        }
        while (x.HeapCount > 0) {
            var p = Pop(x, out var dist);
            // A corner may be pushed again with a shorter distance, and its older, larger heap
            // entry is dropped here.
            if (dist > x.Dist[p]) continue;
            for (var n = s.NearAt[p]; n < s.NearAt[p + 1]; n++) {
                var q = s.Near[n];
                var next = dist + (x.World[q] - x.World[p]).magnitude;
                // Distances reaching Creep are never recorded, so corners beyond it keep
                // float.MaxValue and the spread stays bounded.
                if (next < x.Dist[q] && next < Creep) {
                    x.Dist[q] = next;
                    Push(x, next, q);
                }
            }
        }
    }

    internal static Vector2[] Stream(Shape s, Scratch x) {
        // One entry per original mesh vertex, read through its welded group.
        var result = new Vector2[s.Group.Length];
        for (var v = 0; v < result.Length; v++) {
            var g = s.Group[v];
            var dist = x.Dist[g];
            // x is 2 on standable corners and 1 elsewhere; y falls linearly from 1 at a patch to 0
            // at Creep, so a corner 0.25 away gets 0.75.
            result[v] = new Vector2(1f + x.Weight[g], dist < Creep ? 1f - dist / Creep : 0f);
        }
        return result;
    }

    /// <summary>
    /// Binary min-heap push: the new key sifts up past larger parents, and both arrays double when
    /// full.
    /// </summary>
    private static void Push(Scratch x, float key, int item) {
        if (x.HeapCount == x.HeapKey.Length) {
            Array.Resize(ref x.HeapKey, x.HeapCount * 2);
            Array.Resize(ref x.HeapItem, x.HeapCount * 2);
        }
        var at = x.HeapCount++;
        while (at > 0) {
            var parent = (at - 1) / 2;
            if (x.HeapKey[parent] <= key) break;
            x.HeapKey[at] = x.HeapKey[parent];
            x.HeapItem[at] = x.HeapItem[parent];
            at = parent;
        }
        x.HeapKey[at] = key;
        x.HeapItem[at] = item;
    }

    /// <summary>
    /// Requires HeapCount &gt; 0. It removes the smallest key and sifts the last entry down into
    /// the gap, writing it back only if any entries remain.
    /// </summary>
    private static int Pop(Scratch x, out float key) {
        key = x.HeapKey[0];
        var result = x.HeapItem[0];
        x.HeapCount--;
        var lastKey = x.HeapKey[x.HeapCount];
        var lastItem = x.HeapItem[x.HeapCount];
        var at = 0;
        while (true) {
            var child = at * 2 + 1;
            if (child >= x.HeapCount) break;
            if (child + 1 < x.HeapCount && x.HeapKey[child + 1] < x.HeapKey[child]) child++;
            if (x.HeapKey[child] >= lastKey) break;
            x.HeapKey[at] = x.HeapKey[child];
            x.HeapItem[at] = x.HeapItem[child];
            at = child;
        }
        if (x.HeapCount > 0) {
            x.HeapKey[at] = lastKey;
            x.HeapItem[at] = lastItem;
        }
        return result;
    }

    internal sealed class Shape {
        // Mesh vertex to welded corner.
        internal int[] Group;
        // Welded corners in mesh-local space, and the true topology over them.
        internal Vector3[] Points;
        /// <summary>
        /// Across[t*3+k] is the triangle sharing the edge from corner k to corner k+1 of triangle
        /// t, or -1 for none.
        /// </summary>
        internal int[] Tris, Across;
        // Compressed neighbour lists for corner adjacency: corner c's neighbours are
        // Near[NearAt[c] .. NearAt[c+1]-1].
        internal int[] NearAt, Near;
    }

    internal sealed class Scratch {
        internal int HeapCount;

        /// <summary>
        /// Arrays only grow and never shrink, so they may be longer than the current mesh; every
        /// loop is bounded by the counts passed in.
        /// </summary>
        internal void Fit(int groups, int tris) {
            if (World.Length < groups) {
                World = new Vector3[groups];
                Weight = new float[groups];
                Dist = new float[groups];
            }
            if (Area.Length < tris) {
                Area = new float[tris];
                Up = new bool[tris];
                Stand = new bool[tris];
                Seen = new bool[tris];
                Stack = new int[tris];
            }
        }

        internal Vector3[] World = new Vector3[0];
        internal float[] Area = new float[0];
        internal bool[] Up = new bool[0];
        internal bool[] Stand = new bool[0];
        internal bool[] Seen = new bool[0];
        internal int[] Stack = new int[0];
        internal float[] Weight = new float[0];
        internal float[] Dist = new float[0];
        internal readonly List<int> Comp = new List<int>();
        internal float[] HeapKey = new float[16];
        internal int[] HeapItem = new int[16];
    }
}
