/*
 * Holds the data types for the vein mesh and the rest spot, along with a ray caster. RestSite lays
 * the rest spot out in a plane spanned by Centre, Along and Out and maps 2D spots to world
 * positions with At. It picks roof posts by testing candidate spots with RestPostClear, and Ringed
 * and Roofed set fields and return the same site so calls can be chained. RestSoup stores world
 * triangles bucketed into cubic 8-unit cells. It casts a ray by stepping along it and testing each
 * triangle in nearby cells once per cast.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

internal static partial class FinalAscentGrow
{
    /// <summary>
    /// The vein mesh being built: positions, normals, uvs, triangles and the
    /// number of veins.
    /// </summary>
    internal sealed class KilnVeinSoup
    {
        internal readonly List<Vector3> P = new(), N = new();
        internal readonly List<Vector2> Uv = new();
        internal readonly List<int> Tris = new();
        internal int Veins;
    }

    private struct KilnVeinCorner
    {
        internal Vector3 P, N;
        internal float S1, S2;
        internal KilnVeinCorner(Vector3 p, Vector3 n, float s1, float s2)
        { P = p; N = n; S1 = s1; S2 = s2; }
    }

    /// <summary>
    /// What the nadir build reports.
    /// </summary>
    private sealed class NadirReport
    {
        internal readonly List<object> Print = new();
        internal int Lines, Tiles, Content, Tops, Ambience;
        internal string Wreck = "wreck stays", Ghosts = "ghosts -", Zone = "zone -";
    }

    /// <summary>
    /// The island under the rest spot: its centre, top and foot heights, its
    /// radius and the flank around it.
    /// </summary>
    internal sealed class RestIsland
    {
        internal float X, Z, Top, Foot;
        internal uint Seed;
        internal float Radius = 13f;
        internal float Flank = 9f;
        /// <summary>
        /// Both are computed on each read, so they follow changes to Radius and Flank. With the
        /// defaults, Reach is 13 * 1.18 + 9 = 24.34 and Least is 13 * 0.82 = 10.66.
        /// </summary>
        internal float Reach => Radius * 1.18f + Flank;
        internal float Least => Radius * 0.82f;
    }

    /// <summary>
    /// The rest spot's layout in its own plane: where the statue, bags, camp,
    /// flags, onsen and roof stand, the island under it and the ground
    /// function it asks for heights.
    /// </summary>
    internal sealed class RestSite
    {
        internal Vector3 Centre, Along = Vector3.right, Out = Vector3.forward;
        internal Vector2 Statue;
        internal Vector2? Onsen;
        internal Vector2 Roof;
        internal float RoofRadius, RoofOut;
        internal Bounds? Clear, KeepBox;
        internal Func<Vector3, float> Ground;
        internal RestIsland Island;
        internal Vector2 Bag1 = new(-3.4f, 0f);
        internal Vector2 Bag2 = new(3.4f, 0f);
        internal Vector2 Camp = new(0f, -5.4f);
        internal Vector2 FlagA = new(-5f, -5f);
        internal Vector2 FlagB = new(5f, -5f);
        internal float Radius = 12f, Below = 3f, Above = 9f;
        internal float KeepRadius = 12f, KeepBelow = 4f, KeepAbove = 10f;
        internal string How = "";
        internal Vector2 Grill => Camp;
        /// <summary>
        /// A spot's x runs along Along and its y along Out, so (3.4, 0) lands 3.4 units along from
        /// Centre. The default bag, camp and flag spots are offsets in this plane.
        /// </summary>
        internal Vector3 At(Vector2 spot) { return Centre + Along * spot.x + Out * spot.y; }

        /// <summary>
        /// The four roof posts: on each side the first turn and depth that is
        /// clear, else the side's straight post at the first depth.
        /// </summary>
        internal List<Vector2> Posts()
        {
            var posts = new List<Vector2>();
            // Without a roof radius there are no posts.
            if (RoofRadius <= 0f)
                return posts;
            // deep is the reach in the Out direction; without RoofOut it equals RoofRadius, which
            // makes the post ring round rather than elliptical.
            float deep = RoofOut > 0f ? RoofOut : RoofRadius;
            // Each side tries every turn, and for each turn every depth, in list order and keeps
            // the first clear spot. The loops run to the end, but a found spot is never replaced.
            for (int side = 0; side < 4; side++)
            {
                Vector2? found = null;
                foreach (int turn in RestPostTurns)
                    foreach (float depth in RestPostDepths)
                    {
                        // The base indices 3 + 6 * side put the four sides six RestDir steps
                        // apart, and turn shifts the direction within that side.
                        Vector2 dir = RestDir(3 + 6 * side + turn);
                        Vector2 at = Roof + new Vector2(dir.x * RoofRadius * depth, dir.y * deep * depth);
                        if (!found.HasValue && RestPostClear(this, at))
                            found = at;
                    }
                Vector2 home = RestDir(3 + 6 * side);
                // When no candidate is clear, the side falls back to its unturned direction at the
                // first depth. A positive RoofRadius therefore always yields four posts.
                posts.Add(found ?? Roof + new Vector2(home.x * RoofRadius * RestPostDepths[0], home.y * deep * RestPostDepths[0]));
            }
            return posts;
        }

        internal RestSite Ringed()
        {
            // Re-places the bags relative to the statue: the first 3.4 units back along Along, the
            // second RestRing units forward.
            Bag1 = Statue + new Vector2(-3.4f, 0f);
            Bag2 = Statue + new Vector2(RestRing, 0f);
            return this;
        }

        internal RestSite Roofed(float statueRoof)
        {
            // With an onsen the roof covers the pond using the pond constants. Otherwise it sits
            // on the statue, and statueRoof sets both the radius and the out reach.
            Roof = Onsen ?? Statue;
            RoofRadius = Onsen.HasValue ? RestRoofPondAlong : statueRoof;
            RoofOut = Onsen.HasValue ? RestRoofPondOut : statueRoof;
            return this;
        }
    }

    /// <summary>
    /// A footprint on the rest spot: where it stands, its half size, whether
    /// it is an edge, and its name.
    /// </summary>
    internal struct RestFoot
    {
        internal Vector2 At;
        internal float Half;
        internal bool Edge;
        internal string Name;
        internal RestFoot(Vector2 at, float half, bool edge, string name)
        { At = at; Half = half; Edge = edge; Name = name; }
    }

    /// <summary>
    /// The spawners, grill and material the rest spot is built from.
    /// </summary>
    internal sealed class RestSources
    {
        internal PropSpawner Statue, Luggage, Onsen;
        internal GameObject Grill;
        internal Material PoolRock;
        internal PropSpawner StandIn;
    }

    /// <summary>
    /// One slab of ground: its centre, axes, half extents, lip, depth, slope
    /// and belly.
    /// </summary>
    internal sealed class RestSlab
    {
        internal Vector3 Centre;
        internal Vector3 Along = Vector3.right, Out = Vector3.forward;
        internal float HalfAlong = 9f, HalfOut = 9f, Lip = 1.4f, Deepest = 30f, Slope, Belly;
        internal uint Seed;
    }

    /// <summary>
    /// A world-space triangle soup, bucketed into 8 m cells, that rays are
    /// cast against - front faces only, or both sides.
    /// </summary>
    internal sealed class RestSoup
    {
        private const float Cell = 8f;
        private readonly List<Vector3> _p = new();
        private readonly Dictionary<long, List<int>> _cells = new();
        private int[] _stamp = Array.Empty<int>();
        private int _pass;
        internal int Count => _p.Count / 3;
        internal void Add(Vector3[] world, int[] tris, float low, float high)
        { Add(world, tris, low, high, null); }
        internal void Add(Vector3[] world, int[] tris, float low, float high, Rect? box)
        {
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = world[tris[t]]; var b = world[tris[t + 1]]; var c = world[tris[t + 2]];
                // A triangle is dropped when its height range misses low..high, or when its x or z
                // range misses box, whose y side is read as world z.
                float fl = Mathf.Min(a.y, Mathf.Min(b.y, c.y)), fh = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                if (fh < low || fl > high)
                    continue;
                if (box != null)
                {
                    if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < box.Value.xMin || Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > box.Value.xMax)
                        continue;
                    if (Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < box.Value.yMin || Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > box.Value.yMax)
                        continue;
                }
                // id is the triangle's index in _p divided by 3, and it is listed in every 8-unit
                // cell its bounding box touches in x, height and z. A triangle spanning x from 7
                // to 9 is listed under x cells 0 and 1.
                int id = _p.Count / 3;
                _p.Add(a); _p.Add(b); _p.Add(c);
                int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / Cell), x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / Cell);
                int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / Cell), z1 = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / Cell);
                int h0 = Mathf.FloorToInt(fl / Cell), h1 = Mathf.FloorToInt(fh / Cell);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cz = z0; cz <= z1; cz++)
                        for (int ch = h0; ch <= h1; ch++)
                        {
                            long key = CellKey(cx, ch, cz);
                            if (!_cells.TryGetValue(key, out var list))
                                _cells[key] = list = new List<int>();
                            list.Add(id);
                        }
            }
        }
        internal bool Cast(Vector3 origin, Vector3 dir, float most, out float distance, out Vector3 normal, bool front = false)
        { return Cast(origin, dir, most, out distance, out normal, out _, front); }
        internal bool CastSide(Vector3 origin, Vector3 dir, float most, out float distance, out bool back)
        { Vector3 n; return Cast(origin, dir, most, out distance, out n, out back, false); }
        private bool Cast(Vector3 origin, Vector3 dir, float most, out float distance, out Vector3 normal, out bool back, bool front)
        {
            distance = float.MaxValue; normal = Vector3.zero; back = false;
            // _stamp records which triangles this cast has already tested: each cast bumps _pass,
            // so a triangle listed in several cells is tested once. The array grows, and _pass
            // restarts, when triangles have been added since the last cast.
            if (_stamp.Length < Count)
            { _stamp = new int[Count]; _pass = 0; }
            _pass++;
            // Samples the ray at most 4 units apart, from the origin to most inclusive; most 10
            // gives 3 steps, with samples at 0, 3.33, 6.67 and 10. At each sample, 8 probes offset
            // by ±0.3 cell on each axis also reach neighbouring cells the ray passes near.
            int steps = Mathf.Max(1, Mathf.CeilToInt(most / 4f));
            for (int s = 0; s <= steps; s++)
            {
                var at = origin + dir * (most * s / steps);
                for (int ox = 0; ox < 8; ox++)
                {
                    int cx = Mathf.FloorToInt((at.x + ((ox & 1) == 0 ? -0.3f : 0.3f) * Cell) / Cell);
                    int h = Mathf.FloorToInt((at.y + ((ox & 2) == 0 ? -0.3f : 0.3f) * Cell) / Cell);
                    int cz = Mathf.FloorToInt((at.z + ((ox & 4) == 0 ? -0.3f : 0.3f) * Cell) / Cell);
                    if (!_cells.TryGetValue(CellKey(cx, h, cz), out var list))
                        continue;
                    foreach (int id in list)
                    {
                        if (_stamp[id] == _pass)
                            continue;
                        _stamp[id] = _pass;
                        if (Hit(origin, dir, id, front, out float d, out var n, out var m) && d <= most && d < distance)
                        { distance = d; normal = n; back = m; }
                    }
                }
            }
            // Holds the nearest hit within most; with no hit, distance stays at MaxValue and the
            // result is false.
            return distance <= most;
        }
        /// <summary>
        /// Adding 1048576 to each index lets negative cells pack as non-negative fields: x sits
        /// from bit 42, z at the MesaProfileColumns shift, and h in the low bits.
        /// </summary>
        private static long CellKey(int x, int h, int z) { return ((long)(x + 1048576) << 42) | ((long)(z + 1048576) << MesaProfileColumns) | (h + 1048576); }
        /// <summary>
        /// Möller–Trumbore ray-triangle test: u and v are barycentric coordinates and t is the hit
        /// distance in multiples of d. Cast compares t with most as a distance, so dir should be
        /// unit length.
        /// </summary>
        private bool Hit(Vector3 o, Vector3 d, int id, bool front, out float t, out Vector3 n, out bool back)
        {
            t = 0f; n = Vector3.zero; back = false;
            var a = _p[3 * id]; var b = _p[3 * id + 1]; var c = _p[3 * id + 2];
            var e1 = b - a; var e2 = c - a;
            var pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            // Rays nearly parallel to the triangle's plane have a near-zero determinant and are
            // rejected.
            if (Mathf.Abs(det) < 1e-9f)
                return false;
            float inv = 1f / det;
            var tv = o - a;
            float u = inv * Vector3.Dot(tv, pv);
            if (u < 0f || u > 1f)
                return false;
            var q = Vector3.Cross(tv, e1);
            float v = inv * Vector3.Dot(d, q);
            if (v < 0f || u + v > 1f)
                return false;
            t = inv * Vector3.Dot(e2, q);
            // Rejects hits at or just ahead of the origin, so a ray starting on a surface does not
            // hit that surface.
            if (t <= 1e-4f) return false;
            // The normal follows the a, b, c winding. If it points along the ray the face is a
            // back face: it is rejected when front is set, otherwise the normal is flipped to face
            // the ray and back is reported.
            n = Vector3.Cross(e1, e2).normalized;
            if (Vector3.Dot(n, d) > 0f)
            {
                if (front) return false;
                n = -n;
                back = true;
            }
            return true;
        }
    }
}
